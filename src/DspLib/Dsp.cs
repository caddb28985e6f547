/*
 * Static numeric routines for signal work: evaluating FIR and IIR polynomials on the unit circle,
 * ideal lowpass shapes, cosine-sum windows and their responses, windowed dB spectra, and real and
 * complex FFTs that hand the core transform to DspVector. Also holds a minimax filter-design
 * exchange (Remez2 seeding Remez), a polynomial fit solved as a Toeplitz system, LU decomposition
 * with substitution, and polynomial root finders using companion-matrix eigenvalues or Laguerre
 * steps with deflation. The real FFT routines share a packed layout: DC in slot 0, the n/2 term in
 * slot 1, then re/im pairs; Spectrum and Remez read or build it, and ApplyPhaseRamp leaves its
 * first two slots alone. Ludcmp must run before Lubksb on the same a and indx. Remez's peak,
 * balanc, hqr, ZrootsHqr and Zroots index from 1 and leave element 0 unused. The only shared
 * mutable state is the scratch buffer of the in-place Complex fft, guarded by a lock.
 */
using Agilent.SA.BackusDsp;
using System;

namespace Agilent.ModularInstruments.Core.DspLib
{
    public class Dsp
    {
        /// <summary>
        /// Lock object that serialises use of m_TempBuf inside fft(Complex[], int, int).
        /// </summary>
        static object m_sync = new object();
        /// <summary>
        /// Interleaved re/im scratch shared by all callers: 4096 doubles hold 2048 complex points.
        /// It is replaced by a larger array when a longer transform arrives, but it never shrinks.
        /// </summary>
        static double[] m_TempBuf = new double[4096];

        /// <summary>
        /// Euclid's algorithm on the larger and smaller input. Example: Gcd(12, 18) starts with v =
        /// 18, u = 12, giving remainder 6. Then v = 12, u = 6 gives remainder 0, and the result is
        /// 6.
        /// </summary>
        public static long Gcd(long a, long b)
        {
            long v = a > b ? a : b;
            long u = a > b ? b : a;

            long remainder;
            do
            {
                // Only the remainder is used; the quotient is discarded. u is the divisor, so a
                // zero input makes DivRem throw.
                Math.DivRem(v, u, out remainder);
                v = u;
                u = remainder;
            } while (remainder != 0);

            return v;
        }
        /// <summary>
        /// Evaluates h at n points evenly spaced on the unit circle, from angle 2π·fmin to 2π·fmax,
        /// so frequencies are in cycles per sample. Example: fmin 0, fmax 0.5 and n 3 give a step
        /// of π/2 and points at f = 0, 0.25 and 0.5.
        /// </summary>
        static public Complex[] FirResp(int n, double fmin, double fmax, Poly h)
        {
            int		i;			/* Loop index		*/
            Complex rh;
            Complex[] h_fc = new Complex[n];
            double df;
            double	r;
            Complex	del;
            r = 2.0 * Math.PI * fmin;
            rh = new Complex(Math.Cos(r), Math.Sin(r));
            // Dividing by n − 1 intervals puts the first point at fmin and the last at fmax.
            df = (fmax - fmin) * 2.0 * Math.PI / (n - 1);
            del = new Complex(Math.Cos(df), Math.Sin(df));
            for (i = 0; i < n; i++)
            {
                h_fc[i] = h.Eval(rh);
                // Each step rotates rh by df through complex multiplication, so no Cos or Sin call
                // is needed per point.
                rh *= del;
            }
            return h_fc;
        }
        /// <summary>
        /// Wraps the tap array as the coefficients of a Poly and defers to the Poly overload.
        /// </summary>
        public static double[] FirRespMag(int n, double fmin, double fmax, double[] taps)
        {
            Poly h = new Poly(0);
            h.Coef = taps;
            return FirRespMag(n, fmin, fmax, h);
        }
        /// <summary>
        /// Same sweep as FirResp, but keeps only the magnitude of each evaluation.
        /// </summary>
        public static double[] FirRespMag(int n, double fmin, double fmax, Poly h)
        {
            int		i;			/* Loop index		*/
            Complex rh;
            double[] resp = new double[n];
            double df;
            double	r;
            Complex	del;
            r = 2.0 * Math.PI * fmin;
            rh = new Complex(Math.Cos(r), Math.Sin(r));
            df = (fmax - fmin) * 2.0 * Math.PI / (n - 1);
            del = new Complex(Math.Cos(df), Math.Sin(df));
            for (i = 0; i < n; i++)
            {
                resp[i] = h.Eval(rh).Mag();
                rh *= del;
            }
            return resp;
        }
        /// <summary>
        /// Selects the transition shape used by FilterStdResponse.
        /// </summary>
        public enum FilterTypes
        {
            RaisedCosine,
            RootCosine,
            Nyquist
        }
        /// <summary>
        /// Builds an ideal lowpass amplitude over bins 0..nfreq−1, with bw the bin of the band edge
        /// and alpha the fractional transition width. x maps the transition from bin bw·(1−alpha),
        /// where x = −1 and the gain is 1, to bin bw·(1+alpha), where x = 1 and the gain is 0. An
        /// unlisted filt value leaves all entries 0.
        /// </summary>
        public static double[] FilterStdResponse(FilterTypes filt, double bw, double alpha, int nfreq)
        {
            int i, j;
            double x, y;
            // Same five coefficients as Window style 2. Entry 0 is not read in the loop because
            // its term is the −x in y = 1 − x.
            double[] nyqConst = { 1.0, 1.45875529058, 0.54308718400, 0.08816718498, 0.00390252806 };
            double[] resp = new double[nfreq];
            switch (filt)
            {
                case FilterTypes.RaisedCosine:
                    for (i = 0; i < nfreq; ++i)
                    {
                        x = (i / bw - 1.0) / alpha;
                        // Example with bw 100 and alpha 0.25: bin 75 gives x = −1 and 1.0, bin 100
                        // gives x = 0 and 0.5, and bin 125 gives x = 1 and 0.
                        resp[i] = x < -1.0 ? 1.0 : x > 1.0 ? 0.0 : 0.5 * (1.0 - Math.Sin(Math.PI * 0.5 * x));
                    }
                    break;
                case FilterTypes.RootCosine:
                    for (i = 0; i < nfreq; ++i)
                    {
                        x = (i / bw - 1.0) / alpha;
                        // Square root of the raised-cosine shape, so two such responses multiplied
                        // give the raised cosine back. At bin bw the gain is about 0.707.
                        resp[i] = x < -1.0 ? 1.0 : x > 1.0 ? 0.0 : Math.Sqrt(0.5 * (1.0 - Math.Sin(Math.PI * 0.5 * x)));
                    }
                    break;
                case FilterTypes.Nyquist:
                    for (i = 0; i < nfreq; ++i)
                    {
                        x = (i / bw - 1.0) / alpha;
                        if (x < -1.0)
                        {
                            resp[i] = 1.0;
                        }
                        else if (x > 1.0)
                        {
                            resp[i] = 0.0;
                        }
                        else
                        {
                            // y is 1 − x minus the integral of the cosine sum, so dy/dx = −Σ
                            // c_j·cos(jπx) and the slope of the transition follows the style 2
                            // window. Sample values: x = −1 gives y = 2 and gain 1, x = 0 gives y
                            // = 1 and gain 0.5, x = 1 gives y = 0 and gain 0.
                            y = 1.0 - x;
                            for (j = 1; j < 5; j++)
                            {
                                y -= nyqConst[j] * Math.Sin(j * Math.PI * x) / (j * Math.PI);
                            }
                            resp[i] = y / 2.0;
                        }
                    }
                    break;
            }
            return resp;
        }
        /// <summary>
        /// Overload that fills a caller-sized array; resp.Length sets the number of points between
        /// fmin and fmax inclusive.
        /// </summary>
        public static void FirRespMag(double[] resp, double fmin, double fmax, double[] taps)
        {
            Poly h = new Poly(0);
            h.Coef = taps;
            FirRespMag(resp, fmin, fmax, h);
        }
        public static void FirRespMag(double[] resp, double fmin, double fmax, Poly h)
        {
            int i;
            Complex rh;
            long n = resp.Length;
            double df;
            double r;
            Complex del;
            r = 2.0 * Math.PI * fmin;
            rh = new Complex(Math.Cos(r), Math.Sin(r));
            df = (fmax - fmin) * 2.0 * Math.PI / (n - 1);
            del = new Complex(Math.Cos(df), Math.Sin(df));
            for (i = 0; i < n; i++)
            {
                resp[i] = h.Eval(rh).Mag();
                rh *= del;
            }
        }
        /// <summary>
        /// Magnitude of num/den on the unit circle, taken as the ratio of the two magnitudes. Where
        /// den evaluates to zero, IEEE division gives an infinite or NaN entry.
        /// </summary>
        public static void IirRespMag(double[] resp, double fmin, double fmax, Poly num, Poly den)
        {
            int i;
            Complex rh;
            long n = resp.Length;
            double df;
            double r;
            Complex del;
            r = 2.0 * Math.PI * fmin;
            rh = new Complex(Math.Cos(r), Math.Sin(r));
            df = (fmax - fmin) * 2.0 * Math.PI / (n - 1);
            del = new Complex(Math.Cos(df), Math.Sin(df));
            for (i = 0; i < n; i++)
            {
                resp[i] = num.Eval(rh).Mag() / den.Eval(rh).Mag();
                rh *= del;
            }
        }

