/*
 * Changes the sample rate of a real or complex stream. Each input sample is pushed into a 49-entry
 * delay line and filtered by a symmetric FIR filter, and the result goes into an 11-sample
 * history. Each output is a weighted sum of that history, with weights read from a shared
 * tabulated kernel at the fractional position t. The caller advances t by dt for every output, and
 * t moves past 1.0 when an input is consumed. The ix, iy and t arguments are passed by reference,
 * so a stream can continue across buffers, and rst clears the history.
 */
namespace Agilent.ModularInstruments.Core.DspLib
{
    using System;

    public class Resampler {
        /// <summary>
        /// The filter is odd-length and symmetric, so mTap holds only 25 values: 24 mirrored pairs
        /// plus the centre tap.
        /// </summary>
        const int NTAP = 49; // [7, 1n, 3]
        readonly double[] mC;

        const int TLEN = 11; // [5, 1n ]
        readonly double[] mS;

        /// <summary>
        /// Holds 128 kernel positions per input interval across 11 history samples, so 128 × 11 =
        /// 1408.
        /// </summary>
        const int NTAB = 1408; // NSAMP * TLEN
        /// <summary>
        /// Shared by all instances and filled by whichever constructor runs first. The null check
        /// and the filling run under mInitLock.
        /// </summary>
        static double[] mQ;
        static double[] mDq;
        static double[] mDdq;
        static readonly object mInitLock = new object();
        const int NSAMP = 128;

        readonly Complex[] mCi;
        readonly Complex[] mSi;

        public Resampler() {
            mC = new double[NTAP];
            mS = new double[TLEN];
            mCi = new Complex[NTAP];
            mSi = new Complex[TLEN];
            lock (mInitLock) if (mQ == null) { // Initialize quadrature tables for cardinal function evaluation.
                int n = 0; // Cos Expansion Coefficients. j=[1]
                double[] a = new double[] {  1.000000000000000, 1.599556258949100, 0.804957977599177, 0.240957757259377, 0.0378679179448809, 2.332863400174770e-3, 2.098406459858400e-5 };

                mQ = new double[NTAB];
                mDq = new double[NTAB];
                mDdq = new double[NTAB];
                double sum = 0; // value at the start of the table
                // At x = -π each term cos(i·x) equals (-1)^i, so the alternating sum is the kernel
                // value before the first table point.
                for (n = 0; n < a.Length; n++) {
                    sum += (n & 1) == 0 ? a[n] : -a[n];
                }
                
                for (n = 0; n < NTAB; n++) {
                    mQ[n] = sum / TLEN; // Value at the previous table point.
                    // The table steps by 2π/1408, so entry n runs from the previous point to x.
                    double x = (n + 1) * (2 * Math.PI / NSAMP / TLEN) - Math.PI; // Quadrature angle to evaluate.
                    int i = 0;
                    sum = 0;
                    for (i = 0; i < a.Length; i++) {
                        sum += a[i] * Math.Cos(x * i);
                    }
                    // Evaluate halfway between the two table points.
                    x -= Math.PI / NSAMP / TLEN;
                    i = 0;
                    double y = 0;
                    for (i = 0; i < a.Length; i++) {
                        y += a[i] * Math.Cos(x * i);
                    }
                    mDq[n] = (sum / TLEN) - mQ[n]; // Forward difference approximation of derivative.
                    // Uses the midpoint value y to fit the curve f0 + d·t + c·t(1-t). At t=½ this
                    // gives c = 4y - 2(f0+f1), so the interpolation is exact at the two ends and
                    // at the midpoint.
                    mDdq[n] = 4 * y / TLEN - 2 * (sum / TLEN + mQ[n]); // Second difference.
                }
            }
        }

