using System;
using System.IO;


using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Core.Register;
  
namespace Agilent.ModularInstruments.Core.Flash
{
    /// <summary>
    /// Stream view of a flash region. It is either write-only or read-only, never both, as chosen
    /// by the FileAccess passed in.
    /// </summary>
    public class FlashStream : System.IO.Stream 
    {
        bool m_bWriteOnly;  // opened for Write access.
        /*************************
         *  instance members 
         * *************************/

        private FlashMemRegion mFMR;

        public FlashStream(AbstractFlash flash, int startBlock, int numBlocks, System.IO.FileAccess readWrite)
        {
            // Any access other than Write, including ReadWrite, opens the stream for reading only.
            m_bWriteOnly = readWrite == System.IO.FileAccess.Write;
            mFMR = new FlashMemRegion((UInt32)startBlock, (UInt32)numBlocks, flash);
        }

        public override void Flush() // do nothing for read
        {
        }
 
        public override bool CanWrite
        { 
          get
          {
              return m_bWriteOnly;
          }
        }
 
        public override bool CanSeek
        {
            get
            {
                 return true;
            }
        }
 
        public override bool CanRead 
        { 
            get 
            { 
                return !m_bWriteOnly; 
            } 
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            if (origin == System.IO.SeekOrigin.End)
                throw new FlashStreamException("Seeking from end not supported.");

            // A write stream may move forward, or return to zero. Returning to zero resets the
            // region's erase state, so the first write starts over; any other backward move
            // throws.
            if (origin == System.IO.SeekOrigin.Begin)
            {
                long oldFlashAddr= mFMR.NextRegionReadWriteAddr;
                if (offset < 0) throw new FlashStreamException("Seeking prior to begin not supported.");
                //may throw PlxDeviceException exception
                mFMR.SetRegionAddress((uint)offset);
                if (m_bWriteOnly)
                {
                    // if writing, reset the first write address as needed so that any previously
                    // erased blocks are not erased again.
                    if (mFMR.NextRegionReadWriteAddr == 0)
                    {
                        mFMR.Reset();
                    }
                    else if (mFMR.NextRegionReadWriteAddr < oldFlashAddr)
                    {
                        mFMR.SetRegionAddress((uint)oldFlashAddr);
                        throw new FlashStreamException("Write FlashStreams can't seek backwards from current position.");
                    }
                }
            }

            // Backward moves are rejected on write streams, because flash already written in this
            // pass cannot be programmed again without an erase.
            if (origin == System.IO.SeekOrigin.Current)
            {
                long currentPosition = mFMR.NextRegionReadWriteAddr;
                long newFlashAddr = currentPosition + offset;
                if (newFlashAddr < 0) throw new FlashStreamException("FlashStream: Seeking prior to begin not supported.");
                if (m_bWriteOnly && (newFlashAddr < currentPosition))
                {
                    throw new FlashStreamException("Write FlashStreams can't seek backwards from current position.");
                }
                //may throw PlxDeviceException exception
                mFMR.SetRegionAddress((uint)newFlashAddr);
            }

            // return the next address to be written, user may access Position as alternate method 
            // rather than using Seek return value.
            // assume update ok, except we can't catch outside the buffer so that will be flagged later on Write.
            return (long)mFMR.NextRegionReadWriteAddr;
        }

        /// <summary>
        /// Does nothing, because Length is fixed by the region size.
        /// </summary>
        public override void SetLength(long value)
        {
        }

        /// <summary>
        /// Always the full region size, not the amount of data written.
        /// </summary>
        public override long Length
        {
            get
            {
                return mFMR.RegionSize_Bytes;
            }
        }

        public override long Position
        {
            get
            {
                return mFMR.NextRegionReadWriteAddr;
            }
            // Unlike Seek, this setter does not enforce the forward-only rule on write streams.
            set
            {
                if (value < 0)
                    throw new FlashStreamException("FlashStream: Setting Position prior to begin not supported.");
                mFMR.SetRegionAddress((uint)value);
            }
        }

        /// <summary>
        /// Single-byte access is rejected, because transfers go through buffers with alignment
        /// rules.
        /// </summary>
        public override void WriteByte(byte value)
        {
            throw new FlashStreamException("FlashStream: Single byte Fwrites are not supported.");
        }

        public override int ReadByte()
        {
            throw new FlashStreamException("FlashStream: Single byte reads are not supported.");
        }


