namespace Agilent.ModularInstruments.Core.Module
{
    /// <summary>
    /// State of a register recording and its playback.
    /// </summary>
    public enum RecordingStatus
    {
        Off,
        Recording,
        Playing,
        Complete,
        Aborted,
        TimedOut,
        Error
    }

    /// <summary>
    /// Groups of analog bus nodes; Any lists every node.
    /// </summary>
    public enum ABusNodeCategory
    {
        Any,
        None,
        Current,
        Voltage,
        CarrierGroupAndCarrierMeasurementNodes,
        RfGroupAndRfMeasurementNodes
    }

    public enum FpgaUpdateStatusEnum
    {
        InProgress,
        CompleteRebootNeeded,
        CompleteNoRebootNeeded
    }

    /// <summary>
    /// Files of the carrier and plug-in flash file systems, numbered as FlashFileID: the board
    /// serial number is file 0 and the board version file 1.
    /// </summary>
    public enum CarrierFlashFileName
    {
        CarrierCalibrationTable = 0,
        BoardInfo = 1,
        CarrierSparePages = 2,
        SlugFactoryConfig = 3,
        SlugQtiPropertiesVoid = 4,
        SecureSettings = 6
    }

    /// <summary>
    /// Buffer sizes in bytes: the RF shadow (0x800) ends where the flash buffer (0x1000) starts,
    /// and the ABus buffer (0x2000) holds 2048 samples.
    /// </summary>
    public enum BufferSize
    {
        RfShadow = 2048,
        Flash = 4096,
        ABus = 8192,
        DMA0 = 4096
    }

    /// <summary>
    /// BAR0 offsets of the common carrier power and DMA control registers.
    /// </summary>
    public enum PdcCntrlAddr
    {
        PwrCntrl = 0x500,
        ModTx1Ppp = 0x504,
        ModTx2Ppp = 0x508,
        ModTx3Ppp = 0x50C,
        ModTx4Ppp = 0x510,
        ModTx5Ppp = 0x514,
        PLDADam1Cntrl4 = 0x518,
        FpgaReconfig = 0x51C,
        MngtP5_vCur = 0x520
    }
}
