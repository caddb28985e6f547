#region Using directives

using System;
using System.IO;
using System.Threading;         // for ParameterizedThreadStart()
using Agilent.ModularInstruments.Core.Driver.IO;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Core.Driver.NonStandard.SpecificDrivers;
using Agilent.ModularInstruments.Core.Driver.NonStandard;

#endregion Using directives

namespace Agilent.ModularInstruments.Core.Fpga
{
    internal static class XilinxBitFile
    {
        #region Methods

        #region reading the bit file

        // returns a binary reader on this bit file 
        internal static BinaryReader OpenBitFileAsBinaryReader(string filePath, bool bValidateAsBitFile)
        {
            string srcFile;
            string device;
            string buildDate;
            string buildTime;
            int bitStreamSize;

            return OpenBitFileAsBinaryReader(filePath, bValidateAsBitFile, out srcFile, out device, out buildDate, out buildTime, out bitStreamSize);
        }

        // returns a binary reader on this bit file 
        internal static BinaryReader OpenBitFileAsBinaryReader(string filePath, bool bValidateAsBitFile, out string a_srcFile, out string b_device, out string c_builddate, out string d_buildtime, out int e_bitStreamSize_bytes)
        {
            // Outputs start empty so they hold defined values when validation is off or the header
            // cannot be parsed.
            a_srcFile = b_device = c_builddate = d_buildtime = string.Empty;
            e_bitStreamSize_bytes = 0;
            if (!File.Exists(filePath))
                throw new FileNotFoundException("file: " + filePath + " not found.");
            FileStream fs;
            BinaryReader br;
            long fileLength;
            try
            {
                // FileShare.Read lets other readers open the file while it is loaded.
                fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                br = new BinaryReader(fs, System.Text.Encoding.ASCII);
                fileLength = br.BaseStream.Length;
            }
            catch (Exception ex)
            {
                throw new System.IO.FileLoadException("could not open file: " + filePath + ". " + ex.Message);
            }
            // Validation consumes the stream and closes the reader, so the file is reopened
            // afterwards to hand back a reader positioned at byte 0.
            if (bValidateAsBitFile)
            {
                int retval;
                try
                {
                    // This call closes the reader itself; the finally still closes it if the call
                    // throws.
                    retval = ReadBitFileInfoFromBinaryReader(br, out a_srcFile, out b_device, out c_builddate, out d_buildtime, out e_bitStreamSize_bytes);
                }
                finally
                {
                    br.Close();     // closes too the underlying stream
                }
                // if can't read bit file headers, then throw an exception
                if (retval == -1)
                throw new FileTypeNotRecognizedException(filePath + "is not a .bit file");
                // rewind the filestream and our binary reader, and create new binary reader
                try
                {
                    // Reopening rather than seeking, because the reader used for validation has
                    // been closed.
                    fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    br = new BinaryReader(fs);
                }
                catch
                {
                    throw new System.IO.FileLoadException("could not open file: " + filePath + ".");
                }
            }
            return br;
        }

