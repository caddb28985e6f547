/*
 * Static numeric helpers that share no state. Hilbert mirrors one-sided power samples into a
 * two-sided array and upsamples it with Resampler. It transforms the result with Dsp.FftReal,
 * moves each bin's real part into the imaginary part, transforms again and downsamples back. It
 * returns the input as real parts and the scaled result as imaginary parts. Interpolate evaluates
 * a Lagrange polynomial through a window of samples around a fractional index, for real or complex
 * data. PolyFit builds least-squares normal equations and passes them to Dsp.Ludcmp and then
 * Dsp.Lubksb, and WriteDataToFile dumps arrays as text.
 */
using System;
using System.IO;
using Agilent.ModularInstruments.Core.DspLib;

namespace Agilent.ModularInstruments.Core.DspToolbox
{
    public class DspToolbox
    {
        /// <summary>
        /// Uses 8192 as the upsampled length r.
        /// </summary>
        public static Complex[] Hilbert(double[] pwr)
        {
            return Hilbert(pwr, 8192);
        }

        /// <summary>
        /// pwr holds one side of a spectrum, from bin zero to the last bin, and needs at least two
        /// values: one value makes N zero so the write to signal[0] throws, and none makes the
        /// array size negative.
        /// </summary>
        public static Complex[] Hilbert(double[] pwr, int r)
        {
            int N = (2 * pwr.Length) - 2;	//size of 2-sided power sample vector = N
            var signal = new double[N];			//create array to contain above
            signal[0] = pwr[0];					//fill array with 2-sided spectrum

            // Each bin i is written both at i and at its mirror N - i. For pwr of length 5, N = 8
            // and signal becomes p0 p1 p2 p3 p4 p3 p2 p1; at the last i the two positions
            // coincide.
            for (int i = 1; i < pwr.Length; i++)	//equivalent
            {
                signal[i] = signal[N - i] = pwr[i];
            }

            var signalUp = new double[r];		//create output array (resampled FFT of powers)
            var resampler = new Resampler();
            int src_used = 0;
            int dst_used = 0;					//create and zero used counters
            // Passed by reference into every Resample call and set back to the same value before
            // the downsampling passes, so both directions start from the same setting.
            double startFrequencyHz = 30.5; //BW_DOWNSAMPLE_LOW_CUTOFF_HZ;

                                            //upsample signal from N to r
            double rate = (double)N / r;          //calculate rate for upsample (<1 is upsample)

            // The first call passes true and the next two pass false; between calls, each used
            // counter that has reached the end of its array is wrapped to zero. rate is N / r, so
            // N = 8 and r = 8192 give about 0.000977.
            resampler.Resample(signal, signalUp, ref src_used, ref dst_used, ref startFrequencyHz, rate, true);
            if (src_used >= signal.Length)
                src_used = 0;
            if (dst_used >= signalUp.Length)
                dst_used = 0;
            resampler.Resample(signal, signalUp, ref src_used, ref dst_used, ref startFrequencyHz, rate, false);
            if (src_used >= signal.Length)
                src_used = 0;
            if (dst_used >= signalUp.Length)
                dst_used = 0;
            resampler.Resample(signal, signalUp, ref src_used, ref dst_used, ref startFrequencyHz, rate, false);
            // signalUp, of length r, is transformed; DC and the last bin are zeroed and every
            // other bin keeps only its real part, moved into the imaginary part, before the result
            // is transformed again.
            var PofStack = Dsp.FftReal(signalUp);   //take fft of powers
            PofStack[0] = 0;				//zero DC bin
            for (int i = 1; i < PofStack.Length; i++)	//FFT
            {
                PofStack[i].im = PofStack[i].re;
                PofStack[i].re = 0;
            }
            PofStack[PofStack.Length - 1] = 0;	//zero Nyquist bin
            var c = Dsp.FftReal(PofStack);

            //downsample c from r to 2*nStacks-2
            startFrequencyHz = 30.5; //BW_DOWNSAMPLE_LOW_CUTOFF_HZ;
            // Inverting gives r / N, e.g. 8192 / 8 = 1024, for the way back to N points; signal is
            // reused as the destination, so the mirrored spectrum is overwritten.
            rate = 1.0 / rate;			    //calculate rate for downsample (<1 is downsample)
            src_used = dst_used = 0;
            resampler.Resample(c, signal, ref src_used, ref dst_used, ref startFrequencyHz, rate, true);
            if (src_used >= c.Length)
                src_used = 0;
            if (dst_used >= signal.Length)
                dst_used = 0;
            resampler.Resample(c, signal, ref src_used, ref dst_used, ref startFrequencyHz, rate, false);
            if (src_used >= c.Length)
                src_used = 0;
            if (dst_used >= signal.Length)
                dst_used = 0;
            resampler.Resample(c, signal, ref src_used, ref dst_used, ref startFrequencyHz, rate, false);

            // Only the first pwr.Length of the N downsampled values are kept, and the real parts
            // are the input unchanged.
            var hilbert = new Complex[pwr.Length];				//declare output array and pointer
            // Equals ln(10) / (20·π·r); for r = 8192 this is about 4.47e-6.
            double accessorScaler = Math.Log(10) / (20 * Math.PI * r);

            for (int i = 0; i < pwr.Length; i++)				//loop stacks downsample
            {
                hilbert[i].re = pwr[i];			//copy fftmagOfTotalChannelPower into re
                hilbert[i].im = signal[i] * accessorScaler;	//copy downsample-ee into im
            }
            return hilbert;
        }

