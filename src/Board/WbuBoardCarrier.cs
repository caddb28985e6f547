/*
 * Specializes BoardCarrier so that its board information is a WbuBoardInfo. The constructor only
 * forwards its arguments to the base, and the CreateBoardInfo override builds the WBU-specific
 * board info from the parts it is given.
 */
using Agilent.ModularInstruments.Core.Fpga;
using Agilent.ModularInstruments.Core.Flash;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.Register;

namespace Agilent.ModularInstruments.Core.Board
{
	/// <summary>
	/// Implementation for the WBU carrier FPGA.
	/// </summary>
	public class WbuBoardCarrier : BoardCarrier
	{
		public WbuBoardCarrier(
			IFlashFileSystem boardInfoFlashFiles,
			AbstractFlash flash,
			uint blocksUsedForFpgaBitFile, // pass only if flash is supported
			IBitField fpgaVersionMajor,
			IBitField fpgaVersionMinor,
			IBitField fpgaVersionRev,
			ICoreModule parent,
            string minimumFpgaVersion)
		: base(boardInfoFlashFiles, flash, blocksUsedForFpgaBitFile, fpgaVersionMajor, fpgaVersionMinor, fpgaVersionRev, parent, minimumFpgaVersion)
		{
		}

        /// <summary>
        /// The WbuBoardInfo constructor reads the header in flash file 0 at once, so this call
        /// touches flash and fails if that read fails.
        /// </summary>
        protected override IBoardInfo CreateBoardInfo(
            IFlashFileSystem boardInfoFlashFiles,
            FpgaBitFileFlash fpgaBitFileFlash,
            IBitField fpgaVersionMajor,
            IBitField fpgaVersionMinor,
            IBitField fpgaVersionRev,
            string minimumFpgaVersion)
        {
            // If any of the three version bit fields is null, the WbuBoardInfo reports its
            // FpgaVersion as "undefined".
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
