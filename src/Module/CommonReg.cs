/*
 * Builds and owns the register arrays, buffers and typed register views that every module shares,
 * and drives them between software shadows and hardware. CreateCommonRegisters has to run before
 * almost any other member: it creates the buffers, then builds the common and JTAG register arrays
 * and their bit fields from definitions, wraps chosen common registers in typed Reg32T views, and
 * finally initializes the interrupt and event registers. Each array is set through a property
 * setter that registers it as a named group with the RegManager base and takes that group's dirty
 * bit. Apply methods write shadows out through the module's RegApply, and refresh methods call
 * RegRefresh on the same arrays. Derived modules supply the carrier and plug-in apply logic and
 * may set the plug-in arrays.
 */
using System;
using System.Threading;
using Agilent.ModularInstruments.Common.IO;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Core.Register;


namespace Agilent.ModularInstruments.Core.Module
{
    public abstract class CommonReg : RegManager
    {
        /// <summary>
        /// Used as the module part of every register and buffer name built by RegFactory.
        /// </summary>
        protected string mModuleName;
        /// <summary>
        /// Supplies the register driver, RegApply, RegRefresh and the direct BAR0 read used for the
        /// FPGA version.
        /// </summary>
        protected ICoreModule mModule;

        /// <summary>
        /// Group keys passed to AddGroup and GetGroupDirtyBit by the array setters below; the same
        /// name must be used for both calls of one array.
        /// </summary>
        public const string GROUP_COMMON = "Common";
        public const string GROUP_PLUGIN = "Plugin";
        public const string GROUP_PLUGIN64 = "Plugin64";
        public const string GROUP_CARRIER = "Carrier";
        public const string GROUP_COMMON_CARRIER = "CommonCarrier";
        public const string GROUP_EIGER_CARRIER = "EigerCarrier";
        public const string GROUP_JTAG = "JTAG";
        public const string GROUP_BUFFERS = "Buffers";

        /// <summary>
        /// Read once in the constructor and never refreshed, so a later change of the version
        /// register is not seen by CarrierFpgaVersionGTE.
        /// </summary>
        private readonly int mFpgaVersion;


        // Custom modules can inherit from this CommonReg
        // and must declare their own common registers

        // instance of common registers
        private IRegister[] mRegArrayCommon = null;
        /// <summary>
        /// All arrays stay null until their property setter is called, either by CreateRegisters or
        /// by a derived module.
        /// </summary>
        private IRegister[] mRegArrayPlugIn = null;
        private IRegister[] mRegArrayPlugIn64 = null;
        protected IRegister[] mRegArrayCarrier = null;
        private IRegister[] mRegArrayCommonCarrier = null;
        private IRegister[] mRegsJtag = null;
        private Buffer32[] mBuffersCommon = null;

        /// <summary>
        /// The typed views below are created in CreateRegisters; before that call they are null.
        /// </summary>
        protected Reg32T<EventBF> mRegEvent = null;
        protected Reg32T<EventBF> mRegInterruptMask = null;
        protected Reg32T<EventBF> mRegIntMaskClr = null;
        protected Reg32T<EventBF> mRegIntMaskSet = null;
        protected Reg32T<CommandBF> mRegCommand = null;
        protected Reg32T<StatusBF> mRegStatus = null;

        protected Reg32T<ABusSmplPerBF> mRegABusSmplPer = null;
        protected Reg32T<ABusCntrlBF> mRegABusCntrl = null;
        protected Reg32T<TrigThreshldBF> mRegTrigThrshHld1 = null;
        protected Reg32T<TrigThreshldBF> mRegTrigThrshHld2 = null;

        /// <summary>
        /// Trig1 and Trig2 get the analog trigger bit fields, while Trig3 to Trig7 get the
        /// backplane trigger bit fields (see CreateRegisters).
        /// </summary>
        private Reg32T<TrigBF> mRegTrigger1 = null;
        private Reg32T<TrigBF> mRegTrigger2 = null;
        private Reg32T<TrigBF> mRegTrigger3 = null;
        private Reg32T<TrigBF> mRegTrigger4 = null;
        private Reg32T<TrigBF> mRegTrigger5 = null;
        private Reg32T<TrigBF> mRegTrigger6 = null;
        private Reg32T<TrigBF> mRegTrigger7 = null;
        private Reg32T<TrigDirectionTermBF> mRegTrigDirTerm = null;

        protected Reg32 mRegFlashLength = null;
        protected Reg32T<FlashCmdBF> mRegFlashCmd = null;
        protected Reg32T<VersionSlotBF> mRegVersionSlot = null;


