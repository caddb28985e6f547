/*
 * What the 32-bit and 64-bit register fields share: the name, the position in the register, and
 * the operations that act on the whole register.
 */
using Agilent.ModularInstruments.Core.Utility.Log;

namespace Agilent.ModularInstruments.Core.Register
{
    public abstract class RegFieldBase : IBitField
    {
        /// <summary>
        /// One logger shared by every field.
        /// </summary>
        protected static ILogger mLogger = LogManager.RootLogger;
        protected readonly string mName;
        protected readonly IRegister mReg;
        protected int mStartBit;
        protected int mSize;

        protected RegFieldBase(string bitFieldName, int startBit, int sizeInBits, IRegister reg)
        {
            mName = bitFieldName;
            mStartBit = startBit;
            mSize = sizeInBits;
            mReg = reg;
        }

        public string Name
        {
            get { return mName; }
        }

        /// <summary>
        /// The name after the last ':' (or, without one, the last ' ').
        /// </summary>
        public string ShortName
        {
            get
            {
                // "Mod_Ctrl:Enable" gives "Enable"; with neither ':' nor ' ' both searches give
                // -1, start stays 0, and the whole name comes back.
                int start = mName.LastIndexOf(':') + 1;
                if (start == 0)
                    start = mName.LastIndexOf(' ') + 1;
                return mName.Substring(start);
            }
        }

        public int StartBit
        {
            get { return mStartBit; }
        }

        public int Size
        {
            get { return mSize; }
        }

        public abstract long Mask { get; }

        public abstract int Value { get; set; }

        public int Read()
        {
            // Refreshes the whole register first (a hardware read for Reg32), so the field is
            // taken from the current value, not a stale shadow.
            mReg.UpdateRegVal();
            return Value;
        }

        public void Write(int value)
        {
            // Uses the register's own driver.
            Write(mReg.Driver, value);
        }

        public abstract void Write(IRegDriver driver, int value);

        public void Apply(bool forceApply)
        {
            // Acts on the whole register, so pending changes to its other fields are written too.
            mReg.Apply(forceApply);
        }

        public void Apply(IRegDriver driver, bool forceApply)
        {
            mReg.Apply(driver, forceApply);
        }

        public void LockBits()
        {
            // Locks only this field's bits; the register's other locked bits stay locked.
            mReg.LockBits(mStartBit, mSize);
        }

        public void UnlockBits()
        {
            // Unlocks only this field's bits.
            mReg.UnlockBits(mStartBit, mSize);
        }
    }
}
