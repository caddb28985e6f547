using System;

using Agilent.ModularInstruments.Core.Utility.Log;
using Agilent.ModularInstruments.Trigger;

namespace Agilent.ModularInstruments.Core.Module
{
	using RegisterRecordingStatus = Agilent.ModularInstruments.Core.Module.RecordingStatus;

	/// <summary>
	/// The purpose of this class is so that modules that do not have services may
	/// still support the ModuleDrivers production interface.
	/// </summary>
	public abstract class AbstractModuleService : IModuleService
	{
		#region IModuleService Members

		/// <summary>
		/// Returns a string containing the names of the registers that are defined in the specified register group.
		/// </summary>
		/// <returns></returns>
		public abstract string GetRegisterNames(string GroupName);

		/// <summary>
		/// Returns a string containing the names of the register groups that are defined in this service. Multiple groups are separated by spaces.
		/// </summary>
		/// <returns></returns>
		public abstract string GetRegisterGroups();

		/// <summary>
		/// Gets the definition of a particular register located in a particular register group.
		/// </summary>
		/// <param name="GroupName"></param>
		/// <param name="Name"></param>
		/// <returns></returns>
		public abstract string GetRegisterDefinition(string GroupName, string Name);

		/// <summary>
		/// Refreshes the register cache by writing the contents of the cache to the hardware.
		/// </summary>
		public abstract void RegisterRefresh();

		/// <summary>
		/// Returns the value of the specified register as indicated by its hardware address.
		/// </summary>
		/// <param name="Address">Address of the register to read.</param>
		/// <returns></returns>
		public abstract long ReadRegister(int Address);

		/// <summary>
		/// Returns the value of the specified register.
		/// </summary>
		/// <param name="GroupName">Name of the register group containing the register.</param>
		/// <param name="Name">Name of the register from which to read.</param>
		/// <returns></returns>
		public abstract long ReadRegisterByName(string GroupName, string Name);

		/// <summary>
		/// Writes the value of the specified register as indicated by its hardware address.
		/// </summary>
		/// <param name="Address">Address of the register to write.</param>
		/// <param name="Value">Value to write to the register.</param>
		/// <param name="Force">Forces the write.</param>
		public abstract void WriteRegister(int Address, long Value, bool Force);

		/// <summary>
		/// Writes the value of the specified register.
		/// </summary>
		/// <param name="GroupName">Name of the register group containing the register.</param>
		/// <param name="Name">Name of the register to which to write.</param>
		/// <param name="Value">Value to write to the register.</param>
		/// <param name="Force">Forces the write.</param>
		public abstract void WriteRegisterByName(string GroupName, string Name, long Value, bool Force);

		/// <summary>
		/// Sets the locking mask and value for the specified register. If a bit in the mask is set (equal to 1) then the bit is locked low.
		/// If a bit in the mask is not set (equal to 0) then the that bit is not locked. Use the value to determine the value that the register
		/// can have when the write lock is attempted.
		/// </summary>
		/// <param name="GroupName">Name of the register group containing the register.</param>
		/// <param name="Name">Name of the register to lock.</param>
		/// <param name="Value">Value of the register to set prior to locking. This argument is only used to determine which bits in the mask to lock low.</param>
		public abstract void LockRegisterByName(string GroupName, string Name, long Value);

		/// <summary>
		/// Sets the locking mask and value for the specified register. If a bit in the mask is set (equal to 1) then the bit is locked low.
		/// If a bit in the mask is not set (equal to 0) then the that bit is not locked. The current value in the register is used to determine the value that
		/// the register can have when the write lock is attempted.
		/// </summary>
		/// <param name="GroupName">Name of the register group containing the register.</param>
		/// <param name="Name">Name of the register to lock.</param>
		public abstract void LockRegisterByName(string GroupName, string Name);

		/// <summary>
		/// Clears the locking mask for the specified register.
		/// </summary>
		/// <param name="GroupName">Name of the register group containing the register.</param>
		/// <param name="Name">Name of the register to unlock.</param>
		public abstract void UnlockRegisterByName(string GroupName, string Name);

		/// <summary>
		/// Returns TRUE if the register is locked, otherwise FALSE.
		/// </summary>
		/// <param name="GroupName">Name of the register group containing the register.</param>
		/// <param name="Name">Name of the register whose lock state is to be checked</param>
		/// <returns></returns>
		public abstract bool RegisterLockedByName(string GroupName, string Name);

