/*
 * Drives a flash device through a small set of module registers. A command register's Cmd field
 * starts an operation and its ByteAddr field carries a byte address or register offset. The other
 * registers are an optional SPI-address register, an optional page-size bit field and a lock
 * register, and results come back through a shared buffer. Every operation goes through
 * WriteFlashCmd, which programs the optional registers before writing the command. Reads then wait
 * in PollingDelayLoop before the result is taken from mFlashBuf. The overrides supply the
 * device-specific steps AbstractFlash calls for writing, buffered reading, sector erase and
 * locking.
 */
using Agilent.ModularInstruments.Core;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.Utility;
using System;
using System.Threading;

namespace Agilent.ModularInstruments.Core.Flash
{
    public class AtmelFlash : AbstractFlash
    {
        public const int AtmelPageSize = 1024;
        public const int AtmelSmallPageSize = 256;
        /// <summary>
        /// Equals AtmelNumSectors * AtmelSectorSize: 32 * 262144 = 8388608 bytes.
        /// </summary>
        public const int AtmelFlashSize = 8388608;
        public const int AtmelSectorSize = 262144;
        public const int AtmelNumSectors = 32;

        /// <summary>
        /// Wraps the module's flash buffer so that SizeInBytes reports the page size given to the
        /// constructor rather than the size of the underlying buffer.
        /// </summary>
        class FlashBuffer : Buffer32
        {
            private uint mFlashBufSize;

            public FlashBuffer(Buffer32 Buffer, uint BufSizeInBytes, int writeOffset)
                : base(Buffer, writeOffset)
            {
                // The page size must fit in the underlying buffer and divide it evenly. For
                // example, 256 bytes over a 1024-byte buffer passes, while 384 fails because 1024
                // % 384 = 256. A size of zero makes the modulo throw DivideByZeroException.
                if ((BufSizeInBytes > mBufSizeInBytes) || ((mBufSizeInBytes % BufSizeInBytes) != 0))
                {
                    throw new Exception("Invalid FLASH buffer size");
                }
                mFlashBufSize = BufSizeInBytes;
            }

            public override int SizeInBytes
            {
                get
                {
                    return (int)mFlashBufSize;
                }
            }
        }

        #region FLASH access register definitions

        /// <summary>
        /// Values written into the Cmd field of the command register. ReadDeviceRegisters takes a
        /// register offset in ByteAddr, while the page, sector and write commands take a flash byte
        /// address.
        /// </summary>
        protected enum RfFlashCmd
        {
            SetStandardPageSize = 0,
            ReadPageOfData = 1,
            WritePageOfData = 2,
            ErasePageOfData = 3,
            EraseSectorOfData = 4,
            SetLockRegister = 5,
            ReadDeviceRegisters = 6,
            RefreshEntireFlash = 7,
        }

        /// <summary>
        /// Geometry captured from the constructor; mPageSize also chooses the page-size bit written
        /// before each command.
        /// </summary>
        uint mPageSize;
        uint mFlashSize;
        uint mSectorSize;
        uint mNumSectors;
        /// <summary>
        /// Copied into mRfFlashSpiAddr before each command, but only when that register was
        /// supplied.
        /// </summary>
        protected uint mSpiAddr;

        Reg32T<SlugFlashCmdBF> mRfFlashCmdReg;
        Reg32 mRfFlashLockReg;
        protected Reg32 mRfFlashSpiAddr;
        IBitField mRFFlashPageSize;

        #endregion

        /// <summary>
        /// Same as the next constructor with a null lock object, which is passed on to the base
        /// class.
        /// </summary>
        public AtmelFlash(uint PageSize, uint FlashSize, uint SectorSize, uint NumSectors,
                Reg32 RfFlashSpiAddr, uint spiAddr, IBitField RFFlashPageSize, bool checkPageSize,
                ICoreModule module, IBitField RfFlashError, Reg32T<SlugFlashCmdBF> RfCmdReg, Reg32 RfFlashLockReg)
            : this(PageSize, FlashSize, SectorSize, NumSectors,
                    RfFlashSpiAddr, spiAddr, RFFlashPageSize, checkPageSize,
                    module, RfFlashError, RfCmdReg, RfFlashLockReg, null)
        { }

