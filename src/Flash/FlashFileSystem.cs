/*
 * Stores small fixed-size files at fixed offsets inside flash blocks, described by a list of
 * FlashFileInfo entries. String files hold ASCII text that ends at the first 0x00 or 0xFF byte,
 * and Binary files hold a 4-byte length followed by the data. Reads go to the file's offset
 * through a FlashStream. A write rewrites the whole block: it clears pending data for every file
 * in the block, stages the new bytes, reads back and stages the block's other files, then writes
 * all staged buffers through one FlashStream. The constructor rejects duplicate IDs and
 * overlapping ranges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Agilent.ModularInstruments.Core.Flash
{
    /// <summary>
    /// Describes where one file lives: a block number, a byte offset within that block and a
    /// reserved size. DataToWrite holds the bytes staged for the next rewrite of the block.
    /// </summary>
    public class FlashFileInfo
    {
        public FlashFileInfo(int fileId, FlashFileType fileType, ushort flashRegion, uint regionOffsetInBytes, uint sizeInBytes)
        {
            this.FileId = fileId;
            this.FileType = fileType;
            this.BlockNum = flashRegion;
            this.RegionOffsetInBytes = regionOffsetInBytes;
            this.SizeInBytes = sizeInBytes;
            this.DataToWrite = null;
        }

        public int FileId { get; private set; }

        public FlashFileType FileType { get; private set; }

        public ushort BlockNum { get; private set; }

        public uint RegionOffsetInBytes { get; private set; }

        public uint SizeInBytes { get; private set; }

        internal void ClearDataToWrite()
        {
            this.DataToWrite = null;
        }

        internal void SetDataToWrite(byte[] b)
        {
            this.DataToWrite = b;
        }

        /// <summary>
        /// Null means nothing is staged. FlashFileSystem clears this for a whole block before each
        /// write and leaves the staged bytes in place afterwards.
        /// </summary>
        internal byte[] DataToWrite
        {
            get;
            set;
        }
    }

    public class FlashFileSystem : IFlashFileSystem
    {
        /// <summary>
        /// Kept by reference, so entries added to the caller's list after construction are not
        /// checked for duplicates or overlap.
        /// </summary>
        private readonly List<FlashFileInfo> mFileList;

        private readonly AbstractFlash mFlash;

        public FlashFileSystem(AbstractFlash flash, List<FlashFileInfo> fileList)
        {
            this.mFlash = flash;
            this.mFileList = fileList;

            // Compares every ordered pair, so each pair is checked twice; ranges are half-open,
            // [offset, offset + size). Files at 0 size 16 and at 8 size 16 in one block overlap (0
            // < 24 and 16 > 8). Files at 0 size 8 and at 8 size 8 do not, since 8 > 8 fails. Files
            // in different blocks may share offsets.
            foreach (FlashFileInfo fileInfo in fileList)
            {
                foreach (FlashFileInfo checkFileInfo in fileList)
                {
                    // Skips comparing an entry with itself; the same object listed twice is
                    // skipped as well, so it raises no duplicate error.
                    if (!ReferenceEquals(fileInfo, checkFileInfo))
                    {
                        if (fileInfo.FileId == checkFileInfo.FileId)
                        {
                            throw new Exception(string.Format("Duplicate FileID ({0}) in FlashFileSystem", fileInfo.FileId));
                        }
                        if (fileInfo.BlockNum == checkFileInfo.BlockNum
                            && fileInfo.RegionOffsetInBytes < checkFileInfo.RegionOffsetInBytes + checkFileInfo.SizeInBytes
                            && fileInfo.RegionOffsetInBytes + fileInfo.SizeInBytes > checkFileInfo.RegionOffsetInBytes)
                        {
                            throw new Exception(string.Format("FlashFileSystem contains overlapping FlashFileInfo for region {0} ({1}:{2}..{3}) and ({4}:{5}..{6})", fileInfo.BlockNum, fileInfo.FileId, fileInfo.RegionOffsetInBytes, fileInfo.RegionOffsetInBytes + fileInfo.SizeInBytes, checkFileInfo.FileId, checkFileInfo.RegionOffsetInBytes, checkFileInfo.RegionOffsetInBytes + checkFileInfo.SizeInBytes));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the reserved size, not the length of stored data, with the uint cast to int.
        /// </summary>
        public int FileSize(int fileID)
        {
            return (int)GetFlashFileInfo(mFileList, fileID).SizeInBytes;
        }

        public FlashFileInfo FileInfo(int fileID)
        {
            return GetFlashFileInfo(mFileList, fileID);
        }

        public AbstractFlash Flash
        {
            get { return mFlash; }
        }

        public string ReadFlashFileAsString(int fileID)
        {
            FlashFileInfo flashFileInfo = GetFlashFileInfo(mFileList, fileID);

            if (flashFileInfo.FileType != FlashFileType.String)
            {
                throw new Exception(
                    "attempt to read as string from a flash file that is not a string.");
            }

            // The stream opens block BlockNum for reading; the private overload gets the file's
            // offset and reserved size.
            return ReadFlashFileAsString(new FlashStream(mFlash, 
                flashFileInfo.BlockNum, 1,
                FileAccess.Read),
                flashFileInfo.RegionOffsetInBytes,
                flashFileInfo.SizeInBytes);
        }

        public byte[] ReadFlashFileAsBinary(int fileID)
        {
            FlashFileInfo flashFileInfo = GetFlashFileInfo(mFileList, fileID);

            if (flashFileInfo.FileType != FlashFileType.Binary)
            {
                throw new Exception(
                    "attempt to read as Binary from a flash file that is not Binary.");
            }

            return ReadFlashFileAsBinary(new FlashStream(mFlash,
                flashFileInfo.BlockNum, 1,
                FileAccess.Read),
                flashFileInfo.RegionOffsetInBytes,
                flashFileInfo.SizeInBytes);
        }

        /// <summary>
        /// Text is encoded as ASCII, so characters outside ASCII are stored as '?'.
        /// </summary>
        public void WriteFlashFile(int fileID, string dataToWrite)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();

            FlashFileInfo flashFileInfo = GetFlashFileInfo(mFileList, fileID);

            if (flashFileInfo.FileType != FlashFileType.String)
            {
                throw new Exception(
                    "attempt to write a String to a flash file that is not String.");
            }

            // Checks the character count; ASCII encoding makes that one byte per character, and
            // the padded length is checked again below.
            if (dataToWrite.Length > flashFileInfo.SizeInBytes)
            {
                throw new ArgumentException("Data to write to flash exceeds max size of " + flashFileInfo.SizeInBytes + " bytes.");
            }

            // Clearing must come before SetDataToWrite, or the new bytes would be cleared too. It
            // also drops buffers left from the previous write, which would otherwise be written
            // back instead of the flash's current contents.
            InitBlocksDataToWriteToNull(mFileList, flashFileInfo.BlockNum);

            byte[] b = encoding.GetBytes(dataToWrite);
            // Padding can push the length over the limit: with 9 bytes reserved, a 9-character
            // string pads to 10 and fails the check below. Only the encoded bytes are staged, and
            // on reading the text ends at the first 0x00 or 0xFF or at the reserved size.
            b = PadToEven(b);
            if (b.Length > flashFileInfo.SizeInBytes)
            {
                throw new ArgumentException("Data to write to flash exceeds max size of " + flashFileInfo.SizeInBytes + " bytes.");
            }
            flashFileInfo.SetDataToWrite(b);

            // Runs after the target is staged, so only the block's other files are read back and
            // kept as they are.
            ReadUnchangedData(flashFileInfo.BlockNum);

            WriteBlock(flashFileInfo.BlockNum);
        }

        public void WriteFlashFile(int fileID, byte[] dataToWrite)
        {
            FlashFileInfo flashFileInfo = GetFlashFileInfo(mFileList, fileID);

            if (flashFileInfo.FileType != FlashFileType.Binary)
            {
                throw new Exception(
                    "attempt to write as Binary to a flash file that is not Binary.");
            }

            if (dataToWrite.Length > flashFileInfo.SizeInBytes)
            {
                throw new ArgumentException("Data to write to flash exceeds max size of " + flashFileInfo.SizeInBytes + " bytes.");
            }

            // The layout is a 4-byte length in BitConverter's byte order, the data, then one 0xFF
            // when the total is odd. With 16 bytes reserved, a 12-byte array fits exactly, while
            // 13 bytes become 18 and fail the second check.
            byte[] b = new byte[4 + dataToWrite.Length];

            BitConverter.GetBytes((uint)dataToWrite.Length).CopyTo(b, 0);
            dataToWrite.CopyTo(b, 4);
            b = PadToEven(b);

            if (b.Length > flashFileInfo.SizeInBytes)
            {
                throw new Exception("Flash file to big. " + dataToWrite.Length);
            }

            // Staged data is cleared only after both size checks pass, so a rejected binary write
            // leaves every file's staged data as it was.
            InitBlocksDataToWriteToNull(mFileList, flashFileInfo.BlockNum);

            flashFileInfo.SetDataToWrite(b);

            ReadUnchangedData(flashFileInfo.BlockNum);

            WriteBlock(flashFileInfo.BlockNum);
        }

        /// <summary>
        /// Reads from the 8-byte-aligned address at or below startingAddr and skips the extra
        /// bytes. For example, startingAddr 13 with 20 bytes gives offset 5, so 25 bytes are read
        /// from address 8 and the text starts at data[5].
        /// </summary>
        private static string ReadFlashFileAsString(Stream flashReader, uint startingAddr, uint numberOfBytes)
        {
            uint offset;
            uint numberOfBytesPast64BitAllignment;
            int indexOfFirstEndMark;

            // Compute position past 64-bit alignment offset
            offset = ((uint)startingAddr) % 8;
            numberOfBytesPast64BitAllignment = (uint)numberOfBytes + offset;

            // Read a byte array from flash.
            byte[] data = new byte[numberOfBytesPast64BitAllignment];

            flashReader.Seek(startingAddr - offset, SeekOrigin.Begin);
            flashReader.Read(data, 0, data.Length);

            // Find the index of the first End-Of-Text marker.
            for (int index = (int)data.Length - 1; index >= 0; --index)
            {
                if (data[index] == (int)0)
                {
                    data[index] = 0xFF;
                }
            }
            // The result is the byte count from offset to the first 0xFF, or to the end of the
            // buffer when there is none, so text with no marker fills the whole reserved size.
            indexOfFirstEndMark = FindIndexOfFirstEndMark(data, (int)offset);

            if (indexOfFirstEndMark == 0)
            {
                return string.Empty;
            }

            // Convert the byte array to a string.
            ASCIIEncoding encoding = new ASCIIEncoding();

            return encoding.GetString(data, (int)offset, indexOfFirstEndMark);
        }

        /// <summary>
        /// The first 8 bytes hold the 4-byte length and up to 4 data bytes, and the rest of the
        /// data is read on from the same stream position. For length 10, header bytes 4 to 7 fill
        /// result[0..3] and a further 6-byte read fills result[4..9]. A length of 0, or one above
        /// the reserved size less 4 (0xFFFFFFFF among them), returns an empty array.
        /// </summary>
        private static byte[] ReadFlashFileAsBinary(Stream flashReader, uint startingAddr, uint numberOfBytes)
        {
            byte[] lengthAsBytes = new byte[8];

            flashReader.Seek(startingAddr, SeekOrigin.Begin);
            flashReader.Read(lengthAsBytes, 0, 8);
            uint length = BitConverter.ToUInt32(lengthAsBytes, 0);

            if (length == 0 || length > numberOfBytes - 4)
            {
                return new byte[0];
            }
            else
            {
                byte[] result = new byte[length];

                for (int i = 0; i < 4 && i < length; i++)
                {
                    result[i] = lengthAsBytes[i + 4];
                }

                if (length > 4)
                {
                    byte[] remainingFlashValue = new byte[length - 4];

                    flashReader.Read(remainingFlashValue, 0, remainingFlashValue.Length);

                    for (int i = 0; i < remainingFlashValue.Length; i++)
                    {
                        result[i + 4] = remainingFlashValue[i];
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Scans the whole list and keeps the last entry with the ID. An unknown ID throws
        /// ApplicationException rather than returning null.
        /// </summary>
        private static FlashFileInfo GetFlashFileInfo(List<FlashFileInfo> flashFileList, int fileID)
        {
            int matchingFileIndex = -1;

            for (int indexFlashFileInfo = 0;
                indexFlashFileInfo < flashFileList.Count;
                ++indexFlashFileInfo)
            {
                if (flashFileList[indexFlashFileInfo].FileId == fileID)
                {
                    matchingFileIndex = indexFlashFileInfo;
                }
            }

            if (matchingFileIndex == -1)
            {
                throw new ApplicationException("FlashFileId: " + fileID + " Not Found.");
            }

            return (FlashFileInfo)flashFileList[matchingFileIndex];
        }

        private static void InitBlocksDataToWriteToNull(IEnumerable<FlashFileInfo> flashFileList, ushort BlockNum)
        {
            foreach (FlashFileInfo flashFileInfo in flashFileList)
            {
                if (flashFileInfo.BlockNum == BlockNum)
                {
                    flashFileInfo.ClearDataToWrite();
                }
            }
        }

        /// <summary>
        /// Returns a count, not an index: with offset 5 and the first 0xFF at index 9 the result is
        /// 4. With no 0xFF, the result is data.Length - offset.
        /// </summary>
        private static int FindIndexOfFirstEndMark(byte[] data, int offset)
        {
            int indexOfFirstEndMark = offset;

            for (; indexOfFirstEndMark < data.Length; ++indexOfFirstEndMark)
            {
                if (data[indexOfFirstEndMark] == (int)0xFF)
                {
                    break;
                }
            }

            return indexOfFirstEndMark - offset;
        }

        /// <summary>
        /// Restages each file in the block that has no staged data. It reads the file through the
        /// public read methods and re-encodes it the same way the write methods do, so WriteBlock
        /// puts it back. A Binary file whose stored length fails the read check comes back empty
        /// and is restaged as a zero-length prefix. An empty String is staged as zero bytes, which
        /// WriteBlock skips.
        /// </summary>
        private void ReadUnchangedData(ushort block)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();

            foreach (FlashFileInfo fileInfo in mFileList)
            {
                if (fileInfo.BlockNum == block && fileInfo.DataToWrite == null)
                {
                    switch (fileInfo.FileType)
                    {
                        case FlashFileType.String:

                            string s = ReadFlashFileAsString(fileInfo.FileId);

                            byte[] b = encoding.GetBytes(s);
                            b = PadToEven(b);

                            fileInfo.SetDataToWrite(b);
                            break;

                        case FlashFileType.Binary:

                            byte[] body = ReadFlashFileAsBinary(fileInfo.FileId);

                            byte[] b2 = new byte[4 + body.Length];

                            Array.Copy(BitConverter.GetBytes((uint)body.Length), 0, b2, 0, 4);
                            Array.Copy(body, 0, b2, 4, body.Length);
                            b2 = PadToEven(b2);

                            fileInfo.SetDataToWrite(b2);
                            break;

                        default:
                            throw new Exception(string.Format("Unhandled FlashFileType '{0}'", fileInfo.FileType));
                    }
                }
            }
        }

        /// <summary>
        /// Opens one write stream for the block and writes each file's staged bytes at its offset,
        /// in list order. Files with null or empty staged data are skipped, and this loop writes
        /// nothing outside the staged ranges.
        /// </summary>
        private void WriteBlock(ushort block)
        {
            FlashStream s = new FlashStream(mFlash, block, 1, System.IO.FileAccess.Write);

            foreach (FlashFileInfo fileInfo in mFileList)
            {
                if (fileInfo.BlockNum == block && fileInfo.DataToWrite != null && fileInfo.DataToWrite.Length > 0)
                {
                    s.Write(fileInfo.RegionOffsetInBytes, fileInfo.DataToWrite);
                }
            }
        }

        /// <summary>
        /// Appends one 0xFF when the length is odd, so 5 bytes become 6. An even-length array is
        /// returned as the same object.
        /// </summary>
        private static byte[] PadToEven(byte[] b)
        {
            if ((b.Length & 1) == 1)
            {
                byte[] p = new byte[b.Length + 1];
                Buffer.BlockCopy(b, 0, p, 0, b.Length);
                p[b.Length] = 0xFF;
                return p;
            }
            else
            {
                return b;
            }
        }
    }
}
