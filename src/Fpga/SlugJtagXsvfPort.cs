/*
 * Bit-level JTAG port that drives TCK, TMS and TDI and samples TDO through single bit fields,
 * behind IJtagXsvfPort. Open saves the driver's global write delay and sets it to 0, selects mode
 * 2 and drives TCK and TDI low; Close zeroes every field and restores the delay, so each Open
 * needs a Close. SetTms and SetTdi only stage a Value, while SetTck writes its field at once.
 */
using System;
using System.Diagnostics;
using Agilent.ModularInstruments.Core.Fpga;
using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.Module;

namespace Agilent.ModularInstruments.Core.Fpga
{
    public class SlugJtagXsvfPort:IJtagXsvfPort
    {
        private readonly IBitField mJtagFESelBF;
        private readonly IBitField mTckBF;
        private readonly IBitField mTmsBF;
        private readonly IBitField mTdiBF;
        private readonly IBitField mTdoBF;
        /// <summary>
        /// Holds PCIeRegDriver.WriteDelay between Open and Close.
        /// </summary>
        private double mWriteDelay;

        public SlugJtagXsvfPort(IBitField JtagFESelBF,
                          IBitField TckBF,
                          IBitField TmsBF,
                          IBitField TdoBF,
                          IBitField TdiBF)
        {
            mJtagFESelBF = JtagFESelBF;
            mTckBF = TckBF;
            mTmsBF = TmsBF;
            mTdoBF = TdoBF;
            mTdiBF = TdiBF;
            return;
        }

        private SlugJtagXsvfPort()
        {
        }

        public void Open()
        {
           // A second Open before Close would save the zero delay and lose the first one.
           mWriteDelay = PCIeRegDriver.WriteDelay;
           PCIeRegDriver.WriteDelay = 0;

           // Values are staged first and then applied in order: select, TCK, TDI. TMS is not set
           // here.
           mJtagFESelBF.Value = 2;
           mTckBF.Value = 0;
           mTdiBF.Value = 0;
           mJtagFESelBF.Apply(false);
           mTckBF.Apply(false);
           mTdiBF.Apply(false);
           return;
        }

        public void Close()
        {
            mJtagFESelBF.Value = 0;
            mTckBF.Value = 0;
            mTmsBF.Value = 0;
            mTdiBF.Value = 0;
            mJtagFESelBF.Apply(false);
            mTckBF.Apply(false);
            mTmsBF.Apply(false);
            mTdiBF.Apply(false);
            PCIeRegDriver.WriteDelay = mWriteDelay;
            return;
        }

        /// <summary>
        /// Written immediately, unlike TMS and TDI, which only stage a Value.
        /// </summary>
        public void SetTck(JtagPortState PortState)
        {
            mTckBF.Write((int)PortState);
            return;
        }

        public void SetTms(JtagPortState PortState)
        {
            mTmsBF.Value = (int)PortState;
            return;
        }

        public void SetTdi(JtagPortState PortState)
        {
            mTdiBF.Value = (int)PortState;
            return;
        }

        /// <summary>
        /// Drives TCK low and then high, one rising edge.
        /// </summary>
        public void PulseClock()
        {
            SetTck(JtagPortState.Zero);
            SetTck(JtagPortState.One);
            return;
        }

        public JtagPortState ReadTdoBit()
        {
            if (mTdoBF.Read() == 0)
               return JtagPortState.Zero;
            else
               return JtagPortState.One;
        }

        /// <summary>
        /// Ends when Microseconds have elapsed or after Microseconds clock pulses, whichever comes
        /// first. For example, 100 allows at most 100 pulses, and 0 or less returns at once.
        /// </summary>
        public void WaitTime(int Microseconds)
        {
            //actual wait time will be machine dependent
            Microseconds = Math.Min(10000000, Microseconds);
            // Input is capped at 10 s; stopTicks converts it to Stopwatch ticks.
            double stopTicks = Stopwatch.Frequency * Microseconds * 1e-6;
            //Called for half TCK period - so we will kill the time by Max time in this loop too. 
            Stopwatch sw = new Stopwatch();
            sw.Start();
            for (int i = 0; i < Microseconds; i++)
            {
                if (sw.ElapsedTicks >= stopTicks)
                    break;
                PulseClock();
            }
            sw.Stop();
            return;
        }
    }  //==class==
}
