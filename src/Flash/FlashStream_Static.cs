using System;


  
namespace Agilent.ModularInstruments.Core.Flash
{
    /// <summary>
    /// Transfer helpers shared by FlashStream and the writer classes. Each helper works on a
    /// FlashMemRegion and moves its position.
    /// </summary>
    internal static class FlashStream_Static
    {
        public static void Read(FlashMemRegion mFMR, byte[] buffer, UInt32 bufferOffset, UInt32 numberOfBytes)
        {
            AbstractFlash flash = mFMR.Flash;
            UInt32 flashAbsoluteAddr = mFMR.NextFlashReadWriteAddr;
            UInt32 bytesRead = numberOfBytes;
 
            // DMA transfers need 8-byte multiples and always land at array index 0. A misaligned
            // length or a nonzero offset goes through a padded temporary array. For example, 13
            // bytes are read as 16 and the first 13 are copied out.
            if (flash.SupportsDMA)
            {
                // can use DMA, but read operations must be multiples of 8 bytes.
                // a DMA read always lands at the start of its array, so an offset needs the copy too.
                if ((numberOfBytes & 7) != 0 || bufferOffset != 0)
                {
                    // Rounds up to a multiple of 8: (13 + 7) & ~7 = 16.
                    int newReadSize = ((int)numberOfBytes + 7) & ~7;

                    // verify that we are about to access inside our region.
                    mFMR.ValidateRegionAddress( mFMR.NextRegionReadWriteAddr + (UInt32)newReadSize-1);

                    byte[] dataArray = new byte[newReadSize];
                    flash.ReadFlashUsingDMA(dataArray, (uint)newReadSize, flashAbsoluteAddr);
                    //copy subarray back to the original buffer.
                    Buffer.BlockCopy(dataArray, 0, buffer, (int)bufferOffset, (int)numberOfBytes);
                }
                else
                {
                    // verify that we are about to access inside our region.
                    mFMR.ValidateRegionAddress(mFMR.NextRegionReadWriteAddr  + numberOfBytes-1);

                    flash.ReadFlashUsingDMA(buffer, numberOfBytes, flashAbsoluteAddr);
                }

            }
            else
            {
                // FIFO reads need only be multiples of 4 bytes.
                UInt32 currentBufferOffset = bufferOffset;
                UInt32 flashBufSize = flash.FlashBufSize_Bytes;

                // FIFO path: splits the read into chunks no larger than the hardware buffer, the
                // same way FlashReader.Read does.
                while (numberOfBytes > flashBufSize)
                {
                    flash.ReadFlashBuf(buffer,
                        currentBufferOffset,
                        flashBufSize,
                        flashAbsoluteAddr);
                    currentBufferOffset += flashBufSize;
                    flashAbsoluteAddr += flashBufSize;
                    numberOfBytes -= flashBufSize;

                }

                 //Read remaining bytes, should be less than flashBufSize
                if (numberOfBytes > 0)
                {
                    flash.ReadFlashBuf(buffer,
                        currentBufferOffset,
                        numberOfBytes,
                        flashAbsoluteAddr);
                }

              
            }
            // verified in the ReadFlashBuf above.
            mFMR.IncNextRegionReadWriteAddress(bytesRead);

        }


