using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;

using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.Flash;
using Agilent.ModularInstruments.Core.Fpga;
using Agilent.ModularInstruments.Core.Register;

namespace Agilent.ModularInstruments.Core.Board
{
    /// <summary>
    /// Board identity kept as a fixed 64-byte header at the start of flash file 0. Pending*
    /// properties stage edits that BoardWrite commits; the plain setters write to flash at once.
    /// </summary>
    public class WbuBoardInfo : IBoardInfo
    {
        #region private and protected members

        private readonly IFlashFileSystem mFlashInfoFiles;
        private readonly FpgaBitFileFlash mFpgaBitFileFlash;
        private readonly IBitField mFieldMajor;
        private readonly IBitField mFieldMinor;
        private readonly IBitField mFieldRev;
        private string mMinimumFpgaVersion;

        /// <summary>
        /// For WBU.
        /// A board header. 
        /// This board header is read from the boardInfoFlashFile 0.
        /// </summary>
        private WbuBoardHeader mBoardHeader;
        /// <summary>
        /// Set only after a header passes its checksum; cleared after each write so the next getter
        /// reads flash again.
        /// </summary>
        private bool mHeaderValid;
        /// <summary>
        /// Set once the "None" fallback values have been staged for a header that is not written.
        /// </summary>
        private bool mFallbackLoaded;

        #endregion

        #region constructor

        public WbuBoardInfo(
          IFlashFileSystem flashInfoFiles,
          FpgaBitFileFlash fpgaBitFileFlash,
          IBitField FieldMajor,
          IBitField FieldMinor,
          IBitField FieldRev,
          string minimumFpgaVersion)
        {
            mFlashInfoFiles = flashInfoFiles;
            mFpgaBitFileFlash = fpgaBitFileFlash;
            mFieldMajor = FieldMajor;
            mFieldMinor = FieldMinor;
            mFieldRev = FieldRev;
            mMinimumFpgaVersion = minimumFpgaVersion;
            // Loads the header, or the "None" fallback values, so Pending* values are filled
            // before first use.
            Clear();
        }

        #endregion

        #region WBU Board Header Flash Layout

