/*
 * Holds the numbers the module drivers share with hardware: module device IDs and firmware board
 * IDs, board indexes, and register indexes for the common carrier and the Eiger carrier. It also
 * holds per-register bit-field indexes (the BF enums) and flag sets for events, errors and debug
 * triggers. Most BF enums take implicit values 0, 1, 2 in declaration order, so a member's value
 * is its field position, and inserting or reordering members renumbers everything after them.
 * Reserved members exist to hold positions. Flag enums instead carry bit masks that combine with
 * |.
 */
using System;
using System.Reflection;

namespace Agilent.ModularInstruments.Core.Module
{
    #region Module Enumerations
    /// <summary>
    /// Identifies the supported modules.
    /// </summary>
    public enum ModuleNameDeviceID
    {
        // modules
        M0001A_MockModule = 0x0001,
        /// <summary>
        /// The firmware board numbers in these comments are the BoardID_PlugIn values, so keep the
        /// two enums in step when a module is added.
        /// </summary>
        M9301A_Synthesizer = 0x1231,  // BoardID  2 in firmware (BoardID_PlugIn.M9301A_Synthesizer  2)
        M9310A_RFOutput = 0x1232,  // BoardID  3 in firmware (BoardID_PlugIn.M9310A_RFOutput   3)
        M9311A_Modulator = 0x1233,  // BoardID  5 in firmware (BoardID_PlugIn.M9311A_Modulator   5)

        M9300A_Reference = 0x1239,  // BoardID  6 in firmware (BoardID_PlugIn.M9300A_Reference   6)
        M9350A_DownConverter = 0x123A,  // BoardID  8 in firmware (BoardID_PlugIn.M9350A_DownConverter   8)
        M9214A_Digitizer = 0x123B,

        M9305A_DigitalSynthesizer = 0x1289,  // Digital Synthesizer Module
        M9306A_LOCleanup = 0x128A,  // LO Cleanup Module
        M9307A_FrequencyMultiplier = 0x128B,  // Frequency Multiplier Module
        M9308A_Synthesizer = 0x12C3,	// mmWave Synthesizer
        M9312A_SourceOutput = 0x128C,	// Microwave: BoardID 18 in firmware (BoardID_PlugIn.M9312A_SourceOutput 18)
        /// <summary>
        /// BoardID_PlugIn names this module M9313A_Upconverter, so matching members of the two
        /// enums by name, for example with Enum.Parse, fails for it.
        /// </summary>
        M9313A_WidebandUpConverter = 0x128D,	// M9313 mmWave Upconverter
        M9304A_ClockGenerator = 0x1290,  // Clock Synthesizer Module

        M9365A_WidebandDownConverter = 0x12A0,  // M9365A Wideband Down Converter Module

        M9403A_OpticalTransmitter = 0x1298,  // Mixed-Signal IQ Tx Module
        M9404A_OpticalReceiver = 0x1299,  // Mixed-Signal IQ Rx Module
        M9405A_Amplifier = 0x129A,  // Amplifier Module
        M9406A_OpticalConverter = 0x129B,  // Optical Converter Module
        M9407A_QuadOpticalConverter = 0x129C, // q-band optical converter
        M9408A_DualReflectometer = 0x129D, 	// reflectometer

        // Modular
        CornerstoneDevKit = 0x1237,
        Cornerstone = 0x12A3,

        // M943xX
        M943xR_Receiver = 0x12C8,
        M943xS_Source = 0x12C9,

        M9420AR_Receiver = 0x12DD,
        M9420AS_Source = 0x12DE,

        M9421AR_Receiver = 0x1307,
        M9421AS_Source = 0x1308,
    }
    #endregion

    #region Board enumerations
    /// <summary>
    /// Use this to index into the ModularBoards[] elements.
    /// Not all modules will implement the full array of Boards
    /// </summary>
    public enum CommonBoardIndex
    {
        Carrier = 0, // This index access the carrier board class
        PlugIn = 1,  // This index access the plugin board class
    }
    #endregion

    #region Register Mapping

