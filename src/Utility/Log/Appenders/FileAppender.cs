/*
 * Writes each logging event through one StreamWriter that is opened once, during Initialize, and
 * kept until disposal. ImmediateFlush and Append default to true, and the file defaults to
 * logger.log in the user's Personal folder. If the file cannot be opened the writer stays null and
 * Append drops every event. Appending and closing both lock on the writer, so concurrent calls do
 * not interleave output.
 */
using System;
using System.Collections.Specialized;
using System.IO;

namespace Agilent.ModularInstruments.Core.Utility.Log.Appenders
{
    internal class FileAppender : AbstractAppender
    {
        private bool ImmediateFlush { get; set; }
        private bool AppendFile { get; set; }
        private string FileName { get; set; }
        private StreamWriter mStreamWriter;

        internal override void Initialize(NameValueCollection properties)
        {
            base.Initialize(properties);
            
            // optional properties
            var immediateFlush = properties.Get("ImmediateFlush") ?? "true";
            // bool.Parse throws FormatException for text other than true or false, so a bad value
            // stops initialization before the file is opened.
            ImmediateFlush = bool.Parse(immediateFlush);

            FileName = properties.Get("FileName") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "logger.log");
            
            var appendFile = properties.Get("Append") ?? "true";
            AppendFile = bool.Parse(appendFile);

            OpenFile();
        }

        protected override void Dispose(bool disposing)
        {
            lock (this)
            {
                base.Dispose(disposing);

                // The writer is closed, disposed and set to null while the instance lock is held,
                // so a second Dispose call finds it null and skips this block.
                if (disposing && (mStreamWriter != null))
                {
                    Close();
                    mStreamWriter.Dispose();
                    mStreamWriter = null;
                }    
            }
                       
        }

        protected override void OnClose()
        {
            if (mStreamWriter != null)
            {
                lock (mStreamWriter)
                {
                    mStreamWriter.Close();
                    base.OnClose();
                }
            }
        }

        private void OpenFile()
        {
            try
            {
                mStreamWriter = new StreamWriter(FileName, AppendFile) { AutoFlush = ImmediateFlush };
            }
            catch (Exception)
            {
                mStreamWriter = null;
            }
        }

        public override void Append(LoggingEvent logEvent)
        {
            var writer = mStreamWriter;
            if (writer != null)
            {
                lock (writer)
                {
                    if (writer.BaseStream.CanWrite)
                    {
                        this.RenderLoggingEvent(writer, logEvent);
                    }
                }
            }
        }

        public override void SetProperty(String name, String value)
        {
        }
    }
}
