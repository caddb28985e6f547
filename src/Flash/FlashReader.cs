/*
 * Reads bytes from a fixed range of flash blocks, addressed relative to the start of that range.
 * FlashReaderWriterBase builds a FlashMemRegion from the starting block and block count and keeps
 * it with the flash device. FlashReader's reads convert region offsets to absolute flash addresses
 * and fetch data through the flash buffer in buffer-sized chunks. Each read advances the region's
 * shared read/write position, so a read without an address continues where the previous one ended.
 */
using System;

using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Core.Register;
 
namespace Agilent.ModularInstruments.Core.Flash
{
    internal class FlashReader : FlashReaderWriterBase
    {
        public FlashReader(AbstractFlash flash, uint startingBlock, uint numberOfBlocks): base(flash, startingBlock, numberOfBlocks)
        {
        }

        public void Seek(uint newAddr_regionBased)
        {
            // Only moves the region's next read/write position; no flash access happens until a
            // later read.
            mFMR.SetRegionAddress(newAddr_regionBased);
        }

        public void Read(uint startAddr_regionBased, uint numberOfBytes, out byte [] dataRead)
        {
            dataRead = Read(startAddr_regionBased, numberOfBytes);
        }

        public void Read(uint numberOfBytes, out byte [] dataRead)
        {
            // Continues from the position left by the last Seek or Read on this region.
            uint offset = mFMR.NextRegionReadWriteAddr;
            dataRead = Read(offset, numberOfBytes);
        }

        public byte[] Read(uint startAddr_regionBased, uint numberOfBytes)
        {
            // Checks the region offset of the last requested byte, so a read past the region's end
            // fails before any flash access; for example, start 100 with 8 bytes checks offset
            // 107.
            mFMR.ValidateRegionAddress(startAddr_regionBased + numberOfBytes - 1);

            uint flashReadStartAddress = mFMR.GetFlashAbsoluteAddress(startAddr_regionBased);

            //allocate memory
            byte[] dataRead = new byte[numberOfBytes];
            uint bytesRead = numberOfBytes;
            uint currentBufferOffset = 0;
            uint flashBufSize = mFlash.FlashBufSize_Bytes;

            // Splits the request into buffer-sized reads: with a 256-byte buffer, 600 bytes are
            // read as 256, then 256, then the remaining 88.
            while (numberOfBytes > flashBufSize)
            {
                mFlash.ReadFlashBuf(dataRead,
                    currentBufferOffset,
                    flashBufSize,
                    flashReadStartAddress);
                currentBufferOffset += flashBufSize;
                flashReadStartAddress += flashBufSize;
                numberOfBytes -= flashBufSize;
            }

            //Read remaining bytes, should be less than flashBufSize
            if (numberOfBytes > 0)
            {
                mFlash.ReadFlashBuf(dataRead,
                    currentBufferOffset,
                    numberOfBytes,
                    flashReadStartAddress);
            }

            // The position advances by the whole request, every chunk included.
            mFMR.IncNextRegionReadWriteAddress(bytesRead);

            return dataRead;
        }
    }

    public class FlashReaderWriterBase
    {
        protected FlashMemRegion mFMR;
        protected AbstractFlash mFlash;

        public FlashReaderWriterBase(AbstractFlash flash, uint startingBlock, uint numberOfBlocks)
        {
            mFMR = new FlashMemRegion(startingBlock, numberOfBlocks, flash);
            mFlash = flash;
        }

        public uint RegionSize_Bytes
        {
            get
            {
                return mFMR.RegionSize_Bytes;
            }
        }

        public uint RegionSize_32BitWords
        {
            // Size in 32-bit words.
            get
            {
                return mFMR.RegionSize_32BitWords;
            }
        }

        public uint RegionBeginningCmdAddr
        {
            // Flash beginning command address for this block reader/writer
            // This address is 64-byte aligned and can be used in the Flash Control Register
            // as the Flash Byte Address beginning location.
            get
            {
                return mFMR.RegionBeginningCmdAddr;
            }
        }

   
    }
}
