/*
 * Register manager for carrier-based modules. It builds the carrier register array, its bit fields
 * and a flash buffer, exposes typed wrappers for selected registers, and groups arrays by name so
 * they can be applied or refreshed together. CreateEigerCarrierRegisters must run before the
 * wrappers, GetReg_EigerCarrier or the flash buffers are used, because they all read the arrays it
 * fills. Apply methods push cached values through the abstract per-group methods. Refresh methods
 * pull values back, and the plug-in refresh first writes a command bit that triggers a hardware
 * read.
 */
using System;
using System.Linq;
using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Common.IO;
using Agilent.ModularInstruments.Core.Module;

namespace Agilent.ModularInstruments.Core.Module
{
    public abstract class EigerReg : RegManager
    {
        protected string mModuleName;        // The module class to which we belong
        /// <summary>
        /// Supplies the register driver used for buffers, registers and apply calls, the RegRefresh
        /// used by every refresh method, and the BAR1 read.
        /// </summary>
        protected ICoreModule mModule;

        // grouped register arrays (only used for enumeration over group)
        private IRegister[] mRegArrayEigerCarrier;
        private IRegister[] mRegArrayCarrier;
        private IRegister[] mRegArrayPlugIn;
        private IRegister[] mRegArrayPlugIn64;
        private Buffer32[] mBuffers;        // buffers -- use instead of flat array


        #region extra members for RegisterView


        /// <summary>
        /// Implemented by derived classes; ApplyAllRegs calls the carrier method before the plug-in
        /// one.
        /// </summary>
        public abstract void ApplyCarrierRegs(IRegDriver driver, bool bForceApply);

        public abstract void ApplyPlugInRegs(IRegDriver driver, bool bForceApply);

        #endregion

        #region helper function

        // enforce type correctness when using the synchronization bit field
        public static int ToInt_ErrorBF(EigerErrorBF bf)
        { return (int)bf; }

        #endregion

        #region array properties

        /// <summary>
        /// Each array setter passes the array to AddGroup under a fixed group name before storing
        /// it, so setting a group twice calls AddGroup twice with that name.
        /// </summary>
        public IRegister[] RegArrayCarrier
        {
            get { return mRegArrayCarrier; }
            protected set
            {
                AddGroup("Carrier", value);
                mRegArrayCarrier = value;
            }
        }
        public IRegister[] RegArrayEigerCarrier
        {
            get { return mRegArrayEigerCarrier; }
            protected set
            {
                AddGroup("EigerCarrier", value);
                mRegArrayEigerCarrier = value;
            }
        }

        public IRegister[] RegArrayPlugIn
        {
            get { return mRegArrayPlugIn; }
            protected set
            {
                AddGroup("Plugin", value);
                mRegArrayPlugIn = value;
            }
        }

        public IRegister[] RegArrayPlugIn64
        {
            get { return mRegArrayPlugIn64; }
            protected set
            {
                AddGroup("Plugin64", value);
                mRegArrayPlugIn64 = value;
            }
        }
        #endregion

        // Get Reg32s
        public virtual Reg32 GetReg_EigerCarrier(EigerCarrierReg reg)
        { return (Reg32)RegArrayEigerCarrier[(int)reg]; }
        #region buffers
        protected Buffer32[] BuffersEiger
        {
            get { return mBuffers; }
            set
            {
                AddGroup("Buffers", value);
                mBuffers = value;
            }
        }

        // a few buffers with self-descriptive names
        #region flash programming buffer
        public Buffer32 FlashBuf { get { return BuffersEiger[0]; } }

        /// <summary>
        /// Both flash buffer properties return slot 0, the only slot CreateBuffers fills; they fail
        /// before CreateBuffers has run.
        /// </summary>
        public Buffer32 RfFlashBuf { get { return BuffersEiger[0]; } }
        #endregion
        #endregion

        /// <summary>
        /// These typed views are assigned only in CreateRegisters and stay null until it runs.
        /// </summary>
        public Reg32T<MezzJtagBF> MezzJtag
        {
            get;
            private set;
        }
        public Reg32T<EepromSpiBF> EepromSpi
        {
            get;
            private set;
        }
        public Reg32T<FirmwareVersionBF> FirmwareVersion
        {
            get;
            private set;
        }
        public Reg32T<FlashCmdBF> FlashCmd
        {
            get;
            private set;
        }
        public Reg32 FlashLength
        {
            get;
            private set;
        }
        public Reg32T<CommandBF> Command
        {
            get;
            private set;
        }

