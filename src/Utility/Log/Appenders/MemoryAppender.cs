/*
 * Keeps the most recent logging events in a fixed-size ring buffer and writes them to a
 * time-stamped text file only when Flush is called. Initialize passes the FileName, Append and
 * Length properties through SetProperty, and Length resizes the buffer through Capacity and
 * ResetCache. Append, ResetCache and Flush all take mLock. Every Flush empties the buffer
 * afterwards, so each file holds only the events since the previous flush.
 */
using System;
using System.Collections.Specialized;
using System.IO;

namespace Agilent.ModularInstruments.Core.Utility.Log.Appenders
{
    internal class MemoryAppender : AbstractAppender
    {
        private readonly object mLock = new object();
        private LoggingEvent[] mLogItems;
        /// <summary>
        /// mNext is the slot the next event goes into, mCount is the number of valid slots and
        /// never exceeds the array length, and mCapacity is the requested size.
        /// </summary>
        private int mNext, mCount, mCapacity;
        /// <summary>
        /// Set once the buffer has wrapped; it tells Flush that the oldest event sits at mNext
        /// instead of at slot 0.
        /// </summary>
        private bool mLogOverFlow;
        internal const string FILE_NAME = "FileName";
        internal const string APPEND = "Append";
        internal const string LENGTH = "Length";

        internal override void Initialize(NameValueCollection properties)
        {
            base.Initialize(properties);

            SetProperty(FILE_NAME, properties.Get(FILE_NAME) ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "cachedlogger"));
            SetProperty(APPEND, properties.Get(APPEND) ?? "false");
            SetProperty(LENGTH, properties.Get(LENGTH) ?? "100000");

            ResetCache();
        }

        private void ResetCache()
        {
            lock (mLock)
            {
                // The array is only replaced when its size changes, so setting the same capacity
                // keeps the cached events; Flush sets the array to null first to force a fresh
                // one.
                if (mLogItems == null || mLogItems.Length != mCapacity)
                {
                    mLogItems = new LoggingEvent[mCapacity];
                    mNext = 0;
                    mCount = 0;
                    mLogOverFlow = false;
                }
            }
        }

        public override int Capacity
        {
            get { return mCapacity; }
            set
            {
                mCapacity = value;
                ResetCache();
            }
        }

        public override int Length
        {
            get { return mCount; }
        }

        public override void Append(LoggingEvent logEvent)
        {
            lock (mLock)
            {
                mLogItems[mNext] = logEvent;
                mNext++;
                mCount++;

                // Worked trace with capacity 3 and five appends: the array ends as [e4, e5, e3],
                // mNext is 2, mCount stays 3 and the overflow flag is set.
                if (mCount > mLogItems.Length)
                {
                    mCount = mLogItems.Length;
                    mLogOverFlow = true;
                }

                if (mNext >= mLogItems.Length)
                    mNext = 0;
            }
        }

        private bool AppendFile { get; set; }

        private string FileName { get; set; }

        public override void SetProperty(String name, String value)
        {
            switch (name)
            {
                case FILE_NAME:
                    FileName = value;
                    return;
                case APPEND:
                    bool append;
                    if (bool.TryParse(value, out append))
                    {
                        AppendFile = append;
                    }
                    else
                    {
                        // Text that is not a valid boolean falls back to false rather than
                        // throwing.
                        AppendFile = false;
                    }
                    return;
                case LENGTH:
                    int capacity;
                    if (int.TryParse(value, out capacity))
                    {
                        Capacity = capacity;
                    }
                    else 
                    {
                        // Unparsable length text falls back to the same 100000-entry default used
                        // in Initialize.
                        Capacity = 100000;
                    }
                    return;
            }
        }

        public override void Flush()
        {
            Flush(FileName);
        }

        public override void Flush(string fileName)
        {
            lock (mLock)
            {
                // check for directory naming
                string mergedFileName;
                // A bare name with no directory part equals its own GetFileName result, and it is
                // placed in the Personal folder.
                if (Path.GetFileName(fileName) == fileName)
                {
                    // directory not specified - assume the base directory
                    mergedFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), fileName);
                }
                else
                {
                    // directory is specified
                    mergedFileName = fileName;
                }

                try
                {
                    string now = DateTime.Now.ToString("u");
                    // remove ':' because these are illegal file name chars in Windows
                    now = now.Replace(':', '_');
                    now = now.Replace("Z", "");
                    // The "u" format gives yyyy-MM-dd HH:mm:ssZ; after the replacements the stamp
                    // reads yyyy-MM-dd HH_mm_ss and is joined straight onto the name, so the
                    // default file is cachedloggeryyyy-MM-dd HH_mm_ss.txt.
                    string absoluteFileName = mergedFileName + now + ".txt";


                    if (File.Exists(absoluteFileName) && !AppendFile)
                    {
                        File.Delete(absoluteFileName);
                    }

                    using (StreamWriter stream = new StreamWriter(absoluteFileName, AppendFile))
                    {
                        // write cached logging items:
                        int n = mLogOverFlow? mNext : 0;
                        // n starts at the oldest event and wraps back to slot 0 at the array end;
                        // in the capacity-3 trace above the loop prints e3, e4, e5.
                        for (int i = 0; i < mCount; i++)
                        {
                            try
                            {
                                this.RenderLoggingEvent(stream, mLogItems[n]);
                            }
                            catch (Exception ex)
                            {
                                // A failing item is replaced by an error line giving its position,
                                // so one bad event does not stop the rest of the dump.
                                stream.WriteLine(String.Format("Error formatting log item #{0}: {1}", i, ex.Message));
                            }
                            n++;
                            if (n == mLogItems.Length)
                                n = 0;
                        }

                        // add the final flush:
                        try
                        {
                            this.RenderLoggingEvent(stream, new LoggingEvent(LogLevel.Info, String.Format("{0} - flush request", DateTime.Now)));
                        }
                        catch
                        {
                            stream.WriteLine(String.Format("{0} - flush request", DateTime.Now));
                        }
                    }
                }
                finally
                {
                    // The finally block runs even when the file cannot be opened, so the cache is
                    // emptied either way and the exception still reaches the caller.
                    mLogItems = null;

                    // create a new cache
                    ResetCache();
                }
            }
        }
    }
}
