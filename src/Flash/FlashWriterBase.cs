 
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Core.Register;


  
namespace Agilent.ModularInstruments.Core.Flash
{
    /// <summary>
    /// Base writer: splits each write into an aligned front portion, buffer-sized chunks and a
    /// final remainder. Erase, verify, lock and position updates are left to WriteWithErase.
    /// </summary>
    public class FlashWriterBase : FlashReaderWriterBase
    {
        public FlashWriterBase(AbstractFlash flash, uint startingBlock, uint numberOfBlocks) : base(flash, startingBlock, numberOfBlocks) { }

        ///<summary>
        /// arrayIndex:  offset in data to start writing
        /// numBytes:  number of bytes to write.  A number of bytes will be written equal to or larger than this including
        /// 2 32-bit word boundaries.  (64 bits, up to 56 bits higher than the requested size)
        /// The value of nextFlashReadWriteAddr is updated, so make sure bytes are aligned to 64 bits.
        ///</summary>
        protected void WriteEnforcing64bitAlignment(byte[] data, int arrayIndex, int numBytes)
        {
            uint regionEndAddr = mFMR.nextBlockAddr;

            // may throw PlxDeviceException on addressing error.
            mFMR.ValidateRegionAddress((uint)(mFMR.NextRegionReadWriteAddr + numBytes - 1));
            
            // Resets the command start address after the bounds check and before any data is
            // written.
            mFMR.SetCmdStartAddr();

            // It is impossible to reprogram the last 64 bits and expect it to work.  we actually lose our
            // 64 bit word, it can't be reprogrammed.
            
            // Write unaligned front portion
            int mod64 = (int)(mFMR.NextRegionReadWriteAddr) & 63;
           
            // Fills up to the next 64-byte boundary first. Unlike the static helper, this path
            // does not pad short source arrays.
            if (mod64 != 0)
            {
                // Write unaligned front portion to end of 512-bit boundary
                // Ensures following write is multiple of 512 and 64-bit bnd.
                mFlash.Verify32BitAlignment((uint)(mod64));
                int bytesToWrite = System.Math.Min(64 - mod64, numBytes);
                int bytesWritten = WriteWithErase(data, arrayIndex, bytesToWrite);

                arrayIndex += bytesWritten;
                numBytes -= bytesWritten;
            }

            // Write remaining data in buffer, be sure to not overrun the block size.
            int flashBufSize = (int)mFlash.FlashBufSize_Bytes;

            // Each chunk may stop short at a block boundary; the loop goes on with whatever
            // remains.
            while (numBytes > flashBufSize)
            {
                int bytesWritten = WriteWithErase(data, arrayIndex, flashBufSize);
                arrayIndex += bytesWritten;
                numBytes -= bytesWritten;
            }
            if (numBytes > 0)
            {
                int bytesWritten = WriteWithErase(data, arrayIndex, numBytes);
                arrayIndex += bytesWritten;
                numBytes -= bytesWritten;
            }
        }

        private int WriteWithErase(byte[] data, int arrayStartIndex, int numBytes)
        {
            return FlashStream_Static.WriteWithErase(mFMR, data, arrayStartIndex, numBytes);
        }

    }
}
