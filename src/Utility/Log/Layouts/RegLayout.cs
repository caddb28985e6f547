/*
 * Formats each event as one line: the level text, the running time since the first formatted
 * event, the time since the previous formatted event in a unit picked by size, and then the
 * message. String messages go through the base format-string path. Other messages go to the
 * renderer registered for the Tag's type, and register-access events also get their operation
 * description. Both timestamps are instance state updated while formatting, so the columns follow
 * the order in which this instance is asked to format events.
 */
using System;
using System.IO;
using System.Text;
using Agilent.ModularInstruments.Utility;

namespace Agilent.ModularInstruments.Core.Utility.Log.Layouts
{
    /// <summary>
    /// Format message with Specialized Time columns and LogLevel.
    /// </summary>
    internal class RegLayout : AbstractLayout
    {
        /// <summary>
        /// Int64.MinValue marks that no event has been formatted yet; Format replaces both fields
        /// on the first event.
        /// </summary>
        protected long mTprevious = Int64.MinValue;
        protected long mTstart = Int64.MinValue;
        /// <summary>
        /// Reused scratch buffer for GenerateTimeString; it is cleared on each call and is not
        /// locked.
        /// </summary>
        private readonly StringBuilder mSout = new StringBuilder();

        public override void Format(TextWriter writer, LoggingEvent logEvent)
        {
            if (logEvent == null)
                throw new ArgumentNullException("logEvent");

            if (mTstart == Int64.MinValue)
            {
                mTprevious = logEvent.Timestamp;
                mTstart = mTprevious;
            }

            writer.Write(String.Format("[{0}] - ", logEvent.Level.GetAttribute()));
            if (logEvent.Message is String)
            {
                writer.Write(GenerateTimeString(logEvent.Timestamp));
                writer.Write(' ');
                WriteMessage(writer, logEvent);
            }
            else
            {
                IRenderer renderer;
                // The renderer is chosen by the Tag's type, not the message's type, so a
                // non-string message without a Tag falls back to plain output.
                if (logEvent.Tag != null && LogManager.TryFindRenderer(logEvent.Tag.GetType(), out renderer))
                {
                    var ccLogEvent = logEvent as CommonCarrierLoggingEvent;
                    if (ccLogEvent != null)
                    {
                        writer.Write(string.Format("{0} {1} {2}", GenerateTimeString(logEvent.Timestamp),
                                                   ccLogEvent.Operation.GetAttribute(),
                                                   renderer.Render(logEvent.Message, logEvent.Tag)));
                    }
                    else
                    {
                        writer.Write(string.Format("{0} {1}", GenerateTimeString(logEvent.Timestamp),
                                                   renderer.Render(logEvent.Message, logEvent.Tag)));
                    }
                }
                else
                {
                    writer.Write("{0} {1}", GenerateTimeString(logEvent.Timestamp), logEvent.Message);
                }
            }
            writer.WriteLine();
        }

        /// <summary>
        /// Specialized Time Columns with logging "Ti of Tn" and "running total Sec" as well as the current "elapsed" time.
        /// </summary>
        private string GenerateTimeString(long timestamp)
        {
            mSout.Length = 0;
            var totalTime = HiPerfTimer.ElapsedTime(mTstart, timestamp);
            mSout.Append(string.Format("{0,10:##0.000000} s", totalTime));
            // Reading the delta also moves mTprevious to this timestamp, so it must be read once
            // per event. Example: a delta of 0.0025 s takes the mS branch and is written as "
            // 2.5 mS ".
            var priorTime = GetElapsedTime(timestamp);
            if (priorTime < 1e-6)
            {
                mSout.Append(string.Format("{0,7:####0} nS ", priorTime * 1e9));
            }
            else if (priorTime < 1e-3)
            {
                mSout.Append(string.Format("{0,7:##0.0} uS ", priorTime * 1e6));
            }
            else if (priorTime < 1)
            {
                mSout.Append(string.Format("{0,7:##0.0} mS ", priorTime * 1e3));
            }
            else if (priorTime < 10)
            {
                // From one second up, the delta stays in seconds with fewer decimals as it grows,
                // which keeps the column seven characters wide.
                mSout.Append(string.Format("{0,7:0.0##} s  ", priorTime));
            }
            else if (priorTime < 100)
            {
                mSout.Append(string.Format("{0,7:#0.00} s  ", priorTime));
            }
            else if (priorTime < 1000)
            {
                mSout.Append(string.Format("{0,7:##0.0} s  ", priorTime));
            }
            else
            {
                mSout.Append(string.Format("{0,7:####0} s ", priorTime));
            }
            return mSout.ToString();
        }

        /// <summary>
        /// Elapsed time since the previously logged event.
        /// </summary>
        private double GetElapsedTime(long timestamp)
        {
            var retVal = HiPerfTimer.ElapsedTime(mTprevious, timestamp);
            mTprevious = timestamp;
            return retVal;
        }
    }
}