        // *******************************************************************
        // Apply all register values to the hardware
        // *******************************************************************
        #region register update methods
        #region register apply wrapper methods
        public void ApplyCarrierRegs(bool bForceApply)
        { ApplyCarrierRegs(mModule.RegDriver, bForceApply); }

        /// <summary>
        /// Carrier registers are applied before plug-in registers, both through the same driver.
        /// </summary>
        public void ApplyAllRegs(IRegDriver driver, bool bForceApply)
        {
            ApplyCarrierRegs(driver, bForceApply);
            ApplyPlugInRegs(driver, bForceApply);
        }
        #endregion

        // *******************************************************************
        // Update register values from hardware (hit all hw, to prime our
        // register objects / retrieve current values).
        // *******************************************************************
        // and methods to refresh them
        public void RefreshEigerCarrierRegs()
        {
            // Skipped when the array was never set, so a refresh before register creation does
            // nothing.
            if (RegArrayEigerCarrier != null)
            {
                mModule.RegRefresh(RegArrayEigerCarrier);
            }
        }
        public void RefreshCarrierRegs()
        {
            // Same guard as the carrier refresh above.
            if (RegArrayCarrier != null)
                mModule.RegRefresh(RegArrayCarrier);
        }

        /// <summary>
        ///     This refreshes plugin registers from hardware.
        /// </summary>
        public void RefreshPlugInRegs()
        {
            RefreshPlugInRegs(true);
        }

        /// <summary>
        ///     This version allows to specify if refresh operation shall
        ///     include a hardware register update or not.
        /// </summary>
        /// <param name="updateFromHardware">
        ///     Specify if an update from hardware shall take place.
        /// </param>
        public void RefreshPlugInRegs(bool updateFromHardware)
        {
            // refresh from hardware DMA buffer
            if (updateFromHardware)
                UpdatePlugInRegistersFromHw();

            // refresh from DMA buffer
            mModule.RegRefresh(RegArrayPlugIn);

            // The 64-bit plug-in array is optional and is refreshed only when set.
            if (RegArrayPlugIn64 != null)
                mModule.RegRefresh(RegArrayPlugIn64);
        }


        /// <summary>
        ///     This refreshes the register state with info from the hardware
        ///     NOTE: If you override this method in a derived  class, be sure
        ///           to call your base methods appropriately.
        /// </summary>
        public virtual void RefreshAllRegs()
        {
            // Carrier groups are refreshed before plug-in registers, and the plug-in step includes
            // the hardware read trigger.
            RefreshEigerCarrierRegs();
            RefreshCarrierRegs();
            RefreshPlugInRegs();
        }

        /// <summary>
        ///  If includePlugIn is false, then only the hardware regs (non-DMA regs) will be refreshed.
        /// </summary>
        public virtual void RefreshAllRegs(bool includePlugIn)
        {
            // Same order as the overload above, but plug-in registers, and with them the read
            // trigger write, are skipped unless includePlugIn is true.
            RefreshEigerCarrierRegs();
            RefreshCarrierRegs();
            if (includePlugIn) RefreshPlugInRegs();
        }

        protected virtual void UpdatePlugInRegistersFromHw()
        {
            // Field lookup on Command, so Command must already be created by CreateRegisters; a
            // null field means this register has no SlugRegRead bit.
            IBitField readTrigger = Command.Field(CommandBF.SlugRegRead);

            // maybe this register doesn't exist - if that's the case, we're
            // done - don't bother doing a register read
            if (readTrigger == null)
                return;

            // trigger the read of the slug's register set
            readTrigger.Write(1);
        }

        #endregion
        #region register/bitfield creation
        /// <summary>
        /// Uses the carrier register address space by default.
        /// </summary>
        protected Buffer32 CreateBuffer(Type enumType, Int32 enumIndex, Int32 startAddr, Int32 size)
        { return CreateBuffer(enumType, enumIndex, startAddr, size, AddressSpace.CarrierRegisters); }

        internal Buffer32 CreateBuffer(Type enumType, Int32 enumIndex, Int32 startAddr, Int32 size, AddressSpace bar)
        {
            // The name is built from the enum member at enumIndex and the module name, and the
            // buffer is bound to the module's register driver.
            return new Buffer32(
                RegFactory.NameCreator(enumType, enumIndex, mModuleName, "Buffer", false),
                bar,
                startAddr,
                size,
                mModule.RegDriver);
        }

        /// <summary>
        /// Sizes the array to the number of EigerCarrBuf members but fills only the Flash slot,
        /// starting at 0x5800 with size 0x800 (2048); any other slots remain null.
        /// </summary>
        protected void CreateBuffers()
        {
            Type bufferEnumType = typeof(EigerCarrBuf);
            BuffersEiger = new Buffer32[Enum.GetNames(typeof(EigerCarrBuf)).Length];

            BuffersEiger[(int)EigerCarrBuf.Flash] = this.CreateBuffer(bufferEnumType, (Int32)EigerCarrBuf.Flash, 0x5800, 0x800);
        }

