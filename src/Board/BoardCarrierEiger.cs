/*
 * Extends BoardCarrier with a board ID register bit field that identifies the fitted Xilinx FPGA.
 * The constructor forwards the flash and version arguments to the base and keeps the bit field.
 * FpgaDeviceID reads that field each time it is asked, maps 0 and 1 to two device IDs, and throws
 * on any other value.
 */
using System;
using Agilent.ModularInstruments.Core.Fpga;
using Agilent.ModularInstruments.Core.Flash;
using Agilent.ModularInstruments.Core.Register;

namespace Agilent.ModularInstruments.Core.Board
{
    public class BoardCarrierEiger : BoardCarrier
    {
        /// <summary>
        /// This field is never cached, so every FpgaDeviceID read goes to hardware.
        /// </summary>
        IBitField BoardId { get; set; }
        #region public properties
        public BoardCarrierEiger(
            IFlashFileSystem boardInfoFlashFiles,
            AbstractFlash flash,
            UInt32 blocksUsedForFpgaBitFile, // pass only if flash is supported
            IBitField fpgaVersionMajor,
            IBitField fpgaVersionMinor,
            IBitField fpgaVersionRev,
            IBitField boardId,
            Module.ICoreModule parent,
            string minimumFpgaVersion)
            :
            
                base(boardInfoFlashFiles,
                flash,
                blocksUsedForFpgaBitFile,
                fpgaVersionMajor,
                fpgaVersionMinor,
                fpgaVersionRev,
                parent,
                minimumFpgaVersion)
        {
            BoardId = boardId;

        }
        #endregion

        public override FpgaDeviceID FpgaDeviceID
        {
            get
            {
                int fpgaDeviceId;
                fpgaDeviceId = BoardId.Read();

                // There are at least two different hardware types.
                // Allowing this method to be invoked in this way until
                //   the hardware can be consolidated.
                if (fpgaDeviceId == 0)
                    return FpgaDeviceID.XC6VLX195T;
                // Only the exact values 0 and 1 are recognized. Any other value, including a
                // negative reading, falls through to the exception below.
                if (fpgaDeviceId == 1)
                    return FpgaDeviceID.XC6VLX130T;

                string description = "FpgaType Reg does not contain a recognized Xilinx Fpga ID: ";
                // For a register value of 26, the message ends in 0x1A, uppercase hex with no
                // leading zeros.
                description = string.Format("{0} 0x{1:X}", description, fpgaDeviceId);
                // A plain System.Exception is thrown, so callers have no narrower exception type
                // to catch.
                throw new System.Exception(description);
            }
        }

    }
}
