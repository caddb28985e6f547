/*
 * A field of bits in a register's shadow value. Value reads and sets the shadow only; Read
 * refreshes the register from the hardware, and Write writes the whole register.
 */
using Agilent.ModularInstruments.Core.Utility.Log;

namespace Agilent.ModularInstruments.Core.Register
{
    public class RegField32 : IBitField
    {
        protected static ILogger mLogger = LogManager.RootLogger;
        protected readonly string mName;
        protected readonly IRegister mReg;
        protected int mStartBit;
        protected int mSize;
        protected int mMask;

        public RegField32(string bitFieldName, int startBit, int sizeInBits, IRegister reg)
        {
            mName = bitFieldName;
            mStartBit = startBit;
            mSize = sizeInBits;
            mMask = Reg32.BitMask(startBit, sizeInBits);
            mReg = reg;
        }

        public string Name
        {
            get { return mName; }
        }

        public string ShortName
        {
            get { return ShortNameOf(mName); }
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
            get { return (uint)mMask; }
        }

        public int Value
        {
            get { return (int)((uint)(mReg.Value32 & mMask) >> mStartBit); }
            set { mReg.Value32 = (mReg.Value32 & ~mMask) | UpdateRegField(value); }
        }

        /// <summary>
        /// The register bits that hold bitsToSet in this field.
        /// </summary>
        protected virtual int UpdateRegField(int bitsToSet)
        {
            return bitsToSet << mStartBit & mMask;
        }

        public int Read()
        {
            mReg.UpdateRegVal();
            return Value;
        }

        public void Write(int value)
        {
            Value = value;
            mReg.Write32(mReg.Value32);
        }

        public void Write(IRegDriver driver, int value)
        {
            Value = value;
            mReg.Write32(driver, mReg.Value32);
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

        internal static string ShortNameOf(string name)
        {
            int start = name.LastIndexOf(':') + 1;
            if (start == 0)
                start = name.LastIndexOf(' ') + 1;
            return name.Substring(start);
        }
    }
}
