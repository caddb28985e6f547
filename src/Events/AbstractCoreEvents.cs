using System;
using System.Collections.Generic;
using System.Threading;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Core.Utility.Log;

namespace Agilent.ModularInstruments.Core.Events
{
    /// <summary>
    /// This is the base event class for MI drivers.
    /// See CommonCoreEvents for example of how to derive from this base class.
    /// </summary>
    public abstract class AbstractCoreEvents : ICoreEvents
    {
        /// <summary>
        /// Guards mEnabledEvents, mConfiguredEvents and the counters below. Each
        /// CoreEventConfiguration is also locked on its own while its handler lists change, and
        /// that lock is always taken after this one.
        /// </summary>
        protected readonly object mLock = new object();
        protected ILogger mLogger = LogManager.RootLogger;

        /// <summary>
        /// Set of configured events. Any changes to mEnabledEvents should also modify mConfiguredEvents.
        /// Key is the event mask, value is the configuration
        /// </summary>
        protected readonly Dictionary<int, CoreEventConfiguration> mConfiguredEvents = new Dictionary<int, CoreEventConfiguration>();

        /// <summary>
        /// List of CoreEventConfigurations from configured events which have at least one handler (workerThread or inline).
        /// </summary>
        protected readonly List<CoreEventConfiguration> mEnabledEvents = new List<CoreEventConfiguration>();

        /// <summary>
        /// Incremented once per EventHandler call, including spurious ones. It is only used to pair
        /// the entry and exit log lines.
        /// </summary>
        protected int mInterruptCount = 0;
        /// <summary>
        /// Incremented once per serviced event, so one interrupt that services three events uses
        /// three ids.
        /// </summary>
        protected int mUniqueId = 0;
        protected int mSpuriousEvents = 0;

        protected AbstractCoreEvents()
        {
            ErrorLog = new ErrorLog("Events");
        }

        public abstract void EnableEvent(int eventMask);
        public abstract event EventHandler ABusCollectionComplete;
        public abstract void DisableEvent(int eventMask);
        public abstract void ClearEvent(int eventMask);
        public abstract int Events { get; }
        public abstract int EventMask { get; }
        public abstract int GetEventMask(Enum EventId);

        public virtual void DisableAllEvents()
        {
            // -1 has every bit set, so this writes all 32 mask bits in one call.
            DisableEvent(-1);
        }

        /// <summary>
        /// Enables the OR of every enabled configuration's mask, for example 0x0001 | 0x2000 =
        /// 0x2001. With an empty list this enables mask 0.
        /// </summary>
        public virtual void EnableSubscribedEvents()
        {
            lock (mLock)
            {
                int eventMask = 0;
                foreach (CoreEventConfiguration enabledEvent in mEnabledEvents)
                {
                    eventMask |= enabledEvent.EventMask;
                }
                EnableEvent(eventMask);
            }
        }

        public void EnableEvent(object eventMask)
        {
            EnableEvent((int)eventMask);
        }

        public void DisableEvent(object eventMask)
        {
            DisableEvent((int)eventMask);
        }

        public void ClearEvent(object eventMask)
        {
            ClearEvent((int)eventMask);
        }

        /// <summary>
        /// Writing the leftover bits to the event register acknowledges them, so bits with no
        /// subscriber do not keep the interrupt asserted.
        /// </summary>
        public virtual void UnhandledEvents(int eventMask)
        {
            ClearEvent(eventMask);
        }

        /// <summary>
        /// Called once per interrupt, before the event or mask register is read. Derived classes
        /// hook in here.
        /// </summary>
        public virtual void PrepareRegisters()
        {
        }

        /// <summary>
        /// Signature of a native interrupt callback. Arguments are ignored and 0 is always
        /// returned.
        /// </summary>
        public virtual int InterruptHandler(int VisaSession, int EventType, int Context, int UserHandle)
        {
            EventHandler(this, null);
            return 0;
        }

