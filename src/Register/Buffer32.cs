/*
 * A window of 32-bit words in a BAR, moved in blocks through the register driver. It has no
 * shadow value: the register members that a buffer has no use for do nothing. Its block reads and
 * writes are logged at Fine.
 */
using System;
using Agilent.ModularInstruments.Common.IO;
using Agilent.ModularInstruments.Core.Utility.Log;

namespace Agilent.ModularInstruments.Core.Register
{
    /// <summary>
    /// A block window rather than a single register. It keeps a BAR, a base offset and a size in
    /// bytes. Data moves only through Read, ReadFifo and Write; every single-value, apply and lock
    /// member of RegBase is overridden to do nothing or return 0.
    /// </summary>
    public class Buffer32 : RegBase
    {
        protected const string REQUESTED_SIZE_TOO_LARGE = "Requested size is larger than the buffer.";

        protected int mBufSizeInBytes;
        protected int mAddr;
        protected readonly AddressSpace mBar;
        /// <summary>
        /// This stays 0 unless the copy constructor sets it. It moves only the start of writes, to
        /// mAddr + mWriteOffset; reads always start at mAddr.
        /// </summary>
        protected readonly int mWriteOffset;

        public Buffer32(string name, AddressSpace bar, int barOffset, int sizeInBytes, IRegDriver driver)
            : base(name, barOffset, null, RegType.Buffer, driver)
        {
            mBar = bar;
            mAddr = barOffset;
            mBufSizeInBytes = sizeInBytes;
        }

        /// <summary>
        /// This overload is the same window, placed in BAR0.
        /// </summary>
        public Buffer32(string name, int barOffset, int sizeInBytes, IRegDriver driver)
            : this(name, AddressSpace.BAR0, barOffset, sizeInBytes, driver)
        {
        }

        /// <summary>
        /// The same window as other, with writes starting writeOffset bytes in.
        /// </summary>
        public Buffer32(Buffer32 other, int writeOffset)
            : this(other.Name, other.mBar, other.mAddr, other.mBufSizeInBytes, other.mDriver)
        {
            // For example, a copy of a 4096-byte buffer with writeOffset 2048 accepts at most 2048
            // bytes per Write, because CheckSize adds the offset.
            mWriteOffset = writeOffset;
        }

        public override int SizeInBytes
        {
            get { return mBufSizeInBytes; }
        }

        public int[] Read(int words)
        {
            // Words are 4 bytes each, so 1024 words need 4096 bytes. A request larger than the
            // buffer throws before any logging or transfer takes place.
            CheckSize(4 * words);
            LogOperation(CommonCarrierLoggingEvent.OperationType.BufRd32s_beg, 4 * words);
            // The begin and end log events bracket the driver call, so the log shows how long the
            // transfer took.
            int[] data = mDriver.ArrayRead32(mBar, mAddr, words);
            LogOperation(CommonCarrierLoggingEvent.OperationType.BufRd32s_end, 4 * words);
            return data;
        }

        public void Read(byte[] dest, int destIndex, int numBytes)
        {
            CheckSize(numBytes);
            LogOperation(CommonCarrierLoggingEvent.OperationType.BufRd32s_beg, numBytes);
            // The driver returns a new array, and its bytes are then copied into dest starting at
            // destIndex.
            byte[] data = mDriver.ArrayRead8(mBar, mAddr, numBytes);
            LogOperation(CommonCarrierLoggingEvent.OperationType.BufRd32s_end, numBytes);
            Array.Copy(data, 0, dest, destIndex, numBytes);
        }

        /// <summary>
        /// Drains numBytes from the FIFO at this buffer's address.
        /// </summary>
        public void ReadFifo(byte[] dest, int destIndex, int numBytes)
        {
            // Unlike the other transfers, this one calls no CheckSize, so numBytes may exceed the
            // buffer size. The driver fills dest directly, starting at destIndex.
            LogOperation(CommonCarrierLoggingEvent.OperationType.BufRd32s_beg, numBytes);
            mDriver.ReadFifo(mBar, mAddr, numBytes, dest, destIndex);
            LogOperation(CommonCarrierLoggingEvent.OperationType.BufRd32s_end, numBytes);
        }

        public void Write(byte[] data, int start, int numBytes)
        {
            CheckSize(mWriteOffset + numBytes);
            // A write logs a single event, where reads log a begin and end pair.
            LogOperation(CommonCarrierLoggingEvent.OperationType.BufWr32s, numBytes);
            mDriver.ArrayWrite(mBar, mAddr + mWriteOffset, data, start, numBytes);
        }

        private void CheckSize(int numBytes)
        {
            // A request of exactly mBufSizeInBytes passes this check; only larger requests throw.
            if (numBytes > mBufSizeInBytes)
                throw new ApplicationException(REQUESTED_SIZE_TOO_LARGE);
        }

        public override int Value32 { get { return 0; } set { } }
        public override long Value64 { get { return 0; } set { } }
        public override int Read32() { return 0; }
        public override long Read64() { return 0; }
        public override void Write32(int registerValue) { }
        public override void Write32(IRegDriver driver, int registerValue) { }
        public override void Write64(long registerValue) { }
        public override void Write64(IRegDriver driver, long registerValue) { }
        public override void UpdateRegVal() { }
        public override void UpdateRegVal32(int value) { }
        public override void UpdateRegVal64(long value) { }
        public override void Push() { }
        public override void Pop() { }
        public override void Apply(bool forceApply) { }
        public override void Apply(IRegDriver driver, bool forceApply) { }
        public override void LockBits32(int lockMask) { }
        public override void LockBits64(long lockMask) { }
        public override void LockBits(int startBit, int bitCount) { }
        public override void LockBits() { }
        public override void UnlockBits(int startBit, int bitCount) { }
        public override void UnlockBits() { }
        public override int GetLockMask32() { return 0; }
        public override long GetLockMask64() { return 0; }
    }
}