    /// <summary>
    /// Register indexes 0 to 8 follow declaration order. For example, PLDADma1Cntrl4 is index 6,
    /// and its bit fields are the Dma1Cntrl4BF indexes declared next.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum CommonCarrReg
    {
        PwrCntrl,			// same name and position as Common Carr Write
        FpgaReconfig,
        PLDADma1PCIAddrLow,
        PLDADma1PCIAddrHigh,
        PLDADma1LocalAddr,
        PLDADma1XfrSize,
        PLDADma1Cntrl4,		// named PLDADma1Cntrl4 to distinguish from PLDADma2Cntrl4
        PLDADma1Status,		// named PLDADma1Status to distinguish from PLDADma2Status
        PLDADma1Count,
        // The power-on/off and power-monitor registers take the slots the DMA registers leave.
        Tx1_Ppp = PLDADma1PCIAddrLow,
        Tx2_Ppp = PLDADma1PCIAddrHigh,
        Tx3_Ppp = PLDADma1LocalAddr,
        Tx4_Ppp = PLDADma1XfrSize,
        Tx5_Ppp = PLDADma1Status,
        P5_vCur = PLDADma1Count,
    }

    // PLDADma1Cntrl4 Register Bit Field Definitions
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum Dma1Cntrl4BF
    {
        Dma1Bar = 0,
        Dma1Type = 1,
        Dma1Direction = 2,
        Dma1ScatterGather = 3,
        Dma1Abort = 4,
        Dma1Start = 5,
        // Field names by bit (OperCode spans bits 5 to 7).
        OperCode = 5,
        ByteOrder = 4,
        Source = 3,
        Sign = 2,
        Busy = 1,
        TypeCntrl = 0,
    }

    /// <summary>
    /// The unchecked cast is required because 0x80000000 is a uint literal above int.MaxValue; the
    /// result is int.MinValue, the top bit of a 32-bit word. Commands.UserEvent differs from
    /// EventBits.UserEvent (0x1000) and from CommandBF.UserEvent (index 6), so the three are not
    /// interchangeable.
    /// </summary>
    [Flags]
    public enum Commands
    {
        UserEvent = unchecked((int)0x80000000),
    };

    // CommonCarr Write Command Bit Field Definitions
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum CommandBF
    {
        SlugRegRead = 0,	// state of SlugAddr
        ABusNext = 1,
        ABusStart = 2,	// params in ABusSmplPer, ABusCntrl, ABusBufIndexStop
        ABusAbort = 3,
        ABusCtrl = 4,	// arm or disarm A-Bus.  Arm uses BufIndex as TrigPos
        CmdAbort = 5,   // turns off LEDflash
        UserEvent = 6,
    }

    // EventBits - WDK Definitions for Commands, Events, Ready and Status.  First in WDK definitions used for desktop software
    [Flags][System.Reflection.Obfuscation(Exclude = true)]
    public enum EventBits // : uint
    {
        /// <summary>
        /// Each member is one bit. ABusComplete, SlugFlashComplete and FlashComplete are bits 0 to
        /// 2, UserEvent is bit 12, and Timer to Timer4 are bits 13 to 16. Trig4 to Trig1 are bits
        /// 26 to 29 (Trig1 is the highest), SlugError is bit 30 and Error is bit 31. Members
        /// combine with |; for example, Timer | Trig1 is 0x20002000.
        /// </summary>
        ABusComplete = 1,
        SlugFlashComplete = 0x2,
        FlashComplete = 0x4,
        UserEvent = 0x1000,
        Timer = 0x2000,
        Timer2 = 0x4000,
        Timer3 = 0x8000,
        Timer4 = 0x10000,
        Trig1 = 0x20000000,
        Trig2 = 0x10000000,
        Trig3 = 0x8000000,
        Trig4 = 0x4000000,
        SlugError = 0x40000000,
        /// <summary>
        /// unchecked is needed for the same reason as in Commands. Error is int.MinValue, so any
        /// combined mask that includes it is negative as an int.
        /// </summary>
        Error = unchecked((int)0x80000000),  // Set anytime the FPGA can't keep up with Master Computer
    }

    // EventBF - WDK Definitions for Commands, Events, Ready and Status.  First in WDK definitions used for desktop software.  Used in conjunction with SetBitsWithMask()
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum EventBF
    {
        /// <summary>
        /// These are field indexes, not bit numbers, and their order differs from EventBits. 1
        /// &lt;&lt; (int)EventBF.Timer is 0x40 while EventBits.Timer is 0x2000, and SlugError is
        /// index 0 here but bit 30 there, so shifting an index does not produce the EventBits mask.
        /// </summary>
        SlugError = 0,
        Error = 1,
        SlugFlashComplete = 2,
        ABusComplete = 3,
        FlashComplete = 4,
        UserEvent = 5,
        Timer = 6,
        Timer2 = 7,
        Timer3 = 8,
        Timer4 = 9,
        Trig4 = 10,
        Trig3 = 11,
        Trig2 = 12,
        Trig1 = 13,
    }

