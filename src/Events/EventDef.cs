/*
 * Declares a core module's event contract. ICoreEvents enables, disables, clears and configures
 * events selected by a mask, passes them to handlers or signals, and hands out wait objects.
 * ICoreWaitObject is the waitable token for one mask, and IEventOptions holds the per-event
 * settings given to ConfigureEvent. WaitForEvent takes a wait object from RegisterWaitForEvent, a
 * millisecond timeout and an optional abort handle.
 */
using System;
using System.Threading;

namespace Agilent.ModularInstruments.Core.Events
{
	public interface ICoreEvents
	{
		void DisableAllEvents();
		void EnableSubscribedEvents();

		/// <summary>
		/// Mask operations come in object and int forms; GetEventMask returns the int mask for an
		/// enum event id.
		/// </summary>
		void EnableEvent(object EventMask);
		void EnableEvent(int EventMask);

		void DisableEvent(object EventMask);
		void DisableEvent(int EventMask);

		void ClearEvent(object EventMask);
		void ClearEvent(int EventMask);

		void UnhandledEvents(int EventMask);

		int Events { get; }
		int EventMask { get; }

		void PrepareRegisters();
		/// <summary>
		/// Takes the session, event type, context and user handle of a VISA event callback.
		/// </summary>
		int InterruptHandler(int VisaSession, int EventType, int Context, int UserHandle);

		void EventHandler(object sender, EventArgs args);

		/// <summary>
		/// Raised when an analog bus capture completes.
		/// </summary>
		event EventHandler ABusCollectionComplete;

		Agilent.ModularInstruments.Core.Utility.IErrorLog ErrorLog { get; }

		int GetEventMask(Enum EventId);

		void ConfigureEvent(object EventMask, IEventOptions EventOptions);
		void ConfigureEvent(int EventMask, IEventOptions EventOptions);

		void AddHandler(object EventMask, EventHandler Handler, bool UseWorkerThread);
		void AddHandler(int EventMask, EventHandler Handler, bool UseWorkerThread);
		void RemoveHandler(object EventMask, EventHandler Handler);
		void RemoveHandler(int EventMask, EventHandler Handler);

		void AddSignal(ICoreWaitObject Signal);
		void RemoveSignal(ICoreWaitObject Signal);

		ICoreWaitObject RegisterWaitForEvent(object EventMask);
		ICoreWaitObject RegisterWaitForEvent(object EventMask, bool AutoRemove);
		ICoreWaitObject RegisterWaitForEvent(int EventMask);
		ICoreWaitObject RegisterWaitForEvent(int EventMask, bool AutoRemove);

		bool WaitForEvent(ICoreWaitObject WaitObject, int TimeoutMilliseconds);
		bool WaitForEvent(ICoreWaitObject WaitObject, int TimeoutMilliseconds, WaitHandle AbortEvent);
	}

	public interface ICoreWaitObject
	{
		int EventMask { get; }
		bool AutoRemove { get; set; }

		void Reset();
		void Set();

		bool Wait(int TimeoutMilliseconds, WaitHandle AbortEvent);
	}

	public interface IEventOptions
	{
		bool AutoDisable { get; set; }
		bool AutoEnable { get; set; }
		bool ClearPending { get; set; }
		bool ClearPendingOnFirstSubscription { get; set; }
		EventArgs EventArgs { get; set; }
		int Priority { get; set; }
	}
}