        /// <summary>
        /// FpgaVersion is virtual and is read here, so an override runs before the derived class
        /// constructor body and cannot rely on fields that constructor sets.
        /// </summary>
        protected CommonReg(string moduleName, ICoreModule module)
        {
            mModuleName = moduleName;
            // Must be assigned before FpgaVersion is read, because that getter reads through
            // mModule.
            mModule = module;
            mFpgaVersion = FpgaVersion;
            // Placeholder dirty bits keep these properties non-null before any group exists; each
            // array setter swaps in the group's own dirty bit.
            RegArrayCommonDirtyBit = new DirtyBit();
            RegArrayCommonCarrierDirtyBit = new DirtyBit();
            RegArrayCarrierDirtyBit = new DirtyBit();
            RegArrayPlugInDirtyBit = new DirtyBit();
            RegArrayPlugIn64DirtyBit = new DirtyBit();
            RegArrayJtagDirtyBit = new DirtyBit();
        }

        /// <summary>
        /// Compares against the upper 16 bits of the version/slot word; for a word of 0x00050012
        /// the stored version is 5, so an argument of 4 gives true and 6 gives false.
        /// </summary>
        public bool CarrierFpgaVersionGTE(short version)
        {
            return mFpgaVersion >= version;
        }



        // Single point of register access
        public Reg32 GetRegCommon(eCommonReg reg)
        {
            // Indexes by the enum value, so eCommonReg order must match the array layout that
            // CreateRegArray builds from typeof(eCommonReg); fails if the array is still null or
            // the entry is not a Reg32.
            return (Reg32)RegArrayCommon[(int)reg];
        }

        public virtual IRegister[] RegArrayCommon
        {
            get
            {
                return mRegArrayCommon;
            }

            protected set
            {
                // The group is added before its dirty bit is fetched, because GetGroupDirtyBit
                // looks up a group that must already exist.
                AddGroup(GROUP_COMMON, value);
                mRegArrayCommon = value;
                RegArrayCommonDirtyBit = GetGroupDirtyBit(GROUP_COMMON);
            }
        }

        /// <summary>
        /// Starts as the placeholder from the constructor and becomes the group's dirty bit once
        /// RegArrayCommon is set.
        /// </summary>
        public IDirtyBit RegArrayCommonDirtyBit { get; private set; }

        // common carrier regs
        public virtual IRegister[] RegArrayCommonCarrier
        {
            get
            {
                return mRegArrayCommonCarrier;
            }

            protected set
            {
                // Same order as the common setter: add the group, then fetch its dirty bit, then
                // store the array.
                AddGroup(GROUP_COMMON_CARRIER, value);
                RegArrayCommonCarrierDirtyBit = GetGroupDirtyBit(GROUP_COMMON_CARRIER);
                mRegArrayCommonCarrier = value;
            }
        }

        public IDirtyBit RegArrayCommonCarrierDirtyBit { get; private set; }

        // Carrier Registers
        public virtual IRegister[] RegArrayCarrier
        {
            get
            {
                return mRegArrayCarrier;
            }

            // Unlike the other array setters this one is public, so code outside the class
            // hierarchy can replace the carrier group.
            set
            {
                AddGroup(GROUP_CARRIER, value);
                RegArrayCarrierDirtyBit = GetGroupDirtyBit(GROUP_CARRIER);
                mRegArrayCarrier = value;
            }
        }

        public IDirtyBit RegArrayCarrierDirtyBit { get; protected set; }

        // PlugIn Registers - Set by derived modules
        public virtual IRegister[] RegArrayPlugIn
        {
            get
            {
                return mRegArrayPlugIn;
            }

            protected set
            {
                // Setting this array again calls AddGroup again under the same key; what that does
                // with an existing group depends on RegManager.
                AddGroup(GROUP_PLUGIN, value);
                RegArrayPlugInDirtyBit = GetGroupDirtyBit(GROUP_PLUGIN);
                mRegArrayPlugIn = value;
            }
        }

        public IDirtyBit RegArrayPlugInDirtyBit { get; protected set; }

        public virtual IRegister[] RegArrayPlugIn64
        {
            get
            {
                return mRegArrayPlugIn64;
            }

            protected set
            {
                AddGroup(GROUP_PLUGIN64, value);
                RegArrayPlugIn64DirtyBit = GetGroupDirtyBit(GROUP_PLUGIN64);
                mRegArrayPlugIn64 = value;
            }
        }

        public IDirtyBit RegArrayPlugIn64DirtyBit { get; protected set; }

        // Single point of register access
        public Reg32 GetRegJtag(JtagReg reg)
        {
            // Indexes by JtagReg; valid only after CreateRegisters has built RegArrayJtag.
            return (Reg32)RegArrayJtag[(int)reg];
        }

