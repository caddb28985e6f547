using System;

namespace Agilent.ModularInstruments.Core.Flash
{
    /// <summary>
    /// Tracks a read/write position across a run of blocks whose size can change once, from
    /// Block1Size to Block2Size.
    /// </summary>
    public class FlashMemRegion : System.IDisposable
    {
        // create class internal variables to hold info used by this class
        private AbstractFlash mFlash;
        private bool m_disposed;

        private uint mAddrRegion_Start;
        private uint mAddrRegion_End;
        private uint mAddrRegion_NextReadWrite;
        private uint mAddrRegion_LastReadWrite;
        private uint mAddrRegion_CmdBeginning;

        // these transition variables allow us to simulate a constant block size for the whole region
        // our flash controller and devices all provide two different block sizes.  To allow this whole class
        // to assume a constant block size, we create these sorts of adjusted addresses.
        private uint mAddRegion_BlockSizeTransition;
        private uint mBlockNum_BlockSizeTransition;

        // this is used to hold the next block address
        public uint nextBlockAddr;

        // this is used to hold the block size currently being used.
        public uint blockSize;

        // holds the block number currently being updated (is used to determine transitions between block sizes)
        // this is the current block number based on an absolute addresses and the transition addresses between block sizes.
        public uint currentBlockNum;

        // holds the absolute block number where the region was defined on
        public uint startBlock;

        // holds the total number of blocks in the region.
        public uint blocksInRegion;

        // has some additional useful stats for the blocks erased.
        public uint blocksErased;
        public double blockEraseTimeAve_sec;
        public double blockEraseTimeTotal_sec;

        public double programTimeTotal_sec;
        public double programTimePerByte_sec;

        // fields can be used to monitor what the next write operation will be performing.
        // knowing what to expect can help allow optimizations.
        public bool bEraseBeforeWrite;
        public bool bVerify;

        // used to determine if we need to update the block or not.
        public bool[] bBlockIsErased;

        public FlashMemRegion(uint startBlock, uint numBlocks, AbstractFlash flash)
        {
            // set varaible starting values
            this.mFlash = flash;
            this.blocksInRegion = numBlocks;
            this.startBlock = startBlock;
            // One erased flag per block in the region, indexed by the block number relative to the
            // region.
            this.bBlockIsErased = new bool[numBlocks];

            Reset();
        }

        public AbstractFlash Flash
        {
            get { return mFlash; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this.m_disposed)
            {
                if (disposing)
                {
                }
            }
            // Dispose releases nothing; it only sets the flag.
            m_disposed = true;
        }

        internal uint RegionStartAddr
        {
            get { return mAddrRegion_Start; }
        }

        internal uint RegionEndAddr
        {
            get { return mAddrRegion_End; }
        }

        internal uint NextRegionReadWriteAddr
        {
            get { return mAddrRegion_NextReadWrite; }
        }

        internal uint NextFlashReadWriteAddr
        {
            get { return mAddrRegion_NextReadWrite + mAddrRegion_Start; }
        }

        internal uint LastFlashReadWriteAddr
        {
            get { return mAddrRegion_LastReadWrite; }
        }

        internal uint RegionBeginningCmdAddr
        {
            get { return mAddrRegion_CmdBeginning; }
        }

        /// <summary>
        /// Restores every position and statistic; AddrFromBlock for the start block also sets
        /// blockSize to that block's size.
        /// </summary>
        internal void Reset()
        {

            // set defaults for all the fields and properties of this class
            for (int i = 0; i < this.bBlockIsErased.Length; i++)
            {
                bBlockIsErased[i] = false;
            }
            bEraseBeforeWrite = true;
            bVerify = true;
            nextBlockAddr = 0;
            blocksErased = 0;
            blockEraseTimeTotal_sec = 0;

            mAddrRegion_Start = 0;
            mAddrRegion_NextReadWrite = 0;
            mAddrRegion_LastReadWrite = 0;
            mAddrRegion_End = 0;

            currentBlockNum = 0;
            blockSize = 0;

            // initialize the block transitions to the default setting.
            InitializeBlockTransitions(startBlock, blocksInRegion);

            // set the region start absolute address 
            mAddrRegion_Start = AddrFromBlock(startBlock, mFlash, false);

            // set the region end absolute address 
            mAddrRegion_End = AddrFromBlock(startBlock + blocksInRegion - 1, mFlash, true);

            mFlash.ClearErrorBit();
        }

