/*
 * Reads and writes device registers and memory blocks through one session per address space.
 * Setting AddressSpace selects the active session and maps that space's whole region. It keeps the
 * mapped base so that single-register RegWrite and RegRead calls become Poke and Peek at base plus
 * offset. Block transfers use the sessions' MoveIn and MoveOut calls instead, converting between
 * byte and 32-bit word arrays and rounding up to whole words. RegRefresh groups registers into
 * contiguous offset runs and reads each run once into a buffer; while that buffer is active,
 * RegRead and RegRead64 answer from it.
 */
using System;
using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Core.Utility.Log;
using ILogger = Agilent.ModularInstruments.Core.Utility.Log.ILogger;
using Timer = Agilent.ModularInstruments.Core.Utility.Timer;

using Agilent.ModularInstruments.Common.IO;
using System.Threading;

namespace Agilent.ModularInstruments.Core.Module
{
    public class MemoryMapRegDriver : IRegDriver
    {
        #region Instance Variables
        /// <summary>
        /// Session attribute ids passed to GetSessionAttribute and SetSessionAttribute. The three
        /// EXTENSION ids are per-space bases to which the space index is added, so index 2 reads
        /// base plus 2.
        /// </summary>
        private const int _VI_ATTRIB_TMO_VALUE = 0x3FFF001A;
        private const int _VI_EXTENSION_TYPE = 0x3FFF0211;
        private const int _VI_EXTENSION_BASE = 0x3FFF0221;
        private const int _VI_EXTENSION_SIZE = 0x3FFF0231;
        private const int _VI_ATTR_MEM_BASE = 0x3FFF001E;
        private const int _VI_ATTR_MEM_BASE1 = 0x3FFF0040;
        private const int _VI_ATTR_MEM_BASE64 = 0x3FFF0041;

        /// <summary>
        /// Static, so a delay set through WriteDelay affects every driver instance. The flag
        /// records whether the delay is positive.
        /// </summary>
        private static bool mUseWriteDelay = false;
        private static double mWriteDelay = 0;
        /// <summary>
        /// logger
        /// </summary>
        private readonly ILogger mLogger = LogManager.RootLogger;

        /// <summary>
        /// Read-buffer state used only during the private RegRefresh. The flag routes RegRead and
        /// RegRead64 to mReadBuffer, whose byte 0 corresponds to mBarOffsetBlockReadStart.
        /// </summary>
        private bool mIsReadBuffered = false;
        private int mBarOffsetBlockReadStart = 0;
        private byte[] mReadBuffer = null;
        private int mReadBufferSizeInBytes = 0;

		/// <summary>
        /// Sets/Gets the PXI bar for register polling
        /// </summary>
        private short mAddressSpace = (short)AddressSpace.BAR0;
        private ISession mActiveSession;

        /// <summary>
        /// Mapped base address of the active space, held as a 64-bit integer. A value of 0 means
        /// nothing is mapped yet, which the AddressSpace setter checks before unmapping.
        /// </summary>
        private long mMemoryMap = 0;
        #endregion    // Instance Variables
        #region Constructor
        public MemoryMapRegDriver(ISession[] sessionArray) : this(sessionArray, AddressSpace.BAR0)
        {
        }

        public MemoryMapRegDriver(ISession[] sessionArray, AddressSpace space)
        {
            // Sessions must be assigned before AddressSpace, because the AddressSpace setter
            // indexes the array and maps the region immediately.
            this.Resource = new Mutex();
            this.Sessions = sessionArray;
            this.AddressSpace = space;
        }
        #endregion    // Constructor

        #region Properties
        /// <summary>
        /// A new Mutex for each driver, exposed read-only.
        /// </summary>
        public Mutex Resource
        {
            get;
            private set;
        }

        public ISession[] Sessions { get; set; }
        /// <summary>
        /// Sessions are indexed by distance from BAR0, so BAR0 maps to element 0 and every other
        /// space to its distance from BAR0.
        /// </summary>
        public ISession Session(AddressSpace bar) { return this.Sessions[(int)bar - (int)AddressSpace.BAR0];}
        public ISession ActiveSession
        {
            get { return this.mActiveSession; }
        }

        #endregion

