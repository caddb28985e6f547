/*
 * Maps the flash into numbered blocks and names the files the flash file system keeps. FlashBlocks
 * gives three kinds of values: bitfile block reservations, fixed block numbers for board info,
 * secure settings, license and user data, and start-and-count pairs for calibration areas on
 * several board layouts. FlashFileID and FlashFileType say which file is meant and how its bytes
 * are read. IFlashFileSystem sizes, describes, reads and writes those files by int ID over an
 * AbstractFlash.
 */
using System;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.License;
using Agilent.ModularInstruments.Common.IO;
using System.IO;
namespace Agilent.ModularInstruments.Core.Flash
{
    // This file supports the flash file system.

    /// <summary>
    /// An enumeration of the flash blocks used by the Modular Driver, to determine block number to be used in flash programming.
    /// </summary>
    public enum FlashBlocks
    {
        BlocksReservedForCommonCarrierBitFile = 32,						// only the EXM plugin uses the ComCarr bitfile
        BlocksReservedForModAndDigitizerCarrierBitFile = 43,    // When reprograming FPGA, use blocks 0:(BlocksReservedFor XXXBitFile) - 1
        BlocksReservedForEigerCarrierBitFile = 64,
        BlocksReservedForExmFallbackCarrierBitFile = 48,

        // Blocks to use in accessing contents of the USER flash area
        BoardInfoPlugInBlockNum = 31,									// Location of PlugIn Name and Serial Number
        BlockNumSecureSettings = 127,
        BlockNumBoardInfoCarrier = 128,
        BlockNumLicenseStore = 129,
        UserBlockNum = 130,

        // Blocks to use when accessing CAL data.
        StartBlockFactoryCal = 118,										// Location of alignment and calibration data
        StartBlockUserCal = 110,										// Location of alignment and calibration data
        NumCalBlocks = 8,
        /// <summary>
        /// Down-converter factory calibration takes blocks 14 to 69 (14 plus 56 blocks), and the
        /// user area starts at 70, right after it, and ends at 125.
        /// </summary>
        StartBlockFactoryCalDownConverter = 14,
        StartBlockUserCalDownConverter = 70,
        NumCalBlocksDownConverter = 56,

        BlocksReservedForPlugInBitFile = 4,

        // new flash addressing, board information, FPGA bitfiles
        B2StartBlockFactoryCal = 0,
        B2NumCalBlocksFactoryCal = 31,
        /// <summary>
        /// A start of -1 paired with a count of 0 marks an absent user calibration area, so check
        /// the count before using the start as a block number.
        /// </summary>
        B2StartBlockUserCal = -1,    // none
        B2NumCalBlocksUserCal = 0,   // none

        /// <summary>
        /// Several members share a value here (0, 31, 63 and 95 each name two members).
        /// Enum.ToString and Enum.GetName may return either name for such a value, so compare
        /// values, not names.
        /// </summary>
        C2DCNumCalBlocksFactoryCal = 63,
        C2DCBoardInfoPlugInBlockNum = 63,

        C25DCNumCalBlocksFactoryCal = 95,
        C25DCBoardInfoPlugInBlockNum = 95,
    }

    // Identifies the files kept in the flash file system.
    public enum FlashFileID
    {
        SerialNumber = 0,
        BoardVersion = 1,
        Notes = 2,
        ObsoleteModuleSerialNumber = 3,
        LicenseStore = 4,
        User = 5,
        SecureSettings = 6,
    }

    // How the contents of a flash file are interpreted.
    public enum FlashFileType
    {
        String = 0,
        Binary = 1,
    }

    /// <summary>
    /// File IDs are plain ints, so callers cast FlashFileID values. FileSize and FileInfo let a
    /// reader size or describe a file before choosing the string or binary read that matches its
    /// FlashFileType.
    /// </summary>
    public interface IFlashFileSystem
    {
        int FileSize(int fileID);
        FlashFileInfo FileInfo(int fileID);
        AbstractFlash Flash { get; }
        string ReadFlashFileAsString(int fileID);
        byte[] ReadFlashFileAsBinary(int fileID);
        void WriteFlashFile(int fileID, string dataToWrite);
        void WriteFlashFile(int fileID, byte[] dataToWrite);
    }
}