        ///<summary>
        /// Interpolates a value at the given fractional index.
        ///</summary>
        /// <param name="minIndex">The index of the first valid point</param>
        /// <param name="maxIndex">The index of the last valid point</param>
        /// <param name="degree">The degree of interpolation</param>
        /// <returns>Interpolated value</returns>
        public static double Interpolate(double[] samples, double index, int minIndex, int maxIndex, int degree)
        {
            // Lagrange interpolation over degree + 1 neighbouring samples. degree is cut to the
            // number of points in [minIndex, maxIndex] less one; a degree of zero or below,
            // including any range holding a single point, returns NaN.
            double Value = 0.0;

            int DataLength = maxIndex - minIndex + 1;
            if (degree >= DataLength)
                degree = DataLength - 1;

            if ((degree > 0) && (degree < DataLength))
            {
                int NumPoints = degree + 1;

                // The window starts (degree - 1) / 2 points below index, using integer division
                // and truncation toward zero, and is then shifted to lie inside [minIndex,
                // maxIndex]. With degree 3 and index 4.6 it starts at (int)3.6 = 3 and covers
                // 3..6.
                int FirstIndex = (int)(index - (degree - 1) / 2);
                if (FirstIndex < minIndex)
                    FirstIndex = minIndex;
                else
                    if (FirstIndex > (maxIndex - NumPoints + 1))
                        FirstIndex = maxIndex - NumPoints + 1;

                int LastIndex = FirstIndex + degree;
                for (int j = FirstIndex; j <= LastIndex; j++)
                {
                    // Builds the Lagrange weight of sample j as the product over the other window
                    // points k of (index - k) / (j - k). With window 3..4 and index 3.25 the
                    // weights are 0.75 and 0.25.
                    double Factor = 1;
                    for (int k = FirstIndex; k <= LastIndex; k++)
                    {
                        if (k != j)
                        {
                            Factor *= (index - k) / (j - k);
                        }
                    }
                    Value += samples[j] * Factor;
                }
            }
            else
            {
                Value = Double.NaN;
            }
            return Value;
        }

        ///<summary>
        /// Interpolates a value at the given fractional index.
        ///</summary>
        /// <param name="degree">The degree of interpolation</param>
        /// <returns>Interpolated value</returns>
        public static double Interpolate(double[] samples, double index, int degree)
        {
            // Uses the whole array as the valid range.
            return Interpolate(samples, index, 0, samples.Length - 1, degree);
        }

        /// <summary>
        /// Same as the double overload on complex samples; the real weights scale each sample, and
        /// the failure result has NaN in both parts.
        /// </summary>
        public static Complex Interpolate(Complex[] samples, double index, int minIndex, int maxIndex, int degree)
        {
            Complex Value = 0.0;

            int DataLength = maxIndex - minIndex + 1;
            if (degree >= DataLength)
                degree = DataLength - 1;

            if ((degree > 0) && (degree < DataLength))
            {
                int NumPoints = degree + 1;

                int FirstIndex = (int)(index - (degree - 1) / 2);
                if (FirstIndex < minIndex)
                    FirstIndex = minIndex;
                else
                    if (FirstIndex > (maxIndex - NumPoints + 1))
                        FirstIndex = maxIndex - NumPoints + 1;

                int LastIndex = FirstIndex + degree;
                for (int j = FirstIndex; j <= LastIndex; j++)
                {
                    double Factor = 1;
                    for (int k = FirstIndex; k <= LastIndex; k++)
                    {
                        if (k != j)
                        {
                            Factor *= (index - k) / (j - k);
                        }
                    }
                    Value += samples[j] * Factor;
                }
            }
            else
            {
                Value.re = Double.NaN;
                Value.im = Double.NaN;
            }
            return Value;
        }

