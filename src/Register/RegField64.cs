/*
 * A field of bits in a 64-bit register's shadow value, as RegField32 for 32 bits.
 */
using Agilent.ModularInstruments.Core.Utility.Log;

namespace Agilent.ModularInstruments.Core.Register
{
    public class RegField64 : IBitField
    {
        protected static ILogger mLogger = LogManager.RootLogger;
        protected readonly string mName;
        protected readonly IRegister mReg;
        protected int mStartBit;
        protected int mSize;
        protected long mMask;

        public RegField64(string bitFieldName, int startBit, int sizeInBits, IRegister reg)
        {
            mName = bitFieldName;
            mStartBit = startBit;
            mSize = sizeInBits;
            mMask = sizeInBits >= 64 ? -1L : ((1L << sizeInBits) - 1) << startBit;
            mReg = reg;
        }

        public string Name
        {
            get { return mName; }
        }

        public string ShortName
        {
            get { return RegField32.ShortNameOf(mName); }
        }

        public int StartBit
        {
            get { return mStartBit; }
        }

        public int Size
        {
            get { return mSize; }
        }

        public long Mask
        {
            get { return mMask; }
        }

        public int Value
        {
            get { return (int)((ulong)(mReg.Value64 & mMask) >> mStartBit); }
            set { mReg.Value64 = (mReg.Value64 & ~mMask) | UpdateRegField(value); }
        }

        protected virtual long UpdateRegField(long bits)
        {
            return bits << mStartBit & mMask;
        }

        public int Read()
        {
            mReg.UpdateRegVal();
            return Value;
        }

        public void Write(int value)
        {
            Write(mReg.Driver, value);
        }

        public void Write(IRegDriver driver, int value)
        {
            Value = value;
            mReg.Write64(driver, mReg.Value64);
        }

        public void Apply(bool forceApply)
        {
            mReg.Apply(forceApply);
        }

        public void Apply(IRegDriver driver, bool forceApply)
        {
            mReg.Apply(driver, forceApply);
        }

        public void LockBits()
        {
            mReg.LockBits(mStartBit, mSize);
        }

        public void UnlockBits()
        {
            mReg.UnlockBits(mStartBit, mSize);
        }
    }
}
