/*
 * Builds the logging setup. Renderers, layouts, appenders and loggers are created either from
 * semicolon-separated configuration lines or, for the root logger, from fixed settings, and each
 * is registered in LogManager by name (renderers by type). Order matters because each component
 * resolves its dependencies from LogManager during Initialize: an appender needs its layout
 * already registered, and a logger needs at least one of its appenders. Registering under an
 * existing name replaces the earlier entry.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Collections.Generic;
using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.Utility.Log.Appenders;
using Agilent.ModularInstruments.Core.Utility.Log.Layouts;
using Agilent.ModularInstruments.Core.Utility.Log.Loggers;
using Agilent.ModularInstruments.Core.Utility.Log.Renderers;

namespace Agilent.ModularInstruments.Core.Utility.Log
{
    public static class LoggerFactory
    {
        /// <summary>
        ///     Root Logger Configuration Name use the "root" identifier.
        /// </summary>
        internal const string ROOT = "root";

        /// <summary>
        /// Property keys read from configuration lines; LAYOUT, APPENDER, RENDERER, LOGGER and
        /// CACHING_LOGGER also serve as line keywords in CreateLoggers.
        /// </summary>
        internal const string CLASS_NAME = "Class";
        internal const string NAME = "Name";
        internal const string TYPE_OF_NAME = "Typeof";
        internal const string LAYOUT = "Layout";
        internal const string LEVEL = "Level";
        internal const string APPENDER = "Appender";
        internal const string RENDERER = "Renderer";
        internal const string LOGGER = "Logger";
        internal const string CACHING_LOGGER = "CachingLogger";


        /// <summary>
        /// Each read builds a new root logger and re-registers its renderers, layout and appender,
        /// replacing any entries with the same names or types.
        /// </summary>
        internal static ILogger RootLogger
        {
            get
            {
                var configProps = new NameValueCollection();

                // Root Logger Renderers ...

                var name = "root-render-register";
                configProps.Set(NAME, name);
                configProps.Set(CLASS_NAME, typeof (RegRenderer).FullName);
                configProps.Set(TYPE_OF_NAME, typeof (RegBase).FullName);

                AbstractRenderer renderer = new RegRenderer();
                renderer.Initialize(configProps);
                // TryFindRenderer walks the tag's class chain before it tries interfaces, so a key
                // nearer the tag's own type wins over a base-class or interface key.
                LogManager.AddRenderer(Type.GetType(configProps.Get(TYPE_OF_NAME)), renderer);
                configProps.Clear();

                // Root Logger Renderers ...

                name = "root-render-buffer";
                configProps.Set(NAME, name);
                configProps.Set(CLASS_NAME, typeof (BufferRenderer).FullName);
                configProps.Set(TYPE_OF_NAME, typeof (Buffer32).FullName);

                renderer = new BufferRenderer();
                renderer.Initialize(configProps);
                LogManager.AddRenderer(Type.GetType(configProps.Get(TYPE_OF_NAME)), renderer);
                configProps.Clear();

                // Root Logger Renderers ...

                name = "root-render-bitfield";
                configProps.Set(NAME, name);
                configProps.Set(CLASS_NAME, typeof (BfRenderer).FullName);
                configProps.Set(TYPE_OF_NAME, typeof (IBitField).FullName);

                renderer = new BfRenderer();
                renderer.Initialize(configProps);
                LogManager.AddRenderer(Type.GetType(configProps.Get(TYPE_OF_NAME)), renderer);

                // Root Logger Layouts ...
                // Define a root RegLayout ...

                var rootLayoutProps = new NameValueCollection();
                rootLayoutProps.Set(NAME, "root-appender-reglayout");
                AbstractLayout rootLayout = new RegLayout();
                rootLayout.Initialize(rootLayoutProps);
                // The layout is registered before the appender below because
                // AbstractAppender.Initialize throws when its Layout name is not found in
                // LogManager.
                LogManager.AddLayout(rootLayoutProps.Get(NAME), rootLayout);

                // Root Logger Appenders ...
                // Define a root MemoryAppender using the RegLayout ...

                var rootAppenderProps = new NameValueCollection();
                rootAppenderProps.Set(NAME, "root-appender");

                // Properties use by all Appenders ...
                rootAppenderProps.Set(LAYOUT, "root-appender-reglayout");

                AbstractAppender rootAppender = new MemoryAppender();
                rootAppender.Initialize(rootAppenderProps);
                // Likewise, the appender must be registered before the logger, whose Initialize
                // throws if none of its Appender names resolve.
                LogManager.AddAppender("root-appender", rootAppender);

                // Root Logger ...
                var rootLoggerProps = new NameValueCollection();
                rootLoggerProps.Set(NAME, LoggerFactory.ROOT);
                // The root logger starts at level Off; LogManager.LoggingEnabled can later change
                // the level of every registered logger.
                rootLoggerProps.Set(LEVEL, "Off");
                rootLoggerProps.Set(APPENDER, "root-appender");

                // With no Length property, CachingLogger sizes its ring buffer at 100000 events.
                AbstractLogger rootLogger = new CachingLogger();
                rootLogger.Initialize(rootLoggerProps);
                return rootLogger;
            }
        }

        /// <summary>
        /// Reads the reader to its end, one definition per line, for example
        /// "Appender;Name=file;Class=Some.Namespace.FileAppender;Layout=reg". The first field picks
        /// the kind of definition, and the fields containing "=" become properties. Each definition
        /// resolves against what is already registered, so layouts must come before the appenders
        /// that use them, and appenders before their loggers.
        /// </summary>
        public static void CreateLoggers(TextReader reader)
        {
            var nvc = new NameValueCollection();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                nvc.Clear();
                // Lines whose first non-blank character is "#" are skipped; blank lines reach the
                // switch and match no keyword.
                if (line.TrimStart().StartsWith("#")) continue; // skip comments ...
                var args = line.Split(';'); // split lines
                // Any exception from a definition, such as a missing property, an unknown class or
                // an unresolved reference, is discarded and reading goes on with the next line; a
                // line that throws registers nothing.
                try
                {
                    // The keyword must match exactly, in the same case and with no surrounding
                    // spaces; any other first field is ignored.
                    switch (args[0])
                    {
                        case LOGGER: // def of a logger
                        case CACHING_LOGGER: // def of a caching logger
                            HandleLogger(args);
                            break;
                        case APPENDER: // def of an appender
                            HandleAppender(args);
                            break;
                        case RENDERER: // def of a renderer
                            HandleRenderer(args);
                            break;
                        case LAYOUT: // def of a layout
                            HandleLayout(args);
                            break;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private static void HandleLogger(IList<string> args)
        {
            NameValueCollection nvc = ParseNameValuePairs(args);

            AbstractLogger logger;

            // "CachingLogger" lines build a buffering logger; "Logger" lines build one that passes
            // each event straight to its appenders.
            if (CACHING_LOGGER.Equals(args[0]))
            {
                logger = new CachingLogger();
            }
            else
            {
                logger = new Logger();
            }
            logger.Initialize(nvc);
            // AddLogger throws for the name "root", so a configuration line cannot replace the
            // root logger.
            LogManager.AddLogger(logger.Name, logger);
        }

        private static void HandleAppender(IEnumerable<string> args)
        {
            NameValueCollection nvc = ParseNameValuePairs(args);

            var name = nvc.Get(NAME);
            var fullyQualifiedClass = nvc.Get(CLASS_NAME);
            if (String.IsNullOrEmpty(name) || String.IsNullOrEmpty(fullyQualifiedClass))
            {
                throw new ApplicationException("Improper Appender definition in configuration");
            }

            AbstractAppender appender;
            try
            {
                // The class is found with Type.GetType and built with its parameterless
                // constructor. A failed lookup, a failed construction or a type that is not an
                // AbstractAppender all surface as the ApplicationException below.
                appender = (AbstractAppender)Activator.CreateInstance(Type.GetType(fullyQualifiedClass), null);
            }
            catch (Exception)
            {
                throw new ApplicationException(String.Format("Unable to create an instance {0} as an AbstractAppender",
                    fullyQualifiedClass));
            }

            // Initialize reads the remaining properties, including the Layout name, which must
            // already be registered.
            appender.Initialize(nvc);

            LogManager.AddAppender(name, appender);
        }

        private static void HandleLayout(IEnumerable<string> args)
        {
            NameValueCollection nvc = ParseNameValuePairs(args);

            var name = nvc.Get(NAME);
            var fullyQualifiedClass = nvc.Get(CLASS_NAME);
            if (String.IsNullOrEmpty(name) || String.IsNullOrEmpty(fullyQualifiedClass))
                throw new ApplicationException("Improper Layout definition in configuration");

            AbstractLayout layout;
            try
            {
                layout = (AbstractLayout) Activator.CreateInstance(Type.GetType(fullyQualifiedClass), null);
            }
            catch (Exception)
            {
                throw new ApplicationException(String.Format("Unable to create an instance {0} as an AbstractLayout",
                    fullyQualifiedClass));
            }

            layout.Initialize(nvc);
            LogManager.AddLayout(name, layout);
        }

        private static void HandleRenderer(IEnumerable<string> args)
        {
            NameValueCollection nvc = ParseNameValuePairs(args);

            var name = nvc.Get(NAME);
            var classNameArg = nvc.Get(CLASS_NAME);
            var typeName = nvc.Get(TYPE_OF_NAME);
            // A renderer line also needs Typeof, the name of the type it is registered under for
            // lookup.
            if (String.IsNullOrEmpty(name) || String.IsNullOrEmpty(classNameArg) || String.IsNullOrEmpty(typeName))
            {
                throw new ApplicationException("Improper Renderer definition in configuration");
            }

            AbstractRenderer renderer;
            try
            {
                renderer = (AbstractRenderer) Activator.CreateInstance(Type.GetType(classNameArg), null);
            }
            catch (Exception)
            {
                throw new ApplicationException(String.Format("Unable to create an instance {0} as an AbstractRender ",
                    classNameArg));
            }

            Type toBeRendered;
            try
            {
                toBeRendered = Type.GetType(typeName);
            }
            catch (Exception)
            {
                throw new ApplicationException(String.Format("Unable to typify {0}", typeName));
            }

            renderer.Initialize(nvc);
            LogManager.AddRenderer(toBeRendered, renderer);
        }

        private static NameValueCollection ParseNameValuePairs(IEnumerable<string> args)
        {
            var configParams = new NameValueCollection();
            foreach (var arg in args)
            {
                if (arg.Contains("="))
                {
                    // Splitting at the first "=" only lets a value contain "="; tokens without
                    // "=", such as the leading keyword, are dropped.
                    var nv = arg.Split(new[] {'='}, 2);
                    // Add, unlike Set, keeps repeated keys, and Get then returns the values joined
                    // by commas: "Appender=a;Appender=b" reads back as "a,b", which a logger
                    // splits into two appender names.
                    configParams.Add(nv[0], nv[1]);
                }
            }
            return configParams;
        }
    }
}
