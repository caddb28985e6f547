/*
 * A field of bits in a 32-bit register's shadow value. Value reads and sets the shadow only; Read
 * refreshes the register from the hardware, and Write writes the whole register.
 */
namespace Agilent.ModularInstruments.Core.Register
{
    public class RegField32 : RegFieldBase
    {
        protected int mMask;

        public RegField32(string bitFieldName, int startBit, int sizeInBits, IRegister reg)
            : base(bitFieldName, startBit, sizeInBits, reg)
        {
            mMask = Reg32.BitMask(startBit, sizeInBits);
        }

        public override long Mask
        {
            get { return (uint)mMask; }
        }

        public override int Value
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

        public override void Write(IRegDriver driver, int value)
        {
            Value = value;
            mReg.Write32(driver, mReg.Value32);
        }
    }
}