        /// <summary>
        /// Runs the whole dispatch under mLock, so concurrent interrupts and handler add or remove
        /// calls are serialized. No exception escapes; it is logged instead.
        /// </summary>
        public virtual void EventHandler(object sender, EventArgs args)
        {
            try
            {
                lock (mLock)
                {
                    int eventCount = mInterruptCount++;
                    if (mLogger.IsLoggingEnabledFor(LogLevel.Info))
                        mLogger.LogAppend(new LoggingEvent(LogLevel.Info, "+EventHandler() {0}", eventCount));

                    // This must run before Events and EventMask are read, because some hardware
                    // needs shadow registers refreshed first.
                    PrepareRegisters();
                    // Only pending events that are also unmasked count. For example, pending
                    // 0x2005 with mask 0x2001 gives 0x2001.
                    int events = Events & EventMask;
                    if (events == 0)
                    {
                        mSpuriousEvents++;
                        if (mLogger.IsLoggingEnabledFor(LogLevel.Info))
                            mLogger.LogAppend(new LoggingEvent(LogLevel.Info, "Spurious event {0}", mSpuriousEvents));
                    }
                    else
                    {
                        // Create a copy of enabled events, because the program can add/remove handlers
                        CoreEventConfiguration[] enabledEvents = mEnabledEvents.ToArray();
                        // mEnabledEvents is kept sorted by priority and then by mask, so
                        // higher-priority events are serviced first.
                        for (int i = 0; i < enabledEvents.Length; i++)
                        {
                            CoreEventConfiguration enabledEvent = enabledEvents[i];
                            // A configuration whose mask covers several bits is serviced once and
                            // consumes all of its bits. A later configuration that shares those
                            // bits then no longer matches.
                            if ((enabledEvent.EventMask & events) != 0)
                            {
                                // Clear this bit from our current event register
                                events &= ~enabledEvent.EventMask;

                                // Call the interrupt level handlers and signals. If there are any worker thread handlers,
                                // start the worker thread (it will clear the event)
                                ServiceEvent(enabledEvent, ++mUniqueId);
                            }
                        }

                        // If we have some unhandled bits left over, write the event register. This should not cause
                        // recursion because we have no interrupt level handlers registered for this event.
                        if (events != 0)
                        {
                            // Only bits with no enabled configuration reach here. They are cleared
                            // rather than dispatched.
                            UnhandledEvents(events);
                        }
                    }
                    if (mLogger.IsLoggingEnabledFor(LogLevel.Info))
                        mLogger.LogAppend(new LoggingEvent(LogLevel.Info, "-EventHandler() {0}", eventCount));
                }
            }
            catch (Exception e)
            {
                if (ErrorLog != null)
                    ErrorLog.AddError(e);
                mLogger.LogAppend(new LoggingEvent(LogLevel.Error, "Exception in EventHandler: {0}", e.Message));
            }
        }

        public IErrorLog ErrorLog { get; protected set; }

        public void ConfigureEvent(object eventMask, IEventOptions eventOptions)
        {
            ConfigureEvent((int)eventMask, eventOptions);
        }

        public virtual void ConfigureEvent(int eventMask, IEventOptions eventOptions)
        {
            lock (mLock)
            {
                // Creates the configuration when none exists, so options can be set before any
                // handler subscribes.
                CoreEventConfiguration configuration = GetEventConfiguration(eventMask);
                lock (configuration)
                {
                    configuration.AutoDisable = eventOptions.AutoDisable;
                    configuration.AutoEnable = eventOptions.AutoEnable;
                    // A null EventArgs is replaced, so handlers never receive a null args object.
                    configuration.EventArgs = eventOptions.EventArgs ?? new EventArgs();
                    configuration.Priority = eventOptions.Priority;
                    configuration.ClearPending = eventOptions.ClearPending;
                    configuration.ClearPendingOnFirstSubscription = eventOptions.ClearPendingOnFirstSubscription;
                }

                // Events might have changed priorities
                mEnabledEvents.Sort(CoreEventConfiguration.ReverseCompare);
            }
        }

        /// <summary>
        /// The object overloads unbox the mask with a direct (int) cast. A boxed enum with an int
        /// underlying type works; other boxed types throw InvalidCastException.
        /// </summary>
        public void AddHandler(object eventMask, EventHandler handler, bool useWorkerThread)
        {
            AddHandler((int)eventMask, handler, useWorkerThread);
        }

