using System;
using System.Collections.Generic;
using System.Threading;
using Agilent.ModularInstruments.Core.Utility;

namespace Agilent.ModularInstruments.Core.Events
{
    /// <summary>
    /// Options which apply to a possibly configured event.
    /// These settings are exposed via ICoreEvents.ConfigureEvent
    /// </summary>
    public class CoreEventOptions : IEventOptions
    {
        public const int NORMAL_PRIORITY = 5;

        public CoreEventOptions()
        {
            // Defaults: each occurrence masks the event until it has been handled, then unmasks it
            // again.
            AutoDisable = true;
            AutoEnable = true;
            ClearPending = false;
            ClearPendingOnFirstSubscription = false;
            EventArgs = new EventArgs();
            Priority = NORMAL_PRIORITY;
        }

        public CoreEventOptions(CoreEventOptions options)
        {
            AutoDisable = options.AutoDisable;
            AutoEnable = options.AutoEnable;
            ClearPending = options.ClearPending;
            ClearPendingOnFirstSubscription = options.ClearPendingOnFirstSubscription;
            // The EventArgs reference is shared with the source options, not copied.
            EventArgs = options.EventArgs;
            Priority = options.Priority;
        }

        /// <summary>
        /// After the first event, automatically disable this event until all handlers have finished.
        /// </summary>
        public bool AutoDisable { get; set; }

        /// <summary>
        /// If all handlers are finished and AutoDisable is true and the special source is still active, enable the event.
        /// </summary>
        public bool AutoEnable { get; set; }

        /// <summary>
        /// Pending events are cleared at all times when this event is enabled.
        /// </summary>
        public bool ClearPending { get; set; }

        /// <summary>
        /// Pending events are cleared when the event is enabled when this event previously had no subscribers.
        /// If there were already subscribers, this differs from ClearPending because
        /// 'ClearPendingOnFirstSubscription' will NOT clear the pending event.
        /// </summary>
        public bool ClearPendingOnFirstSubscription { get; set; }

        /// <summary>
        /// If not set to null, these are the EventArgs given to all subscribers except WaitForSignal.
        /// If null, an empty EventArgs is given to subscribers.
        /// </summary>
        public EventArgs EventArgs { get; set; }

        /// <summary>
        /// NORMAL_PRIORITY is the default.
        /// A Higher priority number (up to Int.MaxValue) gets called first. Lower numbers (negative) go last.
        /// Ties go to first added first serviced.
        /// </summary>
        public int Priority { get; set; }
    }

    public class CoreWaitObject : ICoreWaitObject
    {
        private readonly EventWaitHandle mWaitHandle;

        /// <summary>
        /// AutoResetEvent wakes one waiter per Set and then resets itself.
        /// </summary>
        public CoreWaitObject(int eventMask) : this(eventMask, true, new AutoResetEvent(false))
        {
        }

        public CoreWaitObject(int eventMask, bool autoRemove) : this(eventMask, autoRemove, new AutoResetEvent(false))
        {
        }

        public CoreWaitObject(int eventMask, bool autoRemove, EventWaitHandle waitHandle)
        {
            EventMask = eventMask;
            AutoRemove = autoRemove;
            mWaitHandle = waitHandle;
        }

        public int EventMask { get; private set; }
        public bool AutoRemove { get; set; }

        public void Reset()
        {
            mWaitHandle.Reset();
        }

        public void Set()
        {
            mWaitHandle.Set();
        }

        public bool Wait(int timeoutMilliseconds, WaitHandle abortEvent)
        {
            if (abortEvent == null)
            {
                return mWaitHandle.WaitOne(timeoutMilliseconds);
            }
            else
            {
                // Index 0 is this handle. If both are signalled, WaitAny reports the lowest index,
                // so the event takes precedence over abort.
                switch (WaitHandle.WaitAny(new WaitHandle[] { mWaitHandle, abortEvent }, timeoutMilliseconds))
                {
                    case WaitHandle.WaitTimeout:
                        return false;
                    case 0:
                        return true;
                    default:
                        // Index 1 is abortEvent. WaitAny can also report an abandoned mutex, which
                        // ends up here too.
                        throw new WaitForEventAbortException();
                }
            }
        }
    }

    /// <summary>
    /// CoreEventConfiguration contains all the Options (public setings plus event masks and handlers
    /// </summary>
    public class CoreEventConfiguration : CoreEventOptions
    {
        public CoreEventConfiguration()
        {
        }

        public CoreEventConfiguration(CoreEventOptions options)
            : base(options)
        {
        }

        public int EventMask { get; set; }

        private string mEventName;
        public string EventName
        {
            get
            {
                if (string.IsNullOrEmpty(mEventName))
                {
                    // The name is cached on first read and made from the mask, for example 0x2000
                    // gives "00002000".
                    mEventName = string.Format("{0:x8}", EventMask);
                }
                return mEventName;
            }
            set { mEventName = value; }
        }

        readonly List<ICoreWaitObject> mSignals = new List<ICoreWaitObject>();
        public List<ICoreWaitObject> Signals { get { return (mSignals); } }

        readonly List<EventHandler> mInterruptHandlers = new List<EventHandler>();
        public List<EventHandler> InterruptHandlers { get { return (mInterruptHandlers); } }

        readonly List<EventHandler> mWorkerHandlers = new List<EventHandler>();
        public List<EventHandler> WorkerHandlers { get { return (mWorkerHandlers); } }

        /// <summary>
        /// Sorts higher Priority first and breaks ties by the larger unsigned mask. For example
        /// 0x80000000 comes before 0x0001 at equal priority.
        /// </summary>
        public static int ReverseCompare(CoreEventConfiguration one, CoreEventConfiguration two)
        {
            try
            {
                int priorityComparison = two.Priority.CompareTo(one.Priority);
                // Masks are compared as uint so the sign bit sorts as the highest mask rather than
                // as a negative number.
                return priorityComparison != 0 ? priorityComparison : ((uint)two.EventMask).CompareTo((uint)one.EventMask);
            }
            catch
            {
                // A null argument makes the comparison return 0, so it is treated as equal instead
                // of throwing.
                return 0;
            }
        }
    }
}