        // reads the bit file block by block, swaps the data if asked to, and hands each block to the write delegate.
        private static void WriteBitFile(
            BinaryReader br,    // contains bit information
            DataSwapping dataSwapping,  // tells to not swap, or do full 16bit reversing, or to 32bit swapping
            BitArrayWriteDelegate writeBitFileByteArray,   // method to call to write the bitfile as array of bytes
            BitFileWriteProgressDelegate progressFunc,  // could be null if caller doesn't want to receive a progress report
            BitFileWriteFinishedDelegate finishedFunc,  // upon the method returning, tells the caller how many bytes were written to the defice
            CleanupDelegate cleanupFunc,    // after the bitfile is written, this cleanup function is called
            string description  // describes the informaiotn being written to the FPGA
            )
        {
            const int kDataSize = 0x2000;   // read and write 8K bytes per block
            BitFileWriteProgressDelegate localProgFunc = progressFunc;
            BitFileWriteFinishedDelegate localFinishedFunc = finishedFunc;
            byte[] data = new byte[kDataSize];

            // statistics
            int numBytesRead;
            int peek;
            int numBytesSoFarWritten = 0;

            // temporary for performance measurement
            long swTicks = 0;

            // for computing the overall transfer rate when this method is finished
            bool bCarryOver = true;   // used to determine when 0xFFFFFFFF header occurs over two bytes arrays.

            bool bLastDataToLoad = false;

            // fot timing measurement and transferRate calc
            long beforeTransfer = Agilent.ModularInstruments.Core.Utility.HiPerfTimer.TimeStamp;

            // Reports 0 of the full stream length before any data is read.
            if (localProgFunc != null)
                localProgFunc(description, 0, (int)br.BaseStream.Length);

            do
            {
                // measure the transfer rate
                long beforeRead = Agilent.ModularInstruments.Core.Utility.HiPerfTimer.TimeStamp;
                data = br.ReadBytes(kDataSize);
                try
                {
                    // PeekChar decodes a character, so it can throw on bytes that are not valid in
                    // the reader's encoding; that case is treated as "more data follows".
                    peek = br.PeekChar();
                }
                catch (ArgumentException ex)
                {
                    string mt = ex.Message;
                    peek = 1;
                }
                // -1 means end of stream, so this block holds the last byte of the file and the
                // delegate is told so.
                if (peek == -1)
                    bLastDataToLoad = true;

                long afterRead = Agilent.ModularInstruments.Core.Utility.HiPerfTimer.TimeStamp;

                swTicks += (afterRead - beforeRead);

                // ReadBytes returns fewer than kDataSize bytes only at end of stream, and an empty
                // array after the last byte.
                numBytesRead = data.Length;   // how many of the 8K bytes were actually read even though we asked for the max of 8K

                if (numBytesRead > 0)
                {
                    if (dataSwapping != DataSwapping.None)
                    {
                        // first time, do special bytewise bitfile data inspection!
                        if (bCarryOver)
                        {
                            // Searches starting at startLocation, for first header that is 4 FFs
                            //
                            //     XX XX XX XX FF FF FF FF aa bb aa ...
                            //     00 00 FF FF
                            //        FF FF aa bb   // so we searched from the front of the array for 0xFFFFFFFF (in 32 bit word)
                            int xilinxBitFileHeaderIndex;
                            if (!GetIndexOf4ConsequtiveFFs(data, out xilinxBitFileHeaderIndex))
                                throw new ApplicationException("Not a valid .bit file, 0xfffffffs not found.");
                            // starting at actualbytestartlocation, everything will be 0xFF up to the end of the array
                            int i = xilinxBitFileHeaderIndex;
                            // Starts one byte past the first FF and skips the rest of the FF run.
                            i++;
                            for (; i < numBytesRead; ++i)
                            {
                                if (data[i] != 0xFF)
                                    break;
                            }
                            int xbfIndex = i; // location where the compressed data starts in Xilinx format.
                            // Pads the FF run so the data after it starts on a 4-byte boundary.
                            // For example, xbfIndex 18 gives 2, so bytes 18 and 19 become FF and
                            // the data resumes at 20.
                            int numBytesToAlignFakeFFonNext4Byte = (4 - (xbfIndex % 4)) % 4;
                            if (numBytesToAlignFakeFFonNext4Byte != 0)
                            {
                                for (int iFake = 0; iFake < numBytesToAlignFakeFFonNext4Byte; iFake++)
                                {
                                    data[i] = 0xFF;
                                    i++;
                                }
                                // knew the number of data elements that were actually read, had gotten the location of the first
                                // non FF location... then insert 4 FFs, but those data elements could be all of the remaimning 
                                // array.  Let's try to read some more 0xFFs and re-fill the array.
                                if (!br.BaseStream.CanSeek)
                                    throw new Exception("Can't seek binary reader.");
                                // Seeks to the absolute file offset equal to the array index,
                                // which matches only because the first block was read from offset
                                // 0. The bytes overwritten by the padding are read again after it.
                                br.BaseStream.Seek(xbfIndex, SeekOrigin.Begin);
                                xbfIndex += numBytesToAlignFakeFFonNext4Byte;
                                // we are going to get the rest of the block written; a file that
                                // ends within the block gives less, and the block ends with it.
                                byte[] rest = br.ReadBytes(kDataSize - xbfIndex);
                                Array.Resize(ref data, xbfIndex + rest.Length);
                                Buffer.BlockCopy(rest, 0, data, xbfIndex, rest.Length);
                            }
                            // Swapping starts after the sync run so the FF header bytes are left
                            // in place.
                            DataSwap(data, xbfIndex, dataSwapping);
                            bCarryOver = false;
                        }
                        else
                        {
                            DataSwap(data, 0, dataSwapping);
                        }
                    }

                    // The same array instance is passed every time, and this method overwrites it
                    // on the next block.
                    writeBitFileByteArray(data, bLastDataToLoad);
                }
                // Counts bytes read from the file, so padding bytes inserted for alignment are not
                // included.
                numBytesSoFarWritten += numBytesRead;
                if (localProgFunc != null)
                {
                    localProgFunc(description, numBytesSoFarWritten, (int)br.BaseStream.Length);
                }

            } while (numBytesRead == kDataSize);

            // Closes the reader and its file before cleanup and the finished callback run.
            br.Close();

            if (cleanupFunc != null)
                cleanupFunc();
            HiPerfTimer.ElapsedTime(0, swTicks);  // can bring or remove for performance debugging

            long afterTransfer = Agilent.ModularInstruments.Core.Utility.HiPerfTimer.TimeStamp;

            // Elapsed time covers the reads, swaps and delegate writes together.
            localFinishedFunc(numBytesSoFarWritten, HiPerfTimer.ElapsedTime(beforeTransfer, afterTransfer), null);
        }

