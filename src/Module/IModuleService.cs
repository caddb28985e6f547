/*
 * The production service of a module: registers, analog bus, FPGA, software latches, recording,
 * driver log, boards, file system, triggers, licences and key/value settings.
 */
using System;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Trigger;

namespace Agilent.ModularInstruments.Core
{
    /// <summary>
    /// Almost everything here is addressed by string or index. Register groups, fields, analog bus
    /// nodes, latches and files are named by string, registers by name or address, and boards and
    /// triggers by Int32 index.
    /// </summary>
    public interface IModuleService
    {
        /// <summary>
        /// Name lists come back as one string rather than an array, the same way as
        /// GetABusNodeNames and GetSoftwareLatchNames.
        /// </summary>
        string GetRegisterNames(string GroupName);
        string GetRegisterGroups();
        string GetRegisterDefinition(string GroupName, string Name);
        void RegisterRefresh();
        /// <summary>
        /// Reads return long, so register values wider than 32 bits fit. Each read has a matching
        /// write, by address or by group and name, and each write takes a Force flag.
        /// </summary>
        long ReadRegister(int Address);
        long ReadRegisterByName(string GroupName, string Name);
        void WriteRegister(int Address, long Value, bool Force);
        void WriteRegisterByName(string GroupName, string Name, long Value, bool Force);
        /// <summary>
        /// One overload takes a Value and the other does not. A register's lock state can be read
        /// as a bool, through RegisterLockedByName, or as a bit mask, through
        /// ReadRegisterLockMaskByName.
        /// </summary>
        void LockRegisterByName(string GroupName, string Name, long Value);
        void LockRegisterByName(string GroupName, string Name);
        void UnlockRegisterByName(string GroupName, string Name);
        bool RegisterLockedByName(string GroupName, string Name);
        long ReadRegisterLockMaskByName(string GroupName, string Name);
        /// <summary>
        /// Field access is by group, register and field name, and has its own lock, unlock and
        /// lock-state members.
        /// </summary>
        long ReadField(string GroupName, string RegisterName, string FieldName);
        void WriteField(string GroupName, string RegisterName, string FieldName, long Value);
        void LockField(string GroupName, string RegisterName, string FieldName);
        void UnlockField(string GroupName, string RegisterName, string FieldName);
        bool FieldLocked(string GroupName, string RegisterName, string FieldName);
        string GetABusNodeNames();
        string GetABusNodeNamesByCategory(ABusNodeCategory Category);
        string GetABusNodeUnits(string Name);
        /// <summary>
        /// The node names returned by GetABusNodeNames are what this method and GetABusNodeUnits
        /// take. The samples come back as an array of doubles.
        /// </summary>
        double[] MeasureABus(string Name, int SamplePeriod, int Averages, int Ignore, int Points);
        String GetFpgaVersion(int boardIndex);
        String GetMinimumFpgaVersion(int boardIndex);
        String GetAvailableFpgaVersions(int boardIndex);
        /// <summary>
        /// The options are FpgaUpdateOptionEnum flags, combined with |. Progress of a load is read
        /// through WaitForProgramComplete. It returns a status whose values separate in-progress
        /// from complete with or without a reboot, and gives a text status and a progress number as
        /// out values.
        /// </summary>
        FpgaUpdateStatusEnum ProgramFpga(int boardIndex, string FilePath, bool Validate, FpgaUpdateOptionEnum options, bool WaitForProgram);
        FpgaUpdateStatusEnum WaitForProgramComplete(int boardIndex, int TimeoutMilliseconds, out string Status, out int Progress);
        string GetSoftwareLatchNames();
        long ReadSoftwareLatchValue(string name);
        void WriteSoftwareLatchValue(string name, long value, bool force);
        bool GetSoftwareLatchLockStatus(string name);
        void SetSoftwareLatchLockStatus(string name, bool lockStatus);
        /// <summary>
        /// Recording is switched on by this property. Stalls, event waits, read waits and
        /// synchronisation points are inserted, then Start runs the recording for a number of
        /// iterations. WaitUntilDone returns a RecordingStatus together with the current iteration.
        /// </summary>
        bool RegisterRecordingEnabled { get; set; }
        void RegisterRecordingStall(double delay);
        void RegisterRecordingWaitForEvent(ModuleEvent whichEvent, int timeout);
        void RegisterRecordingWaitForRead(int offset, int anyMask, int matchMask, int matchValue);
        void RegisterRecordingSynchronize();
        string RegisterRecordingBuffer { get; }
        void RegisterRecordingClear();
        void RegisterRecordingSave(string path);
        void RegisterRecordingLoad(string path);
        void RegisterRecordingStart(int iterations, int timeout);
        void RegisterRecordingStop();
        RecordingStatus RegisterRecordingWaitUntilDone(int timeout, out int currentIteration);
        /// <summary>
        /// There are two logging levels: this one typed as LogLevel, and DriverLoggingLevel as a
        /// plain Int32.
        /// </summary>
        Agilent.ModularInstruments.Core.Utility.Log.LogLevel LoggingLevel { get; set; }
        Int32 DriverLoggingLevel { get; set; }
        bool DriverLogEnabled { get; set; }
        Int32 DriverLogMaxItems { get; set; }
        void DriverLogPrint(String baseFileName);
        void DriverLogInsert(String value);
        /// <summary>
        /// Every board member takes a board index; Program.cs passes 0.
        /// </summary>
        int GetBoardCount();
        Int64 GetFlashID(Int32 boardIndex);
        String GetFpgaDate(Int32 boardIndex);
        String GetFpgaDescription(Int32 boardIndex);
        String GetBoardVersion(Int32 boardIndex);
        void SetBoardVersion(Int32 boardIndex, String version);
        String GetBoardSerialNumber(Int32 boardIndex);
        void SetBoardSerialNumber(Int32 boardIndex, String serialNumber);
        String GetBoardNotes(Int32 boardIndex);
        String GetSeed(Int32 boardIndex);
        void SetBoardNotes(Int32 boardIndex, String notes);
        UInt16 GetBoardHardwareRevision(Int32 boardIndex);
        void SetBoardHardwareRevision(Int32 boardIndex, UInt16 hwRev);
        String GetBoardPartNumber(Int32 boardIndex);
        void SetBoardPartNumber(Int32 boardIndex, String partNumber);
        String GetBoardMaterialRevision(Int32 boardIndex);
        void SetBoardMaterialRevision(Int32 boardIndex, String matRev);
        Char GetBoardOfRevision(Int32 boardIndex);
        void SetBoardOfRevision(Int32 boardIndex, Char ofRev);
        String GetBoardName(Int32 boardIndex);
        void SetBoardName(Int32 boardIndex, String name);
        UInt16 GetBoardOptionFlags(Int32 boardIndex);
        void SetBoardOptionFlags(Int32 boardIndex, UInt16 optionFlags);
        void BoardWrite(Int32 boardIndex, String authorization);
        void FileSystemApply();
        String FileSystemCatalog { get; }
        void FileSystemDelete(String Filename);
        void FileSystemLoad(String Source, String Destination);
        Byte[] FileSystemRead(String Filename);
        void FileSystemSave(String Source, String Destination);
        /// <summary>
        /// Content is passed by ref here, unlike FileSystemRead, which returns its bytes.
        /// </summary>
        void FileSystemWrite(String Filename, ref Byte[] Content);
        Int32 TriggerCount { get; }
        /// <summary>
        /// TriggerCount gives the number of triggers that GetTrigger indexes.
        /// </summary>
        ICoreTrigger GetTrigger(Int32 index);
        String HostId { get; }
        String InstalledLicenses { get; }
        String ModuleAssignments { get; }
        void RestartLicenseConnection();
        String UpgradeLicenses { get; }
        String CoreReplacementLicenses { get; }
        /// <summary>
        /// Licence validation and removal report their outcome as a Boolean rather than by
        /// throwing.
        /// </summary>
        Boolean ValidateUpgradeLicense(String Option, String SerialNumber);
        Boolean ValidateCoreReplacementLicense(String Feature, String SerialNumber, String ReplacementId);
        Boolean RemoveUpgradeLicense(String Feature, String SerialNumber);
        Boolean RemoveCoreReplacementLicense(String Feature, String SerialNumber, String ReplacementId);
        Boolean OptionReset();
        void SetValue(String Key, String Value);
        String GetValue(String Key);
        /// <summary>
        /// This differs from the one-argument GetValue only in taking a DefaultValue.
        /// </summary>
        String GetValue(String Key, String DefaultValue);
    }
}
