/*
 * Imitates a carrier board's registers on top of a MockSession. WriteNotify takes each register
 * write, updates session.Memory and the shadow event and mask fields, and for some writes raises
 * events, starts timers, routes events to trigger lines or serves flash reads and writes. Any
 * change that leaves an event bit both set and unmasked sets mInterruptSignal. That wakes a
 * dedicated interrupt thread, which calls FireEventHandler on the session last stored in mSession.
 * Long timers run on pool threads that wait on mExitSignal, so Dispose can cut them short. Flash
 * contents live in two int arrays seeded in the constructor and exchanged with the caller through
 * session.Buffer32.
 */
using System;
using System.Threading;
using Agilent.ModularInstruments.Common.IO;

namespace Agilent.ModularInstruments.Core.Utility
{
    /// <summary>
    /// This class simulates the hardware behavior.
    /// </summary>
    public class HardwareSimulation : IDisposable
    {
        /// <summary>
        /// Register offsets within bar 0xB, matched against the offset passed to WriteNotify and
        /// used as keys into session.Memory.
        /// </summary>
        public const int CARRIER_CMD_ADDRESS = 0;

        /// <summary>
        /// All four trigger directions share one register, one bit per trigger, given by the
        /// CARRIER_TRIGn_DIRECTION_MASK constants below.
        /// </summary>
        public const int CARRIER_TRIG1_THRESHOLD_ADDRESS = 32;
        public const int CARRIER_TRIG2_THRESHOLD_ADDRESS = 36;
        public const int CARRIER_TRIG_DIRECTION_ADDRESS = 40;

        /// <summary>
        /// Trigger control registers; SimulateTrigger compares their low five bits with a
        /// TRIGGER_SELECT value. Triggers 3 and 4 sit after the timer register at 52.
        /// </summary>
        public const int CARRIER_TRIG1_CONTROL_ADDRESS = 44;
        public const int CARRIER_TRIG2_CONTROL_ADDRESS = 48;
        public const int CARRIER_TRIG3_CONTROL_ADDRESS = 56;
        public const int CARRIER_TRIG4_CONTROL_ADDRESS = 60;

        /// <summary>
        /// Writing a count to any of these starts the matching timer; GetTimerMask maps each offset
        /// to its expired-event bit.
        /// </summary>
        public const int CARRIER_TIMER_ADDRESS = 52;
        public const int CARRIER_TIMER2_ADDRESS = 84;
        public const int CARRIER_TIMER3_ADDRESS = 88;
        public const int CARRIER_TIMER4_ADDRESS = 92;

        /// <summary>
        /// A command word written to either CMD register runs the matching flash handler; the
        /// carrier handler takes its byte count less one from CARRIER_FLASH_LEN_ADDRESS.
        /// </summary>
        public const int PLUGIN_FLASH_CMD_ADDRESS = 1012;
        public const int CARRIER_FLASH_LEN_ADDRESS = 1016;
        public const int CARRIER_FLASH_CMD_ADDRESS = 1020;

        /// <summary>
        /// Writes to the error register clear the written bits; writes to the error mask register
        /// may raise the top event bit.
        /// </summary>
        public const int CARRIER_ERROR_ADDRESS = 1088;
        public const int CARRIER_ERROR_MASK_ADDRESS = 1092;

        public const int CARRIER_STATUS_ADDRESS = 1104;

        /// <summary>
        /// The event register and its mask; writes to SET and CLEAR change mask bits, not event
        /// bits.
        /// </summary>
        public const int CARRIER_EVENT_MASK_ADDRESS = 1124;
        public const int CARRIER_EVENT_ADDRESS = 1120;
        public const int CARRIER_EVENT_SET_ADDRESS = 1136;
        public const int CARRIER_EVENT_CLEAR_ADDRESS = 1140;

        /// <summary>
        /// A write here sets the trigger 1 event bit directly, without trigger routing.
        /// </summary>
        public const int CARRIER_TRIG1_PSUEDO_ADDRESS = 16385;