		/// <summary>
		/// Returns the locking mask that determines which bits of the register are locked.
		/// </summary>
		/// <param name="GroupName">Name of the register group containing the register.</param>
		/// <param name="Name">Name of the register whose lock mask will be returned.</param>
		/// <returns></returns>
		public abstract long ReadRegisterLockMaskByName(string GroupName, string Name);

		/// <summary>
		/// Return the value of the specified bit field.
		/// </summary>
		/// <param name="GroupName">Name of the register group containing the register.</param>
		/// <param name="RegisterName">Name of the register containing the field.</param>
		/// <param name="FieldName">Name of the field whose contents are to be read.</param>
		/// <returns></returns>
		public abstract long ReadField(string GroupName, string RegisterName, string FieldName);

		/// <summary>
		/// Writes the value of the bit field.
		/// </summary>
		/// <param name="GroupName">Name of the register group containing the register.</param>
		/// <param name="RegisterName">Name of the register containing the field.</param>
		/// <param name="FieldName">Name of the field whose contents are to be written.</param>
		/// <param name="Value"></param>
		public abstract void WriteField(string GroupName, string RegisterName, string FieldName, long Value);

		/// <summary>
		/// Locks the bit field. That is, the bits defined to this bit field will be set low and become read-only.
		/// </summary>
		/// <param name="GroupName">Name of the register group containing the register.</param>
		/// <param name="RegisterName">Name of the register containing the field.</param>
		/// <param name="FieldName">Name of the field that is to be locked.</param>
		public abstract void LockField(string GroupName, string RegisterName, string FieldName);

		/// <summary>
		/// Unlocks a locked bit field.
		/// </summary>
		/// <param name="GroupName">Name of the register group containing the register.</param>
		/// <param name="RegisterName">Name of the register containing the field.</param>
		/// <param name="FieldName">Name of the field that is to be unlocked.</param>
		public abstract void UnlockField(string GroupName, string RegisterName, string FieldName);

		/// <summary>
		/// Determines if the bit field is locked.
		/// </summary>
		/// <param name="GroupName">Name of the register group containing the register.</param>
		/// <param name="RegisterName">Name of the register containing the field.</param>
		/// <param name="FieldName">Name of the field whose lock state is to be checked.</param>
		/// <returns></returns>
		public abstract bool FieldLocked(string GroupName, string RegisterName, string FieldName);

		/// <summary>
		/// Returns a string containing the names of all the A-Bus nodes that this module supports for measurements.
		/// </summary>
		/// <returns></returns>
		public abstract string GetABusNodeNames();

		/// <summary>
		/// Returns a string containing the names of all the A-Bus nodes that match the specified category.
		/// </summary>
		/// <param name="Category"></param>
		/// <returns></returns>
		public abstract string GetABusNodeNamesByCategory(ABusNodeCategory Category);

		/// <summary>
		/// Returns a string containing the name of the units, if any, of the A-Bus measurement.
		/// </summary>
		/// <param name="Name">Name of the A-Bus measurement.</param>
		/// <returns></returns>
		public abstract string GetABusNodeUnits(string Name);

		/// <summary>
		/// Returns an array of double containing the requested A-bus measurement.
		/// </summary>
		/// <param name="Name">Name of the A-Bus node that is to be measured.</param>
		/// <param name="SamplePeriod">Sample system clock interval of data acquisition.</param>
		/// <param name="Averages">Number of samples to average.</param>
		/// <param name="Ignore">Indicates the number of samples to ignore before starting the specified averaging.</param>
		/// <param name="Points">Number of averaged sample points the array will have upon return from this function.</param>
		/// <returns></returns>
		public abstract double[] MeasureABus(string Name, int SamplePeriod, int Averages, int Ignore, int Points);

		/// <summary>
		/// Returns the version string of the specified board's FPGA.
		/// </summary>
		/// <param name="boardIndex">Index number corresponding to the board within the module whose FPGA version is to be queried. Zero based.</param>
		/// <returns></returns>
		public abstract String GetFpgaVersion(int boardIndex);

		/// <summary>
		/// Returns the version string of the minimum recommended FPGA to be used with this firmware/driver
		/// </summary>
		/// <param name="boardIndex">Index number corresponding to the board within the module whose FPGA version is to be queried. Zero based.</param>
		/// <returns></returns>
		public abstract String GetMinimumFpgaVersion(int boardIndex);

		/// <summary>
		/// Returns a string containing all available FPGA versions supported by the instrument host.
		/// </summary>
		/// <param name="boardIndex">Index number corresponding to the board within the module whose FPGA version query is to be queried. Zero based.</param>
		/// <returns></returns>
		public abstract String GetAvailableFpgaVersions(int boardIndex);