        public virtual IRegister[] RegArrayJtag
        {
            get
            {
                return mRegsJtag;
            }

            protected set
            {
                AddGroup(GROUP_JTAG, value);
                RegArrayJtagDirtyBit = GetGroupDirtyBit(GROUP_JTAG);
                mRegsJtag = value;
            }
        }

        public IDirtyBit RegArrayJtagDirtyBit { get; private set; }

        // Single point of register access
        public Buffer32 GetBufferCommon(ComCarrBuf buf)
        {
            // Indexes by ComCarrBuf; entries that CreateBuffers does not fill come back null.
            return BuffersCommon[(int)buf];
        }

        public virtual Buffer32[] BuffersCommon
        {
            get
            {
                return mBuffersCommon;
            }

            protected set
            {
                // Buffers are registered as a group but, unlike the register arrays, no dirty bit
                // is taken for them.
                AddGroup(GROUP_BUFFERS, value);
                mBuffersCommon = value;
            }
        }

        public Reg32 IntGPIntPending
        {
            // Goes through GetRegCommon, so it needs RegArrayCommon to exist.
            get { return GetRegCommon(eCommonReg.IntGPIntPending); }
        }

        /// <summary>
        /// Turns a bit field enum into its integer value for callers that need the raw number.
        /// </summary>
        public static int ToInt_EventBF(EventBF bf) { return (int)bf; }
        public static int ToInt_ErrorBF(ErrorBF bf) { return (int)bf; }

        /// <summary>
        /// Always throws; the accessors below call it when their typed view was never created.
        /// </summary>
        private void ThrowDerivedRegException(string regName)
        {
            throw new Exception(string.Format("Reg Access Error for register '{0}': " +
                "You can not use the eCommonReg class accessor method to access a common register with custom " +
                "bit fields.  You must implement an accessor method in the 'ModuleName'Reg.cs file that  has a " +
                "BitField type that includes the custom bit fields and use the  'new' operator to override the accessor " +
                "method in the eCommonReg class", regName));
        }


        public virtual Reg32T<EventBF> InterruptMask
        {
            get
            {
                // Throws rather than returning null, unlike Status and the accessors after it,
                // which return their field as it is, null included.
                if (mRegInterruptMask == null)
                    ThrowDerivedRegException("InterruptMask");
                return mRegInterruptMask;
            }
        }

        public virtual Reg32T<EventBF> InterruptMaskClr
        {
            get
            {
                if (mRegIntMaskClr == null)
                    ThrowDerivedRegException("InterruptMaskClr");
                return mRegIntMaskClr;
            }
        }

        public virtual Reg32T<EventBF> InterruptMaskSet
        {
            get
            {
                if (mRegIntMaskSet == null)
                    ThrowDerivedRegException("InterruptMaskSet");
                return mRegIntMaskSet;
            }
        }

        public virtual Reg32T<EventBF> Event
        {
            get
            {
                if (mRegEvent == null)
                    ThrowDerivedRegException("Event");
                return mRegEvent;
            }
        }

        public virtual Reg32T<CommandBF> Command
        {
            get
            {
                // mRegCommand is set in CreateRegisters, so this guard fires only if that step has
                // not run.
                if (mRegCommand == null)
                    ThrowDerivedRegException("Command");

                return mRegCommand;
            }
        }

        public virtual Reg32T<StatusBF> Status
        {
            get
            {
                // No null check: before CreateRegisters this returns null, and
                // UpdatePlugInRegistersFromHw would then fail on it.
                return mRegStatus;
            }
        }

        public virtual Reg32T<ABusSmplPerBF> ABusSmplPer
        {
            get
            {
                return mRegABusSmplPer;
            }
        }

        public virtual Reg32T<ABusCntrlBF> ABusCntrl
        {
            get
            {
                return mRegABusCntrl;
            }
        }

        public virtual Reg32T<TrigThreshldBF> TrigThreshld1
        {
            get
            {
                return mRegTrigThrshHld1;
            }
        }

        public virtual Reg32T<TrigThreshldBF> TrigThreshld2
        {
            get
            {
                return mRegTrigThrshHld2;
            }
        }

        public virtual Reg32T<TrigBF> Trig1
        {
            get
            {
                return mRegTrigger1;
            }
        }

        public virtual Reg32T<TrigBF> Trig2
        {
            get
            {
                return mRegTrigger2;
            }
        }

        public virtual Reg32T<TrigBF> Trig3
        {
            get
            {
                return mRegTrigger3;
            }
        }

        public virtual Reg32T<TrigBF> Trig4
        {
            get
            {
                return mRegTrigger4;
            }
        }