        // for 8bit swap, startIndex is a don't care because we swap in place
        // for 32bit swap, the startIndex may not be on exactly 4 byte boundary, as per the xilinx bit file spec.
        private static void DataSwap(byte[] dataArray, int startIndex, DataSwapping dataSwapping)
        {
            short[] ba = new short[1];    // used for 16bit bit reversal
            int[] ia = new int[1];    // used for 32bit bit swapping
            int start = startIndex;
            int size = dataArray.Length;
            int actualSize = size - start;

            switch (dataSwapping)
            {
                case DataSwapping.BitReversing16Bits:
                    // Every 2-byte step must fit exactly, or the last step would read past the
                    // array.
                    if ((actualSize % 2) != 0)
                        throw new ApplicationException("expecting even number of bytes for bit reversing");

                    for (; start < size; start += 2)
                    {
                        // this works ok for 16 bit bit reversing, but not 8
                        Buffer.BlockCopy(dataArray, start, ba, 0, 2);
                        ba[0] = BitReverse.ReverseBits(ba[0]);
                        Buffer.BlockCopy(ba, 0, dataArray, start, 2);
                    }
                    break;

                case DataSwapping.Endian32bitSwap:
                    {
                        if (actualSize % 4 != 0)
                        {
                            // An odd remainder cannot be split into 4-byte and 2-byte groups.
                            if (actualSize % 2 != 0)    // if it was a xilinx bit file, the size can only be mult 2
                                throw new ApplicationException("expecting bytes evenly divisible by 2.");
                            // The last 2 bytes are held back from the 4-byte loop. For example,
                            // start 20 with 8192 bytes gives 8172, which is divisible by 4, so
                            // nothing is held back; start 18 gives 8174, so bytes 8190 and 8191
                            // are swapped as a pair.
                            size -= 2;
                        }
                        for (; start < size; start += 4)
                        {
                            // swap 4 bytes in one sweep of the data
                            byte b = dataArray[start];
                            dataArray[start] = dataArray[start + 3];
                            dataArray[start + 3] = b;

                            b = dataArray[start + 1];
                            dataArray[start + 1] = dataArray[start + 2];
                            dataArray[start + 2] = b;
                        }
                        // out of For-loop, if extra left over byte, then swap it, we are on a 2bit boundary
                        if (size != dataArray.Length)
                        {
                            byte b = dataArray[size];
                            dataArray[size] = dataArray[size + 1];
                            dataArray[size + 1] = b;
                        }
                        break;
                    }
                case DataSwapping.None:
                    break;
                default:
                    throw new ApplicationException("undefined data swapping");
            } // switch
        }

        /// <summary>
        /// Returns at once. The write runs on a thread-pool thread, so every delegate is called
        /// from that thread, not the caller's.
        /// </summary>
        internal static void WriteBitFileInThread(
                   BinaryReader br,    // contains bit information
                   DataSwapping dataSwapping,  // tells to not swap, or do full 16bit reversing, or to 32bit swapping
                    BitArrayWriteDelegate writeBitFileByteArray,   // method to call to write the bitfile as array of bytes
                    CleanupDelegate cleanupMethod,      // after the bitfile is written, this cleanup function is called
                   BitFileWriteProgressDelegate progressFunc,  // could be null if caller doesn't want to receive a progress report
                   BitFileWriteFinishedDelegate writeFinishedFunc,  // upon the method returning, tells the caller how many bytes were written to the device
                   string descriptionOfTask  // to be printed to the progress bae control
            )
        {
            var com = new WriteBitFileParameters(br, dataSwapping, writeBitFileByteArray, progressFunc, writeFinishedFunc, cleanupMethod, descriptionOfTask);
            ThreadPool.QueueUserWorkItem(ThreadPoolCallback_WriteBitFile, com);
        }

