using System;
using System.Threading;

 
using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Core.Module;

namespace Agilent.ModularInstruments.Core.Flash
{
    /// <summary>
    /// Implementation of Flash interface for the Numonyx Flash
    /// </summary>
    public class NumonyxFlash : AbstractFlash
    {
        /// <summary>
        /// Command codes written to the flash command bitfield. Each operation sets the address and
        /// length fields first, then writes the command.
        /// </summary>
        private enum FlashCmd
        {
            ReadDataToBuf = 0x1,
            WriteDataFromBuf = 0x2,
            BlockErase = 0x3,
            BlockLock = 0x4,
            BlockUnLock = 0x5,
            ReadDeviceIDReg = 0x6
        }

        IBitField mFlashCmd;
        IBitField mFlashByteAddr;
        IBitField mFlashRdDestDma;
        Reg32 mFlashLenReg;   

        /// <summary>
        /// Since identical Flash exists between ADC and DAC, just create this one flash
        /// driver to implement both the flash.
        /// </summary>
        public NumonyxFlash(UInt32 flashSizeInBytes,
            UInt32 blockSize1, UInt32 numBlocks1, UInt32 blockSize2, UInt32 numBlocks2, 
            ICoreModule module,
            IBitField flashError, bool flashSupportsDma, IBitField flashBusyBF, IBitField flashCmd, 
            IBitField flashByteAddr, IBitField flashRdDestDma,
            Reg32 flashLength, Buffer32 flashBuf, Buffer32 flashDmaBuf)
            : base(flashSizeInBytes, blockSize1, numBlocks1, blockSize2, numBlocks2, 
            flashBuf, flashBusyBF, flashError, flashDmaBuf, flashSupportsDma)
        {
            mFlashLenReg = flashLength;
            mFlashCmd = flashCmd;
            mFlashByteAddr = flashByteAddr;
            mFlashRdDestDma = flashRdDestDma;
        }

        /// <summary>
        /// Not defined in spec -- this function is made public in wrapper.  Don't do bounds checking here.
        /// </summary>
        internal void  ReadDeviceIDInfo(int IdCode, out int data)
        {
            // The address field must be set before the command write, which starts the operation.
            mFlashByteAddr.Value = (IdCode);
            mFlashCmd.Write((int)FlashCmd.ReadDeviceIDReg);
            
            // Wait for completion
            // Flash driver doesn't generate interrupt, so just
            // check for completion by polling for at least 1 second
            PollingDelayLoop(0, 1000,
            "Flash Device ID Read Timeout", null);

            // The result sits in the first word of the buffer, and only its low 16 bits are used.
            int [] data32 = mFlashBuf.Read(1);
            data = data32[0];

            // Device info is only 16-bit
            data = (data & 0xFFFF);
        }

        
        public override void UniqueFlashID(out UInt64 id)
        {
            int [] flashIDArray = new int[4];
            UInt64 temp64;
            UInt64 id64;

            // idCode for the 4 locations that define the 64-bit device difference 
            int idCode = 0x202;

            // Reads four 16-bit ID words at consecutive ID codes, stepping by 2, and packs them
            // high word first into one 64-bit id.
            for (int i = 0; i < 4; i++)
            {
                ReadDeviceIDInfo(idCode,  out flashIDArray[i]);
                idCode += 2;
            }

            // The masked 16-bit values are non-negative, so the shifts never carry sign bits into
            // the result.
            temp64 = (ulong)(flashIDArray[0]) << 48;
            id64 = (ulong)(flashIDArray[1]) << 32;
            temp64 |= id64;
            id64 = (ulong)(flashIDArray[2]) << 16; 
            temp64 |= id64;

            id64 = (ulong)(flashIDArray[3]); 
            temp64 |= id64;

            id = (UInt64)temp64;
           
        }


        public override bool FlashValid
        {
            get
            {
                int temp;

                // Reads ID code 2 and accepts only the two listed values.
                ReadDeviceIDInfo(2, out temp);

                // Spec does not include a programmable lower 4-bits, but Hermosa has been reprogrammed to 0
                // and isn't the same
                return ((temp == 0x506b) ||    // Nounvue
                        (temp == 0x87f8));      // Hermosa
            }
        }

        protected override void UnLockBlock(int addressInBlock)
        {
            // Configure next block to unlock
            mFlashByteAddr.Value = (addressInBlock);
            mFlashCmd.Write((int)FlashCmd.BlockUnLock);
        }

        protected override void LockBlock(int addressInBlock)
        {
            // Configure next block to lock
            mFlashByteAddr.Value = (addressInBlock);
            mFlashCmd.Write((int)FlashCmd.BlockLock);
        }

        protected override void EraseBlock(int addressInBlock)
        {
            // Configure next block to erase
            mFlashByteAddr.Value = (addressInBlock);
            mFlashCmd.Write((int)FlashCmd.BlockErase);
        }

        protected override void InitiateFlashWrite(int numBytesToWrite, int startingFlashAddr)
        {
            // Length of flash transfer
            mFlashLenReg.Value = (numBytesToWrite - 1);
            mFlashLenReg.Apply(false);

            mFlashByteAddr.Value= (startingFlashAddr);

            mFlashCmd.Write((int)FlashCmd.WriteDataFromBuf);


        }

        protected override void InitiateFlashBufferRead(int numBytesToRead, int nextFlashAddr)
        {
            // use normal buffers
            InitiateFlashRead(numBytesToRead, nextFlashAddr, 0);
        }

        protected override void InitiateFlashDmaRead(int numBytesToRead, int nextFlashAddr)
        {
            // Numonyx Flash only reads in multiples of 64-bit
            // force padding if needed, assuming FPGA buffer is big enough.
            numBytesToRead = (numBytesToRead + 7) & ~7;
            InitiateFlashRead(numBytesToRead, nextFlashAddr, 1);
        }

        private void InitiateFlashRead(int numBytesToRead, int nextFlashAddr, int useDMA)
        {
            // Length of flash transfer
            mFlashLenReg.Value = (numBytesToRead - 1);
            mFlashLenReg.Apply(false);

            // Flash address

            mFlashByteAddr.Value = (nextFlashAddr);
            // The destination selector must be set before the read command: 1 sends data to the
            // DMA buffer, 0 to the normal buffer.
            mFlashRdDestDma.Value = (useDMA);
            mFlashCmd.Write((int)FlashCmd.ReadDataToBuf);
        }
        
    }    
}
