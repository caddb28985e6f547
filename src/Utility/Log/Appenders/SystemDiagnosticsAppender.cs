/*
 * Appender whose only setting is ImmediateFlush, read at Initialize with a default of true;
 * SetProperty ignores any other name, and Dispose runs the base disposal under a lock on the
 * instance.
 */
using System.Collections.Specialized;

namespace Agilent.ModularInstruments.Core.Utility.Log.Appenders
{
    internal class SystemDiagnosticsAppender : AbstractAppender
    {
        internal const string IMMEDIATE_FLUSH = "ImmediateFlush";

        private bool ImmediateFlush { get; set; }

        internal override void Initialize(NameValueCollection properties)
        {
            base.Initialize(properties);
            this.SetProperty(IMMEDIATE_FLUSH, properties.Get(IMMEDIATE_FLUSH) ?? "true");   
        }

        public override void Append(LoggingEvent logEvent)
        {
            System.Diagnostics.Trace.Write(RenderLoggingEvent(logEvent));
            if (ImmediateFlush)
                System.Diagnostics.Trace.Flush();
        }

        public override void SetProperty(string name, string value)
        {
            if (name == IMMEDIATE_FLUSH)
            {
                // bool.Parse throws FormatException for text other than true or false.
                ImmediateFlush = bool.Parse(value);
                return;
            }
        }

        protected override void Dispose(bool disposing)
        {
            lock (this)
            {
                base.Dispose(disposing);
            }
        }
    }
}