        /// <summary>
        /// Complex-valued counterpart that writes resp.Length points into the caller's array.
        /// </summary>
        public static void FirResp(Complex[] resp, double fmin, double fmax, Poly h)
        {
            int i;
            Complex rh;
            long n = resp.Length;
            double df;
            double r;
            Complex del;
            r = 2.0 * Math.PI * fmin;
            rh = new Complex(Math.Cos(r), Math.Sin(r));
            df = (fmax - fmin) * 2.0 * Math.PI / (n - 1);
            del = new Complex(Math.Cos(df), Math.Sin(df));
            for (i = 0; i < n; i++)
            {
                resp[i] = h.Eval(rh);
                rh *= del;
            }
        }
        /// <summary>
        /// Windows a copy of data, runs the packed real FFT and returns n/2 + 1 power values in dB,
        /// 10·log10(re² + im²). window must be at least as long as data. A bin with zero power
        /// yields −Infinity from Log10.
        /// </summary>
        public static double[] Spectrum(double[] data, double[] window)
        {
            int n = data.Length;
            int n2 = n / 2;
            double[] temp = new double[n];
            double[] spec;
            int i;
            for (i = 0; i < n; ++i)
            {
                temp[i] = data[i] * window[i];
            }
            FftReal(temp, n, 1);
            spec = new double[n2 + 1];
            // In the packed format temp[0] is the real DC term and temp[1] the real n/2 term, so
            // these two bins have no imaginary part.
            spec[0] = 10.0 * Math.Log10(temp[0] * temp[0]);
            spec[n2] = 10.0 * Math.Log10(temp[1] * temp[1]);
            // n is reused as the read index into temp, starting at the pair (2, 3) for bin 1.
            for (i = 1, n = 2; i < n2; ++i)
            {
                double re = temp[n++];
                double im = temp[n++];
                spec[i] = 10.0 * Math.Log10(re * re + im * im);
            }
            return spec;
        }
        /// <summary>
        /// Like Spectrum, but blends each bin's power into accum by exponential averaging and
        /// returns the dB of the average, not of this frame. With wgt = 1 accum is replaced, so the
        /// first call of a run passes 1. Passing wgt = 1/k on the k-th call keeps accum equal to
        /// the plain mean of the k frames.
        /// </summary>
        public static double[] Spectrum(double[] data, double[] window, ref double[] accum, double wgt)
        {
            int n = data.Length;
            int n2 = n / 2;
            double[] temp = new double[n];
            double[] spec;
            int i;
            for (i = 0; i < n; ++i)
            {
                temp[i] = data[i] * window[i];
            }
            FftReal(temp, n, 1);
            spec = new double[n2 + 1];
            // The comparison is exact: only a wgt of exactly 1.0 allocates. Any other weight needs
            // an accum of length n/2 + 1 from an earlier call.
            if (wgt == 1.0)
                accum = new double[n2 + 1];
            // The update is accum += (new − accum)·wgt. Example: accum 4, new power 8 and wgt 0.25
            // give 5.
            accum[0] += (temp[0] * temp[0] - accum[0]) * wgt;
            spec[0] = 10.0 * Math.Log10(accum[0]);
            accum[n2] += (temp[1] * temp[1] - accum[n2]) * wgt;
            spec[n2] = 10.0 * Math.Log10(accum[n2]);
            for (i = 1, n = 2; i < n2; ++i)
            {
                double re = temp[n++];
                double im = temp[n++];
                accum[i] += (re * re + im * im - accum[i]) * wgt;
                spec[i] = 10.0 * Math.Log10(accum[i]);
            }
            return spec;
        }
        /// <summary>
        /// Forward real transform of a copy, unpacked into n/2 + 1 bins. Bins 0 and n/2 come from
        /// the two packed real slots and keep the default im.
        /// </summary>
        public static Complex[] FftReal(double[] data)
        {
            int n = data.Length;
            double[] xdata = new double[n];
            Array.Copy(data, xdata, n);
            FftReal(xdata, n, 1);
            Complex[] cdata = new Complex[n / 2 + 1];
            cdata[0].re = xdata[0];
            cdata[n / 2].re = xdata[1];
            for (int i = 1, j = 2; i < n / 2; ++i)
            {
                cdata[i].re = xdata[j++];
                cdata[i].im = xdata[j++];
            }
            return cdata;
        }
        /// <summary>
        /// Reverses the unpacking above: L bins give n = 2(L − 1) real samples. The im parts of the
        /// first and last bins are not read, and no normalising division is done here.
        /// </summary>
        public static double[] FftReal(Complex[] data)
        {
            int n = 2 * (data.Length - 1);
            double[] xdata = new double[n];
            xdata[0] = data[0].re;
            xdata[1] = data[n / 2].re;
            for (int i = 1, j = 2; i < n / 2; ++i)
            {
                xdata[j++] = data[i].re;
                xdata[j++] = data[i].im;
            }
            FftReal(xdata, n, -1);
            return xdata;
        }
        /// <summary>
        /// In-place real FFT of n doubles through a complex FFT of n/2 points. Forward runs fft on
        /// the samples as interleaved pairs, then separates the even and odd spectra with twiddle
        /// factors. Inverse does the merge first and then runs the inverse fft, so the two stages
        /// run in opposite order. Forward output and inverse input use the packed layout.
        /// </summary>
        public static void FftReal(double[] data, int n, int isign)
        {
            int i, i1, i2, i3, i4, n2p3;
            // theta is −2π/n, the twiddle step between adjacent bins; the inverse flips it to
            // +2π/n.
            double c1 = 0.5, c2, h1r, h1i, h2r, h2i, wr, wi, wpr, wpi, wtemp,
               theta = -System.Math.PI / (n >> 1);

            if (isign == 1)
            {
                c2 = -0.5;
                fft(data, n >> 1, 1);
            }
            else
            {
                c2 = 0.5;
                theta = -theta;
            }
            // wpr = −2·sin²(θ/2) equals cos θ − 1 without cancellation for small θ. The recurrence
            // at the loop's end multiplies w = wr + i·wi by e^{iθ} as w + w·(wpr + i·wpi).
            wtemp = Math.Sin(0.5 * theta);
            wpr = -2.0 * wtemp * wtemp;
            wpi = Math.Sin(theta);
            wr = 1.0 + wpr;
            wi = wpi;
            n2p3 = n + 1;
            for (i = 2; i <= (n >> 2); i++)
            {
                // Zero-based indices: i1 and i2 are re and im of bin k = i − 1, and i3 = n − i1
                // and i4 are re and im of its mirror bin n/4·2 − k. Each pass handles one mirrored
                // pair, so the loop covers k = 1 .. n/4 − 1.
                i4 = 1 + (i3 = n2p3 - (i2 = 1 + (i1 = i + i - 2)));
                // h1 and h2 are the half-sum and half-difference spectra. The sign of c2 differs
                // by direction, so the same formulas split the spectra forward and merge them
                // backward.
                h1r = c1 * (data[i1] + data[i3]);
                h1i = c1 * (data[i2] - data[i4]);
                h2r = -c2 * (data[i2] + data[i4]);
                h2i = c2 * (data[i1] - data[i3]);
                data[i1] = h1r + wr * h2r - wi * h2i;
                data[i2] = h1i + wr * h2i + wi * h2r;
                data[i3] = h1r - wr * h2r + wi * h2i;
                data[i4] = -h1i + wr * h2i + wi * h2r;
                wr = (wtemp = wr) * wpr - wi * wpi + wr;
                wi = wi * wpr + wtemp * wpi + wi;
            }
            // The DC and n/2 terms are the sum and difference of bin 0's real and imaginary parts,
            // both real, which is why they share slots 0 and 1.
            data[0] = (h1r = data[0]) + data[1];
            data[1] = h1r - data[1];
            // Bin n/4 pairs with itself and is skipped by the loop; only the sign of its imaginary
            // part changes.
            data[(n >> 1) + 1] = -data[(n >> 1) + 1];
            if (isign != 1)
            {
                // Halving the DC and n/2 terms matches the c1 = 0.5 factor that the loop applies
                // to the other bins before the inverse complex transform.
                data[0] *= c1;
                data[1] *= c1;
                fft(data, n >> 1, -1);
            }
        }
        /// <summary>
        /// nn is the number of complex points, which means data holds 2*nn interleaved doubles.
        /// Neither direction is normalised (the library divides the forward pass by nn and
        /// Inplace_Scale(nn) undoes it), so a forward then inverse pass returns nn times the input.
        /// </summary>
        public static void fft(double[] data, int nn, int isign)
        {
            using (DspVector v = new DspVector(data, true, nn))
            {
                // isign 1 selects the forward transform; any other value runs the inverse.
                if (isign == 1)
                {
                    v.Inplace_FFT(DirectionType.Forward);
                    v.Inplace_Scale(nn);
                }
                else
                {
                    v.Inplace_FFT(DirectionType.Inverse);
                }
            }
        }
        /// <summary>
        /// Transforms a copy over the whole array length and returns it, leaving x as it was.
        /// </summary>
        public static Complex[] fft(Complex[] x, int isign)
        {
            int nn = x.Length;
            Complex[] y = new Complex[nn];
            Array.Copy(x, y, nn);
            fft(y, nn, isign);
            return y;
        }
        /// <summary>
        /// Transforms the first n points of x in place through the shared scratch buffer. The lock
        /// covers the copy in, the transform and the copy out, because another thread reusing or
        /// replacing m_TempBuf in between would corrupt either result.
        /// </summary>
        public static void fft(Complex[] x, int n, int isign)
        {
            lock (m_sync)
            {
                // The buffer is replaced only when it is too small. A larger existing buffer is
                // reused, and the vector is built with length n.
                if (m_TempBuf.Length < n * 2)
                {
                    m_TempBuf = new double[n * 2];
                }
                double[] buf = m_TempBuf;
                for (int i = 0; i < n; i++)
                {
                    buf[2 * i + 0] = x[i].re;
                    buf[2 * i + 1] = x[i].im;
                }
                using (DspVector v = new DspVector(buf, true, n))
                {
                    if (isign == 1)
                    {
                        v.Inplace_FFT(DirectionType.Forward);
                        v.Inplace_Scale(n);
                    }
                    else
                    {
                        v.Inplace_FFT(DirectionType.Inverse);
                    }
                }
                for (int i = 0; i < n; i++)
                {
                    x[i].re = buf[2 * i + 0];
                    x[i].im = buf[2 * i + 1];
                }
            }
        }
        /// <summary>
        /// From a[0] and f[1..N] scaled by t, fills a[1..N] with a[n] = ±a[0]·Π_k F_k(n) /
        /// Π_{k≠n}(1 − n²/k²), where N = a.Length − 1. f needs at least N + 1 entries, and f[0] is
        /// not read. The sign starts at +a[0] for odd n and −a[0] for even n.
        /// </summary>
        public static void WinCoef(double[] a, Complex[] f, double t)
        {
            int N = a.Length - 1;
            int n, k;
            double s1, s2, f2;

            for (n = 1; n <= N; n += 1)
            {
                a[n] = ((n & 1) != 0) ? a[0] : -a[0];
                for (k = 1; k <= N; k += 1)
                {
                    s1 = f[k].re * t;
                    s2 = f[k].im * t;
                    // For s = s1 + i·s2 with both parts nonzero, the factor is |1 + n²/s²|², the
                    // product of the factors for s and its conjugate. With temp = n²/|s|² it
                    // expands to 1 + 2·temp·(s1² − s2²)/|s|² + temp².
                    if (s1 != 0.0 && s2 != 0.0)
                    {
                        f2 = s1 * s1 + s2 * s2;
                        double temp = n * n / f2;
                        a[n] *= 1.0 + temp * (temp + 2.0 * (s1 * s1 - s2 * s2) / f2);
                    }
                    else if (s1 != 0.0)
                    {
                        // Real s: a single factor 1 + n²/s1².
                        a[n] *= 1.0 + n * n / (s1 * s1);
                    }
                    else if (s2 != 0.0)
                    {
                        // Imaginary s = i·s2 turns 1 + n²/s² into 1 − n²/s2². A zero f[k] adds no
                        // factor, but k still enters the denominator.
                        a[n] *= 1.0 - n * n / (s2 * s2);
                    }
                    // The k = n term would make the denominator zero and is left out. Example: N =
                    // 1, f[1] = 2 and t = 1 give a[1] = a[0]·1.25.
                    if (n != k)
                    {
                        a[n] /= 1.0 - n * n / (double)(k * k);
                    }
                }
            }
        }
        /// <summary>
        /// Evaluates the response of the window with coefficients a at m points, where j2 = f·t
        /// runs from fmin·t to fmax·t. The response is H(j2) = sinc(j2)·Σ_k (−1)^k·a[k]/(1 −
        /// k²/j2²). Points where this form is 0/0 take the limit instead.
        /// </summary>
        public static void WinResp(double[] a, double[] h, double fmin, double fmax, double t)
        {
            int i, k;
            int n = a.Length;
            int m = h.Length;
            double df, kval, temp1, j2, j2a;
            // m − 1 intervals put the last point at fmax·t. j2 is built by repeated addition of
            // df, so exact integer hits depend on that sum.
            df = ((fmax - fmin) * t) / (m - 1);
            for (i = 0, j2 = fmin * t; i < m; ++i, j2 += df)
            {
                k = (int)(kval = Math.Floor(j2));
                // At j2 = 0 the k = 0 term would be 0/0, so the limit a[0] is used. At an exact
                // integer j2 = k < n, sinc is 0 while term k has a zero denominator, and the limit
                // is a[k]/2. This holds because sin(π(k+ε)) ≈ (−1)^k·πε and 1 − k²/(k+ε)² ≈ 2ε/k.
                // Integers at or beyond n have no singular term and use the sum.
                if (j2 == 0.0)
                    temp1 = a[0];
                else if (kval == j2 && k < n) /* Term 0 at J2 = 0 */
                    temp1 = a[k] / 2.0;
                else
                {
                    for (k = 0, temp1 = 0.0, j2a = 1.0; k < n; ++k)
                    {
                        kval = k / j2;
                        temp1 += a[k] * j2a / (1.0 - kval * kval);
                        j2a *= -1.0;
                    }
                    temp1 *= Math.Sin(Math.PI * j2) / (Math.PI * j2);
                }
                h[i] = temp1;
            }
        }
        /// <summary>
        /// Full-width window centred at n/2, written into w.
        /// </summary>
        public static void Window(double[] w, long n, int style, int norm, double k)
        {
            Window(w, n, style, norm, k, n, n / 2.0);
        }
        /// <summary>
        /// Allocating version of the full-width window.
        /// </summary>
        public static double[] Window(long n, int style, int norm, double k)
        {
            double[] w = new double[n];
            Window(w, n, style, norm, k, n, n / 2.0);
            return w;
        }
        /// <summary>
        /// Fills w[0..n−1] with a cosine sum Σ c_j·cos(j·θ), where θ steps by 2π/width from
        /// −2π·center/width. Samples whose θ falls outside [−π, π) are zero, so width and center
        /// can place a shorter window anywhere in w. The result is then scaled by k/Σw when norm is
        /// 0, or by k/√Σw² otherwise.
        /// </summary>
        public static void Window(double[] w, long n, int style, int norm, double k, double width, double center)
        {
            long i, j, nc = 0;
            double v;
            double s1 = 0.0, s2 = 0.0;
            double x, temp;
            double[] c = new double[10];

            // Style 1 is 1 + cos θ, a raised-cosine shape; an unlisted style keeps one constant
            // term, giving a flat window over the span. At θ = 0 each window equals the sum of its
            // coefficients, and at θ = −π it equals their alternating sum.
            switch (style)
            {
                case 1:
                    nc = 2;
                    c[0] = 1.0; c[1] = 1.0;
                    break;
                case 2:
                    nc = 5;
                    c[0] = 1.0;
                    c[1] = 1.45875529058;
                    c[2] = 0.54308718400;
                    c[3] = 0.08816718498;
                    c[4] = 0.00390252806;
                    break;
                case 3:
                    nc = 5;
                    c[0] = 1.0;
                    c[1] = 1.941109216;
                    c[2] = 1.308381824;
                    c[3] = 0.40400112;
                    c[4] = 0.035108828;
                    break;
                case 4:
                    nc = 5;
                    c[0] = 1.0;
                    c[1] = 1.47199525045;
                    c[2] = 0.56372950527;
                    c[3] = 0.09639776382;
                    c[4] = 0.00466350900;
                    break;
                case 5:
                    nc = 6;
                    c[0] = 1.0;
                    c[1] = 1.942567491;
                    c[2] = 1.354105649;
                    c[3] = 0.461199255;
                    c[4] = 0.049824141;
                    c[5] = 0.000163044;
                    break;
                default:
                    nc = 1;
                    c[0] = 1.0;
                    break;
            }

            x = 2 * Math.PI / width;
            // With the default span the start is set to exactly −π rather than −x·center, so w[0]
            // sits on the lower limit of the half-open test regardless of rounding.
            temp = width == n && center == width / 2.0 ? -Math.PI : -x * center;
            for (i = 0; i < n; i++)
            {
                if (temp < Math.PI && temp >= -Math.PI)
                {
                    v = 0;
                    for (j = 0; j < nc; j++)
                    {
                        v += c[j] * Math.Cos(j * temp);
                    }
                    w[i] = v;
                    s1 += v;
                    s2 += v * v;
                }
                else
                {
                    w[i] = 0;
                }
                temp += x;
            }
            // Example: style 1, n = 4 and the default span give θ = −π, −π/2, 0, π/2 and values 0,
            // 1, 2, 1. With norm 0 and k = 1 the sum 4 scales these to 0, 0.25, 0.5, 0.25.
            temp = norm == 0 ? k / s1 : k / Math.Sqrt(s2);
            for (i = 0; i < n; i++)
                w[i] *= temp;
        }
        /// <summary>
        /// Minimax exchange iteration on a grid of nfreq + 1 points, with point i at angle
        /// πi/nfreq. It seeks cosine-series coefficients a[0..nmax] whose response f matches h with
        /// the smallest weighted maximum error. peak[1..nmax+2] holds the starting extremal grid
        /// indices and is updated in place. p returns the largest weighted error of the final set.
        /// At most 100 exchanges run, and reaching that count returns the last set without an
        /// exception.
        /// </summary>
        static void Remez(double[] h, double[] w, int nfreq, double[] a,
                   int nmax, int[] peak, ref double p, double[] f)
        {
            double c, d, def, dif, s, n;
            int i, j, iter, nptr, nz, temp = 0;
            int niter = 100;

            // Working arrays are indexed from 1 up to nmax + 2, like peak. h, w and f must hold
            // nfreq + 1 entries, and a at least nmax + 1.
            double[] x = new double[nmax + 3];
            double[] y = new double[nmax + 3];
            double[] z = new double[nmax + 2];
            double[] g = new double[2 * nfreq];
            int nzz = 2 * (nmax + 2) + 1;
            int[] zero = new int[nzz];
            double[] err = new double[nzz + 1];

            for (iter = 0; iter < niter; iter++)
            {
                /* Solve system of eqs */
                for (i = 1; i <= nmax + 2; i++)
                {
                    // x holds the extremal points mapped through cos, so the response is handled
                    // as a polynomial in cos ω.
                    x[i] = Math.Cos(System.Math.PI * peak[i] / nfreq);
                }
                // y[j] = 1/Π_{i≠j}(x_j − x_i), the barycentric weights over all nmax + 2 points.
                for (j = 1; j <= nmax + 2; j++)
                {
                    i = 1;
                    y[j] = 1.0;
                    while (i <= nmax + 2)
                    {
                        if (i != j)
                            y[j] /= (x[j] - x[i]);
                        i++;
                    }
                }
                j = 1;
                s = 0.0;
                d = 1.0;
                n = 0.0;
                // p is the levelled deviation: the error alternates in sign with size p/w at the
                // extremal points. Solving that alternation gives p = Σ y·h / Σ (−1)^j·y/w.
                while (j <= nmax + 2)
                {
                    s += (y[j] * h[peak[j]]);
                    n += (y[j] * d / w[peak[j]]);
                    j++;
                    d *= -1.0;
                }
                p = s / n;
                j = 1;
                d = 1.0;
                // z are the values the approximation must take at the first nmax + 1 extremal
                // points. The last point is left out because nmax + 1 values fix a degree-nmax
                // polynomial.
                while (j <= nmax + 1)
                {
                    z[j] = h[peak[j]] - (d * p) / w[peak[j]];
                    j++;
                    d *= -1.0;
                }
                for (i = 0; i <= nfreq; i++)
                {
                    c = Math.Cos(System.Math.PI * i / nfreq);
                    j = 1;
                    n = 0.0;
                    s = 0.0;
                    while (j <= nmax + 1)
                    {
                        if (i == peak[j])
                        {
                            n = z[j];
                            s = 1.0;
                            break;
                        }
                        // Multiplying by (x_j − x_{nmax+2}) cancels that point's factor from y[j],
                        // giving barycentric weights over the first nmax + 1 points. f[i] = Σ d·z
                        // / Σ d is then the interpolant. A grid point equal to a peak takes z
                        // directly, which avoids dividing by zero.
                        d = y[j] * (x[j] - x[nmax + 2]) / (c - x[j]);
                        n += (d * z[j]);
                        s += d;
                        j++;
                    }
                    f[i] = n / s;
                }
                // Scans for the new extremal set. d is the sign of the current error lobe, def its
                // largest weighted error so far, and temp that error's grid index. When the error
                // changes sign, the lobe's peak is recorded in zero and err, and a new lobe
                // starts.
                dif = w[0] * (h[0] - f[0]);
                d = (dif < 0) ? -1.0 : 1.0;
                def = d * dif;
                nptr = 0;
                temp = 0;
                for (nz = i = 1; i <= nfreq; i++)
                {
                    dif = w[i] * (h[i] - f[i]);
                    if (d * dif > def)
                    {
                        temp = i;
                        def = d * dif;
                    }
                    else
                    {
                        if (d * dif < 0.0)
                        {
                            // If the lobes outgrow the arrays, iter is set past niter so the outer
                            // loop ends after this pass.
                            if (nptr >= zero.Length)
                            {
                                iter = 1000;
                                break;
                            }
                            zero[nptr] = temp;
                            err[nptr] = def;
                            d *= -1.0;
                            temp = i;
                            def = d * dif;
                            // Past nzz lobes, i is pushed beyond nfreq to end the scan.
                            if (++nptr > nzz)
                                i = nfreq + 1;
                        }
                    }
                    // The last grid point closes the final lobe, whose peak is recorded without a
                    // sign change.
                    if (i == nfreq)
                    {
                        zero[nptr] = temp;
                        err[nptr++] = def;
                    }
                }
                // While there are more than nmax + 2 lobes, the one with the smallest error is
                // removed and the rest shift down. Example: errors 0.3, 0.1 and 0.2 with room for
                // 2 drop the 0.1 lobe.
                while (nptr > nmax + 2)
                {
                    def = err[0];
                    for (temp = i = 0; i < nptr; i++)
                    {
                        if (err[i] <= def)
                        {
                            def = err[i];
                            temp = i;
                        }
                    }
                    i = temp;
                    for (j = i + 1; j < nptr; j++)
                    {
                        err[i] = err[j];
                        zero[i] = zero[j];
                        i++;
                    }
                    nptr--;
                }
                // Copies the surviving peaks into peak[1..] and reuses p for the largest peak
                // error. nz stays 1 only when every peak index is unchanged, which is the
                // convergence test that ends the loop.
                for (j = 0, nz = 1, i = 1, p = 0.0; j < nptr; j++)
                {
                    if (err[j] > p)
                        p = err[j];
                    if (peak[i] != zero[j])
                    {
                        nz = 0;
                        peak[i] = zero[j];
                    }
                    i++;
                }
                if (nz == 1)
                    iter = 1000;
            }
            // Packs f into a 2·nfreq real spectrum with zero imaginary parts, with f[nfreq] placed
            // in slot 1 as the packed layout requires. The inverse real FFT then yields an even
            // sequence. Its first nmax + 1 values, scaled by 1/nfreq, become a.
            for (i = j = 0; i < nfreq; i++)
            {
                g[j] = f[i];
                g[++j] = 0.0;
                j++;
            }
            g[1] = f[nfreq];
            FftReal(g, 2 * nfreq, -1);
            for (i = 0; i <= nmax; i++)
            {
                a[i] = g[i] / nfreq;
            }
        }
        /// <summary>
        /// Seeds Remez with nmax + 2 grid indices spread evenly over the grid points that have
        /// nonzero weight. Points whose error is weighted 0 are never chosen.
        /// </summary>
        public static void Remez2(double[] h, double[] w, int nfreq, double[] a, int nmax, ref double p, double[] f)
        {
            int i, ngrd, nbloc;
            double step, order;
            int[] bloc = new int[nmax + 3];
            for (i = ngrd = 0; i < nfreq; i++)
            {
                if (w[i] != 0.0)
                    ngrd++;
            }
            // order is the spacing between chosen indices, counted in nonzero-weight points. step
            // starts at 0.5, so the first nonzero-weight point is always chosen.
            order = (double)ngrd / (nmax + 1);
            for (i = ngrd = 0, nbloc = 1, step = 0.5; i < nfreq; i++)
            {
                if (w[i] != 0.0)
                {
                    ngrd++;
                    // Example: 10 nonzero-weight points and nmax = 1 give order 5. Picks fall at
                    // the 1st, 5th and 10th such points (step 0.5, 5.5, 10.5), three in all.
                    // bloc[0] stays unused to match Remez's 1-based peak.
                    if (nbloc <= (nmax + 2) && ngrd >= Math.Floor(step)) /*indexing diff*/
                    {
                        bloc[nbloc++] = i;/*indexing diff*/
                        step += order;
                    }
                }
            }
            Remez(h, w, nfreq, a, nmax, bloc, ref p, f);
        }
        /// <summary>
        /// Solves the n×n Toeplitz system Σ_j r[n−1+i−j]·x[j] = y[i] by Levinson-type recursion. r
        /// holds 2n − 1 entries with the diagonal at r[n−1]. g and h are 1-based forward and
        /// backward helper vectors, extended one order per pass. A zero leading minor raises
        /// DspLibraryException instead of dividing by zero.
        /// </summary>
        static void toeplz(double[] r, double[] x, double[] y, int n)
        {
            int i, j, m, n1;
            double svar, sxn, sgn, shn, sgd, xmu, ymu, sd;
            double[] g = new double[n + 1], h = new double[n + 1];

            if (r[-1 + n] == 0.0)
                throw new DspLibraryException("DSP Library: toeplz: (1) Singular Principal Minor");
            x[0] = y[0] / r[-1 + n]; /*indexing tweak*/
            // A 1×1 system needs only the diagonal division.
            if (n == 1)
                return;
            g[1] = r[-1 + n - 1] / r[-1 + n];
            h[1] = r[-1 + n + 1] / r[-1 + n];
            for (m = 1; m <= n; m++)
            {
                n1 = m + 1;
                sxn = -y[-1 + n1];
                sd = -r[-1 + n];
                for (j = 1; j <= m; j++)
                {
                    sxn += r[-1 + n + n1 - j] * x[-1 + j];
                    sd += r[-1 + n + n1 - j] * g[m - j + 1];
                }
                if (sd == 0.0)
                    throw new DspLibraryException("DSP Library: toeplz: (2) Singular Principal Minor");
                x[-1 + n1] = sxn / sd;
                for (j = 1; j <= m; j++)
                {
                    x[-1 + j] -= x[-1 + n1] * g[m - j + 1];
                }
                // Once x reaches full size, the helper vectors are not needed further.
                if (n1 == n)
                    return;
                sgn = -r[-1 + n - n1];
                shn = -r[-1 + n + n1];
                sgd = -r[-1 + n];
                for (j = 1; j <= m; j++)
                {
                    sgn += r[-1 + n + j - n1] * g[j];
                    shn += r[-1 + n + n1 - j] * h[j];
                    sgd += r[-1 + n + j - n1] * h[m - j + 1];
                }
                if (sd == 0.0 || sgd == 0.0)
                    throw new DspLibraryException("DSP Library: toeplz: (3) Singular Principal Minor");
                g[n1] = sgn / sgd;
                h[n1] = shn / sd;
                // Updates g and h from both ends toward the middle, pairing entries i and m + 1 −
                // i. The old values are held in temporaries because each new pair needs both old
                // entries.
                j = m;
                {
                    int sigh;
                    sigh = (m + 1) >> 1;
                    xmu = g[n1];
                    ymu = h[n1];
                    for (i = 1; i <= sigh; i++)
                    {
                        svar = g[i];
                        sd = g[j];
                        sgn = h[i];
                        shn = h[j];
                        g[i] = svar - xmu * shn;
                        g[j] = sd - xmu * sgn;
                        h[i] = sgn - ymu * sd;
                        h[j--] = shn - ymu * svar;
                    }
                }
            }
            throw new DspLibraryException("DSP Library: toeplz: Shouldn't get here.");
        }
        /// <summary>
        /// Least-squares fit of data sampled at x = x0 + j·dx to Σ_{m=0}^{terms−1} ans[m]·x^(p0+m),
        /// optionally weighted. The normal matrix Σ w·x^(2p0+i+j) is Hankel. Storing its power sums
        /// in reverse order in minvec, with rows reversed in rs, turns it into the Toeplitz form
        /// toeplz solves. Example: terms 2 and p0 0 return the intercept in ans[0] and the slope in
        /// ans[1].
        /// </summary>
        public static double[] PolyFit(double[] data, double x0, double dx, int terms, int p0, double[] weight)
        {
            double[] minvec = new double[2 * terms - 1];
            double[] ans = new double[terms];
            double[] rs = new double[terms];
            if (weight != null)
            {
                // Only the overlapping length of data and weight is used.
                int len = Math.Min(data.Length, weight.Length);
                // minvec[k] = Σ w·x^(2p0 + 2·terms − 2 − k), so index 2·terms − 2 holds the lowest
                // power and index 0 the highest.
                for (int pwr = p0 * 2, k = 2 * terms - 2; k >= 0; k--, pwr++)
                {
                    for (int j = 0; j < len; j++)
                    {
                        minvec[k] += weight[j] * Math.Pow(x0 + j * dx, pwr);
                    }
                }
                // rs[k] = Σ w·data·x^(p0 + terms − 1 − k), so row k of the system belongs to power
                // p0 + terms − 1 − k.
                for (int pwr = p0, k = terms - 1; k >= 0; k--, pwr++)
                {
                    for (int j = 0; j < len; j++)
                    {
                        rs[k] += weight[j] * data[j] * Math.Pow(x0 + j * dx, pwr);
                    }
                }
            }
            else
            {
                // A null weight gives every sample weight 1.
                int len = data.Length;
                for (int pwr = p0 * 2, k = 2 * terms - 2; k >= 0; k--, pwr++)
                {
                    for (int j = 0; j < len; j++)
                    {
                        minvec[k] += Math.Pow(x0 + j * dx, pwr);
                    }
                }
                for (int pwr = p0, k = terms - 1; k >= 0; k--, pwr++)
                {
                    for (int j = 0; j < len; j++)
                    {
                        rs[k] += data[j] * Math.Pow(x0 + j * dx, pwr);
                    }
                }
            }
            toeplz(minvec, ans, rs, terms);
            return ans;
        }
        /// <summary>
        /// LU decomposition in place by Crout's method, with partial pivoting on implicitly scaled
        /// rows. On return a holds U on and above the diagonal and L below it, with an implied unit
        /// diagonal, for the row-permuted matrix. indx[j] records the row swapped into position j,
        /// and d is +1 or −1 by swap parity. A row of zeros raises DspLibraryException.
        /// </summary>
        public static void Ludcmp(double[,] a, int n, int[] indx, out int d)
        {
            int i, imax = 0, j, k;
            double big, dum, sum, temp;
            double[] vv = new double[n];
            d = 1;
            for (i = 0; i < n; i++)
            {
                big = 0.0;
                for (j = 0; j < n; j++)
                    if ((temp = Math.Abs(a[i, j])) > big) big = temp;
                if (big == 0.0)
                    throw new DspLibraryException("DSP Library: Ludcmp: Singular Matrix");
                // vv is the inverse of each row's largest magnitude, so pivots are judged relative
                // to their own row rather than by absolute size.
                vv[i] = 1.0 / big;
            }
            for (j = 0; j < n; j++)
            {
                for (i = 0; i < j; i++)
                {
                    sum = a[i, j];
                    for (k = 0; k < i; k++) sum -= a[i, k] * a[k, j];
                    a[i, j] = sum;
                }
                big = 0.0;
                for (i = j; i < n; i++)
                {
                    sum = a[i, j];
                    for (k = 0; k < j; k++)
                        sum -= a[i, k] * a[k, j];
                    a[i, j] = sum;
                    if ((dum = vv[i] * Math.Abs(sum)) >= big)
                    {
                        big = dum;
                        imax = i;
                    }
                }
                if (j != imax)
                {
                    for (k = 0; k < n; k++)
                    {
                        dum = a[imax, k]; a[imax, k] = a[j, k]; a[j, k] = dum;
                    }
                    d = -d;
                    vv[imax] = vv[j];
                }
                indx[j] = imax;
                // A zero pivot is replaced by 1.0e-20 so the following division and Lubksb run on
                // finite values.
                if (a[j, j] == 0.0) a[j, j] = 1.0e-20;
                if (j != n - 1)
                {
                    dum = 1.0 / a[j, j];
                    for (i = j + 1; i < n; i++) a[i, j] *= dum;
                }
            }
        }
        /// <summary>
        /// Complex counterpart of the double Ludcmp with the same output layout. Mag() values drive
        /// the scaling and pivot choice, and d is the swap parity as a double.
        /// </summary>
        public static void Ludcmp(Complex[,] a, int n, int[] indx, out double d)

