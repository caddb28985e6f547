/*
 * Defines the contract of an instrument: identity, life cycle, settings, self test, error queue
 * and its modules, with the hardware event that it raises, its service and the event arguments.
 */
namespace Agilent.ModularInstruments.Core
{
    public delegate void HardwareEventHandler(IModule module, IHardwareEventArgs args);

    public interface IInstrument
    {
        bool IsSimulated { get; set; }
        string SerialNumber { get; }
        string Options { get; }
        string FirmwareRevision { get; }
        string IdentificationInformation { get; }
        string ModelNumber { get; }
        string InstrumentCapability { get; }
        string SelfTestLog { get; }
        bool NeedValidate { get; }
        IInstrumentService InstrumentService { get; }
        IStatusEvents StatusEvents { get; }

        event HardwareEventHandler HardwareEvent;

        void Close();
        void Initialize();
        void Reset();
        void RestoreDefaultProperties();
        void Apply();
        void Validate();
        void SelfTest(out int code, out string message);
        void ErrorQuery(out int code, out string message);
        string GetModules();
        IModule GetModule(string name);
        IModuleService GetModuleService(string name);
        void HardwareEventHandler(IModule module, IHardwareEventArgs args);
    }

    public interface IInstrumentService
    {
        IStatusEvents CreateStatusEvents();
    }

    public interface IHardwareEventArgs
    {
        string Message { get; }
        object Type { get; }
        object Arguments { get; }
    }
}