        public virtual Reg32T<TrigBF> Trig5
        {
            get
            {
                return mRegTrigger5;
            }
        }

        public virtual Reg32T<TrigBF> Trig6
        {
            get
            {
                return mRegTrigger6;
            }
        }

        public virtual Reg32T<TrigBF> Trig7
        {
            get
            {
                return mRegTrigger7;
            }
        }

        public virtual Reg32T<TrigDirectionTermBF> TrigDirectionTerm
        {
            get
            {
                return mRegTrigDirTerm;
            }
        }


        public virtual Reg32 FlashLength
        {
            get
            {
                // Plain Reg32 with no typed bit field view, taken straight from the common array.
                return mRegFlashLength;
            }
        }

        public virtual Reg32T<FlashCmdBF> FlashCmd
        {
            get
            {
                return mRegFlashCmd;
            }
        }

        public virtual Reg32T<VersionSlotBF> VersionSlot
        {
            get
            {
                return mRegVersionSlot;
            }
        }

        // convience accessors.
        public Reg32 Timer
        {
            get
            {
                // Reads the array directly, so it works for any module that has built
                // RegArrayCommon, with no typed view needed.
                return (Reg32)(RegArrayCommon[(int)eCommonReg.Timer]);
            }
        } 
        public Reg32 FpgaType
        {
            get
            {
                return (Reg32)(RegArrayCommon[(int)eCommonReg.FpgaType]);
            }
        }
        public Buffer32 FlashBuf
        {
            get
            {
                return BuffersCommon[(int)ComCarrBuf.Flash];
            }
        }
        public Buffer32 RfFlashBuf
        {
            get
            {
                // Returns the RFShadow buffer, not the Flash buffer.
                return BuffersCommon[(int)ComCarrBuf.RFShadow];
            }
        }
        public Buffer32 FlashDmaBuf
        {
            get
            {
                // The DMA0 buffer, which CreateBuffers places at address 0 in BAR3 rather than
                // BAR0.
                return BuffersCommon[(int)ComCarrBuf.DMA0];
            }
        }
        public Buffer32 ABusBuf
        {
            get
            {
                return BuffersCommon[(int)ComCarrBuf.ABus];
            }
        }




        /// <summary>
        /// Not assigned anywhere in this class; it stays null unless a derived module sets it.
        /// </summary>
        public Reg32T<SlugFpgaVerBF> SlugFpgaVersion { get; protected set; }

        /// <summary>
        /// Runs from CreateCommonRegisters after the typed views exist; each accessor here throws
        /// if its view is null.
        /// </summary>
        protected virtual void IntializeEventRegs()
        {
            // Writes zero to the mask-set register, then all ones (-1 is 0xFFFFFFFF in 32 bits)
            // followed by zero to the mask-clear register, then all ones to Event.
            InterruptMaskSet.Write(0);
            InterruptMaskClr.Write(-1);
            InterruptMaskClr.Write(0);
            Event.Write(-1);
        }

        // if modules override calls with their own reg array parameters included
        // in the call, they must implement these method to call the CommonApply
        // method with all common reg arrays
        public virtual void ApplyCommonReg(IRegDriver driver, bool bForceApply)
        {
            // Timer is applied on every call, whatever overrides add around it.
            Timer.Apply(driver, bForceApply);    // always apply timer
        }

        public virtual void ApplyAllCommonReg(IRegDriver driver, bool bForceApply)
        {
            ApplyCommonReg(driver, bForceApply);
            // Applies only the slice of the common array from index Event to index IntMaskClr, so
            // registers outside that range are not written here.
            mModule.RegApply(driver, RegArrayCommon, (int)Agilent.ModularInstruments.Core.Module.eCommonReg.Event, (int)Agilent.ModularInstruments.Core.Module.eCommonReg.IntMaskClr, bForceApply);
        }

        public void ApplyCarrierRegs(bool bForceApply)
        {
            // Uses the module's own driver, then dispatches to the abstract overload that the
            // derived class supplies.
            ApplyCarrierRegs(mModule.RegDriver, bForceApply);
            // forward call
        }

        public abstract void ApplyCarrierRegs(IRegDriver driver, bool bForceApply);

        public abstract void ApplyPlugInRegs(IRegDriver driver, bool bForceApply);


        public virtual void ApplyAllRegs(IRegDriver driver, bool bForceApply)
        {
            // Order is common, common carrier, carrier, then plug-in; overrides that reorder these
            // change the sequence of hardware writes.
            ApplyAllCommonReg(driver, bForceApply);
            ApplyCommonCarrierRegs(driver, bForceApply);
            ApplyCarrierRegs(driver, bForceApply);
            ApplyPlugInRegs(driver, bForceApply);
        }

