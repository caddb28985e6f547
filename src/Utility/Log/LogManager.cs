using System;
using System.Collections.Generic;

namespace Agilent.ModularInstruments.Core.Utility.Log
{
    /// <summary>
    /// Manager of the LoggerFactory class instance.
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// Configured Renderers ...
        /// </summary>
        private static readonly IDictionary<Type, IRenderer> mRenderers;

        /// <summary>
        /// Configures Loggers ...
        /// </summary>
        private static readonly IDictionary<string, ILogger> mLoggers;

        /// <summary>
        /// Configured Layouts ...
        /// </summary>
        private static readonly IDictionary<string, ILayout> mLayouts;

        /// <summary>
        /// Configured Appenders ...
        /// </summary>
        private static readonly IDictionary<string, IAppender> mAppenders;

        /// <summary>
        /// The root logger is always present, so GetLogger can fall back to it and AddLogger
        /// refuses to replace it.
        /// </summary>
        static LogManager()
        {
            mRenderers = new Dictionary<Type, IRenderer>();
            mLayouts = new Dictionary<string, ILayout>();
            mAppenders = new Dictionary<string, IAppender>();
            mLoggers = new Dictionary<string, ILogger>
            {
                {LoggerFactory.ROOT, LoggerFactory.RootLogger}
            };
        }

        /// <summary>
        /// Allows the entire framework's logging to be enabled or disabled programmatically after initialization.
        /// </summary>
        public static bool LoggingEnabled
        {
            // Sets every registered logger, enabling at Finest or disabling at Off, overriding
            // configured levels.
            set
            {
                lock (mLoggers)
                {
                    foreach (var logger in mLoggers.Values)
                    {
                        logger.LoggingLevel = value ? LogLevel.Finest : LogLevel.Off;
                    }
                }
            }
        }

        /// <summary>
        /// Locate a defined Renderer for a Type ...
        /// </summary>
        public static bool TryFindRenderer(Type forType, out IRenderer renderer)
        {
            lock (mRenderers)
            {
                // The renderer of the type or its nearest base class wins, so a Buffer32 gets its
                // own and not its base RegBase's; else the first whose key is an interface of it.
                for (var type = forType; type != null; type = type.BaseType)
                    if (mRenderers.TryGetValue(type, out renderer)) return true;
                foreach (var item in mRenderers)
                {
                    // Is the renderer (key type - either Type or parent Type) right for the message (forType) we have received?
                    if (item.Key.IsAssignableFrom(forType))
                    {
                        renderer = item.Value;
                        return true;
                    }
                }
                renderer = null;
                return false;
            }
        }

        public static ILogger GetLogger(Type forType)
        {
            return GetLogger(forType.FullName);
        }

        /// <summary>
        ///     Retrieve a Logger ... Default is root ...
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static ILogger GetLogger(string name)
        {
            ILogger result;
            // Unknown names fall back to the root logger rather than returning null.
            lock (mLoggers)
            {
                return mLoggers.TryGetValue(name, out result) ? result : mLoggers[LoggerFactory.ROOT];
            }
        }

        /// <summary>
        ///     Return the root logger directly.
        /// </summary>
        public static ILogger RootLogger
        {
            get { lock (mLoggers) return mLoggers[LoggerFactory.ROOT]; }
        }

        /// <summary>
        /// Add a logger to the LoggerManager ...
        /// </summary>
        /// <param name="name"></param>
        /// <param name="logger"></param>
        internal static void AddLogger(string name, ILogger logger)
        {
            // Refused so the root entry that RootLogger and GetLogger rely on is kept.
            if (LoggerFactory.ROOT.Equals(name))
            {
                throw new ApplicationException("Can't replace the root logger.");
            }
            lock (mLoggers)
            {
                // Re-adding a name replaces the earlier entry; the same rule holds for renderers,
                // layouts and appenders below.
                if (mLoggers.ContainsKey(name)) mLoggers.Remove(name);
                mLoggers.Add(name, logger);
            }
        }

        internal static void AddRenderer(Type toBeRendered, IRenderer renderer)
        {
            lock (mRenderers)
            {
                if (mRenderers.ContainsKey(toBeRendered)) mRenderers.Remove(toBeRendered);
                mRenderers.Add(toBeRendered, renderer);
            }
        }

        /// <summary>
        /// Add Formats for Layout to LoggerManager ...
        /// </summary>
        /// <param name="name"></param>
        /// <param name="layout"></param>
        internal static void AddLayout(string name, ILayout layout)
        {
            lock (mLayouts)
            {
                if (mLayouts.ContainsKey(name)) mLayouts.Remove(name);
                mLayouts.Add(name, layout);
            }
        }

        public static bool TryFindLayout(string key, out ILayout layout)
        {
            lock (mLayouts)
            {
                return mLayouts.TryGetValue(key, out layout);
            }
        }

        /// <summary>
        /// Add Appender to LoggerManager ...
        /// </summary>
        /// <param name="name"></param>
        /// <param name="appender"></param>
        internal static void AddAppender(string name, IAppender appender)
        {
            lock (mAppenders)
            {
                if (mAppenders.ContainsKey(name)) mAppenders.Remove(name);
                mAppenders.Add(name, appender);
            }
        }

        public static bool TryFindAppender(string key, out IAppender appender)
        {
            lock (mAppenders)
            {
                return mAppenders.TryGetValue(key, out appender);
            }
        }

        /// <summary>
        /// Write all record to file ...
        /// </summary>
        public static void Flush()
        {
            lock (mLoggers)
            {
                // Each logger flushes to all its appenders; an appender shared by several loggers
                // gets flushed once per logger.
                foreach (ILogger logger in mLoggers.Values)
                {
                    logger.Flush();
                }
            }
        }
    }
}
