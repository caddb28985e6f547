/*
 * Contract for a log sink: events are appended one by one, flushed with or without a file name,
 * then closed.
 */
namespace Agilent.ModularInstruments.Core.Utility.Log
{
    public interface IAppender
    {
        int Capacity { get; set; }

        int Length { get; }

        void Append(LoggingEvent logEvent);

        void Flush();

        void Flush(string fileName);

        void Close();
    }
}