		/// <summary>
		/// Initiates programming of the on-board FPGA.
		/// </summary>
		/// <param name="boardIndex">Index number corresponding to the board within the module whose FPGA version is to be programmed. Zero based.</param>
		/// <param name="FilePath">Path to the file to be programmed.</param>
		/// <param name="Validate">TRUE specifies that the content of the FPGA itself should be read back and compared to what is expected, FALSE does not validate on-board FPGA</param>
		/// <param name="options">FpgaUpdateOptionEnum.Save will write the contents of the programming jedec file into flash and reload. Invalid for modules without idl.
		/// FpgaUpdateOptionEnum.Test will just validate the current fpga against the jedec file</param>
		/// <param name="WaitForProgram">True specifies that this function should wait for completion or failure of the programming operation. False specifies that if programming is still in progress, this function should return FpgaUpdateStatus.Busy.</param>
		/// <returns></returns>
		public abstract FpgaUpdateStatusEnum ProgramFpga(int boardIndex, string FilePath, bool Validate, FpgaUpdateOptionEnum options, bool WaitForProgram);

		/// <summary>
		/// Polls a running FPGA programming operation.
		/// </summary>
		/// <param name="boardIndex">Index number corresponding to the board within the module whose FPGA version is to be queried. Zero based.</param>
		/// <param name="TimeoutMilliseconds">Timeout value to wait for programming completion, in milliseconds.</param>
		/// <param name="Status">Textual status of the current state of the programming operation.</param>
		/// <param name="Progress">Percentage completion of the programming operation.</param>
		/// <returns></returns>
		public abstract FpgaUpdateStatusEnum WaitForProgramComplete(int boardIndex, int TimeoutMilliseconds, out string Status, out int Progress);

		/// <summary>
		/// Returns a string containing the names of the software latches defined in this service.
		/// </summary>
		/// <returns></returns>
		public abstract string GetSoftwareLatchNames();

		/// <summary>
		/// Returns the value of the specified software latch.
		/// </summary>
		/// <param name="name">Name of the software latch to read.</param>
		/// <returns></returns>
		public abstract long ReadSoftwareLatchValue(string name);

		/// <summary>
		/// Writes the value of the specified software latch.
		/// </summary>
		/// <param name="name">Name of the software latch to write.</param>
		/// <param name="value">Value to write to the software latch.</param>
		/// <param name="force">Forces the write.</param>
		public abstract void WriteSoftwareLatchValue(string name, long value, bool force);

		/// <summary>
		/// Returns TRUE if the specified software latch is locked, otherwise FALSE.
		/// </summary>
		/// <param name="name">Name of the software latch whose lock state is to be checked.</param>
		/// <returns></returns>
		public abstract bool GetSoftwareLatchLockStatus(string name);

		/// <summary>
		/// Locks or unlocks the specified software latch.
		/// </summary>
		/// <param name="name">Name of the software latch.</param>
		/// <param name="lockStatus">TRUE to lock the latch, FALSE to unlock it.</param>
		public abstract void SetSoftwareLatchLockStatus(string name, bool lockStatus);

		/// <summary>
		/// Gets or sets whether register recording is enabled.
		/// </summary>
		public virtual bool RegisterRecordingEnabled
		{
			// Every recording member here throws NotImplementedException, so a caller can only
			// reach recording through a subclass that overrides these members.
			get
			{
				// The getter throws as well, so a caller cannot even query whether recording is on
				// without an override.
				throw new NotImplementedException("Non-master modules do not implement register recording control.");
			}
			set
			{
				throw new NotImplementedException("Non-master modules do not implement register recording control.");
			}
		}

		/// <summary>
		/// Adds the specified delay to the recording.
		/// </summary>
		/// <param name="delay">Time to delay in seconds.</param>
		public virtual void RegisterRecordingStall(double delay)
		{
			// Adding a stall to the recording has no default, so a derived service that records
			// must override this together with the other recording members.
			throw new NotImplementedException("Non-master modules do not implement register recording control.");
		}

		/// <summary>
		/// Adds a hardware event register write to the recording. This event
		/// is used to synchronize recording events to the pulse generator output pulses. This
		/// method is typically called after the PulseGenerator.ConfigureAndArm.
		/// </summary>
		/// <param name="whichEvent">The event to wait for.</param>
		/// <param name="timeout">Timeout in milliseconds.</param>
		public virtual void RegisterRecordingWaitForEvent(ModuleEvent whichEvent, int timeout)
		{
			// No event write is added here; a call reaches the caller as NotImplementedException
			// unless a derived service overrides it.
			throw new NotImplementedException("Non-master modules do not implement register recording control.");
		}

