/*
 * Holds fixed, read-only ranges in hertz that limit synthesizer frequency and digitizer sample
 * rate and bandwidth for each option code. In each digitizer pair the bandwidth ceiling is 0.8 of
 * the sample-rate ceiling: 40e6 of 50e6, 100e6 of 125e6, and 160e6 of 200e6.
 */
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Core.Utility.Log;
using ILogger = Agilent.ModularInstruments.Core.Utility.Log.ILogger;

namespace Agilent.ModularInstruments.Core.Module
{
    public static class OptionedLimits
    {
        // Synthesizer
        public static readonly FixedRange<double> FREQUENCY_F03_LIMITS = new FixedRange<double>(1e6, 3e9, Units.Hz);    
        public static readonly FixedRange<double> FREQUENCY_F06_LIMITS = new FixedRange<double>(1e6, 6e9, Units.Hz);    
        /// <summary>
        /// Unlike F03 and F06, this range starts at 1.1e9 rather than 1e6; it shares the 6e9 upper
        /// bound with F06.
        /// </summary>
        public static readonly FixedRange<double> FREQUENCY_F1A_LIMITS = new FixedRange<double>(1.1e9, 6e9, Units.Hz);    

        // Digitizer
        public static readonly FixedRange<double> SAMPLE_RATE_B04_LIMITS = new FixedRange<double>(1, 50e6, Units.Hz);    
        public static readonly FixedRange<double> BANDWIDTH_B04_LIMITS = new FixedRange<double>(1, 40e6, Units.Hz);    

        public static readonly FixedRange<double> SAMPLE_RATE_B10_LIMITS = new FixedRange<double>(1, 125e6, Units.Hz);    
        public static readonly FixedRange<double> BANDWIDTH_B10_LIMITS = new FixedRange<double>(1, 100e6, Units.Hz);    

        public static readonly FixedRange<double> SAMPLE_RATE_B16_LIMITS = new FixedRange<double>(1, 200e6, Units.Hz);    
        public static readonly FixedRange<double> BANDWIDTH_B16_LIMITS = new FixedRange<double>(1, 160e6, Units.Hz);    
    }
}
