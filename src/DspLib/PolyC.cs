/*
 * Complex-coefficient polynomial arithmetic, with Coef[n] holding the coefficient of x^n, as the
 * Horner loop in Eval shows. Polynomials can be built from a gain and a list of zeros, multiplied,
 * divided with a remainder, evaluated and reflected. Factor reverses the construction by calling
 * Dsp.Zroots and putting the leading coefficient in slot 0, the same layout the zeros constructor
 * reads. Products and quotient remainders are trimmed with Resize, so Degree follows the highest
 * nonzero term. The addition and subtraction operators do not check for null operands.
 */
using System;

namespace Agilent.ModularInstruments.Core.DspLib
{
    public class PolyC
    {
        public Complex[] Coef;

        public PolyC(int degree)
        {
            Coef = new Complex[degree + 1];
        }

        /// <summary>
        /// a[0] is the gain and each later entry is a zero, multiplied in as (x - a[i]); entries
        /// with a NaN part are skipped. For example, {2, 1, 3} gives 2(x-1)(x-3), which is Coef {6,
        /// -8, 2}.
        /// </summary>
        public PolyC(Complex[] a) // From zeros to polynomial coefficients
        { 
            PolyC dc = new PolyC(0); // DC value of polynomial
            dc.Coef[0] = a[0];
            for (int i = 1; i < a.Length; i++)
                if (!double.IsNaN(a[i].re) && !double.IsNaN(a[i].im)) {
                    PolyC p = new PolyC(1);
                    p.Coef[0] = -a[i];
                    p.Coef[1] = 1;
                    dc *= p;
                }
            dc.Resize();
            this.Coef = dc.Coef;
        }

        public PolyC Clone() // Polynomial may use more than Degree entries
        {
            // Copies the coefficient array, so the clone and the original can be changed
            // independently.
            return new PolyC(this.Degree) { Coef = (Complex[])Coef.Clone() };
        }

        public void Resize(int degree)
        {
            if (degree == Degree) return;
            Complex[] na = new Complex[degree + 1];
            // Only shrinks in the calls shown here. Resize() passes a degree no larger than
            // Degree, and Div passes den.Degree-1, which is below num.Degree. In both cases the
            // lowest na.Length coefficients are kept.
            Array.Copy(Coef, na, na.Length);
            Coef = na;
        }
        
        public void Resize() // Downsize to remove vanishing highest degree terms.
        {
            int i = Coef.Length - 1;
            while (i > 0 && Coef[i].re == 0 && Coef[i].im == 0) i--;
            Resize(i);
        }

        public int Degree // Highest power in this representation.
        {
            get { return Coef.Length - 1; }
        }

        public PolyC Neg() // Negate all powers of x.  This converts the polynomial
        { // whose zeros are the options maturities into a polynomial whose roots are "pole
            // locations", something which the options pricers do.
            PolyC ret = new PolyC(this.Degree);
            
            // Flipping the sign of the odd coefficients gives p(-x); for example, {6, -8, 2}
            // becomes {6, 8, 2}.
            for (int n = 0; n < this.Coef.Length; n++)
                ret.Coef[n] = (n & 1) == 0 ? Coef[n] : -Coef[n];
            return ret;
        }
        
        public PolyC Conj() // Coefficient-by-coefficient complex conjugate.
        {
            PolyC c = new PolyC(this.Degree);
            for (int n = 0; n < this.Coef.Length; n++)
            {
                c.Coef[n].re = Coef[n].re;
                c.Coef[n].im = -Coef[n].im;
            }
            return c;
        }
        
        public Complex Eval(Complex x)
        {
            Complex sum = new Complex();
            for (int n = Degree; n >= 0; n--)
                sum = x * sum + Coef[n];
            return sum;
        }

        public static PolyC operator +(PolyC a, PolyC b)
        {
            // The result has the larger degree, and higher terms that cancel are not trimmed.
            PolyC sum = new PolyC(Math.Max(a.Degree, b.Degree));
            for (int n = 0; n < a.Coef.Length; n++)
                sum.Coef[n] = a.Coef[n];
            for (int n = 0; n < b.Coef.Length; n++)
                sum.Coef[n] += b.Coef[n];
            return sum;
        }
        
        public static PolyC operator -(PolyC a, PolyC b)
        {
            PolyC sum = new PolyC(Math.Max(a.Degree, b.Degree));
            for (int n = 0; n < a.Coef.Length; n++)
                sum.Coef[n] = a.Coef[n];
            for (int n = 0; n < b.Coef.Length; n++)
                sum.Coef[n] -= b.Coef[n];
            return sum;
        }

