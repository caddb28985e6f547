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
