namespace Agilent.ModularInstruments.Core.DspLib
{
    using System;

    public class Poly
    {
        public double[] Coef;

        public Poly(int degree)
        {
            this.Coef = new double[degree + 1];
        }

        public Poly(Complex[] a) // From conjugate poles and zeros to polynomial coefficients
        {
            Poly dc = new Poly(0); // DC value of polynomial
            dc.Coef[0] = a[0].re;
            for (int i = 1; i < a.Length; i++) 
                if (!double.IsNaN(a[i].re) && !double.IsNaN(a[i].im)) 
                {
                    if (a[i].im > 0) // pairs poles and zeros
                    {
                        Poly p = new Poly(2);
                        double R = a[i].re, I = a[i].im;
                        p.Coef[0] = R * R + I * I;
                        p.Coef[1] = -2 * R;
                        p.Coef[2] = 1;

                        dc *= p;
                    }
                    else if (a[i].im == 0) // real poles and zeros
                    {
                        Poly p = new Poly(1);
                        p.Coef[0] = -a[i].re;
                        p.Coef[1] = 1;

                        dc *= p;
                    }
                }
            dc.Resize();
            this.Coef = dc.Coef;
        }

        /// <summary>
        /// To calculate a determinant of a matrix.
        /// </summary>
        /// <param name="M">
        /// A matrix of polynomials for which a determinant will be calculated.
        /// </param>
        /// <returns>
        /// Returns a determinant as a single polynomial.
        /// </returns>
        public static Poly Det(Poly[,] M)
        {
            int n = M.GetUpperBound(0);
            if (n == 0) return M[0, 0]; // trivial case
            Poly d = null; // initialize to zero.
            for (int i = 0; i <= n; i++) 
                if (M[0, i] != null) 
                {
                    Poly[,] A = new Poly[n, n];
                    int ii = 0;
                    for (int jj = 0; jj <= n; jj++)
                        if (jj != i)
                        {
                            for (int k = 1; k <= n; k++)
                            {
                                A[k - 1, ii] = M[k, jj];
                            }
                            ii++;
                        }
                    d += ((i & 1) == 0 ? 1 : -1) * M[0, i] * Det(A);
                }
            return d;
        }

        public Poly Clone()
        {
            Poly copy = new Poly(Degree);
			for (int i = 0; i < Coef.Length; i++) copy.Coef[i] = Coef[i];
            return copy;
        }

        public void Resize(int degree)
        {
            if (degree == Degree) return;
            double[] na = new double[degree + 1];
            for (int i = 0; i < na.Length && i < Coef.Length; i++) na[i] = Coef[i];
            Coef = na;
        }

        public void Resize()      // Downsize to remove vanishing trailing highest degree terms.
        {
            int i = Coef.Length - 1;
            while (i > 0 && Coef[i] == 0) i--;
            Resize(i);
        }

        public int Degree         // Highest power represented in Coef.
        {
            get { return Coef.Length - 1; }
        }

        public Poly Neg()         // This and the next reverse sign, so option pricing
        {                         // parities work out correctly
            Poly c = new Poly(Degree);
            for (int n = 0; n < Coef.Length; n++)
                c.Coef[n] = (n & 1) == 0 ? Coef[n] : -Coef[n];
            return c;
        }

        public Complex Eval(Complex x)
        {
            Complex sum = new Complex();
            for (int n = Degree; n >= 0; n--)
                sum = x * sum + Coef[n];
            return sum;
        }

        public double Eval(double x)
        {
            double sum = 0;
            for (int n = Degree; n >= 0; n--)
                sum = x * sum + Coef[n];
            return sum;
        }
        
        public static Poly operator +(Poly a, Poly b)
        {
            if (a == null)
            {
                if (b == null) return null;
                else return b.Clone();
            }
            if (b == null) return a.Clone();
            Poly sum = new Poly(Math.Max(a.Degree, b.Degree));
            for (int n = 0; n < a.Coef.Length; n++)
                sum.Coef[n] = a.Coef[n];
            for (int n = 0; n < b.Coef.Length; n++)
                sum.Coef[n] += b.Coef[n];
            return sum;
        }

        public static Poly operator -(Poly a, Poly b)
        {
            if (b == null) return a.Clone();
            Poly sum = new Poly(Math.Max((a == null) ? 0 : a.Degree, b.Degree));
            for (int n = 0; n < b.Coef.Length; n++)
                sum.Coef[n] = -b.Coef[n];
            if (a == null) return sum;
            for (int n = 0; n < a.Coef.Length; n++)
                sum.Coef[n] += a.Coef[n];
            return sum;
        }

