/*
 * Contract for a logger: events come in through LogAppend, IsLoggingEnabledFor checks a level
 * against LoggingLevel, and Flush can name a file.
 */
namespace Agilent.ModularInstruments.Core.Utility.Log
{
    public interface ILogger
    {
        LogLevel LoggingLevel { get; set; }

        int Capacity { get; set; }

        void LogAppend(LoggingEvent logEvent);

        bool IsLoggingEnabledFor(LogLevel level);

        void Flush();

        void Flush(string fileName);
    }
}