        /// <summary>
        /// Keys into session.Buffer32: flash reads leave their words here, and flash writes take
        /// theirs from here.
        /// </summary>
        public const int PLUGIN_FLASH_BUFFER_ADDRESS = 2048;
        public const int CARRIER_FLASH_BUFFER_ADDRESS = 4096;

        /// <summary>
        /// A flash address at or above its base becomes a word index into mCarrierFlash or
        /// mPluginFlash by subtracting the base and dividing by 4.
        /// </summary>
        public const int CARRIER_FIRST_FLASH_ADDRESS = 0x00FE0000;
        public const int PLUGIN_FIRST_FLASH_ADDRESS = 0x007C0000;

        /// <summary>
        /// SimulateTrigger skips a trigger whose bit is clear, but only once the direction register
        /// has been written.
        /// </summary>
        public const int CARRIER_TRIG1_DIRECTION_MASK = 0x1;
        public const int CARRIER_TRIG2_DIRECTION_MASK = 0x100;
        public const int CARRIER_TRIG3_DIRECTION_MASK = 0x10000;
        public const int CARRIER_TRIG4_DIRECTION_MASK = 0x1000000;

        /// <summary>
        /// Source codes held in the low five bits of a trigger control register;
        /// SimulateEventToTrigger maps one event bit to one of these.
        /// </summary>
        public const int TRIGGER_SELECT_TRIGGER1 = 0x1;
        public const int TRIGGER_SELECT_TRIGGER2 = 0x2;
        public const int TRIGGER_SELECT_TRIGGER3 = 0x3;
        public const int TRIGGER_SELECT_TRIGGER4 = 0x4;
        public const int TRIGGER_SELECT_USER_EVENT = 0x5;
        public const int TRIGGER_SELECT_TIMER1_EXPIRED = 0x6;
        public const int TRIGGER_SELECT_TIMER2_EXPIRED = 0x7;
        public const int TRIGGER_SELECT_TIMER3_EXPIRED = 0x8;
        public const int TRIGGER_SELECT_TIMER4_EXPIRED = 0x9;

        /// <summary>
        /// Event register bits; the trigger 1 to 4 bits run downward from bit 29 to bit 26.
        /// </summary>
        public const int EVENT_MASK_USER_EVENT = 0x00001000;
        public const int EVENT_MASK_TIMER1_EXPIRED = 0x00002000;
        public const int EVENT_MASK_TIMER2_EXPIRED = 0x00004000;
        public const int EVENT_MASK_TIMER3_EXPIRED = 0x00008000;
        public const int EVENT_MASK_TIMER4_EXPIRED = 0x00010000;
        public const int EVENT_MASK_TRIG1 = 0x20000000;
        public const int EVENT_MASK_TRIG2 = 0x10000000;
        public const int EVENT_MASK_TRIG3 = 0x8000000;
        public const int EVENT_MASK_TRIG4 = 0x4000000;

        /// <summary>
        /// Working copies of the event and mask registers. Every change is written back to
        /// session.Memory, and an interrupt is signalled whenever their AND is nonzero.
        /// </summary>
        protected int mShadowEvent;
        protected int mShadowEventMask;
        /// <summary>
        /// Session that last raised an event. It is set before each call to SimulateEventToTrigger,
        /// because SimulateTrigger reads Memory through this field and not through a parameter.
        /// </summary>
        protected MockSession mSession;

        /// <summary>
        /// Flash images in 32-bit words: 0x10000 words for the carrier and 0x2000 for the plug-in.
        /// Only the words seeded by the constructor are nonzero until a flash write.
        /// </summary>
        private readonly int[] mCarrierFlash = new int[0x10000];
        private readonly int[] mPluginFlash = new int[0x2000];

        /// <summary>
        /// Auto-reset, so each wake of the interrupt thread consumes one Set; several Sets made
        /// before it wakes collapse into one FireEventHandler call.
        /// </summary>
        protected readonly AutoResetEvent mInterruptSignal = new AutoResetEvent(false);
        /// <summary>
        /// Stays set after Dispose, so timer waits in progress and any later ones return at once.
        /// </summary>
        protected readonly ManualResetEvent mExitSignal = new ManualResetEvent(false);
        protected readonly Thread mInterruptThread;
        /// <summary>
        /// Checked by the interrupt thread after each wake; Dispose sets it before signalling so
        /// the loop ends instead of firing.
        /// </summary>
        protected bool mInterruptExit;

