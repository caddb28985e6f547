/*
 * Writes data into a fixed range of flash blocks at a given region offset. The shorter overloads
 * default to the whole array and index 0, and all of them end by setting the region position and
 * then passing the data to the shared 64-bit-aligned erase-and-write routine.
 */
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Core.Register;



  
namespace Agilent.ModularInstruments.Core.Flash
{
    public class FlashWriter : FlashStreamWriter
    {
        public FlashWriter(AbstractFlash flash, uint startingBlock, uint numberOfBlocks)
            : base(flash, startingBlock, numberOfBlocks) { }

     
        public void Write(uint startAddr_regionBased, byte[] data)
        {
            Write(startAddr_regionBased, data, data.Length);
        }

        public void Write(uint startAddr_regionBased, byte[] data, int numBytes)
        {
            Write(startAddr_regionBased, data, 0, numBytes);
        }

        public void Write(uint startAddr_regionBased, byte[] data, int startIndex, int numBytes)
        {
            mFMR.SetRegionAddress(startAddr_regionBased);
            FlashStream_Static.WriteEnforcing64bitAlignment(mFMR, data, startIndex, numBytes);
        }
    }
}
