using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Core.Register;
using System.Threading;


namespace Agilent.ModularInstruments.Core.Flash
{
    #region AbstractFlash

    /// <summary>
    /// Base for flash devices built from two groups of blocks, with a shared transfer buffer, a
    /// busy bit and an error bit. Public read, write and erase calls take the optional lock object.
    /// </summary>
    public abstract class AbstractFlash
    {
        #region delegates and embedded classes

        /// <summary>
        /// A table entry: once the total polled time passes totalDelay_mS, the sleep per poll
        /// becomes sleepDelay_ms.
        /// </summary>
        protected struct DelayTime
        {
            public int totalDelay_mS;
            public int sleepDelay_ms;

            public DelayTime(int total, int delay)
            {
                totalDelay_mS = total;
                sleepDelay_ms = delay;
            }
        }

        public delegate int PollStatusDelegate();

        #endregion delegates

        #region abstract methods

        public abstract void UniqueFlashID(out ulong id);

        public abstract bool FlashValid { get; }
        #endregion abstract methods

        #region protected methods

        protected abstract void UnLockBlock(int addressInBlock);

        protected abstract void LockBlock(int addressInBlock);

        protected abstract void EraseBlock(int addressInBlock);

        protected abstract void InitiateFlashWrite(int numBytesToWrite, int startingFlashAddr);

        protected abstract void InitiateFlashBufferRead(int numBytesToRead, int nextFlashAddr);

        protected abstract void InitiateFlashDmaRead(int numBytesToRead, int nextFlashAddr);

        /// <summary>
        /// Busy-spins without sleeping or a timeout while the busy bit reads 1. With no busy bit it
        /// returns after the two error reads.
        /// </summary>
        protected void BlockingFastPoll()
        {
            mErrorBit.Read();
            do
            {
            }
            while (mBusyBit != null ? mBusyBit.Read() == 1 : false);
            mErrorBit.Read();
        }
        #endregion protected methods

        #region public properties

        #region block sizes and cals
        public uint Block1Size
        {
            get
            {
                return m_BlockSize1_Bytes;
            }
        }
        public uint Block2Size
        {
            get
            {
                return m_BlockSize2_Bytes;
            }
        }
        public uint Block1Count
        {
            get
            {
                return m_BlockCount1;
            }
        }
        public uint Block2Count
        {
            get
            {
                return m_BlockCount2;
            }
        }

        #endregion block sizes and calls

        public uint FlashSize
        {
            get
            {
                return this.m_FlashSize_Bytes;
            }
        }

        public uint FlashBufSize_Bytes
        {
            get { return (uint)BUFF_SIZE_bytes; }
        }

        internal bool SupportsDMA
        {
            get { return m_bSupportsDMA; }
        }
        #endregion public properties

        #region constructor
        protected AbstractFlash(uint flashSizeInBytes,
                uint blockSize1, uint numBlocks1, uint blockSize2, uint numBlocks2,
                Buffer32 flashBuf, IBitField flashBusy, IBitField flashError,
                Buffer32 flashDMABuf, bool supportsDMA)
            : this(flashSizeInBytes, blockSize1, numBlocks1, blockSize2,
                numBlocks2, flashBuf, flashBusy,
                flashError, flashDMABuf, supportsDMA, null)
        {
        }


        protected AbstractFlash(uint flashSizeInBytes,
                        uint blockSize1, uint numBlocks1, uint blockSize2, uint numBlocks2,
                        Buffer32 flashBuf, IBitField flashBusy, IBitField flashError,
                        Buffer32 flashDMABuf, bool supportsDMA, object lockObject)
        {
            // The DMA buffer is required only when DMA is supported.
            if ((flashBuf == null) || (flashBusy == null) || (flashError == null) || ((supportsDMA == true) && (flashDMABuf == null)))
            {
                throw new InternalApplicationException("One or more parameters to AbstractFlash() are null");
            }
            m_BlockSize1_Bytes = blockSize1;
            m_BlockSize2_Bytes = blockSize2;
            m_BlockCount1 = numBlocks1;
            m_BlockCount2 = numBlocks2;
            m_FlashSize_Bytes = flashSizeInBytes;
            mFlashBuf = flashBuf;
            mFlashRdDmaBuf = flashDMABuf;
            m_bSupportsDMA = supportsDMA;
            mBusyBit = flashBusy;
            mErrorBit = flashError;
            // Writing 1 to the error bit clears it, as ClearErrorBit also does, so no stale error
            // remains at start-up.
            mErrorBit.Write(1);
            m_LockObject = lockObject;

            BUFF_SIZE_bytes = mFlashBuf.SizeInBytes; ;
            // The two block groups must cover the flash exactly. For example, 8 blocks of 8K plus
            // 63 of 64K give 65536 + 4128768 = 4194304 bytes.
            if ((m_BlockSize1_Bytes * m_BlockCount1 + m_BlockSize2_Bytes * m_BlockCount2) != m_FlashSize_Bytes)
                throw new System.ApplicationException("Flash initialization error");

            // used to pass back busy from polling during erase operations
            mWriteDelayTimes = new DelayTime[] { new DelayTime (700, 10),
                new DelayTime (575, 25),
                new DelayTime (400, 50)};
        }
        #endregion constructor

