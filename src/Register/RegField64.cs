/*
 * A field of bits in a 64-bit register's shadow value, as RegField32 for 32 bits.
 */
namespace Agilent.ModularInstruments.Core.Register
{
    public class RegField64 : RegFieldBase
    {
        protected long mMask;

        public RegField64(string bitFieldName, int startBit, int sizeInBits, IRegister reg)
            : base(bitFieldName, startBit, sizeInBits, reg)
        {
            // Widths of 64 or more take the whole register, since 1L << 64 shifts by 0 and would
            // give an empty mask; startBit 8 with width 4 gives 0xF00.
            mMask = sizeInBits >= 64 ? -1L : ((1L << sizeInBits) - 1) << startBit;
        }

        public override long Mask
        {
            get { return mMask; }
        }

        public override int Value
        {
            // The shift is done unsigned so a field reaching bit 63 does not drag in sign bits;
            // the result is cut to int.
            get { return (int)((ulong)(mReg.Value64 & mMask) >> mStartBit); }
            // Clears the field's bits and puts in the new ones, leaving the other fields of the
            // shadow value as they were.
            set { mReg.Value64 = (mReg.Value64 & ~mMask) | UpdateRegField(value); }
        }

        protected virtual long UpdateRegField(long bits)
        {
            // Bits above the field's width fall off: startBit 4, width 4 and 0x1F give 0x1F0 &
            // 0xF0 = 0xF0.
            return bits << mStartBit & mMask;
        }

        public override void Write(IRegDriver driver, int value)
        {
            Value = value;
            // Writes the whole register, with every field's current shadow value, not only this
            // field.
            mReg.Write64(driver, mReg.Value64);
        }
    }
}
