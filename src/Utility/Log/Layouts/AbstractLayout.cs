using System.Collections.Specialized;
using System.IO;

namespace Agilent.ModularInstruments.Core.Utility.Log.Layouts
{
    /// <summary>
    /// Base class of Layouts.
    /// </summary>
    public abstract class AbstractLayout : ILayout
    {
        /// <summary>
        /// Format contract - @override by provided maybe others (SimpleLayout or XmlLayout..etc.).
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="logEvent"></param>
        public abstract void Format(TextWriter writer, LoggingEvent logEvent);

        /// <summary>
        /// Writes a string message as a format string with Tag as its argument; a message whose
        /// braces are not valid format items is written as it is.
        /// </summary>
        protected static void WriteMessage(TextWriter writer, LoggingEvent logEvent)
        {
            try
            {
                writer.Write(logEvent.Message as string, logEvent.Tag);
            }
            catch (System.FormatException)
            {
                writer.Write(logEvent.Message as string);
            }
        }

        internal virtual void Initialize(NameValueCollection properties)
        {
            // A missing Name becomes a default label; appenders look layouts up by the registered
            // key, not by this Name.
            Name = properties.Get("Name") ?? "Unnamed Appender";
        }

        /// <summary>
        /// Layout name.
        /// </summary>
        public string Name { get; set; }
    }
}
