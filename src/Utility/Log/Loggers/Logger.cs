namespace Agilent.ModularInstruments.Core.Utility.Log.Loggers
{
    /// <summary>
    /// Logger to push messages a loggingEvent out to one or more Appenders ...
    /// </summary>
    internal sealed class Logger : AbstractLogger
    {
        /// <summary>
        /// Write the logEvent to appenders (usually only 1, but can be many) ...
        /// </summary>
        /// <param name="logEvent"></param>
        public override void LogAppend(LoggingEvent logEvent)
        {
            if (IsLoggingEnabledFor(logEvent.Level))
            {
                lock (mLock)
                {
                    // Events are passed on at once and in order, under the lock, rather than
                    // cached.
                    logEvent.LoggerName = Name;
                    foreach (var appender in mAppenders)
                    {
                        appender.Append(logEvent);
                    }
                }
            }
        }
    }
}