        public static Complex Interpolate(Complex[] samples, double index, int degree)
        {
            return Interpolate(samples, index, 0, samples.Length - 1, degree);
        }

        /// <summary>
        /// Least-squares fit of a degree-n polynomial: AtA[i, j] is the sum of x^(i+j) and AtB[i]
        /// is the sum of x^i·y. The returned vector is AtB as left by Dsp.Lubksb after Dsp.Ludcmp
        /// works on AtA, so entry i belongs to x^i. For x = {0, 1, 2}, y = {1, 3, 5} and n = 1, the
        /// system is [[3, 3], [3, 5]]·c = [9, 13], whose solution is c = {1, 2}.
        /// </summary>
        public static double[] PolyFit(double[] x, double[] y, int n)
        {
            var tmpAtA = new double[n + 1, n + 1];
            var tmpAtB = new double[n + 1];

            for (int i = 0; i <= n; i++)
            {
                // Only j >= i is summed; each sum is stored in both mirrored cells because the
                // matrix is symmetric.
                for (int j = i; j <= n; j++)
                {
                    double sum = 0.0;
                    for (int k = 0; k < x.Length; k++)
                    {
                        sum += Math.Pow(x[k], (i + j));
                    }
                    tmpAtA[i, j] = sum;
                    tmpAtA[j, i] = sum;
                }

                double temp = 0;
                for (int k = 0; k < x.Length; k++)
                {
                    temp += Math.Pow(x[k], i) * y[k];
                }
                tmpAtB[i] = temp;
            }
            var index = new int[tmpAtB.Length];
            int d;
            Dsp.Ludcmp(tmpAtA, index.Length, index, out d);
            Dsp.Lubksb(tmpAtA, index.Length, index, tmpAtB);
            return tmpAtB;
        }

        /// <summary>
        /// Same system with complex y: the matrix sums stay real and are stored as Complex, and
        /// only the right-hand side is complex.
        /// </summary>
        public static Complex[] PolyFit(double[] x, Complex[] y, int n)
        {
            var tmpAtA = new Complex[n + 1, n + 1];
            var tmpAtB = new Complex[n + 1];

            for (int i = 0; i <= n; i++)
            {
                for (int j = i; j <= n; j++)
                {
                    double sum = 0.0;
                    for (int k = 0; k < x.Length; k++)
                    {
                        sum += Math.Pow(x[k], (i + j));
                    }
                    tmpAtA[i, j] = sum;
                    tmpAtA[j, i] = sum;
                }

                Complex temp = 0;
                for (int k = 0; k < x.Length; k++)
                {
                    temp += Math.Pow(x[k], i) * y[k];
                }
                tmpAtB[i] = temp;
            }
            var index = new int[tmpAtB.Length];
            double d;
            Dsp.Ludcmp(tmpAtA, index.Length, index, out d);
            Dsp.Lubksb(tmpAtA, index.Length, index, tmpAtB);
            return tmpAtB;
        }

        /// <summary>
        /// Creates C:\tmp if it does not exist and replaces any file of that name there, writing
        /// each value's real and imaginary parts separated by a space, one value per line.
        /// </summary>
        public static void WriteDataToFile(string filename, Complex[] data)
        {
            const string dirname = @"C:\tmp";
            if (!Directory.Exists(dirname))
            {
                Directory.CreateDirectory(dirname);
            }

            using (TextWriter writer = new StreamWriter(Path.Combine(dirname, filename)))
            {
                for (int x = 0; x < data.Length; x++)
                {
                    writer.WriteLine("{0} {1}", data[x].re, data[x].im);
                }
            }
        }

        /// <summary>
        /// Same as the complex overload, with one value per line.
        /// </summary>
        public static void WriteDataToFile(string filename, double[] data)
        {
            const string dirname = @"C:\tmp";
            if (!Directory.Exists(dirname))
            {
                Directory.CreateDirectory(dirname);
            }

            using (TextWriter writer = new StreamWriter(Path.Combine(dirname, filename)))
            {
                for (int x = 0; x < data.Length; x++)
                {
                    writer.WriteLine("{0}", data[x]);
                }
            }
        }

    }
}