        #region Open Region

        public FlashMemRegion OpenRegion(uint firstBlock, uint numBlocks)
        {
            return new FlashMemRegion(firstBlock, numBlocks, this);
        }
        #endregion //Open Region

        #region Polling

        // used for fast polling not/or during long delays
        // pass in an array of delayTimes to have the polling go into sleep mode during big delays
        // sleepDelay is ignored if an array of delay times is passed in, since it uses the sleeptimes specified in the
        // array.
        protected virtual void PollingDelayLoop(int sleepDelay_mS,
                int maxDelay_mS, string exceptionString, DelayTime[] sleepArrayTimes)
        {
            PollingDelayLoop(this.mBusyBit.Name, mBusyBit.Read, mErrorBit.Read, sleepDelay_mS, maxDelay_mS, exceptionString, sleepArrayTimes);
        }

        /// <summary>
        /// With sleepDelay_mS of 0 and no table, this spins on a high-resolution timer until busy
        /// clears or maxDelay_mS passes. Otherwise it sleeps in steps, and the timeout counts the
        /// requested sleeps, not wall-clock time.
        /// </summary>
        protected void PollingDelayLoop(string busyName,
            PollStatusDelegate getBusy, PollStatusDelegate getError,
                int sleepDelay_mS,
                int maxDelay_mS, string exceptionString, DelayTime[] sleepArrayTimes)
        {

            // The error flag is peeked at before the wait, and checked after it.
            getError();  // to clear error...should be 0....peeks at error flag
            if (sleepDelay_mS == 0)
            {  /// DO NOT MOVE THIS CODE - IF THIS MAKES IT SLOW, AND THEN WE MAY WANT TO SET SLEEP DELAY TO ZERO!
                // Returns at once if the operation already finished, skipping any sleep; the
                // error flag is still checked.
                if (getBusy() == 0) // check if FPGA is done before doing anything useful
                {
                    if (getError() != 0)
                        throw new System.ApplicationException(string.Format("{0}: {1}: flash error bit set", busyName, exceptionString));
                    return;
                }
                // until the sleep is on a 1 ms resolution, we can't have the sleep delay have different 
                // values.  SO if it's 0, adn we can't do a zero delay, i can assign it a 1.
                if (sleepArrayTimes != null)
                    sleepDelay_mS = 1;
                else
                {
                    long startTime = HiPerfTimer.TimeStamp;
                    while (getBusy() == 1)    // hmmmm.... does this need to be here?  yes for fileIO type immediate poll after read bytes from flash if buffer type
                    {
                        // don't sleep - just take care of any exceeding time limits by exiting
                        var d = HiPerfTimer.ElapsedTime(startTime);
                        if (d * 1000 > maxDelay_mS)
                        {
                            throw new Agilent.ModularInstruments.Core.Utility.HardwareTimeoutException(string.Format("{0}: {1} Elapsed time: {2} sec", busyName,exceptionString, (float)d));
                        }
                        // Gives up the rest of the time slice without a fixed delay.
                        Thread.Sleep(0);
                    }
                }
            }
            {
                int totalDelay_mS =0;
                do
                {
                    // Sleeps at least once before the first busy check in this loop, so the
                    // shortest wait is one sleep step.
                    Thread.Sleep(sleepDelay_mS);
                    totalDelay_mS += sleepDelay_mS;
                    // The timeout is checked before busy, so an operation that finishes in the
                    // last step still throws.
                    if (totalDelay_mS > maxDelay_mS)
                    {
                        throw new Agilent.ModularInstruments.Core.Utility.HardwareTimeoutException(string.Format("{0}: {1} Elapsed time: {2} sec", busyName, exceptionString, totalDelay_mS / 1000.0));
                    }
                    if (sleepArrayTimes != null)
                    {
                        foreach (DelayTime dt in sleepArrayTimes)
                        {
                            if (totalDelay_mS > dt.totalDelay_mS)
                            {
                                sleepDelay_mS = dt.sleepDelay_ms;
                                break;
                            }
                        }
                    }
                } while (getBusy() == 1);
            }
            if (getError() != 0)
                throw new System.ApplicationException(string.Format("{0}: {1}: flash error bit set", busyName, exceptionString));
        }
        #endregion Polling