        /// <summary>
        /// Remove followed by Add makes a repeated subscription move to the end of the list instead
        /// of being registered twice.
        /// </summary>
        public virtual void AddHandler(int eventMask, EventHandler handler, bool useWorkerThread)
        {
            lock (mLock)
            {
                CoreEventConfiguration configuration = GetEventConfiguration(eventMask);
                lock (configuration)
                {
                    if (useWorkerThread)
                    {
                        configuration.WorkerHandlers.Remove(handler);
                        configuration.WorkerHandlers.Add(handler);
                    }
                    else
                    {
                        configuration.InterruptHandlers.Remove(handler);
                        configuration.InterruptHandlers.Add(handler);
                    }

                    // Make sure this event is enabled
                    EnableEventConfiguration(configuration);
                }
            }
        }

        public void RemoveHandler(object eventMask, EventHandler handler)
        {
            RemoveHandler((int)eventMask, handler);
        }

        /// <summary>
        /// Removes the handler from both lists whichever list it was added to. The event is
        /// disabled only when no handler or signal remains.
        /// </summary>
        public virtual void RemoveHandler(int eventMask, EventHandler handler)
        {
            lock (mLock)
            {
                CoreEventConfiguration configuration = GetEventConfiguration(eventMask);
                lock (configuration)
                {
                    configuration.WorkerHandlers.Remove(handler);
                    configuration.InterruptHandlers.Remove(handler);

                    // If there are no handlers left, we don't need to keep this event enabled
                    DisableEventConfiguration(configuration);
                }
            }
        }

        /// <summary>
        /// Signals are keyed by their own EventMask and enable the event exactly as a handler does.
        /// </summary>
        public virtual void AddSignal(ICoreWaitObject signal)
        {
            lock (mLock)
            {
                CoreEventConfiguration configuration = GetEventConfiguration(signal.EventMask);
                lock (configuration)
                {
                    configuration.Signals.Remove(signal);
                    configuration.Signals.Add(signal);

                    // Make sure this event is enabled
                    EnableEventConfiguration(configuration);
                }
            }
        }

        public virtual void RemoveSignal(ICoreWaitObject signal)
        {
            lock (mLock)
            {
                CoreEventConfiguration configuration = GetEventConfiguration(signal.EventMask);
                lock (configuration)
                {
                    configuration.Signals.Remove(signal);

                    // If there are no handlers left, we don't need to keep this event enabled
                    DisableEventConfiguration(configuration);
                }
            }
        }

        public ICoreWaitObject RegisterWaitForEvent(object eventMask)
        {
            return RegisterWaitForEvent((int) eventMask, true);
        }

        public ICoreWaitObject RegisterWaitForEvent(object eventMask, bool autoRemove)
        {
            return RegisterWaitForEvent((int) eventMask, autoRemove);
        }

        public ICoreWaitObject RegisterWaitForEvent(int eventMask)
        {
            return RegisterWaitForEvent(eventMask, true);
        }

        /// <summary>
        /// The signal is registered before it is returned, so an event that fires before Wait is
        /// called still sets the handle.
        /// </summary>
        public ICoreWaitObject RegisterWaitForEvent(int eventMask, bool autoRemove)
        {
            ICoreWaitObject waitObject = new CoreWaitObject(eventMask, autoRemove);
            AddSignal(waitObject);
            return waitObject;
        }

        public bool WaitForEvent(ICoreWaitObject waitObject, int timeoutMilliseconds)
        {
            return WaitForEvent(waitObject, timeoutMilliseconds, null);
        }

        /// <summary>
        /// Returns true if signalled and false on timeout, and throws WaitForEventAbortException
        /// when abortEvent fires. With AutoRemove, the signal is unregistered on every path,
        /// including exceptions.
        /// </summary>
        public bool WaitForEvent(ICoreWaitObject waitObject, int timeoutMilliseconds, WaitHandle abortEvent)
        {
            try
            {
                return waitObject.Wait(timeoutMilliseconds, abortEvent);
            }
            finally
            {
                if (waitObject.AutoRemove)
                {
                    RemoveSignal(waitObject);
                }
            }
        }