        // result of method = -1 if file could not be parsed as a bit file, else 0
        // result values of string a_fileName,b_device, c_date and d_time are only valid if return value of method is not -1.
        internal static int ReadBitFileInfoFromBinaryReader(BinaryReader br, out string a_fileName, out string b_device, out string c_date, out string d_time, out int bitStreamSize_bytes)
        {
            int retval = 0;
            // Unused here; the header is parsed from the first 0x2000 bytes read on the next line.
            var xbfSection = new byte[0x2000]; // max size of xilinx bit file section is 0x2000, which is the max size of our buf as well.
            try
            {
                // A header longer than 0x2000 bytes cannot be parsed, because only this much is
                // read.
                ParseBitFileInfo(br.ReadBytes(0x2000), out a_fileName, out b_device, out c_date, out d_time, out bitStreamSize_bytes);
            }
            catch
            {
                a_fileName = string.Empty;
                b_device = string.Empty;
                c_date = string.Empty;
                d_time = string.Empty;
                bitStreamSize_bytes = 0;
                retval = -1;
            }
            finally
            {
                br.Close(); // closes too the  underlying stream
            }
            return retval;
        }

        #endregion  reading the bit file

        #region parsing the bit file

        /// <summary>
        /// The reader is opened without validation, then closed by the call below.
        /// </summary>
        internal static int ReadBitFileInfoFromFile(string filePath, out string a_srcFile, out string b_device, out string c_builddate, out string d_buildtime, out int e_bitStreamSize_bytes)
        {
            BinaryReader br;
            br = OpenBitFileAsBinaryReader(filePath, false);
            return ReadBitFileInfoFromBinaryReader(br, out a_srcFile, out b_device, out c_builddate, out d_buildtime, out e_bitStreamSize_bytes);
        }

        // may throw an exception (such as when the bitfile is invalid, typically at the front of the file, without the 0x30, 0x31 and 
        // 0x32 data headers - and some trash data then the rest of the bit file is correctly structured.
        internal static void ParseBitFileInfo(byte[] data, out string a_fileName,
                    out string b_device, out string c_date, out string d_time,
                    out int e_bitStreamSize_Bytes)
        {
            e_bitStreamSize_Bytes = 0;

            // fist chars of the file is \0x30
            // then word of number of bytes of first section, followed by section data.  (IN THIS CASE, THE BIT FILE LINE NUMBER 0 IS EMPTY, BECUASE IT TRIES TO READ A SECTION 46 bytes lone)
            // ....
            // last item in file is the last section 
            // then \0x65
            // then wordBitFileData = a byte count for the bitfile data.
            int index;
            a_fileName = GetString('a', data, 0, out index);
            // from XILINX:  
            // ASCII file name, null-terminated, including the filename extension is recommended.
            // The use of a semicolon delimeter is highly recommended to allow the implementation tools
            // to append other build settings without affecting the orginal input design.
            // we are only to pass up so much to the generic camelot layer, which is the build information.
            int semiColonIndex = a_fileName.IndexOf(';');
            if (semiColonIndex != -1)
                a_fileName = a_fileName.Remove(semiColonIndex); // removes up to the first occurance of the semicolon
            b_device = GetString('b', data, index, out index);
            c_date = GetString('c', data, index, out index);
            d_time = GetString('d', data, index, out index);

            // last section of file is the bitstream length
            if (data[++index] == 'e')
            {
                // The four bytes after 'e' form a big-endian length. For example, 00 0A 1B 2C
                // gives 0x000A1B2C = 662316 bytes.
                e_bitStreamSize_Bytes |= data[++index];
                e_bitStreamSize_Bytes <<= 8;
                e_bitStreamSize_Bytes |= data[++index];
                e_bitStreamSize_Bytes <<= 8;
                e_bitStreamSize_Bytes |= data[++index];
                e_bitStreamSize_Bytes <<= 8;
                e_bitStreamSize_Bytes |= data[++index];
            }
            else
            {
                throw new XilinxHeaderSectionNotFoundException("Section 'e' not found.");
            }
        }

        /// <summary>
        /// Returns the index of the first run of four 0xFF bytes, or -1 and false if none is found.
        /// Only the first byte of each run is tested as a candidate.
        /// </summary>
        private static bool GetIndexOf4ConsequtiveFFs(byte[] dataArray, out int index)
        {
            bool bHitHeader = false;
            var intData = new int[1];     // assume little endian format, x86 etc.
            // Xilinx bit file stream starts with 0-15 bytes of 0s, then a bunch of 0xFFs, then 0xAA995566 after the FFs

            int startIndex = 0;
            int end = dataArray.Length;
            // while we haven't found a section header
            while (!bHitHeader)
            {
                // find the next FF in the array of data, which may be the start of the FFFFFFFF header
                for (; startIndex < end; ++startIndex)
                {
                    if (dataArray[startIndex] == 0xFF)
                        break;
                }
                // no FF left in the array
                if (startIndex >= end)
                    break;
                // not enough room left in the array for four bytes - saves index out of bounds error
                if (startIndex + 3 >= end)
                    break;
                // if the next three bytes of data from the FF are also 0xFF then we found it
                Buffer.BlockCopy(dataArray, startIndex, intData, 0, 4);
                // All four bytes being 0xFF gives -1 whatever the byte order, so the test does not
                // depend on endianness.
                if (intData[0] == -1)   // -1 in 32bit integer equals 0xFFFFFFFF
                    bHitHeader = true;
                else
                    ++startIndex;
            }
            if (!bHitHeader)
            {
                index = -1;
            }
            else
            {
                index = startIndex;
            }
            return bHitHeader;
        }