        public void Resample(double[] x, double[] y, ref int ix, ref int iy, ref double t, double dt, bool rst) {
            int nx = x.Length, ny = y.Length;
            if (rst) for (int n = 0; n < NTAP; n++) mC[n] = 0;
            if (rst) for (int n = 0; n < TLEN; n++) mS[n] = 0;
            // The loop runs while there is input left or an output is pending (t < 1), and while y
            // still has room. If input runs out while t ≥ 1, the call returns so the next buffer
            // can continue.
            while ((ix < nx || t < 1.0) && iy < ny) {
                while (t >= 1.0 && ix < nx) { // Input interpolation
                    for (int n = NTAP - 1; n > 0; n--) mC[n] = mC[n - 1];
                    mC[0] = x[ix++];

                    for (int n = TLEN - 1; n > 0; n--) mS[n] = mS[n - 1];
                    int n1 = 0, n2 = NTAP - 1;
                    double sum = 0;
                    // Folds the symmetric taps: each mirrored pair of delay entries shares one
                    // coefficient, and the centre entry 24 is added once.
                    while (n1 < n2) {
                        sum += mTap[n1] * (mC[n1] + mC[n2]);
                        n1++;
                        n2--;
                    }
                    if (n1 == n2) sum += mTap[n1] * mC[n1];
                    mS[0] = sum;
                    t -= 1.0;
                }
                
                if (t < 1.0) { // Output interpolation
                    // Convert NSAMP subintervals, plus a fractional offset to a 
                    // sinc(x) address.
                        double tt; // floating point address into mQ evaluated at input sample times.
                        // With 0 ≤ t < 1, ndx is between 0 and 127. The eleventh tap then reads at
                        // most 127 + 10·128 = 1407, the last table entry.
                        int ndx = (int)Math.Floor(tt = t * NSAMP);
                        tt -= ndx; 
                        double tt2 = tt * (1 - tt);
                    
                    double sum = 0; // Now sum.
                    for (int n1 = 0; n1 < TLEN; ) {
                        // The first-difference term is scaled by tt, and the curvature term by
                        // tt(1-tt), which is 0 at both table points.
                        sum += (mQ[ndx] + (mDq[+ndx] * tt) + (mDdq[ndx] * tt2)) * mS[n1++];
                        ndx += NSAMP;
                    }
                    y[iy++] = sum;
                    t += dt;
                }
            }
        }

        /// <summary>
        /// Runs the same algorithm on the separate delay lines mCi and mSi. A real stream and a
        /// complex stream on one instance therefore keep independent histories, and rst clears only
        /// the complex history.
        /// </summary>
        public void Resample(Complex[] x, Complex[] y, ref int ix, ref int iy, ref double t, double dt, bool rst) {
            int nx = x.Length, ny = y.Length;
            if (rst) for (int n = 0; n < NTAP; n++) mCi[n].re = mCi[n].im = 0;
            if (rst) for (int n = 0; n < TLEN; n++) mSi[n].re = mSi[n].im = 0;
            while ((ix < nx || t < 1.0) && iy < ny) {
                while (t >= 1.0 && ix < nx) { // Input interpolation
                    for (int n = NTAP - 1; n > 0; n--) mCi[n] = mCi[n - 1];
                    mCi[0] = x[ix++];

                    for (int n = TLEN - 1; n > 0; n--) mSi[n] = mSi[n - 1];
                    int n1 = 0, n2 = NTAP - 1;
                    Complex sum = 0;
                    while (n1 < n2) {
                        sum += mTap[n1] * (mCi[n1] + mCi[n2]);
                        n1++;
                        n2--;
                    }
                    if (n1 == n2) sum += mTap[n1] * mCi[n1];
                    mSi[0] = sum;
                    t -= 1.0;
                }
                
                if (t < 1.0) { // Output interpolation
                    // Convert NSAMP subintervals, plus a fractional offset to a 
                    // sinc(x) address.
                    double tt; // floating point address into mQ evaluated at input sample times.
                    int ndx = (int)Math.Floor(tt = t * NSAMP);
                    tt -= ndx;
                    double tt2 = tt * (1 - tt);
                    
                    Complex sum = 0; // Now sum.
                    for (int n1 = 0; n1 < TLEN; ) {
                        sum += (mQ[ndx] + (mDq[+ndx] * tt) + (mDdq[ndx] * tt2)) * mSi[n1++];
                        ndx += NSAMP;
                    }
                    y[iy++] = sum;
                    t += dt;
                }
            }
        }
        private static readonly double[] mTap = {  //[6] Equi-Ripple 48 coefs, 96 dB (per textbook).
                                               4.26921723723823e-5, -.000342810786750240,  .00159244492569578,  -.00557819265573960,
                                               .0162895246973494, -.0417412097050540,  .0967531077494434, -.206928159240231,
                                               .414022574108088,  -.782815824192671,  1.40944840635463,  -2.43101247874431,
                                               4.03593688532314,  -6.47438551016563,  10.0673932936060,  -15.2126121669140,
                                               22.3828994447659,  -32.1107131716679,  44.9447211456817,  -61.3521572089391,
                                               81.5163056432602,  -104.937751739841,  129.69905873083, -151.290671361774,
                                               161.524491884456
                                           };
    }
}
