// Stand-in for the outside DSP library Agilent.SA.BackusDsp: only the members Dsp.fft calls.
// The transform itself is handed on to MathNet.Numerics.
using System;
using MathNet.Numerics.IntegralTransforms;

namespace Agilent.SA.BackusDsp
{
    public enum DirectionType
    {
        Forward,
        Inverse
    }

    /// <summary>
    /// A view over the caller's array of 2*nn interleaved re/im values. Every operation writes
    /// back into that array. The forward transform (e^-i) is divided by nn, the inverse (e^+i)
    /// is not scaled; Inplace_Scale multiplies every value by its argument.
    /// </summary>
    public sealed class DspVector : IDisposable
    {
        private readonly double[] mData;
        private readonly int mCount;

        /// <summary>
        /// A view of nn complex values; every caller passes complex data.
        /// </summary>
        public DspVector(double[] data, bool complex, int nn)
        {
            mData = data;
            mCount = nn;
        }

        public void Inplace_FFT(DirectionType direction)
        {
            System.Numerics.Complex[] x = new System.Numerics.Complex[mCount];
            for (int i = 0; i < mCount; i++)
            {
                x[i] = new System.Numerics.Complex(mData[2 * i], mData[2 * i + 1]);
            }
            if (direction == DirectionType.Forward)
            {
                Fourier.Forward(x, FourierOptions.NoScaling);
            }
            else
            {
                Fourier.Inverse(x, FourierOptions.NoScaling);
            }
            double scale = direction == DirectionType.Forward ? 1.0 / mCount : 1.0;
            for (int i = 0; i < mCount; i++)
            {
                mData[2 * i] = x[i].Real * scale;
                mData[2 * i + 1] = x[i].Imaginary * scale;
            }
        }

        public void Inplace_Scale(int nn)
        {
            for (int i = 0; i < 2 * mCount; i++)
            {
                mData[i] *= nn;
            }
        }

        public void Dispose()
        {
        }
    }
}
