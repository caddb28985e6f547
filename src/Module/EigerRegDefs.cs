using Agilent.ModularInstruments.Core.Register;

namespace Agilent.ModularInstruments.Core.Module
{
    /// <summary>
    /// Holds the carrier register tables: the offset of each register, the bit-field layouts, and
    /// the error flag fields. RegDefs is built once per instance, in the constructor.
    /// </summary>
    public class EigerRegDefs
    {
        /// <summary>
        /// Indexed by (int)EigerCarrierReg and holds each register's offset. It is null until
        /// CreateRegAddrArray runs.
        /// </summary>
        private int[] regAddr;


        /// <summary>
        /// Builds the lookup from register enum to offset that BARoff uses. It throws a plain
        /// System.Exception when the number of entries does not match the number of enum members.
        /// </summary>
        private void CreateRegAddrArray(EigerRegAddr[] eigerRegAddr)
        {
            // The count must equal the number of names in EigerCarrierReg, so each enum member is
            // expected to appear once. A duplicated entry still passes this check, because only
            // the length is compared. If a member is duplicated, the later address overwrites the
            // earlier one. A member left out then keeps address 0 in regAddr.
            if (eigerRegAddr.Length != System.Enum.GetNames(typeof(EigerCarrierReg)).Length)
                throw new System.Exception("insufficient register addresses passed in.");

            // The array is sized from the input length. After the check above, this equals the
            // number of enum members, so every enum index has a slot.
            regAddr = new int[eigerRegAddr.Length];
            // Each address is stored at the slot given by its enum value, not by its position in
            // the input. This makes the order of the table free. It does assume the enum values
            // run from 0 to Length - 1. A value outside that range throws IndexOutOfRangeException
            // here.
            foreach (EigerRegAddr re in eigerRegAddr)
                regAddr[(int)re.eRegEnum] = re.addr;
        }

        /// <summary>
        /// Returns the offset recorded for reg. This only works after CreateRegAddrArray has filled
        /// regAddr.
        /// </summary>
        private int BARoff(EigerCarrierReg reg) { return regAddr[(int)reg]; }

        /// <summary>
        /// The RegDef receives both the enum's integer value and the looked-up offset. Two
        /// registers sharing an offset therefore still have distinct ids.
        /// </summary>
        private RegDef DefineReg(EigerCarrierReg reg, System.Type BFenum, RegType regType) 
        { return new RegDef((int)reg, BARoff(reg), BFenum, regType); }

        /// <summary>
        /// Registers that are given no access type default to RegType.ReadWrite.
        /// </summary>
        private RegDef DefineReg(EigerCarrierReg reg, System.Type BFenum) 
        { return DefineReg(reg, BFenum, RegType.ReadWrite); }

