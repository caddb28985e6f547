using System;

namespace Agilent.ModularInstruments.Core.Register
{
    /// <summary>
    /// Register kinds and access flags; each name has a bit of its own. Normal is no flag.
    /// </summary>
    [Flags]
    public enum RegType
    {
        Normal = 0,
        NoForce = 1 << 0,
        RW = 1 << 1,
        WO = 1 << 2,
        Feldspar = 1 << 3,
        VolatileRw = 1 << 4,
        Buffer = 1 << 5,
        NoValue = 1 << 6,
        ReadOnly = 1 << 7,
        WriteOnly = 1 << 8,
        ReadWrite = 1 << 9,
        Command = 1 << 10,
        Flash = 1 << 11,
        command = 1 << 12,
        int16 = 1 << 13,
        int32 = 1 << 14,
        int64 = 1 << 15,
        int128 = 1 << 16,
        eventStatus = 1 << 17
    }
}