        // returns true and sets location only if it found the start of a section
        // xilinxbitfileheader format = 
        //"x"  <byte count>
        //"b" <byte count> <byte array>
        //"c" <byte count> <byte array>
        //"d" <byte count> <byte array>
        //"e" <byte count> <byte array>  // this one is less usefull since it is not expressed using printable chars.
        // startLocation is the element  index of the first byte of this section
        // size is the number of bytes to be read with GetBytes().  The byte count for string size is doubled because we use the .net ASCIIEncoding object
        static bool SearchForChar(byte[] data, int startIndex, char c, out int startLocation, out int size)
        {
            bool bfound = false;
            int index = Array.IndexOf<byte>(data, (byte)c, startIndex);
            if (index > 0)
            {
                bfound = true;
                // Big-endian 16-bit length. For example, bytes 00 2E give 46.
                size = (Int32)(data[index + 1]);
                size = size * 256;
                size = size + (Int32)(data[index + 2]);
                startLocation = index + 3;
            }
            else
            {
                startLocation = 0;
                size = 0;
            }


            return bfound;
        }
        // endOfString is IN OUT because if first search was unsuccessful due to some char other then the one asked for really being there, then
        // the second search will search from the right location.
        private static string GetString(char sectionChar, byte[] data, int startIndex, out int endOfString)
        {
            string retString = string.Empty;
            int stringStart, stringSize;
            var ascii = new System.Text.ASCIIEncoding();
            if (SearchForChar(data, startIndex, sectionChar, out stringStart, out stringSize))
            {
                // Bytes above 0x7F decode as '?' with ASCIIEncoding.
                retString = ascii.GetString(data, stringStart, stringSize - 1);
                endOfString = stringStart + stringSize - 1;
            }
            else
            {
                endOfString = 0;
                string err = "Section '" + sectionChar + "' not found";
                throw new XilinxHeaderSectionNotFoundException(err);
            }
            return retString;
        }
        #endregion// parsing the bit file

        #region WriteBitFileInThread

        // parameters for writing the bitfile to device in a separate thread.
        internal class WriteBitFileParameters
        {
            internal BinaryReader br;
            internal DataSwapping dataSwapping;
            internal BitArrayWriteDelegate writeBitArray;
            internal BitFileWriteProgressDelegate progressFunc;
            internal BitFileWriteFinishedDelegate writeFinishedFunc;
            internal CleanupDelegate cleanUpFunc;
            internal string description;

            internal WriteBitFileParameters(BinaryReader br, DataSwapping dataSwapping, BitArrayWriteDelegate bitArrayWrite, BitFileWriteProgressDelegate progressFunc,
                BitFileWriteFinishedDelegate writeFinishedFunc, CleanupDelegate cleanUpFunc, string description)
            {
                this.br = br;
                this.dataSwapping = dataSwapping;
                this.writeBitArray = bitArrayWrite;
                this.progressFunc = progressFunc;
                this.writeFinishedFunc = writeFinishedFunc;
                this.cleanUpFunc = cleanUpFunc;
                this.description = description;
            }
        }

        /// <summary>
        /// Runs on a pool thread. An exception thrown here would end the process, so any failure is
        /// passed to the finished delegate with 0 bytes and 0 seconds.
        /// </summary>
        private static void ThreadPoolCallback_WriteBitFile(object functionParameters)
        {
            var w = (WriteBitFileParameters)functionParameters;
            try
            {
                WriteBitFile(w.br, w.dataSwapping, w.writeBitArray, w.progressFunc, w.writeFinishedFunc, w.cleanUpFunc, w.description);
            }
            catch (Exception ex)
            {
                w.writeFinishedFunc(0, 0.0, ex);
            }
        }
        #endregion // WriteBitFileInThread

        #endregion Methods
    } // XilinxBitFile class
} // namespace Agilent.ModularInstruments.Core.Fpga
