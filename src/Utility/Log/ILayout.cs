/*
 * Writes one logging event as text to the given TextWriter.
 */
using System.IO;

namespace Agilent.ModularInstruments.Core.Utility.Log
{
    public interface ILayout
    {
        void Format(TextWriter writer, LoggingEvent logEvent);
    }
}