        public static Poly operator *(Poly a, Poly b)
        {
            if (a == null || b == null) return null;
            Poly prod = new Poly(a.Degree + b.Degree);
            for (int n = 0; n < a.Coef.Length; n++)
                for (int m = 0; m < b.Coef.Length; m++)
                    prod.Coef[n + m] += a.Coef[n] * b.Coef[m];
            prod.Resize(); // Remove null higher order coefficients.
            return prod;
        }

        public static Poly Div(Poly num, Poly den, out Poly rem)
        {   // Divide den into num returning quotient (and remainder).
            if (num == null || den == null)
            {
                rem = null;
                return null;
            }

            if (den.Degree > num.Degree)
            {
                rem = new Poly(num.Degree);
#if NETCF
                for (int i = 0; i < num.Coef.Length; i++) rem.Coef[i] = num.Coef[i];
#else
                Array.Copy(num.Coef, rem.Coef, num.Coef.Length);
#endif
                return new Poly(0);
            }
            else
            {
                Poly quo = new Poly(num.Degree - den.Degree);
                if (den.Degree == 0)
                {
                    for (int n = quo.Degree; n >= 0; n--)
                        quo.Coef[n] = num.Coef[n] / den.Coef[0];
                    rem = new Poly(0);
                }
                else
                {
                    rem = new Poly(num.Degree);
#if NETCF
                    for (int i = 0; i < num.Coef.Length; i++) rem.Coef[i] = num.Coef[i];
#else
                    Array.Copy(num.Coef, rem.Coef, num.Coef.Length);
#endif
                    double divisor = den.Coef[den.Degree];
                    for (int n = num.Degree, i = quo.Degree; i >= 0; i--, n--)
                    {
                        double q = quo.Coef[i] = rem.Coef[n] / divisor;
                        for (int j = den.Degree, k = n; j >= 0; j--, k--)
                            rem.Coef[k] -= q * den.Coef[j];
                    }
                    rem.Resize(den.Degree - 1);
                }
                return quo;
            }
        }

        public static Poly operator /(Poly a, Poly b)
        { // Return quotient and discard remainder.
            Poly r;
            return Div(a, b, out r);
        }

        // Divide by a scalar.
        public static Poly operator /(Poly a, double b)
        {
            Poly ra = new Poly(a.Degree);
            for (int i = a.Degree; i >= 0; i--)
                ra.Coef[i] = a.Coef[i] / b;
            return ra;
        }

        public static Poly operator *(Poly a, double b)
        {
            if (a == null || b == 0) return null;
            Poly prod = new Poly(a.Degree);
            for (int n = 0; n < a.Coef.Length; n++)
                prod.Coef[n] = a.Coef[n] * b;
            return prod;
        }

        public static Poly operator *(double a, Poly b)
        {
            if (a == 0 || b == null) return null;
            Poly prod = new Poly(b.Degree);
            for (int n = 0; n < b.Coef.Length; n++)
                prod.Coef[n] = a * b.Coef[n];
            return prod;
        }
        
        /// Factor polynomial into conjugate pairs
        public Complex[] Factor() // Separate polynomial into conjugate pairs
        {
            int m = Coef.Length;
            Complex[] r = new Complex[m];
            Complex[] x = new Complex[m];
            Dsp.ZrootsHqr(Coef, m - 1, x); // Find roots.
            r[0].re = Coef[m - 1]; // Leading coefficient.
            for (int n = 1; n < m; n++)
                r[n] = x[n];
            return r;
        }

        /// Get the derivative of this polynomial
        public Poly Derivative() // Find the derivative of a polynomial.
        {
            int n = Degree;
            Poly dp = new Poly(n > 0 ? n - 1 : 0);
            for (int i = 1; i <= n; i++)
                dp.Coef[i - 1] = Coef[i] * i;
            return dp;
        }

        public Complex[] Roots() // Roots with vanishing zeros eliminated.
        {
            Resize();
            if (Degree == 0) return new Complex[1];
            int m = Coef.Length;
            Complex[] zx = new Complex[m];
            Dsp.ZrootsHqr(Coef, m - 1, zx); // Find roots.
            int k = m;
            for (int n = 1; n < m; n++) // Eliminate zeros.
                if (zx[n].re == 0.0 && zx[n].im == 0.0) k--;
            Complex[] r = new Complex[k];
            for (int j = k = 1; j < m; j++)
                if (zx[j].re != 0.0 || zx[j].im != 0.0) r[k++] = zx[j];
            r[0] = new Complex(Coef[m - 1], 0); // Leading coefficient.
            return r;
        }
    }
}
