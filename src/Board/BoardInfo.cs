/*
 * Presents board identity and FPGA details from two sources: strings in numbered flash files
 * (serial number, board version, notes and module serial number), and version bit fields together
 * with the bit-file header in flash. Each of the first three setters writes flash and also updates
 * its Pending copy. Clear copies the stored values into the Pending properties, and the
 * constructor calls it so they start equal to what is in flash.
 */
using System;
using Agilent.ModularInstruments.Core.Flash;
using Agilent.ModularInstruments.Core.Fpga;

using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.Register;

namespace Agilent.ModularInstruments.Core.Board
{
    public class BoardInfo : IBoardInfo
    {
        readonly IFlashFileSystem mFlashInfoFiles;
        readonly FpgaBitFileFlash mFpgaBitFileFlash;
        readonly IBitField mFieldMajor;
        readonly IBitField mFieldMinor;
        readonly IBitField mFieldRev;
        readonly string mMinimumFpgaVersion;
        public BoardInfo(IFlashFileSystem flashInfoFiles, FpgaBitFileFlash fpgaBitFileFlash, 
                      IBitField FieldMajor, IBitField FieldMinor, IBitField FieldRev, string minimumFpgaVersion) {
            mFlashInfoFiles = flashInfoFiles;
            mFpgaBitFileFlash = fpgaBitFileFlash;
            mFieldMajor = FieldMajor;
            mFieldMinor = FieldMinor;
            mFieldRev = FieldRev;
            // Placed before Clear so that no other access during construction comes before this
            // read.
            if (mFieldRev != null)
                mFieldRev.Read(); // this register has sticky bits and needs to be read before any other reads.
            mMinimumFpgaVersion = minimumFpgaVersion;
            Clear();
        }

        /// <summary>
        /// Discards pending edits by rereading files 1, 2 and 0 from flash; a failing read throws
        /// from here and therefore from the constructor.
        /// </summary>
        public void Clear() {
            PendingBoardVersion = BoardVersion;
            PendingNotes = Notes;
            PendingSerialNumber = SerialNumber;
        }
        

        #region IBoardInfo Members

        public String Notes 
        {
            get { return mFlashInfoFiles.ReadFlashFileAsString(2); }
            // Writes file 2 and then mirrors the value into PendingNotes so the pending copy
            // matches what was stored.
            set { mFlashInfoFiles.WriteFlashFile(2, value); PendingNotes = value; } 
        }

        public int NotesSize
        {
            // Size as reported by the file system for file 2.
            get { return mFlashInfoFiles.FileSize(2); }
        }

        public String PendingNotes { 
            get;
            set;
        }

        public String SerialNumber
        {
            get { return mFlashInfoFiles.ReadFlashFileAsString(0); }
            set { mFlashInfoFiles.WriteFlashFile(0, value); PendingSerialNumber = value; } 
        }

        public int SerialNumberSize
        {
            get { return mFlashInfoFiles.FileSize(0); }
        }

        public String PendingSerialNumber
        {
            get;
            set;
        }

        public String BoardVersion
        {
            get { return mFlashInfoFiles.ReadFlashFileAsString(1); }
            set { mFlashInfoFiles.WriteFlashFile(1, value); PendingBoardVersion = value; }
        }

        public int BoardVersionSize
        {
            get { return mFlashInfoFiles.FileSize(1); }
        }

        public String PendingBoardVersion
        {
            get;
            set;
        }

        public String FpgaVersion
        {
            get {
              // If any field is missing, the text "undefined" is returned instead of a version,
              // and callers that parse the major part cannot parse it.
              if ((mFieldRev == null) || (mFieldMajor == null) || (mFieldMinor == null)) {
                  return "undefined";
              }
              // Major and minor come from Value without a Read call, while the revision field is
              // read now; its high nibble becomes the third part and its low nibble the fourth,
              // all in hex. For example, major 2, minor 1 and a read of 0x3A give 2.1.3.A.
              int rbgRev = mFieldRev.Read();
              int fpgaRev = (rbgRev & 0x0F);
              int fpgaMinor = ((rbgRev & 0xF0) >> 4);
              return String.Format("{0}.{1}.{2}.{3}", mFieldMajor.Value.ToString("X"), 
                               mFieldMinor.Value.ToString("X"), fpgaMinor.ToString("X"),
                               fpgaRev.ToString("X"));
            }
        }

        public string MinimumFpgaVersion {
            get {
                return mMinimumFpgaVersion;
            }
        }

        public String FpgaBuildDate
        {
            get {
               string fileName, buildDate;
               mFpgaBitFileFlash.ReadBitFileInfoFromFlash(out fileName, out buildDate);
               // Joins the file name and build date from the flash bit-file header with a colon.
               return fileName + ":" + buildDate;
            }
        }

        public String FpgaDescription
        {
            get {
               string fileName, partName, areaGroup, buildDate;
               int bitFileLength;
               mFpgaBitFileFlash.ReadBitFileInfoFromFlash(out fileName, out partName, out areaGroup, 
                                                      out buildDate, out bitFileLength);
               // Shows only the file name, part name and length; area group and build date are
               // read but not used.
               return string.Format("{0}, {1}, {2}", fileName, partName, bitFileLength); 
            }
        }
        
        public UInt64 FlashID
        {
            get
            {
              // Stays 0 when there is no flash; otherwise UniqueFlashID fills it.
              UInt64 retVal = 0;
              var flash = mFpgaBitFileFlash.Flash;
              if ( flash != null)
                flash.UniqueFlashID(out retVal);

              return retVal;
            }
        }

        public String ModuleSerialNumber {
           get
           {
               // File 3 has no Pending copy, and Clear does not touch it.
               return mFlashInfoFiles.ReadFlashFileAsString(3);
           }

           set
           {
               mFlashInfoFiles.WriteFlashFile(3, value);
           }
        }
        #endregion
    }
}