        public virtual void ApplyAllRegs(bool bForceApply)
        {
            // Passes a null driver down to every apply step; how RegApply treats null is up to the
            // module.
            ApplyAllRegs(null, bForceApply);
        }


        public virtual void ApplyCommonCarrierRegs(IRegDriver driver, bool bForceApply)
        {
            // The common carrier group is optional, so it is skipped when no derived class has set
            // it.
            if (RegArrayCommonCarrier != null)
            {
                mModule.RegApply(driver, RegArrayCommonCarrier, bForceApply);
            }
        }

        protected virtual void RefreshCommonReg()
        {
            // No null check, unlike the carrier refreshes; it assumes RegArrayCommon was built.
            mModule.RegRefresh(RegArrayCommon);
        }

        public virtual void RefreshCommonCarrierRegs()
        {
            if (RegArrayCommonCarrier != null)
            {
                mModule.RegRefresh(RegArrayCommonCarrier);
            }
        }


        public virtual void RefreshCarrierRegs()
        {
            if (RegArrayCarrier != null)
            {
                mModule.RegRefresh(RegArrayCarrier);
            }
        }

        public void RefreshPlugInRegs()
        {
            RefreshPlugInRegs(true);
        }

        /// <summary>
        /// With updateFromHardware true, the hardware shadows are updated first so the refresh that
        /// follows reads current values.
        /// </summary>
        public void RefreshPlugInRegs(bool updateFromHardware)
        {
            if (updateFromHardware == true)
            {
                UpdatePlugInRegistersFromHw();
            }
            // RegArrayPlugIn is not null-checked here, while the 64-bit plug-in array is.
            mModule.RegRefresh(RegArrayPlugIn);

            if (RegArrayPlugIn64 != null)
            {
                mModule.RegRefresh(RegArrayPlugIn64);
            }
        }

        /// <summary>
        /// Calls the no-argument RefreshPlugInRegs, which also triggers the hardware shadow update
        /// and its busy wait.
        /// </summary>
        public virtual void RefreshAllRegs()
        {
            RefreshCommonReg();
            RefreshCommonCarrierRegs();
            RefreshCarrierRegs();
            RefreshPlugInRegs();
        }
        /// <summary>
        /// With includePlugIn false, the plug-in refresh and its hardware shadow update are skipped
        /// entirely.
        /// </summary>
        public virtual void RefreshAllRegs(bool includePlugIn)
        {
            RefreshCommonReg();
            RefreshCommonCarrierRegs();
            RefreshCarrierRegs();
            if (includePlugIn == true)
                RefreshPlugInRegs();
        }

        public virtual void ApplyJtagRegs()
        {
            // Force-applies the JTAG slice from Header to IR using the RegApply overload that
            // takes no driver.
            mModule.RegApply(RegArrayJtag, (int)JtagReg.Header, (int)JtagReg.IR, true);
        }

        public virtual void UpdatePlugInRegistersFromHw()
        {
            // Command throws if the command view was never created; a null field means this
            // module's command layout has no shadow-read bit, so there is nothing to do.
            IBitField field = Command.Field(CommandBF.SlugRegRead);

            if (field == null)  
                return;

            // Starts the shadow update; the busy bit in Status is then polled until it reads 0.
            field.Write(1); // update reg shadows - init condition
            // Looked up once outside the loop; only its Read is repeated.
            IBitField slugShadowBusy = Status.Field(StatusBF.SlugShadowBusy);
            // Marks the start time so the loop can give up after half a second.
            HiPerfTimer.MarkTime();
            while (slugShadowBusy.Read() == 1)
            {
                // must read status registers to clear SLUG busy
                Thread.Sleep(0);
                // If the busy bit is still 1 after more than 0.5 seconds, the wait ends with a
                // ModuleCommunicationException.
                if (HiPerfTimer.ElapsedTime() > 0.5)
                {
                    throw new ModuleCommunicationException(
                        "PXIe module communications error: Register read failure.\n\r" +
                        "RFShadow registers failed to update  from Plug-in after .5 seconds.\n\r");
                }
            }
        }

        protected Buffer32 CreateBuffer(Type enumType, int enumIndex, int startAddr, int size)
        {
            // Default overload that places the buffer in BAR0.
            return CreateBuffer(enumType, enumIndex, startAddr, size, AddressSpace.BAR0);
        }

        internal Buffer32 CreateBuffer(Type enumType, int enumIndex, int startAddr, int size, AddressSpace bar)
        {
            // The name comes from the enum member and the module name, and the buffer uses the
            // module's current driver.
            return new Buffer32(RegFactory.NameCreator(enumType, enumIndex, mModuleName, "Buffer", false), bar, startAddr, size, mModule.RegDriver);
        }

