/*
 * Lists the FPGA devices a bitfile may target and the byte-rearranging options for bitfile data.
 * Also declares the callback signatures a bitfile writer uses to report progress, completion and
 * background-thread exceptions, to hand over bit arrays and to clean up.
 */
using System;
using Agilent.ModularInstruments.Common.IO; 
using Agilent.ModularInstruments.Core.Flash;

namespace Agilent.ModularInstruments.Core.Fpga
{
    // An enumeration of the FPGA's we are interested in writing bit files into.
    public enum FpgaDeviceID
    {
        /// <summary>
        /// ERROR (0) and None (-1) are sentinels alongside the device members. Any other int cast
        /// to this enum that matches no member keeps its number and has no name.
        /// </summary>
        ERROR = 0,      // 0x00000000
        None = -1,      // 0xFFFFFFFF
        XC6SLX16 = 0x4002093,
        XC6SLX25 = 0x4004093,
        XC6SLX25T = 0x4024093,
        XC6SLX45 = 0x4008093,
        XC6SLX45T = 0x4028093,
        XC6VLX130T = 0x424A093,
        XC6VLX195T = 0x424C093,
        XC3S200AN = 0x2618093
    };

    public enum DataSwapping
    {
        None,
        BitReversing16Bits,
        Endian32bitSwap,
    }

    // Delegate defintions for the call backs used by the FPGA bitfile writer.
    public delegate void ExceptionOccurredInBackGroundThreadDelegate(System.Exception ex);
    /// <summary>
    /// Progress arrives as raw counts, so a percentage is numberOfBytesProgrammed * 100 /
    /// totalBytesToProgram; for example, 512 of 2048 bytes gives 25. A total of zero must be
    /// handled before dividing.
    /// </summary>
    public delegate void BitFileWriteProgressDelegate(string descriptionOfOperation, int numberOfBytesProgrammed, int totalBytesToProgram); // Use this to track status while programming over TCP or over JTAG.
    public delegate void BitFileWriteFinishedDelegate(int numberOfBytesProgrammed, double programmingTime_sec, Exception error); // Use this to track status while programming over TCP or over JTAG.
    public delegate void BitArrayWriteDelegate(byte[] bitArray, bool bFileIsEmpty);
    public delegate void CleanupDelegate();

}