        {

            int i, imax = 0, j, k;

            double big, temp;

            Complex dum;

            double[] vv = new double[n];    /* vv stores the implicit scaling of each row. */

            d = 1.0;
            for (i = 0; i < n; i++)
            {        /* Loop over rows to get the implicit scaling info.*/

                big = 0.0;

                for (j = 0; j < n; j++)
                    if ((temp = a[i, j].Mag()) > big) big = temp;

                if (big == 0.0)
                {
                    throw new DspLibraryException("DSP Library: Ludcmp: Singular Matrix");
                }
                vv[i] = 1.0 / big;

            }

            for (j = 0; j < n; j++)
            {   /* This is the loop over columns of Crout's method. */

                for (i = 0; i < j; i++)
                {
                    Complex fum = a[i, j];
                    for (k = 0; k < i; k++)

                        fum -= (a[i, k] * a[k, j]);

                    a[i, j] = fum;

                }

                big = 0.0;

                for (i = j; i < n; i++)

                {

                    Complex fum = a[i, j];

                    for (k = 0; k < j; k++)

                        fum -= (a[i, k] * a[k, j]);

                    a[i, j] = fum;

                    if ((temp = vv[i] * fum.Mag()) >= big)
                    {

                        big = temp; imax = i;

                    }

                }

                if (j != imax)
                {        /* Do we need to interchange rows? */

                    for (k = 0; k < n; k++)

                    {

                        dum = a[imax, k]; a[imax, k] = a[j, k]; a[j, k] = dum;

                    }

                    d = -d;                 /* and change the parity of d. */

                    vv[imax] = vv[j];       /* also interchange the scale factor. */

                }

                indx[j] = imax;

                if (a[j, j].Mag() == 0.0) a[j, j] = (Complex)1.0e-20;

                if (j != n - 1)
                {          /* If the pivot element is zero the matrix is */

                    dum = 1.0 / a[j, j];      /* singular (at least to the precision of the */

                    for (i = j + 1; i < n; i++) a[i, j] *= dum;

                }/* algorithm). For some applications on singular matrices, it is desirable to substitute tiny (which is 1.0e-20). */

            }

        }