        private void InitializeBlockTransitions(uint startBlock, uint numBlocks)
        {
            bool bSingleBlockSizeRegion = false;

            // A region that ends at or before Block1Count, or starts at or after it, uses a single
            // block size.
            if (startBlock + numBlocks <= mFlash.Block1Count)
            {
                // all the block are the smaller block size, certainly no block size transitions.
                bSingleBlockSizeRegion = true;
            }
            else if (startBlock > (mFlash.Block1Count - 1))
            {
                // all the blocks must be the larger block size, no transitions neeed.
                bSingleBlockSizeRegion = true;
            }

            // when we need to set the fields to default values so no address adjustment is needed.
            if (bSingleBlockSizeRegion)
            {
                // for normal block size transitions
                this.mBlockNum_BlockSizeTransition = uint.MaxValue;
                this.mAddRegion_BlockSizeTransition = uint.MaxValue;
                return;
            }

            // when we need to set the fields so we can use a single

            // initial block size for the whole region, we need to adjust our addresses when we compute 
            // transitions between our initial block size and the next block size.
            // we calculate the transition address from the absolute block address
            this.mBlockNum_BlockSizeTransition = mFlash.Block1Count;
            // The transition is an offset from the region start; for example, with Block1Count 8,
            // startBlock 6 and Block1Size 4096, it is 8192.
            this.mAddRegion_BlockSizeTransition = (mFlash.Block1Count - startBlock) * mFlash.Block1Size;
        }

        private bool UpdateNextRegionAddr(uint regionAddr)
        {
            uint previousBlockNum = this.currentBlockNum;

            if (regionAddr > this.mAddrRegion_End - this.mAddrRegion_Start)
            {
                throw new ApplicationException("specified address is outside the flash memory region.");
            }

            // convert the address to a block num
            ConvertRegionAddrToBlockNum(regionAddr);

            // currentBlockNum is used to index the region-relative erased array.
            if (this.bBlockIsErased[this.currentBlockNum])
            {
                this.bEraseBeforeWrite = false;
            }
            else
            {
                this.bEraseBeforeWrite = true;
            }

            this.mAddrRegion_NextReadWrite = regionAddr;

            // The return value reports whether the position moved into another block.
            if (previousBlockNum == this.currentBlockNum)
            {
                return false;
            }
            return true;
        }

        // this method can be used to update the class fields BlockNum,
        // FlashAddress, and BlockAddress based on the new value of RegionAddr
        private void ConvertRegionAddrToBlockNum(uint regionAddr)
        {
            if (regionAddr > this.RegionEndAddr)
            {
                throw new ApplicationException(
                    string.Format(
                        "region address 0x{1:x} exceeds region size of 0x:{2:x}.", 
                        regionAddr,
                        this.RegionEndAddr));
            }

            // see if we're past the block size transition
            if (regionAddr < this.mAddRegion_BlockSizeTransition)
            {
                // we're before the block size transition, so use the region's first block size.
                uint firstBlockSize = (this.startBlock < this.mFlash.Block1Count) ? this.mFlash.Block1Size : this.mFlash.Block2Size;
                this.nextBlockAddr = regionAddr % firstBlockSize;
                // Before the transition the block number is relative to the region start.
                this.currentBlockNum = (regionAddr - this.nextBlockAddr) / firstBlockSize;
            }
            else
            {
                // we're after the block size transition, so use the large block size
                // adjust the address to account for the for the transition addresses
                this.nextBlockAddr =
                    (regionAddr - this.mAddRegion_BlockSizeTransition) %
                    this.mFlash.Block2Size;
                // After the transition the count of region blocks before the transition is added,
                // and the quotient counts only the bytes after the transition, so the numbering
                // stays relative to the region start.
                this.currentBlockNum =
                    (regionAddr - this.mAddRegion_BlockSizeTransition - this.nextBlockAddr) / this.mFlash.Block2Size +
                    (this.mBlockNum_BlockSizeTransition - this.startBlock);
            }
        }

        public void SetCmdStartAddr()
        {
            this.mAddrRegion_CmdBeginning = this.mAddrRegion_NextReadWrite;
        }

        public UInt32 RegionSize_Bytes
        {
            get 
            {
                // if the region does not cross regions
                if (this.mBlockNum_BlockSizeTransition == uint.MaxValue)
                {
                    // blockSize is the size of the first block, which holds for every block when
                    // there is no transition.
                    return this.blocksInRegion * this.blockSize;
                }
                // the region crosses block size regions.
                return (((this.mBlockNum_BlockSizeTransition - this.startBlock) * this.mFlash.Block1Size) +
                        ((this.blocksInRegion - (this.mBlockNum_BlockSizeTransition - this.startBlock)) * this.mFlash.Block2Size));
            }
        }