		/// <summary>
		/// Adds a hardware event register write to the recording. This event
		/// is used to synchronize recording events to slave module register events.
		/// </summary>
		/// <param name="offset">Absolute offset of the register to read.</param>
		/// <param name="anyMask">Bit pattern indentifying the bits of [offset] register to monitor.</param>
		/// <param name="matchMask">Bit pattern of [offset] register entity that must be matched against [anyMask].</param>
		/// <param name="matchValue">Value [offset] register entity must match [matchMask] condition.</param>
		public virtual void RegisterRecordingWaitForRead(int offset, int anyMask, int matchMask, int matchValue)
		{
			// This message differs from the other recording members, so code that matches on the
			// exception text will see a different string for this call.
			throw new NotImplementedException("WaitForRead is not supported.");
		}

		/// <summary>
		/// Adds a synchronization point to the recording.
		/// </summary>
		public virtual void RegisterRecordingSynchronize()
		{
			// Synchronization points are likewise unavailable unless overridden.
			throw new NotImplementedException("Non-master modules do not implement register recording control.");
		}

		/// <summary>
		/// Gets the contents of the current register recording.
		/// </summary>
		public virtual string RegisterRecordingBuffer
		{
			get
			{
				// There is no empty-buffer default; reading the buffer throws instead of returning
				// an empty string.
				throw new NotImplementedException("Non-master modules do not implement register recording control.");
			}
		}

		/// <summary>
		/// Removes all entries in the recording sequence.
		/// </summary>
		public virtual void RegisterRecordingClear()
		{
			// Clearing throws rather than doing nothing, even when there is nothing recorded.
			throw new NotImplementedException("Non-master modules do not implement register recording control.");
		}

		/// <summary>
		/// Saves the current recording sequence to disk.
		/// </summary>
		/// <param name="path">File path to save.</param>
		public virtual void RegisterRecordingSave(string path)
		{
			// Saving throws before the path is used, so a null or invalid path never reaches any
			// file handling here.
			throw new NotImplementedException("Non-master modules do not implement register recording control.");
		}

		/// <summary>
		/// Loads a previously saves recording back to memory for playback, etc.
		/// </summary>
		/// <param name="path">File path.</param>
		public virtual void RegisterRecordingLoad(string path)
		{
			// Loading throws before the path is used, so no file is opened or read.
			throw new NotImplementedException("Non-master modules do not implement register recording control.");
		}

		/// <summary>
		/// Starts the playback of the current recorded sequence from its beginning.
		/// </summary>
		/// <param name="iterations">The number of repetitions of the sequence to execute. When specifying zero,
		/// repetitions are continuous.
		/// </param>
		/// <param name="timeout">The time to wait for the current stimulus to finish playback, in milliseconds.
		/// </param>
		public virtual void RegisterRecordingStart(int iterations, int timeout)
		{
			// Iterations and timeout are not checked here; the call throws before either value is
			// looked at.
			throw new NotImplementedException("Non-master modules do not implement register recording control.");
		}

		/// <summary>
		/// Stops the playback of the stimulus register recording in progress.
		/// </summary>
		public virtual void RegisterRecordingStop()
		{
			// Stopping throws even when no playback is running.
			throw new NotImplementedException("Non-master modules do not implement register recording control.");
		}

		/// <summary>
		/// Returns when the specified timeout in milliseconds elapses or currently recorded sequence has completed.
		/// </summary>
		/// <param name="timeout">Timeout in milliseconds.</param>
		/// <param name="currentIteration">The most recent iteration.</param>
		/// <returns>The status of our recording.</returns>
		public virtual RegisterRecordingStatus RegisterRecordingWaitUntilDone(int timeout, out int currentIteration)
		{
			// The out parameter is never assigned because the method always throws first.
			throw new NotImplementedException("Non-master modules do not implement register recording control.");
		}

		/// <summary>
		/// Gets or sets the logging level of the module driver.
		/// </summary>
		public virtual Agilent.ModularInstruments.Core.Utility.Log.LogLevel LoggingLevel
		{
			// mLogger is static, so the level read here is shared by every service instance and
			// not kept per module.
			get { return mLogger.LoggingLevel; }
			// Because the logger is static, setting the level on one module changes it for all
			// modules at once.
			set { mLogger.LoggingLevel = value; }
		}

