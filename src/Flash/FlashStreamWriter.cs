using System;



  
namespace Agilent.ModularInstruments.Core.Flash
{
    /// <summary>
    /// Implements a very conservative streaming interface to the flash.
    /// </summary>
    public class FlashStreamWriter : FlashWriterBase
    {
        public FlashStreamWriter(AbstractFlash flash,uint startingBlock, uint numberOfBlocks)
            : base(flash, startingBlock, numberOfBlocks) { }


        /// <summary>
        /// Convenience method to write all of data.  
        /// Could be replaced with a disk file writer.Write() extension to make it work as
        /// disk->flash, might need to available in other legacy implementations.
        /// </summary>
        /// <exception cref="PlxDeviceException">{ EXCepetion thrown on Stream/Flash failures.</exception>
        public virtual void Write(byte[] data)
        {
            FlashStream_Static.WriteEnforcing64bitAlignment(mFMR, data, 0, data.Length);
        }


        /// <summary>  Seeks forward in flash memory only
        /// </summary>
        /// <param name="newWriteAddress"> new address expressed in region bytes</param>
        public void Seek(int newWriteAddress)
        {
            int oldWriteAddress = (int)mFMR.NextRegionReadWriteAddr;
            if (newWriteAddress < oldWriteAddress)
                throw new Exception("Attempt to seek backwards. Moving backwards is not allowed on FlashStreamWriter.");

            // may throw PlxDeviceException Exception
            mFMR.ValidateRegionAddress((uint)newWriteAddress);    

            if (mFMR.SetRegionAddress((uint)newWriteAddress))
            {
                   // If seeking from one block to another, then the old previous block was done writing.
                   // Lock the old block before switching blocks.  Often this is a No-op as users
                   // typically will lock all blocks anyway.
                   mFlash.LockBlockAndWait((int)mFMR.GetFlashAbsoluteAddress((uint)oldWriteAddress));
            }
        }
    }
 }