        #region ReadFlash

        // called at beginning of read/write flash methods.
        protected internal void Verify32BitAlignment(uint flashAddress)
        {
            // the bottom two bits of the flash address must be zero for 32bit alignment
            if (((flashAddress & 3) != 0))
                throw new System.ApplicationException("starting read/write address to Flash memory must always be 32bit aligned");
        }

        internal void ReadFlashUsingDMA(byte[] buf, uint numBytesToRead, uint addressInFlashToReadFrom)
        {
            // With a shared lock object, access is serialized with other users of the same
            // hardware; without one, no locking is done.
            if (m_LockObject != null)
            {
                lock (m_LockObject)
                {
                    ReadFlashUsingDMA_x(buf, numBytesToRead, addressInFlashToReadFrom);
                }
            }
            else
            {
                ReadFlashUsingDMA_x(buf, numBytesToRead, addressInFlashToReadFrom);
            }
        }

        private void ReadFlashUsingDMA_x(byte[] buf, uint numBytesToRead, uint addressInFlashToReadFrom)
        {
            Verify32BitAlignment(addressInFlashToReadFrom);
            InitiateFlashDmaRead(numBytesToRead, addressInFlashToReadFrom);
            // The DMA read is started before the FIFO is drained for the requested byte count.
            mFlashRdDmaBuf.ReadFifo(buf, 0, (int)numBytesToRead);
            if (EndFlashDmaReadFunc != null)
                EndFlashDmaReadFunc();
        }

        internal void ReadFlashBuf(byte[] buf, uint index, uint numBytesToRead, uint addressInFlashToReadFrom)
        {
            if (m_LockObject != null)
            {
                lock (m_LockObject)
                {
                    ReadFlashBuf_x(buf, index, numBytesToRead, addressInFlashToReadFrom);
                }
            }
            else
            {
                ReadFlashBuf_x(buf, index, numBytesToRead, addressInFlashToReadFrom);
            }
        }

        protected virtual void ReadFlashBuf_x(byte[] buf, uint index,
            uint numBytesToRead, uint addressInFlashToReadFrom)
        {
            Verify32BitAlignment(addressInFlashToReadFrom);
            // A single read is limited to the size of the transfer buffer; larger reads must be
            // split by the caller.
            if (numBytesToRead > BUFF_SIZE_bytes)
                throw new System.ArgumentOutOfRangeException(string.Format("Max Buffer Size for flash read is {0} bytes.", BUFF_SIZE_bytes));

            InitiateFlashBufferRead((int)numBytesToRead, (int)addressInFlashToReadFrom);
            // Spins for up to 2 s, with no sleep, until the device has filled the buffer; only
            // then is the buffer copied out.
            PollingDelayLoop(0, 2000,
                "Flash Block Read Timeout", null);
            mFlashBuf.Read(buf, (int)index, (int)numBytesToRead);
        }

        internal byte[] ReadFlashBuf(uint startingAddress, uint numBytesToRead)
        {
            var ba = new byte[(int)numBytesToRead];
            ReadFlashBuf(ba, 0, numBytesToRead, startingAddress);
            return ba;
        }

        #endregion ReadFlash

        #region WriteFlashBuf

        internal void WriteFlashBuf(byte[] data, int arrayStartIndex,
                    int numBytesToWrite, uint startingAddressOfFlashWrite)
        {
            if (m_LockObject != null)
            {
                lock (m_LockObject)
                {
                    WriteFlashBuf_x(data, arrayStartIndex, numBytesToWrite, startingAddressOfFlashWrite);
                }
            }
            else
            {
                WriteFlashBuf_x(data, arrayStartIndex, numBytesToWrite, startingAddressOfFlashWrite);
            }
        }

