using System;

namespace Agilent.ModularInstruments.Core.Status
{
    /// <summary>
    /// Bits of the core status event register; the value is the bit's mask.
    /// </summary>
    [Flags]
    public enum CoreStatusEventBits : long
    {
        CheckErrorQueue = 1
    }
}