		/// <summary>
		/// Gets or sets the logging level of the module driver in strict numeric value.
		/// </summary>
		public virtual Int32 DriverLoggingLevel
		{
			get
			{
				// The numeric value is the enum's underlying integer, so it follows the
				// declaration order of LogLevel.
				return (Int32)LoggingLevel;
			}
			set
			{
				// The cast does not check the range; an integer with no matching LogLevel member
				// is stored as it is.
				this.LoggingLevel = (Agilent.ModularInstruments.Core.Utility.Log.LogLevel)value;
			}
		}

		/// <summary>
		/// Gets or sets whether the driver log is currently enabled (true) or disabled (false).
		/// Disabling sets the log level to off, preserving the last level for re-enabling.
		/// </summary>
		public virtual bool DriverLogEnabled
		{
			get
			{
				// Only LogLevel.Off counts as disabled; every other level, including the lowest,
				// reports enabled.
				return mLogger.LoggingLevel == Agilent.ModularInstruments.Core.Utility.Log.LogLevel.Off ? false : true;
			}
			set
			{
				if (value == true)
				{
					// Enabling restores the level saved by the last disable, or Fine if no disable
					// has happened yet since the type was loaded.
					if (mLogger.LoggingLevel == LogLevel.Off)
						mLogger.LoggingLevel = mLogLevelMomento;
				}
				else
				{
					// The current level has to be saved before it is overwritten with Off;
					// swapping these two lines would save Off and a later enable would restore
					// Off.
					if (mLogger.LoggingLevel != LogLevel.Off)
						mLogLevelMomento = mLogger.LoggingLevel;
					// Disabling twice in a row keeps the earlier saved level, so a following
					// enable restores it.
					mLogger.LoggingLevel = LogLevel.Off;
				}
			}
		}

		/// <summary>
		/// Gets or sets the maximum number of logged entries held in the buffer.
		/// </summary>
		public virtual Int32 DriverLogMaxItems
		{
			get
			{
				// The capacity lives on the shared static logger, so every module reports the same
				// value.
				return mLogger.Capacity;
			}
			set
			{
				// Changing the capacity affects the shared logger used by every module, not only
				// this one.
				mLogger.Capacity = value;
			}
		}

		/// <summary>
		/// Logs the values in the current log buffer to the identified location.
		/// </summary>
		/// <param name="baseFileName">The identifier of where the log will be saved.</param>
		public virtual void DriverLogPrint(String baseFileName)
		{
			// Writing the buffer out is handed entirely to the logger's Flush; this class adds no
			// handling of its own for the file name.
			mLogger.Flush(baseFileName);
		}

		/// <summary>
		/// Adds and logs the string at the end of the log buffer.
		/// </summary>
		/// <param name="value">String that is to be logged.</param>
		public virtual void DriverLogInsert(String value)
		{
			// Entries are dropped while logging is Off so the buffer does not fill up during a
			// disabled period; at any other level the entry is appended.
			if (mLogger.LoggingLevel != LogLevel.Off)
			{
				// Inserted text is always tagged Info, whatever level is active at the time.
				LoggingEvent le = new LoggingEvent(LogLevel.Info, value);
				mLogger.LogAppend(le);
			}
		}
		#endregion

		#region Module Support Methods. If the service supports these methods, they need to be overridden.
		#region VerifyBoardInsertion

		/// <summary>
		/// Queries the module instance for the number of boards in the module that support these functions.
		/// </summary>
		/// <returns></returns>
		public virtual int GetBoardCount()
		{
			// A default of zero boards tells callers there are no boards to query, so the
			// per-board members below should not need to be called.
			return 0;
		}

		/// <summary>
		/// Returns the word that defines the identification of the flash device.
		/// </summary>
		public virtual Int64 GetFlashID(Int32 boardIndex)
		{
			// This and the following per-board members throw instead of returning defaults; a
			// subclass that reports a nonzero board count must override the members it supports.
			throw new NotImplementedException("GetFlashID not implemented");
		}

		/// <summary>
		/// Returns the date the loaded FPGA image was generated.
		/// </summary>
		public virtual String GetFpgaDate(Int32 boardIndex)
		{
			throw new NotImplementedException("GetFpgaDate not implemented");
		}

		/// <summary>
		/// Returns a description of the loaded FPGA image.
		/// </summary>
		public virtual String GetFpgaDescription(Int32 boardIndex)
		{
			throw new NotImplementedException("GetFpgaDescription not implemented");
		}

		/// <summary>
		/// Returns the version string of the specified board.
		/// </summary>
		public virtual String GetBoardVersion(Int32 boardIndex)
		{
			throw new NotImplementedException("GetBoardVersion not implemented");
		}