        /// <summary>
        /// The base class receives a FlashBuffer at offset 0 over the module's common flash buffer,
        /// the field selected by 0x0002 of the common Status register, and the error field.
        /// </summary>
        public AtmelFlash(uint PageSize, uint FlashSize, uint SectorSize, uint NumSectors,
                Reg32 RfFlashSpiAddr, uint spiAddr, IBitField RFFlashPageSize, bool checkPageSize,
                ICoreModule module, IBitField RfFlashError, Reg32T<SlugFlashCmdBF> RfCmdReg, Reg32 RfFlashLockReg,
                object lockObject)
            : base (FlashSize, SectorSize, NumSectors, 0, 0,
                    new FlashBuffer(module.CommonReg.RfFlashBuf, PageSize, 0),
                    module.CommonReg.GetRegCommon(eCommonReg.Status).Field((uint)0x0002), RfFlashError, null, false,
                    lockObject)
        {
            // With no page-size field and 256-byte pages, the buffer is rebuilt so that data sits
            // at byte offset 3 * 256 = 768 of the module buffer instead of 0.
            if ((RFFlashPageSize == null) && (PageSize == AtmelSmallPageSize))
            {
                int writeOffset = 3 * 256;
                mFlashBuf = new FlashBuffer(module.CommonReg.RfFlashBuf, PageSize, writeOffset); // Because BUFFER will wrap
            }

            // These must be assigned before the page-size check below. PageSizeIsStandard and
            // FlashValid both send commands through WriteFlashCmd, which reads these fields.
            mPageSize = PageSize;
            mFlashSize = FlashSize;
            mSectorSize = SectorSize;
            mNumSectors = NumSectors;
            mSpiAddr = spiAddr;
            mRfFlashCmdReg = RfCmdReg;
            mRfFlashLockReg = RfFlashLockReg;
            mRfFlashSpiAddr = RfFlashSpiAddr;
            mRFFlashPageSize = RFFlashPageSize;

            // When the device is valid but its page size is not standard, the change command is
            // sent and construction throws, asking for a power cycle, so no object is returned in
            // that state. An invalid device passes, because PageSizeIsStandard returns true for
            // it.
            if (checkPageSize && !PageSizeIsStandard)
            {
                SetPageSizeToStandard();
                throw new HardwareInitializationException("Power cycle required after FLASH page size changed");
            }
        }

        /// <summary>
        /// Fills in the geometry from the AtmelPageSize, AtmelFlashSize, AtmelSectorSize and
        /// AtmelNumSectors constants.
        /// </summary>
        public AtmelFlash(Reg32 RfFlashSpiAddr, uint spiAddr, IBitField RFFlashPageSize, bool checkPageSize,
                ICoreModule module, IBitField RfFlashError, Reg32T<SlugFlashCmdBF> RfCmdReg, Reg32 RfFlashLockReg)
            : this(AtmelPageSize, AtmelFlashSize, AtmelSectorSize, AtmelNumSectors, RfFlashSpiAddr, spiAddr, RFFlashPageSize,
                    checkPageSize, module, RfFlashError, RfCmdReg, RfFlashLockReg)
        {
        }

        public AtmelFlash(Reg32 RfFlashSpiAddr, uint spiAddr, IBitField RFFlashPageSize, bool checkPageSize, 
                ICoreModule module, IBitField RfFlashError, Reg32T<SlugFlashCmdBF> RfCmdReg, Reg32 RfFlashLockReg,
                object lockObject)
            : this(AtmelPageSize, AtmelFlashSize, AtmelSectorSize, AtmelNumSectors, RfFlashSpiAddr, spiAddr, RFFlashPageSize,
                    checkPageSize, module, RfFlashError, RfCmdReg, RfFlashLockReg, lockObject)
        {
        }

        /// <summary>
        /// With no SPI-address register and no page-size field, WriteFlashCmd writes only the
        /// command register. With the 1024-byte default page, the 768-byte buffer offset is not
        /// taken.
        /// </summary>
        public AtmelFlash(bool checkPageSize, ICoreModule module, IBitField RfFlashError, Reg32T<SlugFlashCmdBF> RfCmdReg, Reg32 RfFlashLockReg)
            : this(null, 0, null, checkPageSize, module, RfFlashError, RfCmdReg, RfFlashLockReg)
        {
        }

        /// <summary>
        /// Passes false for the page-size check, so this class's constructor sends no command.
        /// </summary>
        public AtmelFlash(ICoreModule module, IBitField RfFlashError, Reg32T<SlugFlashCmdBF> RfCmdReg, Reg32 RfFlashLockReg)
            : this(false, module, RfFlashError, RfCmdReg, RfFlashLockReg)
        {
        }