        /*
         * Performs forward and back substitution to solve for x in the linear equation A*x =
         * b. a and indx are the results from a previous invokation of Ludcmp. b[] on input is 
         * the array for the right side of the equation; upon return b contains the solution x.
         * Also int n is the size of the matrix a.
         */
        public static void Lubksb(Complex[,] a, int n, int[] indx, Complex[] b)

        {

            // ii marks the first nonzero entry of the permuted b. Until one appears, the forward
            // sums are skipped because their terms multiply zeros.
            int i, ii = -1, ip, j;

            Complex sum;

            for (i = 0; i < n; i++)
            {      /* The forward substitution loop.*/

                ip = indx[i];       /*indx returns a permutation vector of the rows of a.*/

                sum = b[ip];

                // Swapping as it goes applies indx's interchanges to b in the same order Ludcmp
                // made them.
                b[ip] = b[i];

                if (ii >= 0)

                    for (j = ii; j <= i - 1; j++)

                        sum -= (a[i, j] * b[j]);

                else if (sum.Mag() != 0.0)

                    ii = i;

                b[i] = sum;

            }

            for (i = n - 1; i >= 0; i--)
            {         /* This is the back-substitution loop*/

                sum = b[i];

                for (j = i + 1; j < n; j++)

                    sum -= (a[i, j] * b[j]);

                b[i] = sum / a[i, i];   /* Store a component of the solution to b */

            }

        }
        /// <summary>
        /// Real counterpart with the same contract. a and indx are only read, so one decomposition
        /// serves any number of right-hand sides.
        /// </summary>
        public static void Lubksb(double[,] a, int n, int[] indx, double[] b)
        {
            int i, ii = -1, ip, j;
            double sum;
            for (i = 0; i < n; i++)
            {                 /* The forward substitution loop.*/
                ip = indx[i];
                sum = b[ip];
                b[ip] = b[i];
                if (ii >= 0)
                    for (j = ii; j <= i - 1; j++)
                        sum -= a[i, j] * b[j];
                else if (sum != 0.0)
                    ii = i;
                b[i] = sum;
            }
            for (i = n - 1; i >= 0; i--)
            {            /* Backsubstitution loop.*/
                sum = b[i];
                for (j = i + 1; j < n; j++)
                    sum -= a[i, j] * b[j];
                b[i] = sum / a[i, i];      /* Store a component of the solution to b*/
            }
        }
        /// <summary>
        /// Rescales rows and their matching columns of the 1-based n×n matrix by powers of 2, so
        /// each row's off-diagonal sum comes within a factor of the radix of its column's sum. This
        /// is a similarity transform, so eigenvalues are unchanged, and scaling by powers of the
        /// radix adds no rounding. Row and column 0 are not touched, so a needs n + 1 in each
        /// dimension.
        /// </summary>
        private static void balanc(double[,] a, int n)
        {
            int last, j, i;
            double s, r, g, f, c, sqrdx;
            int radix = 2;             /* radix should be set to the machine's floating-point radix */

            sqrdx = radix * radix;

            last = 0;
            while (last == 0) {
                last = 1;
                for (i = 1; i <= n; i++) {
                    r = c = 0.0;
                    for (j = 1; j <= n; j++)
                        if (j != i) {
                            c += Math.Abs(a[j, i]);
                            r += Math.Abs(a[i, j]);
                        }
                    // Rows or columns with no off-diagonal magnitude are skipped.
                    if (c != 0.0 && r != 0.0) {
                        g = r / radix;
                        f = 1.0;
                        s = c + r;
                        // c tracks the column sum times f². After both loops c·f² lies between r/2
                        // and 2r, and (c + r)/f is the scaled sum c·f + r/f.
                        while (c < g) {
                            f *= radix;
                            c *= sqrdx;
                        }
                        g = r * radix;
                        while (c > g) {
                            f /= radix;
                            c /= sqrdx;
                        }
                        // The scaling is applied only if it cuts that sum by more than 5%. Any
                        // applied scaling forces another sweep.
                        if ((c + r) / f < 0.95 * s) {
                            last = 0;
                            g = 1.0 / f;
                            for (j = 1; j<= n; j++) a[i, j] *= g;
                            for (j = 1; j <= n; j++) a[j, i] *= f;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds all eigenvalues of a 1-based upper Hessenberg matrix by double-shift QR iteration,
        /// destroying a. wr[1..n] and wi[1..n] receive the real and imaginary parts, with each
        /// complex pair stored together, negative imaginary part first. An eigenvalue needing 60
        /// iterations raises DspLibraryException.
        /// </summary>
        private static void hqr(double[,] a, int n, double[] wr, double[] wi)
        {
            int nn, m, l, its, i, mmin;
            double z=0, y, x, w, v, u, t, s, r=0, q=0, p=0, anorm;
            anorm = Math.Abs(a[1, 1]);	/* Compute matrix norm for possible*/
            for (i = 2; i <= n; i++)	/* use in determining convergence.*/
                for (int j = i - 1; j <= n; j++)
                    anorm += Math.Abs(a[i, j]);
            nn=n;
            t=0.0;				/* Gets changed only by an exceptional shift.*/
            while (nn >= 1) {			
                its=0;
                do {
                    // Searches upward for a subdiagonal element that leaves s unchanged when added
                    // in floating point. Such an element splits the matrix, and l becomes the top
                    // of the active block.
                    for (l=nn;l>=2;l--) {			
                        s=Math.Abs(a[l - 1, l - 1]) + Math.Abs(a[l, l]);
                        if (s == 0.0) s=anorm;
                        if ((Math.Abs(a[l, l - 1]) + s) == s) break;
                    }
                    x=a[nn, nn];
                    if (l == nn) {		/* One root found.*/
                        // t adds back the exceptional shifts subtracted from the diagonal.
                        wr[nn] = x+t;
                        wi[nn--] = 0.0;
                    } 
                    else {
                        y=a[nn - 1, nn - 1];
                        w=a[nn, nn - 1] * a[nn - 1, nn];
                        if (l == nn - 1) {		/* Two roots found...*/
                            p=0.5 * (y - x);
                            q=p * p + w;
                            z=Math.Sqrt(Math.Abs(q));
                            x += t;
                            if (q >= 0.0) {		/* ...a real pair.*/
                                // z takes p's sign so p + z adds magnitudes and avoids
                                // cancellation. The second root, x − w/z, then follows from the
                                // product of the two roots.
                                z=p + Sign(z, p);
                                wr[nn - 1] = wr[nn] = x + z;
                                if (z != 0.0) wr[nn]=x - w / z;
                                wi[nn - 1] = wi[nn]=0.0;
                            } 
                            else {				/* ...a complex pair.*/
                                wr[nn - 1] = wr[nn] = x + p;
                                wi[nn - 1] = -(wi[nn] = z);
                            }
                            nn-=2;
                        } 
                        else {				/* No roots found. Continue iteration.*/

                            if (its == 60)
                            {
                                throw new DspLibraryException("DSP Library: HQR: Reached iteration limit");
                            }
                            // At 20 and 40 iterations an exceptional shift breaks a possible
                            // stall. The diagonal is shifted by x (remembered in t), and ad hoc
                            // values built from the last subdiagonals replace x, y and w.
                            if (its == 20 || its == 40) {
                                t += x;
                                for (i=1;i<=nn;i++) a[i, i] -= x;
                                s=Math.Abs(a[nn, nn - 1]) + Math.Abs(a[nn - 1, nn - 2]);
                                y=x=0.75 * s;
                                w = -0.4375 * s * s;
                            }		
                            ++its;
                            // Looks for two consecutive small subdiagonal elements where the
                            // double-shift sweep can start. p, q and r are normalised to keep them
                            // in range.
                            for (m=nn-2;m>=l;m--) {	
                                z=a[m, m];
                                r=x - z;
                                s=y - z;
                                p=(r * s - w) / a[m + 1, m] + a[m, m + 1];
                                q=a[m + 1, m + 1] - z - r - s;
                                r=a[m + 2, m + 1];
                                s=Math.Abs(p)+Math.Abs(q)+Math.Abs(r);
                                p /= s; q /= s; r /= s;
                                if (m == l) break;
                                u=Math.Abs(a[m, m - 1]) * (Math.Abs(q) + Math.Abs(r));
                                v=Math.Abs(p) * (Math.Abs(a[m - 1, m - 1]) + Math.Abs(z) + Math.Abs(a[m + 1, m + 1]));
                                if ((u+v) == v) break;
                            }
                            // Zeroes the positions two and three below the diagonal that the sweep
                            // fills as its bulge.
                            for (i=m+2;i<=nn;i++) {
                                a[i, i - 2]=0.0;
                                if (i != (m + 2)) a[i, i - 3]=0.0;
                            }
                            // Chases the bulge down with Householder reflectors built from p, q
                            // and r, applied to rows k..k+2 and then to columns. At k = nn − 1
                            // only two rows and columns take part.
                            for (int k=m;k<=nn-1;k++) {
                                if (k != m) {		
                                    p=a[k, k - 1];
                                    q=a[k + 1, k - 1];
                                    r=0.0;
                                    if (k != nn-1) r=a[k + 2, k - 1];
                                    if ((x=Math.Abs(p)+Math.Abs(q)+Math.Abs(r)) != 0.0) {
                                        p /= x;			
                                        q /= x;		
                                        r /= x;		
                                    }
                                }
                                if ((s=Sign(Math.Sqrt(p * p + q * q + r * r),p)) != 0.0) {
                                    if (k == m) {
                                        if (l != m) {
                                            a[k, k - 1] = -a[k, k - 1];
                                        }
                                    }
                                    else
                                        a[k, k - 1] = -s * x;
                                    p += s;					
                                    x=p / s;			
                                    y=q / s;			
                                    z=r / s;			
                                    q /= p;					
                                    r /= p;			
                                    for (int j=k;j<=nn;j++) {			
                                        p=a[k, j] + q * a[k + 1, j];
                                        if (k != nn-1) {
                                            p += r * a[k + 2, j];
                                            a[k + 2, j] -= p * z;
                                        }
                                        a[k + 1, j] -= p * y;
                                        a[k, j] -= p * x;
                                    }
                                    mmin = nn < k+3 ? nn : k + 3;
                                    for (i=l;i<=mmin;i++) {			
                                        p=x * a[i, k] + y * a[i, k + 1];
                                        if (k != nn-1) {
                                            p += z * a[i, k + 2];
                                            a[i, k + 2] -= p * r;	
                                        }
                                        a[i, k + 1] -= p * q;
                                        a[i, k] -= p;
                                    }
                                }
                            }
                        }
                    } 
                } while (l < nn-1);

            }
        }
        /// <summary>
        /// Magnitude of a with the sign of b; b = 0 counts as positive.
        /// </summary>
        static double Sign(double a, double b)
        {
            return b >= 0.0 ? Math.Abs(a) : -Math.Abs(a);
        }

        /// <summary>
        /// Finds the m roots of the real polynomial a[0] + a[1]x + … + a[m]x^m as the eigenvalues
        /// of its companion matrix. They are written to roots[1..m], sorted by increasing real
        /// part, and a[m] must be nonzero. Example: a = {−2, −1, 1} gives the matrix [[1, 2], [1,
        /// 0]] with eigenvalues 2 and −1, stored as roots[1] = −1 and roots[2] = 2.
        /// </summary>
        public static void ZrootsHqr(double[] a, int m, Complex[] roots)
        {
            int i, j;
            int n = m;
            double[,] hess = new double[n + 1, n + 1];
            double[] wr = new double[a.Length];
            double[] wi = new double[a.Length];
            if (a[m] == 0.0)
                throw new DspLibraryException("DSP Library: ZrootsHrq: Bad parameter");
            // Row 1 holds −a[m−j]/a[m] and the subdiagonal holds ones, so the matrix's
            // characteristic polynomial is a divided by a[m].
            for (j = 1; j <= m; j++) {            /* Construct the Matrix*/
                hess[1, j] = -a[m - j] / a[m];
                for (i = 2; i <= m; i++) hess[i, j] = 0.0;
                if (j != m) hess[j + 1, j] = 1.0;
            }
            balanc(hess, m);                    /* Balance it.*/
            hqr(hess, m, wr, wi);               /* Find its eigenvalues*/

            // Insertion sort keyed on wr. Ties keep their order, so a complex pair keeps its
            // negative imaginary part first.
            for (j = 2; j <= m; j++) {          /* Sort and copy results to roots[ ].*/
                double tempr = wr[j], tempi = wi[j];
		        for (i = j - 1; i >= 1; i--) {
                    if (wr[i] <= tempr) break;
                    wr[i + 1] = wr[i];
                    wi[i + 1] = wi[i];
                }
                wr[i + 1] = tempr;
                wi[i + 1] = tempi;
            }
            for (i = 1; i <= m; i++) {
                roots[i].re = wr[i];
                roots[i].im = wi[i];
            }
        }
        /// <summary>
        /// Divides u (degree uDegree, lowest coefficient first) by v (degree vDegree). The quotient
        /// goes to q[0..n−nv] and the remainder to r[0..nv−1]; both arrays need n + 1 entries.
        /// Example: u = {−1, 0, 1} and v = {−1, 1} give q = {1, 1, 0} and r = {0, 0, 0}, that is x²
        /// − 1 = (x + 1)(x − 1).
        /// </summary>
        public static void Poldiv(double[] u, int uDegree, double[] v, int vDegree, ref double[] q, ref double[] r)
        {
	        int k,j;
 
	        int n=uDegree, nv=vDegree; 
            for (j = 0; j <= n; j++) 
	        { 
		        r[j] = u[j]; 
		        q[j] = 0.0; 
	        } 
	        for (k=n-nv;k>=0;k--) 
	        { 
		        q[k] = r[nv + k] / v[nv]; 
		        for (j=nv+k - 1;j>=k;j--) 
			        r[j] = r[j] - q[k] * v[j-k]; 
	        } 
	        // The division loop never updates the leading remainder slots it consumes, so they are
	        // cleared here.
	        for (j=nv;j<=n;j++) 
		        r[j] = 0.0; 
        }

        /// <summary>
        /// Refines b and c in place by Bairstow-style Newton steps so that x² + b·x + c divides p
        /// (degree n, lowest coefficient first), starting from the caller's guess. It stops when
        /// both changes are within eps of the new values or the values fall below 1e-6. It raises
        /// DspLibraryException after 20 passes.
        /// </summary>
        public static void qroot(double[] p, int n, ref double b, ref double c, double eps)
        {
	        int iter;
 
	        const int ITMAX = 20;
 
	        double sc,sb,s,rc,rb,r,dv,delc,delb;

            double[] q, qq;
            double[] poldiv_rem;
 
	        poldiv_rem=new double[n+1];
	        q=new double[n+1];
	        qq=new double[n+1];
 
	        double[] d = new double[3];
 
	        d[2]=1.0; 
 
	        for (iter=1; iter <= ITMAX;iter++) 
	        { 
		        d[1]=b; 
		        d[0]=c; 

                // Poldiv's fifth argument receives the quotient and its sixth the remainder. Here
                // poldiv_rem holds the quotient and q the remainder r·x + s.
                Poldiv(p, n, d, 2, ref poldiv_rem, ref q); 
		        s=q[0];
		        r=q[1];

                // Dividing that quotient by the same quadratic gives, in q, the terms that form
                // the partial derivatives of r and s with respect to b and c.
                Poldiv(poldiv_rem, n - 1, d, 2, ref qq, ref q); 

                sb = -c*(rc=-q[1]); 
                rb = -b*rc + (sc = -q[0]);

                // Solves the 2×2 Newton system for delb and delc by Cramer's rule; dv is the
                // inverse determinant.
                dv=1.0/(sb*rc - sc*rb);
		        delb = ( r*sc - s*rc)*dv;
		        delc = (-r*sb + s*rb)*dv; 
		        b = b+delb;
		        c = c+delc;

		        if ((Math.Abs(delb) <= eps*Math.Abs(b) || Math.Abs(b) < 1e-6) && 
			        (Math.Abs(delc) <= eps*Math.Abs(c) || Math.Abs(c) < 1e-6))
			        return; 
	        }

            throw new DspLibraryException("DSP Library: QRoot: Reached iteration limit.");
        }
        /// <summary>
        /// Moves x toward a root of the complex polynomial a[0..m], where a[k] multiplies x^k,
        /// using Laguerre steps; its reports the iteration reached. It returns when the value is
        /// within a rounding bound or a step no longer changes x. It raises DspLibraryException
        /// after 8000 iterations.
        /// </summary>
        public static void Laguerre(Complex[] a, int m, ref Complex x, out int its)
        {
            const int MR=1000;
	        int j;
	        Complex x1,sq,d,n1,n2;
	            const int MAXIT=8000;
           
	        // At those iterations j/MR runs from 1 to 8, within the table's nine entries.
	        double[] frac = {0.0,0.5,0.25,0.75,0.13,0.38,0.62,0.88,1.0}; 
            for (j = 1; j <= MAXIT; j++) 
	        { 
		        its=j; 
		        d=a[m];						/* loop over iterations up to allowed maximum */  
		        double err = d.Mag();
		        Complex p = new Complex(0, 0);
		        Complex pp = p;
                double absx = x.Mag();
		        // Horner pass: d ends as the polynomial value, pp as its first derivative and p as
		        // half its second derivative. err accumulates a bound on the rounding in d.
		        for (int k=m-1;k>=0;k--) 
		        { 
			        p = x*p + pp;
			        pp = x*pp + d;
			        d = x*d + a[k];
			        err = d.Mag() + absx * err;
		        } 
		        err *= 1.0e-15;
		        // A value at or below 1e-15 times that bound cannot be told from zero, so x is
		        // taken as the root.
		        if (d.Mag() <= err) return;	/* we are on the root */ 
                // g = P′/P and h = g² − P″/P, computed as 2·p/d because p is half of P″. The step
                // is m/(g ± √((m−1)(m·h − g²))).
                Complex g = pp / d;
                Complex g2 = g*g;
                Complex h = g2 - 2.0 * p / d;
                sq = Complex.Sqrt((double)(m-1) * ((double)m * h - g2));
                n1 = g + sq;
                n2 = g - sq;
                /* Choose denominator larger in magnitude. */
                double n1mag = n1.Mag();
                double n2mag = n2.Mag();
                if (n1mag < n2mag)
                    n1 = n2;
                // If both denominators are zero, the step falls back to (1 + |x|)·(cos j + i·sin
                // j): a size scaled to x, in a direction that changes every iteration. Exp(Log(1 +
                // absx)) equals 1 + absx.
                Complex Denom = System.Math.Max(n1mag, n2mag) > 0.0 ? 
                    new Complex((double)m, 0)/(n1) : 
                    System.Math.Exp(System.Math.Log(1 + absx)) * new Complex(
                        System.Math.Cos((double)j), System.Math.Sin((double)j));

		        x1=x-Denom; 
                // The comparison is exact: once rounding stops x from moving, no further progress
                // is possible.
                if (x.re == x1.re && x.im == x1.im) return; /* Converged. */
		        // Every MR-th pass takes a fractional step, frac[j/MR], to break a limit cycle; the
		        // other passes take the full step.
		        if (j%MR != 0) 
			        x=x1; 
		        else 
			        x=x-frac[j/MR]*Denom;
	        } 
            throw new DspLibraryException("DSP Library: Laguerre: Reached iteration limit.");
        }
        /// <summary>
        /// Finds the m roots of the complex polynomial a[0..m] with Laguerre steps from 0,
        /// deflating after each root so the next search runs on the quotient. Results go to
        /// roots[1..m], sorted by real part. a keeps its values because deflation assigns only into
        /// the clone.
        /// </summary>
        public static void Zroots(Complex[] a, int m, Complex[] roots, bool polish)
        {
            const double EPS=2e-6;

	        int	j,its;
	        Complex	x,b,c;

	        Complex[] ad = (Complex[])a.Clone();
	        for (j=m;j>=1;j--) 
	        { 
		        x = new Complex(0, 0); 
		        Laguerre(ad,j,ref x,out its); 
                // An imaginary part within 2·EPS of the real part's magnitude is set to zero, and
                // the root is treated as real.
                if (Math.Abs(x.im) <= 2.0 * EPS * Math.Abs(x.re)) x.im = 0.0;
                roots[j] = x;
		        // Synthetic division by (z − x) turns ad[0..j−1] into the degree j−1 quotient and
		        // drops the final b, the remainder. Example: z² − 1 with x = 1 leaves ad = {1, 1},
		        // that is z + 1.
		        b=ad[j]; 

                for (int k = j - 1; k >= 0; k--)
                {
			        c=ad[k];
			        ad[k]=b; 
			        b=x*b+c; 
		        } 
	        } 

	        // Polishing reruns Laguerre on the full polynomial from each deflated root, removing
	        // error that the deflation steps accumulated.
	        if (polish) 
		        for (j=1;j<=m;j++) 
                    Laguerre(a, m, ref roots[j], out its);

	        // Insertion sort of roots[1..m] by real part.
	        for (j=2;j<=m;j++) 
	        { 
                x = roots[j];
		        int k;
		        for (k=j-1;k>=1;k--) 
		        {
                    if (roots[k].re <= x.re) break;
			        roots[k + 1] = roots[k];
                }
		        roots[k + 1] = x;
	        } 
        }
        /// <summary>
        /// Rotates each complex pair of a packed real spectrum by −i·p·π/len radians at bin i. This
        /// is a linear phase whose slope matches a shift of p samples in a 2·len-sample signal.
        /// </summary>
        public static void ApplyPhaseRamp(double[] data, int len, double p)
        {
	        p *= Math.PI / len;
            ApplyPhaseRamp(data, len, Math.Cos(p), -Math.Sin(p));
        }
        // dxr and dxq are the cos & sin of the phase index per frequency in PI units.
        public static void ApplyPhaseRamp(double[] data, int len, double dxr, double dxq)
        {
	        // a + i·b tracks (dxr + i·dxq)^i by repeated multiplication, so no bin needs a trig
	        // call. The loop starts at bin 1, leaving data[0] and data[1] unchanged.
	        double a = 1.0, b = 0.0;
            for (int i = 1; i < len; ++i)
            {
                double temp;
		        a = (temp = a) * dxr - b * dxq;
		        b = temp * dxq + b * dxr;
		        int j = 2 * i, k = j + 1;
		        temp = data[j];
		        // Complex multiply of the pair (data[j], data[k]) by a + i·b, with the old real
		        // part kept in temp.
		        data[j] = data[j] * a - data[k] * b;
		        data[k] = temp * b + data[k] * a;
	        }
        }
    }  // end class Dsp

} // end namespace