        protected virtual void CreateBuffers()
        {
            // Fills the array in BAR0 at the fixed common addresses, except DMA0, which goes to
            // BAR3.
            Type buffType = typeof(ComCarrBuf);
            // Sized by the number of ComCarrBuf names, so any member not filled below is left as a
            // null entry.
            Buffer32[] bufArray = new Buffer32[Enum.GetNames(typeof(ComCarrBuf)).Length];
            bufArray[(int)ComCarrBuf.RFShadow] = CreateBuffer(buffType, (int)ComCarrBuf.RFShadow, (int)CommonRegAddr.RfShadowBufAddr, (int)BufferSize.RfShadow);
            bufArray[(int)ComCarrBuf.Flash] = CreateBuffer(buffType, (int)ComCarrBuf.Flash, (int)CommonRegAddr.FlashBufAddr, (int)BufferSize.Flash);
            bufArray[(int)ComCarrBuf.ABus] = CreateBuffer(buffType, (int)ComCarrBuf.ABus, (int)CommonRegAddr.ABusBufAddr, (int)BufferSize.ABus);
            bufArray[(int)ComCarrBuf.DMA0] = CreateBuffer(buffType, (int)ComCarrBuf.DMA0, 0, (int)BufferSize.DMA0, AddressSpace.BAR3);

            // Assigning through the property registers the buffers as the Buffers group.
            BuffersCommon = bufArray;
        }


        protected void VerifyBitFields(IRegister[] regArray)
        {
            // Null entries are skipped, so sparse register arrays are allowed.
            foreach (IRegister reg in regArray)
            {
                if (reg != null)
                    reg.VerifyBitFields(); // catch bad bit field specifications
            }
        }


