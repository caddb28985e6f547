/*
 * Measures elapsed time in seconds between Start and Stop using the performance counter read
 * through TimeBase. The first instance constructed measures the cost of two back-to-back counter
 * reads, averages it over NUM_AVERAGES tries and stores it in static fields shared by all
 * instances. Stop subtracts this overhead from every span.
 */
using System;

namespace Agilent.ModularInstruments.Core.Utility.CodeTiming
{
    public class CodeTimer
    {
        public CodeTimer()
        {
            if (!m_Initialized)
            {
                for (int i = 0; i < NUM_AVERAGES; i++)
                {
                    m_Start = TimeBase.TimeBaseCount;
                    m_Stop  = TimeBase.TimeBaseCount;
                    m_Overhead += m_Stop - m_Start;
                }
                m_Overhead /= NUM_AVERAGES;
                m_Initialized = true;
            }

            m_Start = m_Stop = 0;
        }

        static CodeTimer()
        {
        }

        private long m_Start = 0;
        private long m_Stop = 0;
        private const int NUM_AVERAGES = 10;
        private static bool m_Initialized = false;
        private static long m_Overhead = 0;

        public void Start()
        {
            m_Start = TimeBase.TimeBaseCount;
        }

        /// <summary>
        /// Stop timing
        /// </summary>
        /// <returns>Time in seconds</returns>
        public double Stop()
        {
            double timeDiff = 0;
            m_Stop = TimeBase.TimeBaseCount;
            // A span shorter than the overhead is reported as 0. Otherwise, a 5000-count span with
            // 20 counts of overhead at 10,000,000 Hz gives 4980 / 10,000,000 = 0.000498 s.
            if ((m_Stop - m_Start) < m_Overhead)
            {
                timeDiff = 0;
            }
            else
            {
                timeDiff = ((double)(m_Stop - m_Start - m_Overhead)) / ((double)(TimeBase.TimeBaseFreq));
            }
            return timeDiff;
        }

        public double TimeAction(string title, System.Action action)
        {
            this.Start();
            action.Invoke();
            return this.Stop();
        }
    }
}
