using System;

namespace Agilent.ModularInstruments.Core.Settings
{
    /// <summary>
    /// Pending-change bits of a settings object; each class casts its own bit enum into this one.
    /// </summary>
    [Flags]
    public enum CorePropertyChanged : uint
    {
        All = 0xFFFFFFFF
    }
}