        public UInt32 RegionSize_32BitWords
        {
            get { return RegionSize_Bytes / 4; }
        }

        public void ValidateFlashAddress(uint flashAddr)
        {
            if ((flashAddr < this.mAddrRegion_Start) || (flashAddr > this.mAddrRegion_End))
            {
                throw new ApplicationException(
                    "flash address must be within Flash Memory Region");
            }
        }

        public void ValidateRegionAddress(uint regionAddr)
        {
            if (regionAddr > this.RegionEndAddr - this.RegionStartAddr)
            {
                throw new Exception("address exceeds flash memory region size.");
            }
        }

        /// <summary>
        /// Sets the region address (value is an offset within the region, not an absolute flash address)
        /// </summary>
        public bool SetRegionAddress(uint regionAddr)
        {
            return this.UpdateNextRegionAddr(regionAddr);
        }

        /// <summary>
        /// Sets the region address (value is an absolute flash address, not an offset within the region)
        /// </summary>
        public bool SetFlashAddress(uint flashAddr)
        {
            this.ValidateFlashAddress(flashAddr);
            return this.UpdateNextRegionAddr(flashAddr - this.mAddrRegion_Start);
        }

        /// <summary>
        /// Converts an address relative to the start of the region to an absolute flash address
        /// </summary>
        public uint GetFlashAbsoluteAddress(uint regionAddr)
        {
            this.ValidateRegionAddress(regionAddr);
            return (regionAddr + this.mAddrRegion_Start);
        }

        /// <summary>
        /// Increments the current block address value of the region.  
        /// </summary>
        public bool IncNextRegionReadWriteAddress(uint numBytes)
        {
            bool bBlockHasChanged = false;

            // increment the address
            this.mAddrRegion_NextReadWrite += numBytes;

            // update the block address and block number accordingly
            this.nextBlockAddr += numBytes;
            // Crosses at most one block per call; an increment larger than one block leaves
            // nextBlockAddr past the end of the new block.
            if (this.nextBlockAddr >= this.blockSize)
            {
                // we have wrapped to the next block
                this.nextBlockAddr -= this.blockSize;
                this.currentBlockNum += 1;

                // update the block size if necessary
                if (this.currentBlockNum + this.startBlock >= this.mBlockNum_BlockSizeTransition)
                {
                    this.blockSize = this.mFlash.Block2Size;
                }
                this.bEraseBeforeWrite = true;
                bBlockHasChanged = true;
            }
            return bBlockHasChanged;
        }

        public void UpdateBlockEraseTime(double newBlockEraseTime)
        {
            this.blockEraseTimeTotal_sec += newBlockEraseTime;
            // Each call counts one erased block, and the average replaces the previous value.
            this.blocksErased += 1;
            this.blockEraseTimeAve_sec = (this.blockEraseTimeTotal_sec / this.blocksErased);
        }

        public void UpdateProgramTime(double newBytesProgrammedTime)
        {
            this.programTimeTotal_sec += newBytesProgrammedTime;
            // Divides by the region offset, which is the number of bytes from the region start;
            // an offset of zero leaves the previous value.
            if (this.mAddrRegion_NextReadWrite > 0)
            {
                this.programTimePerByte_sec = this.programTimeTotal_sec / this.mAddrRegion_NextReadWrite;
            }
        }

        private uint AddrFromBlock(uint block, AbstractFlash flash, bool bReturnEndBlockAddr)
        {
            uint addr = 0;
            uint sizeOfCurBlock;

            // Blocks are numbered across the whole chip, with all Block1Size blocks first and the
            // Block2Size blocks after them.
            if (block < flash.Block1Count)
            {
                // when block is withing the range of our block size 1
                addr = block * flash.Block1Size;
                sizeOfCurBlock = flash.Block1Size;
            }
            else if (block < (flash.Block1Count + flash.Block2Count))
            {
                // when the block is past block size 1, and withing the range of our blocksize 2
                addr = flash.Block1Count * flash.Block1Size;
                addr += (block - flash.Block1Count) * flash.Block2Size;
                sizeOfCurBlock = flash.Block2Size;
            }
            else
            {
                throw new ApplicationException("startBlock value out of range.");
            }

            // when the end address of the block is wanted, move to the last byte of the block.
            if (bReturnEndBlockAddr)
            {
                // The end address is the last byte of the block, so region ranges are inclusive.
                addr += (sizeOfCurBlock - 1);
            }
            else
            {
                // if this method is being call to return the starting address, then we also calculate the block size
                // we are updating and store it in the class.
                this.blockSize = sizeOfCurBlock;
            }

            return addr;
        }
    }
}