        public void SetPageSizeToStandard()
        {
            WriteFlashCmd(RfFlashCmd.SetStandardPageSize);
        }

        /// <summary>
        /// After FlashValid's own ID read, sends ReadDeviceRegisters at offset 0x10, waits, and
        /// tests the first word's 0x100 bit, using AtmelSmallPageSize as the mask; a set bit means
        /// standard. Returns true without that read when FlashValid is false.
        /// </summary>
        public bool PageSizeIsStandard
        {
            get
            {
                if (!FlashValid) return true;

                WriteFlashCmd(RfFlashCmd.ReadDeviceRegisters, 0x10);
                PollingDelayLoop(1, 10, "Reading Page Size", null);
                if ((mFlashBuf.Read(1)[0] & AtmelSmallPageSize) == AtmelSmallPageSize)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Reads the same register as PageSizeIsStandard; the device counts as busy while bit 0x80
        /// is clear. An invalid device reports not busy.
        /// </summary>
        public bool FlashBusy()
        {
            if (!FlashValid) return false;

            WriteFlashCmd(RfFlashCmd.ReadDeviceRegisters, 0x10);
            base.PollingDelayLoop(1, 10, "Reading Busy status", null);
            return (mFlashBuf.Read(1)[0] & 0x80) == 0;
        }

        /// <summary>
        /// Builds a one-hot mask for the sector holding the address by shifting 1 left once per
        /// sector. Address 600000 with 262144-byte sectors is sector 2, giving 4. Sector 31 gives
        /// int.MinValue, and sector 32 or more shifts the bit out, giving 0.
        /// </summary>
        private int GetSectorLockRegValue(int addressInBlock)
        {
            int sectorNum = addressInBlock / (int)mSectorSize;
            int regValue = 0x00000001;

            for (int i = 0; i < sectorNum; i++)
            {
                regValue <<= 1;
            }

            return regValue;
        }

        /// <summary>
        /// Reads device registers at offset 0x0C and returns the first word of the buffer; unlike
        /// the other register reads, it polls with a zero sleep delay.
        /// </summary>
        public int GetFlashID()
        {
            WriteFlashCmd(RfFlashCmd.ReadDeviceRegisters, 0x0C);
            base.PollingDelayLoop(0, 10, "Reading FLASH ID", null);
            return (mFlashBuf.Read(1)[0]);
        }

        /// <summary>
        /// Keeps only the top 11 bits of the ID (mask 0xFFE00000) and compares them with a fixed
        /// value. Each access sends a command and waits, so every check costs a device read.
        /// </summary>
        public override bool FlashValid
        {
            get 
            {
                const int IDmask  = unchecked((int)0xFFE00000);
                const int IDvalue = 0x1F200000;
                
                return ((GetFlashID() & IDmask) == IDvalue);
            }
        }

        /// <summary>
        /// Reads the device registers at offset 0x08 and turns bytes 64 to 127 into a 64-bit value.
        /// The 16-byte MD5 digest is folded by XORing bytes 8 to 15 into bytes 0 to 7. Those eight
        /// bytes are packed as four big-endian 16-bit words with Data[0] highest, so leading digest
        /// bytes 0x12 and 0x34 give 0x1234 in bits 63 to 48.
        /// </summary>
        public override void UniqueFlashID(out ulong id)
        {
            int[] Data = new int[(int)AtmelFlash.AtmelNumSectors / 8];
            byte[] buffer = new byte[128];
            ulong upper = 0;
            ulong lower = 0;

            // Read the security register
            WriteFlashCmd(RfFlashCmd.ReadDeviceRegisters, 0x08);
            PollingDelayLoop(0, 1000, "Flash Device Unique ID Read Timeout", null);
            // AtmelNumSectors (32) serves as the read count here. The copy takes 128 bytes, so
            // Buffer.BlockCopy throws unless Read returns at least that many bytes.
            Buffer.BlockCopy(this.mFlashBuf.Read(AtmelFlash.AtmelNumSectors), 0, buffer, 0, 128);

            // The unique ID is contained in the second 64 bytes of the 128-byte
            // security register.  The ID itself is only 64 bits wide, so we take the 
            // md5 hash to reduce it to that size.
            byte[] hashResult;
            using (System.Security.Cryptography.MD5 md5Hasher = System.Security.Cryptography.MD5.Create())
            {
                hashResult = md5Hasher.ComputeHash(buffer, 64, 64);
            }
            for (int i = 0; i < 8; ++i) hashResult[i] = (byte)(hashResult[i] ^ hashResult[i + 8]);
            for (int i = 0; i < Data.Length; ++i) Data[i] = (hashResult[2 * i] << 8) | hashResult[2 * i + 1];

            upper = (ulong)Data[0] << 48;
            lower = (ulong)Data[1] << 32;
            upper = upper | lower;
            upper = upper | ((ulong)Data[2] << 16);
            upper = upper | (ulong)Data[3];
            id = upper;
        }

        /// <summary>
        /// The lock value is written before SetLockRegister is issued; here the value is all zeros.
        /// </summary>
        protected override void UnLockBlock(int addressInBlock)
        {
            int value = GetSectorLockRegValue(addressInBlock);

            mRfFlashLockReg.Write(0x00000000);
            WriteFlashCmd(RfFlashCmd.SetLockRegister);
        }

        /// <summary>
        /// Writes -1, which sets every bit, then issues SetLockRegister.
        /// </summary>
        protected override void LockBlock(int addressInBlock)
        {
            mRfFlashLockReg.Write(-1);
            WriteFlashCmd(RfFlashCmd.SetLockRegister);
        }

        /// <summary>
        /// numBytesToWrite is not sent to the device; the command carries only firstFlashAddr.
        /// </summary>
        protected override void InitiateFlashWrite(int numBytesToWrite, int firstFlashAddr)
        {
            WriteFlashCmd(RfFlashCmd.WritePageOfData, firstFlashAddr);
        }

        /// <summary>
        /// This flash is never read by DMA.
        /// </summary>
        protected override void InitiateFlashDmaRead(int numBytesToRead, int nextFlashAddr)
        {
            throw new NotSupportedException("AtmelFlash does not read by DMA.");
        }

        /// <summary>
        /// As with writes, only the start address goes to the device; numBytesToRead is not sent.
        /// </summary>
        protected override void InitiateFlashBufferRead(int numBytesToRead, int firstFlashAddr)
        {
            WriteFlashCmd(RfFlashCmd.ReadPageOfData, firstFlashAddr);
        }

        /// <summary>
        /// Issues EraseSectorOfData with the given address; the page-erase command is not used by
        /// this class.
        /// </summary>
        protected override void EraseBlock(int addressInSector)
        {
            WriteFlashCmd(RfFlashCmd.EraseSectorOfData, addressInSector);
        }

        /// <summary>
        /// The SPI address and the page-size bit are set first and the Cmd field is written last,
        /// so each command goes out with the current settings. The page-size bit is 0 for 1024-byte
        /// pages and 1 for any other size.
        /// </summary>
        private void WriteFlashCmd(RfFlashCmd cmd)
        {
            if (mRfFlashSpiAddr != null)
            {
                mRfFlashSpiAddr.Value = (int)mSpiAddr;
                mRfFlashSpiAddr.Apply(false);
            }

            if (mRFFlashPageSize != null)
            {
                mRFFlashPageSize.Write(mPageSize == AtmelPageSize ? 0 : 1);
            }

            mRfFlashCmdReg.Field(SlugFlashCmdBF.Cmd).Write((int)cmd);
        }

        /// <summary>
        /// Sets ByteAddr's Value rather than writing it, then hands off to the command write. Every
        /// addressed command takes this path, including device-register reads, where the address is
        /// a register offset.
        /// </summary>
        private void WriteFlashCmd(RfFlashCmd cmd, int byteAddress)
        {
            mRfFlashCmdReg.Field(SlugFlashCmdBF.ByteAddr).Value = byteAddress;
            this.WriteFlashCmd(cmd);
        }

        /// <summary>
        /// Runs the base delay loop first, then the overload that polls through pollBusy and
        /// pollError with the same delays and message, labelled "FlashBusy()".
        /// </summary>
        protected override void PollingDelayLoop(
            int sleepDelay_mS, int maxDelay_mS, string exceptionString,
            DelayTime[] sleepArrayTimes)
        {
            base.PollingDelayLoop(sleepDelay_mS, maxDelay_mS, exceptionString, sleepArrayTimes);
            this.PollingDelayLoop(
                "FlashBusy()",
                new PollStatusDelegate(pollBusy),
                new PollStatusDelegate(pollError),
                sleepDelay_mS, maxDelay_mS, exceptionString,
                sleepArrayTimes);
        }

        /// <summary>
        /// Both status callbacks return 0 on every call.
        /// </summary>
        private int pollBusy()
        {
            return 0;
        }

        private int pollError()
        {
            return 0;
        }
    }
}