        /// <summary>
        /// Reads count bytes from the instance file object and stores them in the buffer.
        /// Reading begins at the current file position.  Position is incremented by the number of bytes read.
        /// </summary>
        /// <param name="buffer">read array, size must be at least bytesToRead</param>
        /// <param name="bufferOffset"> index offset into buffer for placing results</param>
        /// <param name="bytesToRead">size of buffer</param>
        /// <returns>Returns the number of the bytes actually read.  This number may be less
        /// than count if there are fewer than count bytes remaining in the file.</returns>
        /// <exception cref="FlashStreamException">attempt to read beyond end of file.</exception>
        public override int Read(byte[] buffer, int bufferOffset, int bytesToRead)
        {
            // *** NOTE: Note defined assumption made, datafile begin/end.  
            // Current implementation returns data until the end of the buffer.
            if (m_bWriteOnly) throw new FlashStreamException("FlashStream: Stream is write only.");

            // Always reads the full count and reports it back. Reads past the region end throw
            // rather than return a short count.
            FlashStream_Static.Read(mFMR, buffer, (uint)bufferOffset, (uint)bytesToRead);

            return bytesToRead;
        }
 
        public override void Write(byte[] buffer, int offset, int count)
        {
            // Writes count bytes to the instance file object from the buffer.
            // Writing begins at the current file position.
            // Position is then incremented to point to the next location in the file for writing new data.
            if (m_bWriteOnly)
            {
               FlashStream_Static.WriteEnforcing64bitAlignment(mFMR, buffer, offset, count);
            }
            else
                throw new FlashStreamException("Stream is read only.");
        }

        /// <summary>
        /// Locks both the block holding the last address written and the block holding the next
        /// address, so a write that stops at a block boundary still leaves its block locked. If
        /// either block was locked earlier, locking it again changes nothing.
        /// </summary>
        public override void Close()
        {
            if (m_bWriteOnly)
            {
                // final block lock is required?
                // note that we may already have locked the block if we've written past the end of this block.
                mFMR.Flash.LockBlockAndWait((int)mFMR.LastFlashReadWriteAddr);
                mFMR.Flash.LockBlockAndWait((int)mFMR.NextFlashReadWriteAddr);
            }
            base.Close();
        }

        /// <summary>
        /// Convenience method to write all of data.  
        /// Could be replaced with a disk file writer.Write() extension to make it work as
        /// disk->flash, might need to available in other legacy implementations.
        /// </summary>
        /// <exception cref="FlashStreamException">Exception thrown on Stream/Flash failures.</exception>
        public void Write(byte[] data)
        {
            // Writes at the current position, so consecutive calls append to each other.
            Write(data, 0, data.Length);
        }

        /// <summary>
        /// Convenience method to write all of data starting from startAddr_regionBased offset.  
        /// Could be replaced with a disk file writer.Write() extension to make it work as
        /// disk->flash, might need to available in other legacy implementations.
        /// </summary>
        /// <exception cref="FlashStreamException">Exception thrown on Stream/Flash failures.</exception>
        public void Write(uint startAddr_regionBased, byte[] data)
        {
            // Uses Seek from Begin, so on a write stream an address behind the current position
            // throws unless it is zero.
            Seek(startAddr_regionBased, System.IO.SeekOrigin.Begin);
            Write(data, 0, data.Length);
        }

       /// <summary>
        /// Convenience method to write all of data starting from startAddr_regionBased offset.  
        /// Could be replaced with a disk file writer.Write() extension to make it work as
        /// disk->flash, might need to available in other legacy implementations.
        /// </summary>
        /// <exception cref="FlashStreamException">Exception thrown on Stream/Flash failures.</exception>
        public void Write(uint startAddr_regionBased, byte[] data, int numBytes)
        {
            Seek(startAddr_regionBased, System.IO.SeekOrigin.Begin);
            Write(data, 0, numBytes);
        }

        /// <summary>
        /// Convenience method to write all of data starting from startAddr_regionBased offset.  
        /// Could be replaced with a disk file writer.Write() extension to make it work as
        /// disk->flash, might need to available in other legacy implementations.
        /// </summary>
        /// <exception cref="FlashStreamException">Exception thrown on Stream/Flash failures.</exception>
        public void Write(uint startAddr_regionBased, byte[] data, int startIndex, int numBytes)
        {
            Seek(startAddr_regionBased, System.IO.SeekOrigin.Begin);
            Write(data, startIndex, numBytes);
        }
    }
 }