        #region Accessors
        /// <summary>
        /// gets or sets which PXI address space is used for register access
        /// </summary>
        public AddressSpace AddressSpace
        {
            get { return (AddressSpace)this.mAddressSpace; }
            set
            {
                // Any earlier mapping is released first, so switching spaces leaves only one
                // region mapped.
                if (mMemoryMap != 0)
                {
                    this.mActiveSession.UnmapAddress();
                    mMemoryMap = 0;
                }
                // bar is the zero-based index of the chosen space and selects both the session and
                // the per-space attribute ids below.
                int bar = (int)value - (int)AddressSpace.BAR0;
                this.mAddressSpace = (short)value;
                this.mActiveSession = this.Sessions[bar];
                this.InternalBAR = this.mActiveSession.GetSessionAttribute(_VI_EXTENSION_BASE + bar);
                var memType = this.mActiveSession.GetSessionAttribute(_VI_EXTENSION_TYPE + bar);
                var memSize = this.mActiveSession.GetSessionAttribute(_VI_EXTENSION_SIZE + bar);
                this.mLogger.LogAppend(new LoggingEvent(LogLevel.Info, string.Format("AddressSpace: {0}, base: 0x{1:x8}, type: {2}, size: {3}",
                    value, (uint)this.InternalBAR, memType, memSize)));
                IntPtr mapAddress;
                // Maps the full reported size starting at offset 0, so any barOffset below memSize
                // is reachable from mMemoryMap.
                this.mActiveSession.MapAddress(mAddressSpace, 0, memSize, 0, IntPtr.Zero, out mapAddress);
                mMemoryMap = mapAddress.ToInt64();
            }
        }

        /// <summary>
        /// Base value read from the active space's session; the setter logs it and this property
        /// exposes it.
        /// </summary>
        public int InternalBAR { get; protected set; }

        #endregion

        #region IRegDriver implementation
        public virtual void BeginBuffering() { }
        public virtual void EndBuffering() { }

         /// <summary>
        /// If WriteDelay is non-zero a delay will be done before each register
        /// write.  This is useful for region/timing testing.
        /// </summary>
        public static double WriteDelay
        {
            set
            {
                // A value of zero or less turns the delay off; a positive value makes every
                // single-register write spin for that long first.
                mWriteDelay = value;
                mUseWriteDelay = value > 0;
            }
            get { return mWriteDelay; }
        }

        public virtual void RegWrite(int barOffset, int value)
        {
            // do delay if asked to.  used for testing region issues.
            if (mUseWriteDelay)
                Timer.SpinDelay(mWriteDelay);

            // Direct store at the mapped base plus offset; for example, base 0x1000 and offset
            // 0x20 write to 0x1020. AddressSpace must already have mapped a region.
            this.mActiveSession.Poke32(new IntPtr(this.mMemoryMap + barOffset), value);
        }

        public virtual void RegWrite(int barOffset, long value)
        {
            // do delay if asked to.  used for testing region issues.
            if (mUseWriteDelay)
                Timer.SpinDelay(mWriteDelay);

            this.mActiveSession.Poke64(new IntPtr(this.mMemoryMap + barOffset), value);
        }

        public virtual void RegWrite(AddressSpace space, int barOffset, int value)
        {
            this.RegWrite(barOffset, value);
        }

        public virtual void RegWrite(AddressSpace space, int barOffset, long value)
        {
            this.RegWrite(barOffset, value);
        }

        public virtual int RegRead(int barOffset)
        {
            // The buffered path is taken only inside RegRefresh. For example, block start 0x10 and
            // barOffset 0x18 give localIdx 8, and bytes 8 to 11 of the buffer are copied out as
            // one int in the machine's byte order.
            if (this.mIsReadBuffered)
            {
                // do read from memory (which will be loaded further down)

                int localIdx = barOffset - this.mBarOffsetBlockReadStart;
                if ((localIdx + 4) > (this.mReadBufferSizeInBytes + 1))
                    throw new ApplicationException("Attempt to read Reg outside of Reg Block range");

                int[] dest = new int[1];
                Buffer.BlockCopy(this.mReadBuffer, localIdx, dest, 0, 4);
                return dest[0];
            }
            else
            {
                // The unbuffered path reads the register directly from the mapped region.
                return this.mActiveSession.Peek32(new IntPtr(this.mMemoryMap + barOffset));
            }
        }

        public virtual long RegRead64(int barOffset)
        {
            if (this.mIsReadBuffered)
            {
                // do read from memory (which will be loaded further down)

                int localIdx = barOffset - this.mBarOffsetBlockReadStart;
                if ((localIdx + 8) > (this.mReadBufferSizeInBytes + 1))
                    throw new ApplicationException("Attempt to read Reg outside of Reg Block range");

                long[] dest = new long[1];
                // Same as RegRead, but copies eight bytes into a long.
                Buffer.BlockCopy(this.mReadBuffer, localIdx, dest, 0, 8);
                return dest[0];
            }
            else
            {
                return this.mActiveSession.Peek64(new IntPtr(this.mMemoryMap + barOffset));
            }
        }