		/// <summary>
		/// Sets the version string of the specified board.
		/// </summary>
		public virtual void SetBoardVersion(Int32 boardIndex, String version)
		{
			throw new NotImplementedException("SetBoardVersion not implemented");
		}

		/// <summary>
		/// Returns the serial number of the specified board.
		/// </summary>
		public virtual String GetBoardSerialNumber(Int32 boardIndex)
		{
			throw new NotImplementedException("GetBoardSerialNumber not implemented");
		}

		/// <summary>
		/// Sets the serial number of the specified board.
		/// </summary>
		public virtual void SetBoardSerialNumber(Int32 boardIndex, String serialNumber)
		{
			throw new NotImplementedException("SetBoardSerialNumber not implemented");
		}

		/// <summary>
		/// Returns a string storing notes of the specified board.
		/// </summary>
		public virtual String GetBoardNotes(Int32 boardIndex)
		{
			throw new NotImplementedException("GetBoardNotes not implemented");
		}

		/// <summary>
		/// Returns the seed string of the specified board.
		/// </summary>
		public virtual String GetSeed(Int32 boardIndex)
		{
			throw new NotImplementedException("GetSeed not implemented");
		}

		/// <summary>
		/// Sets a string for notes in the Option ROM of the specified board.
		/// </summary>
		public virtual void SetBoardNotes(Int32 boardIndex, String notes)
		{
			throw new NotImplementedException("SetBoardNotes not implemented");
		}

		/// <summary>
		/// Returns the hardware revision of the board based on the board's Option ROM, specified by board index.
		/// </summary>
		public virtual UInt16 GetBoardHardwareRevision(Int32 boardIndex)
		{
			throw new NotImplementedException("GetBoardHardwareRevision not implemented");
		}

		/// <summary>
		/// Sets the hardware revision of the board to the value specified in the Option ROM, specified by board index.
		/// The product guarantees that after calling SetBoardHardwareRevision after BoardWrite, the value will be populated
		/// properly after the next Initialize cycle.
		/// </summary>
		public virtual void SetBoardHardwareRevision(Int32 boardIndex, UInt16 hwRev)
		{
			throw new NotImplementedException("SetBoardHardwareRevision not implemented");
		}

		/// <summary>
		/// Returns the part number of the board based on the board's Option ROM, specified by board index.
		/// </summary>
		public virtual String GetBoardPartNumber(Int32 boardIndex)
		{
			throw new NotImplementedException("GetBoardPartNumber not implemented");
		}

		/// <summary>
		/// Sets the part number of the board to the value specificed in the Option ROM, specified by board index.
		/// The product guarantees that after calling SetBoardPartNumber after BoardWrite, the value will be populated
		/// properly after the next Initialize cycle.
		/// </summary>
		public virtual void SetBoardPartNumber(Int32 boardIndex, String partNumber)
		{
			throw new NotImplementedException("SetBoardPartNumber not implemented");
		}

		/// <summary>
		/// Returns the material revision of the board based on the board's Option ROM, specified by board index.
		/// </summary>
		public virtual String GetBoardMaterialRevision(Int32 boardIndex)
		{
			throw new NotImplementedException("GetBoardMaterialRevision not implemented");
		}

		/// <summary>
		/// Sets the material revision of the board to the value specified in the Option ROM, specified by board index.
		/// The product guarantees that after calling SetBoardMaterialRevision after BoardWrite, the value will be populated
		/// properly after the next Initialize cycle.
		/// </summary>
		public virtual void SetBoardMaterialRevision(Int32 boardIndex, String matRev)
		{
			throw new NotImplementedException("SetBoardMaterialRevision not implemented");
		}

		/// <summary>
		/// Returns the one-font revision of the board based on the board's Option ROM, specified by board index.
		/// </summary>
		public virtual Char GetBoardOfRevision(Int32 boardIndex)
		{
			throw new NotImplementedException("GetBoardOfRevision not implemented");
		}

		/// <summary>
		/// Sets the one-font revision of the board to the value specified in the Option ROM, specified by board index.
		/// The product guarantees that after calling SetBoardOfRevision after BoardWrite, the value will be populated
		/// properly after the next Initialize cycle.
		/// </summary>
		public virtual void SetBoardOfRevision(Int32 boardIndex, Char ofRev)
		{
			throw new NotImplementedException("SetBoardOfRevision not implemented");
		}

		/// <summary>
		/// Returns the board name of the board based on the board's Option ROM, specified by board index.
		/// </summary>
		public virtual String GetBoardName(Int32 boardIndex)
		{
			throw new NotImplementedException("GetBoardName not implemented");
		}

