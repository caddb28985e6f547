/*
 * A mutable complex number with arithmetic operators. Magnitude, addition, subtraction and
 * multiplication are computed on re and im directly. Square root and division go through
 * System.Numerics.Complex, and the result is copied back into a new value. The implicit conversion
 * from double lets real numbers be mixed into any operator.
 */
using System;

namespace Agilent.ModularInstruments.Core.DspLib
{
    /// <summary>
    /// Mutable complex number with value semantics; default is 0.
    /// </summary>
    public struct Complex
    {
        public double re;
        public double im;

        public Complex(double re, double im)
        {
            this.re = re;
            this.im = im;
        }

        public double Mag()
        {
            // For example, 3 + 4i gives sqrt(9 + 16) = 5.
            return Math.Sqrt(re * re + im * im);
        }

        public Complex Sqrt()
        {
            return Sqrt(this);
        }

        public static Complex Sqrt(Complex c)
        {
            // This returns the principal root, so -4 gives about 2i.
            System.Numerics.Complex s = System.Numerics.Complex.Sqrt(new System.Numerics.Complex(c.re, c.im));
            return new Complex(s.Real, s.Imaginary);
        }

        /// <summary>
        /// This lets expressions such as c * 2 or 1 - c compile, with the double becoming a value
        /// whose imaginary part is 0.
        /// </summary>
        public static implicit operator Complex(double d)
        {
            return new Complex(d, 0);
        }

        public static Complex operator +(Complex a, Complex b)
        {
            return new Complex(a.re + b.re, a.im + b.im);
        }

        public static Complex operator -(Complex a, Complex b)
        {
            return new Complex(a.re - b.re, a.im - b.im);
        }

        public static Complex operator -(Complex a)
        {
            return new Complex(-a.re, -a.im);
        }

        public static Complex operator *(Complex a, Complex b)
        {
            // For example, (1 + 2i)(3 + 4i) = (3 - 8) + (4 + 6)i = -5 + 10i.
            return new Complex(a.re * b.re - a.im * b.im, a.re * b.im + a.im * b.re);
        }

        public static Complex operator /(Complex a, Complex b)
        {
            // Division is left to System.Numerics.Complex, and its result for a zero divisor is
            // passed through unchanged.
            System.Numerics.Complex q = new System.Numerics.Complex(a.re, a.im) / new System.Numerics.Complex(b.re, b.im);
            return new Complex(q.Real, q.Imaginary);
        }
    }
}
