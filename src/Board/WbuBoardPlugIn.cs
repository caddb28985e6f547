/*
 * Specializes BoardPlugIn so that its board information is a WbuBoardInfo. The full constructor
 * forwards everything, including a JTAG enable bit field, to the base. A shorter constructor
 * serves boards without flash or version registers by passing nulls and zero. The CreateBoardInfo
 * override returns a WbuBoardInfo, which reads its header from flash file 0 when it is
 * constructed.
 */
using Agilent.ModularInstruments.Core.Fpga;
using Agilent.ModularInstruments.Core.Flash;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.Register;

namespace Agilent.ModularInstruments.Core.Board
{
    /// <summary>
    /// stub implementation for a real Hardware/Board Info Flash
    /// </summary>
    public class WbuBoardPlugIn : BoardPlugIn
    {
        public WbuBoardPlugIn(
            IFlashFileSystem boardInfoFlashFiles,
            AbstractFlash flash,
            uint blocksUsedForFpgaBitFile, // pass only if flash is supported
            IBitField fpgaVersionMajor,
            IBitField fpgaVersionMinor,
            IBitField fpgaVersionRev,
            ICoreModule parent,
            IBitField jtagEnable,
            string minimumFpgaVersion)
            : base(boardInfoFlashFiles, flash, blocksUsedForFpgaBitFile,
            fpgaVersionMajor, // transmit only if hardware supports
            fpgaVersionMinor, // transmit only if hardware supports
            fpgaVersionRev, // transmit only if hardware supports
            parent,
            jtagEnable,
            minimumFpgaVersion)
        {
        }

        /// <summary>
        /// This overload chains to the full constructor with a null flash, zero bit-file blocks,
        /// and null version and JTAG bit fields. A WbuBoardInfo given those null version fields
        /// answers "undefined" for FpgaVersion.
        /// </summary>
        public WbuBoardPlugIn(
            IFlashFileSystem boardInfoFlashFiles,
            ICoreModule parent,
            string minimumFpgaVersion)
            : this(boardInfoFlashFiles, null, 0, null, null, null, parent, null, minimumFpgaVersion)
        {
        }


        /// <summary>
        /// Only the file system, bit-file flash, version fields and minimum version reach the board
        /// info. The JTAG enable field given to the constructor is not among these arguments.
        /// </summary>
        protected override IBoardInfo CreateBoardInfo(
            IFlashFileSystem boardInfoFlashFiles,
            FpgaBitFileFlash fpgaBitFileFlash,
            IBitField fpgaVersionMajor,
            IBitField fpgaVersionMinor,
            IBitField fpgaVersionRev,
            string minimumFpgaVersion)
        {
            // Constructing WbuBoardInfo reads the flash header immediately. If the header is all
            // 0xFF or its checksum fails, "None" fallback values are staged instead.
            return new WbuBoardInfo(
                boardInfoFlashFiles,
                fpgaBitFileFlash, 
                fpgaVersionMajor, 
                fpgaVersionMinor, 
                fpgaVersionRev,
                minimumFpgaVersion);
        }

    }
}
