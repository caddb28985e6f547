/*
 * Kinds of core hardware events, each with display text in its Description attribute. Unknown is
 * -1, outside the 0 to 5 range of the named events.
 */
using Agilent.ModularInstruments.Utility;

namespace Agilent.ModularInstruments.Core.Events
{
    public enum CoreHardwareEventTypes
    {
        [Description("Unknown")]
        Unknown = -1,

        [Description("VCXO Unlocked")]
        VcxoUnlocked = 0,

        [Description("Settings Changed")]
        SettingsChanged = 1,

        [Description("Armed")]
        Armed = 2,

        [Description("Triggered")]
        Triggered = 3,

        [Description("Acquisition Complete")]
        AcquisitionComplete = 4,

        [Description("Timer Expired")]
        TimerExpired = 5
    }
}
