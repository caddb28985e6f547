/*
 * Groups a board's information, file system, flash and FPGA bit-file access. Its operations write
 * a bit file to flash, optionally validated, and power cycle the plug-in, reporting through
 * progress and completion delegates.
 */
using Agilent.ModularInstruments.Core.Flash;
using Agilent.ModularInstruments.Core.Fpga;

namespace Agilent.ModularInstruments.Core.Board
{
	public interface ICommonBoard
	{
		IBoardInfo BoardInfo { get; }

        IFlashFileSystem FileSystem { get; }

        FpgaBitFileFlash FpgaBitFileFlash { get; }
        
        AbstractFlash Flash { get; }
        
        FpgaDeviceID FpgaDeviceID { get; }

        string BoardModelName { get; }

        void WriteBitFileToFlash(string filePath, BitFileWriteProgressDelegate progressFunc, BitFileWriteFinishedDelegate writeFinishedFunc);

	    void WriteBitFileToFlashWithValidate(string filePath, BitFileWriteProgressDelegate progressFunc,
	        BitFileWriteFinishedDelegate writeFinishedFunc, bool validate, FpgaUpdateOptionEnum options);

		/// <summary>
		/// Both times are in milliseconds: the off period, then the delay after power returns.
		/// </summary>
		void PowerCyclePlugIn(int powerOffTimeMillisec, int delayAfterPowerOnMillisec, BitFileWriteProgressDelegate bitFileWriteProgressFunc);
	}
}
