/*
 * Holds a 64-bit register of status bits that can be set, cleared and tested by mask, each under a
 * lock. The Enum overloads turn the value into a mask through BitsToMask, which derived classes
 * may override.
 */
using System;

namespace Agilent.ModularInstruments.Core.Status
{
    /// <summary>
    /// Base status event implementation
    /// </summary>
    public class CoreStatusEvents : IStatusEvents
    {
        public long StatusEventRegister { get; set; }
        protected readonly object mRegisterLock = new object();

        public void Reset()
        {
            // A mask of -1 has all 64 bits set, so clearing with it zeroes the whole register.
            ClearStatusEvent(-1);
        }

        public void ClearStatusEvent(Int64 Mask)
        {
            lock (mRegisterLock)
            {
                // Only the bits set in Mask are cleared: a register of 0b0110 cleared with 0b0010
                // becomes 0b0100.
                StatusEventRegister &= ~Mask;
            }
        }

        public void ClearStatusEvent(Enum Bits)
        {
            ClearStatusEvent(BitsToMask(Bits));
        }

        public void SetStatusEvent(Int64 Mask)
        {
            lock (mRegisterLock)
            {
                StatusEventRegister |= Mask;
            }
        }

        public void SetStatusEvent(Enum Bits)
        {
            SetStatusEvent(BitsToMask(Bits));
        }

        public bool GetStatusEventState(Int64 Mask)
        {
            lock (mRegisterLock)
            {
                return (StatusEventRegister & Mask) != 0;
            }
        }

        public bool GetStatusEventState(Enum Bits)
        {
            return GetStatusEventState(BitsToMask(Bits));
        }

        protected virtual Int64 BitsToMask(Enum Bits) { return Convert.ToInt64(Bits); }
    }
}
