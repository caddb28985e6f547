/*
 * The library's simulated module, M0001A: a CommonModule on the common register map (V2 layout,
 * which HardwareSimulation answers), with the carrier board and its flash, the common events, the
 * common-carrier analog bus, a file system in the carrier flash's user block and register
 * recording. It has no plug-in board. On a MockSession the library's HardwareSimulation plays the
 * hardware.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Agilent.ModularInstruments.Common.IO;
using Agilent.ModularInstruments.Core.ABus;
using Agilent.ModularInstruments.Core.Board;
using Agilent.ModularInstruments.Core.Events;
using Agilent.ModularInstruments.Core.FileSystem;
using Agilent.ModularInstruments.Core.Flash;
using Agilent.ModularInstruments.Core.Recording;
using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Trigger;

namespace Agilent.ModularInstruments.Core.Module
{
    public class MockModule : CommonModule
    {
        /// <summary>
        /// The peer forwarding address of the control stream (RecordingBuffer's "Set PF address").
        /// </summary>
        private const int CONTROL_STREAM_PEER_FORWARDING_ADDR = 0x224;

        public MockModule(ISession visaSession, Dictionary<string, string> options)
            : base("M0001A", (int)ModuleNameDeviceID.M0001A_MockModule, visaSession, null, options)
        {
        }

        /// <summary>
        /// The LED bits of the carrier control register: a colour's bit 0 drives LedGreen and its
        /// bit 1 LedRed.
        /// </summary>
        protected override IBitField LedStatusBitField
        {
            get
            {
                Reg32 control = ((MockReg)CommonReg).GetRegCarrier(MockCarrierReg.Control);
                return new RegField32(control.Name + ":Led", (int)ControlBF.LedGreen,
                    (int)ControlBF.LedRed - (int)ControlBF.LedGreen + 1, control);
            }
        }

        public override Type ModuleEventType
        {
            get { return typeof(ModuleEvent); }
        }

        public override ModuleEvent[] SupportedEvents
        {
            get
            {
                return new[] { ModuleEvent.Trig1, ModuleEvent.Trig2, ModuleEvent.Trig3, ModuleEvent.Trig4, ModuleEvent.Timer,
                               ModuleEvent.Timer2, ModuleEvent.Timer3, ModuleEvent.Timer4, ModuleEvent.UserEvent };
            }
        }

        public override ModuleErrors ValidateModule(ModuleErrors throwExceptionOn)
        {
            return ValidateModule(ModuleNameDeviceID.M0001A_MockModule, throwExceptionOn);
        }

        /// <summary>
        /// Writes every register's value to the hardware. The timers, written with a zero count,
        /// expire at once, so the events latched meanwhile are cleared as the register set's
        /// event initialisation clears them.
        /// </summary>
        public override void InitializeHardware()
        {
            CommonReg.ApplyAllRegs(ActiveDriver, true);
            CommonReg.Event.Write(-1);
        }

        public override void ResetProperties()
        {
            base.ResetProperties();
            ResetCommonProperties();
        }

        public override void ResetDefaultRegValues()
        {
            ResetCommonRegs();
        }

        public override bool AnyPropertyChangePending
        {
            get { return AnyPropertyChangePending_CommonProperties; }
        }

        public override void UpdateRegValues(bool ForceApply)
        {
            UpdateRegValues_CommomProperties(ForceApply);
        }

        public override void ApplyRegValuesToHw(bool ForceApply)
        {
            ApplyRegValuesToHw_CommonOnly(ForceApply);
            ApplyRegValuesToHw(ActiveDriver, CommonReg, ForceApply);
        }

        public override void FinishConstruction()
        {
            if (IsFinishedConstruction)
                return;
            MockReg registers = new MockReg(ModelNumber, this);
            RegManager = registers;
            PostRegCreationInit(null, registers.Event.Field(EventBF.Error), null, null, null);
            CoreEvents = new CommonCoreEvents(registers);
            ABus = new MockABus(this);
            AbstractFlash flash = GetBoard(CommonBoardIndex.Carrier).Flash;
            FileSystem = new BasicFileSystem(new FlashStream(flash, (int)FlashBlocks.UserBlockNum, 1, FileAccess.Read),
                new FlashStream(flash, (int)FlashBlocks.UserBlockNum, 1, FileAccess.Write), (int)flash.Block2Size, ErrorLog);

            Reg32 control = registers.GetRegCarrier(MockCarrierReg.CntrlStreamControl);
            IRegister status = registers.GetRegCarrier(MockCarrierReg.CntrlStreamStatus);
            var master = new RecordingMasterDriver(PxiSessions, RegDriver, AddressSpace.BAR0,
                registers.GetRegCarrier(MockCarrierReg.CntrlStreamResume), registers.Event.GetReg, registers.GetRegCommon(eCommonReg.Timer2),
                status, null, 0, null, CONTROL_STREAM_PEER_FORWARDING_ADDR, 0);
            RecordingDriver = master;
            RecordingControl = new RecordingControl(master, status, registers.GetRegCommon(eCommonReg.IntGPEventStatus),
                control.Field((uint)CntrlStreamControlBF.FromProcToCtrl), control.Field((uint)CntrlStreamControlBF.ControlStreamEnable),
                new Dictionary<int, int> { { RegDriver.InternalBAR, RegDriver.InternalBAR } });

            CreateTriggers();
            IsFinishedConstruction = true;
        }
    }

    /// <summary>
    /// The control-stream registers the mock carrier adds to the common map.
    /// </summary>
    public enum MockCarrierReg
    {
        CntrlStreamControl,
        CntrlStreamResume,
        CntrlStreamStatus,
        Control
    }

    public enum CntrlStreamControlBF
    {
        ControlStreamEnable,
        FromProcToCtrl
    }

    /// <summary>
    /// The common registers in the V2 layout, plus the carrier's control-stream registers at the
    /// offsets RecordingBuffer labels (Control 0x04, Resume 0x1C, Write Done Count 0x3EC) and the
    /// carrier control register with the front panel LED at 0x08.
    /// </summary>
    public class MockReg : CommonReg
    {
        public MockReg(string moduleName, ICoreModule module)
            : base(moduleName, module)
        {
            CreateCommonRegisters(null, null, null, null, null, null, null, null, null, null, null, null, null, null,
                CommonRegDefs.CommonRegAddr_V2);
            RegFactory factory = new RegFactory(module, Reg32.ConstructReg);
            RegArrayCarrier = factory.CreateRegArray(new[]
                {
                    new RegDef((int)MockCarrierReg.CntrlStreamControl, 0x04, typeof(CntrlStreamControlBF)),
                    new RegDef((int)MockCarrierReg.CntrlStreamResume, 0x1C, null),
                    new RegDef((int)MockCarrierReg.CntrlStreamStatus, 0x3EC, null),
                    new RegDef((int)MockCarrierReg.Control, 0x08, null)
                }, typeof(MockCarrierReg), module.RegDriver, moduleName);
            factory.CreateBitFields(new[]
                {
                    new BitFieldDef((int)MockCarrierReg.CntrlStreamControl, (int)CntrlStreamControlBF.ControlStreamEnable, 0),
                    new BitFieldDef((int)MockCarrierReg.CntrlStreamControl, (int)CntrlStreamControlBF.FromProcToCtrl, 1)
                }, RegArrayCarrier, moduleName);
        }

        public Reg32 GetRegCarrier(MockCarrierReg reg)
        {
            return (Reg32)RegArrayCarrier[(int)reg];
        }

        public override void ApplyCarrierRegs(IRegDriver driver, bool bForceApply)
        {
            mModule.RegApply(driver, RegArrayCarrier, bForceApply);
        }

        public override void ApplyPlugInRegs(IRegDriver driver, bool bForceApply)
        {
            mModule.RegApply(driver, RegArrayPlugIn, bForceApply);
        }
    }

    /// <summary>
    /// The mock module's plug-in (slug) analog bus nodes: it has no plug-in, so there are none.
    /// </summary>
    public enum MockABusSlugNode
    {
    }

    /// <summary>
    /// The analog bus of the common carrier.
    /// </summary>
    public class MockABus : ABusSlugOnComCarrierT<MockABusSlugNode>
    {
        public MockABus(ICoreModule module)
            : base(module, null, null)
        {
        }
    }
}