    // All64 Board Index Enumerations
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum All64BF
    {
        All64 = 0,
    }

    // ABusCntrl Register Bit Field Definitions
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum ABusCntrlBF
    {
        ADCPwrDown = 0,
        Select = 1,
        SmplCount = 2,
    }
    // ABusSmplPer Register Bit Field Definitions
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum ABusSmplPerBF
    {
        SumCount = 0,
        Period = 1,
    }

    /// <summary>
    /// DAC8BF, DAC12BF and DAC16BF each define a single field at index 0.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum DAC8BF
    {
        DAC8Bit = 0,
    }
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum DAC12BF
    {
        DAC12Bit = 0,	// used for 12-bit and 10-bit
    }
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum DAC16BF
    {
        DAC16Bit = 0,
    }


    // Common Carrier Control Register Bit Field Definitions, don't forget to define registers HERE
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum ControlBF	        // Only 'controllable' bits.  If you want to flash the green and red lights, but have the green light on, use flash mode rather than controlBF
    {
        /// <summary>
        /// LedGreen and LedRed are indexes 0 and 1, matching bits 0x01 and 0x02 of LedColors.
        /// </summary>
        LedGreen = 0,				// Value of green LED, if blinking LedStatus overrides, but takes LedGreen/Red when turned off
        LedRed = 1,
        LedStatus = 2,				// Flashing Control
        JtagEnable = 3,				// Gate JTag TCK, TMS, TDI, TDO, to Slug if this bit is asserted (sticky, can'y turn off once turned on)
    }

    /// <summary>
    /// Green and Red are the single bits 0x01 and 0x02, and Orange is both (0x01 | 0x02 = 0x03). A
    /// color's low bit therefore pairs with ControlBF.LedGreen and its next bit with
    /// ControlBF.LedRed.
    /// </summary>
    public enum LedColors	// Front panel LED colors
    {
        Off = 0x00,
        Green = 0x01,
        Orange = 0x03,
        Red = 0x02,
    }

    /// <summary>
    /// The three Reserved members sit at 0, 4 and 7 so that Acq, PreTrig, PostTrig, TrigAccept and
    /// TrigComp keep indexes 1, 2, 3, 5 and 6.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum ControlStatus1BF // sequence order/timing of ADC interaction to produce a trigger event
    {
        Reserved1 = 0,
        Acq = 1,
        PreTrig = 2,
        PostTrig = 3,
        Reserved2 = 4,
        TrigAccept = 5,
        TrigComp = 6,
        Reserved3 = 7,
    }
    #endregion

    #region Flash Commands
    /// <summary>
    /// SlugFlashCmdBF has both a word and a byte address field (indexes 1 and 2), while FlashCmdBF
    /// has only ByteAddr, at index 1. The same name therefore sits at a different index in each
    /// enum.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum SlugFlashCmdBF
    {
        Cmd = 0,
        WordAddr = 1,
        ByteAddr = 2,
    }
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum FlashCmdBF	// RW
    {	// For block address (same for Zero and non-Zero board)
        Cmd = 0,			// The required flash command. IdentifyFlash, IdentifySlug, EraseFlash, AttemptRead, WriteFlash, Read
        ByteAddr = 1,		// For block address (same for Zero and non-Zero board)
        RdDestDMA = 2,		// Must also set to 1 for read.
    }
    // Description of the carrier's or configuration flash partition's registers

    public enum ComCarrBuf
    {
        SlugFlash,		// Used for transfer between Desktop and Carrier with fixed addresses in ComCarrRead/WriteFlash
        Flash,			// Used for transfer between Carrier and config/user flash sector.  Sector is determined by write of flash cmd and word addr
        FlashRdDma,	// Used for transfer between flash memory and PCIe A2 Bar for DMA read
        ABus,			// Used for transfer between Carrier and DCA boards
        RFShadow = SlugFlash,	// the plug-in (RF) flash shadow buffer
        DMA0 = FlashRdDma,		// the DMA read FIFO in BAR3
    }

