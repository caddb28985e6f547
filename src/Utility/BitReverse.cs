/*
 * Reverses the order of the 16 bits in a short, so that bit 0 lands in bit 15, bit 1 in bit 14,
 * and so on.
 */
namespace Agilent.ModularInstruments.Core.Utility
{
	/// <summary>
	/// This class contains a method for swapping the bits in a short value so that when the bits
	/// are sent to a piece of hardware, it will receive the bits in the correct order.
	/// </summary>
	public static class BitReverse
	{
        /// <summary>
        /// This function will take the bits in bitsToSwap and will return a new short where the bits
        /// are reversed.  The least significant bit becomes the most significant bit.
        /// </summary>
        /// <param name="bitsToSwap"></param>
        /// <returns>a new short where the bits are reversed.  The least significant bit becomes the most significant bit.</returns>
        public static short ReverseBits(short bitsToSwap)
		{
            short answer = 0x00;  // short has 16 bits (0x8000 for example)
			// The target starts at bit 15 and moves down one place per pass while the input shifts
			// right, so input bit n lands at result bit 15 - n; for example, 0x0003 gives 0xC000,
			// which is -16384 as a short.
			int targetBit = 0x8000;


			int bitcounter = 0;          // 16 bits that may or may not be swapped with bits on the other side
			while (bitcounter < 16)
			{
				if ((bitsToSwap & 1) == 1)  // if the lowest bit is set, the matching bit on the other end is set
				{
					answer |= (short)targetBit;  
				}

				bitcounter++;
				// The shift copies the sign bit downward, but exactly 16 passes only ever test the
				// original bits at bit 0, so negative inputs reverse correctly too.
				bitsToSwap >>= 1;  // shift 1 for next bit
				targetBit >>= 1;  // move to next bit on other side
			}
            return answer;
		}
	}
}
