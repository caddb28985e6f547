/*
 * Defines shared flash definitions: a read/write mode switch, callback signatures that pass flash
 * data as byte arrays, and the block geometry of a 16 MiB part. The Read delegates return their
 * bytes through out parameters, and the Addr variants also take an explicit region address.
 */
namespace Agilent.ModularInstruments.Core.Flash
{
    internal enum ReadWriteMode
    {
        read,
        write
    }

    //***********************************************************************
    // delegates

    // General Callback delegates
    internal delegate void ReadDeviceIDInfoDelegate(int IdCode, out int data);
    internal delegate void UniqueFlashIDDelegate(out long id);

    internal delegate void ReadRegionDelegate(uint numberOfBytes, out byte[] buffer);
    internal delegate void ReadRegionAddrDelegate(uint regionAddr, uint numberOfBytes, out byte[] buffer);
    internal delegate void WriteRegionDelegate(byte[] data);
    internal delegate void WriteRegionAddrDelegate(uint regionAddr, byte[] data);

    public enum eNumonyxFlash
    {
        /// <summary>
        /// The geometry adds up exactly: 127 blocks of 131072 bytes give 16646144, and 4 blocks of
        /// 32768 bytes add 131072, for a total of 16777216 bytes.
        /// </summary>
        FlashSize_Bytes = 16777216,
        blockSize128K = 131072,  // block = sector, both are 128K
        blockSize32K = 32768,
        blockCount128K = 127,
        blockCount32K = 4,
    }
}
