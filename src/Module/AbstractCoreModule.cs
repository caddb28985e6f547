/*
 * Base class for a hardware module whose board registers are reached through a set of I/O sessions
 * and a register driver. It exposes those registers by address, by name and by field through a
 * remote service interface. The constructor builds the error log, sessions and register driver. A
 * derived class then creates the carrier and plug-in boards through PostRegCreationInit, which
 * also sets up status events, licensing and secure settings in that order. Register writes go
 * through ActiveDriver, which switches to the recording driver while recording. Interrupt events,
 * service wait objects, board flash information, software latches and license queries all rest on
 * the same sessions and boards, and Dispose tears down event handling before it closes the
 * sessions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Core.Board;
using Agilent.ModularInstruments.Core.Register;
using System.IO;
using Agilent.ModularInstruments.Core.Utility.Log;
using Agilent.SA.BackusDsp;
using System.Linq;
using Agilent.ModularInstruments.Core.Recording;
using System.Reflection;
using Agilent.ModularInstruments.Core.ABus;
using System.Threading;
using Agilent.ModularInstruments.Common.IO;
using static Agilent.ModularInstruments.Common.IO.AgVisa32;
using Agilent.ModularInstruments.Core.Settings;
using Agilent.ModularInstruments.Core.Flash;
using Agilent.ModularInstruments.Core.Events;
using System.Text.RegularExpressions;
using Agilent.ModularInstruments.Core.License;
using Agilent.ModularInstruments.Core.Status;
using Agilent.ModularInstruments.Core.Secure;
using Agilent.ModularInstruments.Utility;
using Agilent.ModularInstruments.Core.FileSystem;
using System.Security.Cryptography;
using Agilent.ModularInstruments.Trigger;

namespace Agilent.ModularInstruments.Core.Module
{
	public abstract class AbstractCoreModule : SettingsBase, ICoreModule, IModuleService
	{
		#region Fields

		/// <summary>
		/// Shared by every instance. Each construction takes the current value for its ModuleName
		/// and then bumps it, so two modules of the same type in the same slot still get different
		/// names.
		/// </summary>
		private static int mModuleNameSuffix = 1;
		/// <summary>
		/// Guards mDiagnosticInstanceCount, which the constructor raises and Dispose lowers once
		/// per instance. InstanceCount reads that count to wait for modules to be released.
		/// </summary>
		private static readonly object mDiagnosticLock = new object();
		private static int mDiagnosticInstanceCount;
		/// <summary>
		/// This field is static, so the level saved when any module turns driver logging off is the
		/// level that any module restores when logging is turned back on.
		/// </summary>
		protected static Agilent.ModularInstruments.Core.Utility.Log.LogLevel mLogLevelMomento = Agilent.ModularInstruments.Core.Utility.Log.LogLevel.Fine;
		public const string NO_ERRORS = "No error.";
		/// <summary>
		/// Holds the constructor options plus later SetValue calls. Keys ignore case, so
		/// "DefaultDir" and "defaultdir" are one entry.
		/// </summary>
		protected readonly Dictionary<string, string> mGenericProperties = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
		/// <summary>
		/// Maps each service event enabled through SetEventMaskEnabled to the wait object
		/// registered with CoreEvents. Access is guarded by locking this dictionary itself.
		/// </summary>
		private readonly Dictionary<ModuleEvent, ICoreWaitObject> mServiceEvents = new Dictionary<ModuleEvent, ICoreWaitObject>();
		private ICoreEvents mCoreEvents;
		protected IABusAccess mABus;
		protected bool mWasDisposed;
		/// <summary>
		/// Sessions indexed by address space: ReadOffsetBAR0 uses index 0 and ReadOffsetBAR1 uses
		/// index 1. By default all four entries hold the same session.
		/// </summary>
		private readonly ISession[] mPxiSessions;
		/// <summary>
		/// First entry of mPxiSessions, used for the model code check, simulation detection and
		/// interrupt handling. It is null when the session array is empty.
		/// </summary>
		private readonly ISession mPxiSessionBar0;
		/// <summary>
		/// Kept so that the exact delegate instance that was installed can later be uninstalled
		/// from the session.
		/// </summary>
		private viEventHandler mInterruptHandler;
		protected AbstractBoard mBoardCarrier;
		protected AbstractBoard mBoardPlugIn;
		protected HardwareSimulation mHardwareSimulation;
		/// <summary>
		/// Software latch properties that the latch access methods find by name.
		/// AddSoftwareLatchAccess skips duplicates.
		/// </summary>
		private List<SoftwareLatchPropertyBacking> m_softwareLatchBacking = new List<SoftwareLatchPropertyBacking>();
		#endregion

		#region Abstract Member - registers
		public abstract void Initialize();

		protected abstract int GeographicAddress { get; }

		public abstract bool PlugInPresent { get; }

		public abstract void InitializeHardware();

		public abstract ModuleErrors ValidateModule(ModuleErrors throwExceptionOn);

		protected abstract BoardCarrier CreateBoardCarrier(IBitField flashError, string minimumFpgaVersion);
		protected abstract BoardCarrier CreateBoardCarrier(IBitField flashError);

		protected abstract BoardPlugIn CreateBoardPlugIn(IBitField plugInJtagEnable, IBitField flashError, Reg32T<SlugFlashCmdBF> flashCmdReg, Reg32 flashLockReg, string minimumFpgaVersion);
		protected abstract BoardPlugIn CreateBoardPlugIn(IBitField plugInJtagEnable, IBitField flashError, Reg32T<SlugFlashCmdBF> flashCmdReg, Reg32 flashLockReg);

		public abstract void FinishConstruction();
		#endregion

		#region Abstract Member - events
		protected abstract EventBF ModuleEventToBF(ModuleEvent value);

		public abstract Type ModuleEventType { get; }

		public abstract ModuleEvent[] SupportedEvents { get; }

		public abstract void GenerateEvent(ModuleEvent which, double delay);
		#endregion

		#region Abstract Member - flash files
		public abstract string GetAvailableFpgaVersions(int BoardIndex);
		public abstract FpgaUpdateStatusEnum ProgramFpga(int BoardIndex, string FilePath, bool Validate, FpgaUpdateOptionEnum options, bool WaitForProgram);
		public abstract FpgaUpdateStatusEnum WaitForProgramComplete(int BoardIndex, int TimeoutMilliseconds, out string Status, out int Progress);
		#endregion

		/// <summary>
		/// Called from derived class to construct module core.
		/// </summary>
		protected AbstractCoreModule(string moduleName, int moduleType, ISession visaSession, Agilent.ModularInstruments.Core.Register.IRegDriver regDriver, Dictionary<string, string> options)
			:
			this(new CoreApiSession(), moduleName, moduleType, visaSession, regDriver, options)
		{ }

		/// <summary>
		/// Runs virtual members (CreateErrorLog, CreatePxiSessions, CreateRegDriver,
		/// GeographicAddress, SetupHardwareSimulation) before any derived constructor body has run.
		/// Their overrides therefore must not rely on fields that the derived constructor sets.
		/// </summary>
		protected AbstractCoreModule(IApiSession apiSession, string moduleName, int moduleType, ISession visaSession, IRegDriver regDriver, Dictionary<string, string> options)
		{
			this.ApiSession = apiSession;
			this.HardwareResources = new object();

			// The count is raised here and lowered only in Dispose, so an instance that is never
			// disposed keeps InstanceCount above zero.
			lock (mDiagnosticLock)
			{
				mDiagnosticInstanceCount++;
			}
			if (options != null)
			{
				// Dictionary.Add throws on a duplicate key. Because the comparer ignores case,
				// options "Key" and "KEY" in the same input make construction fail.
				foreach (KeyValuePair<string, string> i in options)
				{
					mGenericProperties.Add(i.Key, i.Value);
				}
			}
			this.ModuleDeviceID = moduleType;
			// The log description carries the slot, for example "Mod (slot 3)"; a null session
			// gives slot -1.
			this.ErrorLog = CreateErrorLog(string.Format("{0} (slot {1})", moduleName, visaSession == null ? -1 : visaSession.SlotNumber));
			// Every error added to the log later raises the CheckErrorQueue status bit through
			// ErrorLogItemAdded, but only once StatusEvents exists.
			this.ErrorLog.ErrorLogItemAdded += ErrorLogItemAdded;
			mPxiSessions = CreatePxiSessions(visaSession);
			if (mPxiSessions.Length > 0)
				mPxiSessionBar0 = mPxiSessions[0];

			// A supplied driver is handed this module's sessions so that it talks over the same
			// sessions as the module. Without one, the default driver is built on those sessions.
			if (regDriver == null)
				this.RegDriver = CreateRegDriver(PxiSessions);
			else
			{
				regDriver.Sessions = PxiSessions;
				this.RegDriver = regDriver;
			}
			// Example: moduleName "Mod", a GeographicAddress of 5 and a suffix of 1 give "Mod5-1".
			// The next module constructed gets suffix 2.
			this.ModuleName = string.Format("{0}{1}-{2}", moduleName, GeographicAddress, mModuleNameSuffix++);
			SetupHardwareSimulation(visaSession);

			// With both arrays empty, TriggerCount is 0 and GetTrigger rejects every index until a
			// derived class assigns its own arrays.
			this.Triggers = new ICoreTrigger[0]; // Empty the Array. These are for the specific triggers defined by AbstractCoreModular class, not the slug class
			this.TriggerResources = new ICoreTrigger[0]; // Empty the Array. These are for the specific triggers defined by AbstractCoreModular class, not the slug class
		}

		/// <summary>
		/// Returns four references to one session, so BAR0 and BAR1 reads share it. A null session
		/// gives four nulls, which leaves mPxiSessionBar0 null and makes IsSimulated report true.
		/// </summary>
		protected virtual ISession[] CreatePxiSessions(ISession session)
		{
			ISession[] retArray = new ISession[] { session, session, session, session };
			return retArray;
		}


		/// <summary>
		/// For writes the source address steps by one while the destination stays fixed.
		/// ConfigureDmaRead is the mirror image, with the two increments swapped.
		/// </summary>
		protected virtual void ConfigureDmaWrite(ISession session)
		{
			session.DmaEnabled = true;
			session.DmaReadThreshold = 0;
			session.DmaWriteThreshold = 0;
			session.DmaSourceIncrement = 0x1;
			session.DmaDestinationIncrement = 0x0;
		}

		protected virtual void ConfigureDmaRead(ISession session)
		{
			session.DmaEnabled = true;
			session.DmaReadThreshold = 0;
			session.DmaWriteThreshold = 0;
			session.DmaSourceIncrement = 0x0;
			session.DmaDestinationIncrement = 0x1;
		}

		public enum DMA
		{
			read,
			write
		}

		/// <summary>
		/// Sets three attributes the same way for both directions, then a pair whose values depend
		/// on the direction: read writes 0 then 1, and write writes 1 then 0.
		/// </summary>
		protected void SetVisaSessionDmaAttributes(ISession session, DMA dma)
		{
			session.SetSessionAttribute(268370005, 0);
			session.SetSessionAttribute(268370004, 0);
			session.SetSessionAttribute(1073676318, 1);
			if (dma == DMA.read)
			{
				session.SetSessionAttribute(1073676352, 0);
				session.SetSessionAttribute(1073676353, 1);
			}
			else
			{
				session.SetSessionAttribute(1073676352, 1);
				session.SetSessionAttribute(1073676353, 0);
			}
		}

		/// <summary>
		/// The default driver works in the BAR0 address space over the given sessions.
		/// </summary>
		protected virtual IRegDriver CreateRegDriver(ISession[] sessions)
		{
			return new PCIeRegDriver(sessions, AddressSpace.BAR0);
		}

		#region ICoreModule Members
		/// <summary>
		/// Check if the module has the hardware/software capability to simulate
		/// </summary>
		/// <returns></returns>
		public virtual bool IsSimulated
		{
			get
			{
				// A missing BAR0 session counts as simulated, so a module built without a session
				// runs as a simulation.
				return ((object)mPxiSessionBar0 == null) || mPxiSessionBar0.IsSimulated;
			}
			set
			{
				// Whether the module is simulated is decided by the session; this setter always
				// throws.
				throw new NotImplementedException("IsSimulated setter");
			}
		}

		public virtual string SerialNumber
		{
			get
			{
				// SerialNumber and Options both read SecureSettings, which is assigned in
				// PostRegCreationInit. Before that, these getters throw a NullReferenceException.
				return SecureSettings.SerialNumber;
			}
		}

		public virtual string Options
		{
			get
			{
				return SecureSettings.OptionSummary;
			}
		}

		/// <summary>
		/// Licensing queries below use this value; it equals ModelNumber unless a derived class
		/// overrides it.
		/// </summary>
		public virtual string LicenseModelNumber
		{
			get
			{
				return ModelNumber;
			}
		}

		public virtual string ModelNumber
		{
			get
			{
				// ModuleDeviceID must name a ModuleNameDeviceID member. The member name is cut at
				// its first underscore, so a member "AB_C_D" gives "AB". Any other ID throws, so a
				// derived class with such an ID must override this property.
				if (Enum.IsDefined(typeof(ModuleNameDeviceID), ModuleDeviceID))
				{
					string name = ((ModuleNameDeviceID)Enum.ToObject(typeof(ModuleNameDeviceID), ModuleDeviceID)).ToString();
					return Regex.Replace(name, "_.*$", "");
				}
				else
				{
					throw new NotImplementedException("ModelNumber must be overridden if ModuleDeviceID is not defined in enum ModuleNameDeviceID");
				}
			}
		}

		/// <summary>
		/// Returns the version of the driver.
		/// </summary>
		public string FirmwareRevision
		{
			get
			{
				// Reports the version of the assembly that holds this class, not the version of a
				// derived module's assembly or of any FPGA.
				Assembly myself = Assembly.GetExecutingAssembly();
				AssemblyName myselfName = myself.GetName();
				 
				return myselfName.Version.ToString();
			}
		}

		public virtual string InstrumentCapability
		{
			get
			{
				// GetModule searches this text for "<Interface>name</Interface>", so adding an
				// interface entry here makes GetModule accept that name.
				return "<InstrumentCapability> <General>  <Supported>   <Interface>IInstrument</Interface>   <Interface>IModule</Interface>  </Supported> </General></InstrumentCapability>";
			}
		}

		public virtual string IdentificationInformation
		{
			get
			{
				// The model number, serial number and assembly version are joined with commas and
				// no spaces.
				return string.Format("{0},{1},{2}", ModelNumber, SerialNumber, FirmwareRevision);
			}
		}
		#endregion

		#region IInstrument Members

		public virtual void Close()
		{
			// Close and Dispose do the same work.
			Dispose();
		}

		public string GetModules()
		{
			return ModelNumber;
		}

		public IModule GetModule(string name)
		{
			// Accepts either the model number or any interface listed in InstrumentCapability,
			// ignoring case, so "imodule" returns this module. Any other name goes to
			// ErrorLog.ThrowException.
			if (string.Equals(name, GetModules(), StringComparison.InvariantCultureIgnoreCase))
				return this;
			string path = "<Interface>" + name + "</Interface>";
			if (InstrumentCapability.IndexOf(path, StringComparison.InvariantCultureIgnoreCase) >= 0)
				return this;
			else
				ErrorLog.ThrowException(new InvalidParameterException(name));
			return null;
		}

		/// <summary>
		/// Only the model number is accepted here. Interface names that GetModule accepts are
		/// rejected.
		/// </summary>
		public IModuleService GetModuleService(string name)
		{
			if (string.Equals(name, GetModules(), StringComparison.InvariantCultureIgnoreCase))
				return this;
			else
				ErrorLog.ThrowException(new InvalidParameterException(name));
			return null;

		}

		/// <summary>
		/// Always null.
		/// </summary>
		public IInstrumentService InstrumentService
		{
			get { return null; }
		}

		/// <summary>
		/// The base reset runs first, then each non-null session is reset in array order.
		/// </summary>
		public override void Reset()
		{
			base.Reset();
			foreach (ISession i in PxiSessions)
			{
				if (i != null)
				{
					i.Reset();
				}
			}
		}

		public virtual void RestoreDefaultProperties()
		{ }

		public virtual void ErrorQuery(out int code, out string message)
		{
			// Returns code 0 with NO_ERRORS when the log is absent or empty, or when GetFirstItem
			// finds no item for ErrorPriorities.Info.
			if ((ErrorLog == null) || ErrorLog.IsEmpty)
			{
				code = 0;
				message = NO_ERRORS;
				return;
			}
			ErrorLogItem error = ErrorLog.GetFirstItem(ErrorPriorities.Info);
			if (error == null)
			{
				code = 0;
				message = NO_ERRORS;
				return;
			}
			code = error.ErrorCode;
			message = error.Message;
			// When the "StackTrace" option is set to true, the innermost exception's stack trace
			// is appended on a new line. The outer exceptions' traces are left out.
			if (Support.ParseBoolean(GetValue("StackTrace")) && (error.Exception != null))
			{
				Exception ex = error.Exception;
				while (ex.InnerException != null)
				{
					ex = ex.InnerException;
				}
				if (ex.StackTrace != null)
					message = string.Format("{0}\n{1}", message, ex.StackTrace);
			}
		}

		/// <summary>
		/// Always reports success with code 0; modules that run a real test override this method.
		/// </summary>
		public virtual void SelfTest(out int code, out string message)
		{
			code = 0;
			message = "Selftest passed";
		}

		/// <summary>
		/// Always throws unless a derived class overrides it.
		/// </summary>
		public virtual string SelfTestLog
		{
			get { throw new NotImplementedException("SelfTestLog"); }
		}
		#endregion

		#region IModule Members

		/// <summary>
		/// Assigned in PostRegCreationInit. Until then, ErrorLogItemAdded and ResetProperties skip
		/// it.
		/// </summary>
		public IStatusEvents StatusEvents { get; protected set; }

		protected int ModuleDeviceID { get; set; }

		public string ModuleName { get; protected set; }

		/// <summary>
		/// The slot is the geographic address supplied by the derived class.
		/// </summary>
		public virtual int Slot { get { return GeographicAddress; } }

		protected virtual IErrorLog CreateErrorLog(string description)
		{
			return new ErrorLog(description);
		}

		public ICoreEvents CoreEvents
		{
			get { return mCoreEvents; }
			// Event handling is torn down before the swap and rebuilt after it, so the installed
			// interrupt handler always targets the current events object. The new value must not
			// be null, because its ErrorLog is added as a child of this module's log.
			protected set
			{
				DisableEventHandling();
				mCoreEvents = value;
				ErrorLog.AddChild(mCoreEvents.ErrorLog);
				EnableEventHandling();
			}
		}

		/// <summary>
		/// A null ABus makes every ABus query below return an empty result.
		/// </summary>
		public IABusAccess ABus
		{
			get { return mABus; }
			protected set
			{
				mABus = value;
			}
		}

		protected virtual void EnableEventHandling()
		{
			// Both an events object and a BAR0 session are required; without either one, nothing
			// is installed and no error is raised.
			if ((mCoreEvents != null) && (PxiSessionBAR0 != null))
			{
				// Any earlier handler is removed first, so calling this method twice does not
				// leave two handlers installed. A failure to remove it is logged as a warning and
				// installation goes on.
				if (mInterruptHandler != null)
				{
					try
					{
						PxiSessionBAR0.UninstallHandler(VisaEvents.MxsServiceRequest, mInterruptHandler, 0);
					}
					catch (Exception ex)
					{
						mLogger.LogAppend(new LoggingEvent(LogLevel.Error, string.Format("WARNING: EnableEventHandling sessionID={0} - {1}", PxiSessionBAR0.SessionID, ex.Message)));
					}
				}
                
                // The delegate routes service-request interrupts from the BAR0 session to the
                // events object. It is kept in mInterruptHandler so that DisableEventHandling can
                // uninstall it.
                mInterruptHandler = new viEventHandler(mCoreEvents.InterruptHandler);
				PxiSessionBAR0.InstallHandler(VisaEvents.MxsServiceRequest, mInterruptHandler, 0);
				PxiSessionBAR0.EnableEvent(VisaEvents.MxsServiceRequest, EventMechanism.Handler);
			}
		}

		protected virtual void DisableEventHandling()
		{
			if ((mCoreEvents != null) && (PxiSessionBAR0 != null))
			{
				try
				{
					// The event is disabled before the handler is removed, and the field is
					// cleared only after a successful uninstall. A failure is logged rather than
					// rethrown, so Dispose still goes on to close the sessions.
					PxiSessionBAR0.DisableEvent(VisaEvents.MxsServiceRequest, EventMechanism.Handler);
                    if (mInterruptHandler != null)
                    {
                        PxiSessionBAR0.UninstallHandler(VisaEvents.MxsServiceRequest, mInterruptHandler, 0);
                        mInterruptHandler = null;
                    }
                }
                catch (Exception ex)
				{
					mLogger.LogAppend(new LoggingEvent(LogLevel.Error, string.Format("WARNING: DisableEventHandling sessionID={0} - {1}", PxiSessionBAR0.SessionID, ex.Message)));
				}
			}
		}
		#endregion

		#region ICoreModule Members
		public virtual ICommonBoard GetBoard(int boardIndex)
		{
			// Only the carrier and plug-in indexes are valid; any other value throws. A valid
			// index can still return null when its board has not been created yet.
			switch (boardIndex)
			{
				case (int)CommonBoardIndex.Carrier: return mBoardCarrier;
				case (int)CommonBoardIndex.PlugIn: return mBoardPlugIn;
				default: throw new InvalidParameterException(string.Format("Board index ({0}) out of range", boardIndex));
			}
		}

		public virtual ICommonBoard GetBoard(CommonBoardIndex boardIndex)
		{
			return GetBoard((int)boardIndex);
		}

		public virtual void CreateRecordingControl(List<ICoreModule> slaves)
		{
			// The base module is never master-capable. A master module overrides this method and
			// sets RecordingControl.
			throw new InternalApplicationException(string.Format("{0} cannot create an IRecordingControl (not master-capable)", ModuleName));
		}

		public virtual void CreateRecordingDriver(IRecordingDriver master)
		{
			// Makes this module a recording slave of master, built on this module's sessions,
			// address space and internal BAR.
			RecordingDriver = new RecordingSlaveDriver(PxiSessions, RegDriver.AddressSpace, RegDriver.InternalBAR, master);
		}

		/// <summary>
		/// True only while a recording driver exists and has Record set.
		/// </summary>
		public virtual bool IsRecording { get { return ((RecordingDriver != null) && RecordingDriver.Record); } }

		public IApiSession ApiSession { get; protected set; }

		public IRegDriver ActiveDriver
		{
			get
			{
				// While recording, every access made through ActiveDriver goes to the recording
				// driver; otherwise it goes straight to RegDriver.
				if (IsRecording)
					return RecordingDriver;
				else
					return RegDriver;
			}
		}

		/// <summary>
		/// Either the driver passed to the constructor, with this module's sessions assigned to it,
		/// or the one from CreateRegDriver.
		/// </summary>
		public IRegDriver RegDriver { get; protected set; }

		public IRecordingDriver RecordingDriver { get; set; }

		public IRecordingControl RecordingControl { get; set; }

		/// <summary>
		/// Module is container of a regManager which contains list of all the driver registers
		/// </summary>
		public IRegManager RegManager { get; protected set; }

		/// <summary>
		/// The RegManager viewed as a CommonReg, giving access to all registers
		/// including the hardware registers.
		/// </summary>
		public CommonReg AllRegs { get { return RegManager as CommonReg; } }

		// Same as AllRegs
		public CommonReg CommonReg { get { return RegManager as CommonReg; } }


		public ISession[] PxiSessions { get { return mPxiSessions; } }

		public ISession PxiSessionBAR0 { get { return mPxiSessionBar0; } }

		public DebugTrigger SoftwareDebugTrigger { get; set; }

		protected virtual void SetupHardwareSimulation(ISession visaSession)
		{
			// Only a MockSession gets simulation. The hook is installed once per mock, so when
			// several modules share one mock, only the first owns an mHardwareSimulation and the
			// others leave it null.
			MockSession mock = visaSession as MockSession;
			if (mock != null)
			{
				MockSession ms = mock as MockSession;
				if (ms.WriteNotify == null)
				{
					mHardwareSimulation = new HardwareSimulation(ms);
					ms.WriteNotify = new MockSession.WriteNotifyDelegate(mHardwareSimulation.WriteNotify);
				}
			}
		}

		/// <summary>
		/// If the module has a DMA feature, it should override this property 
		/// so it returns the correct value.
		/// A module should override this property if it can't use
		/// the PeerReg driver for DMA register access.
		/// </summary>
		protected bool ModuleRequiresPeerFowarding
		{
			// True only when a recording driver exists and it is not the master.
			get { return (RecordingDriver != null) && !RecordingDriver.IsMaster; }
		}

		/// <summary>
		/// Verify existence of PlugIn and that expected PlugIn driver stack matches. 
		/// PlugIn could not be programed, could be erased, could be some foreign-land FPGA.
		/// </summary>
		/// <param name="module"></param>
		/// <param name="throwExceptionOn"></param>
		/// <returns></returns>
		protected ModuleErrors ValidateModule(ModuleNameDeviceID module, ModuleErrors throwExceptionOn)
		{
			// The enum name of module; the plug-in board's ID name must appear inside it. For
			// example, an enum name "AB12_PLUG" with a BoardIDPlugIn name "PLUG" passes.
			string plugIn = Enum.GetName(typeof(ModuleNameDeviceID), module);
			ModuleErrors errors = ModuleErrors.None;

			// Each check ORs its flag into the result and throws only when that flag is set in
			// throwExceptionOn. Passing ModuleErrors.None collects every failure without throwing.
			if (PxiSessionBAR0.ModelCode != (short)module)
			{
				if ((throwExceptionOn & ModuleErrors.DeviceIdCreatedModuleMismatch) > 0)
					throw new ModuleValidateFailedException(string.Format("Device ID: 0x{0:x} does not match instantiated module '{1}'",
						PxiSessionBAR0.ModelCode, ModuleName));
				errors |= ModuleErrors.DeviceIdCreatedModuleMismatch;
			}

			BoardPlugIn pi = GetBoard(CommonBoardIndex.PlugIn) as BoardPlugIn;
			// A missing plug-in skips the three plug-in checks that follow, so the result can then
			// hold only the device ID flag and PlugInNotPresent.
			if ((!PlugInPresent) || (pi == null))
			{
				if ((throwExceptionOn & ModuleErrors.PlugInNotPresent) > 0)
					throw new ModuleValidateFailedException("Missing PlugIn.");
				errors |= ModuleErrors.PlugInNotPresent;
			}
			else // make sure BoardID from slug matches modelname
			{
				BoardID_PlugIn bid = pi.SlugJTAG.BoardIDPlugIn;
				string boardName = bid.ToString();
				if (!plugIn.Contains(boardName))
				{
					if ((throwExceptionOn & ModuleErrors.PlugInCarrierMismatch) > 0)
						throw new ModuleValidateFailedException("Plug-In does not match carrier fpga bits.");
					errors |= ModuleErrors.PlugInCarrierMismatch;
				}
				// Each failed plug-in check sets its flag, but the later checks still run unless a
				// throw stops them.
				if (!pi.SlugJTAG.FpgaIRCaptureDoneBit)
				{
					if ((throwExceptionOn & ModuleErrors.PlugInFpgaNotConfigured) > 0)
						throw new ModuleValidateFailedException("Plug-In FPGA is not configured.");
					errors |= ModuleErrors.PlugInFpgaNotConfigured;
				}
				string vers;
				string date;
				// Any exception while reading the bit file information from flash counts as
				// InvalidBitFileInPlugInFlash.
				try
				{
					pi.FpgaBitFileFlash.ReadBitFileInfoFromFlash(out vers, out date);
				}
				catch
				{
					if ((throwExceptionOn & ModuleErrors.InvalidBitFileInPlugInFlash) > 0)
						throw new ModuleValidateFailedException("PlugIn Flash does not contain a valid Fpga .bit file.");
					errors |= ModuleErrors.InvalidBitFileInPlugInFlash;
				}
			}
			return errors;
		}

		/// <summary>
		/// Make sure .bit file belongs on 
		/// </summary>
		/// <param name="sourceFile"></param>
		/// <param name="throwExceptionOn"></param>
		/// <returns></returns>
		public virtual ModuleErrors ValidateFpgaSource(string sourceFile, ModuleErrors throwExceptionOn)
		{
			// With no plug-in there is nothing to compare, so any file name is accepted and None
			// is returned.
			if (PlugInPresent)
			{
				string sourceName = string.Empty;
				string plugInName;
				try
				{
					// An unrecognized plug-in ID is rethrown as
					// OverridableBitFileProgrammingException with the same message.
					plugInName = GetBoard(CommonBoardIndex.PlugIn).BoardModelName;
				}
				catch (BoardIDcodeNotRecognizedException failure)
				{
					throw new OverridableBitFileProgrammingException(failure.Message);
				}

				// The source prefix is the text before the first underscore or, failing that,
				// before the first dot, so "ABC_v2.bit" and "ABC.bit" both give "ABC". The plug-in
				// model name must contain that prefix.
				int i = sourceFile.IndexOf('_');
				if (i > 0)
				{
					sourceName = sourceFile.Substring(0, i);
				}
				else
				{
					i = sourceFile.IndexOf('.');
					if (i > 0)
					{
						sourceName = sourceFile.Substring(0, i);
					}
				}
				if (!plugInName.Contains(sourceName))
				{
					throw new OverridableBitFileProgrammingException(
						string.Format("Can't write '{0}' .bit file to a carrier containing a '{1}' plug in.",
						sourceName,
						plugInName
						));
				}
			}
			return ModuleErrors.None;
		}

		public int ReadOffsetBAR0(int offset)
		{
			// Returns 0 instead of throwing when this session slot is null, so a read of 0 can
			// mean either a real zero or no session.
			if (mPxiSessions[0] != null)
				return mPxiSessions[0].In32((short)AddressSpace.BAR0, offset);
			return 0;
		}

		public int ReadOffsetBAR1(int offset)
		{
			if (mPxiSessions[1] != null)
				return mPxiSessions[1].In32((short)AddressSpace.BAR1, offset);
			return 0;
		}

		/// <summary>
		/// This to be called by Carrier specific Module
		/// Right now it is called by WBR and WBU, does not contain any board-level specifics.
		/// </summary>
		protected virtual void PostRegCreationInit(
			IBitField PlugInJtagEnable,
			IBitField FlashError,
			IBitField RfFlashError,
			Reg32T<SlugFlashCmdBF> RfFlashCmdReg,
			Reg32 RfFlashLockReg)
		{
			// The order matters: both boards must exist before CreateSecureSettings reads the
			// carrier flash, and LicenseProxy must exist before it is handed to SecureSettings.
			// The plug-in board gets RfFlashError, while the carrier gets FlashError.
			mBoardCarrier = CreateBoardCarrier(FlashError);
			mBoardPlugIn = CreateBoardPlugIn(PlugInJtagEnable, RfFlashError, RfFlashCmdReg, RfFlashLockReg);

			StatusEvents = CreateStatusEvents();
			LicenseProxy = CreateLicenseProxy();
			SecureSettings = CreateSecureSettings();

			// Simulated serial numbers are applied before the downgrade options. Both values come
			// from the generic properties, and an absent key reads as an empty string.
			if (IsSimulated)
				ConfigureForSimulation(GetValue("SimulatedSerialNumbers"));

			if (SecureSettings != null)
				SecureSettings.DowngradeOptions(GetValue("DowngradeOptions"));
		}


		/// <summary>
		/// Loop through all simulated physical resources and see if the module 
		/// is actually SERIAL INTEGRATION READY ( :: Module is running on hardware 
		/// in the simulator that has been replaced with a key ) or not? This is 
		/// needed with a rarer case in which only subset of the sessions are 
		/// actually running with physical module serial integration ready. This 
		/// needs an investigation on real hardware in the simulator. Hence I am 
		/// leaving the simulated check which will break actiual test cases.
		/// </summary>
		protected virtual void ConfigureForSimulation(string simulatedSerialNumbers)
		{
			// Returns early if any non-null session is real hardware, so a mix of simulated and
			// real sessions leaves the secure settings untouched.
			if (IsSimulated)
			{
				foreach (var t in PxiSessions)
				{
					if (t != null && !t.IsSimulated)
						return;
				}

				var secure = SecureSettings as SecureSettings;
				if (secure != null)
				{
					var serialNumber = string.Empty;
					char[] delimiter = { '|' };
					// The option is a '|'-separated list of model and serial pairs. The loop walks
					// the pairs from last to first, so the earliest match wins: for model A,
					// "A|111|B|222|A|333" takes 333, skips B, then settles on 111.
					var pairs = simulatedSerialNumbers.Split(delimiter);
					for (int i = pairs.Length - 2; i >= 0; i -= 2)
					{
						if (pairs[i].Equals(ModelNumber, StringComparison.CurrentCultureIgnoreCase))
						{
							serialNumber = pairs[i + 1];
						}
					}
					// With no match, an empty serial number is passed. An empty option splits into
					// one element, so the loop does not run at all.
					secure.ConfigureForSimulation(serialNumber);
				}
			}
		}
		#endregion

		#region Registers

		/// <summary>
		/// The first register's driver refreshes the whole array, so every register in it must
		/// share that driver.
		/// </summary>
		public void RegRefresh(IRegister[] regArray)
		{
			if ((regArray != null) && (regArray.Length > 0))
				regArray[0].Driver.RegRefresh(regArray);
		}

		/// <summary>
		/// startIndex and endIndex are passed through to the driver unchanged.
		/// </summary>
		public void RegRefresh(IRegister[] regArray, int startIndex, int endIndex)
		{
			if ((regArray != null) && (regArray.Length > 0))
				regArray[0].Driver.RegRefresh(regArray, startIndex, endIndex);
		}

		/// <summary>
		/// The end index is inclusive. An empty array gives the range 0..-1, so nothing is applied.
		/// </summary>
		public void RegApply(IRegister[] regArray, bool ForceApply)
		{
			if (regArray != null)
				RegApply(regArray, 0, regArray.Length - 1, ForceApply);
		}

		public void RegApply(IRegDriver driver, IRegister[] regArray, bool ForceApply)
		{
			if (regArray != null)
				RegApply(driver, regArray, 0, regArray.Length - 1, ForceApply);
		}

		public void RegApply(IRegister[] regArray, int startIndex, int endIndex, bool ForceApply)
		{
			if (regArray != null)
			{
				// Applies through ActiveDriver, so these writes go to the recording driver while
				// recording.
				for (int i = startIndex; i <= endIndex; i++)
					regArray[i].Apply(ActiveDriver, ForceApply);
			}
		}

		public void RegApply(IRegDriver driver, IRegister[] regArray, int startIndex, int endIndex, bool ForceApply)
		{
			if (regArray != null)
			{
				// A null driver falls back to each register's own Apply without a driver argument.
				if (driver != null)
				{
					for (int i = startIndex; i <= endIndex; i++)
						regArray[i].Apply(driver, ForceApply);
				}
				else
				{
					for (int i = startIndex; i <= endIndex; i++)
						regArray[i].Apply(ForceApply);
				}
			}
		}

		/// <summary>
		/// A fresh object for each module; it carries no data of its own.
		/// </summary>
		public object HardwareResources { get; private set; }

		/// <summary>
		/// Defaults to the device ID, so two modules of the same type report the same value unless
		/// this is overridden.
		/// </summary>
		public virtual int UniqueId { get { return ModuleDeviceID; } }
		#endregion

		#region Settings

		public override void Validate()
		{
			// Before construction has finished, validating means running Initialize, and its
			// errors go to the error log instead of to the caller. Once IsFinishedConstruction is
			// set, this method does nothing.
			if (!IsFinishedConstruction)
			{
				try
				{
					Initialize();
				}
				catch (Exception exn)
				{
					ErrorLog.AddError(exn);
				}
			}
		}

		public override void ResetProperties()
		{
			// Resets only the status events; the base ResetProperties is not called here.
			if (StatusEvents != null)
				StatusEvents.Reset(); // event class is not disabled for subscription (eg. IPowerMeterCollector)
		}

		protected virtual List<FlashFileInfo> CreateCarrierFlashFileInfo()
		{
			// Each entry is (file, type, block, offset, size). The four string files in block 128
			// sit end to end: 0+64=64, 64+60=124, 124+8192=8316, and the last ends at
			// 8316+64=8380. Each binary file takes 32768 from offset 0 in its own block, 129 or
			// 127. CreateSecureSettings and SecureSettingsWriter use the SecureSettings file.
			List<FlashFileInfo> fileInfo = new List<FlashFileInfo>(3);
			FlashFileInfo info = new FlashFileInfo((int)CarrierFlashFileName.BoardInfo, FlashFileType.String, 128, 0u, 64u);
			fileInfo.Add(info);
			info = new FlashFileInfo((int)CarrierFlashFileName.CarrierCalibrationTable, FlashFileType.String, 128, 64u, 60u);
			fileInfo.Add(info);
			info = new FlashFileInfo((int)CarrierFlashFileName.CarrierSparePages, FlashFileType.String, 128, 124u, 8192u);
			fileInfo.Add(info);
			info = new FlashFileInfo((int)CarrierFlashFileName.SlugFactoryConfig, FlashFileType.String, 128, 8316u, 64u);
			fileInfo.Add(info);
			info = new FlashFileInfo((int)CarrierFlashFileName.SlugQtiPropertiesVoid, FlashFileType.Binary, 129, 0u, 32768u);
			fileInfo.Add(info);
			info = new FlashFileInfo((int)CarrierFlashFileName.SecureSettings, FlashFileType.Binary, 127, 0u, 32768u);
			fileInfo.Add(info);
			return fileInfo;
		}

		/// <summary>
		/// Builds the carrier file system on the given flash using the layout above.
		/// </summary>
		public virtual IFlashFileSystem CreateCarrierFlashFileSystem(AbstractFlash flash)
		{
			List<FlashFileInfo> fileInfo = CreateCarrierFlashFileInfo();
			return new FlashFileSystem(flash, fileInfo);
		}

		public virtual List<FlashFileInfo> CreatePlugInFlashFileInfo(ushort block)
		{
			// The plug-in layout places three string files in one block, at offsets 0, 1024 and
			// 2048 with sizes 64, 64 and 8192. It reuses the carrier file name values as
			// identifiers.
			List<FlashFileInfo> fileInfo = new List<FlashFileInfo>(3);
			FlashFileInfo info = new FlashFileInfo((int)CarrierFlashFileName.BoardInfo, FlashFileType.String, block, 0u, 64u);
			fileInfo.Add(info);
			info = new FlashFileInfo((int)CarrierFlashFileName.CarrierCalibrationTable, FlashFileType.String, block, 1024u, 64u);
			fileInfo.Add(info);
			info = new FlashFileInfo((int)CarrierFlashFileName.CarrierSparePages, FlashFileType.String, block, 2048u, 8192u);
			fileInfo.Add(info);
			return fileInfo;
		}
		public virtual List<FlashFileInfo> CreatePlugInFlashFileInfo()
		{
			// The default plug-in block is 31.
			return CreatePlugInFlashFileInfo((ushort)31);
		}

		public virtual IFlashFileSystem CreatePlugInFlashFileSystem(AbstractFlash flash)
		{
			List<FlashFileInfo> fileInfo = CreatePlugInFlashFileInfo();
			return new FlashFileSystem(flash, fileInfo);
		}
		#endregion

		#region Licensing
		public ILicenseProxy LicenseProxy { get; protected set; }

		/// <summary>
		/// Construct a license proxy that is used to query license server.
		/// Default is to make a no-op proxy. Licensable modules override to provide real proxy.
		/// </summary>
		protected virtual ILicenseProxy CreateLicenseProxy()
		{
			return new MockLicenseProxy();
		}

		public ISecureSettings SecureSettings { get; protected set; }

		protected virtual ISecureSettings CreateSecureSettings()
		{
			// Reads the stored secure state from the carrier's SecureSettings flash file, together
			// with the carrier's FlashID. It binds SecureSettingsWriter as the callback that
			// writes changes back to the same file, and passes ModelNumber for two parameters.
			ICommonBoard board = GetBoard(CommonBoardIndex.Carrier);
			return new SecureSettings(board.FileSystem.ReadFlashFileAsBinary((int)CarrierFlashFileName.SecureSettings),
				board.BoardInfo.FlashID,
				SecureSettingsWriter,
				ModelNumber,
				ModelNumber,
				LicenseProxy);
		}

		/// <summary>
		/// Writes the state supplied by SecureSettings into the carrier's SecureSettings flash
		/// file.
		/// </summary>
		protected void SecureSettingsWriter(byte[] state)
		{
			GetBoard(CommonBoardIndex.Carrier).FileSystem.WriteFlashFile((int)CarrierFlashFileName.SecureSettings, state);
		}
		#endregion

		#region IModuleService Members

		/// <summary>
		/// Validate keeps calling Initialize until this flag is set.
		/// </summary>
		public bool IsFinishedConstruction { get; set; }

		public virtual IModuleService Service { get { return this; } }

		public event HardwareEventHandler HardwareEvent;

		public virtual void HardwareEventHandler(IModule module, IHardwareEventArgs args)
		{
			// does nothing yet
		}

		/// <summary>
		/// The default status events; a derived module can supply its own.
		/// </summary>
		public virtual IStatusEvents CreateStatusEvents()
		{
			return new CoreStatusEvents();
		}

		protected virtual void OnHardwareEvent(IModule module, IHardwareEventArgs args)
		{
			// A subscriber that throws has its exception logged instead of passed to the caller.
			// Subscribers later in the invocation list are not reached in that case.
			if (HardwareEvent != null)
			{
				try
				{
					HardwareEvent(module, args);
				}
				catch (Exception exn)
				{
					ErrorLog.AddError(exn);
				}
			}
		}

		protected virtual void ErrorLogItemAdded(object sender, ErrorLogItemAddedArgs e)
		{
			// Errors logged before StatusEvents exists, such as those raised during construction,
			// set no status bit.
			if (StatusEvents != null)
				StatusEvents.SetStatusEvent(CoreStatusEventBits.CheckErrorQueue);
		}
		#endregion

		#region IModuleService: Sonoma Specific Members

		//To support Master Recording Control (centralized recording control in master)
		public virtual void SetValue(string key, string value)
		{
			// Overwrites any existing entry, comparing keys without regard to case.
			mGenericProperties[key] = value;
		}

		public virtual string GetValue(string key)
		{
			// A missing key reads as an empty string, so this overload cannot tell an absent key
			// from an empty value.
			if (mGenericProperties.ContainsKey(key))
				return mGenericProperties[key];
			return string.Empty;
		}

		public virtual string GetValue(string key, string defaultValue)
		{
			string returnValue = GetValue(key);
			// The default is used only when the key is absent; a key stored with an empty value
			// returns that empty value. Example: with no "DefaultDir" entry the call returns
			// defaultValue, but after SetValue("DefaultDir", "") it returns "".
			if (!(string.IsNullOrEmpty(returnValue) && (!mGenericProperties.ContainsKey(key))))
				return returnValue;
			return defaultValue;
		}

		/// <summary>
		/// "true" and "False" parse as booleans, and integers map nonzero to true, so "1" gives
		/// true and "0" gives false. Anything else, including an absent key, gives defaultValue.
		/// </summary>
		public bool GetBooleanValue(string key, bool defaultValue)
		{
			try
			{
				string value = GetValue(key);
				bool boolResult;
				if (bool.TryParse(value, out boolResult))
					return boolResult;
				int intResult;
				if (int.TryParse(value, out intResult))
					return intResult != 0;
			}
			catch { }
			return defaultValue;
		}

		public string GetRegisterGroups()
		{
			// The result is comma-joined with the trailing comma removed, and it is empty when
			// there are no groups.
			StringBuilder builder = new StringBuilder();
			foreach (string groupName in RegManager.ListGroups())
			{
				builder.Append(groupName).Append(',');
			}
			if (builder.Length > 0)
				builder.Length--;
			return builder.ToString();
		}

		public string GetRegisterNames(string groupName)
		{
			StringBuilder builder = new StringBuilder();
			IEnumerable<string> groupNames;
			// "*" means every group; any other name is looked up on its own.
			if (!string.Equals("*", groupName))
			{
				groupNames = new string[] { groupName };
			}
			else
			{
				groupNames = RegManager.ListGroups();
			}
			foreach (string gname in groupNames)
			{
				foreach (IRegister iReg in RegManager.GetGroup(gname))
				{
					// Each entry pairs the name with a four-digit hex offset, so a register "Ctrl"
					// at offset 16 adds "Ctrl,0x0010".
					if (iReg != null)
						builder.Append(string.Format("{0},0x{1:x4},", iReg.NameBase, iReg.Offset));
				}
			}
			if (builder.Length > 0)
				builder.Length--;
			return builder.ToString();
		}

		public string GetRegisterValues(string groupName)
		{
			StringBuilder builder = new StringBuilder();
			IEnumerable<string> groupNames;
			if (!string.Equals("*", groupName))
			{
				groupNames = new string[] { groupName };
			}
			else
			{
				groupNames = RegManager.ListGroups();
			}
			foreach (string gname in groupNames)
			{
				foreach (IRegister iReg in RegManager.GetGroup(gname))
				{
					// Buffer registers are skipped. DumpHW is set only around the read of Value32
					// and is cleared right after it.
					if ((iReg != null) && (iReg.RegType != RegType.Buffer))
					{
						iReg.DumpHW = true;
						// Each entry reads "group.name,0x0000002a(42)" for a value of 42, so the
						// list alternates name and value. DumpLatchValues splits it on commas and
						// pairs the parts back up.
						builder.Append(string.Format("{0}.{1},0x{2:x8}({3}),", gname, iReg.NameBase, iReg.Value32, iReg.Value32));
						iReg.DumpHW = false;
					}
				}
			}
			if (builder.Length > 0)
				builder.Length--;
			return builder.ToString();
		}

		public string GetRegisterDefinition(string groupName, string name)
		{
			int value = -1;
			// A name that starts with "0x" is a hex address, so "0x1C" looks up address 28; a name
			// without the prefix is looked up in groupName. Malformed hex makes int.Parse throw.
			if (name.StartsWith("0x", StringComparison.CurrentCultureIgnoreCase))
			{
				value = int.Parse(name.Substring(2), System.Globalization.NumberStyles.HexNumber);
			}
			IRegister reg = (value == -1) ? RegManager.FindRegister(groupName, name) : RegManager.FindRegister(value);
			if (reg != null)
			{
				StringBuilder builder = new StringBuilder();
				// Returns the total bits and the type, then a name/start/size triple per field. A
				// 32-bit register with fields A (bit 0, 4 wide) and B (bit 4, 8 wide) gives
				// "32,<type>,A,0,4,B,4,8". A register without fields is described as a single
				// field "Value" spanning all its bits, and an unknown register as a 32-bit RW
				// "Value".
				int bits = 8 * reg.SizeInBytes;
				for (int i = reg.FirstBF; i <= reg.LastBF; i++)
				{
					IBitField bf = reg.GetField(((uint)i));
					if (bf != null)
					{
						builder.Append(bf.ShortName).Append(',');
						builder.Append(bf.StartBit).Append(',');
						builder.Append(bf.Size).Append(',');
					}
				}
				if (builder.Length == 0)
				{
					return string.Format("{0},{1},Value,0,{0}", bits, Format(reg.RegType));
				}
				else
				{
					builder.Insert(0, string.Format("{0},{1},", bits, Format(reg.RegType)));
					if (builder.Length > 0)
						builder.Length--;
					return builder.ToString();
				}
			}
			return "32,RW,Value,0,32";
		}

		/// <summary>
		/// Turns a multi-flag name such as "WO, VolatileRw" into "WO|VolatileRw", so it stays a
		/// single comma-separated item.
		/// </summary>
		private static string Format(RegType type)
		{
			return Regex.Replace(string.Format("{0}", type), ", *", "|");
		}

		// Sonoma - specific base class IModuleService interface implementations
		public virtual void RegisterRefresh()
		{
		}

		/// <summary>
		/// An address with no register object is read through RegDriver, not ActiveDriver.
		/// </summary>
		public long ReadRegister(int address)
		{
			IRegister reg = RegManager.FindRegister(address);
			if (reg == null)
				return (RegDriver.RegRead(address));
			// Before the value is returned, UpdateRegVal is called for every register that is not
			// write-only, Feldspar or VolatileRw.
			if ((reg.RegType & (RegType.WO | RegType.Feldspar | RegType.VolatileRw)) == 0)
				reg.UpdateRegVal();
			// Only 4-byte and 8-byte registers are handled. A 32-bit value widens with its sign,
			// so 0xFFFFFFFF reads as -1.
			if (reg.SizeInBytes == 4)
				return reg.Value32;
			if (reg.SizeInBytes == 8)
				return reg.Value64;
			throw new InternalApplicationException(string.Format("Cannot read register '{0}', unhandled type/size: {1}, {2}", reg.Name, reg.GetType(), reg.SizeInBytes));
		}

		public long ReadRegisterByName(string groupName, string name)
		{
			// A "0x"-prefixed name is handed to ReadRegister as an address. An unknown plain name
			// throws.
			if (name.StartsWith("0x", StringComparison.CurrentCultureIgnoreCase))
			{
				return ReadRegister(int.Parse(name.Substring(2), System.Globalization.NumberStyles.HexNumber));
			}
			IRegister reg = RegManager.FindRegister(groupName, name);
			if (reg == null)
				throw new InvalidParameterException(string.Format("Unrecognized register name: {0}", name));
			// Unlike ReadRegister, this path also skips UpdateRegVal for Buffer registers.
			if ((reg.RegType & (RegType.WO | RegType.Feldspar | RegType.VolatileRw | RegType.Buffer)) == 0)
				reg.UpdateRegVal();
			if (reg.SizeInBytes == 4)
				return reg.Value32;
			if (reg.SizeInBytes == 8)
				return reg.Value64;
			throw new InternalApplicationException(string.Format("Cannot read register '{0}', unhandled type/size: {1}, {2}", reg.Name, reg.GetType(), reg.SizeInBytes));
		}

		protected void WriteRegister(IRegister reg, long value, bool force)
		{
			// NoValue registers are written straight out with Write32 or Write64. Other registers
			// first take the new value and then Apply it through ActiveDriver.
			if ((reg.RegType & RegType.NoValue) != 0)
			{
				// A 4-byte register keeps only the low 32 bits of value, so 0x100000005 writes 5.
				if (reg.SizeInBytes == 4)
					reg.Write32(ActiveDriver, (int)value);
				else if (reg.SizeInBytes == 8)
					reg.Write64(ActiveDriver, value);
				else
					throw new InternalApplicationException(string.Format("Cannot write to register '{0}', unhandled type/size: {1}, {2}", reg.Name, reg.GetType(), reg.SizeInBytes));
			}
			else
			{
				if (reg.SizeInBytes == 4)
					reg.Value32 = (int)value;
				else if (reg.SizeInBytes == 8)
					reg.Value64 = value;
				else
					throw new InternalApplicationException(string.Format("Cannot write to register '{0}', unhandled type/size: {1}, {2}", reg.Name, reg.GetType(), reg.SizeInBytes));
				reg.Apply(ActiveDriver, force);
			}
		}

		public void WriteRegister(int address, long value, bool force)
		{
			IRegister reg = RegManager.FindRegister(address);
			if (reg == null)
			{
				// An address with no register object is written raw through ActiveDriver,
				// truncated to 32 bits.
				ActiveDriver.RegWrite(address, (int)value);
			}
			else
				WriteRegister(reg, value, force);
		}

		public void WriteRegisterByName(string groupName, string name, long value, bool force)
		{
			// Same address rule as ReadRegisterByName. An unknown name throws here, whereas
			// WriteField ignores one.
			if (name.StartsWith("0x", StringComparison.CurrentCultureIgnoreCase))
			{
				WriteRegister(int.Parse(name.Substring(2), System.Globalization.NumberStyles.HexNumber), value, force);
			}
			else
			{
				IRegister reg = RegManager.FindRegister(groupName, name);

				if (reg == null)
					throw new InvalidParameterException(string.Format("Unrecognized register name: {0}", name));

				WriteRegister(reg, value, force);
			}
		}

		public void LockRegisterByName(string groupName, string name, long value)
		{
			IRegister reg;
			if (name.StartsWith("0x", StringComparison.CurrentCultureIgnoreCase))
			{
				int index = int.Parse(name.Substring(2), System.Globalization.NumberStyles.HexNumber);
				reg = RegManager.FindRegister(index);
			}
			else
			{
				reg = RegManager.FindRegister(groupName, name);
			}
			if (reg == null)
				throw new InvalidParameterException(string.Format("Unrecognized register name: {0}", name));
			// value is passed to LockBits32 or LockBits64 according to the register size. Sizes
			// other than 4 and 8 throw.
			if (reg.SizeInBytes == 4)
				reg.LockBits32((int)value);
			else if (reg.SizeInBytes == 8)
				reg.LockBits64(value);
			else
				throw new InternalApplicationException(string.Format("Cannot write to register '{0}', unhandled type/size: {1}, {2}", reg.Name, reg.GetType(), reg.SizeInBytes));
		}

		public void LockRegisterByName(string groupName, string name)
		{
			IRegister reg;
			if (name.StartsWith("0x", StringComparison.CurrentCultureIgnoreCase))
			{
				int index = int.Parse(name.Substring(2), System.Globalization.NumberStyles.HexNumber);
				reg = RegManager.FindRegister(index);
			}
			else
			{
				reg = RegManager.FindRegister(groupName, name);
			}
			if (reg == null)
				throw new InvalidParameterException(string.Format("Unrecognized register name: {0}", name));
			// The overload without a value locks the register through LockBits.
			reg.LockBits();
		}

		public void UnlockRegisterByName(string groupName, string name)
		{
			IRegister reg;
			if (name.StartsWith("0x", StringComparison.CurrentCultureIgnoreCase))
			{
				int index = int.Parse(name.Substring(2), System.Globalization.NumberStyles.HexNumber);
				reg = RegManager.FindRegister(index);
			}
			else
			{
				reg = RegManager.FindRegister(groupName, name);
			}
			if (reg == null)
				throw new InvalidParameterException(string.Format("Unrecognized register name: {0}", name));
			reg.UnlockBits();
		}

		public bool RegisterLockedByName(string groupName, string name)
		{
			// A register counts as locked when any bit of its 64-bit lock mask is set.
			return ReadRegisterLockMaskByName(groupName, name) != 0;
		}

		public long ReadRegisterLockMaskByName(string groupName, string name)
		{
			IRegister reg;
			if (name.StartsWith("0x", StringComparison.CurrentCultureIgnoreCase))
			{
				int index = int.Parse(name.Substring(2), System.Globalization.NumberStyles.HexNumber);
				reg = RegManager.FindRegister(index);
			}
			else
			{
				reg = RegManager.FindRegister(groupName, name);
			}
			if (reg == null)
				throw new InvalidParameterException(string.Format("Unrecognized register name: {0}", name));
			// The mask is returned as 64 bits whatever the register size.
			return reg.GetLockMask64();
		}

		public long ReadField(string groupName, string registerName, string fieldName)
		{
			int value = -1;
			if (registerName.StartsWith("0x", StringComparison.CurrentCultureIgnoreCase))
			{
				value = int.Parse(registerName.Substring(2), System.Globalization.NumberStyles.HexNumber);
			}
			IRegister reg = (value == -1) ? RegManager.FindRegister(groupName, registerName) : RegManager.FindRegister(value);
			if (reg != null)
			{
				// Returns 0 when the register or the field is missing, which cannot be told apart
				// from a field that reads 0. Registers not marked VolatileRw get UpdateRegVal
				// before the field value is taken.
				for (int i = 0; i < reg.NumBitFields; i++)
				{
					IBitField bf = reg.GetField(((uint)i));
					if (bf != null && bf.ShortName.Equals(fieldName, StringComparison.CurrentCultureIgnoreCase))
					{
						if ((reg.RegType & RegType.VolatileRw) == 0)
							reg.UpdateRegVal();
						return bf.Value;
					}
				}
			}
			return 0;
		}

		public void WriteField(string groupName, string registerName, string fieldName, long value)
		{
			int address = -1;
			if (registerName.StartsWith("0x", StringComparison.CurrentCultureIgnoreCase))
			{
				address = int.Parse(registerName.Substring(2), System.Globalization.NumberStyles.HexNumber);
			}
			IRegister reg = (address == -1) ? RegManager.FindRegister(groupName, registerName) : RegManager.FindRegister(address);
			if (reg != null)
			{
				for (int i = 0; i < reg.NumBitFields; i++)
				{
					IBitField bf = reg.GetField((uint)i);
					if (bf != null && bf.ShortName.Equals(fieldName, StringComparison.CurrentCultureIgnoreCase))
					{
						// NoValue registers write the field straight out. Other registers set the
						// cached field and apply it without force. Value is cut to an int. A
						// missing register or field makes the call do nothing.
						if ((reg.RegType & RegType.NoValue) != 0)
						{
							bf.Write(ActiveDriver, (int)value);
						}
						else
						{
							bf.Value = (int)value;
							bf.Apply(ActiveDriver, false);
						}
						return;
					}
				}
			}
		}

		public void LockField(string groupName, string registerName, string fieldName)
		{
			int address = -1;
			if (registerName.StartsWith("0x", StringComparison.CurrentCultureIgnoreCase))
			{
				address = int.Parse(registerName.Substring(2), System.Globalization.NumberStyles.HexNumber);
			}
			IRegister reg = (address == -1) ? RegManager.FindRegister(groupName, registerName) : RegManager.FindRegister(address);
			if (reg != null)
			{
				// Unlike ReadField and WriteField, this loop does not stop at the first match;
				// every field with a matching name is locked.
				for (int i = 0; i < reg.NumBitFields; i++)
				{
					IBitField bf = reg.GetField((uint)i);
					if (bf != null && bf.ShortName.Equals(fieldName, StringComparison.CurrentCultureIgnoreCase))
					{
						bf.LockBits();
					}
				}
			}
		}

		public void UnlockField(string groupName, string registerName, string fieldName)
		{
			int address = -1;
			if (registerName.StartsWith("0x", StringComparison.CurrentCultureIgnoreCase))
			{
				address = int.Parse(registerName.Substring(2), System.Globalization.NumberStyles.HexNumber);
			}
			IRegister reg = (address == -1) ? RegManager.FindRegister(groupName, registerName) : RegManager.FindRegister(address);
			if (reg != null)
			{
				// Every field with a matching name is unlocked.
				for (int i = 0; i < reg.NumBitFields; i++)
				{
					IBitField bf = reg.GetField((uint)i);
					if (bf != null && bf.ShortName.Equals(fieldName, StringComparison.CurrentCultureIgnoreCase))
					{
						bf.UnlockBits();
					}
				}
			}
		}

		public bool FieldLocked(string groupName, string registerName, string fieldName)
		{
			int address = -1;
			if (registerName.StartsWith("0x", StringComparison.CurrentCultureIgnoreCase))
			{
				address = int.Parse(registerName.Substring(2), System.Globalization.NumberStyles.HexNumber);
			}
			IRegister reg = (address == -1) ? RegManager.FindRegister(groupName, registerName) : RegManager.FindRegister(address);
			if (reg != null)
			{
				// A field counts as locked when any of its mask bits are set in the register's
				// lock mask. An unknown register or field reports false.
				long mask = reg.GetLockMask64();
				for (int i = 0; i < reg.NumBitFields; i++)
				{
					IBitField bf = reg.GetField((uint)i);
					if (bf != null && bf.ShortName.Equals(fieldName, StringComparison.CurrentCultureIgnoreCase))
					{
						return (bf.Mask & mask) != 0;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Reads the optional "&lt;ModelNumber&gt;InitializeHardware.txt" register script from the
		/// default directory and applies it.
		/// </summary>
		protected virtual void ExtendedInitializeHardware()
		{
			try
			{
				// The script is "<ModelNumber>InitializeHardware.txt" in the "DefaultDir" option,
				// or in this assembly's directory when that option is absent. A missing file is
				// not an error.
				string directory = GetValue("DefaultDir", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
				string scriptPath = Path.Combine(directory, ModelNumber + "InitializeHardware.txt");
				if (File.Exists(scriptPath))
					ExecuteRegisterScript(new FileStream(scriptPath, FileMode.Open, FileAccess.Read, FileShare.Read));
			}
			catch (Exception ex)
			{
				// Any failure is logged instead of thrown, so initialization carries on without
				// the script.
				ErrorLog.AddError(new InternalApplicationException(string.Format("Error in ExtendedInitializeHardware: {0}", ex.Message)));
			}
		}

		/// <summary>
		/// Executes a register script. Each line is either "register, value" or
		/// "register, field, value" with a hex value; empty lines and lines starting with '#' are skipped.
		/// </summary>
		protected void ExecuteRegisterScript(Stream input)
		{
			// Lines split on commas and spaces. "Ctrl, 1F" and "Ctrl 0x1F" both write 0x1F to
			// register Ctrl, and "Ctrl,Enable,1" writes 1 to its field Enable. A name may be a
			// "0x"-prefixed address. Tokens past the third are ignored, and lines with fewer than
			// two tokens are skipped.
			char[] separators = { ',', ' ' };
			try
			{
				StreamReader reader = new StreamReader(input);
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					line = line.Trim();
					if (string.IsNullOrEmpty(line) || line.StartsWith("#"))
						continue;
					try
					{
						string[] tokens = line.Split(separators, StringSplitOptions.RemoveEmptyEntries);
						if (tokens.Length < 2)
							continue;
						string valueText = (tokens.Length == 2) ? tokens[1] : tokens[2];
						// The value is always read as hex after every "0x" is removed, so "10"
						// means 16.
						long value = long.Parse(Regex.Replace(valueText.Trim(), "0x", "", RegexOptions.IgnoreCase), System.Globalization.NumberStyles.HexNumber);
						if (tokens.Length == 2)
							WriteRegisterByName("*", tokens[0].Trim(), value, false);
						else
							WriteField("*", tokens[0].Trim(), tokens[1].Trim(), value);
					}
					catch (Exception ex)
					{
						// A bad line is logged as a warning together with its text, and the rest
						// of the script still runs.
						mLogger.LogAppend(new LoggingEvent(Agilent.ModularInstruments.Core.Utility.Log.LogLevel.Warning, string.Format("{0} in line '{1}'", ex.Message, line)));
					}
				}
				reader.Close();
			}
			catch (Exception ex)
			{
				ErrorLog.AddError(new InternalApplicationException(string.Format("Error executing register script: {0}", ex.Message)));
			}
			finally
			{
				// The input stream is closed in every case, including when reading fails.
				input.Close();
			}
		}
		// End of registers
		#endregion Registers

		#region Register Recording

		public virtual bool RegisterRecordingEnabled
		{
			get
			{
				// Reading reports this module's own recording driver, but setting goes to the
				// master control and throws on a module that is not master.
				return (RecordingDriver != null) && RecordingDriver.Record;
			}
			set
			{
				MasterRecordingControl.Record = value;
			}
		}

		public virtual void RegisterRecordingStall(double delay)
		{
			// Stall and wait-for-event both need the recording driver created by
			// CreateRecordingDriver and throw without it.
			if (RecordingDriver == null)
				throw new InternalApplicationException("RecordingDriver not instantiated.");
			RecordingDriver.Wait(delay);
		}

		public virtual void RegisterRecordingWaitForEvent(ModuleEvent whichEvent, int timeout)
		{
			if (RecordingDriver == null)
				throw new InternalApplicationException("RecordingDriver not instantiated.");
			// The event becomes a bit mask through ModuleEventToBF and CoreEvents, so CoreEvents
			// must already be set.
			ICoreWaitObject waitEvent = new CoreWaitObject(CoreEvents.GetEventMask(ModuleEventToBF(whichEvent)));
			RecordingDriver.WaitForEvent(waitEvent, timeout);
		}

		public virtual void RegisterRecordingWaitForRead(int offset, int anyMask, int matchMask, int matchValue)
		{
			RecordingDriver.WaitForRead(offset, anyMask, matchMask, matchValue);
		}

		public virtual void RegisterRecordingSynchronize()
		{
			// Only a master module holds RecordingControl.
			if (RecordingControl == null)
				throw new NotImplementedException("Non-master modules do not implement register recording control.");
			RecordingControl.Synchronize();
		}

		public virtual string RegisterRecordingBuffer
		{
			get
			{
				// Prints a copy of the master's recording buffer into memory and returns the
				// printed bytes decoded as UTF-8.
				MemoryStream text = new MemoryStream();
				MasterRecordingControl.Copy().Print(new StreamWriter(text));
				return Encoding.UTF8.GetString(text.ToArray());
			}
		}

		public virtual void RegisterRecordingClear()
		{
			MasterRecordingControl.Clear();
		}

		public virtual void RegisterRecordingSave(string path)
		{
			// File.Create replaces any existing file at path.
			using (Stream stream = File.Create(path))
				MasterRecordingControl.Save(stream);
		}

		public virtual void RegisterRecordingLoad(string path)
		{
			using (Stream stream = File.OpenRead(path))
				MasterRecordingControl.Load(stream);
		}

		public virtual void RegisterRecordingStart(int iterations, int timeout)
		{
			MasterRecordingControl.Start(iterations, timeout);
		}

		public virtual void RegisterRecordingStop()
		{
			// Stopping aborts the master's run.
			MasterRecordingControl.Abort();
		}

		public virtual RecordingStatus RegisterRecordingWaitUntilDone(int timeout, out int currentIteration)
		{
			return MasterRecordingControl.WaitUntilFinished(timeout, out currentIteration, out int status);
		}

		/// <summary>
		/// The module's recording control: only a master module has one.
		/// </summary>
		private IRecordingControl MasterRecordingControl
		{
			get
			{
				// Every master-only recording call passes through here, so on a slave or plain
				// module they all throw NotImplementedException.
				if (RecordingControl == null)
					throw new NotImplementedException("Non-master modules do not implement register recording control.");
				return RecordingControl;
			}
		}
		#endregion // Register recording

		#region Events - methods available to the API remote instance
		public virtual bool GetEventMaskEnabled(ModuleEvent which)
		{
			// Event 0 stands for All, which only ClearEvent accepts.
			if (which == 0)
				throw new InvalidParameterException("Cannot use 'All' here.");
			lock (mServiceEvents)
			{
				return mServiceEvents.ContainsKey(which);
			}
		}

		public virtual void SetEventMaskEnabled(ModuleEvent which, bool enabled)
		{
			if (which == 0)
				throw new InvalidParameterException("Cannot use 'All' here.");
			lock (mServiceEvents)
			{
				// Enabling an event twice, or disabling one that is absent, does nothing. Enabling
				// creates a wait object backed by an unsignaled ManualResetEvent, adds it to
				// CoreEvents and stores it, so that ClearEvent, WaitForEvent and a later disable
				// can find it.
				if (mServiceEvents.ContainsKey(which))
				{
					if (!enabled)
					{
						CoreEvents.RemoveSignal(mServiceEvents[which]);
						mServiceEvents.Remove(which);
					}
				}
				else
				{
					if (enabled)
					{
						ICoreWaitObject addEvent = new CoreWaitObject(CoreEvents.GetEventMask(ModuleEventToBF(which)), false, new ManualResetEvent(false));
						CoreEvents.AddSignal(addEvent);
						mServiceEvents[which] = addEvent;
					}
				}
			}
		}

		public virtual void ClearEvent(ModuleEvent which)
		{
			lock (mServiceEvents)
			{
				// 0 resets every enabled service event. Any other value resets only that event if
				// it is enabled, and unknown events are ignored.
				if (which == 0)
				{
					foreach (ICoreWaitObject waitEvent in mServiceEvents.Values)
						waitEvent.Reset();
				}
				else
				{
					if (mServiceEvents.ContainsKey(which))
						mServiceEvents[which].Reset();
				}
			}
		}

		public virtual bool WaitForEvent(ModuleEvent which, int timeoutMillis)
		{
			if (which == 0)
				throw new InvalidParameterException("Cannot use 'All' here.");
			// The lock is held for the whole wait, so other event calls on this module block until
			// this one returns or times out.
			lock (mServiceEvents)
			{
				// The following code supports client waits if a Signal/Enabling event is not done earlier.
				ICoreWaitObject waitEvent;
				if (mServiceEvents.ContainsKey(which))
				{
					waitEvent = mServiceEvents[which];
				}
				else
				{
					// Without an earlier SetEventMaskEnabled, a wait object is registered on the
					// spot for this call instead of reusing a stored one.
					int mask = CoreEvents.GetEventMask(ModuleEventToBF(which));
					waitEvent = CoreEvents.RegisterWaitForEvent(mask, true);
				}
				return CoreEvents.WaitForEvent(waitEvent, timeoutMillis, null);
			}
		}
		#endregion

		#region Methods (from MxIO) available to the Remote Instance through the API
		public string GetABusNodeNames()
		{
			// Each ABus query returns an empty result instead of throwing when the module has no
			// ABus.
			if (ABus != null)
				return ABus.GetNodeNames();
			return string.Empty;
		}

		public string GetABusNodeNamesByCategory(ABusNodeCategory Category)
		{
			if (ABus != null)
				return ABus.GetNodeNames(Category);
			return string.Empty;
		}

		public string GetABusNodeUnits(string NodeName)
		{
			if (ABus != null)
				return ABus.GetNodeUnits(NodeName);
			return string.Empty;
		}

		public double[] MeasureABus(string NodeName, int SamplePeriod, int Averages, int Ignore, int Points)
		{
			if (ABus != null)
				return ABus.Measure(NodeName, SamplePeriod, Averages, Ignore, Points);
			return new double[0];
		}

		public double[] MeasureABus(string NodeName, int SamplePeriod, int Averages, int Ignore, int Points, double SimulatedValue)
		{
			// When simulated, no hardware is read and the result is Points copies of
			// SimulatedValue: Points 3 with 1.5 gives {1.5, 1.5, 1.5}. A negative Points throws
			// from the array allocation.
			if (IsSimulated)
			{
				double[] result = new double[Points];
				for (int i = 0; i < result.Length; ++i)
				{
					result[i] = SimulatedValue;
				}
				return result;
			}
			if (ABus != null)
				return ABus.Measure(NodeName, SamplePeriod, Averages, Ignore, Points);
			return new double[0];
		}

		public virtual Agilent.ModularInstruments.Core.Utility.Log.LogLevel LoggingLevel
		{
			// The level lives in the shared logger, not in this module.
			get { return mLogger.LoggingLevel; }
			set { mLogger.LoggingLevel = value; }
		}

		public virtual int DriverLoggingLevel
		{
			// Casts directly between the enum and int, so the int values are the enum's underlying
			// numbers.
			get { return (int)LoggingLevel; }
			set { LoggingLevel = (Agilent.ModularInstruments.Core.Utility.Log.LogLevel)value; }
		}

		public virtual bool DriverLogEnabled
		{
			get { return (mLogger.LoggingLevel != Agilent.ModularInstruments.Core.Utility.Log.LogLevel.Off); }
			set
			{
				// Only a change between on and off moves the level, so enabling twice keeps the
				// current level and disabling twice keeps the saved one.
				if (value)
				{
					if (!DriverLogEnabled)
						mLogger.LoggingLevel = mLogLevelMomento;
				}
				else if (DriverLogEnabled)
				{
					mLogLevelMomento = mLogger.LoggingLevel;
					mLogger.LoggingLevel = Agilent.ModularInstruments.Core.Utility.Log.LogLevel.Off;
				}
			}
		}

		public virtual int DriverLogMaxItems
		{
			// The logger's capacity is read and written directly.
			get { return mLogger.Capacity; }
			set { mLogger.Capacity = value; }
		}

		public virtual void DriverLogPrint(string baseFileName)
		{
			// The logger writes its contents under the given base file name.
			mLogger.Flush(baseFileName);
		}

		public virtual void DriverLogInsert(string value)
		{
			// Inserted text is logged at Info while logging is on and dropped while it is off.
			if (mLogger.LoggingLevel != Agilent.ModularInstruments.Core.Utility.Log.LogLevel.Off)
				mLogger.LogAppend(new Agilent.ModularInstruments.Core.Utility.Log.LoggingEvent(LogLevel.Info, value));
		}

		// Flash board info - Asset fields
		public virtual int GetBoardCount()
		{
			// The carrier always counts as one board, and a created plug-in board adds a second.
			if (mBoardPlugIn != null)
				return 2;
			else
				return 1;
		}

		public virtual long GetFlashID(int boardIndex)
		{
			// GetBoard throws for indexes other than carrier and plug-in, so this null check
			// covers only a board that was never created.
			ICommonBoard board = GetBoard(boardIndex);
			// unchecked lets a FlashID above long.MaxValue wrap to a negative long instead of
			// throwing.
			if (board != null)
				return unchecked((long)board.BoardInfo.FlashID);
			return 0L;
		}

		public virtual string GetFpgaDate(int boardIndex)
		{
			ICommonBoard board = GetBoard(boardIndex);
			if (board != null)
				return board.BoardInfo.FpgaBuildDate;
			return string.Empty;
		}

		public virtual string GetFpgaVersion(int boardIndex)
		{
			ICommonBoard board = GetBoard(boardIndex);
			if (board != null)
				return board.BoardInfo.FpgaVersion;
			return string.Empty;
		}

		public virtual string GetMinimumFpgaVersion(int boardIndex)
		{
			ICommonBoard board = GetBoard(boardIndex);
			if (board != null)
				return board.BoardInfo.MinimumFpgaVersion;
			return string.Empty;
		}

		public virtual string GetFpgaDescription(int boardIndex)
		{
			ICommonBoard board = GetBoard(boardIndex);
			if (board != null)
				return board.BoardInfo.FpgaDescription;
			return string.Empty;
		}

		public virtual string GetBoardVersion(int boardIndex)
		{
			ICommonBoard board = GetBoard(boardIndex);
			// Returns the pending value, so unsaved edits show up here before BoardWrite stores
			// them.
			if (board != null)
				return board.BoardInfo.PendingBoardVersion;
			return string.Empty;
		}

		public virtual void SetBoardVersion(int boardIndex, string version)
		{
			ICommonBoard board = GetBoard(boardIndex);
			// Only the pending value changes; nothing is stored until BoardWrite succeeds.
			if (board != null)
				board.BoardInfo.PendingBoardVersion = version;
		}

		public virtual string GetBoardSerialNumber(int boardIndex)
		{
			ICommonBoard board = GetBoard(boardIndex);
			if (board != null)
				return board.BoardInfo.PendingSerialNumber;
			return string.Empty;
		}

		public virtual void SetBoardSerialNumber(int boardIndex, string serialNumber)
		{
			ICommonBoard board = GetBoard(boardIndex);
			if (board != null)
				board.BoardInfo.PendingSerialNumber = serialNumber;
		}

		public virtual string GetBoardNotes(int boardIndex)
		{
			ICommonBoard board = GetBoard(boardIndex);
			if (board != null)
				return board.BoardInfo.PendingNotes;
			return string.Empty;
		}

		public virtual string GetSeed(int boardIndex)
		{
			// Hands out the seed from which BoardWrite's authorization must be derived.
			return ComputeSeed(boardIndex);
		}

		public virtual void SetBoardNotes(int boardIndex, string notes)
		{
			ICommonBoard board = GetBoard(boardIndex);
			if (board != null)
				board.BoardInfo.PendingNotes = notes;
		}

		public virtual ushort GetBoardHardwareRevision(int boardIndex)
		{
			ICommonBoard board = GetBoard(boardIndex);
			if (board == null)
				return 0;
			// These fields exist only on WbuBoardInfo. For other board info types, reads return 0,
			// an empty string or '0', and writes are ignored.
			WbuBoardInfo info = board.BoardInfo as WbuBoardInfo;
			if (info == null)
				return 0;
			return info.PendingHardwareRevision;
		}

		public virtual void SetBoardHardwareRevision(int boardIndex, ushort hwRev)
		{
			ICommonBoard board = GetBoard(boardIndex);
			if (board == null)
				return;
			WbuBoardInfo info = board.BoardInfo as WbuBoardInfo;
			if (info == null)
				return;
			info.PendingHardwareRevision = hwRev;
		}

		public virtual string GetBoardPartNumber(int boardIndex)
		{
			ICommonBoard board = GetBoard(boardIndex);
			if (board == null)
				return string.Empty;
			WbuBoardInfo info = board.BoardInfo as WbuBoardInfo;
			if (info == null)
				return string.Empty;
			return info.PendingPartNumber;
		}

		public virtual void SetBoardPartNumber(int boardIndex, string partNumber)
		{
			ICommonBoard board = GetBoard(boardIndex);
			if (board == null)
				return;
			WbuBoardInfo info = board.BoardInfo as WbuBoardInfo;
			if (info == null)
				return;
			info.PendingPartNumber = partNumber;
		}

		public virtual string GetBoardMaterialRevision(int boardIndex)
		{
			ICommonBoard board = GetBoard(boardIndex);
			if (board == null)
				return string.Empty;
			WbuBoardInfo info = board.BoardInfo as WbuBoardInfo;
			if (info == null)
				return string.Empty;
			return info.PendingMaterialRevision;
		}

		public virtual void SetBoardMaterialRevision(int boardIndex, string matRev)
		{
			ICommonBoard board = GetBoard(boardIndex);
			if (board == null)
				return;
			WbuBoardInfo info = board.BoardInfo as WbuBoardInfo;
			if (info == null)
				return;
			info.PendingMaterialRevision = matRev;
		}

		public virtual char GetBoardOfRevision(int boardIndex)
		{
			ICommonBoard board = GetBoard(boardIndex);
			if (board == null)
				return '0';
			WbuBoardInfo info = board.BoardInfo as WbuBoardInfo;
			if (info == null)
				return '0';
			return info.PendingOfRevision;
		}

		public virtual void SetBoardOfRevision(int boardIndex, char ofRev)
		{
			ICommonBoard board = GetBoard(boardIndex);
			if (board == null)
				return;
			WbuBoardInfo info = board.BoardInfo as WbuBoardInfo;
			if (info == null)
				return;
			info.PendingOfRevision = ofRev;
		}

		public virtual string GetBoardName(int boardIndex)
		{
			ICommonBoard board = GetBoard(boardIndex);
			if (board == null)
				return string.Empty;
			WbuBoardInfo info = board.BoardInfo as WbuBoardInfo;
			if (info == null)
				return string.Empty;
			return info.PendingName;
		}

		public virtual void SetBoardName(int boardIndex, string name)
		{
			ICommonBoard board = GetBoard(boardIndex);
			if (board == null)
				return;
			WbuBoardInfo info = board.BoardInfo as WbuBoardInfo;
			if (info == null)
				return;
			info.PendingName = name;
		}

		public virtual ushort GetBoardOptionFlags(int boardIndex)
		{
			ICommonBoard board = GetBoard(boardIndex);
			if (board == null)
				return 0;
			WbuBoardInfo info = board.BoardInfo as WbuBoardInfo;
			if (info == null)
				return 0;
			return info.PendingOptionFlags;
		}

		public virtual void SetBoardOptionFlags(int boardIndex, ushort optionFlags)
		{
			ICommonBoard board = GetBoard(boardIndex);
			if (board == null)
				return;
			WbuBoardInfo info = board.BoardInfo as WbuBoardInfo;
			if (info == null)
				return;
			info.PendingOptionFlags = optionFlags;
		}

		public virtual void BoardWrite(int boardIndex, string authorization)
		{
			ICommonBoard board = GetBoard(boardIndex);
			if (board != null)
			{
				string notes = board.BoardInfo.PendingNotes;
				string serial = board.BoardInfo.PendingSerialNumber;
				string version = board.BoardInfo.PendingBoardVersion;
				// The authorization must match, ignoring case, the hash derived from this board's
				// current seed. The seed hashes the pending serial and version, so editing either
				// changes the expected authorization.
				string expected = ComputeAuthorization2(ComputeSeed(boardIndex));
				if (!string.Equals(expected, authorization, StringComparison.OrdinalIgnoreCase))
					throw new InvalidParameterException("Invalid board write authorization");
				// Each size must be strictly larger than the text length, so a NotesSize of 64
				// allows at most 63 characters. These checks run after authorization and before
				// anything is written.
				if (board.BoardInfo.NotesSize <= notes.Length)
					throw new InvalidParameterException(string.Format("Notes exceeds maximum size of {0}", board.BoardInfo.NotesSize));
				if (board.BoardInfo.BoardVersionSize <= version.Length)
					throw new InvalidParameterException(string.Format("Version exceeds maximum size of {0}", board.BoardInfo.BoardVersionSize));
				if (board.BoardInfo.SerialNumberSize <= serial.Length)
					throw new InvalidParameterException(string.Format("Serial Number exceeds maximum size of {0}", board.BoardInfo.SerialNumberSize));
				WbuBoardInfo info = board.BoardInfo as WbuBoardInfo;
				// WbuBoardInfo stores its own pending values. For other types, notes, serial and
				// version are copied from pending to current.
				if (info != null)
					info.BoardWrite();
				else
				{
					board.BoardInfo.Notes = notes;
					board.BoardInfo.SerialNumber = serial;
					board.BoardInfo.BoardVersion = version;
				}
			}
		}

		/// <summary>
		/// Generates seed for a given board index as a MD-5 hash of concatenated serial number and version
		/// </summary>
		/// <param name="boardIndex"></param>
		/// <returns></returns>
		private string ComputeSeed(int boardIndex)
		{
			ICommonBoard board = GetBoard(boardIndex);
			// The seed is the MD5 hash of the UTF-8 pending serial number followed by the pending
			// version, written as 32 lowercase hex characters.
			string concat = board.BoardInfo.PendingSerialNumber + board.BoardInfo.PendingBoardVersion;
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(concat);
			MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
			bytes = md5.ComputeHash(bytes);
			StringBuilder sb = new StringBuilder();
			foreach (byte b in bytes)
			{
				sb.Append(b.ToString("x2"));
			}
			return sb.ToString();
		}

		/// <summary>
		/// There is some difficulty in working in the configuration area, so things are
		/// done a little different (and simpler?) too
		/// </summary>
		/// <param name="seed"></param>
		/// <returns></returns>
		private static string ComputeAuthorization2(string seed)
		{
			// Appends the decimal text of this fixed number to the seed, hashes the ASCII bytes
			// with MD5 and returns 32 lowercase hex characters. BoardWrite and OptionReset both
			// rely on it.
			long number1 = -1525321707L;
			string number = number1.ToString();
			byte[] bytes = System.Text.Encoding.ASCII.GetBytes(seed + number);
			MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
			bytes = md5.ComputeHash(bytes);
			StringBuilder sb = new StringBuilder();
			foreach (byte b in bytes)
			{
				sb.Append(b.ToString("x2"));
			}
			return sb.ToString();
		}
		#endregion

		#region FileSystem

		public Agilent.ModularInstruments.Core.FileSystem.IFileSystem FileSystem { get; protected set; }

		public virtual void FileSystemApply()
		{
			if (FileSystem == null)
				throw new NotImplementedException("FileSystem not implemented");
			// Every file system call throws NotImplementedException when no FileSystem has been
			// assigned.
			FileSystem.StoreToBackingStore();
		}

		/// <summary>
		/// Property catalog may be implemented as a binary transfer.  SCPI to return size and date strings should be a string,  
		/// eg. "Cal_Factors.csv,123,\"11/11/11 11:59:59\",Freq.csv,321,\"11/11/11 12:01:00\"" 
		/// Somewhere the actual data transfer must take place "MMEM:DATA? <file>" followed by " #4 <4 bytes length> <length>" i.e. IEEE4882 transfer
		/// that is what Device Explorer gets. (works with SCPI)
		/// </summary>
		public virtual string FileSystemCatalog
		{
			get
			{
				if (FileSystem == null)
					throw new NotImplementedException("FileSystem not implemented");
				System.Text.StringBuilder builder = new System.Text.StringBuilder();
				foreach (IDirectoryItem item in FileSystem.Catalog)
				{
					// Each file adds its name, size and last-modified time, so the result is a
					// flat comma-separated run of triples.
					builder.Append(string.Format("{0},{1},{2},", item.Name, item.Size, item.LastModified));
				}
				if (builder.Length > 0)
					builder.Length--;
				return builder.ToString();
			}
		}

		public virtual void FileSystemDelete(string Filename)
		{
			if (FileSystem == null)
				throw new NotImplementedException("FileSystem not implemented");
			// Remove is given the name as it stands.
			FileSystem.Remove(Filename);
		}

		public virtual void FileSystemLoad(string Source, string Destination)
		{
			if (FileSystem == null)
				throw new NotImplementedException("FileSystem not implemented");
			// The whole host file is read in one call and stored under Destination in the module
			// file system.
			FileStream fs = new FileStream(Source, FileMode.Open, FileAccess.Read);
			BinaryReader reader = new BinaryReader(fs);
			byte[] content = reader.ReadBytes((int)fs.Length);
			reader.Close();
			FileSystem.Write(Destination, content);
		}

		public virtual byte[] FileSystemRead(string Filename)
		{
			if (FileSystem == null)
				throw new NotImplementedException("FileSystem not implemented");
			// Returns the stored bytes of the module file.
			return FileSystem.Read(Filename);
		}

		public virtual void FileSystemSave(string Source, string Destination)
		{
			if (FileSystem == null)
				throw new NotImplementedException("FileSystem not implemented");
			// Copies a module file out to a host file, replacing any existing file at Destination.
			var bytes = FileSystem.Read(Source);
			BinaryWriter writer = new BinaryWriter(new FileStream(Destination, FileMode.Create));
			writer.Write(bytes);
			writer.Flush();
			writer.Close();
		}

		public virtual void FileSystemWrite(string Filename, ref byte[] Content)
		{
			if (FileSystem == null)
				throw new NotImplementedException("FileSystem not implemented");
			FileSystem.Write(Filename, Content);
		}

		#endregion FileSystem

		#region Triggers        

		/// <summary>
		/// Triggers specific to the module (non-enum selected backplane triggers). Derive and implement 
		/// If this  you should have a constructor
		/// that declares a ICoreTrigger for each trigger in the resource list
		/// </summary>
		protected ICoreTrigger[] TriggerResources { get; set; }

		/// <summary>
		/// Array of every possible trigger (all backplane triggers + specific module triggers if any = TriggerCount)
		/// </summary>
		public ICoreTrigger[] Triggers { get; protected set; }

		/// <summary>
		/// Array of every possible trigger (all backplane triggers + specific module triggers if any = TriggerCount)
		/// </summary>
		public int TriggerCount { get { return Triggers.Length; } }

		public ICoreTrigger GetTrigger(int index)
		{
			// Valid indexes run from 0 to Length-1.
			if ((index < 0) || (index >= Triggers.Length))
				throw new InvalidParameterException(string.Format("Trigger index {0} out of range ({1}..{2})", index, 0, Triggers.Length));

			return Triggers[index];
		}

		public ICoreTrigger GetPxiTrigger(PxiTrigger trigger)
		{
			foreach (ICoreTrigger interrogate in Triggers)
			{
				// Only triggers whose type is "cardtocardtrigger" in any case are searched. The
				// first one whose PxiTriggerSelect matches is returned, and no match throws.
				if (("cardtocardtrigger".Equals(interrogate.TriggerType.ToLower()))
					&& (trigger == interrogate.PxiTriggerSelect))
					return interrogate;
			}
			throw new InvalidParameterException(string.Format("Trigger indexed by {0} is not defined.", Description.GetAttribute(trigger)));
		}
		#endregion

		#region Sonoma Licensing new methods - HostId, InstalledLicenses, ...
		/// <summary>
		/// Get the system HostId, eg. for PremierMatrix, serial number.
		/// </summary>
		public string HostId
		{
			// Asks the license proxy directly.
			get { return LicenseProxy.HostId(); }
		}

		public string InstalledLicenses
		{
			get
			{
				// The license values are joined with ';' in the sorted list's key order; the keys
				// themselves are not output.
				SortedList<string, string> list = LicenseProxy.InstalledSoftwareLicenses();
				StringBuilder builder = new StringBuilder();
				foreach (var license in list)
				{
					builder.Append(license.Value);
					builder.Append(";");
				}
				if (builder.Length > 0)
					builder.Length--;
				return builder.ToString();
			}
		}

		/// <summary>
		/// Licensed modules must override this method.  [FutureWork] this may be refactored into another method argument.
		/// Default implementation simply fails and throws an exception.
		/// </summary>
		public string ModuleAssignments
		{
			get
			{
				if (LicenseProxy == null)
					throw new NotImplementedException();
				// Assignments are looked up under LicenseModelNumber and joined with ';' like the
				// lists above.
				SortedList<string, string> pairs = LicenseProxy.ReadModuleAssignments(LicenseModelNumber);
				StringBuilder builder = new StringBuilder();
				foreach (var pair in pairs)
				{
					builder.Append(pair.Value);
					builder.Append(";");
				}
				if (builder.Length > 0)
					builder.Length--;
				return builder.ToString();
			}
		}

		public void RestartLicenseConnection()
		{
			if (LicenseProxy == null)
				throw new NotImplementedException();
			// Throws without a proxy; otherwise the proxy restarts its connection.
			LicenseProxy.RestartLicenseConnection();
		}

		public string UpgradeLicenses
		{
			get
			{
				if (LicenseProxy == null)
					throw new NotImplementedException();
				// Upgrade licenses are looked up for this model and serial number, with null as
				// the middle argument.
				var pairs = LicenseProxy.InstalledHardwareUpgradeLicenses(LicenseModelNumber, null, SerialNumber);
				StringBuilder builder = new StringBuilder();
				foreach (var pair in pairs)
				{
					builder.Append(pair.Value);
					builder.Append(";");
				}
				if (builder.Length > 0)
					builder.Length--;
				return builder.ToString();
			}
		}

		public string CoreReplacementLicenses
		{
			get
			{
				if (LicenseProxy == null)
					throw new NotImplementedException();
				// Replacement licenses are looked up for this model and serial number.
				var pairs = LicenseProxy.InstalledHardwareReplacementLicenses(LicenseModelNumber, SerialNumber);
				StringBuilder builder = new StringBuilder();
				foreach (var pair in pairs)
				{
					builder.Append(pair.Value);
					builder.Append(";");
				}
				if (builder.Length > 0)
					builder.Length--;
				return builder.ToString();
			}
		}

		public bool ValidateUpgradeLicense(string option, string serialNumber)
		{
			if (LicenseProxy == null)
				throw new NotImplementedException();
			// The license name is the model number plus "_" plus the option, so model "AB" with
			// option "X1" gives "AB_X1", checked at version "1.0".
			string licenseName = LicenseModelNumber + "_" + option;
			return LicenseProxy.Validate(licenseName, "1.0", serialNumber);
		}

		public bool ValidateCoreReplacementLicense(string option, string serialNumber, string replacementId)
		{
			if (LicenseProxy == null)
				throw new NotImplementedException();
			// Core replacement licenses use the fixed suffix "_SNWRTSN" after the model number and
			// also pass the replacement ID.
			var snwrtsn = "_SNWRTSN";
			string licenseName = LicenseModelNumber + snwrtsn;
			return LicenseProxy.Validate(licenseName, "1.0", serialNumber, replacementId);
		}

		public bool RemoveUpgradeLicense(string option, string serialNumber)
		{
			if (LicenseProxy == null)
				throw new NotImplementedException();
			// Uses the same name rule as ValidateUpgradeLicense.
			string licenseName = LicenseModelNumber + "_" + option;
			return LicenseProxy.Remove(licenseName, "1.0", serialNumber);

		}

		public bool RemoveCoreReplacementLicense(string option, string serialNumber, string replacementId)
		{
			if (LicenseProxy == null)
				throw new NotImplementedException();
			// Uses the same name rule as ValidateCoreReplacementLicense.
			var snwrtsn = "_SNWRTSN";
			string licenseName = LicenseModelNumber + snwrtsn;
			return LicenseProxy.Remove(licenseName, "1.0", serialNumber, replacementId);
		}

		public bool OptionReset()
		{
			try
			{
				// Clears the settings and marks the hardware options for reset, then writes with
				// an authorization derived from the settings' own seed. Any failure, including a
				// null SecureSettings, returns false instead of throwing.
				SecureSettings.Clear();
				SecureSettings.PendingHardwareOptionsReset();
				string authorization = ComputeAuthorization2(SecureSettings.Seed);
				SecureSettings.Write(SecureWriteType.OptionReset, authorization);
				return true;
			}
			catch { }// Don't let the test framework stumble                
			return false;
		}
		#endregion
		#region IDispose Members
		public static int InstanceCount
		{
			get
			{
				// While instances remain, polls every 50 ms for at most 200 polls (about 10
				// seconds), then returns the count, which may still be above zero.
				for (int count = 0; (count < 10000) && (mDiagnosticInstanceCount > 0); count += 50)
				{
					Thread.Sleep(50);
				}
				return mDiagnosticInstanceCount;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			// Cleanup has already run, so finalization is suppressed.
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// Cleanup runs once. Later calls, and calls with disposing false, only set the flag.
			if ((disposing) && (!mWasDisposed))
			{
				if (mHardwareSimulation != null)
					mHardwareSimulation.Dispose();

				// Event handling is removed while the sessions are still open, because
				// uninstalling goes through the BAR0 session; each non-null session is then
				// disposed.
				DisableEventHandling();

				foreach (ISession session in mPxiSessions)
				{
					if (session != null)
						session.Dispose();
				}
				lock (mDiagnosticLock)
				{
					// Lowered under the same lock the constructor uses to raise it.
					mDiagnosticInstanceCount--;
				}
			}
			mWasDisposed = true;
		}
		#endregion

		#region SoftwareLatchAccess
		protected void AddSoftwareLatchAccess(SoftwareLatchPropertyBacking latchProperty)
		{
			// Adding the same backing twice keeps a single entry.
			if (!m_softwareLatchBacking.Contains(latchProperty))
				m_softwareLatchBacking.Add(latchProperty);
		}
		public string GetSoftwareLatchNames()
		{
			// The names are joined with commas in the order they were added.
			return string.Join(",", m_softwareLatchBacking.Select(k => k.PropertyName));
		}
		public long ReadSoftwareLatchValue(string name)
		{
			// Names match exactly, with case. An unknown name reads as 0, and a known one has its
			// property value converted to long with Convert.ChangeType.
			SoftwareLatchPropertyBacking slpV = m_softwareLatchBacking.FirstOrDefault(pV => pV.PropertyName == name);
			if (slpV != null)
				return (long)Convert.ChangeType(slpV.Property.GetValue(this, null), typeof(long));
			return 0;
		}
		public void WriteSoftwareLatchValue(string name, long value, bool force)
		{
			SoftwareLatchPropertyBacking slpV = m_softwareLatchBacking.FirstOrDefault(pV => pV.PropertyName == name);
			if (slpV != null)
			{
				// A locked latch ignores writes. Otherwise the value is converted to the type of
				// the latch's default value and set through reflection, then the whole module is
				// applied with force while the latch is marked locked. It is unlocked afterwards,
				// but stays locked if Apply throws.
				if (slpV.Locked == false)
				{
					slpV.Property.SetValue(this, Convert.ChangeType(value, slpV.DefaultValue.GetType()), null);
					slpV.Locked = true;
					this.Apply(force);
					slpV.Locked = false;
				}
			}
		}
		public bool GetSoftwareLatchLockStatus(string name)
		{
			SoftwareLatchPropertyBacking slpV = m_softwareLatchBacking.FirstOrDefault(pV => pV.PropertyName == name);
			// An unknown name reports unlocked.
			if (slpV != null)
				return slpV.Locked;
			return false;
		}
		public void SetSoftwareLatchLockStatus(string name, bool lockStatus)
		{
			SoftwareLatchPropertyBacking slpV = m_softwareLatchBacking.FirstOrDefault(pV => pV.PropertyName == name);
			// An unknown name is ignored.
			if (slpV != null)
				slpV.Locked = lockStatus;
		}

		public void DumpLatchValues(string fileName)
		{
			string tempPath;
			// A bare file name is placed in the user's Personal folder; a name with any directory
			// part is used as given.
			if (Path.GetFileName(fileName) == fileName)
			{
				tempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), fileName);
			}
			else
			{
				tempPath = fileName;
			}

			// The "u" format gives "yyyy-MM-dd HH:mm:ssZ". Colons become underscores and the Z is
			// dropped, so "latches" becomes "latches<yyyy-MM-dd HH_mm_ss>.txt".
			string time = DateTime.Now.ToString("u");
			time = time.Replace(':', '_');
			time = time.Replace("Z", "");

			using (TextWriter tw = new StreamWriter(tempPath + time + ".txt"))
			{
				// Latches are written first as "name=0x0000002a(42)", followed by every non-buffer
				// register from GetRegisterValues("*") as "group.name=0x0000002a(42)".
				var latchIdListSplit = GetSoftwareLatchNames().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
				for (int i = 0; i < latchIdListSplit.Length; i++)
				{
					long val = ReadSoftwareLatchValue(latchIdListSplit[i]);
					tw.WriteLine(string.Format("{0}=0x{1:x8}({2})", latchIdListSplit[i], val, val));
				}
				var regListSplit = GetRegisterValues("*").Split(',');
				// The register list alternates name and value, so entries are taken two at a time.
				// An empty list splits into one empty element and writes nothing.
				for (int i = 0; i + 1 < regListSplit.Length; i += 2)
				{
					tw.WriteLine(string.Format("{0}={1}", regListSplit[i], regListSplit[i + 1]));
				}
			}
		}
		#endregion SoftwareLatchAccess    
	}
}