        /// <summary>
        /// A null enum type selects the default enum and sets a flag; the inverted flag is passed
        /// as the second argument of each Reg32T, so the typed views know whether the caller
        /// supplied its own enum.
        /// </summary>
        protected virtual CommonRegDefs CreateRegisters(
            Type TEventBFenum, BitFieldDefBase[] BFDefs_Event,
            Type TStatusBFenum, BitFieldDefBase[] BFDefs_Status,
            Type TCmdBFenum, BitFieldDefBase[] BFDefs_Command,
            Type TTrigBFenum, BitFieldDefBase[] BFDefs_Trig,
            Type TTrigPxiBFenum, BitFieldDefBase[] BFDefs_TrigPxi,
            Type TVersionSlotBFenum, BitFieldDefBase[] BFDefs_VersionSlot,
            CommonRegAddr[] commonRegAddr
            )
        {
            // The driver is read once and shared by both register arrays built here.
            IRegDriver driver = mModule.RegDriver;
            RegFactory rf = new RegFactory(mModule, Reg32.ConstructReg);
            CommonRegDefs crd = null;

            // if null - set to default if known - otherwise derived module must provide definition
            bool useDefEventEnum = false;
            bool useDefStatusEnum = false;
            bool useDefCmdEnum = false;
            bool useDefTrigEnum = false;
            bool useDefTrigPxiEnum = false;
            bool useDefVersionSlotEnum = false;

            // Both trigger types fall back to TrigBF, so analog and backplane triggers share one
            // enum by default.
            if (TEventBFenum == null) { TEventBFenum = typeof(EventBF); useDefEventEnum = true; }
            if (TStatusBFenum == null) { TStatusBFenum = typeof(StatusBF); useDefStatusEnum = true; }
            if (TCmdBFenum == null) { TCmdBFenum = typeof(CommandBF); useDefCmdEnum = true; }
            if (TTrigBFenum == null) { TTrigBFenum = typeof(TrigBF); useDefTrigEnum = true; }
            if (TTrigPxiBFenum == null) { TTrigPxiBFenum = typeof(TrigBF); useDefTrigPxiEnum = true; }
            if (TVersionSlotBFenum == null) { TVersionSlotBFenum = typeof(VersionSlotBF); useDefVersionSlotEnum = true; }


            // The version/slot enum type is not passed here; its bit field defaults are taken from
            // crd further down.
            crd = new CommonRegDefs(TEventBFenum, TStatusBFenum, TCmdBFenum, TTrigBFenum, TTrigPxiBFenum, commonRegAddr);

            // For event, status and command, null definitions fall back to crd's defaults whatever
            // enum type was given.
            if (BFDefs_Event == null) BFDefs_Event = crd.BFdefs_Event;
            if (BFDefs_Status == null) BFDefs_Status = crd.BFdefs_Status;
            if (BFDefs_Command == null) BFDefs_Command = crd.BFdefs_Command;

            // For triggers and version/slot the fallback is allowed only with the default enum; a
            // custom enum with null definitions throws.
            if (BFDefs_Trig == null)
            {
                if (TTrigBFenum == typeof(TrigBF))
                    BFDefs_Trig = crd.BFDefsAnalogTrigger;
                else
                    throw new InternalApplicationException("unexpected trigger configuration.");
            }
            if (BFDefs_TrigPxi == null)
            {
                if (TTrigPxiBFenum == typeof(TrigBF))
                    BFDefs_TrigPxi = crd.BFDefsBackplaneTrigger;
                else
                    throw new InternalApplicationException("unexpected trigger configuration.");
            }

            if (BFDefs_VersionSlot == null)
            {
                if (TVersionSlotBFenum == typeof(VersionSlotBF))
                    BFDefs_VersionSlot = crd.BFdefs_VersionSlot;
                else
                    throw new ApplicationException("unexpected version/slot configuration");
            }


            // The array must be set first, because every GetRegCommon call below indexes
            // RegArrayCommon.
            RegArrayCommon = rf.CreateRegArray(crd.RegDefs_Common, typeof(eCommonReg), driver, mModuleName);
            // bit fields
            rf.CreateBitFields(crd.BFdefs_ComCarr, RegArrayCommon, mModuleName);
            // Trig1 and Trig2 take the analog trigger definitions; Trig3 to Trig7 take the
            // backplane ones.
            rf.CreateBitFields(BFDefs_Trig, GetRegCommon(eCommonReg.Trig1), mModuleName);
            rf.CreateBitFields(BFDefs_Trig, GetRegCommon(eCommonReg.Trig2), mModuleName);
            rf.CreateBitFields(BFDefs_TrigPxi, GetRegCommon(eCommonReg.Trig3), mModuleName);
            rf.CreateBitFields(BFDefs_TrigPxi, GetRegCommon(eCommonReg.Trig4), mModuleName);
            rf.CreateBitFields(BFDefs_TrigPxi, GetRegCommon(eCommonReg.Trig5), mModuleName);
            rf.CreateBitFields(BFDefs_TrigPxi, GetRegCommon(eCommonReg.Trig6), mModuleName);
            rf.CreateBitFields(BFDefs_TrigPxi, GetRegCommon(eCommonReg.Trig7), mModuleName);
            rf.CreateBitFields(BFDefs_VersionSlot, GetRegCommon(eCommonReg.VersionSlot), mModuleName);
            // One event definition set is reused for Event, IntMask, IntMaskSet, IntMaskClr and
            // IntEvent, so their bits line up.
            rf.CreateBitFields(BFDefs_Event, GetRegCommon(eCommonReg.Event), mModuleName);
            rf.CreateBitFields(BFDefs_Event, GetRegCommon(eCommonReg.IntMask), mModuleName);
            rf.CreateBitFields(BFDefs_Event, GetRegCommon(eCommonReg.IntMaskSet), mModuleName);
            rf.CreateBitFields(BFDefs_Event, GetRegCommon(eCommonReg.IntMaskClr), mModuleName);
            rf.CreateBitFields(BFDefs_Event, GetRegCommon(eCommonReg.IntEvent), mModuleName);

            rf.CreateBitFields(BFDefs_Command, GetRegCommon(eCommonReg.Command), mModuleName);
            rf.CreateBitFields(BFDefs_Status, GetRegCommon(eCommonReg.Status), mModuleName);

            // Checked only after every bit field set is attached, so one pass covers the shared
            // and the per-register definitions.
            VerifyBitFields(RegArrayCommon);

            // The JTAG group is built and checked the same way, with its own enum and definitions.
            RegArrayJtag = rf.CreateRegArray(crd.RegDefs_JTAG, typeof(JtagReg), driver, mModuleName);
            rf.CreateBitFields(crd.BFdefs_JTag, RegArrayJtag, mModuleName);
            VerifyBitFields(RegArrayJtag);

            // The Reg32T views wrap entries that already exist in RegArrayCommon, so they are
            // built only after that array is filled.
            mRegCommand = new Reg32T<CommandBF>(GetRegCommon(eCommonReg.Command), !useDefCmdEnum);
            // check availability of defined common registers for optionally custom defined module
            mRegIntMaskClr = new Reg32T<EventBF>(GetRegCommon(eCommonReg.IntMaskClr), !useDefEventEnum);
            mRegIntMaskSet = new Reg32T<EventBF>(GetRegCommon(eCommonReg.IntMaskSet), !useDefEventEnum);
            mRegInterruptMask = new Reg32T<EventBF>(GetRegCommon(eCommonReg.IntMask), !useDefEventEnum);
            mRegEvent = new Reg32T<EventBF>(GetRegCommon(eCommonReg.Event), !useDefEventEnum);
            mRegCommand = new Reg32T<CommandBF>(GetRegCommon(eCommonReg.Command), !useDefCmdEnum);
            mRegStatus = new Reg32T<StatusBF>(GetRegCommon(eCommonReg.Status), !useDefStatusEnum);
            // These views are built without the custom flag, because their enums have no caller
            // override.
            mRegABusSmplPer = new Reg32T<ABusSmplPerBF>(GetRegCommon(eCommonReg.ABusSmplPer));
            mRegABusCntrl = new Reg32T<ABusCntrlBF>(GetRegCommon(eCommonReg.ABusCntrl));
            mRegTrigThrshHld1 = new Reg32T<TrigThreshldBF>(GetRegCommon(eCommonReg.Trig1Threshold));
            mRegTrigThrshHld2 = new Reg32T<TrigThreshldBF>(GetRegCommon(eCommonReg.Trig2Threshold));

            mRegTrigger1 = new Reg32T<TrigBF>(GetRegCommon(eCommonReg.Trig1), !useDefTrigEnum);
            mRegTrigger2 = new Reg32T<TrigBF>(GetRegCommon(eCommonReg.Trig2), !useDefTrigEnum);
            mRegTrigger3 = new Reg32T<TrigBF>(GetRegCommon(eCommonReg.Trig3), !useDefTrigPxiEnum);
            mRegTrigger4 = new Reg32T<TrigBF>(GetRegCommon(eCommonReg.Trig4), !useDefTrigPxiEnum);
            mRegTrigger5 = new Reg32T<TrigBF>(GetRegCommon(eCommonReg.Trig5), !useDefTrigPxiEnum);
            mRegTrigger6 = new Reg32T<TrigBF>(GetRegCommon(eCommonReg.Trig6), !useDefTrigPxiEnum);
            mRegTrigger7 = new Reg32T<TrigBF>(GetRegCommon(eCommonReg.Trig7), !useDefTrigPxiEnum);
            mRegTrigDirTerm = new Reg32T<TrigDirectionTermBF>(GetRegCommon(eCommonReg.TrigDirectionTerm));
            // Kept as the raw Reg32 from the array with no typed wrapper.
            mRegFlashLength = GetRegCommon(eCommonReg.FlashLength);
            mRegFlashCmd = new Reg32T<FlashCmdBF>(GetRegCommon(eCommonReg.FlashCmd));
            mRegVersionSlot = new Reg32T<VersionSlotBF>(GetRegCommon(eCommonReg.VersionSlot), !useDefVersionSlotEnum);

            return crd;
        }