        /// <summary>
        /// Seeds the model ID, serial and status registers only when the model ID key is absent, so
        /// a session that already holds values keeps them. It then fills fixed words of both flash
        /// images and starts the interrupt thread, which runs until Dispose.
        /// </summary>
        public HardwareSimulation(MockSession session)
        {
            if (!session.Memory.ContainsKey(CARRIER_CMD_ADDRESS + 0x430))
            {
                session.Memory[CARRIER_CMD_ADDRESS + 0x430] = 34799634;           // model ID
                session.Memory[CARRIER_CMD_ADDRESS + 0x678] = 28;                 // serial #
                session.Memory[CARRIER_STATUS_ADDRESS] = CARRIER_TRIG2_DIRECTION_MASK; // start, active low
            }

            // Copied into the carrier image at word offsets 0x2010, 0x2000 and 0x201F; for example
            // word 0x2000 is read back from byte address 0x00FE0000 + 4 * 0x2000 = 0x00FE8000.
            int[] arrTemp = {842093397, 909456435, 16726071};
            Array.Copy(arrTemp, 0, mCarrierFlash, 0x2010, arrTemp.Length);

            int[] arrTemp2 = {808463937, 774909998, 16724785};
            Array.Copy(arrTemp2, 0, mCarrierFlash, 0x2000, arrTemp2.Length);

            int[] arrTemp3 = {1163153230, 65363};
            Array.Copy(arrTemp3, 0, mCarrierFlash, 0x201F, arrTemp3.Length);

            // The same for the plug-in image at word offsets 0x100, 0 and 0x200, read relative to
            // PLUGIN_FIRST_FLASH_ADDRESS.
            int[] arrTemp4 = {926438229, 859059510, 16724274};
            Array.Copy(arrTemp4, 0, mPluginFlash, 0x100, arrTemp4.Length);

            int[] arrTemp5 = {808463937, 774975534, 16725296};
            Array.Copy(arrTemp5, 0, mPluginFlash, 0, arrTemp5.Length);

            int[] arrTemp6 = {1702129518, 65395};
            Array.Copy(arrTemp6, 0, mPluginFlash, 0x200, arrTemp6.Length);

            // The thread blocks on mInterruptSignal and is never joined; Dispose only asks it to
            // stop.
            mInterruptThread = new Thread(InterruptMethod) {Priority = ThreadPriority.AboveNormal};
            mInterruptThread.Start();
        }