        ///<summary>
        /// arrayIndex:  offset in data to start writing
        /// numBytes:  number of bytes to write.  A number of bytes will be written equal to or larger than this including
        /// 2 32-bit word boundaries.  (64 bits, up to 56 bits higher than the requested size)
        /// The value of nextFlashReadWriteAddr is updated, so make sure bytes are aligned to 64 bits.
        ///</summary>
        internal static void WriteEnforcing64bitAlignment(FlashMemRegion mFMR, byte[] data, int arrayIndex, int numBytes)
        {
            AbstractFlash flash = mFMR.Flash;
            UInt32 regionEndAddr = mFMR.nextBlockAddr;

            // may throw PlxDeviceException on addressing error.
            mFMR.ValidateRegionAddress((uint)(mFMR.NextRegionReadWriteAddr + numBytes - 1));

            // Wrapping does not occur anymore, an error occurs if we go beyond bounds now.
			
            // Check if reconfiguring during an existing DMA transfer (also erases)
            mFMR.SetCmdStartAddr();

            // It is impossible to reprogram the last 64 bits and expect it to work.  we actually lose our
            // 64 bit word, it can't be reprogrammed.
            
            // Write unaligned front portion
            int mod64 = (int)(mFMR.NextRegionReadWriteAddr) & 63;
           
            // A write starting partway into a 64-byte unit first fills that unit up to the
            // boundary, so later chunks start aligned. For example, position 40 gives 24 bytes
            // here.
            if (mod64 != 0)
            {
                // Write unaligned front portion to end of 512-bit boundary
                // Ensures following write is multiple of 512 and 64-bit bnd.
                flash.Verify32BitAlignment((uint)(mod64));
                int bytesToWrite = 64 - mod64;
              
                // Write from beginning of array up to 64-byte boundary.

                // be sure that we aren't going to overrun.
                byte[] safeArray = data;
                // Pads the source when the caller's array is shorter than the front portion, so
                // the fill never reads past the end of data. The pad bytes are zeros.
                if (safeArray.Length < bytesToWrite)
                {
                    // lets copy data to another, larger, array to avoid exception.
                    // is part of the test: "WriteRead64ByteAlignmentTest" 
                    // should pass but be "a bit slower"
                    safeArray = new byte[bytesToWrite];
                    Buffer.BlockCopy(data, 0, safeArray, 0, data.Length);
                }

                int bytesWritten = WriteWithErase(mFMR, safeArray, arrayIndex, bytesToWrite);

                arrayIndex += bytesWritten;
                numBytes -= bytesWritten;
            }

            // Write remaining data in buffer, be sure to not overrun the block size.
            int flashBufSize = (int)flash.FlashBufSize_Bytes;

            // Splits the rest into hardware-buffer-sized writes. Each call may return fewer bytes,
            // stopping at a block boundary, and the loop continues from there.
            while (numBytes > flashBufSize)
            {
                int bytesWritten = WriteWithErase(mFMR, data, arrayIndex, flashBufSize);
                arrayIndex += bytesWritten;
                numBytes -= bytesWritten;

            }

            //Write remaining bytes, should be less than FLASH_BUF_SIZE
            
            if (numBytes > 0)
            {
                int bytesWritten = WriteWithErase(mFMR, data, arrayIndex, numBytes);
                arrayIndex += bytesWritten;
                numBytes -= bytesWritten;
            }
            
            // Address update done in WriteWithErase grr!
 
        }

        // helper function that both FlashWriter and FlashStreamWriter utilizes.  In C-world this
        // was a macro, since there is no 'friends' function support or other approaches, it was
        // easier to loosely couple FlashMemRegion to external functions using a public interface.
        internal static int WriteWithErase(FlashMemRegion fmr, byte[] data, int arrayStartIndex, int numBytes)
        {
            // Writes one chunk at the current position and returns the count actually written.
            // That count may be less than requested when the chunk reaches the block end.
            AbstractFlash flash = fmr.Flash;
            uint currentFlashAddr = fmr.NextFlashReadWriteAddr;
            uint nextBlockAddr = fmr.nextBlockAddr; // since past the switch uses it for this block.

            // Erase Block if necessary
            if (fmr.bEraseBeforeWrite)
            {
                // Erases the whole block before its first write in this pass, then clears the flag
                // so the block is not erased again.
                flash.EraseFlashBlockAndWait((int)currentFlashAddr, false);
                fmr.bEraseBeforeWrite = false;
                fmr.bBlockIsErased[fmr.currentBlockNum] = true;
            }

            // If trying to confiugure past this block, then
            // set to something in this block
            if (nextBlockAddr + numBytes > fmr.blockSize)
                numBytes = (int)(fmr.blockSize - nextBlockAddr);

            // Now write data to flash
            flash.WriteFlashBuf(data, arrayStartIndex, numBytes, currentFlashAddr);

            // if verifying, read-back the data to verify.
            if (fmr.bVerify)
            {
                // inefficent way, lots of new's and big copies -- this only happens once or twice per program run
                // but we don't check for the allocation failures too.
                byte[] reReadData = new byte[numBytes];
                // Read-back check compares every written byte and throws on the first mismatch.
                flash.ReadFlashBuf(reReadData, 0, (uint)numBytes, currentFlashAddr);

                // check for verify error.
                for (int i = 0; i < numBytes; ++i)
                {
                    if (reReadData[i] != data[arrayStartIndex+i])
                        throw new Exception("FLASH verify error");
                }
            }

            // See if end of range was hit, and do write block lock @end of block
            if (fmr.IncNextRegionReadWriteAddress((uint)numBytes))
                flash.LockBlockAndWait((int)currentFlashAddr);

            return numBytes;

        }

    };


}
