/*
 * Holds one log record: level, message, an optional tag and exception, and a HiPerfTimer timestamp
 * taken at construction. Loggers fill in LoggerName when they pass the event on.
 */
using System;

namespace Agilent.ModularInstruments.Core.Utility.Log
{
    public class LoggingEvent
    {
        internal string LoggerName { get; set; }

        internal LogLevel Level { get; private set; }

        internal object Message { get; private set; }

        internal object Tag { get; private set; }

        internal long Timestamp { get; private set; }

        internal Exception CaughtException { get; private set; }

        public LoggingEvent(LogLevel level, object message, Exception e)
            : this(level, message)
        {
            CaughtException = e;
            Timestamp = HiPerfTimer.TimeStamp;
        }


        public LoggingEvent(LogLevel level, object message)
        {
            Level = level;
            Message = message;
            Timestamp = HiPerfTimer.TimeStamp;
        }

        /// <summary>
        /// This is the only constructor here that sets Tag, which RegLayout uses to choose a
        /// renderer.
        /// </summary>
        public LoggingEvent(LogLevel level, object message, object tag)
        {
            Level = level;
            Message = message;
            Tag = tag;
            Timestamp = HiPerfTimer.TimeStamp;
        }

        /// <summary>
        /// Leaves Timestamp at 0 and Message and Tag null, with level Off.
        /// </summary>
        public LoggingEvent()
        {
            Level = LogLevel.Off;
        }
    }
}