        public virtual int RegRead(AddressSpace space, int barOffset)
        {
            return RegRead(barOffset);
        }

        public virtual long RegRead64(AddressSpace space, int barOffset)
        {
            return RegRead64(barOffset);
        }

        public virtual void ArrayWrite(int barOffset, byte[] data8)
        {
            this.ArrayWrite(barOffset, data8, 0, data8.Length);
        }


        public virtual void ArrayWrite(int barOffset, int[] data32)
        {
            // Writes the whole array as 32-bit words to the active space through the session, not
            // through the memory mapping.
            this.mActiveSession.MoveOut32(this.mAddressSpace, barOffset, data32.Length, data32);
        }

        public virtual void ArrayWrite(AddressSpace bar, int barOffset, byte[] data8, int startIndex, int numBytes)
        {
            // Byte data is padded up to whole 32-bit words before the move; for example, numBytes
            // 6 becomes two words whose last two bytes stay 0.
            int num32BitWords;
            int[] data32 = this.Get32BitArray(numBytes, out num32BitWords);
            Buffer.BlockCopy(data8, startIndex, data32, 0, numBytes);
            this.Sessions[(int)bar].MoveOut32((short)bar, barOffset, num32BitWords, data32);
        }

        public virtual void ArrayWrite(AddressSpace bar, int barOffset, int[] data32, int length)
        {
            this.Sessions[(int)bar].MoveOut32((short)bar, barOffset, length, data32);
        }

        public virtual void ArrayWrite(AddressSpace bar, int barOffset, int[] data32, int length, int offset)
        {
            // With offset 0 the caller's array goes out unchanged. Spaces other than BAR0 use the
            // page-aligned move, and BAR0 uses plain MoveOut32.
            if (offset == 0)
            {
                if (bar != AddressSpace.BAR0)
                {
                    this.Sessions[(int)bar].MoveOut32PageAligned((short)bar, barOffset, length, data32, 0);
                }
                else
                {
                    this.Sessions[(int)bar].MoveOut32((short)bar, barOffset, length, data32);
                }
            }
            else
            {
                // A nonzero word offset is handled by copying length words starting at
                // data32[offset] into a new array. For example, offset 2 and length 3 copy bytes 8
                // to 19, which are words 2 to 4.
                int[] trimmedData32 = new int[length];
                Buffer.BlockCopy(data32, (offset * 4), trimmedData32, 0, (length * 4));
                if (bar != AddressSpace.BAR0)
                {
                    this.Sessions[(int)bar].MoveOut32PageAligned((short)bar, barOffset, length, trimmedData32, 0);
                }
                else
                {
                    this.Sessions[(int)bar].MoveOut32((short)bar, barOffset, length, trimmedData32);
                }
            }
        }

        public virtual void FifoWrite(AddressSpace PxiBar, int[] data32)
        {
            this.FifoWrite(PxiBar, data32, data32.Length);
        }

        public virtual void FifoWrite(AddressSpace PxiBar, int[] data32, int length)
        {
            // FIFO writes always target offset 0 of the space, pushing length words from data32,
            // or from dataOffset in the four-argument overload.
            this.Session(PxiBar).MoveOut32PageAligned((short)PxiBar, 0, length, data32, 0);
        }
        public virtual void FifoWrite(AddressSpace PxiBar, int[] data32, int length, int dataOffset)
        {
            this.Session(PxiBar).MoveOut32PageAligned((short)PxiBar, 0, length, data32, dataOffset);
        }

        public virtual void ArrayWrite(int barOffset, int[] data32, int length)
        {
            this.mActiveSession.MoveOut32(this.mAddressSpace, barOffset, length, data32);
        }

        public void VisaTimeOutDefault()
        {
            // Applies a default timeout of 2000 ms to the active session only.
            this.VisaTimeOut(2000);
        }
        
        public void VisaTimeOut(int msTimeout)
        {
            // Sets the timeout on the active session; the AddressSpace overloads below set it on
            // that space's session instead.
            mActiveSession.SetSessionAttribute(_VI_ATTRIB_TMO_VALUE, msTimeout);
        }

        public void VisaTimeOutDefault(AddressSpace bar )
        {
            this.VisaTimeOut(bar, 2000);
        }
        
        public void VisaTimeOut(AddressSpace bar, int msTimeout)
        {
            Session(bar).SetSessionAttribute(_VI_ATTRIB_TMO_VALUE, msTimeout);
        }