        /// <summary>
        /// Applies one register write. Only bar 0xB is handled, and other bars and unlisted offsets
        /// are ignored. The whole update runs under a lock on the session, the same lock
        /// SimulateTimer takes, so the shadow fields and Memory change together.
        /// </summary>
        public virtual void WriteNotify(MockSession session, short bar, int offset, object arg)
        {
            long val = ConvertArgToLong(arg);
            lock (session)
            {
                switch (bar)
                {
                    case 0xB:
                        {
                            switch (offset)
                            {
                                case CARRIER_CMD_ADDRESS:
                                    // Bit 31 of a command write raises the user event and routes
                                    // it to the triggers; bit 1 sets event bit 0 without routing.
                                    // Both can happen in one write, as with 0x80000002.
                                    if ((val & (1U << 31)) != 0)
                                    {
                                        mShadowEvent |= EVENT_MASK_USER_EVENT;
                                        session.Memory[CARRIER_EVENT_ADDRESS] = mShadowEvent;
                                        mSession = session;
                                        if ((mShadowEvent & mShadowEventMask) != 0)
                                            mInterruptSignal.Set();
                                        SimulateEventToTrigger(EVENT_MASK_USER_EVENT);
                                    }
                                    if ((val & (1U << 1)) != 0)
                                    {
                                        mShadowEvent |= 1;
                                        session.Memory[CARRIER_EVENT_ADDRESS] = mShadowEvent;
                                        mSession = session;
                                        if ((mShadowEvent & mShadowEventMask) != 0)
                                            mInterruptSignal.Set();
                                    }
                                    break;
                                case CARRIER_TIMER_ADDRESS:   // fallthrough intended
                                case CARRIER_TIMER2_ADDRESS:
                                case CARRIER_TIMER3_ADDRESS:
                                case CARRIER_TIMER4_ADDRESS:
                                    {
                                        // A count of 100000 or more fires later on a pool thread;
                                        // smaller counts fire at once on this thread, still under
                                        // the lock. For example 250000 waits 25 ms in
                                        // SimulateTimer. The count is a 32-bit unsigned value.
                                        val &= 0xFFFFFFFFL;
                                        int timerMask = GetTimerMask(offset);

                                        if (val >= 100000) // 10 ms
                                        {
                                            // SimulateTimer unpacks these by index and type, so
                                            // the order and the long and int types must stay as
                                            // they are.
                                            object[] threadParm = {session, val, timerMask};
                                            ThreadPool.QueueUserWorkItem(SimulateTimer, threadParm);
                                        }
                                        else
                                        {
                                            mShadowEvent |= timerMask;
                                            session.Memory[CARRIER_EVENT_ADDRESS] = mShadowEvent;
                                            mSession = session;
                                            if ((mShadowEvent & mShadowEventMask) != 0)
                                                mInterruptSignal.Set();
                                            SimulateEventToTrigger(timerMask);
                                        }
                                    }
                                    break;
                                case CARRIER_EVENT_ADDRESS:
                                    // Write-one-to-clear: writing 0x2000 clears only the timer 1
                                    // event and leaves other bits set.
                                    mShadowEvent &= ~(int)val;
                                    session.Memory[CARRIER_EVENT_ADDRESS] = mShadowEvent;
                                    break;
                                case CARRIER_EVENT_MASK_ADDRESS:
                                {
                                    // Reloads the shadow event from Memory when the key exists, so
                                    // a value stored there directly takes effect. It then replaces
                                    // the whole mask and signals if a pending event is now
                                    // unmasked.
                                    if (session.Memory.ContainsKey(CARRIER_EVENT_ADDRESS))
                                        mShadowEvent = session.Memory[CARRIER_EVENT_ADDRESS];
                                    mShadowEventMask = (int) val;
                                    session.Memory[CARRIER_EVENT_MASK_ADDRESS] = mShadowEventMask;
                                    if ((mShadowEvent & mShadowEventMask) != 0)
                                        mInterruptSignal.Set();
                                }
                                    break;
                                case CARRIER_EVENT_SET_ADDRESS:
                                    // Adds mask bits and, like a full mask write, signals at once
                                    // for events already pending.
                                    mShadowEventMask |= (int) val;
                                    session.Memory[CARRIER_EVENT_MASK_ADDRESS] = mShadowEventMask;
                                    if (session.Memory.ContainsKey(CARRIER_EVENT_ADDRESS))
                                        mShadowEvent = session.Memory[CARRIER_EVENT_ADDRESS];
                                    if ((mShadowEvent & mShadowEventMask) != 0)
                                        mInterruptSignal.Set();
                                    break;
                                case CARRIER_EVENT_CLEAR_ADDRESS:
                                    // Removes mask bits only; pending events stay set and no
                                    // signal is raised.
                                    mShadowEventMask &= ~(int) val;
                                    session.Memory[CARRIER_EVENT_MASK_ADDRESS] = mShadowEventMask;
                                    break;
                                case CARRIER_ERROR_ADDRESS:
                                    // Write-one-to-clear on the error register; when the key is
                                    // missing, the write just creates it as 0.
                                    if (session.Memory.ContainsKey(CARRIER_ERROR_ADDRESS))
                                        session.Memory[CARRIER_ERROR_ADDRESS] &= ~(int) val;
                                    else
                                        session.Memory[CARRIER_ERROR_ADDRESS] = 0;
                                    break;
                                case CARRIER_ERROR_MASK_ADDRESS:
                                    // When error bits are present, sets the top event bit
                                    // (int.MinValue) and signals if that bit is unmasked.
                                    if (session.Memory.ContainsKey(CARRIER_ERROR_ADDRESS) &&
                                        (session.Memory[CARRIER_ERROR_ADDRESS] & (int) val) != 0)
                                    {
                                        mShadowEvent |= int.MinValue;
                                        session.Memory[CARRIER_EVENT_ADDRESS] = mShadowEvent;
                                        if ((mShadowEvent & mShadowEventMask) != 0)
                                            mInterruptSignal.Set();
                                    }
                                    break;
                                case CARRIER_FLASH_CMD_ADDRESS:
                                    // The carrier handler reads its length from a separate
                                    // register; the plug-in handler uses a fixed count.
                                    SimulateCarrierFlash(session, val, CARRIER_FLASH_LEN_ADDRESS);
                                    break;
                                case PLUGIN_FLASH_CMD_ADDRESS:
                                    SimulatePluginFlash(session, val);
                                    break;
                                // Unlike the user event and the timers, this source is not routed
                                // through SimulateEventToTrigger.
                                case CARRIER_TRIG1_PSUEDO_ADDRESS:
                                    mShadowEvent |= EVENT_MASK_TRIG1;
                                    session.Memory[CARRIER_EVENT_ADDRESS] = mShadowEvent;
                                    mSession = session;
                                    if ((mShadowEvent & mShadowEventMask) != 0)
                                        mInterruptSignal.Set();
                                    break;
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Widens any signed or unsigned 16, 32 or 64 bit integer to long. A UInt64 above
        /// long.MaxValue wraps to a negative value, other types such as byte return 0, and a null
        /// arg throws at GetType.
        /// </summary>
        protected long ConvertArgToLong(object arg)
        {
            switch (Type.GetTypeCode(arg.GetType()))
            {
                case TypeCode.Int16:
                    return (short) arg;
                case TypeCode.UInt16:
                    return (ushort) arg;
                case TypeCode.Int32:
                    return (int) arg;
                case TypeCode.UInt32:
                    return (uint) arg;
                case TypeCode.Int64:
                    return (long) arg;
                case TypeCode.UInt64:
                    return (long) (ulong) arg;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Body of mInterruptThread: each wake fires the session handler once with 0. The exit flag
        /// is checked right after waking, so Dispose's Set ends the loop without firing. No handler
        /// runs until some path has set mSession.
        /// </summary>
        protected virtual void InterruptMethod()
        {
            while (!mInterruptExit)
            {
                mInterruptSignal.WaitOne();
                if (mInterruptExit) break;
                if (mSession != null)
                    mSession.FireEventHandler(0);
            }
        }

        /// <summary>
        /// Any offset other than the four timer registers gives 0.
        /// </summary>
        protected virtual int GetTimerMask(int timerOffset)
        {
            switch (timerOffset)
            {
                case CARRIER_TIMER_ADDRESS:
                    return EVENT_MASK_TIMER1_EXPIRED;
                case CARRIER_TIMER2_ADDRESS:
                    return EVENT_MASK_TIMER2_EXPIRED;
                case CARRIER_TIMER3_ADDRESS:
                    return EVENT_MASK_TIMER3_EXPIRED;
                case CARRIER_TIMER4_ADDRESS:
                    return EVENT_MASK_TIMER4_EXPIRED;
            }
            return 0;
        }

        /// <summary>
        /// Pool-thread body for long timers. It waits on mExitSignal for the delay and then, unless
        /// Dispose set the signal, raises the timer event under the session lock just as the
        /// short-timer path does. Every exception, including a failed argument cast, is caught.
        /// </summary>
        protected void SimulateTimer(object args)
        {
            try
            {
                var session = ((object[]) args)[0] as MockSession;
                var timeNanosec = (long) ((object[]) args)[1];
                var timerMask = (int) ((object[]) args)[2];

                if (session != null && timeNanosec > 0)
                {
                    // Converts the count to milliseconds by dividing by 10000: 100000, the
                    // smallest count WriteNotify sends here, gives 10 ms.
                    int timeMillisec = (int)(timeNanosec / 10000);                    

                    // WaitOne returns true only when mExitSignal was set, which ends the timer
                    // without raising anything.
                    if (mExitSignal.WaitOne(timeMillisec)) return;  // Stop Sim

                    lock (session)
                    {
                        mShadowEvent |= timerMask;
                        session.Memory[CARRIER_EVENT_ADDRESS] = mShadowEvent;
                        mSession = session;
                        if ((mShadowEvent & mShadowEventMask) != 0)
                            mInterruptSignal.Set();
                        SimulateEventToTrigger(timerMask);
                    }
                }
            }
            catch { }
        }

        protected virtual void SimulateEventToTrigger(int sourceEventMask)
        {
            int triggerVal;

            switch (sourceEventMask)
            {
                case EVENT_MASK_USER_EVENT:
                    triggerVal = TRIGGER_SELECT_USER_EVENT;
                    break;
                case EVENT_MASK_TIMER1_EXPIRED:
                    triggerVal = TRIGGER_SELECT_TIMER1_EXPIRED;
                    break;
                case EVENT_MASK_TIMER2_EXPIRED:
                    triggerVal = TRIGGER_SELECT_TIMER2_EXPIRED;
                    break;
                case EVENT_MASK_TIMER3_EXPIRED:
                    triggerVal = TRIGGER_SELECT_TIMER3_EXPIRED;
                    break;
                case EVENT_MASK_TIMER4_EXPIRED:
                    triggerVal = TRIGGER_SELECT_TIMER4_EXPIRED;
                    break;
                case EVENT_MASK_TRIG1:
                    triggerVal = TRIGGER_SELECT_TRIGGER1;
                    break;
                case EVENT_MASK_TRIG2:
                    triggerVal = TRIGGER_SELECT_TRIGGER2;
                    break;
                case EVENT_MASK_TRIG3:
                    triggerVal = TRIGGER_SELECT_TRIGGER3;
                    break;
                case EVENT_MASK_TRIG4:
                    triggerVal = TRIGGER_SELECT_TRIGGER4;
                    break;
                default:
                    return;
            }
            
            SimulateTrigger(triggerVal, CARRIER_TRIG1_CONTROL_ADDRESS, CARRIER_TRIG_DIRECTION_ADDRESS, CARRIER_TRIG1_DIRECTION_MASK, EVENT_MASK_TRIG1);
            SimulateTrigger(triggerVal, CARRIER_TRIG2_CONTROL_ADDRESS, CARRIER_TRIG_DIRECTION_ADDRESS, CARRIER_TRIG2_DIRECTION_MASK, EVENT_MASK_TRIG2);
            SimulateTrigger(triggerVal, CARRIER_TRIG3_CONTROL_ADDRESS, CARRIER_TRIG_DIRECTION_ADDRESS, CARRIER_TRIG3_DIRECTION_MASK, EVENT_MASK_TRIG3);
            SimulateTrigger(triggerVal, CARRIER_TRIG4_CONTROL_ADDRESS, CARRIER_TRIG_DIRECTION_ADDRESS, CARRIER_TRIG4_DIRECTION_MASK, EVENT_MASK_TRIG4);
        }

        /// <summary>
        /// Fires one trigger line when its control register selects the given source and its
        /// direction bit is set, though the direction is checked only once that register has been
        /// written. A missing control register reads as 0, which matches no source code, so an
        /// unconfigured trigger never fires. A fired trigger sets its event bit, may signal, and
        /// then routes itself: trigger 1 can fire trigger 3 if trigger 3 selects source 1.
        /// </summary>
        protected virtual void SimulateTrigger(int sourceSelect, int controlAddress, int directionAddress, int directionMask, int eventMask)
        {
            int temp = 0;

            if (mSession.Memory.ContainsKey(controlAddress))
                temp = mSession.Memory[controlAddress];

            if ((temp & 0x1f) != sourceSelect)
                return;

            if (mSession.Memory.ContainsKey(directionAddress) && (mSession.Memory[directionAddress] & directionMask) == 0)
                return;

            mShadowEvent |= eventMask;
            mSession.Memory[CARRIER_EVENT_ADDRESS] = mShadowEvent;
            if ((mShadowEvent & mShadowEventMask) != 0)
                mInterruptSignal.Set();

            SimulateEventToTrigger(eventMask);
        }

        /// <summary>
        /// Decodes a command word: the top four bits pick the operation and the low 28 bits give a
        /// byte address. Command 1 reads len words into a new Buffer32 entry, command 2 copies that
        /// entry back into the image, and command 6 returns a one-word reply; other commands do
        /// nothing.
        /// </summary>
        protected virtual void SimulateCarrierFlash(MockSession session, long flashCmdAddress, int flashLenAddress)
        {
            // For example 0x10FE8000 gives command 1 and address 0x00FE8000, which is word index
            // (0x00FE8000 - 0x00FE0000) / 4 = 0x2000.
            var cmd = (int) ((flashCmdAddress >> 28) & 0xF);

            int flashAddress = (int) (flashCmdAddress & 0x0FFFFFFF);

            // The length register holds the byte count less one; the transfer moves whole words.
            int len = (session.Memory[flashLenAddress] + 4) / 4;

            switch ((uint) cmd)
            {
                case 1:
                    {
                        var buffer = new int[len];
                        // Address 0 serves a fixed ID record rather than image contents.
                        if (flashAddress == 0)
                        {
                            // ID file
                            var file = new byte[]
                                {
                                    0x00, 0x00, 0x00, 0x00,
                                    0x61, 0x00, 0x0A, 0x4D, 0x4F, 0x43, 0x4B, 0x46, 0x49, 0x4C, 0x45, 0x31,
                                    0x00, 0x62, 0x00, 0x08, 0x43, 0x41, 0x52, 0x52, 0x49, 0x45, 0x52,
                                    0x00, 0x63, 0x00, 0x05, 0x32, 0x30, 0x31, 0x33,
                                    0x00, 0x64, 0x00, 0x06, 0x31, 0x35, 0x3A, 0x34, 0x33,
                                    0x00, 0x65, 0x00, 0x00, 0x03, 0xff, 0x00, 0x00, 0x00, 0x00,
                                };
                            // Packs the record four bytes per word until len words are filled or
                            // no full word remains; later buffer words stay 0.
                            for (int i = 0; i < len; ++i)
                            {
                                int j = 4*i;
                                if (j + 3 > file.Length) break;
                                buffer[i] = BitConverter.ToInt32(file, j);
                            }
                        }
                        else if (flashAddress >= CARRIER_FIRST_FLASH_ADDRESS)
                        {
                            flashAddress = (flashAddress - CARRIER_FIRST_FLASH_ADDRESS)/4;
                            // Clamps the read to the end of the 0x10000-word image.
                            if (flashAddress + len > mCarrierFlash.Length)
                                len = mCarrierFlash.Length - flashAddress;
                            Array.Copy(mCarrierFlash, flashAddress, buffer, 0, len);
                        }
                        else
                        {
                            // A nonzero address below the image base reads as words with all bits
                            // set.
                            for (int i = 0; i < len; ++i)
                                buffer[i] = -1;
                        }
                        // Replaces the buffer entry, so the caller reads the data from Buffer32
                        // after this write returns.
                        session.Buffer32[CARRIER_FLASH_BUFFER_ADDRESS] = buffer;
                        break;
                    }
                case 2:
                    {
                        if (flashAddress >= CARRIER_FIRST_FLASH_ADDRESS)
                        {
                            // Takes the caller's buffer from Buffer32 and copies at most its
                            // length, so a short buffer writes only its own words. Addresses below
                            // the image base are ignored.
                            var buffer = session.Buffer32[CARRIER_FLASH_BUFFER_ADDRESS];
                            flashAddress = (flashAddress - CARRIER_FIRST_FLASH_ADDRESS)/4;
                            if (flashAddress + len > mCarrierFlash.Length)
                                len = mCarrierFlash.Length - flashAddress;
                            if (len > buffer.Length)
                                len = buffer.Length;
                            Array.Copy(buffer, 0, mCarrierFlash, flashAddress, len);
                        }
                        break;
                    }
                case 6:
                    {
                        var buffer = new[] {0};
                        // ID code 0x202 plus 0, 2, 4 or 6 selects one of four fixed reply words;
                        // any other address replies 0.
                        switch (flashAddress - 0x202)
                        {
                            case 0:
                                buffer[0] = 258;
                                break;
                            case 2:
                                buffer[0] = 772;
                                break;
                            case 4:
                                buffer[0] = 1286;
                                break;
                            case 6:
                                buffer[0] = 1800;
                                break;
                        }
                        session.Buffer32[CARRIER_FLASH_BUFFER_ADDRESS] = buffer;
                        break;
                    }
            }
        }

        /// <summary>
        /// Uses the same command word format as the carrier handler, but the length is fixed at
        /// 1024 words, a nonzero address below the image base reads as zeros, and command 6 always
        /// replies with four zero words. For example PLUGIN_FIRST_FLASH_ADDRESS + 0x400 reads from
        /// word 0x100, where the constructor seeded data.
        /// </summary>
        protected virtual void SimulatePluginFlash(MockSession session, long flashCmdAddress)
        {
            var cmd = (int) ((flashCmdAddress >> 28) & 0xF);
            int flashAddress = (int) (flashCmdAddress & 0x0FFFFFFF);
            int len = 1024;

            switch ((uint) cmd)
            {
                case 1:
                    {
                        var buffer = new int[len];
                        if (flashAddress == 0)
                        {
                            // ID file
                            var file = new byte[]
                                {
                                    0x00, 0x00, 0x00, 0x00,
                                    0x61, 0x00, 0x0A, 0x4D, 0x4F, 0x43, 0x4B, 0x46, 0x49, 0x4C, 0x45, 0x32,
                                    0x00, 0x62, 0x00, 0x07, 0x50, 0x4C, 0x55, 0x47, 0x49, 0x4E,
                                    0x00, 0x63, 0x00, 0x05, 0x32, 0x30, 0x31, 0x30,
                                    0x00, 0x64, 0x00, 0x06, 0x31, 0x33, 0x3A, 0x31, 0x35,
                                    0x00, 0x65, 0x00, 0x00, 0x01, 0x80, 0x00, 0x00, 0x00, 0x00,
                                };
                            for (int i = 0; i < len; ++i)
                            {
                                int j = 4*i;
                                if (j + 3 > file.Length) break;
                                buffer[i] = BitConverter.ToInt32(file, j);
                            }
                        }
                        else if (flashAddress >= PLUGIN_FIRST_FLASH_ADDRESS)
                        {
                            flashAddress = (flashAddress - PLUGIN_FIRST_FLASH_ADDRESS)/4;
                            // The image has 0x2000 words, so a read at word 0x1F00 is cut to 0x100
                            // words and the rest of the 1024-word buffer stays 0.
                            if (flashAddress + len > mPluginFlash.Length)
                                len = mPluginFlash.Length - flashAddress;
                            Array.Copy(mPluginFlash, flashAddress, buffer, 0, len);
                        }
                        session.Buffer32[PLUGIN_FLASH_BUFFER_ADDRESS] = buffer;
                        break;
                    }
                case 2:
                    {
                        if (flashAddress >= PLUGIN_FIRST_FLASH_ADDRESS)
                        {
                            // Copies at most the buffer's length and stops at the end of the
                            // image.
                            var buffer = session.Buffer32[PLUGIN_FLASH_BUFFER_ADDRESS];
                            flashAddress = (flashAddress - PLUGIN_FIRST_FLASH_ADDRESS)/4;
                            if (flashAddress + len > mPluginFlash.Length)
                                len = mPluginFlash.Length - flashAddress;
                            if (len > buffer.Length)
                                len = buffer.Length;
                            Array.Copy(buffer, 0, mPluginFlash, flashAddress, len);
                        }
                        break;
                    }
                case 6:
                    {
                        var buffer = new int[4];

                        session.Buffer32[PLUGIN_FLASH_BUFFER_ADDRESS] = buffer;
                        break;
                    }
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Sets the exit flag before waking the interrupt thread so that it leaves its loop, and
        /// sets mExitSignal so waiting timers return without firing.
        /// </summary>
        public void Dispose()
        {
            mInterruptExit = true;
            mInterruptSignal.Set();
            mExitSignal.Set();
        }

        #endregion
    }
}
