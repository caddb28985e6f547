/*
 * Binds the shared event logic to one module's common register set. Enabling and disabling write
 * bits to separate mask-set and mask-clear registers, clearing writes bits back to the event
 * register, and the status properties read the event and interrupt-mask registers directly. Each
 * typed .NET event subscribes its handlers to one fixed bit through the base AddHandler and
 * RemoveHandler, while the error events are forwarded to a separate carrier events object that
 * uses its own bit numbering. The constructor builds event names from the mask register's bit
 * fields, which creates a configuration for every named bit.
 */
using System;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.Utility;

namespace Agilent.ModularInstruments.Core.Events
{
    /// <summary>
    /// Note: This class MUST be created in a location in your code that always has activity.
    /// For example, in the Instrument constructor instead of from Initialize(), because
    /// Initialize can be called without any other activity. At worst, Reset might be allowed
    /// before Initialize and the behavior could appear erratic.
    /// </summary>
    public class CommonCoreEvents : AbstractCoreEvents
    {
        private readonly Reg32 mEvents;
        private readonly Reg32 mInterruptMask;
        private readonly Reg32 mInterruptMaskSet;
        private readonly Reg32 mInterruptMaskClear;

        // Carrier and Slug events are forwarded to these events
        protected readonly ICoreEvents mCarrierErrors;
        protected readonly ICoreEvents mSlugErrors;

        public CommonCoreEvents(CommonReg registers, ICoreEvents carrierErrors, ICoreEvents slugErrors)
        {
            mEvents = registers.Event.GetReg;
            mInterruptMask = registers.InterruptMask.GetReg;
            mInterruptMaskSet = registers.InterruptMaskSet.GetReg;
            mInterruptMaskClear = registers.InterruptMaskClr.GetReg;
            mCarrierErrors = carrierErrors;
            mSlugErrors = slugErrors;

            // Must run after mInterruptMask is assigned, because the names come from that
            // register's bit fields.
            BuildEventNames();
        }

        /// <summary>
        /// Passes null for both forwarded event sources.
        /// </summary>
        public CommonCoreEvents(CommonReg registers) : this(registers, null, null)
        {
        }

        public override void EnableEvent(int eventMask)
        {
            // Writes only the given bits to the set register instead of doing a read-modify-write
            // of the mask, so no lock is taken here.
            mInterruptMaskSet.Write(eventMask);
        }

        public override void DisableEvent(int eventMask)
        {
            // DisableAllEvents in the base passes -1, so all 32 bits are written to the clear
            // register.
            mInterruptMaskClear.Write(eventMask);
        }

        public override void ClearEvent(int eventMask)
        {
            // The base EventHandler reads this same register through Events and masks it with
            // EventMask before it dispatches.
            mEvents.Write(eventMask);
        }

        public override int Events
        {
            get { return (mEvents.Read()); }
        }

        public override int EventMask
        {
            get { return (mInterruptMask.Read()); }
        }

        public override int GetEventMask(Enum EventId)
        {
            // The Enum is unboxed through object to EventBF, so ids are matched by their EventBF
            // value.
            switch ((EventBF)(object)EventId)
            {
                case EventBF.ABusComplete: return 0x0001;
                // The error bit is the sign bit, so it needs an unchecked cast; the result is
                // -2147483648.
                case EventBF.Error: return unchecked((int)0x80000000);
                case EventBF.FlashComplete: return 0x0004;
                case EventBF.SlugError: return 0x40000000;
                case EventBF.SlugFlashComplete: return 0x0002;
                case EventBF.Timer: return 0x2000;
                case EventBF.Timer2: return 0x4000;
                case EventBF.Timer3: return 0x8000;
                case EventBF.Timer4: return 0x10000;
                case EventBF.Trig1: return 0x20000000;
                case EventBF.Trig2: return 0x10000000;
                case EventBF.Trig3: return 0x08000000;
                case EventBF.Trig4: return 0x04000000;
                case EventBF.UserEvent: return 0x1000;
                // Any id that is not listed throws instead of returning zero.
                default: throw new InvalidParameterException(string.Format("Unhandled EventId: {0}", EventId));
            }
        }