        public virtual void ArrayWrite(int barOffset, int[] data32, int length, int offset)
        {
            if (offset == 0)
            {
                this.mActiveSession.MoveOut32(this.mAddressSpace, barOffset, length, data32);
            }
            else
            {
                // Same trimming as the AddressSpace overload, but always on the active space and
                // with plain MoveOut32.
                int[] trimmedData32 = new int[length];
                Buffer.BlockCopy(data32, (offset * 4), trimmedData32, 0, (length * 4));
                this.mActiveSession.MoveOut32(this.mAddressSpace, barOffset, length, trimmedData32);
            }
        }

        public virtual void ArrayWrite(int barOffset, byte[] data8, int startIndex, int numBytes)
        {
            int num32BitWords;
            int[] data32 = this.Get32BitArray(numBytes, out num32BitWords);
            Buffer.BlockCopy(data8, startIndex, data32, 0, numBytes);
            this.mActiveSession.MoveOut32(this.mAddressSpace, barOffset, num32BitWords, data32);
        }

        public virtual void ArrayRead(int barOffset, ref byte[] data8, int startIndex, int numBytes)
        {
            // Reads whole words, then copies just numBytes into data8 at startIndex. For example,
            // 6 bytes reads 2 words and drops the last 2 bytes.
            int num32BitWords = this.BytesTo32BitWords(numBytes);
            Buffer.BlockCopy(this.mActiveSession.MoveIn32(this.mAddressSpace, barOffset, num32BitWords), 0, data8, startIndex, numBytes);
        }

        public virtual void ArrayRead(int barOffset, ref int[] data32, int startIndex, int numWords)
        {
            // The caller's array reference is replaced by the array that MoveIn32 returns; nothing
            // is copied into the old array.
            data32 = this.mActiveSession.MoveIn32(this.mAddressSpace, barOffset, numWords);
        }

        public virtual void ArrayRead(AddressSpace bar, int barOffset, ref byte[] data8, int startIndex, int numBytes)
        {
            int num32BitWords = this.BytesTo32BitWords(numBytes);
            Buffer.BlockCopy(this.Sessions[(int)bar].MoveIn32((short)bar, barOffset, num32BitWords), 0, data8, startIndex, numBytes);
        }

        public virtual byte[] ArrayRead8(int barOffset, int numBytes)
        {
            int num32BitWords = this.BytesTo32BitWords(numBytes);
            int[] tmpBuf = this.mActiveSession.MoveIn32(this.mAddressSpace, barOffset, num32BitWords);

            // The result is trimmed to exactly numBytes even though a rounded-up number of words
            // was read.
            byte[] buffer = new byte[numBytes];
            Buffer.BlockCopy(tmpBuf, 0, buffer, 0, numBytes);
            return buffer;
        }

        public virtual byte[] ArrayRead8(AddressSpace bar, int barOffset, int numBytes)
        {
            int num32BitWords = this.BytesTo32BitWords(numBytes);
            int[] tmpBuf = this.Sessions[(int)bar].MoveIn32((short)bar, barOffset, num32BitWords);

            byte[] buffer = new byte[numBytes];
            Buffer.BlockCopy(tmpBuf, 0, buffer, 0, numBytes);
            return buffer;
        }

        public virtual int[] ArrayRead32(int barOffset, int num32BitWords)
        {
            return this.mActiveSession.MoveIn32(this.mAddressSpace, barOffset, num32BitWords);
        }

        public virtual int[] ArrayRead32(AddressSpace bar, int barOffset, int num32BitWords)
        {
            return this.Sessions[(int)bar].MoveIn32((short)bar, barOffset, num32BitWords);
        }

        public virtual void ReadFifo(AddressSpace bar, int barOffset, int length, int[] data)
        {
            // Page-aligned read of length words into data, starting at element 0.
            this.Session(bar).MoveIn32PageAligned((short)bar, barOffset, length, data, 0);
        }

        public virtual void ReadFifo(AddressSpace bar, int barOffset, int length, int[] data, int offset)
        {
            if (offset == 0)
            {
                this.ReadFifo(bar, barOffset, length, data);
            }
            else
            {
                // A nonzero offset reads into a temporary array and then copies it into data at
                // that word offset, so offset 3 puts the first word at data[3].
                int[] trimmedData32 = new int[length];
                this.ReadFifo(bar, barOffset, length, trimmedData32);
                Buffer.BlockCopy(trimmedData32, 0, data, (offset * 4), (length * 4));
            }
        }