        internal Reg32T<VoltageMonitoringAveragingBF> EigerVoltageMonitoringAveraging
        {
            get;
            private set;
        }
        internal Reg32T<VoltageMonitoringConversionBF> EigerVoltageMonitoringConversion
        {
            get;
            private set;
        }
        private EigerRegDefs CreateRegisters(ICoreModule endpoint)
        {
            // Order matters: buffers first, then the carrier array from EigerRegDefs, its bit
            // fields and their check, and only then the typed wrappers, which read elements of
            // that new array.
            CreateBuffers();

            RegFactory rf = new RegFactory(endpoint,
                new ConstructRegDelegate(Reg32.ConstructReg));
            IRegDriver driver = mModule.RegDriver;

            var regDefs = new EigerRegDefs();

            RegArrayEigerCarrier = rf.CreateRegArray(
            regDefs.RegDefs, typeof(EigerCarrierReg),
                driver, mModuleName);
            rf.CreateBitFields(regDefs.BFdefs, RegArrayEigerCarrier, mModuleName, "");            
            // Runs after CreateBitFields so that each register checks the fields just attached to
            // it.
            VerifyBitFields(RegArrayEigerCarrier);


            // Wrappers index the array by EigerCarrierReg value, so enum values must equal array
            // positions, and an element that is not Reg32 fails the cast with
            // InvalidCastException.
            MezzJtag = new Reg32T<MezzJtagBF>((Reg32)mRegArrayEigerCarrier[(int)EigerCarrierReg.MezzJtag]);
            EepromSpi = new Reg32T<EepromSpiBF>((Reg32)mRegArrayEigerCarrier[(int)EigerCarrierReg.EepromSpi]);

            EigerVoltageMonitoringAveraging = new Reg32T<VoltageMonitoringAveragingBF>(GetReg_EigerCarrier(EigerCarrierReg.VoltageMonitoringAveraging));
            EigerVoltageMonitoringConversion = new Reg32T<VoltageMonitoringConversionBF>(GetReg_EigerCarrier(EigerCarrierReg.VoltageMonitoringConversion));
            FirmwareVersion = new Reg32T<FirmwareVersionBF>((Reg32)mRegArrayEigerCarrier[(int)EigerCarrierReg.FirmwareVersion]);

            FlashCmd = new Reg32T<FlashCmdBF>((Reg32)mRegArrayEigerCarrier[(int)EigerCarrierReg.FlashCmd]);
            FlashLength = GetReg_EigerCarrier(EigerCarrierReg.FlashLength);

            Command = new Reg32T<CommandBF>(GetReg_EigerCarrier(EigerCarrierReg.Command));

            // The definitions go back to CreateEigerCarrierRegisters, which returns them to its
            // caller.
            return regDefs;
        }
        protected void VerifyBitFields(IRegister[] regArray)
        {
            // Null entries are skipped, so gaps in a register array do not stop the check.
            foreach (var reg in regArray)
            {
                if (reg != null)
                    reg.VerifyBitFields();
            }
        }
        #endregion CreateRegisters

        #region Members used in derived class implementations
        /// <summary>
        /// Only stores the name and module; no registers or buffers exist until
        /// CreateEigerCarrierRegisters runs.
        /// </summary>
        protected EigerReg(string moduleName, ICoreModule module)
        {
            mModuleName = moduleName;
            mModule = module;
        }

        protected Int32 FpgaVersion
        {
            get
            {
                // Reads offset 0x8014 through the module's BAR1 access on every get; nothing is
                // cached.
                return mModule.ReadOffsetBAR1(0x8014);
            }
        }
        /// <summary>
        /// Protected entry to the private CreateRegisters: mb becomes the RegFactory endpoint,
        /// while the driver still comes from the module given to the constructor.
        /// </summary>
        protected EigerRegDefs CreateEigerCarrierRegisters(ICoreModule mb)
        {
            return CreateRegisters(mb);
        }
        #endregion
    }

    /// <summary>
    /// Pairs a carrier register enum member with an Int32 address.
    /// </summary>
    public struct EigerRegAddr
    {
        public EigerCarrierReg eRegEnum;
        public Int32 addr;

        public EigerRegAddr(EigerCarrierReg reg, Int32 addr)
        {
            eRegEnum = reg;
            this.addr = addr;
        }
    }
}