        public override event EventHandler ABusCollectionComplete
        {
            // Passes false, so these handlers run inline while the base holds mLock during
            // interrupt servicing; every other event below passes true and runs on the thread
            // pool.
            add { AddHandler(0x0001, value, false); }
            remove { RemoveHandler(0x0001, value); }
        }

        public virtual event EventHandler FlashCmdComplete
        {
            add { AddHandler(0x0004, value, true); }
            remove { RemoveHandler(0x0004, value); }
        }

        public virtual event EventHandler UserEvent
        {
            add { AddHandler(0x1000, value, true); }
            remove { RemoveHandler(0x1000, value); }
        }

        public virtual event EventHandler TimerExpired
        {
            add { AddHandler(0x2000, value, true); }
            remove { RemoveHandler(0x2000, value); }
        }

        public virtual event EventHandler Trig1TransitionDetected
        {
            add { AddHandler(0x20000000, value, true); }
            remove { RemoveHandler(0x20000000, value); }
        }

        public virtual event EventHandler Trig2TransitionDetected
        {
            add { AddHandler(0x10000000, value, true); }
            remove { RemoveHandler(0x10000000, value); }
        }

        public virtual event EventHandler Trig3TransitionDetected
        {
            add { AddHandler(0x08000000, value, true); }
            remove { RemoveHandler(0x08000000, value); }
        }

        public virtual event EventHandler Trig4TransitionDetected
        {
            add { AddHandler(0x04000000, value, true); }
            remove { RemoveHandler(0x04000000, value); }
        }

        public virtual event EventHandler SlugFlashCmdComplete
        {
            // Boxes the EventBits value so the object overload in the base casts it back to int.
            add { AddHandler((object)EventBits.SlugFlashComplete, value, true); }
            remove { RemoveHandler((object)EventBits.SlugFlashComplete, value); }
        }

        // Carrier event support
        public virtual event EventHandler SlugFlashError
        {
            // Bits 1, 2, 4 and 8 belong to mCarrierErrors' own registers, not this module's, so
            // that object enables, dispatches and clears them.
            add { mCarrierErrors.AddHandler(1, value, true); }
            remove { mCarrierErrors.RemoveHandler(1, value); }
        }

        public virtual event EventHandler FlashError
        {
            add { mCarrierErrors.AddHandler(2, value, true); }
            remove { mCarrierErrors.RemoveHandler(2, value); }
        }

        public virtual event EventHandler FlashLockedError
        {
            add { mCarrierErrors.AddHandler(4, value, true); }
            remove { mCarrierErrors.RemoveHandler(4, value); }
        }

        public virtual event EventHandler BlazeError {
            add { mCarrierErrors.AddHandler(8, value, true); }
            remove { mCarrierErrors.RemoveHandler(8, value); }
        }

        /// <summary>
        /// Go through the interrupt mask bit fields and create a string for each event
        /// </summary>
        protected void BuildEventNames()
        {
            if (mInterruptMask != null)
            {
                // Each bit field gets its own configuration keyed by its mask, even before any
                // handler is added.
                for (uint bitIndex = 0; bitIndex < mInterruptMask.NumBitFields; bitIndex++)
                {
                    IBitField b = mInterruptMask.Field(bitIndex);
                    if (b != null)
                    {
                        CoreEventConfiguration conf = GetEventConfiguration((int)b.Mask);
                        // For example, a field with mask 0x2000 becomes "0x00002000 (" plus its
                        // short name plus ")". Without this, EventName falls back to eight hex
                        // digits with no prefix.
                        conf.EventName = string.Format("0x{0:x8} ({1})", b.Mask, b.ShortName);
                    }
                }
            }
        }
    }
}