        public static PolyC operator *(PolyC a, PolyC b)
        {
            PolyC prod = new PolyC(a.Degree + b.Degree);
            for (int n = 0; n < a.Coef.Length; n++)
                for (int m = 0; m < b.Coef.Length; m++)
                    prod.Coef[n + m] += a.Coef[n] * b.Coef[m];
            // Cancelling leading terms are dropped here, so Degree can be lower than a.Degree +
            // b.Degree.
            prod.Resize(); // Remove vanishing. higher order coefficients.
            return prod;
        }

        public static PolyC Div(PolyC num, PolyC den, out PolyC rem)
        {   // Divide den into num returning quotient (and remainder).
            if (num == null || den == null)
            {
                rem = null;
                return null;
            }

            if (den.Degree > num.Degree)
            {
                // These casts go through the implicit Poly conversion, so they produce zero-filled
                // complex polynomials. The quotient is 0, and the remainder is an unchanged copy
                // of num.
                rem = (PolyC)new Poly(num.Degree);
                Array.Copy(num.Coef, rem.Coef, num.Coef.Length);
                return (PolyC)new Poly(0);
            }
            else
            {
                PolyC quo = new PolyC(num.Degree - den.Degree);
                if (den.Degree == 0)
                {
                    for (int n = quo.Degree; n >= 0; n--)
                        quo.Coef[n] = num.Coef[n] / den.Coef[0];
                    rem = new PolyC(0);
                }
                else
                {
                    rem = new PolyC(num.Degree);
                    Array.Copy(num.Coef, rem.Coef, num.Coef.Length);
                    Complex divisor = den.Coef[den.Degree];
                    // This is long division from the top term down. Dividing x²-1 by x-1 gives
                    // q=1, then q=1, so the quotient is {1, 1} (x+1) and the remainder is {0}.
                    for (int n = num.Degree, i = quo.Degree; i >= 0; i--, n--)
                    {
                        Complex q = quo.Coef[i] = rem.Coef[n] / divisor;
                        for (int j = den.Degree, k = n; j >= 0; j--, k--)
                            rem.Coef[k] -= q * den.Coef[j];
                    }
                    // Only terms below den.Degree can remain nonzero, so the remainder is cut to
                    // that size.
                    rem.Resize(den.Degree - 1);
                }
                return quo;
            }
        }

        public static PolyC operator /(PolyC a, PolyC b) 
        { // Return quotient and discard remainder.
            PolyC r;
            return Div(a, b, out r);
        }

        // Divide each coefficient by a scalar.
        public static PolyC operator /(PolyC a, double b)
        {
            PolyC ra = new PolyC(a.Degree);
            for (int i = a.Degree; i >= 0; i--)
                ra.Coef[i] = a.Coef[i] / b;
            return ra;
        }

        public static PolyC operator /(PolyC a, Complex b)
        {
            PolyC ra = new PolyC(a.Degree);
            for (int i = a.Degree; i >= 0; i--)
                ra.Coef[i] = a.Coef[i] / b;
            return ra;
        }

        public static PolyC operator *(PolyC a, double b)
        {
            PolyC prod = new PolyC(a.Degree);
            for (int n = 0; n < a.Coef.Length; n++)
                prod.Coef[n] = a.Coef[n] * b;
            return prod;
        }

        public static PolyC operator *(PolyC a, Complex b)
        {
            PolyC prod = new PolyC(a.Degree);
            for (int n = 0; n < a.Coef.Length; n++)
                prod.Coef[n] = a.Coef[n] * b;
            return prod;
        }

        public static PolyC operator *(double a, PolyC b)
        {
            PolyC prod = new PolyC(b.Degree);
            for (int n = 0; n < b.Coef.Length; n++)
                prod.Coef[n] = a * b.Coef[n];
            return prod;
        }

        public Complex[] Factor() // Separate polynomial into real and conjugate pairs
        {
            Resize();
            // A degree-0 polynomial has no zeros, and null is returned.
            if (Degree == 0) return null;
            int m = Coef.Length;
            Complex[] r = new Complex[m];
            Dsp.Zroots(Coef, m - 1, r, true); // Find roots.
            // Slot 0 receives the leading coefficient, the position the zeros constructor reads as
            // the gain.
            r[0] = Coef[m - 1]; // Leading coefficient.
            return r;
        }

        public Complex[] Roots()
        {
            return Factor(); // The only usage of polynomial roots finding is in IIR filters,
        }                   // for which the two functions are equivalent.

        /// <summary>
        /// Copies each real coefficient; the imaginary parts stay at their default of zero.
        /// </summary>
        public static implicit operator PolyC(Poly p) // Make up imaginary parts of zero.
        {
            PolyC zp = new PolyC(p.Degree);
            for (int n = 0; n <= p.Degree; n++)
                zp.Coef[n].re = p.Coef[n];
            return zp;
        }
    }
}
