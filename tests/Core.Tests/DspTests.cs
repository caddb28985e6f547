/*
 * Checks the DSP library routines against results worked out by hand. The routines covered are
 * spectra and windows, equiripple design, FIR and IIR magnitude, polynomial fits and roots, ladder
 * synthesis, resampling, minimisation, polynomials over GF(2), the Hilbert minimum-phase step and
 * interpolation. Each test builds its own input and compares the result with a closed form or an
 * identity, so the tests share no state. WriteDataToFile is the only call here that touches the
 * disk, and its test deletes the folder it reads from afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Agilent.ModularInstruments.Core.DspLib;
using Xunit;
using Toolbox = Agilent.ModularInstruments.Core.DspToolbox.DspToolbox;

namespace Core.Tests
{
    public class DspTests
    {
        [Fact]
        public void SpectrumOfUnitCosineReadsMinus6dBAtItsBin()
        {
            // Eight whole cycles in 64 samples put the cosine exactly on bin 8, so no energy leaks
            // into other bins and bin 3 holds only rounding noise, hence the -200 dB bound. A unit
            // cosine splits into two half-amplitude lines, and 20·log10(0.5) = -6.0206 dB.
            int n = 64;
            double[] x = new double[n];
            for (int i = 0; i < n; i++)
                x[i] = Math.Cos(2 * Math.PI * 8 * i / n);
            double[] w = Dsp.Window(n, 0, 0, 1.0);
            double[] s = Dsp.Spectrum(x, w);
            Assert.Equal(-6.0206, s[8], 3);
            Assert.True(s[3] < -200);
        }

        [Fact]
        public void Remez2GivesEquirippleLowPassWhoseTapsGiveTheFit()
        {
            // The grid has 65 points from 0 to π. Points 0 to 16 are the passband and 26 to 64 the
            // stopband. Points 17 to 25 carry zero weight, so the fit ignores that transition
            // band. nmax = 12 gives 13 cosine coefficients in a.
            int nfreq = 64, nmax = 12;
            double[] h = new double[nfreq + 1], w = new double[nfreq + 1], f = new double[nfreq + 1];
            double[] a = new double[nmax + 1];
            for (int i = 0; i <= nfreq; i++)
            {
                h[i] = i <= 16 ? 1 : 0;
                w[i] = i <= 16 || i >= 26 ? 1 : 0;
            }
            // p comes back as the signed ripple deviation, so only its size is checked, and it
            // must lie between 1e-4 and 0.1.
            double p = 0;
            Dsp.Remez2(h, w, nfreq, a, nmax, ref p, f);
            Assert.InRange(Math.Abs(p), 1e-4, 0.1);
            // Each grid point gets two checks. The response f that Remez2 reports must be rebuilt
            // from the taps to six places. Wherever the weight is non-zero, the error from h must
            // stay within |p| plus a 1e-6 slack.
            for (int i = 0; i <= nfreq; i++)
            {
                // a holds the taps of a symmetric FIR: a0 + 2*sum(a_k cos(k w)).
                double sum = a[0];
                for (int k = 1; k <= nmax; k++)
                    sum += 2 * a[k] * Math.Cos(k * Math.PI * i / nfreq);
                Assert.Equal(f[i], sum, 6);
                if (w[i] != 0)
                    Assert.True(Math.Abs(h[i] - f[i]) <= Math.Abs(p) + 1e-6);
            }
        }

        [Fact]
        public void FirAndIirResponsesAndWindows()
        {
            // Three points from 0 to 0.5 cycles per sample on the two-tap average, whose magnitude
            // is |cos(ω/2)|: ω = 0 gives 1, ω = π/2 gives √0.5, ω = π gives 0.
            double[] mag = Dsp.FirRespMag(3, 0, 0.5, new double[] { 0.5, 0.5 });
            Assert.Equal(1.0, mag[0], 9);
            Assert.Equal(Math.Sqrt(0.5), mag[1], 9);
            Assert.Equal(0.0, mag[2], 9);

            // num = 1 and den = 1 - 0.5 z^-1 make a one-pole filter. At DC (z = 1) the gain is
            // 1/0.5 = 2, and at z = -1 it is 1/1.5. The length of iir sets the two points.
            Poly num = new Poly(0), den = new Poly(1);
            num.Coef[0] = 1;
            den.Coef[0] = 1;
            den.Coef[1] = -0.5;
            double[] iir = new double[2];
            Dsp.IirRespMag(iir, 0, 0.5, num, den);
            Assert.Equal(2.0, iir[0], 9);
            Assert.Equal(1 / 1.5, iir[1], 9);

            // Window type 1 on 8 points is scaled to sum 1. It starts at 0, is symmetric about
            // index 4 (hann[1] equals hann[7]) and peaks there.
            double[] hann = Dsp.Window(8, 1, 0, 1.0);
            double sum = 0;
            foreach (double v in hann)
                sum += v;
            Assert.Equal(1.0, sum, 12);
            Assert.Equal(0.0, hann[0], 12);
            Assert.Equal(hann[1], hann[7], 12);
            Assert.True(hann[4] > hann[3] && hann[4] > hann[5]);
        }

        [Fact]
        public void PolyFitRecoversQuadratic()
        {
            // These are samples of 2 - 3x + 0.5x² at x = 1, 1.5, ..., 5.5. PolyFit gets the first
            // x and the step 0.5, and returns three coefficients, constant term first.
            double[] data = new double[10];
            for (int j = 0; j < 10; j++)
            {
                double x = 1 + 0.5 * j;
                data[j] = 2 - 3 * x + 0.5 * x * x;
            }
            double[] c = Dsp.PolyFit(data, 1, 0.5, 3, 0, null);
            Assert.Equal(2, c[0], 8);
            Assert.Equal(-3, c[1], 8);
            Assert.Equal(0.5, c[2], 8);

            // Here the x values are passed explicitly and need not be evenly spaced; degree 2
            // gives three coefficients.
            double[] xs = { -2, -1, 0.5, 3, 4 };
            double[] ys = new double[xs.Length];
            for (int j = 0; j < xs.Length; j++)
                ys[j] = 2 - 3 * xs[j] + 0.5 * xs[j] * xs[j];
            double[] t = Toolbox.PolyFit(xs, ys, 2);
            Assert.Equal(2, t[0], 8);
            Assert.Equal(-3, t[1], 8);
            Assert.Equal(0.5, t[2], 8);
        }

        [Fact]
        public void RootsOfPolynomials()
        {
            // (x^2+3x+2)(x^2+x+5) = x^4+4x^3+10x^2+17x+10
            double[] p = { 10, 17, 10, 4, 1 };
            // Coefficients in p run from the constant term up. qroot refines the guess x² + 2.9x +
            // 2.1, by ref, into the exact factor x² + 3x + 2.
            double b = 2.9, c = 2.1;
            Dsp.qroot(p, 4, ref b, ref c, 1e-12);
            Assert.Equal(3, b, 8);
            Assert.Equal(2, c, 8);

            // The roots fill indices 1 to 4. Each becomes one sortable key: real part plus
            // 10·|imaginary part|. The conjugate pair of x² + x + 5, -0.5 ± i√4.75, then gives two
            // equal keys that sort after -2 and -1.
            Complex[] roots = new Complex[5];
            Dsp.ZrootsHqr(p, 4, roots);
            double[] re = new double[4];
            for (int i = 1; i <= 4; i++)
                re[i - 1] = Math.Round(roots[i].re, 6) + Math.Abs(Math.Round(roots[i].im, 6)) * 10;
            Array.Sort(re);
            Assert.Equal(new[] { -2.0, -1.0, -0.5 + 10 * Math.Sqrt(4.75), -0.5 + 10 * Math.Sqrt(4.75) }, re, new RoundedComparer());

            // Poly.Roots keeps the roots with a negative real part too: (x-1)(x-2)(x+3)
            Poly q = new Poly(3);
            // x³ - 7x + 6 = (x - 1)(x - 2)(x + 3). The result has one entry more than the degree:
            // the first has real part 1, and the three roots follow it.
            q.Coef[0] = 6; q.Coef[1] = -7; q.Coef[2] = 0; q.Coef[3] = 1;
            Complex[] r = q.Roots();
            Assert.Equal(4, r.Length);
            Assert.Equal(1, r[0].re);
            Assert.Equal(new[] { -3.0, 1.0, 2.0 }, r.Skip(1).Select(x => Math.Round(x.re, 8)).OrderBy(x => x));

            // Laguerre moves from its first pass: x^2 - 4 from 1 reaches 2 in a few passes.
            Complex start = new Complex(1, 0);
            // Coefficients are constant first: -4 + 0x + x². Laguerre moves start by ref and
            // reports its iteration count in its.
            Dsp.Laguerre(new[] { new Complex(-4, 0), new Complex(0, 0), new Complex(1, 0) }, 2, ref start, out int its);
            Assert.Equal(2, start.re, 12);
            Assert.True(its < 20, its.ToString());
        }

        [Fact]
        public void LadderSynthesisRealisesTheRequestedPole()
        {
            Complex[] ef = { new Complex(1, 0), new Complex(-1, 0) };
            Complex[] pf = { new Complex(1, 0) };
            string top = "";
            long zsel = 0, rsel = 0;
            Filt.Comp[] net = Filt.LadderSynth(ef, pf, 50, 0.5, ref top, ref zsel, ref rsel, 0, 1, 0, new double[8]);
            Poly[] tf = Filt.XferFn(net, 1, 1);
            // The network's pole is the requested one, at s = -1.
            Assert.Equal(-1.0, -tf[1].Coef[0] / tf[1].Coef[1], 9);
            double[] mag = Filt.MagResp(ef, pf, 0, 0, 0, 1, 2);
            // -10·log10(2) ≈ -3.0103 dB is the half-power level.
            Assert.Equal(-10 * Math.Log10(2), mag[1], 9);

            // A 2nd-order Butterworth ladder at gain 0.5 keeps its poles: s^2 + 1.414s + 1.
            double h = Math.Sqrt(0.5);
            ef = new[] { new Complex(1, 0), new Complex(-h, h), new Complex(-h, -h) };
            net = Filt.LadderSynth(ef, new[] { new Complex(1, 0) }, 50, 0.5, ref top, ref zsel, ref rsel, 0, 1, 0, new double[8]);
            Poly den = Filt.XferFn(net, 1, 1)[1];
            // Dividing by the s² coefficient makes the denominator monic before it is compared
            // with s² + √2·s + 1.
            Assert.Equal(1.0, den.Coef[0] / den.Coef[2], 9);
            Assert.Equal(Math.Sqrt(2), den.Coef[1] / den.Coef[2], 9);
            // At DC the series inductor shorts and the shunt capacitor opens: the transducer
            // gain is 4 Rs Rl / (Rs + Rl)^2 between the source and load resistors.
            double rs = net.First(c => c.rlc == 1).val, rl = net.Last(c => c.rlc == 1).val;
            Assert.Equal(0.5, 4 * rs * rl / ((rs + rl) * (rs + rl)), 9);
        }

        [Fact]
        public void ResamplersFollowASlowSine()
        {
            int n = 400;
            double f = 0.02;
            double[] x = new double[n];
            for (int i = 0; i < n; i++)
                x[i] = Math.Sin(2 * Math.PI * f * i);
            foreach (bool nyquist in new[] { false, true })
            {
                // Ratio 0.5 asks for two outputs per input, so 400 inputs could give 800, but y
                // holds 600 and iy stops at its end. ix, iy and t are updated by ref so a further
                // block could continue from them.
                double[] y = new double[600];
                int ix = 0, iy = 0;
                double t = 0;
                if (nyquist)
                    new ResamplerNyquist().Resample(x, y, ref ix, ref iy, ref t, 0.5, true);
                else
                    new Resampler().Resample(x, y, ref ix, ref iy, ref t, 0.5, true);
                Assert.Equal(600, iy);
                // Upsampled by two: after the filters' delay, y follows the sine at half steps.
                double best = double.MaxValue;
                // The filter latency is not known, so delays are tried in half-sample steps up to
                // 80 and the best fit is kept. Only k ≥ 300 is checked, which skips the start-up
                // transient; output k sits at input time 0.5·k.
                for (double delay = 0; delay < 80; delay += 0.5)
                {
                    double err = 0;
                    for (int k = 300; k < 600; k++)
                        err = Math.Max(err, Math.Abs(y[k] - Math.Sin(2 * Math.PI * f * (k * 0.5 - delay))));
                    best = Math.Min(best, err);
                }
                Assert.True(best < 0.01, "resampling error " + best);
            }
        }

        [Fact]
        public void OptimizerFindsMinimumOfBowl()
        {
            double[] v = { 0, 0 };
            // The bowl's minimum is 3 at (1, -2). Minimize returns that cost and moves v there by
            // ref. The callback's second argument is not used.
            double cost = Optimizer.Minimize((x, k) => (x[0] - 1) * (x[0] - 1) + (x[1] + 2) * (x[1] + 2) + 3, ref v, null, 1.0, null, 1e-12);
            Assert.Equal(3, cost, 6);
            Assert.Equal(1, v[0], 3);
            Assert.Equal(-2, v[1], 3);

            double[] x = { 0 };
            Assert.Equal(1, Optimizer.Minimize((u, k) => (u[0] - 2) * (u[0] - 2) + 1, ref x, null, 1.0, null, 1e-12), 6);
            Assert.Equal(2, x[0], 3);
        }

        [Fact]
        public void BinaryPolynomialsOverGF2()
        {
            // x^4+x+1 is irreducible; x^4+x^2+1 = (x^2+x+1)^2 is not.
            Assert.True(BinPoly.Irreducable(0x13UL));
            Assert.False(BinPoly.Irreducable(0x15UL));
            // x+1 is irreducible; x^8+1 = (x+1)^8 is not; x^8+x^4+x^3+x+1 is.
            Assert.True(BinPoly.Irreducable(0x3UL));
            Assert.True(BinPoly.Irreducable((UIntArb)3));
            Assert.False(BinPoly.Irreducable(0x101UL));
            Assert.True(BinPoly.Irreducable(0x11BUL));
            // x · x³ = x⁴, and x⁴ modulo x⁴ + x + 1 is x + 1 = 3.
            Assert.Equal(3UL, BinPoly.Mult(2UL, 8UL, 0x13UL));
            // 0x7 ^ 0xE = 0x9, which is x³ + 1 = (x + 1)(x² + x + 1). Its gcd with (x² + x + 1)²
            // is therefore x² + x + 1 = 7.
            Assert.Equal(7UL, BinPoly.Gcd(0x15UL, 0x7UL ^ (0x7UL << 1)));

            // The same over arbitrary precision: x^127+x+1 is irreducible.
            UIntArb big = (UIntArb)1 << 127;
            big = big ^ (UIntArb)3;
            Assert.Equal(127, big.Degree());
            Assert.True(BinPoly.Irreducable(big));
            // x^127 modulo x^127 + x + 1 leaves x + 1 = 3.
            Assert.True(BinPoly.Mod((UIntArb)1 << 127, big) == (UIntArb)3);
            Assert.True(new UIntArb("0") == 0);
            Assert.Equal("0", new UIntArb("0").ToString());

            // Shifting out every stored bit leaves zero, null compares without a throw, and a
            // clone has its own words.
            Assert.True(((UIntArb)5 >> 64) == 0);
            Assert.True((big >> 200) == 0);
            UIntArb none = null;
            Assert.True(none == null);
            Assert.True(big != null && null != big);
            // big's lowest word holds 3 from its x + 1 term, and zeroing the copy's word must
            // leave that unchanged.
            UIntArb copy = big.Clone();
            copy.mArray[0] = 0;
            Assert.Equal(3UL, big.mArray[0]);
        }

        [Fact]
        public void HilbertGivesMinimumPhaseOfOnePoleFilter()
        {
            // 1 - a·e^(-jω) has real part 1 - a·cos ω and imaginary part a·sin ω. db is the log
            // magnitude of its inverse, the one-pole filter, and phase is that filter's phase in
            // cycles. Hilbert must return db unchanged in re and the minimum phase in im to three
            // places.
            double a = 0.5;
            int m = 33;
            double[] db = new double[m];
            double[] phase = new double[m];
            for (int k = 0; k < m; k++)
            {
                double wk = Math.PI * k / (m - 1);
                double re = 1 - a * Math.Cos(wk), im = a * Math.Sin(wk);
                db[k] = -10 * Math.Log10(re * re + im * im);
                phase[k] = -Math.Atan2(im, re) / (2 * Math.PI);
            }
            Complex[] h = Toolbox.Hilbert(db, 1024);
            for (int k = 0; k < m; k++)
            {
                Assert.Equal(db[k], h[k].re);
                Assert.Equal(phase[k], h[k].im, 3);
            }
        }

        [Fact]
        public void InterpolateIsExactForCubic()
        {
            // i³ - 2i is a cubic, so order-3 interpolation is exact. At 5.4 it gives 157.464 -
            // 10.8 = 146.664, and at 8.5 it gives 614.125 - 17 = 597.125.
            double[] s = new double[10];
            for (int i = 0; i < 10; i++)
                s[i] = i * i * i - 2 * i;
            Assert.Equal(5.4 * 5.4 * 5.4 - 10.8, Toolbox.Interpolate(s, 5.4, 3), 9);
            Complex[] c = new Complex[10];
            for (int i = 0; i < 10; i++)
                c[i] = new Complex(s[i], -s[i]);
            Complex v = Toolbox.Interpolate(c, 8.5, 3);
            Assert.Equal(8.5 * 8.5 * 8.5 - 17, v.re, 9);
            Assert.Equal(-v.re, v.im, 9);
        }

        [Fact]
        public void WriteDataToFileWritesInsideTheFolderItMakes()
        {
            // WriteDataToFile takes only a file name, so the values are read back from this
            // folder, one per line, with -2.0 printed as "-2". The finally block removes the
            // folder and its contents even when the check fails.
            string folder = @"C:\tmp";
            try
            {
                Toolbox.WriteDataToFile("d.txt", new[] { 1.5, -2.0 });
                Assert.Equal(new[] { "1.5", "-2" }, File.ReadAllLines(Path.Combine(folder, "d.txt")));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private class RoundedComparer : System.Collections.Generic.IEqualityComparer<double>
        {
            /// <summary>
            /// Sequences are compared within 1e-5. Every value hashes to 0, so hashing never
            /// separates values that the tolerance would match.
            /// </summary>
            public bool Equals(double x, double y) { return Math.Abs(x - y) < 1e-5; }
            public int GetHashCode(double x) { return 0; }
        }
    }
}