    /// <summary>
    /// EigerCarrBuf.Flash has value 0, the same number as ComCarrBuf.SlugFlash rather than
    /// ComCarrBuf.Flash (1). Casting by number between the two enums picks the wrong buffer.
    /// </summary>
    public enum EigerCarrBuf
    {
        Flash,
    }
    #endregion

    #region "Module Error Definitions"
    /// <summary>
    /// Enumeration of modular driver errors.  These integer values augment those already reserved
    /// by the Cln Assembly and the M-mainframe driver.  They should be called as:
    /// error = MD_ERROR_BASE + ModuleErrors.XXXX
    /// Conversely, the error message write should subtract the offset and do a lookup on the value
    /// cast as Enum type ModuleErrors
    /// </summary>
    /// <remarks>
    /// Core module drivers were thought of to potentially throw errors that were
    /// Module-wide, but still useful for the Module Driver Writer to throw.  This
    /// construct augments and may extend Agilent.BackUs.Errors
    /// </remarks>
	[Flags]
    public enum ModuleErrors
    {
        /// <summary>
        /// Default
        /// Used when comparing a item to see if it matches a list of members
        /// to Construct an Exception with embedded parameter --> "Valid for " + (StringList) thisEnum
        /// </summary>
        None = 0x000,

        /// <summary>
        /// The Instrument (Module) Found doesn't match the requested device ID type used to create it.
        /// </summary>
        DeviceIdCreatedModuleMismatch = 0x0001,

        /// <summary>
        /// A firmware test indicates that there is no plugin present.
        /// </summary>
        PlugInNotPresent = 0x0002,

        /// <summary>
        /// The plugin indicates that it is not supported by the carrier (which is not necessarily an error.
        /// </summary>
        PlugInCarrierMismatch = 0x0004,

        /// <summary>
        /// If the plugin has not been downconfigured, this could happen simply becasuse its FPGA has become corrupted
        /// since it has no boot flash. Need to returnt to carrier via sysout to fix.
        /// </summary>
        PlugInFpgaNotConfigured = 0x0008,

        /// <summary>
        /// This can happen if the wrong bitfile was packaged in the BitStream project.
        /// </summary>
        InvalidBitFileInPlugInFlash = 0x0010,

        /// <summary>
        /// This can happen if someone else has mislabled BitStream project.
        /// </summary>
        InvalidBitFileForModule = 0x0020,

        /// <summary>
        /// All of the Possible Errors.
        /// </summary>
        All = None | DeviceIdCreatedModuleMismatch | PlugInNotPresent | PlugInCarrierMismatch | PlugInFpgaNotConfigured | InvalidBitFileInPlugInFlash | InvalidBitFileForModule
    }
    #endregion

    /// <summary>
    /// Values are the hardware board numbers. 0 is both BoardID_Not_Recognized and the default of
    /// an unset field, and unlisted numbers such as 1, 4 or 9 to 17 cast to unnamed values. Every
    /// member except M9307A_FrequencyMultiplier (7) and M9313A_Upconverter (19) has its number
    /// shown in the comment on its ModuleNameDeviceID entry.
    /// </summary>
    public enum BoardID_PlugIn
    {
        BoardID_Not_Recognized = 0,
        M9301A_Synthesizer = 2,					// These numbers match the hardware defined ID numbers
        M9310A_RFOutput = 3,
        M9311A_Modulator = 5,
        M9300A_Reference = 6,
        M9307A_FrequencyMultiplier = 7,
        M9350A_DownConverter = 8,
        M9312A_SourceOutput = 18,
        M9313A_Upconverter = 19,        

    }

    #region DragOnTrigger Helpers
    // Self-documenting names for debugging bits
	[Flags]
	public enum DebugTrigger
	{
		/// <summary>
		/// Off is the empty mask, not a bit, so HasFlag(Off) is true for every value; test for it
		/// with == instead. The four trigger points are bits 0 to 3 and combine; for example,
		/// At_Begin_UpdateRegVals | At_End_UpdateRegVals is 0x5.
		/// </summary>
		Off						= 0x00000000,				// This isn't really a bit, but instead a disable strobe mask that defaults to OFF
		At_Begin_UpdateRegVals  = 0x00000001,				// Used to set the debugging trigger strobe in various places in modular API calls.
		At_Begin_ApplyRegVals   = 0x00000002,				// Used to set the debugging trigger strobe in various places in modular API calls.
		At_End_UpdateRegVals    = 0x00000004,				// Used to set the debugging trigger strobe in various places in modular API calls.
		At_End_ApplyRegVals		= 0x00000008,				// Used to set the debugging trigger strobe in various places in modular API calls.
	};
	#endregion