        /// <summary>
        /// Maps each carrier register to its offset. Equal offsets are allowed: 0x300 appears three
        /// times and 0x30C twice, for registers that differ in access type. The table must list
        /// every EigerCarrierReg member, or the constructor throws.
        /// </summary>
        public static readonly EigerRegAddr[] EigerRegAddr =
        {
            new EigerRegAddr( EigerCarrierReg.ModeAndControl1,                  0x300 ),
            new EigerRegAddr( EigerCarrierReg.ControlStatus1,                   0x300 ),
            new EigerRegAddr( EigerCarrierReg.SpecialCommand4,                  0x30C ),
            new EigerRegAddr( EigerCarrierReg.MainControlDeviceVersionNumber4,  0x30C ),
            new EigerRegAddr( EigerCarrierReg.MainControl13,                    0x330 ),
            new EigerRegAddr( EigerCarrierReg.MainBoardPowerControl,            0x334 ),
            new EigerRegAddr( EigerCarrierReg.ExternalOffsetLevel,              0xA18 ),
            new EigerRegAddr( EigerCarrierReg.ExternalClockLevel,               0xA38 ),
            new EigerRegAddr( EigerCarrierReg.MezzJtag,                         0xB10 ),
            new EigerRegAddr( EigerCarrierReg.EepromSpi,                        0xB14 ),
            new EigerRegAddr( EigerCarrierReg.IntRefVcDac,                      0xB18 ),
            new EigerRegAddr( EigerCarrierReg.TbDevicesControlsStatus,          0xB34 ),
            new EigerRegAddr( EigerCarrierReg.F00IndBufId,                       0x8008 ),
            new EigerRegAddr( EigerCarrierReg.FirmwareVersion,                   0x8014 ),
            new EigerRegAddr( EigerCarrierReg.F00LbTimeout,                      0x8050 ),
            new EigerRegAddr( EigerCarrierReg.F00DmaTimeout,                     0x8054 ),
            new EigerRegAddr( EigerCarrierReg.VoltageMonitoringReset,           0x8100 ),
            new EigerRegAddr( EigerCarrierReg.VoltageMonitoringAveraging,       0x8104 ),
            new EigerRegAddr( EigerCarrierReg.VoltageMonitoringUnipolarSetup,   0x8108 ),
            new EigerRegAddr( EigerCarrierReg.VoltageMonitoringBipolarSetup,    0x810C ),
            new EigerRegAddr( EigerCarrierReg.VoltageMonitoringConversion,      0x8110 ),
            new EigerRegAddr( EigerCarrierReg.F00SysMon,                       0x8E00 ),
            new EigerRegAddr( EigerCarrierReg.F00SysMonConfig0,                0x8F04 ),
            new EigerRegAddr( EigerCarrierReg.F00SysMonConfig1,                0x8F08 ),
            new EigerRegAddr( EigerCarrierReg.F00SysMonConfig2,                0x8F0C ),
            new EigerRegAddr( EigerCarrierReg.F00SysMonSeq0,                   0x8F24 ),
            new EigerRegAddr( EigerCarrierReg.F00SysMonSeq1,                   0x8F28 ),
            new EigerRegAddr( EigerCarrierReg.F00SysMonAlarm3OtUpper,          0x8F50 ),
            new EigerRegAddr( EigerCarrierReg.F00SysMonAlarm7OtLower,          0x8F60 ),
            new EigerRegAddr( EigerCarrierReg.Command,                         0x300 ),
            new EigerRegAddr( EigerCarrierReg.FlashLength,                     0x57f8 ),
            new EigerRegAddr( EigerCarrierReg.FlashCmd,                        0x57fc )
        };

        /// <summary>
        /// This has one entry per register, in the order listed in the constructor, and is set only
        /// there.
        /// </summary>
        public readonly RegDef[] RegDefs;

        // JTAG
        public const int ENABLE_JTAG = 0x2;
        /// <summary>
        /// The JTAG enable value sets bit 1 (0x2); disable writes 0.
        /// </summary>
        public const int DISABLE_JTAG = 0x0;

        /// <summary>
        /// Error flags for warm-up and self-test, listed from the highest flag down to the Self
        /// Test Error at 0. The first entry is built with three arguments and the rest with two.
        /// </summary>
        public readonly BitFieldDefBase[] BFdefs_Error =
        {
            new BitFieldDefBase(8, 1, 7),// Warm-up Time Error7     CW_MARGIN
            new BitFieldDefBase(7, 7),  // Warm-up Time Error6      TBENO
            new BitFieldDefBase(6, 6),  // Warm-up Time Error5      TB0VREG EN
            new BitFieldDefBase(5, 5),  // Warm-up Time Error4      FILTER-MOD
            new BitFieldDefBase(4, 4),  // Warm-up Time Error3      PLLDAC+wfg PLL
            new BitFieldDefBase(3, 3),  // Warm-up Time Error2      AD9914
            new BitFieldDefBase(2, 2),  // Warm-up Time Error1      +5VB
            new BitFieldDefBase(1, 1),  // Warm-up Time Error0      +5V
            new BitFieldDefBase(0, 0)   // Self Test Error
    };