        /// <summary>
        /// Called under mLock. With AutoDisable, the event stays masked until it has been cleared
        /// and, with AutoEnable, unmasked again: inline here, or in the background when worker
        /// handlers exist.
        /// </summary>
        protected virtual void ServiceEvent(CoreEventConfiguration enabledEvent, int id)
        {
            if (mLogger.IsLoggingEnabledFor(LogLevel.Info))
            {
                mLogger.LogAppend(new LoggingEvent(LogLevel.Info, "+ServiceEvent {0}", id));
                mLogger.LogAppend(new LoggingEvent(LogLevel.Info, "Event {0}", enabledEvent.EventName));
            }

            if (enabledEvent.AutoDisable)
            {
                if (mLogger.IsLoggingEnabledFor(LogLevel.Info))
                    mLogger.LogAppend(new LoggingEvent(LogLevel.Info, "DisableEvent {0}", enabledEvent.EventName));
                DisableEvent(enabledEvent.EventMask);
            }

            // Set the signal(s)
            foreach (ICoreWaitObject coreWaitObject in enabledEvent.Signals)
            {
                // A signal's AutoResetEvent releases only one waiter per Set. Sets that arrive
                // before any Wait collapse into one.
                coreWaitObject.Set();
            }

            // Call the handlers. NOTE: handlers may be removed by the handler or other processes,
            // so the Handlers lists are walked backwards.
            for (int index = enabledEvent.InterruptHandlers.Count - 1; index >= 0; index--)
            {
                // Inline handlers run on the interrupt thread while mLock is held. They run
                // newest-first because the list is walked backwards.
                enabledEvent.InterruptHandlers[index]((object)this, enabledEvent.EventArgs);
            }
            if (enabledEvent.WorkerHandlers.Count > 0)
            {
                if (mLogger.IsLoggingEnabledFor(LogLevel.Info))
                    mLogger.LogAppend(new LoggingEvent(LogLevel.Info, "Launch worker thread {0}", id));
                // The configuration object itself is passed, so the background run sees the
                // handler lists as they are then, not as they were at queue time.
                ThreadPool.QueueUserWorkItem(ServiceEventInBackground, enabledEvent);
            }
            else
            {
                // NOTE: if there are worker thread handlers, this event will be cleared in the background
                ClearEvent(enabledEvent.EventMask);


                if (enabledEvent.AutoEnable)
                {
                    if (mLogger.IsLoggingEnabledFor(LogLevel.Info))
                        mLogger.LogAppend(new LoggingEvent(LogLevel.Info, "EnableEvent {0}", enabledEvent.EventName));
                    EnableEvent(enabledEvent.EventMask);
                }
            }

            if (mLogger.IsLoggingEnabledFor(LogLevel.Info))
                mLogger.LogAppend(new LoggingEvent(LogLevel.Info, "-ServiceEvent() {0}", id));
        }

        /// <summary>
        /// Runs on a thread-pool thread. The handlers run with no lock held; the event is then
        /// cleared and re-enabled under mLock and the configuration lock.
        /// </summary>
        protected void ServiceEventInBackground(object state)
        {
            try
            {
                CoreEventConfiguration enabledEvent = state as CoreEventConfiguration;
                if (enabledEvent == null)
                {
                    throw new Exception("null argument to ServiceEvent in background");
                }

                if (mLogger.IsLoggingEnabledFor(LogLevel.Info))
                    mLogger.LogAppend(new LoggingEvent(LogLevel.Info, "+ServiceEventInBackground() {0}",
                                                        enabledEvent.EventName));

                // Call the handlers from a copy of the list, newest first: a handler may remove
                // itself or others while the list is walked.
                List<EventHandler> workerHandlers;
                lock (enabledEvent)
                {
                    workerHandlers = new List<EventHandler>(enabledEvent.WorkerHandlers);
                }
                for (int index = workerHandlers.Count - 1; index >= 0; index--)
                {
                    workerHandlers[index]((object)this, enabledEvent.EventArgs);
                }
                lock (mLock)
                lock (enabledEvent)
                {

                    // The event is cleared only after every worker handler has returned, so the
                    // source stays pending while handlers touch the hardware.
                    ClearEvent(enabledEvent.EventMask);

                    // Similar to EnableSubscribedEvents which happen at the end of an interrupt, but keep only this event
                    // This will be the last time we service the hardware before going back to normal interrupt handler mode
                    // Enabling here allows us to continue servicing interrupts after the last HW access.
                    // On the other hand, we don't clear it here after re-enabling it.. because another event might have happened.
                    if (enabledEvent.AutoEnable && mEnabledEvents.Contains(enabledEvent))
                    {
                        if (mLogger.IsLoggingEnabledFor(LogLevel.Info))
                            mLogger.LogAppend(new LoggingEvent(LogLevel.Info, "EnableEvent {0}", enabledEvent.EventName));
                        // This is the last hardware access of this run. A new occurrence after it
                        // raises a fresh interrupt.
                        EnableEvent(enabledEvent.EventMask);
                    }
                }

                if (mLogger.IsLoggingEnabledFor(LogLevel.Info))
                    mLogger.LogAppend(new LoggingEvent(LogLevel.Info, "-ServiceEventInBackground() {0}",
                                                        enabledEvent.EventName));
            }
            catch (Exception e)
            {
                if (ErrorLog != null)
                    ErrorLog.AddError(e);
                mLogger.LogAppend(new LoggingEvent(LogLevel.Error, "Exception in ServiceEventInBackground: {0}", e));
            }
        }