		/// <summary>
		/// Sets the name of the board to the value specified in the Option ROM, specified by board index.
		/// The product guarantees that after calling SetBoardName after BoardWrite, the value will be populated
		/// properly after the next Initialize cycle.
		/// </summary>
		public virtual void SetBoardName(Int32 boardIndex, String name)
		{
			throw new NotImplementedException("SetBoardName not implemented");
		}

		/// <summary>
		/// Returns the board option flags of the board based on the board's Option ROM, specified by board index.
		/// </summary>
		public virtual UInt16 GetBoardOptionFlags(Int32 boardIndex)
		{
			throw new NotImplementedException("GetBoardOptionFlags not implemented");
		}

		/// <summary>
		/// Sets the option flags of the board to the value specified in the Option ROM, specified by board index.
		/// The product guarantees that after calling SetBoardOptionFlags after BoardWrite, the value will be populated
		/// properly after the next Initialize cycle.
		/// </summary>
		public virtual void SetBoardOptionFlags(Int32 boardIndex, UInt16 optionFlags)
		{
			throw new NotImplementedException("SetBoardOptionFlags not implemented");
		}

		/// <summary>
		/// Performs the operation that writes the values pertaining to the specified board into the on-board FLASH.
		/// </summary>
		public virtual void BoardWrite(Int32 boardIndex, String authorization)
		{
			// The authorization string is never checked here because the method throws before
			// using it.
			throw new NotImplementedException("BoardWrite not implemented");
		}
		#endregion
		#region Module File System Related Methods

		/// <summary>
		/// Causes any writes to the file system to be committed. This is used to ensure that multiple writes
		/// to a file are committed as a single file system operation.
		/// </summary>
		public virtual void FileSystemApply()
		{
			throw new NotImplementedException("FileSystemApply not implemented");
		}

		/// <summary>
		/// Returns a string containing the path names of all the files residing on the module's file system.
		/// </summary>
		public virtual String FileSystemCatalog
		{
			// The catalog returns an empty string instead of throwing, so listing files works on
			// every service while the other file operations do not.
			get { return String.Empty; }
		}

		/// <summary>
		/// Deletes the specified file from the file system.
		/// </summary>
		/// <param name="Filename">Name of the file to be deleted.</param>
		public virtual void FileSystemDelete(String Filename)
		{
			throw new NotImplementedException("FileSystemDelete not implemented");
		}

		/// <summary>
		/// Copies the contents of a source file into a destination file. Source files may be located in the local
		/// instrument host's file system or the module's file system. Destination files may be located in the module's file system
		/// or the local instrument host's file system.
		/// </summary>
		/// <param name="Source"></param>
		/// <param name="Destination"></param>
		public virtual void FileSystemLoad(String Source, String Destination)
		{
			throw new NotImplementedException("FileSystemLoad not implemented");
		}

		/// <summary>
		/// Reads the contents of a file in the file system and return them.
		/// </summary>
		/// <param name="Filename"></param>
		/// <returns></returns>
		public virtual Byte[] FileSystemRead(String Filename)
		{
			throw new NotImplementedException("FileSystemRead not implemented");
		}

		/// <summary>
		/// Copies the contents of a source file into a destination file. Source files may be located in the local
		/// instrument host's file system or the module's file system. Destination files may be located in the module's file system
		/// or the local instrument host's file system.
		/// </summary>
		/// <param name="Source"></param>
		/// <param name="Destination"></param>
		public virtual void FileSystemSave(String Source, String Destination)
		{
			throw new NotImplementedException("FileSystemSave not implemented");
		}

		/// <summary>
		/// Writes the specified data to the specified file.
		/// </summary>
		/// <param name="Filename">Name of the file (location) where the specified data will be written.</param>
		/// <param name="Content">Array containing the content to be written into the specified file.</param>
		public virtual void FileSystemWrite(String Filename, ref Byte[] Content)
		{
			// Content is passed by ref, but this default throws without reading or replacing the
			// caller's array.
			throw new NotImplementedException("FileSystemWrite not implemented");
		}
		#endregion
		#region Trigger Support

		/// <summary>
		/// Read-only property that returns the number of triggers supported in this module.
		/// </summary>
		public Int32 TriggerCount
		{
			// TriggerCount is not virtual and always returns zero, so a subclass cannot raise it
			// by overriding; it can only hide it with new.
			get { return 0; }
		}