        /// <summary>
        /// Bit-field layouts, grouped by the first argument. Within a group, the second argument
        /// numbers the fields. Fields built with a single bit position cover one bit, and those
        /// built with two positions cover an inclusive range. For example, 0, 19, 22 spans four
        /// bits.
        /// </summary>
        public readonly BitFieldDef[] BFdefs =
//--------- F04 FPGA Register ----------
        {
        new BitFieldDef(  0,  0,  0, 15), //Cal setting byte Low
        new BitFieldDef(  0,  1, 16), //Hi current settingbit          HiCSET  
        new BitFieldDef(  0,  2, 17), //Output DC offset0x800000 GainAdj0bit  OffsetBit
        new BitFieldDef(  0,  3, 18),  //Dputy/phase=0/360           Duty/Ph=0b Dutybit

        new BitFieldDef(  0,  4, 19, 22), //Calibration stage       CalStgbit
        new BitFieldDef(  0,  5, 23), //Calibration stageC23       CalStg_EN  
        new BitFieldDef(  0,  6, 24), //Voltage Range control –      VRCbit
        new BitFieldDef(  0,  7, 25, 31), //Cal setting byte Hi

        new BitFieldDef(  1,  0,  0, 15), //Amplitude Gain Setting              AmpBit
        new BitFieldDef(  1,  1, 16), //Relay Control    Relay+3.5V  Rlay
        new BitFieldDef(  1,  2, 17), //Relay Control    Relay-5V    Rlay
        new BitFieldDef(  1,  3, 18), //Relay Control    Relay-14V   Rlay
        new BitFieldDef(  1,  4, 19, 24), //Amplitude calibrationAmpCalByt

        new BitFieldDef(  1,  5, 25), //Amplitude control InternalAmpE
        new BitFieldDef(  1,  6, 26), //Amp Calibration Control             AmpCalE
        new BitFieldDef(  1,  7, 27, 31), //Voltage Range control –      VRCbit

        new BitFieldDef(  2,  0,  0, 16), //Constant Calibration data  OffsetCalAmp
        new BitFieldDef(  2,  1, 17), //UseOffsetBit UseOffset
        new BitFieldDef(  2,  2, 18), //Modefied andPRG select       AsOff
        new BitFieldDef(  2,  3, 19, 20), //Offset Calibration SettingOffsetCalRB

        new BitFieldDef(  2,  4, 21), //Calibrationpolarity     OffsetCalPol  
        new BitFieldDef(  2,  5, 22, 31), //Relay andvoltage range    RPC
   
        new BitFieldDef(    3, 0,  0,  3), // Relay Fuse Protect
        new BitFieldDef(    3, 1,  4,  7), // Voltage Gain Control
        new BitFieldDef(    3, 2,  8, 12),  // Relay
        new BitFieldDef(    3, 3, 13, 15), // Amp Gain
        new BitFieldDef(    3, 4, 16, 23), // PO Level Control
        new BitFieldDef(    3, 5, 24, 31), // LicCnt


        new BitFieldDef(    4, 0,  0, 31), //STATE MAX   
        new BitFieldDef(    5, 0,  0), // AmpE PROTECT?
        new BitFieldDef(    5, 1,  1), // AmpK
        new BitFieldDef(    5, 2,  2, 3), // AmpK
        new BitFieldDef(    5, 3,  4), // OPEN Mode
        new BitFieldDef(    5, 4,  5), // AUX OUT

        new BitFieldDef(    5, 5,  6,  8), // AmpFuseRearyProtect
        new BitFieldDef(    5, 6,  9), // R3K
        new BitFieldDef(    5, 7, 10), // R5v
        new BitFieldDef(    5, 8, 11), // R20v
        new BitFieldDef(    5, 9, 12, 31), // AmpFuseProtect


        //EM_Type2TestCommCqPo
        //EM_Type2TestCommCqPoAmp
        new BitFieldDef(    7, 0,  0, 31), //Standby level

        new BitFieldDef(  8, 0,  0, 15), //Change frequency divide number     Difinc[15:0] 
        new BitFieldDef(  8, 1, 16), //                                                    Int_Add      
        new BitFieldDef(  8, 2, 17), //                                                    Int_Sub      
        new BitFieldDef(  8, 3, 18), //Linear SweepSWP On/Off               SWP_ON       
        new BitFieldDef(  8, 4, 19), //                                                    DirF         
        new BitFieldDef(  8, 5, 20, 23), //                                                    F_Sts        
        new BitFieldDef(  8, 6, 24, 31), //Hold Timer set valueHtmr_SetInt   

        new BitFieldDef(  9, 0,  0, 15), //Change frequency divide number     Difinc[15:0] 
        new BitFieldDef(  9, 1, 16), //                                                    Int_Add      
        new BitFieldDef(  9, 2, 17), //                                                    Int_Sub      
        new BitFieldDef(  9, 3, 18), //Linear SweepSWP On/Off               SWP_ON       
        new BitFieldDef(  9, 4, 19), //                                                    DirF         
        new BitFieldDef(  9, 5, 20, 23), //                                                    F_Sts        
        new BitFieldDef(  9, 6, 24, 31), //Hold Timer set valueHtmr_SetInt   


        new BitFieldDef(  10, 0,  0, 19), //Linear sweep mode   
        new BitFieldDef(  10, 1,  20, 31),// user define mode

        new BitFieldDef(  11, 0,  0, 23), //Standby level    Idata[23:0]
        new BitFieldDef(  11, 1,  24), //PO Control       PO 
        new BitFieldDef(  11, 2,  25), //Main Frt On      Pwr
        new BitFieldDef(  11, 3,  26), //Amp Frt output   FrtW
        new BitFieldDef(  11, 4,  27), //Amp Main On      Al_Mnl
        new BitFieldDef(  11, 5,  28), //Amp Frt On       Frt_ON
        new BitFieldDef(  11, 6,  29, 31), //Relay and Io controlRIC

        //--------- F04 Misc FPGA Register ----------
        //EM_HrdWareVersion Version
        new BitFieldDef(    12, 0, 0,  7), // VersionMisc

        new BitFieldDef(    13, 0, 0,  7), // SetCmplePO  
        new BitFieldDef(    13, 1, 8, 11), // SetComplAmp 
        new BitFieldDef(    13, 2, 12, 15), // SetCompleFreq
        new BitFieldDef(    13, 3, 16, 31), // CalCount

        new BitFieldDef(  14, 0, 0,  7), //CAN ERROR FRAG

        new BitFieldDef(    15, 0,  0,  7), // SweepStatusPlace

        new BitFieldDef(  16,0,  0, 23), // TimeCnt
        new BitFieldDef(  16,1,  24, 26), // StatePCont_B
        new BitFieldDef(  16,2,  27), // Trigger_Wait
        new BitFieldDef(  16,3,  28, 31), // StateFreq_9bt

        new BitFieldDef(  17,0,  0, 23), // TimeCntDaMC     
        new BitFieldDef(  17,1,  24, 25), // PowBlock        
        new BitFieldDef(  17,2,  26, 27), // StateFreq_AmpRB 
        new BitFieldDef(  17,3,  28), // Amp_BusyW       
        new BitFieldDef(  17,4,  28, 31), // TimeLen         

        //EM_CounterValue
        new BitFieldDef(    18,0, 0,  15), //Cal Count 
        new BitFieldDef(    18,1, 16), //SINconvRun      
        new BitFieldDef(    18,2, 17), //SINconvrun SelA 
        new BitFieldDef(    18,3, 18), //AutoCalStart    
        new BitFieldDef(    18,4, 19), //AutoCalend      
        new BitFieldDef(    18,5, 20), //CalCoutKeep     
        new BitFieldDef(    18,6, 21), //TrgTimeStart    
        new BitFieldDef(    18,7, 22), //R7FIrqStart     
        new BitFieldDef(    18,8, 23), //SINtoPCWa       
        new BitFieldDef(    18,9, 24, 25), //InitState       
        new BitFieldDef(    18,10, 26, 27), //CtrlVer         
        new BitFieldDef(    18,11, 28, 29), //VOC positon     
        new BitFieldDef(    18,12, 30, 31), //FrontVer        

        new BitFieldDef(    19, 0,  0, 15), //Cal Count 
        new BitFieldDef(    19, 1, 16), //SINconvRun      
        new BitFieldDef(    19, 2, 17), //SINconvrun SelA
        new BitFieldDef(    19, 3, 18), //AutoCalStart    
        new BitFieldDef(    19, 4, 19), //AutoCalend      
        new BitFieldDef(    19, 5, 20), //CalCoutKeep     
        new BitFieldDef(    19, 6, 21), //TrgTimeStart    
        new BitFieldDef(    19, 7, 22), //R7FIrqStart     
        new BitFieldDef(    19, 8, 23), //SINtoPCWa       
        new BitFieldDef(    19, 9, 24, 25), //InitState       
        new BitFieldDef(    19,10, 26, 27), //CtrlVer         
        new BitFieldDef(    19,11, 28, 29), //VOC positon     
        new BitFieldDef(    19,12, 30, 31), //FrontVer

        //--------- IPS FPGA Register ----------

        //EM_TrigSetPosIPS
        new BitFieldDef(  20,0,        0), //OFFSw           
        new BitFieldDef(  20,1,      1, 9), //Trigger DELAY   
        new BitFieldDef(  20,2,   10, 19), //Before Waveform 
        new BitFieldDef(  20,3,   20, 23), //TrigSet1BW      
        new BitFieldDef(  20,4,     24), //LD Ctrl
        new BitFieldDef(  20,5,   25, 26), //TrgSw           
        new BitFieldDef(  20,6,   27, 30), //WidthIPser      
        new BitFieldDef(  20,7,      31), //Period_ON       

        new BitFieldDef(   21, 0,  0), //TrigSetCmpl     

        new BitFieldDef(   22, 0,  0), //PROTECT         

        new BitFieldDef(   23, 0,  0), //OPEN STATE      

        new BitFieldDef(   24, 0,  0), //OPEN STATE      

        new BitFieldDef(   25, 0,  0), //Change complete 

        new BitFieldDef(   26, 0,  0), //Sweep Hold Enable
        new BitFieldDef(   27, 0,  0), // Amp side only

        new BitFieldDef(   28, 0,  0), // GPIB AD5V

        new BitFieldDef(   29, 1,  0), // GPIB EM_Relay_Word0CH1
        new BitFieldDef(   29, 2,  1), // GPIB EM_Relay_Word0CH2
        new BitFieldDef(   29, 3,  2), // GPIB EM_Relay_Word1
        new BitFieldDef(   29, 4,  0, 2), // GPIB EM_Relay_Bit
        new BitFieldDef(   29, 0,  3), // GPIB EM_Com_Mode_SW        
        new BitFieldDef(   29, 5,  4), // GPIB EM_Ach2_Type_sw
        new BitFieldDef(   29, 6,  31),
// ESC HOLD, HIZ State Readback EM_PowerOff_Plus_NG

        new BitFieldDef(  31, 0, 28, 30), //Hold timer count value  
        new BitFieldDef(  31, 1,  0, 23), //Standby value           
        new BitFieldDef(  31, 2,    24), //Hold value              
    };

