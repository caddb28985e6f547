using Agilent.ModularInstruments.Utility;

namespace Agilent.ModularInstruments.Core.Utility.Log
{
    /// <summary>
    /// Values rise with severity: a logger passes an event whose level is at or above its own,
    /// so Off blocks everything and All passes everything.
    /// </summary>
    public enum LogLevel
    {
        [Description("All")] All = 0,
        [Description("Finest")] Finest = 1,
        [Description("Fine")] Fine = 2,
        [Description("Debug")] Debug = 3,
        [Description("Info")] Info = 4,
        [Description("Warning")] Warning = 5,
        [Description("Error")] Error = 6,
        [Description("Severe")] Severe = 7,
        [Description("Fatal")] Fatal = 8,
        [Description("Off")] Off = 9
    }
}
