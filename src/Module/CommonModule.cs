/*
 * Common module behavior built on the core module base: the constructors set up timer limits, an
 * empty trigger list and a self-test manager, and Initialize parses options and then runs the
 * hardware initialization steps. FPGA updates pass through shared fields: ProgramFpga clears the
 * progress, error and completion event, then starts an asynchronous flash write. Its progress and
 * finished delegates fill those fields, and WaitForProgramComplete reads them. Register writes go
 * through helpers that route to the recording driver while recording. Dirty bits on five register
 * arrays decide which groups ApplyRegValuesToHw writes and which ClearDirtyRegSettings resets.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Agilent.ModularInstruments.Common.IO;
using Agilent.ModularInstruments.Core.Board;
using Agilent.ModularInstruments.Core.Flash;
using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.SelfTest;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Trigger;

namespace Agilent.ModularInstruments.Core.Module
{
	#region CommonModule
	public abstract partial class CommonModule : AbstractCoreModule
	{
		/// <summary>
		/// Progress of the current FPGA update, written by FpgaProgressDelegate and by the
		/// ProgramFpga failure path, and reported by WaitForProgramComplete; in simulation
		/// WaitForProgramComplete advances it itself.
		/// </summary>
		private int mFpgaUpdateProgress;
		/// <summary>
		/// Exception handed to FpgaFinishedDelegate, null on success; WaitForProgramComplete
		/// rethrows it once the update has completed.
		/// </summary>
		private Exception mFpgaUpdateError;

		/// <summary>
		/// Allowed delay range for every timer start, 0 to 429 seconds as set in the constructor.
		/// </summary>
		private readonly PropertyLimits<double> mTimerLimits;
		/// <summary>
		/// User-event field of the command register, assigned in PostRegCreationInit, so
		/// GenerateUserEvent and SoftwareTriggerIfPropertySet need that method to have run first.
		/// </summary>
		private IBitField mBitFieldTrigAssert;

		/// <summary>
		/// Cached copy of the abstract LedStatusBitField, taken in PostRegCreationInit.
		/// </summary>
		private IBitField mLedStatusBitField;

		protected abstract IBitField LedStatusBitField { get; }

		protected CommonModule(string moduleName, int moduleType, ISession visaSession, IRegDriver regDriver, Dictionary<string, string> options)
			: this(new CoreApiSession(), moduleName, moduleType, visaSession, regDriver, options)
		{
		}

		/// <summary>
		/// Last operation description from the progress delegate, returned as the status while an
		/// update is still in progress.
		/// </summary>
		private string mFpgaUpdateStatus = string.Empty;
		/// <summary>
		/// Created signaled, so a wait with no update started returns at once; ProgramFpga resets
		/// it, and it is set again by the finished delegate or by the failure path.
		/// </summary>
		private readonly System.Threading.ManualResetEvent mFpgaUpdateComplete = new System.Threading.ManualResetEvent(true);

		protected CommonModule(IApiSession apiSession, string moduleName, int moduleType, ISession visaSession, IRegDriver regDriver, Dictionary<string, string> options)
			: base(apiSession, moduleName, moduleType, visaSession, regDriver, options)
		{
			// The 429 s ceiling keeps StartTimer's tick count inside 32 unsigned bits: 429 s
			// becomes 4,290,000,000 ticks, below 4,294,967,295.
			mTimerLimits = new PropertyLimits<double>(0.0, 429.0, Units.Seconds);
			// Starts empty, so loops over Triggers do nothing until CreateTriggers fills it.
			Triggers = new ICoreTrigger[] { };
			SelfTestManager = new SelfTestManager();
		}

		/// <summary>
		/// Prepare the driver for use as specified by the module options.
		/// </summary>
		public override void Initialize()
		{
			FinishConstruction();		// Make sure all options have been parsed

            CommonReg.Command.Field(CommandBF.CmdAbort).Write(1);
			InitializeHardware();
			ExtendedInitializeHardware();
		}

		#region Attributes
		/// <summary>
		/// Keys are matched case-insensitively through ToUpper; WRITELOOP and READLOOP are handled
		/// here and every other key goes to the base class.
		/// </summary>
		public override void SetValue(string key, string value)
		{
			switch (key.ToUpper())
			{
				case "WRITELOOP":
					{
						try
						{
							char[] delims = new char[] { ',', ';' };
							// Empty tokens are dropped, so "R,,0,10,1" parses like "R,0,10,1"; too
							// few tokens or a non-numeric one throws, and the catch passes it to
							// ErrorLog.ThrowException.
							string[] tokens = value.Split(delims, StringSplitOptions.RemoveEmptyEntries);
							var reg = RegManager.FindRegister("*", tokens[0]);
							int start = int.Parse(tokens[1]);
							int end = int.Parse(tokens[2]);
							int inc = int.Parse(tokens[3]);

							// The end value is exclusive: "R,0,10,2" writes 0, 2, 4, 6 and 8 to
							// register R.
							for (int i = start; i < end; i += inc)
							{
								reg.Value32 = i;
								// Applying inside the loop sends each value in turn rather than
								// only the last.
								reg.Apply(false);
							}
						}
						catch (Exception e)
						{
							ErrorLog.ThrowException(e);
						}
						break;
					}

				case "READLOOP":
					{
						try
						{
							char[] delims = new char[] { ',', ';' };
							string[] tokens = value.Split(delims, StringSplitOptions.RemoveEmptyEntries);
							var reg = RegManager.FindRegister("*", tokens[0]);
							// "R,5" refreshes register R from the hardware five times.
							int count = int.Parse(tokens[1]);

							for (int i = 0; i < count; i++)
							{
								reg.UpdateRegVal();
							}
						}
						catch (Exception e)
						{
							ErrorLog.ThrowException(e);
						}
						break;
					}

				default:
					base.SetValue(key, value);
					break;
			}
		}
		#endregion Attributes

		#region Implement IRegDriver

		public override void RegisterRefresh()
		{
			CommonReg.Command.Field(CommandBF.SlugRegRead).Write(1);
		}

		#endregion Implement IRegDriver


		#region Implement ICoreModule
		#region Events
		/// <summary>
		/// Only the four trigger, four timer and user events have bit fields; any other event
		/// throws InvalidParameterException.
		/// </summary>
		protected override EventBF ModuleEventToBF(ModuleEvent value)
		{
			switch (value)
			{
				case ModuleEvent.Trig1:
					return EventBF.Trig1;
				case ModuleEvent.Trig2:
					return EventBF.Trig2;
				case ModuleEvent.Trig3:
					return EventBF.Trig3;
				case ModuleEvent.Trig4:
					return EventBF.Trig4;
				case ModuleEvent.Timer:
					return EventBF.Timer;
				case ModuleEvent.Timer2:
					return EventBF.Timer2;
				case ModuleEvent.Timer3:
					return EventBF.Timer3;
				case ModuleEvent.Timer4:
					return EventBF.Timer4;
				case ModuleEvent.UserEvent:
					return EventBF.UserEvent;
				default:
					throw new InvalidParameterException(string.Format("Unsupported event {0}", value));
			}
		}

		public override void GenerateEvent(ModuleEvent which, double delay)
		{
			switch (which)
			{
				case ModuleEvent.UserEvent:
					// A user event fires at once, so any nonzero delay is rejected before anything
					// is written.
					if (!delay.Equals(0.0))
						throw new InvalidParameterException("User events may only be generated with delay == 0");
					GenerateUserEvent();
					break;
				case ModuleEvent.Timer:
					// Each timer delay is range-checked here, and StartTimer checks the same
					// limits again.
					mTimerLimits.CheckValidity(delay, "Timer1 delay", ErrorLog);
					StartTimer(CommonReg.GetRegCommon(eCommonReg.Timer), delay);
					break;
				case ModuleEvent.Timer2:
					mTimerLimits.CheckValidity(delay, "Timer2 delay", ErrorLog);
					StartTimer(CommonReg.GetRegCommon(eCommonReg.Timer2), delay);
					break;
				case ModuleEvent.Timer3:
					mTimerLimits.CheckValidity(delay, "Timer3 delay", ErrorLog);
					StartTimer(CommonReg.GetRegCommon(eCommonReg.Timer3), delay);
					break;
				case ModuleEvent.Timer4:
					mTimerLimits.CheckValidity(delay, "Timer4 delay", ErrorLog);
					StartTimer(CommonReg.GetRegCommon(eCommonReg.Timer4), delay);
					break;
				default:
					throw new InvalidParameterException(string.Format("Unsupported event {0}", which));
			}
		}
		#endregion Events

		#region Board
		/// <summary>
		/// Builds the FPGA file-name prefix from the enum name for the device ID, removing
		/// everything from the first underscore and replacing "3x" with "30A"; a name "AB3x_Rev"
		/// would give "AB30A". Device IDs outside the enum throw COMException.
		/// </summary>
		protected virtual string FpgaPrefix
		{
			get
			{
				if (Enum.IsDefined(typeof(ModuleNameDeviceID), ModuleDeviceID))
				{
					string name = ((ModuleNameDeviceID)Enum.ToObject(typeof(ModuleNameDeviceID), ModuleDeviceID)).ToString();
					// Remove trailing '_blah' from name
					name = System.Text.RegularExpressions.Regex.Replace(name, "_.*$", "");
					// Change 3x to 30A
					name = System.Text.RegularExpressions.Regex.Replace(name, "3x", "30A");
					return name;
				}
				throw new COMException(String.Format("Unhandled ModuleDeviceID ({0})", ModuleDeviceID));
			}
		}

		/// <summary>
		/// These codes form the board-type part of FPGA file names, for example
		/// Prefix_C01_1.2.3.4.bit for the carrier.
		/// </summary>
		public virtual string GetBoardTypeVersion(int boardIndex)
		{
			switch (boardIndex)
			{
				case (int)CommonBoardIndex.Carrier:
					return "C01";
				case (int)CommonBoardIndex.PlugIn:
					return "P01";
				default:
					throw new COMException(String.Format("Board index ({0}) out of range", boardIndex));
			}
		}

		/// <summary>
		/// Uses the folder that holds the assembly, or its "FPGA Bit Files" subfolder when that
		/// exists.
		/// </summary>
		protected virtual string GetFpgaFileLocation()
		{
			string path = System.IO.Directory.GetParent(System.Reflection.Assembly.GetAssembly(GetType()).Location).FullName;
			if (System.IO.Directory.Exists(System.IO.Path.Combine(path, "FPGA Bit Files")))
			{
				path = System.IO.Path.Combine(path, "FPGA Bit Files");
			}
			return path;
		}

		protected virtual string GetFpgaFileExtension(int boardIndex)
		{
			return "bit";
		}

		public override string GetFpgaDescription(int boardIndex)
		{
			return string.Format("{0}, {1}", GetBoardTypeVersion(boardIndex), base.GetFpgaDescription(boardIndex));
		}

		/// <summary>
		/// Lists the versions of FPGA files for the board as a comma-separated string, or an empty
		/// string when none match; any failure is wrapped in a COMException carrying the inner
		/// exception.
		/// </summary>
		public override string GetAvailableFpgaVersions(int boardIndex)
		{
			try
			{
				string boardTypeVersion = GetBoardTypeVersion(boardIndex);
				string extension = GetFpgaFileExtension(boardIndex);
				string fpgaNameSpecifier = string.Format(FpgaPrefix + "_" + boardTypeVersion + "*.{0}", extension);
				string fpgaPath = GetFpgaFileLocation();
				// Captures the text between Prefix_Type_ and the extension, which is the version
				// part of the file name.
				string regex = string.Format("^.*" + FpgaPrefix + "_" + boardTypeVersion + "_(.*)\\.{0}$", extension);
				var IsCarrier = (boardIndex == (int) CommonBoardIndex.Carrier);
				string currentGen1FpgaRev = System.Convert.ToInt32(GetBoard(0).BoardInfo.FpgaVersion.Split(new[] {'.'})[0]) >= 1 ? "2." : "0.";
				System.Text.StringBuilder result = new System.Text.StringBuilder();
				foreach (String fpgaName in System.IO.Directory.GetFiles(fpgaPath, fpgaNameSpecifier))
				{
					// A path that does not fit the pattern comes back unchanged, so the four-field
					// hex check below rejects it.
					string version = System.Text.RegularExpressions.Regex.Replace(fpgaName, regex, "$1").ToUpper();
					if (System.Text.RegularExpressions.Regex.IsMatch(version,
																	 @"^[\dA-Fa-f]+\.[\dA-Fa-f]+\.[\dA-Fa-f]+\.[\dA-Fa-f]+$"))
					{
						if (IsCarrier && !version.StartsWith(currentGen1FpgaRev))
							continue;
						result.Append(version).Append(",");
					}
				}
				if (result.Length > 0)
				{
					result.Length -= 1; // remove the final comma (only if the string is not empty)
				}
				return result.ToString();
			}
			catch (Exception e)
			{
				throw new COMException(String.Format("Error retrieving FPGA versions: {0}", e.Message), e);
			}
		}

		/// <summary>
		/// A specifier of four dot-separated hex fields is looked up as
		/// Prefix_Type_specifier.extension, and the first matching file is returned; a path, or a
		/// version with no file found, is returned unchanged for the flash writer to use.
		/// </summary>
		protected virtual string FindFpgaBits(string specifier, string type, string extension)
		{
			if (System.Text.RegularExpressions.Regex.IsMatch(specifier, @"^[\da-fA-F]+\.[\da-fA-F]+\.[\da-fA-F]+\.[\da-fA-F]+$"))
			{
				string fpgaPath = GetFpgaFileLocation();
				string fpgaFileSpecifier = FpgaPrefix + "_" + type + "_" + specifier + "." + extension;
				string[] fpgaFiles = System.IO.Directory.GetFiles(fpgaPath, fpgaFileSpecifier);
				foreach (string fpgaFile in fpgaFiles)
					return fpgaFile;
			}
			return specifier; //We just directly pass it through if we didn't find the file appropriately, otherwise we'd have returned.
		}

		/// <summary>
		/// Scales bytes written to 0–99; for example, 50 of 200 bytes gives 24. A zero total throws
		/// DivideByZeroException.
		/// </summary>
		protected void FpgaProgressDelegate(string operationDescription, int numberOfBytesProgrammed, int totalBytesToProgram)
		{
			int progress = 99 * numberOfBytesProgrammed / totalBytesToProgram;
			// We have multiple operations at once. If the returned progress is less than the current progress, then assume we are in the write region.
			if (System.Text.RegularExpressions.Regex.IsMatch(operationDescription, @".*Write.*Flash.*",
													   System.Text.RegularExpressions.RegexOptions.IgnoreCase) ||
				(progress >= mFpgaUpdateProgress))
			{
				// Flash write operations, and any progress that has not dropped, are stored as
				// they are.
				mFpgaUpdateProgress = progress;
			}
			else
			{
				// When progress drops during another operation, this stores 99 + progress/99 in
				// integer math, which is 99 for any progress below 99.
				mFpgaUpdateProgress = 99 + progress / 99;
			}
			mFpgaUpdateStatus = operationDescription;
		}

		/// <summary>
		/// Runs when the flash write ends; storing the error before signaling makes it visible to
		/// the thread waiting in WaitForProgramComplete.
		/// </summary>
		protected void FpgaFinishedDelegate(int numberOfBytesProgrammed, double programmingTime, Exception ex)
		{
			mFpgaUpdateError = ex;
			mFpgaUpdateComplete.Set();
		}

		/// <summary>
		/// Resets progress, error and event before anything else, so results from an earlier update
		/// are not reported for this one.
		/// </summary>
		public override FpgaUpdateStatusEnum ProgramFpga(int boardIndex, string filePath, bool validate, FpgaUpdateOptionEnum options, bool waitForProgram)
		{
			try
			{
				mFpgaUpdateProgress = 0;
				mFpgaUpdateComplete.Reset();
				mFpgaUpdateError = null;
				if (IsSimulated)
				{
					if (waitForProgram)
					{
						mFpgaUpdateProgress = 100;
						mFpgaUpdateComplete.Set();
						// Simulation writes nothing; with waiting it finishes at once, and without
						// it the reset state lets WaitForProgramComplete advance progress by
						// itself.
						return (boardIndex == (int)CommonBoardIndex.Carrier)
								? FpgaUpdateStatusEnum.CompleteRebootNeeded
								: FpgaUpdateStatusEnum.CompleteNoRebootNeeded;
					}
					return FpgaUpdateStatusEnum.InProgress;
				}
				// A version string is resolved to a matching bit file here, and any other value
				// passes through as a path.
				string finalPath = FindFpgaBits(filePath, GetBoardTypeVersion(boardIndex), GetFpgaFileExtension(boardIndex));
				GetBoard(boardIndex).WriteBitFileToFlashWithValidate(finalPath, FpgaProgressDelegate, FpgaFinishedDelegate,
																validate, options);
				if (waitForProgram)
				{
					int progress;
					string status;
					// Blocks for up to 300000 ms, five minutes, and returns the same result a
					// caller would get from WaitForProgramComplete.
					return WaitForProgramComplete(boardIndex, 300000, out status, out progress);
				}
			}
			catch
			{
				// Marks the update as finished before rethrowing, so a later wait returns instead
				// of blocking on the reset event.
				mFpgaUpdateProgress = 100;
				mFpgaUpdateComplete.Set();
				throw;
			}
			return FpgaUpdateStatusEnum.InProgress;
		}

		/// <summary>
		/// Simulation sleeps the full timeout and then adds timeout/100, at least 1, to progress:
		/// from 0, each 2000 ms call adds 20, so the fifth call completes. Real hardware waits on
		/// the completion event.
		/// </summary>
		public override FpgaUpdateStatusEnum WaitForProgramComplete(int boardIndex, int timeoutMilliseconds, out string status, out int progress)
		{
			bool completed;
			if (IsSimulated)
			{
				if (mFpgaUpdateProgress < 100)
				{
					System.Threading.Thread.Sleep(timeoutMilliseconds);
					mFpgaUpdateProgress += Math.Max(1, timeoutMilliseconds/100);
				}
				completed = mFpgaUpdateProgress >= 100;
			}
			else
			{
				completed = mFpgaUpdateComplete.WaitOne(timeoutMilliseconds);
			}
			if (completed)
			{
				// Registers are refreshed before the error check, so the register cache is updated
				// even when the update failed.
				CommonReg.RefreshAllRegs();
				if (mFpgaUpdateError != null)
				{
					throw mFpgaUpdateError;
				}
				progress = 100;
				status = "Update complete";
				// A carrier update reports that a reboot is needed and a plug-in update reports
				// that none is.
				return (boardIndex == (int) CommonBoardIndex.Carrier)
					? FpgaUpdateStatusEnum.CompleteRebootNeeded
					: FpgaUpdateStatusEnum.CompleteNoRebootNeeded;
			}
			progress = mFpgaUpdateProgress;
			status = mFpgaUpdateStatus;
			return FpgaUpdateStatusEnum.InProgress;
		}
		#endregion Board
		#endregion Implement ICoreModule

		public void SendCommand(int value)
		{
			WriteRegWithPeerForwarding((Reg32) CommonReg.GetRegCommon(eCommonReg.Command), value);
		}

		/// <summary>
		/// While recording, the write goes to ActiveDriver, wrapped in enabling and disabling peer
		/// forwarding when the module requires it; otherwise it goes straight to the register.
		/// </summary>
		private void WriteRegWithPeerForwarding(Reg32 reg, int value)
		{
			if (IsRecording)
			{
				if (ModuleRequiresPeerFowarding)
				{
					RecordingDriver.EnablePeerForwarding();
					reg.Write(ActiveDriver, value);
					RecordingDriver.DisablePeerForwarding();
				}
				else
				{
					reg.Write(ActiveDriver, value);
				}
			}
			else
			{
				reg.Write(value);
			}
		}

		private void WriteBitFieldWithPeerForwarding(IBitField bf, int value)
		{
			if (IsRecording)
			{
				if (ModuleRequiresPeerFowarding)
				{
					RecordingDriver.EnablePeerForwarding();
					bf.Write(ActiveDriver, value);
					RecordingDriver.DisablePeerForwarding();
				}
				else
				{
					bf.Write(ActiveDriver, value);
				}
			}
			else
			{
				bf.Write(value);
			}
		}

		public void StartTimer(double secs)
		{
			Reg32 regTimer = CommonReg.GetRegCommon(eCommonReg.Timer);
			StartTimer(regTimer, secs);
		}

		public void StartTimer(Reg32 timerReg, double secs)
		{
			mTimerLimits.CheckValidity(secs, "Timer Delay", ErrorLog);
			// The delay is checked first so the conversion below stays within the 0–429 s range.
			const int timerTick = 100; // 100 ns timer ticks = 10 MHz
			// The delay is converted to 100 ns ticks and rounded into the 32-bit unsigned count. For
			// example, 1.5 s gives 15000000 ticks, and 429 s gives 4290000000.
			int val = unchecked((int)(uint)((secs * 1000000000) / (double) timerTick + 0.5));
			WriteRegWithPeerForwarding(timerReg, val);
		}

		#region New/Revised Code for each platform

		public virtual double Temperature
		{
			// Takes element 1 of an ABus measurement of the carrier temperature; every
			// AddSelfTestRecord overload reads this property, so each record triggers a
			// measurement.
			get { return MeasureABus("TempCarrier", 800, 10, 0, 2)[1]; }
		}
		#endregion

		#region these methods are used to implement the Attributes, public for now

		/// <summary>
		/// GenerateUserEvent generates an instument event routed to Trigger Outputs
		/// </summary>
		public void GenerateUserEvent()
		{
			WriteBitFieldWithPeerForwarding(mBitFieldTrigAssert, 1);
		}

		/// <summary>
		/// Set Module Front Panel LED
		/// 
		/// </summary>
		public virtual void FrontPanelLed(LedColors color)
		{
			WriteBitFieldWithPeerForwarding(mLedStatusBitField, (int)color);
		}

		/// <summary>
		/// Fires only when every bit in bits is set in SoftwareDebugTrigger: for bits A|B with only
		/// A set, nothing is written. The write skips the peer-forwarding path.
		/// </summary>
		protected void SoftwareTriggerIfPropertySet(DebugTrigger bits)
		{
			if ((SoftwareDebugTrigger & bits) == bits)
			{
				mBitFieldTrigAssert.Write(1);
			}
		}
		#endregion

		#region Host to Mezzanine Additions

		/// <summary>
		/// Runs after the registers exist, which is why the two cached bit fields are taken here
		/// rather than in the constructor.
		/// </summary>
		protected override void PostRegCreationInit(IBitField PlugInJtagEnable, IBitField FlashError, IBitField RfFlashError,
			Reg32T<SlugFlashCmdBF> RfFlashCmdReg, Reg32 RfFlashLockReg)
		{
			base.PostRegCreationInit(PlugInJtagEnable, FlashError, RfFlashError, RfFlashCmdReg, RfFlashLockReg);
			mLedStatusBitField = LedStatusBitField;
			mBitFieldTrigAssert = CommonReg.Command.Field(CommandBF.UserEvent);
		}

		#endregion Host to Mezzanine Additions

		[Flags]
		protected enum CommonPropertyChanged : uint
		{
			/// <summary>
			/// Cast to CorePropertyChanged in UpdateRegValues_CommomProperties to mark every
			/// property as pending.
			/// </summary>
			All = 0xffffffff
		}

		/// <summary>
		/// Creates the standard trigger connections for a module that have an analog trigger bus and card to card trigger bus.
		/// </summary>
		protected virtual void CreateTriggers()
		{
			// The two analog and two card-to-card triggers are created here; TriggerResources
			// holds the same four objects, so settings loops over either list reach the same
			// instances.
			Triggers = new ICoreTrigger[]
						{
							new AnalogTrigger(LogicalTrigger.Trig1, this),
							new AnalogTrigger(LogicalTrigger.Trig2, this),
							new CardToCardTrigger(LogicalTrigger.CardToCardTrigger1, this),
							new CardToCardTrigger(LogicalTrigger.CardToCardTrigger2, this)
						};
			TriggerResources = new ICoreTrigger[]
								{
									Triggers[0],
									Triggers[1],
									Triggers[2],
									Triggers[3]
								};
		}

		/// <summary>
		/// Also clears board version info for the carrier and plug-in where those boards exist, and
		/// resets ABus only when it implements ICoreSettings.
		/// </summary>
		protected void ResetCommonProperties()
		{
			SoftwareDebugTrigger = DebugTrigger.Off;
			foreach (ICoreTrigger res in Triggers)
			{
				((ICoreSettings)res).ResetProperties();
			}

			ICoreSettings abusSettings = ABus as ICoreSettings;
			if (null != abusSettings)
			{
				abusSettings.ResetProperties();
			}

			// If the board was detected, then reset the version info.
			foreach (CommonBoardIndex index in new[] { CommonBoardIndex.Carrier, CommonBoardIndex.PlugIn })
			{
				ICommonBoard board = GetBoard(index);
				if (null != board)
				{
					board.BoardInfo.Clear();
				}
			}
		}

		protected bool AnyPropertyChangePending_CommonProperties
		{
			get
			{
				// Uses |= instead of returning early, so every resource's pending flag is read.
				bool bResult = base.AnyPropertyChangePending;
				foreach (ICoreSettings res in TriggerResources)
				{
					bResult |= res.AnyPropertyChangePending;
				}
				return bResult;
			}
		}

		protected void UpdateRegValues_CommomProperties(bool ForceApply)
		{
			if (ForceApply)
			{
				// Forcing marks every property pending first; only resources with pending changes
				// are then updated, each receiving the force flag.
				SetPropertyChangePending((Agilent.ModularInstruments.Core.Settings.CorePropertyChanged)CommonPropertyChanged.All);
			}

			foreach (ICoreSettings res in TriggerResources)
			{
				if (res.AnyPropertyChangePending)
				{
					res.UpdateRegValues(ForceApply);
				}
			}
		}

		public override bool AnyRegSettingsDirty
		{
			get
			{
				// True when any one of the five register arrays is marked dirty.
				return CommonReg.RegArrayPlugInDirtyBit.IsDirty
					   || CommonReg.RegArrayPlugIn64DirtyBit.IsDirty
					   || CommonReg.RegArrayCarrierDirtyBit.IsDirty
					   || CommonReg.RegArrayCommonCarrierDirtyBit.IsDirty
					   || CommonReg.RegArrayCommonDirtyBit.IsDirty;
			}
		}

		protected bool AnyRegSettingsDirty_Common
		{
			get
			{
				return CommonReg.RegArrayCommonDirtyBit.IsDirty;
			}
		}

		protected void ApplyRegValuesToHw_CommonOnly(bool bForce)
		{
			// Only the trigger resources are applied here; the CommonReg arrays are written by the
			// ApplyRegValuesToHw overload that takes a driver.
			foreach (ICoreSettings res in TriggerResources)
			{
				if (res.AnyRegSettingsDirty)
				{
					res.ApplyRegValuesToHw(bForce);
				}
			}
		}

		public override void ClearDirtyRegSettings()
		{
			base.ClearDirtyRegSettings();
			CommonReg.RegArrayPlugInDirtyBit.IsDirty = false;
			CommonReg.RegArrayPlugIn64DirtyBit.IsDirty = false;
			CommonReg.RegArrayCarrierDirtyBit.IsDirty = false;
			CommonReg.RegArrayCommonCarrierDirtyBit.IsDirty = false;
			CommonReg.RegArrayCommonDirtyBit.IsDirty = false;
		}

		#region reset common registers

		protected void ResetCommonRegs()
		{
			CommonReg.TrigThreshld1.Value = 0x0;
			CommonReg.TrigThreshld2.Value = 0x0;
		}
    
		protected void ResetCommonCarrierRegs()
		{
			// Only carrier-type register sets have the power control register, so other register
			// sets are left unchanged.
			CommonCarrierReg commonCarrierReg = CommonReg as CommonCarrierReg;
			if (commonCarrierReg != null)
			{
				commonCarrierReg.PwrCntrl.Value = 0x0;
			}
		}
		#endregion reset common registers

		/// <summary>
		/// Each group is written when forced or dirty and then its flag is cleared. Dirty flags are
		/// read from CommonReg, while the writes go through reg and driver; the plug-in group
		/// covers both the 32-bit and 64-bit flags.
		/// </summary>
		protected void ApplyRegValuesToHw(IRegDriver driver, CommonReg reg, bool forceApply)
		{
			if (forceApply || CommonReg.RegArrayPlugInDirtyBit.IsDirty || CommonReg.RegArrayPlugIn64DirtyBit.IsDirty)
			{
				reg.ApplyPlugInRegs(driver, forceApply);
				CommonReg.RegArrayPlugInDirtyBit.IsDirty = false;
				CommonReg.RegArrayPlugIn64DirtyBit.IsDirty = false;
			}
			if (forceApply || CommonReg.RegArrayCarrierDirtyBit.IsDirty)
			{
				reg.ApplyCarrierRegs(driver, forceApply);
				CommonReg.RegArrayCarrierDirtyBit.IsDirty = false;
			}
			if (forceApply || CommonReg.RegArrayCommonCarrierDirtyBit.IsDirty)
			{
				reg.ApplyCommonCarrierRegs(driver, forceApply);
				CommonReg.RegArrayCommonCarrierDirtyBit.IsDirty = false;
			}
			if (forceApply || CommonReg.RegArrayCommonDirtyBit.IsDirty)
			{
				reg.ApplyCommonReg(driver, forceApply);
				CommonReg.RegArrayCommonDirtyBit.IsDirty = false;
			}
		}

		protected override int GeographicAddress
		{
			// Reads the command register straight from the driver and keeps the low five bits,
			// giving 0 to 31.
			get { return RegDriver.RegRead((int) eCommonReg.Command) & 0x1f; }
		}

		public override int Slot
		{
			get { return CommonReg.VersionSlot.Field(VersionSlotBF.Slot).Value; }
		}

		protected override BoardCarrier CreateBoardCarrier(IBitField flashError)
		{
			// Boards created without a stated minimum accept any FPGA version.
			return CreateBoardCarrier(flashError, NO_MINIMUM_FPGA_VERSION);
		}

		protected override BoardPlugIn CreateBoardPlugIn(IBitField plugInJtagEnable, IBitField flashError, Reg32T<SlugFlashCmdBF> flashCmdReg, Reg32 flashLockReg)
		{
			return CreateBoardPlugIn(plugInJtagEnable, flashError, flashCmdReg, flashLockReg, NO_MINIMUM_FPGA_VERSION);
		}

		/// <summary>
		/// The minimum FPGA version of a board created without one: any version meets it.
		/// </summary>
		protected const string NO_MINIMUM_FPGA_VERSION = "0.0.0.0";

		protected override BoardCarrier CreateBoardCarrier(IBitField flashError, string minimumFpgaVersion)
		{
			// The slot/version register supplies the three fields that BoardCarrier receives, and
			// the status and flash command registers supply the flash control fields.
			var command = CommonReg.GetRegCommon(eCommonReg.VersionSlot);
			NumonyxFlash flash = new NumonyxFlash(0x1000000, 0x20000, 0x7f, 0x8000, 4, this, flashError, false,
			                                      CommonReg.GetRegCommon(eCommonReg.Status).Field(3),
			                                      CommonReg.GetRegCommon(eCommonReg.FlashCmd).Field(0),
			                                      CommonReg.GetRegCommon(eCommonReg.FlashCmd).Field(1),
			                                      CommonReg.GetRegCommon(eCommonReg.FlashCmd).Field(2),
			                                      CommonReg.GetRegCommon(eCommonReg.FlashLength), CommonReg.FlashBuf,
			                                      CommonReg.FlashDmaBuf);
			return new BoardCarrier(CreateCarrierFlashFileSystem(flash), flash,
			                        0x20, command.Field(0), command.Field(1), command.Field(2), this, minimumFpgaVersion);
		}

		protected override BoardPlugIn CreateBoardPlugIn(IBitField plugInJtagEnable, IBitField flashError, Reg32T<SlugFlashCmdBF> flashCmdReg, Reg32 flashLockReg, string minimumFpgaVersion)
		{
			// With no JTAG enable field there is no plug-in board, so GetBoard returns null for it
			// and PlugInPresent reports false.
			if (plugInJtagEnable == null)
				return null;
			var version = CommonReg.SlugFpgaVersion;
			AtmelFlash flash = new AtmelFlash(this, flashError, flashCmdReg, flashLockReg);
			return new BoardPlugIn(CreatePlugInFlashFileSystem(flash), flash, 4, version.Field(SlugFpgaVerBF.Major),
			                       version.Field(SlugFpgaVerBF.Minor), version.Field(SlugFpgaVerBF.Rev),
			                       this, plugInJtagEnable, minimumFpgaVersion);
		}

		/// <summary>
		/// Reports false when no plug-in board was created; otherwise it reads the present bit from
		/// hardware on every call.
		/// </summary>
		public override bool PlugInPresent
		{
			get
			{
				IBitField field = null;
				if (GetBoard((int)CommonBoardIndex.PlugIn) != null)
					field = CommonReg.Status.Field(StatusBF.SlugPresent);
				return ((field == null) ? false : (field.Read() == 1));
			}
		}

        public virtual void RunAlignment(object cal, int setup)
        {
            // The base version always throws NotImplementedException, so modules that support
            // alignment must override it.
            throw new NotImplementedException("RunAlignment not implemented (should be overridden)");
        }
	}
	#endregion CommonModule
}