        /// <summary>
        /// Builds the address lookup first, then the register definitions that read from it.
        /// </summary>
        public EigerRegDefs()
        {
            // This call must run before RegDefs is built. DefineReg reads regAddr through BARoff,
            // and regAddr is still null until this call fills it. Reversing the two steps would
            // throw NullReferenceException.
            CreateRegAddrArray(EigerRegAddr);

            // Several registers share one address with different access types. ModeAndControl1 is
            // write-only, ControlStatus1 is read-only and Command is a command register, all at
            // 0x300. SpecialCommand4 (write-only) and MainControlDeviceVersionNumber4 (read-only)
            // both sit at 0x30C. The RegType given here is what tells these pairs apart, so
            // changing it changes which view a read or write reaches.
            RegDefs = new RegDef[]
            {
                DefineReg( EigerCarrierReg.ModeAndControl1,                 typeof(ModeAndControl1BF),                 RegType.WriteOnly ),
                DefineReg( EigerCarrierReg.ControlStatus1,                  typeof(ControlStatus1BF),                  RegType.ReadOnly ),
                DefineReg( EigerCarrierReg.SpecialCommand4,                 typeof(SpecialCommand4BF),                 RegType.WriteOnly ),
                DefineReg( EigerCarrierReg.MainControlDeviceVersionNumber4, typeof(MainControlDeviceVersionNumber4BF), RegType.ReadOnly ),
                DefineReg( EigerCarrierReg.MainControl13,                   typeof(MainControl13BF) ),
                DefineReg( EigerCarrierReg.MainBoardPowerControl,           typeof(MainBoardPowerControlBF) ),
                DefineReg( EigerCarrierReg.ExternalOffsetLevel,             typeof(ExternalOffsetLevelBF) ),
                DefineReg( EigerCarrierReg.ExternalClockLevel,              typeof(ExternalClockLevelBF) ),
                DefineReg( EigerCarrierReg.MezzJtag,                        typeof(MezzJtagBF) ),
                DefineReg( EigerCarrierReg.EepromSpi,                       typeof(EepromSpiBF) ),
                DefineReg( EigerCarrierReg.IntRefVcDac,                     typeof(IntRefVcDacBF),                     RegType.WriteOnly ),
                DefineReg( EigerCarrierReg.TbDevicesControlsStatus,         typeof(TbDevicesControlsStatusBF),         RegType.WriteOnly ),
                DefineReg( EigerCarrierReg.F00IndBufId,                     typeof(F00IndBufIdBF) ),
                DefineReg( EigerCarrierReg.FirmwareVersion,                 typeof(FirmwareVersionBF) ),
                DefineReg( EigerCarrierReg.F00LbTimeout,                    typeof(F00LbTimeoutBF) ),
                DefineReg( EigerCarrierReg.F00DmaTimeout,                   typeof(F00DmaTimeoutBF) ),
                DefineReg( EigerCarrierReg.VoltageMonitoringReset,          typeof(VoltageMonitoringResetBF),          RegType.WriteOnly ),
                DefineReg( EigerCarrierReg.VoltageMonitoringAveraging,      typeof(VoltageMonitoringAveragingBF),      RegType.WriteOnly ),
                DefineReg( EigerCarrierReg.VoltageMonitoringUnipolarSetup,  typeof(VoltageMonitoringUnipolarSetupBF),  RegType.WriteOnly ),
                DefineReg( EigerCarrierReg.VoltageMonitoringBipolarSetup,   typeof(VoltageMonitoringBipolarSetupBF),   RegType.WriteOnly ),
                DefineReg( EigerCarrierReg.VoltageMonitoringConversion,     typeof(VoltageMonitoringConversionBF),     RegType.ReadWrite ),
                DefineReg( EigerCarrierReg.F00SysMon,                       typeof(F00SysMonBF) ),
                DefineReg( EigerCarrierReg.F00SysMonConfig0,                typeof(F00SysMonConfig0BF) ),
                DefineReg( EigerCarrierReg.F00SysMonConfig1,                typeof(F00SysMonConfig1BF) ),
                DefineReg( EigerCarrierReg.F00SysMonConfig2,                typeof(F00SysMonConfig2BF) ),
                DefineReg( EigerCarrierReg.F00SysMonSeq0,                   typeof(F00SysMonSeq0BF) ),
                DefineReg( EigerCarrierReg.F00SysMonSeq1,                   typeof(F00SysMonSeq1BF) ),
                DefineReg( EigerCarrierReg.F00SysMonAlarm3OtUpper,          typeof(F00SysMonAlarm3OtUpperBF) ),
                DefineReg( EigerCarrierReg.F00SysMonAlarm7OtLower,          typeof(F00SysMonAlarm7OtLowerBF) ),
                DefineReg( EigerCarrierReg.Command,                         typeof(CommandBF),                         RegType.Command ),
                DefineReg( EigerCarrierReg.FlashLength,                     null,                                      RegType.Flash ),
                DefineReg( EigerCarrierReg.FlashCmd,                        typeof(FlashCmdBF),                        RegType.Flash )
            };
        }
    }
}
