/*
 * Shared base for loggers. Initialize reads Name, Level and a comma-separated Appender list from
 * configuration properties and resolves each appender through LogManager. Subclasses supply
 * LogAppend and use IsLoggingEnabledFor as the level filter. Flush, close and appender
 * registration fan out to every appender under mLock, while Capacity and Length combine the
 * appenders' own values.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Agilent.ModularInstruments.Core.Utility.Log.Loggers
{
    internal abstract class AbstractLogger : ILogger
    {
        /// <summary>
        /// Logger Name
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Current Logger Log Level ... initialized from configuration ...
        /// </summary>
        public LogLevel LoggingLevel { get; set; }

        /// <summary>
        /// Guards mAppenders and subclass state; the shown subclasses also lock it in LogAppend, so
        /// appending and flushing do not interleave.
        /// </summary>
        protected readonly object mLock = new object();

        /// <summary>
        /// Collection of referenced Appenders.
        /// </summary>
        protected readonly IList<IAppender> mAppenders = new List<IAppender>();

        public abstract void LogAppend(LoggingEvent LogEvent);

        internal virtual void Initialize(NameValueCollection properties)
        {
            Name = properties.Get("Name");
            if (string.IsNullOrEmpty(Name))
            {
                throw new ApplicationException("The Logger definition needs a 'Name' property set.");
            }
            IList<string> validLogLevels = new List<string>(new[]
                                                      {
                                                          "Off",
                                                          "Fatal",
                                                          "Severe",
                                                          "Error",
                                                          "Warning",
                                                          "Info",
                                                          "Debug",
                                                          "Fine",
                                                          "Finest",
                                                          "All"
                                                      });
            var level = properties.Get("Level");
            var logLevel = LogLevel.Off;
            // Only these exact, case-sensitive names are accepted; a missing or unrecognised Level
            // leaves the logger at Off instead of failing.
            if (!string.IsNullOrEmpty(level) && (validLogLevels.Contains(level)))
            {
                logLevel = (LogLevel)Agilent.ModularInstruments.Utility.Description.FindByDescription(level, typeof(LogLevel));
            }
            LoggingLevel = logLevel;

            var appenders = properties.Get("Appender");
            if (string.IsNullOrEmpty(appenders))
            {
                throw new ApplicationException("The Logger definition needs an 'Appender' property set.");
            }
            // Names are used as split, without trimming, so "a, b" looks up "a" and " b". Unknown
            // names are skipped, but at least one must resolve.
            var appenderList = appenders.Split(',');
            var appenderFound = false;
            foreach (var appenderName in appenderList)
            {
                IAppender lmAppender;
                if (LogManager.TryFindAppender(appenderName, out lmAppender))
                {
                    appenderFound = true;
                    AddAppender(lmAppender);
                }
            }
            if (!appenderFound)
            {
                throw new ApplicationException("The Logger definition found no valid Appenders in " + appenders);
            }
        }

        public virtual int Capacity
        {
            get
            {
                // The smallest appender capacity wins. With no appenders the result stays
                // Int32.MaxValue, the same value AbstractAppender reports when it does not limit
                // size.
                int retVal = Int32.MaxValue;
                foreach (IAppender appender in mAppenders)
                {
                    retVal = Math.Min(appender.Capacity, retVal);
                }
                return retVal;
            }
            set
            {
                // Every appender gets the same value; AbstractAppender's own setter ignores it, so
                // only appenders that override Capacity change.
                foreach (IAppender appender in mAppenders)
                {
                    appender.Capacity = value;
                }
            }
        }

        public virtual int Length
        {
            get
            {
                int retVal = Int32.MaxValue;
                foreach (IAppender appender in mAppenders)
                {
                    retVal = Math.Min(appender.Length, retVal);
                }
                return retVal;
            }
        }

        public virtual bool IsLoggingEnabledFor(LogLevel level)
        {
            // An event passes when its level's numeric value is at least the logger's, so the
            // meaning of a level setting follows the numeric order of LogLevel's members.
            return (int)level >= (int)LoggingLevel;
        }

        public virtual void Flush()
        {
            // Holding mLock keeps events from being appended while the appenders flush.
            lock (mLock)
            {
                foreach (IAppender appender in mAppenders)
                {
                    appender.Flush();
                }
            }
        }

        public virtual void Flush(string fileName)
        {
            lock (mLock)
            {
                foreach (IAppender appender in mAppenders)
                {
                    appender.Flush(fileName);
                }
            }
        }

        internal void AddAppender(IAppender appender)
        {
            lock (mLock)
            {
                mAppenders.Add(appender);
            }
        }

        internal void Close()
        {
            lock (mLock)
            {
                foreach (IAppender appender in mAppenders)
                {
                    // For an AbstractAppender, Close runs OnClose only the first time, so closing
                    // a logger twice, or two loggers that share an appender, does not close it
                    // again.
                    appender.Close();
                }
            }
        }
    }
}
