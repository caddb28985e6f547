/*
 * Streams an FPGA .bit file to a target in chunks, and each subclass picks the target: flash
 * memory or JTAG configuration. The base class opens or takes a BinaryReader and calls
 * InitializeDelegate. It then hands the reader, the chosen data swapping, its
 * WriteBitArrayDelegate and CleanupDelegate callbacks, the progress and finished callbacks and the
 * description to XilinxBitFile.WriteBitFileInThread. The flash subclass writes each chunk through
 * a FlashWriter, which it either creates itself or takes from the caller so several files can
 * share one writer, and it can read a stored file's header back.
 */
using System.IO;
using Agilent.ModularInstruments.Core.Utility.Arrays;
using Agilent.ModularInstruments.Core.Flash;

namespace Agilent.ModularInstruments.Core.Fpga
{
    /// <summary>
    /// Subclasses supply three hooks: InitializeDelegate runs before the write is handed off,
    /// WriteBitArrayDelegate receives each byte array, and CleanupDelegate is passed along as the
    /// cleanup callback.
    /// </summary>
    public abstract class FpgaBitFile
    {
        #region Private/internal member variables/functions
        private string mDescription;

        internal abstract void InitializeDelegate();
        internal abstract void WriteBitArrayDelegate(byte[] bitArray, bool bLastBitArray);
        internal abstract void CleanupDelegate();
        /// <summary>
        /// 
        /// </summary>
        /// <param name="WriteOperationDescription">A description for error messages on an abstract (e.g. flash) file interface to be used.</param>
        protected FpgaBitFile(string WriteOperationDescription)
        {
            // Kept for the write call, which receives it as the description of the operation.
            mDescription = WriteOperationDescription;
        }


        #endregion
        internal string Description { get { return mDescription;} }
        protected void WriteBitFile(string filePath, DataSwapping dataSwapping, BitFileWriteProgressDelegate progressFunc, BitFileWriteFinishedDelegate writeFinishedFunc)
        {
            // The reader is closed here only when the write call throws; on success this method
            // leaves it open.
            BinaryReader br = XilinxBitFile.OpenBitFileAsBinaryReader(filePath, true /* bDisplayErrorMessage */);
            try
            {
                WriteBitFile(br, dataSwapping, progressFunc, writeFinishedFunc);
            }
            catch
            {
                if (br != null)
                    br.Close();
                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
        }
        protected void WriteBitFile(BinaryReader br, DataSwapping dataSwapping, BitFileWriteProgressDelegate progressFunc, BitFileWriteFinishedDelegate writeFinishedFunc)
        {
            // Runs synchronously before the write is started, so the flash writer or JTAG setup
            // exists before the first array arrives.
            InitializeDelegate();
            XilinxBitFile.WriteBitFileInThread(br, dataSwapping, new BitArrayWriteDelegate(this.WriteBitArrayDelegate), new CleanupDelegate(this.CleanupDelegate), progressFunc, writeFinishedFunc, mDescription);
        }
    }//end class

    public class FpgaBitFileFlash : FpgaBitFile
    {
        #region Private/internal member variables/functions
        Flash.AbstractFlash mFlash;
        /// <summary>
        /// Block count for a FlashWriter that this class creates itself, starting at block 0.
        /// </summary>
        uint mFlash_BlocksForBitFile;
        FlashWriter mFlashWriter;
        DataSwapping mDataSwapping;
        /// <summary>
        /// True while a caller-supplied FlashWriter must be used: InitializeDelegate then keeps it,
        /// and CleanupDelegate clears the flag so a later write without a writer creates a fresh
        /// one.
        /// </summary>
        bool mUseUserSuppliedFMR;

        #endregion
        internal FpgaBitFileFlash(Flash.AbstractFlash flash, uint BlocksUsedByBitFile, DataSwapping swapping) : base("Writing .bit file to Flash.")
        {
            mFlash = flash;
            mFlash_BlocksForBitFile = BlocksUsedByBitFile;
            mDataSwapping = swapping;
        }


        internal Flash.AbstractFlash Flash { get { return mFlash; } }
        /// <summary>
        /// The flag is ignored here; every array goes straight to the current FlashWriter.
        /// </summary>
        internal override void WriteBitArrayDelegate(byte[] bitArray, bool bFileIsEmpty)
        {
            mFlashWriter.Write(bitArray);
        }
        internal override void CleanupDelegate()
        {
            mUseUserSuppliedFMR = false;
        }

        internal override void InitializeDelegate()
        {
            // Without a supplied writer, every call replaces mFlashWriter with a new one over
            // mFlash, starting at block 0 and spanning mFlash_BlocksForBitFile blocks.
            if (!mUseUserSuppliedFMR) // FlashWriter is already initialized
                mFlashWriter = new FlashWriter(mFlash, 0, mFlash_BlocksForBitFile);
        }
        #region public interface
        /// <summary>
        /// This method takes an already opened FlashWriter so that more than one bit file can be written to flash during flash initialization.
        /// </summary>
        /// <param name="br">BinaryReader opened from a Xilinx .bit file</param>
        /// <param name="fw">FlashWriter to use</param>
        internal void WriteBitFileToFlash(BinaryReader br, Flash.FlashWriter fw, BitFileWriteProgressDelegate bitFileWriteProgressFunc, BitFileWriteFinishedDelegate writeFinishedFunc)
        {
            // The writer and flag must be set before WriteBitFile, because it calls
            // InitializeDelegate at once and that method reads the flag.
            mFlashWriter = fw;
            mUseUserSuppliedFMR = true;
            WriteBitFile(br, mDataSwapping, bitFileWriteProgressFunc, writeFinishedFunc);
        }

