/*
 * Describes a board's identity. Notes, serial number and board version each have a read-write
 * value, a size and a pending value, alongside read-only FPGA and flash identification.
 */
namespace Agilent.ModularInstruments.Core.Board
{
	public interface IBoardInfo
	{
		void Clear();
		string Notes { get; set; }
		int NotesSize { get; }
		string PendingNotes { get; set; }
		string SerialNumber { get; set; }
		int SerialNumberSize { get; }
		string PendingSerialNumber { get; set; }
		string BoardVersion { get; set; }
		int BoardVersionSize { get; }
		string PendingBoardVersion { get; set; }

		string FpgaVersion { get; }
		string MinimumFpgaVersion { get; }
		string FpgaBuildDate { get; }
		string FpgaDescription { get; }
		ulong FlashID { get; }

		string ModuleSerialNumber { get; set; }
	}
}
