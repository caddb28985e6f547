/*
 * Wraps the high-resolution performance counter (Stopwatch) for CodeTimer and HiPerfTimer.
 * TimeBaseCount reads the counter on every call. TimeBaseFreq asks for the counter frequency, in
 * counts per second, only on first use and returns the cached value afterwards; dividing a
 * difference of two counts by it gives seconds.
 */
using System.Diagnostics;

namespace Agilent.ModularInstruments.Core.Utility.CodeTiming
{
    public static class TimeBase
    {
        private static bool QueryPerformanceCounter(out long lpPerformanceCount)
        {
            lpPerformanceCount = Stopwatch.GetTimestamp();
            return true;
        }

        private static bool QueryPerformanceFrequency(out long lpFrequency)
        {
            lpFrequency = Stopwatch.Frequency;
            return true;
        }

        public static long TimeBaseCount
        {
            get
            {
                QueryPerformanceCounter(out m_TimeBaseCount);
                return m_TimeBaseCount;
            }
        }

        public static long TimeBaseFreq
        {
            get
            {
                // One query is enough because the performance counter frequency is fixed while the
                // system runs.
                if (!m_Initialized)
                {
                    QueryPerformanceFrequency(out m_TimeBaseFreq);
                    m_Initialized = true;
                }

                return m_TimeBaseFreq;
            }
        }

        static TimeBase()
        {
            m_TimeBaseCount = m_TimeBaseFreq = 0;
        }

        private static long m_TimeBaseCount = 0;
        private static long m_TimeBaseFreq  = 0;
        private static bool m_Initialized   = false;
    }
}
