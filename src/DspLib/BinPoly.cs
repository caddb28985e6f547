namespace Agilent.ModularInstruments.Core.DspLib
{
    /// <summary>
    /// Arithmetic functions for binary polynomials (polynomials with 0,1 
    /// coefficients).
    /// 
    /// A polynomial is stored in a ulong, where bit 0 is the polynomial
    /// coefficient for x^0, bit 1 is coefficient for x^1 ... bit 63 is 
    /// coefficient for x^63.
    /// </summary>
    public class BinPoly
    {
       /// <summary>
       /// Multiplication of two 64 bit polynomials 
       /// </summary>
        public static ulong Mult(ulong a, ulong b, ulong modulus)
        {
	        // Get the bit positions for the most significant bits
	        int mb = 0, bb = 0;
            int i;
            for (i = 32; i > 0; i >>= 1) 
	        {
                // Binary search for the highest set bit: each pass asks whether any bit above
                // position i+mb is set. The result is the degree, and 0 for a zero input.
                if ((((long)modulus) & ~((1L << (i + mb)) - 1)) != 0) mb += i;
                if ((((long)a) & ~((1L << (i + bb)) - 1)) != 0) bb += i;
            }

	        ulong p = 0;
	        ulong m = (1UL << mb);
	        ulong n = (1UL << bb);
	        // Horner's rule over the bits of a, highest first: p = p*x mod modulus, then add b if
	        // that bit of a is set. For a=3 (x+1), b=2 (x), modulus=7 (x^2+x+1), p goes 2, then
	        // 4^7^2 = 1.
	        for (i = 0; i <= bb; ++i) 
	        {
		        p <<= 1;
		        // One XOR is enough to reduce p only while p and b stay below the degree of
		        // modulus, so b is expected to be already reduced.
		        if ((p & m) != 0) p ^= modulus;
		        if ((a & n) != 0) p ^= b;
		        a <<= 1;
	        }
	        return p;
        }

        /// <summary>
        /// Mod of two 64 bit polynomials, a % b
        /// </summary>
        public static ulong Mod(ulong a, ulong b)
        {
	        // Get the bit positions for the most significant bits
	        int bb = 0, mb = 0;
            int i;
            for (i = 32; i > 0; i >>= 1) 
	        {
		        if ((((long)a) & ~((1L << (i + bb)) - 1)) != 0) bb += i;
                if ((((long)b) & ~((1L << (i + mb)) - 1)) != 0) mb += i;
	        }
	        ulong n = a;
	        // Long division: clear each set bit from the top down to the divisor's degree, leaving
	        // a remainder of lower degree than b.
	        for (i = bb; i >= mb; --i) 
	        {
		        if ((((long)n) & (1L << i)) != 0) n ^= b << (i - mb);
	        }
	        return n;
        }

        /// <summary>
        /// Get the GCD of two 64 bit polynomials
        /// </summary>
        public static ulong Gcd(ulong a, ulong b)
        {
	        for (;;) 
	        {
		        ulong c = Mod(a, b);
		        a = b;
		        b = c;
		        // The last non-zero remainder, now held in a, is the GCD.
		        if (0 == c) break;
	        }
	        return a;
        } 

        /// <summary>
        /// True if the 64 bit polynomial n is irreducable.
        /// 
        /// Tests only up to and including the 32 bit polynomial (x^32 + ... + x^0).
        /// 
        /// See Shrieve's algorithm.
        /// </summary>
        public static bool Irreducable(ulong n)
        {
	        if (0 == (n & 1))
                return false; // everything is divisible by x

	        ulong m = n;
	        int p = 0;
	        int i;
	        for (i = 32; i > 0; i >>= 1) 
	        {
                // This folds the parity of n's term count into bit 0 of m, while the same passes
                // find the degree p.
                m ^= m >> i; 
		        if ((((long)n) & ~((1L << (i + p)) - 1)) != 0)
                   p += i;
	        }

	        // An even number of terms means n is zero at x=1, so x+1 divides it; x+1 itself is
	        // irreducible.
	        if (0 == (m & 1) && p > 1)
                return false;

	        ulong b = 2;
	        // b holds x^(2^i) mod n, where 2 is the polynomial x. n is irreducible if gcd(n,
	        // x^(2^i) + x) is 1 for every i up to half its degree.
	        for (i = 1; i <= p/2; ++i)
	        {
		        b = BinPoly.Mult(b, b, n);
		        if (1 != BinPoly.Gcd(n, b ^ 2))
                    return false;
	        }

	        return true;
        }

        /// <summary>
        /// Multiplication of two 128 bit polynomials 
        /// </summary>
		public static UIntArb Mult(UIntArb a, UIntArb b, UIntArb modulus)
        {
	        // Get the MSBs for the modulus and the multuplicand
	        int m = modulus.Degree();
	        int n = a.Degree();

	        UIntArb p = (UIntArb)0;
	        UIntArb t = (UIntArb)1 << m;
	        UIntArb u = (UIntArb)1 << n;
	        for (int i = 0; i <= n; ++i) 
	        {
		        p <<= 1;
		        if ((p & t) != (UIntArb)0) p ^= modulus;
		        if ((a & u) != (UIntArb)0) p ^= b;
		        a <<= 1;
	        }

	        return p;
        }

        /// <summary>
        /// Mod of two 128 bit polynomials, a % b
        /// </summary>
        public static UIntArb Mod(UIntArb a, UIntArb b)
        {
			// Get the MSBs for the two operands
	        int n = a.Degree();
	        int m = b.Degree();

            UIntArb x = a.Clone();	// Copy the number terms we care about.

            for (int i = n; i >= m; --i)
	        {
		        if ((x & ((UIntArb)1 << i)) != (UIntArb)0)
                {  
			        x ^= b << (i - m);
                }
	        }

	        return x;
        }

        /// <summary>
        /// Get the GCD of two 128 bit polynomials
        /// </summary>
		public static UIntArb Gcd(UIntArb a, UIntArb b)
        {
	        for (;;) 
	        {
				UIntArb c = Mod(a, b);
                a = b.Clone();
                b = c.Clone();
                if (c == (UIntArb)0) 
                    break;
            }
            return a;
        }

        /// <summary>
        /// True if the 128 bit (UIntArb) polynomial n is irreducable.
        /// 
        /// See Shrieve's algorithm.
        /// </summary>
        public static bool Irreducable(UIntArb n)
        {
	        if ((UIntArb)0 == (n & (UIntArb)1))
                return false; // everything is divisible by x

	        bool m = true;
	        int p = n.Degree();

	        // Each word is folded to its own parity and m is flipped once per odd word. m ends
	        // false only when the total number of terms is odd.
	        for (int i = 0; i < n.mArray.Length; ++i)
	        {
				ulong v = n.mArray[i];
                for (int j = 32; j > 0; j >>= 1) 
                    v ^= v >> j;
                if ((v & 1) != 0)
                    m = !m;
	        }

	        if (m && p > 1)
                return false;

	        UIntArb b = (UIntArb)2;
	        for (int i = 1; i <= p/2; ++i)
	        {
		        b = BinPoly.Mult(b, b, n);
		        if ((UIntArb)1 != BinPoly.Gcd(n, b ^ (UIntArb)2))
                    return false;
	        }

	        return true;
        }
    }
}