    /// <summary>
    /// Reserved1 holds index 0, so IntRefVc is field 1.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum IntRefVcDacBF
    {
        Reserved1,
        IntRefVc
    }
    /// <summary>
    /// This enum and the one-member enums that follow define only field index 0, Value, for their
    /// register.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum ExternalClockLevelBF
    {
        Value
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum ExternalOffsetLevelBF
    {
        Value
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum F00LbTimeoutBF
    {
        Value
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum F00IndBufIdBF
    {
        Value
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum F00SysMonBF
    {
        Value
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum F00SysMonConfig0BF
    {
        Value
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum F00SysMonConfig1BF
    {
        Value
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum F00SysMonConfig2BF
    {
        Value
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum MainControl13BF
    {
        Value
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum F00SysMonSeq1BF
    {
        Value
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum F00SysMonSeq0BF
    {
        Value
    }

    /// <summary>
    /// Two reserved slots keep Rst at index 2, and Reserved3 follows at 3.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum VoltageMonitoringResetBF
    {
        Reserved1,
        Reserved2,
        Rst,
        Reserved3,
    }

    /// <summary>
    /// NScan, NAvg and AvgOn are indexes 1 to 3, between reserved slots at 0 and 4.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum VoltageMonitoringAveragingBF
    {
        Reserved1,
        NScan,
        NAvg,
        AvgOn,
        Reserved2
    }

    /// <summary>
    /// Channel pairs run from UCh14_15 at index 1 down to UCh0_1 at index 8, so a higher channel
    /// pair has a lower index. Reserved2 is at 9, and RefSel and CkSel follow at 10 and 11.
    /// VoltageMonitoringBipolarSetupBF repeats the same layout with BCh names.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum VoltageMonitoringUnipolarSetupBF
    {
        Reserved1,
        UCh14_15,
        UCh12_13,
        UCh10_11,
        UCh8_9,
        UCh6_7,
        UCh4_5,
        UCh2_3,
        UCh0_1,
        Reserved2,
        RefSel,
        CkSel,
        Reserved3
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum VoltageMonitoringBipolarSetupBF
    {
        Reserved1,
        BCh14_15,
        BCh12_13,
        BCh10_11,
        BCh8_9,
        BCh6_7,
        BCh4_5,
        BCh2_3,
        BCh0_1,
        Reserved2,
        RefSel,
        CkSel,
        Reserved3
    }

    /// <summary>
    /// MonVinSel is index 0, Dout 2, Temp 4, Scan 5 and ChSel 6, with reserved slots at 1, 3 and 7.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum VoltageMonitoringConversionBF
    {
        MonVinSel,
        Reserved1,
        Dout,
        Reserved2,
        Temp,
        Scan,
        ChSel,
        Reserved3
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum F00SysMonAlarm7OtLowerBF
    {
        Value
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum F00SysMonAlarm3OtUpperBF
    {
        Value
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum F00DmaTimeoutBF
    {
        Value
    }

    /// <summary>
    /// ErrorBF indexes and ErrorBits masks line up: each ErrorBits value is 1 shifted left by the
    /// matching ErrorBF index. So SlugFlashError at index 0 gives 1, and BlazeError at index 3
    /// gives 8.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum ErrorBF
    {
        SlugFlashError,
        FlashError,
        FlashLocked,
        BlazeError,
    }

    /// <summary>
    /// Nine field indexes, 0 to 8, with no matching mask enum. FlashError here is index 8, unlike
    /// ErrorBF.FlashError at 1.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum EigerErrorBF
    {
        FlashBusy,
        CmdError,
        BufError,
        ProgError,
        LockError,
        EraseError,
        CSeqError,
        VppError,
        FlashError
    }

    /// convenient flags to write multiple bits at once to control EerrorBFs
    [Flags][System.Reflection.Obfuscation(Exclude = true)]
    public enum ErrorBits
    {
        /// <summary>
        /// Because the bits line up with ErrorBF, FlashError | FlashLocked is 6, covering indexes 1
        /// and 2 in one value.
        /// </summary>
        SlugFlashError = 1,
        FlashError = 1 << 1,
        FlashLocked = 1 << 2,
        BlazeError = 1 << 3,
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum MainControlDeviceVersionNumber4BF
    {
        IdType,				//  6b
        IdConfNbr,			//  4b
        IdFnction,			// 14b
        IdFpga,				//  2b
        IdVersionLow,		//  8b
        IdVersionHigh,      //  8b
    }

    /// <summary>
    /// The three Reserved members hold indexes 2, 5 and 9, which keeps VAdj0Control at 3 and
    /// VAdj5Control at 6.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum MainBoardPowerControlBF
    {
        VAdjTbPlus,
        VAdjTbMinus,
        Reserved1,
        VAdj0Control,
        VAdj1Control,
        Reserved2,
        VAdj5Control,
        VAdj6Control,
        VAdj7Control,
        Reserved3
    }

    /// <summary>
    /// Twelve field indexes, from TurnOffP29V at 0 to TurnOffN16V at 11.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum PwrCntrlBF
    {
        TurnOffP29V,
        TurnOffP28V,
        TurnOffP16V,
        TurnOffP15V,
        TurnOffP8V,
        TurnOffP9V,
        TurnOffP5V8,
        TurnOffP5V4,
        TurnOffN7V,
        TurnOffN8V,
        TurnOffN15V,
        TurnOffN16V,
        // Local power-control field names, each at the index of its bit.
        LclInit = 11,
        LclReset = 10,
        LclProbeDis = 9,
        P5vLclDis = 8,
        P3v3LclDis = 7,
        P12vLclDis = 6,
        Pt12vLclDis = 5,
        Nt12vLclDis = 4,
        P8v5LclDis = 3,
        P6v5LclDis = 2,
        P1v8LclDis = 1,
        LclPdcStatus = 0
    }

    /// <summary>
    /// IntRef, ShutOffVco, LED and CalEn are indexes 1 to 4, between reserved slots at 0 and 5.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum SpecialCommand4BF
    {
        Reserved1,
        IntRef,
        ShutOffVco,
        LED,
        CalEn,
        Reserved2
    }

    /// <summary>
    /// EepromSpiBF and MezzJtagBF have the same layout: a reserved index 0, four line fields at 1
    /// to 4, a select field at 5 and a reserved 6.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum EepromSpiBF
    {
        Reserved1,
        SDO,
        SDI,
        SSEL,
        SCK,
        SpiDevSel,
        Reserved2
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum MezzJtagBF
    {
        Reserved1,
        TDO,
        TDI,
        TMS,
        TCK,
        FESel,
        Reserved2
    }

    /// <summary>
    /// Register indexes 0 to 31. Each BF enum above whose name matches a register here lists that
    /// register's fields. Command, FlashLength and FlashCmd are 29, 30 and 31 here but 0, 17 and 18
    /// in eCommonReg, so an index only has meaning with its own enum.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum EigerCarrierReg
    {
        ModeAndControl1,
        ControlStatus1,
        SpecialCommand4,
        MainControlDeviceVersionNumber4,
        MainControl13,
        MainBoardPowerControl,
        ExternalOffsetLevel,
        ExternalClockLevel,
        MezzJtag,
        EepromSpi,
        IntRefVcDac,
        TbDevicesControlsStatus,
        F00IndBufId,
        FirmwareVersion,
        F00LbTimeout,
        F00DmaTimeout,
        VoltageMonitoringReset,
        VoltageMonitoringAveraging,
        VoltageMonitoringUnipolarSetup,
        VoltageMonitoringBipolarSetup,
        VoltageMonitoringConversion,
        F00SysMon,
        F00SysMonConfig0,
        F00SysMonConfig1,
        F00SysMonConfig2,
        F00SysMonSeq0,
        F00SysMonSeq1,
        F00SysMonAlarm3OtUpper,
        F00SysMonAlarm7OtLower,
        Command,
        FlashLength,
        FlashCmd,
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum TbDevicesControlsStatusBF
    {
        /// <summary>
        /// LockDetect to Reset take indexes 1 to 5, between reserved slots at 0 and 6.
        /// </summary>
        Reserved1,
        LockDetect,
        Status,
        RefSel,
        PwrDown,
        Reset,
        Reserved2
    }

    /// <summary>
    /// Thirty-two indexes, from Command at 0 to FpgaType at 31. Trig1 to Trig7 take 6 to 12, and
    /// Timer to Timer4 take 13 to 16.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum eCommonReg
    {
        Command,
        ABusSmplPer,
        ABusCntrl,
        Trig1Threshold,
        Trig2Threshold,
        TrigDirectionTerm,
        Trig1,
        Trig2,
        Trig3,
        Trig4,
        Trig5,
        Trig6,
        Trig7,
        Timer,
        Timer2,
        Timer3,
        Timer4,
        FlashLength,
        FlashCmd,
        VersionSlot,
        Status,
        Event,
        IntMask,
        IntEvent,
        IntGPIntPending,
        IntGPEventStatus,
        IntGPEventMask,
        IntGPEventMaskSet,
        IntGPEventMaskClr,
        IntMaskSet,
        IntMaskClr,
        FpgaType,
    }

    /// <summary>
    /// VersionSlotBF puts Major first (0), while FirmwareVersionBF puts Rev first and Major at 2.
    /// The board field is spelled BoardID here and BoardId there, so read each register with its
    /// own enum.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum VersionSlotBF
    {
        Major,
        Minor,
        Rev,
        BoardID,
        Slot,
    }

    /// <summary>
    /// These five fields match the first five of SlugCarrierStatusBF index for index. That enum
    /// adds VcxoUnlocked, ExtRefPresent and RefCntBusy at 5 to 7.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum StatusBF
    {
        SlugPresent,
        SlugShadowBusy,
        SlugFlashBusy,
        FlashBusy,
        ABusBusy,
    }

    /// <summary>
    /// TCK, TMS, TDI and TDO each have their own register, indexes 0 to 3. JtagTCK also carries a
    /// second field, ShiftDir, per JtagTCKBF.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum JtagReg
    {
        JtagTCK,
        JtagTMS,
        JtagTDI,
        JtagTDO,
        Header = JtagTCK,	// first and last of the registers ApplyJtagRegs writes
        IR = JtagTDO,
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum JtagTCKBF
    {
        TCK,
        ShiftDir,
    }

    /// <summary>
    /// Eight field indexes, from Duration at 0 to PxiTrigSelect at 7.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum TrigBF
    {
        Duration,
        Exp,
        Invert,
        EdgeNeg,
        ModeLevel,
        TrigOutSelect,
        OutputDriveEnabled,
        PxiTrigSelect,
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum SyncCntrlBF
    {
        SyncMask,
        SyncIn,
        SyncOut,
        SyncMode,
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum TrigThreshldBF
    {
        Buf,
        PDmode,
        N,
    }

    /// <summary>
    /// Direction fields run backwards, with Trig7Dir at 0 down to Trig1Dir at 6, so Trig n's
    /// direction is index 7 - n; for example, Trig3Dir is 4. The two termination fields follow at 7
    /// (Trig2) and 8 (Trig1).
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum TrigDirectionTermBF
    {
        Trig7Dir,
        Trig6Dir,
        Trig5Dir,
        Trig4Dir,
        Trig3Dir,
        Trig2Dir,
        Trig1Dir,
        Trig2TermIn50Ohms,
        Trig1TermIn50Ohms,
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum FirmwareVersionBF
    {
        Rev,
        Minor,
        Major,
        BoardId,
    }

    /// <summary>
    /// Reserved slots sit at 0, 4 and 7. AcqStart is 1, MainRst 2, FeRst 3, AcqStop 5 and AcqAbort
    /// 6.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum ModeAndControl1BF
    {
        Reserved1,
        AcqStart,
        MainRst,
        FeRst,
        Reserved2,
        AcqStop,
        AcqAbort,
        Reserved3
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum SlugCarrierStatusBF
    {
        SlugPresent,
        SlugShadowBusy,
        SlugFlashBusy,
        FlashBusy,
        ABusBusy,
        VcxoUnlocked,
        ExtRefPresent,
        RefCntBusy
    }

    /// <summary>
    /// The fields follow the VersionSlotBF order: Major 0, Minor 1, Rev 2.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public enum SlugFpgaVerBF
    {
        Major,
        Minor,
        Rev,
    }
}