        protected virtual int FpgaVersion
        {
            get
            {
                // Reads the hardware directly at the version/slot offset, bypassing any shadow, so
                // it works before the register arrays exist.
                int vsWord = mModule.ReadOffsetBAR0((int)CommonRegAddr.VersionSlotReg);
                // Keeps the upper 16 bits; a word with its top bit set gives a negative result,
                // because the shift keeps the sign.
                return vsWord >> 16;
            }
        }

        protected CommonRegDefs CreateCommonRegisters(
            Type TErrorBFenum, BitFieldDefBase[] BFDefs_Error,
            Type TEventBFenum, BitFieldDefBase[] BFDefs_Event,
            Type TStatusBFenum, BitFieldDefBase[] BFDefs_Status,
            Type TCmdBFenum, BitFieldDefBase[] BFDefs_Cmd,
            Type TTrigBFenum, BitFieldDefBase[] BFDefs_Trig,
            Type TTrigPxiBFenum, BitFieldDefBase[] BFDefs_TrigPxi,
            Type TVersionSlotBFenum, BitFieldDefBase[] BFDefs_VersionSlot,
            CommonRegAddr[] commonRegAddr)
        {
            // Buffers are created before the registers and before the event registers are written.
            CreateBuffers();    // initialize buffer size before registers are created
            CommonRegDefs crd = CreateRegisters(TEventBFenum, BFDefs_Event, TStatusBFenum, BFDefs_Status, TCmdBFenum, BFDefs_Cmd, TTrigBFenum, BFDefs_Trig, TTrigPxiBFenum, BFDefs_TrigPxi, TVersionSlotBFenum, BFDefs_VersionSlot, commonRegAddr);
            // Has to come after CreateRegisters, because the event accessors throw while their
            // views are null.
            IntializeEventRegs();

            return crd;
        }

    }
}