        /// <summary>
        /// Must be called with mLock held, because it reads and writes mConfiguredEvents. A
        /// configuration is never removed once created, so each mask maps to the same object for
        /// the life of the instance.
        /// </summary>
        protected CoreEventConfiguration GetEventConfiguration(int eventMask)
        {
            if (mConfiguredEvents.ContainsKey(eventMask))
            {
                return (mConfiguredEvents[eventMask]);
            }
            CoreEventConfiguration coreEventConfiguration = new CoreEventConfiguration {EventMask = eventMask};
            mConfiguredEvents[eventMask] = coreEventConfiguration;
            return (coreEventConfiguration);
        }

        /// <summary>
        /// This event must be called from a context where lock(mLock) is held.
        /// </summary>
        /// <param name="configuration"></param>
        protected virtual void EnableEventConfiguration(CoreEventConfiguration configuration)
        {
            // Determine if the events were enabled
            int oldState = EventMask & configuration.EventMask;

            // Should we clear any pending events now?
            if (configuration.ClearPending ||
                (oldState == 0) && configuration.ClearPendingOnFirstSubscription)
            {
                // With ClearPending this clears on every subscription. With
                // ClearPendingOnFirstSubscription it clears only when the bits were masked before.
                ClearEvent(configuration.EventMask);
            }

            // Add (or move) the event configuration to mEnabledEvents
            if (mEnabledEvents.Contains(configuration))
            {
                if (oldState == 0 && mLogger.IsLoggingEnabledFor(LogLevel.Info))
                {
                    mLogger.LogAppend(new LoggingEvent(LogLevel.Info, 
                        "CoreEventConfiguration already in mEnabledEvents but EventMask was not set! {0}", configuration.EventName));
                }
            }
            else
            {
                if (oldState != 0 && mLogger.IsLoggingEnabledFor(LogLevel.Info))
                {
                    mLogger.LogAppend(new LoggingEvent(LogLevel.Info, 
                        "CoreEventConfiguration not in mEnabledEvents but EventMask is set! {0}", configuration.EventName));
                }

                mEnabledEvents.Add(configuration);
                // The list is re-sorted after each insert, so EventHandler always walks it in
                // priority order.
                mEnabledEvents.Sort(CoreEventConfiguration.ReverseCompare);
            }

            // If the events were not enabled, enable them now
            if (oldState == 0)
            {
                EnableEvent(configuration.EventMask);
            }
        }

        /// <summary>
        /// This event must be called from a context where lock(mLock) is held.
        /// </summary>
        protected virtual void DisableEventConfiguration(CoreEventConfiguration configuration)
        {
            lock (configuration)
            {
                // The event stays enabled while any signal, inline handler or worker handler
                // remains.
                if (configuration.Signals.Count == 0 &&
                    configuration.InterruptHandlers.Count == 0 &&
                    configuration.WorkerHandlers.Count == 0)
                {
                    // Disable the event
                    DisableEvent(configuration.EventMask);

                    mEnabledEvents.Remove(configuration);
                }
            }
        }
    }
}
