/*
 * Names the unit a value or range is in, as PropertyLimits ranges carry.
 */
namespace Agilent.ModularInstruments.Core.Utility
{
    public enum Units
    {
        Volts,
        vRMS,
        dBm,
        Seconds,
        Hz
    }
}