        internal void WriteBitFileToFlash(string filePath, Flash.FlashWriter fw, BitFileWriteProgressDelegate progressFunc, BitFileWriteFinishedDelegate writeFinishedFunc)
        {
            mFlashWriter = fw;
            mUseUserSuppliedFMR = true;
            WriteBitFile(filePath, mDataSwapping, progressFunc, writeFinishedFunc);
        }
        /// <summary>
        /// This overload does not set the flag, so it creates its own writer only if the flag is
        /// false, meaning it was never set or CleanupDelegate has cleared it.
        /// </summary>
        internal void WriteBitFileToFlash(string filePath, BitFileWriteProgressDelegate progressFunc, BitFileWriteFinishedDelegate writeFinishedFunc)
        {
            WriteBitFile(filePath, mDataSwapping, progressFunc, writeFinishedFunc);
        }

        internal void WriteBitFileToFlash(BinaryReader br, BitFileWriteProgressDelegate progressFunc, BitFileWriteFinishedDelegate writeFinishedFunc)
        {
            WriteBitFile(br, mDataSwapping, progressFunc, writeFinishedFunc);
        }

        /// <summary>
        /// A method for determining which .bit file is actually loaded onto the instrument and when it was built.
        /// </summary>
        /// <remarks>Outputs the name of the source .ncd file for the .bit file and when the .bit file was built.</remarks>
        internal void ReadBitFileInfoFromFlash(out string a_srcFile, out string b_device, out string c_builddate, out string d_buildtime, out int e_bitStreamSize_bytes)
        {
            // This overload always reads the header stored at block 0.
            ReadBitFileInfoFromFlash(0, out a_srcFile, out b_device, out c_builddate, out d_buildtime, out e_bitStreamSize_bytes);
        }

        internal void ReadBitFileInfoFromFlash(uint startingBlock, out string a_srcFile, out string b_device, out string c_builddate, out string d_buildtime, out int e_bitStreamSize_bytes)
        {
            // Create FlashReader
            FlashReader fr = new FlashReader(mFlash, startingBlock, 1);
            // A one-block reader starting at startingBlock feeds the data returned by fr.Read(0,
            // 9216u) to ParseBitFileInfo, which fills all five outputs.
            XilinxBitFile.ParseBitFileInfo(fr.Read(0, 9216u), out a_srcFile, out b_device, out c_builddate, out d_buildtime, out e_bitStreamSize_bytes);
        }
        /// <summary>
        /// A method for determining which .bit file is actually loaded onto the instrument and when it was built.
        /// </summary>
        /// <remarks>Outputs when the .bit file was built.</remarks>
        internal void ReadBitFileInfoFromFlash(out string c_builddate, out string d_buildtime)
        {
            c_builddate = string.Empty;
            d_buildtime = string.Empty;
            // a, b and c take the source file, device and size, which this overload discards.
            string a, b;int c;
            ReadBitFileInfoFromFlash(0, out a, out b, out c_builddate, out d_buildtime, out c);
        }
        #endregion
    }//end class

    public class FpgaBitFileJTAG : FpgaBitFile
    {
        #region Private/internal member variables/functions
        SlugJTAG mSlugJTAG;

        #endregion
        internal FpgaBitFileJTAG(SlugJTAG jtag) : base("Configuring FPGA over JTAG.")
        {
            mSlugJTAG = jtag;
        }

        #region public interface
        internal void ConfigFpga(BinaryReader br, BitFileWriteProgressDelegate progressFunc, BitFileWriteFinishedDelegate writeFinishedFunc)
        {
            // JTAG configuration always uses Endian32bitSwap, whatever swapping the flash subclass
            // was built with.
            WriteBitFile(br, DataSwapping.Endian32bitSwap, progressFunc, writeFinishedFunc);
        }
        internal void ConfigFpga(string filePath, BitFileWriteProgressDelegate progressFunc, BitFileWriteFinishedDelegate writeFinishedFunc)
        {
            WriteBitFile(filePath, DataSwapping.Endian32bitSwap, progressFunc, writeFinishedFunc);
        }
        #endregion

        internal override void WriteBitArrayDelegate(byte[] bitArray, bool bFileIsEmpty)
        {
            // The last-array flag is passed on to the JTAG driver unchanged.
            mSlugJTAG.BitArrayWrite(bitArray, bFileIsEmpty);
        }
        internal override void CleanupDelegate()
        {
            // Passed to the write as its cleanup callback, so completing the configuration follows
            // the data arrays.
            mSlugJTAG.CompleteFpagConfiguration();
        }
        internal override void InitializeDelegate()
        {
            mSlugJTAG.InitalizeFpgaConfig();
        }

    }//end class

}//endnamespace