       // numBytesToWrite is the number of bytes that will be written to the flash from the ba.
        // The caller is responsible for calling EraseFlashBlockAndWait() and UnLockBlockandWail() for all Flash blocks
        protected virtual void WriteFlashBuf_x(byte[] data, int arrayStartIndex,
                int numBytesToWrite, uint startingAddressOfFlashWrite)
        {
            Verify32BitAlignment(startingAddressOfFlashWrite);
            if (numBytesToWrite > BUFF_SIZE_bytes)
                throw new System.ArgumentOutOfRangeException(string.Format("Max Buffer Size for flash read is {0} bytes.", BUFF_SIZE_bytes));

            mFlashBuf.Write(data, arrayStartIndex, numBytesToWrite);
            // the next flash starting address is in the high byte,
            // the size in bytes is in the low 16 bits
            InitiateFlashWrite(numBytesToWrite, (int)startingAddressOfFlashWrite);

            PollingDelayLoop(0, 2000,
                "Flash Block Program Timeout", null);
        }
        #endregion WriteFlashBuf

        #region EraseFlash/InvalidateFlash

        internal void ClearErrorBit()
        {
            // Writing 1 clears the error flag; the read that follows fetches the cleared state.
            mErrorBit.Write(1);
            mErrorBit.Read();
        }

        protected void UnLockBlockAndWait(int addressInBlock)
        {
            UnLockBlock(addressInBlock);
            // Polls every 1 ms for up to 100 ms.
            PollingDelayLoop(1, 100,
                "Un-Locking Block", null);
        }

        // using a block erase, we'll only erase 32K + 8K in large parameter block, and also 64KB blocks.
        // when the Flash file is being saved, the whole flash may need to be erased (larger number of sectors)
        internal void EraseFlashBlockAndWait(int flashAddressInBlock, bool bReLock)
        {
            if (m_LockObject != null)
            {
                lock (m_LockObject)
                {
                    EraseFlashBlockAndWait_x(flashAddressInBlock, bReLock);
                }
            }
            else
            {
                EraseFlashBlockAndWait_x(flashAddressInBlock, bReLock);
            }
        }

        /// <summary>
        /// The block is unlocked before erasing it. The erase polls from 100 ms steps, shortened by
        /// the delay table as time passes, for up to 5 s.
        /// </summary>
        protected virtual void EraseFlashBlockAndWait_x(int flashAddressInBlock, bool bReLock)
        {
            // need to explicitly un-lock flash block using block erase
            UnLockBlockAndWait(flashAddressInBlock);

            // MacroErase
            EraseBlock(flashAddressInBlock);

            // Polling delay loop on macroReadingBusy
            // and macroReadingError
            PollingDelayLoop(100, 5000,
                "Flash Block Erase Timeout",
                mWriteDelayTimes);

            // Without re-locking, the block is left unlocked after the erase.
            if (bReLock)
                LockBlockAndWait(flashAddressInBlock);

            // since there's no direct way to read an flash block status to know if its locked or not
            // we'll leave the block un-locked...since we know at least that we just unlocked it
        }
        #endregion EraseBlockandInvalidate

        #region LockFlash

        protected internal void LockBlockAndWait(int NextFlashAddr)
        {
            LockBlock(NextFlashAddr);
            // Polls every 1 ms for up to 100 ms.
            PollingDelayLoop(1, 100,
                "Locking Block", null);
        }

        #endregion LockFlash

        #region private unsigned methods for flash read/write initiation

        //********************* Helper methods ***********
        protected void InitiateFlashBufferRead(uint numByteToRead, uint nextFlashAddr)
        {
            InitiateFlashBufferRead((int)numByteToRead, (int)nextFlashAddr);
        }

        protected void InitiateFlashDmaRead(uint numByteToRead, uint nextFlashAddr)
        {
            InitiateFlashDmaRead((int)numByteToRead, (int)nextFlashAddr);
        }
        #endregion private unsigned methods

        #region member variables

        protected bool m_bSupportsDMA;

        // used to poll flash status.
        protected IBitField mBusyBit;
        protected IBitField mErrorBit;

        protected Buffer32 mFlashBuf;

        // this is the read-only DMA register array used for flash reads over DMA.
        protected Buffer32 mFlashRdDmaBuf;
        /// <summary>
        /// Optional hook called after a DMA read completes; null skips it.
        /// </summary>
        protected EndFlashDmaRead EndFlashDmaReadFunc = null;

        protected uint m_BlockSize1_Bytes;
        protected uint m_BlockSize2_Bytes;
        protected uint m_BlockCount1;
        protected uint m_BlockCount2;

        protected DelayTime[] mWriteDelayTimes;

        // max size of all the FIFO and array structures, in bytes.
        protected int BUFF_SIZE_bytes = 0;

        private uint m_FlashSize_Bytes;
        #endregion member variables
        // hold on to the lock here, since we are cross sectional in three platforms
        protected object m_LockObject;

    }
    #endregion AbstractFlash
}
