/*
 * Time stamps and elapsed times on the TimeBase counter, in seconds unless the name says
 * otherwise.
 */
using Agilent.ModularInstruments.Core.Utility.CodeTiming;

namespace Agilent.ModularInstruments.Core.Utility
{
    public static class HiPerfTimer
    {
        private static long mMark = TimeBase.TimeBaseCount;

        public static long TimeStamp
        {
            get { return TimeBase.TimeBaseCount; }
        }

        public static double ElapsedTime(long start, long stop)
        {
            return (double)(stop - start) / TimeBase.TimeBaseFreq;
        }

        public static double ElapsedTime(long start)
        {
            return ElapsedTime(start, TimeStamp);
        }

        /// <summary>
        /// Marks the time that the parameterless ElapsedTime measures from.
        /// </summary>
        public static void MarkTime()
        {
            mMark = TimeStamp;
        }

        public static double ElapsedTime()
        {
            return ElapsedTime(mMark);
        }

        public static double ElapsedTime_mS(long start, long stop)
        {
            return ElapsedTime(start, stop) * 1000.0;
        }

        public static bool ElaspedTimeHasOccurred(long start, double seconds)
        {
            return ElapsedTime(start) >= seconds;
        }

        public static void BusyWait(double seconds)
        {
            Timer.SpinDelay(seconds);
        }
    }
}
