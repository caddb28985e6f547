using System;
using Agilent.ModularInstruments.Core.Register;

namespace Agilent.ModularInstruments.Core.Events
{
    /// <summary>
    /// Generic Event Handler
    /// 
    /// Note: This class MUST be created in a location in your code that always has activity.
    /// For example, in the Instrument constructor instead of from Initialize(), because
    /// Initialize can be called without any other activity. At worst, Reset might be allowed
    /// before Initialize and the behavior could appear erratic.
    /// </summary>
    public class GenericCoreEvents : AbstractCoreEvents
    {
        private readonly Reg32 mEvents;
        private readonly Reg32 mInterruptMask;
        private readonly Reg32 mInterruptMaskSet;
        private readonly Reg32 mInterruptMaskClear;

        /// <summary>
        /// Optional. When set, a 1 is written to it before each interrupt's register reads.
        /// </summary>
        private readonly IBitField mUpdateShadowRegisters;

        public GenericCoreEvents(Reg32 events, Reg32 interruptMask, Reg32 interruptMaskSet, Reg32 interruptMaskClear)
            : this(events, interruptMask, interruptMaskSet, interruptMaskClear, null)
        {
        }

        public GenericCoreEvents(Reg32 events, Reg32 interruptMask, Reg32 interruptMaskSet, Reg32 interruptMaskClear,
            IBitField updateShadowRegisters)
        {
            mEvents = events;
            mInterruptMask = interruptMask;
            mInterruptMaskSet = interruptMaskSet;
            mInterruptMaskClear = interruptMaskClear;

            mUpdateShadowRegisters = updateShadowRegisters;
        }

        /// <summary>
        /// Without a set register this falls back to a locked read-modify-write of the mask. With
        /// neither register it does nothing.
        /// </summary>
        public override void EnableEvent(int eventMask)
        {
            if (mInterruptMaskSet == null)
            {
                if (mInterruptMask != null)
                {
                    // The lock covers only this instance's register accesses. Writes made by other
                    // code are not serialized by it.
                    lock (mInterruptMask) // lock entire read-modify-write cycle
                    {
                        mInterruptMask.Write(mInterruptMask.Value | eventMask);
                    }
                }
            }
            else
            {
                mInterruptMaskSet.Write(eventMask);
            }
        }

        public override void DisableEvent(int eventMask)
        {
            if (mInterruptMaskClear == null)
            {
                if (mInterruptMask != null)
                {
                    lock (mInterruptMask) // lock entire read-modify-write cycle
                    {
                        mInterruptMask.Write(mInterruptMask.Value & ~eventMask);
                    }
                }
            }
            else
            {
                mInterruptMaskClear.Write(eventMask);
            }
        }

        public override void ClearEvent(int eventMask)
        {
            if (mEvents != null)
            {
                mEvents.Write(eventMask);
            }
        }

        public override int Events
        {
            // Without an event register nothing is ever pending, so every interrupt counts as
            // spurious.
            get { return mEvents != null ? mEvents.Read() : 0; }
        }

        public override int EventMask
        {
            // Without a mask register every bit reads as enabled, so EnableEventConfiguration
            // always sees the event as already on and never calls EnableEvent.
            get { return mInterruptMask != null ? mInterruptMask.Read() : -1; }
        }

        /// <summary>
        /// Convert an EventId to an event mask
        /// </summary>
        public override int GetEventMask(Enum EventId)
        {
            throw new NotImplementedException("GetEventMask");
        }

        /// <summary>
        /// A generic module has no analog bus event bit.
        /// </summary>
        public override event EventHandler ABusCollectionComplete
        {
            add { throw new NotImplementedException("ABusCollectionComplete"); }
            remove { }
        }

        /// <summary>
        /// Some instruments require updating shadow registers before accessing other registers during interrupt processing
        /// </summary>
        public override void PrepareRegisters()
        {
            if (mUpdateShadowRegisters != null)
            {
                mUpdateShadowRegisters.Write(1);
            }
        }
    }
}
