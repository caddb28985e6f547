/*
 * Ties a bit-field definition to the register enum value it belongs to.
 */
namespace Agilent.ModularInstruments.Core.Register
{
    public class BitFieldDef : BitFieldDefBase
    {

        #region PublicData

        public int regEnum;
        #endregion

        #region PublicMethods

        public BitFieldDef(int regEnum, int bitFieldEnum, int startBit, int endBit)
            : base(bitFieldEnum, startBit, endBit)
        {
            this.regEnum = regEnum;
        }

        /// <summary>
        /// A single bit is a range whose start and end are the same bit, so the width is 1.
        /// </summary>
        public BitFieldDef(int regEnum, int bitFieldEnum, int bit)
            : this(regEnum, bitFieldEnum, bit, bit)
        {
        }

        /// <summary>
        /// Listed bits need not be adjacent; the base class marks the field as discrete.
        /// </summary>
        public BitFieldDef(int regEnum, int bitFieldEnum, int[] bits)
            : base(bitFieldEnum, bits)
        {
            this.regEnum = regEnum;
        }

        #endregion PubicMethods

    }
} // end namespace