        public virtual void ReadFifo(AddressSpace bar, int barOffset, int length, byte[] data)
        {
            int baseAddress = this.Session(bar).GetSessionAttribute(_VI_ATTR_MEM_BASE);
            int vi_attr_mem_base1 = this.Session(bar).GetSessionAttribute(_VI_ATTR_MEM_BASE1);
            int baseAddress64 = this.Session(bar).GetSessionAttribute(_VI_ATTR_MEM_BASE64);

            // Page-aligned read of length bytes into data, starting at index 0.
            this.Session(bar).MoveIn8PageAligned((short)bar, barOffset, length, data, 0);
        }

        public virtual void ReadFifo(AddressSpace bar, int barOffset, int length, byte[] data, int offset)
        {
            if (offset == 0)
            {
                this.ReadFifo(bar, barOffset, length, data);
            }
            else
            {
                // In this byte variant, offset counts bytes rather than words.
                byte[] trimmedData8 = new byte[length];
                this.ReadFifo(bar, barOffset, length, trimmedData8);
                Buffer.BlockCopy(trimmedData8, 0, data, offset, length);
            }
        }

        public virtual void RegRefresh(IRegister[] regArray)
        {
            // lastIndex is exclusive, so passing Length covers every register.
            this.RegRefresh(regArray, 0, regArray.Length);
        }

        public virtual void RegRefresh(IRegister[] regArray, int firstIndex, int lastIndex)
        {
            int i;
            int bytesSoFar = 0;
            int indexStart = 0;
            // Starting value chosen so that, for any register offset other than -999, the first
            // register opens a new run.
            int lastOffset = -999;
            int currentOffset;
            int numRegs = 0;

            // break it up into contiguous ranges
            for (i = firstIndex; i < lastIndex; i++)
            {
                currentOffset = regArray[i].Offset;
                int regLength = regArray[i].SizeInBytes;
                // A register joins the current run only when it begins exactly where the previous
                // one ended, so runs merge only for registers ordered by offset. For example,
                // 4-byte registers at 0x10, 0x14 and 0x20 give one run at 0x10 of 8 bytes with 2
                // registers, then a run at 0x20 of 4 bytes.
                if (currentOffset != lastOffset)
                {
                    if (bytesSoFar > 0)
                    {
                        // The finished run is flushed before mBarOffsetBlockReadStart is
                        // overwritten below, so it is read with its own start offset.
                        RegRefresh(regArray, indexStart, numRegs, mBarOffsetBlockReadStart, bytesSoFar);
                    }

                    this.mBarOffsetBlockReadStart = currentOffset;
                    indexStart = i;
                    bytesSoFar = regLength;
                    numRegs = 1;
                }
                else
                {
                    bytesSoFar += regLength;
                    numRegs++;
                }

                lastOffset = currentOffset+regLength;
            }

            // do the last range
            if (bytesSoFar > 0)
            {
                RegRefresh(regArray, indexStart, numRegs, mBarOffsetBlockReadStart, bytesSoFar);
            }
        }

        #endregion

        #region Private Methods
        private int[] Get32BitArray(int sizeInBytes, out int num32BitWords)
        {
            // Rounds up: 6 bytes gives 1 word plus 1 for the remainder, and 8 bytes gives exactly
            // 2. A sizeInBytes of 0 yields zero words, and the store to the last element then
            // throws, so callers must pass a positive size.
            num32BitWords = (int)(sizeInBytes / 4);
            if (sizeInBytes % 4 != 0) num32BitWords = num32BitWords + 1;
            int[] data32 = new int[num32BitWords];
            data32[num32BitWords - 1] = 0;
            return data32;
        }

        private int BytesTo32BitWords(int numBytes)
        {
            // Same rounding as Get32BitArray but without allocating: 5 bytes gives 2 words, and 0
            // bytes gives 0 words.
            int num32BitWords = (int)(numBytes / 4);
            if (numBytes % 4 != 0) num32BitWords++;
            return num32BitWords;
        }
        #endregion

        /// <summary>
        /// Reads one contiguous run with a single ArrayRead8 on the active space. It then has each
        /// register in the run call UpdateRegVal while the buffer is active, so any RegRead or
        /// RegRead64 made during those calls is served from memory instead of the device.
        /// </summary>
        private void RegRefresh(IRegister[] regArray, int regArrayStartIndex, int numRegisters, int barOffset, int countInBytes)
        {
            this.mReadBuffer = ArrayRead8(barOffset, countInBytes);
            this.mReadBufferSizeInBytes = countInBytes;
            mIsReadBuffered = true;

            for (int i = regArrayStartIndex, n = regArrayStartIndex + numRegisters; i < n; i++)
            {
                regArray[i].UpdateRegVal();
            }

            // Clearing the flag and buffer afterwards sends later RegRead calls back to the
            // device.
            mIsReadBuffered = false;
            this.mReadBuffer = null;
        }
    }
}
