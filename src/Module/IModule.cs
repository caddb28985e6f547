/*
 * Extends the instrument contract with a module's slot, service, hardware resources and events.
 * Events are enabled by mask, generated with a numeric argument, waited on with a timeout and
 * cleared. The file also defines the FPGA update flags.
 */
using System;
using Agilent.ModularInstruments.Trigger;

namespace Agilent.ModularInstruments.Core
{
    public interface IModule : IInstrument
    {
        object HardwareResources { get; }
        int UniqueId { get; }
        int Slot { get; }
        IModuleService Service { get; }
        Type ModuleEventType { get; }
        ModuleEvent[] SupportedEvents { get; }

        void InitializeHardware();
        void GenerateEvent(ModuleEvent whichEvent, double arg);
        bool GetEventMaskEnabled(ModuleEvent whichEvent);
        void SetEventMaskEnabled(ModuleEvent whichEvent, bool enabled);
        void ClearEvent(ModuleEvent whichEvent);
        bool WaitForEvent(ModuleEvent whichEvent, int timeout);
    }

    /// <summary>
    /// How ProgramFpga writes and loads a bit file; each option is a bit of its own.
    /// </summary>
    [Flags]
    public enum FpgaUpdateOptionEnum
    {
        /// <summary>
        /// The values are distinct powers of two, so options combine with |; for example, Save |
        /// Test is 3.
        /// </summary>
        Save = 1,
        Test = 2,
        ConfigFpgaViaJTAG = 4,
        AvoidConfigingTwice = 8,
        DoNotReloadFpga = 16
    }
}
