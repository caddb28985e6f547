using System;
using System.IO;
using System.Collections.Specialized;

namespace Agilent.ModularInstruments.Core.Utility.Log.Appenders
{
    /// <summary>
    ///     An abstract base implementation of the <see cref="IAppender" /> interface.
    ///     Suitable for subclassing when implementing an appender.
    /// </summary>
    internal abstract class AbstractAppender : IAppender, IDisposable
    {
        /// <summary>
        /// Once closed, OnClose is not run again by further Close calls.
        /// </summary>
        private bool mClosed;
        private bool mDisposed;
        private ResettableStringWriter mWriter;

        private const int BUFFER_MAX_CAPACITY = 1024;
        private const int INTITIAL_BUFFER_SIZE = 256;

        /// <summary>
        /// Add the LoggingEvent to some memory [caching Appender] or a file [IO Appender] ...
        /// </summary>
        public abstract void Append(LoggingEvent logEvent);

        /// <summary>
        /// All future properties to control the implementation of the Appender ...
        /// </summary>
        public abstract void SetProperty(string name, string value);

        internal virtual void Initialize(NameValueCollection properties)
        {
            Name = properties.Get("Name") ?? "Unnamed Appender";

            // The Layout must already be registered under this name, or initialization throws.
            var layout = properties.Get("Layout");
            if (string.IsNullOrEmpty(layout))
            {
                throw new ApplicationException(string.Format("The Appender {0} has no Layout name reference in the properties", Name));
            }
            ILayout lmLayout;
            if (!LogManager.TryFindLayout(layout, out lmLayout))
            {
                throw new ApplicationException(
                    string.Format("The Appender {0} references a Layout {1} that doesn't exist in the LogManager", Name, layout));
            }
            Layout = lmLayout;
        }

        internal ILayout Layout { get; private set; }

        /// <summary>
        /// Get/ set the Appender name.
        /// </summary>
        public String Name { get; set; }

        /// <summary>
        /// Close() the Appender ... do not call directly, this will happen at the end of the FW free/close methods
        /// </summary>
        public void Close()
        {
            lock (this)
            {
                if (!mClosed)
                {
                    OnClose();
                }
                mClosed = true;
            }
        }

        /// <summary>
        ///     Optional support for manage length and size of appended messages ...
        /// </summary>
        public virtual int Capacity
        {
            get
            {
                return Int32.MaxValue;
            }
            set
            {
            }
        }

        /// <summary>
        ///     Optional support for manage length and size of appended messages ...
        /// </summary>
        public virtual int Length
        {
            get
            {
                return Int32.MaxValue;
            }
        }

        protected virtual void OnClose()
        {
        }

        /// <summary>
        ///     Optional support for writing cached messages to somewhere ...
        /// </summary>
        public virtual void Flush()
        {
        }

        /// <summary>
        ///     Optional support for writing cached messages to some named place ...
        /// </summary>
        public virtual void Flush(string fileName)
        {
        }

        /// <summary>
        /// re-use the ResettableStringWriter between 1..n prior to sendoff of memory chunk ..
        /// </summary>
        protected string RenderLoggingEvent(LoggingEvent logEvent)
        {
            // Returns a copy via ToString, so the buffer can be reset on the next call.
            lock (this)
            {
                if (mWriter == null)
                {
                    // Invariant culture keeps number formatting the same on every machine.
                    mWriter = new ResettableStringWriter(System.Globalization.CultureInfo.InvariantCulture);
                }

                mWriter.Reset(BUFFER_MAX_CAPACITY, INTITIAL_BUFFER_SIZE);

                RenderLoggingEvent(mWriter, logEvent);
                return mWriter.ToString();
            }
        }

        /// <summary>
        /// Fills the given writer with the content of the given loggingEvent, formatting it using the current <see cref="Layout"/>.
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="logEvent"></param>
        protected void RenderLoggingEvent(TextWriter writer, LoggingEvent logEvent)
        {
            if (Layout == null)
            {
                throw new InvalidOperationException(string.Format("The Appender {0} does not have a Layout", Name));
            }

            Layout.Format(writer, logEvent);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!mDisposed)
            {
                lock (this)
                {
                    if (disposing && (mWriter != null))
                    {
                        mWriter.Dispose();
                        mWriter = null;
                    }
                    mDisposed = true;
                }
            }
        }
    }


    /// <summary>
    ///     An implementation of TextWriter (using StringWriter) that allows for the Reset method to be invoked
    ///     to allow pooling of these guys
    /// </summary>
    internal sealed class ResettableStringWriter : StringWriter
    {
        public ResettableStringWriter(IFormatProvider formatProvider)
            : base(formatProvider)
        {
        }

        /// <summary>
        ///     Clears the string writer buffer
        /// </summary>
        public void Reset(int maxCapacity, int defaultSize)
        {
            // Only shrinks capacity when above maxCapacity, so normal-sized buffers are kept
            // without reallocation.
            var sb = GetStringBuilder();
            sb.Length = 0;
            if (sb.Capacity > maxCapacity)
            {
                sb.Capacity = defaultSize;
            }
        }
    }
}
