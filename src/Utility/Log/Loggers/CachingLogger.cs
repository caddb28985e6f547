using System;
using System.Collections.Specialized;

namespace Agilent.ModularInstruments.Core.Utility.Log.Loggers
{
    /// <summary>
    /// This class Initializes its properties from the logging configuration.
    /// Internally this caches LoggingEvents that have been pushed to it. Doesn't write to file until a flush command is received. Cache location is a Ring-buffer.
    /// CachingLogger: IRenderer contract to generate a LogItem Array and ensure that only a fixed number of LogItems exist at any one time. 
    /// The class is a self-generated RingBuffer of NOT YET Expired LogItems. The minimum number of log messages stored is specified by the Length property.
    /// The Length property can be set by the FW programmer to any reasonable number - System will NOT set this number.
    /// </summary>
    internal class CachingLogger : AbstractLogger
    {
        /// <summary>
        ///     Configured property for Length of cache - define the number LoggingEvents that are pushed and buffered in memory before the get flushed to a file.
        /// </summary>
        internal const string LENGTH = "Length";

        /// <summary>
        /// Ring buffer: mNext is the slot for the next event, mCount the number held (at most the
        /// array length), and mLogOverFlow marks that old events have been overwritten.
        /// </summary>
        private LoggingEvent[] mLogItems;
        private int mNext;
        private int mCount;
        private bool mLogOverFlow;

        internal override void Initialize(NameValueCollection properties)
        {
            base.Initialize(properties);
            // A missing or unparsable Length gives 100000 slots.
            var length = properties.Get(LENGTH) ?? "100000";
            int intBuff;
            if (!Int32.TryParse(length, out intBuff))
            {
                intBuff = 100000;
            }
            ResetCache(intBuff);
        }

        public override void LogAppend(LoggingEvent logEvent)
        {
            if (IsLoggingEnabledFor(logEvent.Level))
            {
                lock (mLock)
                {
                    // A Length of 0 makes this index out of range.
                    mLogItems[mNext++] = logEvent;
                    mCount++;
                    // Once full, each new event overwrites the oldest and mCount stays at the
                    // array length.
                    if (mCount > mLogItems.Length)
                    {
                        mCount = mLogItems.Length;
                        mLogOverFlow = true;
                    }
                    if (mNext >= mLogItems.Length)
                    {
                        mNext = 0;
                    }
                }
            }
        }

        public override void Flush()
        {
            lock (mLock)
            {
                WriteToAppender();
                // The cache is emptied after writing, so events are written once; the same
                // capacity is kept.
                ResetCache(mLogItems.Length);
                base.Flush();
            }
        }

        public override void Flush(string fileName)
        {
            lock (mLock)
            {
                WriteToAppender();
                ResetCache(mLogItems.Length);
                base.Flush(fileName);
            }
        }

        /// <summary>
        /// Write the LoggingEvent to the Appender ...
        /// </summary>
        private void WriteToAppender()
        {
            // After overflow the oldest event sits at mNext; otherwise at 0. Example: length 4, 6
            // events logged, mNext 2, written in slot order 2,3,0,1.
            var index = (mLogOverFlow) ? mNext : 0;
            for (var i = 0; i < mCount; i += 1)
            {
                mLogItems[index].LoggerName = Name;
                foreach (IAppender appender in mAppenders)
                {
                    appender.Append(mLogItems[index]);
                }
                ++index;
                if (index == mLogItems.Length)
                {
                    index = 0;
                }
            }
        }

        /// <summary>
        /// Reset number of LoggingEvents that ring-buffer in memory can hole ...
        /// </summary>
        private void ResetCache(int length)
        {
            lock (mLock)
            {
                // Setting Capacity also discards every cached event.
                mLogItems = new LoggingEvent[length];
                mNext = 0;
                mCount = 0;
                mLogOverFlow = false;
            }
        }

        /// <summary>
        /// Get/Set the Capacity of the Log ...
        /// </summary>
        public override int Capacity
        {
            get { return mLogItems.Length; }
            set { ResetCache(value); }
        }

        /// <summary>
        /// Get the number of LoggingEvent logged ...
        /// </summary>
        public override int Length
        {
            // Returns events held, not the ring size that the base class name suggests.
            get { return mCount; }
        }
    }
}
