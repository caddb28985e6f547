/*
 * Describes where a named bit field sits in a register. It is either a contiguous range, stored as
 * a start bit and a width, or a discrete list of bit positions.
 */
using System;

namespace Agilent.ModularInstruments.Core.Register
{
    public class BitFieldDefBase
    {
        #region PublicData
        public int nameEnum;

        public int width;
        public int startBit;

        public bool discrete;

        public int[] discreteBits;
        #endregion

        #region PublicMethods

        public BitFieldDefBase(int bitFieldEnum, int startBit, int endBit)
        {
            // Equal start and end bits are allowed and give a one-bit field.
            if (startBit > endBit)
            {
                throw new ApplicationException("endBit must be greater than startBit");
            }

            nameEnum = bitFieldEnum;

            // The range is inclusive: startBit 4 and endBit 7 give a width of 4.
            width = (endBit - startBit) + 1;

            this.startBit = startBit;
        }

        public BitFieldDefBase(int bitFieldEnum, int bit)
            : this(bitFieldEnum, bit, bit)
        {}

        public BitFieldDefBase(int bitFieldEnum, int[] bits)
        {
            if ((bits == null) || (bits.Length == 0))
            {
                throw new ApplicationException("null definition for discrete bitfields");
            }

            nameEnum = bitFieldEnum;
            discreteBits = bits;

            width = bits.Length;
            // startBit is the first listed bit, which is not necessarily the lowest one.
            startBit = discreteBits[0];
            discrete = true;
        }

        #endregion PublicMethods

    }
}
