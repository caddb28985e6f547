/*
 * Holds a boolean whose value is mirrored in a ManualResetEvent, so threads can read it under a
 * lock, block on the event until it is set, or Monitor.Wait on Lock for a pulse.
 */
using System;
using System.Threading;

namespace Agilent.ModularInstruments.Core.Utility
{
    public class InterlockedState 
    {
        private readonly Object mLock = new Object();
        private readonly ManualResetEvent mEvent = new ManualResetEvent(false);

        private bool mState;

        public bool IsSet
        {
            get
            {

                lock (mLock)
                {
                    return mState;
                }
            }
            // Changes the flag and the event together under the lock, then pulses, so every
            // Monitor.Wait on Lock wakes after any assignment, even one that keeps the value.
            set
            {
                lock (mLock)
                {
                    mState = value;
                    if (value)
                        Event.Set();
                    else
                        Event.Reset();
                    Monitor.PulseAll(mLock);
                }
            }
        }

        public Object Lock
        {
            get { return mLock; }
        }

        public ManualResetEvent Event
        {
            get { return mEvent; }
        }
    }
}
