/*
 * Holds the objects that the command classes of one driver session share: an error log, status
 * events, a shared-resources object and an optional application object. The parameterless
 * constructor chains to the two-argument one, which chains to the three-argument one with a null
 * application object, so every path ends in the same assignments. Only ApplicationObject can
 * change after construction.
 */
using System;
using System.Linq;



namespace Agilent.ModularInstruments.Core.Utility
{
	/// <summary>
	/// This is our first stab at a Session Base class that will provide resources to classes that are shared
	/// by apicommand classes with a specific type of driver.  This object along with the driver object
	/// should live for the lifetime of the session.
	/// </summary>
	public class CoreApiSession : IApiSession
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public CoreApiSession()
            : this(new ErrorLog("CoreApiSession"), new Status.CoreStatusEvents())
		{
			
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="errorLog"></param>
		/// <param name="statusEvents"></param>
		public CoreApiSession(IErrorLog errorLog, IStatusEvents statusEvents)
			: this(errorLog, statusEvents, null)
		{
		}
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="errorLog"></param>
        /// <param name="statusEvents"></param>
        /// <param name="applicationObject"></param>
        public CoreApiSession(IErrorLog errorLog, IStatusEvents statusEvents, object applicationObject)
		{
			// SharedResources is always a new, empty object made here. No constructor accepts one
			// and the setter is private, so each session has its own instance that cannot be
			// swapped.
			SharedResources = new Object();
			// Both arguments are stored as given, with no null check. The parameterless
			// constructor supplies a new ErrorLog named "CoreApiSession" and a new
			// CoreStatusEvents.
			ErrorLog = errorLog;
			StatusEvents = statusEvents;
			// This is null when the session is built through the two-argument constructor; because
			// the setter is public, the value can be filled in later.
			ApplicationObject = applicationObject;
		}

		#region Public Properties

        /// <summary>
        /// Unsynchronized member.
        /// </summary>
        public object SharedResources { get; private set; }

        /// <summary>
        /// (IErrorLog) Unsynchronized member.
        /// </summary>
		public IErrorLog ErrorLog { get; private set; }
        
        /// <summary>
        /// (IStatusEvents) Unsynchronized member.
        /// </summary>
		public IStatusEvents StatusEvents { get; private set; }

        /// <summary>
        /// The application object is normally not used by any of the driver components; however,
        /// applications may choose to place a custom object in the session base class and then
        /// retrieve the object directly from the session.  The purpose of this object is to 
        /// prevent applications from having to design a custom hash table to keep track of 
        /// objects that cannot be serialized.
        /// </summary>
        public object ApplicationObject { get; set; }

		#endregion

	}
}