        /// <summary>
        /// Field order and sizes are the flash format; reordering or resizing any field changes
        /// every offset and the checksum coverage.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = WBU_HEADER_SIZE)]
        private struct WbuBoardHeader
        {
            public UInt16 hardwareRevision; // hw revision of the PCB
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = PART_NUMBER_SIZE)]
            public String partNumber; // e.g. "U25-01323-01"
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = SERIAL_NUMBER_SIZE)]
            public String serialNumber; // e.g. "US999999999999"
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MATERIAL_REVISION_SIZE)]
            public String materialRevision; // hw configuration
            public char ofRevision; // options. for example, S comes from WithSync
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NAME_SIZE)]
            public String name; // of the board. e.g. "D4X0B"
            public UInt16 optionFlags; // For example: 1 means 1 GHz
            public UInt16 extra; // User for write-protection 
            /// <summary>
            /// Must stay the last two bytes, since WriteBoardHeader stores the checksum at offsets
            /// 62 and 63.
            /// </summary>
            public UInt16 checksum; // checksum // big endian, two's complement of the rest of the WBU board header
        }

        /// <summary>
        /// Both the read buffer and the checksum loops assume this size, which must be even for the
        /// 16-bit word sum.
        /// </summary>
        private const int WBU_HEADER_SIZE = 0x40; // 64 bytes

        // don't use Unicode for the strings, use System.Text.Ascii instead.
        private const int PART_NUMBER_SIZE = 12;
        private const int SERIAL_NUMBER_SIZE = 12;
        private const int MATERIAL_REVISION_SIZE = 5;
        private const int NAME_SIZE = 26;

        #endregion WBU Board Header Flash Layout

        #region Read/Update Board Header

        /// <summary>
        /// For WBU. A board header is read from Flash into the mBoardHeader structure.
        /// The board header may spawn multiple 64Kbyte sectors. Since this is the only purpose
        /// of flash file 0 we assume it is in the first sector.
        /// If the header is all 0xFF or its checksum does not add up, no header is available.
        /// If the configuration info cannot be read from the flash, 
        /// this is usually because no valid flash info sector was formatted yet.
        /// In this case the serial number is read from flash file 0 as a string and all other
        /// non-discoverable members are set to "None".
        /// This method sets the bool class member mHeaderValid to true if it has read valid data.
        /// </summary>
        private void ReadBoardHeader()
        {
            // Cached header is reused; a failed read leaves this false, so every getter retries
            // flash.
            if (mHeaderValid)
                return;

            FlashFileInfo fileInfo = mFlashInfoFiles.FileInfo(0);
            FlashStream stream = new FlashStream(mFlashInfoFiles.Flash, fileInfo.BlockNum, 1, FileAccess.Read);
            byte[] bytes = new byte[WBU_HEADER_SIZE];
            stream.Read(bytes, 0, WBU_HEADER_SIZE);

            // test for a header that was never written and all 0xFF-filled
            ushort sum = 0;
            bool allFf = true;
            // Only even-offset bytes are tested for 0xFF, which is enough to detect an erased
            // sector filled entirely with 0xFF.
            for (int i = 0; i < WBU_HEADER_SIZE; i += 2)
            {
                sum += (ushort)(((bytes[i] << 8) | (bytes[i + 1])));
                if (bytes[i] != (byte)0xff) allFf = false;
            }
            // A valid header sums to zero as 32 big-endian 16-bit words, the checksum included. An
            // all-0xFF header is rejected even if its sum happens to be zero.
            bool headerIsUnwritten = ((sum != 0) || allFf);
            if (headerIsUnwritten)
            {
                if (mFallbackLoaded)
                    return;
                mFallbackLoaded = true;
                // The flash information does not or can not be read.
                // Fill the non-discoverable information manually.
                // If serial number does not have proper length it may be a new carrier never inspected 
                // or a carrier has some non-vital information formatted.
                // Set to pending values and accept that internal consistency isn't satisfied.
                PendingHardwareRevision = 0;
                PendingPartNumber = "None";
                PendingSerialNumber = "None";
                PendingMaterialRevision = "None";
                PendingOfRevision = '0';
                PendingName = "None";
                PendingOptionFlags = 0;

                // Fallback for flash that holds only a plain serial string in file 0 instead of a
                // formatted header.
                string tmpSN = mFlashInfoFiles.ReadFlashFileAsString(0);
                if (tmpSN != string.Empty)
                {
                    PendingSerialNumber = tmpSN;
                }
                // Header fields stay untouched and mHeaderValid stays false, so getters return the
                // previous or default struct values while Pending* hold the fallbacks.
                return;
            }

            // Marshaling into unmanaged memory is what decodes the fixed-size ByValTStr strings
            // from the raw bytes.
            IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(mBoardHeader));
            Marshal.Copy(bytes, 0, buffer, WBU_HEADER_SIZE);
            mBoardHeader = (WbuBoardHeader)Marshal.PtrToStructure(buffer, typeof(WbuBoardHeader));
            Marshal.FreeHGlobal(buffer);

            // Multi-byte fields are stored big-endian; the strings need no reordering.
            mBoardHeader.hardwareRevision = (ushort)IPAddress.NetworkToHostOrder((short)mBoardHeader.hardwareRevision);
            mBoardHeader.optionFlags = (ushort)IPAddress.NetworkToHostOrder((short)mBoardHeader.optionFlags);
            mBoardHeader.checksum = (ushort)IPAddress.NetworkToHostOrder((short)mBoardHeader.checksum); // reorder after all calculations
            mHeaderValid = true;
        }

        private void WriteBoardHeader()
        {
            // Swaps byte order on a copy so the cached header keeps host order.
            WbuBoardHeader header = mBoardHeader;
            header.hardwareRevision = (ushort)IPAddress.HostToNetworkOrder((short)mBoardHeader.hardwareRevision);
            header.optionFlags = (ushort)IPAddress.HostToNetworkOrder((short)mBoardHeader.optionFlags);
            IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(mBoardHeader));
            byte[] arrayBuf = new byte[WBU_HEADER_SIZE];
            Marshal.StructureToPtr(header, buffer, false);
            Marshal.Copy(buffer, arrayBuf, 0, WBU_HEADER_SIZE);
            Marshal.FreeHGlobal(buffer);

            // calculate the checksum of the rest
            ushort sum = 0;
            // Sums words 0 to 30, skipping the checksum word at bytes 62 and 63.
            for (int i = 0; i < WBU_HEADER_SIZE - 2; i += 2) // the last two bytes are the checksum. we don't summ it up.
            {
                sum += (ushort)((arrayBuf[i] << 8) | (arrayBuf[i + 1]));
            }
            // Two's complement makes the full 32-word sum wrap to 0. Example: if the data words
            // sum to 0x1234, the checksum is 0xEDCC.
            sum = (ushort)(~sum + 1);
            // Stored big-endian to match how ReadBoardHeader sums the words.
            arrayBuf[WBU_HEADER_SIZE - 2] = (byte)((sum & 0xff00) >> 8);
            arrayBuf[WBU_HEADER_SIZE - 1] = (byte)(sum & 0xff);
            mBoardHeader.checksum = sum;

            // this method would throw exceptions if the header can not be written.
            FlashFileInfo fileInfo = mFlashInfoFiles.FileInfo(0);
            FlashStream stream = new FlashStream(mFlashInfoFiles.Flash, fileInfo.BlockNum, 1, FileAccess.Write);
            stream.Write(arrayBuf, 0, WBU_HEADER_SIZE);

            // always read again
            mHeaderValid = false;
        }

        /// <summary>
        /// Copies every staged Pending* value into the header; the extra word is always written as
        /// 0.
        /// </summary>
        private void UpdateBoardHeader()
        {
            mBoardHeader.hardwareRevision = PendingHardwareRevision;
            mBoardHeader.partNumber = PendingPartNumber;
            mBoardHeader.serialNumber = PendingSerialNumber;
            mBoardHeader.materialRevision = PendingMaterialRevision;
            mBoardHeader.ofRevision = PendingOfRevision;
            mBoardHeader.name = PendingName;
            mBoardHeader.optionFlags = PendingOptionFlags;
            mBoardHeader.extra = 0;
        }

        /// <summary>
        /// For WBU. Write the board header in the structure into the Flash storage.
        /// </summary>
        public void BoardWrite()
        {
            // Staged values must be copied in before the write, or the old header contents are
            // written back.
            UpdateBoardHeader();
            WriteBoardHeader();
        }
        #endregion WBU Board Header Flash Layout

        #region public properties
        /// <summary>
        /// Little endian uint16
        /// maps to a hardware revision
        /// </summary>
        public UInt16 HardwareRevision
        {
            get { ReadBoardHeader(); return mBoardHeader.hardwareRevision; }
            // Writes to flash immediately, then syncs the pending copy so a later BoardWrite does
            // not undo the change.
            set { mBoardHeader.hardwareRevision = value; WriteBoardHeader(); PendingHardwareRevision = value; }
        }
        public UInt16 PendingHardwareRevision { get; set; }
        /// <summary>
        /// Agilent part number 12 characters, case sensitive
        /// </summary>
        public string PartNumber
        {
            get { ReadBoardHeader(); return mBoardHeader.partNumber; }
            set { mBoardHeader.partNumber = value; WriteBoardHeader(); PendingPartNumber = value; }
        }
        public string PendingPartNumber { get; set; }
        public int PartNumberSize { get { return (int)PART_NUMBER_SIZE; } }
        /// <summary>
        /// can contain Agilent material revision
        /// 5 characters, case sensitive
        /// </summary>
        public string MaterialRevision
        {
            get { ReadBoardHeader(); return mBoardHeader.materialRevision; }
            set { mBoardHeader.materialRevision = value; WriteBoardHeader(); PendingMaterialRevision = value; }
        }
        public string PendingMaterialRevision { get; set; }
        public int MaterialRevisionSize { get { return (int)MATERIAL_REVISION_SIZE; } }
        /// <summary>
        /// maps to an official D4X0 revision option x
        /// 1 case insentitive letter character or space
        /// </summary>
        public char OfRevision
        {
            get { ReadBoardHeader(); return mBoardHeader.ofRevision; }
            set { mBoardHeader.ofRevision = value; WriteBoardHeader(); PendingOfRevision = value; }
        }
        public char PendingOfRevision { get; set; }
        /// <summary>
        /// Name for the board, e.g. D4X0A
        /// </summary>
        public string Name
        {
            get { ReadBoardHeader(); return mBoardHeader.name; }
            set { mBoardHeader.name = value; WriteBoardHeader(); PendingName = value; }
        }
        public string PendingName { get; set; }
        public int NameSize { get { return NAME_SIZE; } }
        /// <summary>
        /// Each bit specify if an option is available on the board according the limit file.
        /// LSB means first option flag.
        /// </summary>
        public ushort OptionFlags
        {
            get { ReadBoardHeader(); return mBoardHeader.optionFlags; }
            set { mBoardHeader.optionFlags = value; WriteBoardHeader(); PendingOptionFlags = value; }
        }
        public ushort PendingOptionFlags { get; set; }
        /// <summary>
        /// Clear all the valued to default
        /// </summary>
        public void Clear()
        {
            // Pending values are reset from flash only when a valid header exists; otherwise they
            // stay as they are.
            ReadBoardHeader();
            if (mHeaderValid)
            {
                PendingHardwareRevision = mBoardHeader.hardwareRevision;
                PendingPartNumber = mBoardHeader.partNumber;
                PendingSerialNumber = mBoardHeader.serialNumber;
                PendingMaterialRevision = mBoardHeader.materialRevision;
                PendingOfRevision = mBoardHeader.ofRevision;
                PendingName = mBoardHeader.name;
                PendingOptionFlags = mBoardHeader.optionFlags;
            }
        }
        /// <summary>
        /// Board notes
        /// Notes are currently not supported by wbu board header
        /// </summary>
        public string Notes
        {
            get { return string.Empty; }
            set { }
        }
        public int NotesSize { get { return 1; } }

        public string PendingNotes
        {
            get { return string.Empty; }
            set { }
        }

        public string SerialNumber
        {
            get { ReadBoardHeader(); return mBoardHeader.serialNumber; }
            set { mBoardHeader.serialNumber = value; WriteBoardHeader(); PendingSerialNumber = value; }
        }
        public string PendingSerialNumber { get; set; }

        public int SerialNumberSize { get { return SERIAL_NUMBER_SIZE; } }

        /// <summary>
        /// Board version consists of hw revision, material revision and option revision
        /// Strs are appended with comma as separator.
        /// </summary>
        public string BoardVersion
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                ReadBoardHeader();
                sb.Append(mBoardHeader.hardwareRevision.ToString());
                sb.Append(',');
                sb.Append(mBoardHeader.materialRevision);
                sb.Append(',');
                sb.Append(mBoardHeader.ofRevision);
                return sb.ToString();
            }
            set
            {
                // Parses "hw,material,of" into the pending fields, which are then written; the
                // header fields read from those pending values, not from the string directly.
                PendingBoardVersion = value; // for default behavior. Cached drivers don't read back
                mBoardHeader.hardwareRevision = PendingHardwareRevision;
                mBoardHeader.materialRevision = PendingMaterialRevision;
                mBoardHeader.ofRevision = PendingOfRevision;

                WriteBoardHeader();
            }
        }

        /// <summary>
        /// Up to 6 characters are allowed for the hardware revision, plus the material revision,
        /// plus 1 character each for comma and option revision.
        /// </summary>
        public int BoardVersionSize { get { return 6 + MaterialRevisionSize + 1 + 1; } }

        public string PendingBoardVersion
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(PendingHardwareRevision.ToString());
                sb.Append(',');
                sb.Append(PendingMaterialRevision);
                sb.Append(',');
                sb.Append(PendingOfRevision);
                return sb.ToString();
            }
            set
            {
                string[] header = new string[3];
                header = value.Split(',');
                int tokens = header.Length;
                // Throws on non-numeric or out-of-range input. Missing later tokens fall back to
                // an empty material revision and option revision '0', e.g. "3" gives 3, "", '0'.
                PendingHardwareRevision = Convert.ToUInt16(header[0]);
                PendingMaterialRevision = tokens > 1 ? header[1] : string.Empty;
                PendingOfRevision = tokens > 2 && header[2].Length > 0 ? header[2][0] : '0';
            }
        }

        public string FpgaVersion
        {
            get
            {
                // Boards built without version bitfields report "undefined" instead of throwing.
                if (mFieldRev == null || mFieldMajor == null || mFieldMinor == null)
                {
                    return "undefined";
                }

                // Read the fields in the bit file
                int regValue = mFieldRev.Read();

                // Convert read fields to hex and construct a string
                int major = regValue & (0xf);
                int minor = (regValue >> 4) & (0xf);
                return (String.Format("{0}.{1}.{2}.{3}", mFieldMajor.Value.ToString("X"), mFieldMinor.Value.ToString("X"), minor.ToString("X"), major.ToString("X")));
            }
        }

        public string MinimumFpgaVersion
        {
            get { return mMinimumFpgaVersion; }
            set { mMinimumFpgaVersion = value; }
        }

        public string FpgaBuildDate
        {
            get
            {
                string buildDate;
                string buildTime;
                mFpgaBitFileFlash.ReadBitFileInfoFromFlash(out buildDate, out buildTime);
                return buildDate + ":" + buildTime;
            }
        }

        public string FpgaDescription
        {
            get
            {
                string arbitraryRev;
                string userRev;
                string projectRev;
                string path;
                int version;
                mFpgaBitFileFlash.ReadBitFileInfoFromFlash(out arbitraryRev, out userRev, out projectRev, out path, out version);
                return string.Format("{0}, {1}, {2}", arbitraryRev, userRev, version);
            }
        }

        /// <summary>
        /// Returns 0 when no flash is attached.
        /// </summary>
        public ulong FlashID
        {
            get
            {
                ulong flashID = 0;
                AbstractFlash flash = mFpgaBitFileFlash.Flash;
                if (flash != null)
                {
                    flash.UniqueFlashID(out flashID);
                }
                return flashID;
            }
        }

        /// <summary>
        /// Not supported in WBU
        /// </summary>
        public string ModuleSerialNumber
        {
            get { return string.Empty; }
            set { }
        }
        #endregion public properties

    }
}