		/// <summary>
		/// Returns the specified trigger object.
		/// </summary>
		/// <param name="index">Index (zero-based) of the trigger object to be returned.</param>
		/// <returns></returns>
		public ICoreTrigger GetTrigger(Int32 index)
		{
			// Index is not range-checked; every call throws, which matches a trigger count of
			// zero.
			throw new NotImplementedException();
		}
		#endregion	// Triggers

		#region License Properties and Methods

		/// <summary>
		/// Returns the fixed text "unknown" instead of throwing, so licence queries always succeed
		/// on services without licensing.
		/// </summary>
		public String HostId
		{
			get { return "unknown"; }
		}

		/// <summary>
		/// No licences are installed by default, so an empty string is returned.
		/// </summary>
		public String InstalledLicenses
		{
			get { return String.Empty; }
		}

		/// <summary>
		/// Module assignments are empty by default.
		/// </summary>
		public String	ModuleAssignments
		{
			get { return String.Empty; }
		}

		/// <summary>
		/// Does nothing, so that callers can restart unconditionally without checking for licence
		/// support.
		/// </summary>
		public void RestartLicenseConnection() { /* no op */ }

		/// <summary>
		/// String containing the serial numbers of the installed upgrade licenses.
		/// </summary>
		public String UpgradeLicenses
		{
			// Upgrade licences are empty by default.
			get { return String.Empty; }
		}

		/// <summary>
		/// String containing the serial numbers of the installed core replacement licenses.
		/// </summary>
		public String CoreReplacementLicenses
		{
			// Core replacement licences are empty by default.
			get { return String.Empty; }
		}

		/// <summary>
		/// Every upgrade licence is reported as invalid; the arguments are ignored.
		/// </summary>
		public Boolean ValidateUpgradeLicense(String Option, String SerialNumber)
		{
			return false;
		}

		/// <summary>
		/// Every core replacement licence is reported as invalid.
		/// </summary>
		public Boolean ValidateCoreReplacementLicense(String Feature, String SerialNumber, String ReplacementId)
		{
			return false;
		}

		/// <summary>
		/// Removal always reports failure because nothing was ever installed.
		/// </summary>
		public Boolean RemoveUpgradeLicense(String Feature, String SerialNumber)
		{
			return false;
		}

		/// <summary>
		/// Removal always reports failure.
		/// </summary>
		public Boolean RemoveCoreReplacementLicense(String Feature, String SerialNumber, String ReplacementId)
		{
			return false;
		}

		/// <summary>
		/// Performs the option license reset. Returns TRUE if the reset completes successfully and FALSE if it fails.
		/// </summary>
		/// <returns></returns>
		public Boolean OptionReset()
		{
			// Returning false reports the reset as failed, as the summary above describes.
			return false;
		}
		#endregion // Licensing

		#region Miscellaneous methods. These methods are in the interface to support a handful of other modules and are used for testing.
		/// <summary>
		/// Sets the specified name-value pair in the runtime environment.
		/// </summary>
		/// <param name="Key">Unique string accessor of the value you want to set.</param>
		/// <param name="Value">Value of this run-time key.</param>
		public virtual void SetValue(String Key, String Value)
		{
			// The runtime key and value store has no default; all three accessors throw until
			// overridden.
			throw new NotImplementedException();
		}

		/// <summary>
		/// Retrieves the value of a specific name-value pair / run-time key.
		/// </summary>
		/// <param name="Key">Unique value accessor of the value you want to get.</param>
		/// <returns></returns>
		public virtual String GetValue(String Key)
		{
			// Null keys are not handled; the method throws before using the key.
			throw new NotImplementedException();
		}

		/// <summary>
		/// Retrieves the value of a specific name-value pair / run-time key.
		/// </summary>
		/// <param name="Key">Unique value accessor of the value you want to get.</param>
		/// <param name="DefaultValue">Default value to return if the value associated with the key does not exist.</param>
		/// <returns></returns>
		public virtual String GetValue(String Key, String DefaultValue)
		{
			// The default value is never returned here, even for a missing key, because the method
			// throws first.
			throw new NotImplementedException();
		}
		#endregion // Miscellaneous
		#endregion // Module Support Methods

		#region Logger.
		/// <summary>
		/// Static and initialized from the root logger, so all services in the process share one
		/// logger and its level and capacity.
		/// </summary>
		protected static ILogger mLogger = LogManager.RootLogger;
		/// <summary>
		/// Fine is the level an enable falls back to when no disable has happened yet since the
		/// type was loaded.
		/// </summary>
		protected static LogLevel mLogLevelMomento = LogLevel.Fine;
		#endregion
	}
}
