/*
 * A 32-bit register: a shadow value that fields and callers change, written to the hardware
 * through the register driver on Apply (when dirty or forced) or Write. Locked bits keep their
 * value whatever is written. Its hardware reads and writes are logged at Fine.
 */
using System;
using System.Collections.Generic;
using Agilent.ModularInstruments.Core.Utility.Log;

namespace Agilent.ModularInstruments.Core.Register
{
    public class Reg32 : RegBase
    {
        protected int mValue;
        protected int mLockMask;
        private readonly Stack<int> mPushed = new Stack<int>();

        public Reg32(string name, int offset, Type bfType, RegType regType, IRegDriver driver)
            : base(name, offset, bfType, regType, driver)
        {
            if (bfType != null)
                Fields = new IBitField[Enum.GetNames(bfType).Length];
        }

        /// <summary>
        /// Builds a register from its definition, at baseAddr plus the definition's offset.
        /// </summary>
        public static IRegister ConstructReg(string name, RegDef regDef, IRegDriver driver, int baseAddr, object[] args)
        {
            return new Reg32(name, baseAddr + regDef.BARoffset, regDef.BFenum, regDef.RegType, driver);
        }

        public override int SizeInBytes
        {
            get { return 4; }
        }

        /// <summary>
        /// The shadow value; setting it marks the register dirty when it changes.
        /// </summary>
        public int Value
        {
            get { return mValue; }
            set
            {
                int newValue = (mValue & mLockMask) | (value & ~mLockMask);
                if (newValue != mValue)
                {
                    mValue = newValue;
                    NeedApply = true;
                }
            }
        }

        /// <summary>
        /// The shadow value, or the hardware's while DumpHW is set.
        /// </summary>
        public override int Value32
        {
            get { return DumpHW ? mDriver.RegRead(mOffset) : Value; }
            set { Value = value; }
        }

        public override long Value64
        {
            get { return Value; }
            set { Value = (int)value; }
        }

        /// <summary>
        /// Reads the register from the hardware into the shadow value.
        /// </summary>
        public int Read()
        {
            mValue = mDriver.RegRead(mOffset);
            LogOperation(CommonCarrierLoggingEvent.OperationType.RegRd, mValue);
            return mValue;
        }

        public override int Read32()
        {
            return Read();
        }

        public override long Read64()
        {
            return Read();
        }

        public int DriverRead()
        {
            return Read();
        }

        /// <summary>
        /// Writes the shadow value to the hardware.
        /// </summary>
        public void DriverWrite()
        {
            Write(mDriver, mValue);
        }

        public void Write(int value)
        {
            Write(mDriver, value);
        }

        public void Write(IRegDriver driver, int value)
        {
            Value = value;
            (driver ?? mDriver).RegWrite(mOffset, mValue);
            LogOperation(CommonCarrierLoggingEvent.OperationType.RegWr, mValue);
            NeedApply = false;
        }

        public override void Write32(int registerValue)
        {
            Write(registerValue);
        }

        public override void Write32(IRegDriver driver, int registerValue)
        {
            Write(driver, registerValue);
        }

        public override void Write64(long registerValue)
        {
            Write((int)registerValue);
        }

        public override void Write64(IRegDriver driver, long registerValue)
        {
            Write(driver, (int)registerValue);
        }

        public override void UpdateRegVal()
        {
            Read();
        }

        public override void UpdateRegVal32(int value)
        {
            mValue = value;
        }

        public override void UpdateRegVal64(long value)
        {
            mValue = (int)value;
        }

        public override void Push()
        {
            mPushed.Push(mValue);
        }

        public override void Pop()
        {
            Value = mPushed.Pop();
        }

        public override void Apply(bool forceApply)
        {
            Apply(mDriver, forceApply);
        }

        public override void Apply(IRegDriver driver, bool forceApply)
        {
            if (NeedApply || forceApply)
                Write(driver, mValue);
        }

        public override void LockBits32(int lockMask)
        {
            mLockMask |= lockMask;
        }

        public override void LockBits64(long lockMask)
        {
            LockBits32((int)lockMask);
        }

        public override void LockBits(int startBit, int bitCount)
        {
            LockBits32(BitMask(startBit, bitCount));
        }

        public override void LockBits()
        {
            mLockMask = -1;
        }

        public override void UnlockBits(int startBit, int bitCount)
        {
            mLockMask &= ~BitMask(startBit, bitCount);
        }

        public override void UnlockBits()
        {
            mLockMask = 0;
        }

        public override int GetLockMask32()
        {
            return mLockMask;
        }

        public override long GetLockMask64()
        {
            return (uint)mLockMask;
        }

        internal static int BitMask(int startBit, int bitCount)
        {
            return (int)(((1L << bitCount) - 1) << startBit);
        }
    }
}
