using System;

namespace Agilent.ModularInstruments.Core.DspLib
{
	/// <summary>
	/// Dynamically resamples a waveform.  The new sample rate can be
	/// changed dynamically.
	/// </summary>
	/// <remarks>
	/// Dynamically resamples a waveform.  The new sample rate can be
	/// changed dynamically.  The parameters of the resampler are:
	///
	/// NSAMP   the number of interpolation points per input sample.  128
	///         interpolation points per sample provides <0.01dB amplitude
	///         error, <0.03 group delay error, and >90dB image and alias
	///         rejection.
	///
	/// NTAP    the length of the FIR filter.  127 taps provides an 18-sample
	///         wide window for the resampler.  The window is centered on
	///         the x index provided by the latest call to Resample.
	///         Half of the taps are on either side of the center, so NTAP/2
	///         interpolation intervals*NSAMP interpolation points/interval
	///         (63*128=8064 in this case) determines the sample rate ratio.
	///         Resample returns with x index advanced to the next 64 center
	///         point crossing.  Therefore the output sample rate is in the
	///         range [0.5,2] or an upsampling range of [-6,+6] dB.  The
	///         filter length is also used to determine how long it takes
	///         for the effects of initial conditions to dissipate (NTAP/2),
	///         or how long a delay will be required following a reset.
	///
	/// These parameters are hard-coded into the class as implementation
	/// constants.  It may be valuable to use a smaller value for NSAMP for
	/// a lower quality but more computationally efficient resampler, and
	/// to use a larger value of NTAP for a sharper roll-off for higher
	/// performance.
	/// </remarks>
	public class ResamplerNyquist
	{
		/// <summary>
		/// The tap table holds 64 values, the centre tap plus one half of a symmetric 127-tap
		/// filter, so the delay line c must stay NTAP long.
		/// </summary>
		private const int NTAP = 127;   // Number of taps in the FIR filter
		private const int TLEN = 17;    // Sample vector length

		/// <summary>
		/// Number of search points per inter-sample interval.
		/// </summary>
		private const int NSAMP = 128;  // The number of search points per
		// inter-sample interval

		static double[] q;              // Interpolation table value
		static double[] dq;             // Interpolation table first difference
		static double[] ddq;            // Interpolattion table second difference

		private double[] c;             // Input buffer for real samples
		private double[] s;             // Sine buffer

		private Complex[] ci;           // Input buffer for complex samples
		private Complex[] si;           // Sine buffer

		/// <summary>
		/// Create the interpolating resampler.
		/// </summary>
		public ResamplerNyquist()
		{
			c = new double[NTAP];
			s = new double[TLEN];

			ci = new Complex[NTAP];
			si = new Complex[TLEN];

			// The interpolation tables are static, built by the first instance and shared by all
			// later ones.
			if (q == null)
			{
				double[] a = new double[] {
					1.000000000000000e+00,
					5.356624763945312e+00,
					9.847978139955126e+00,
					8.717656361689179e+00,
					4.158040633882454e+00,
					1.043891707457697e+00,
					1.168737453579816e-01,
					5.933315064158119e-03,
					1.334423983381874e-03,
					1.200291680637627e-04,
					1.953470452133349e-07,
					1.874688322439290e-08,
					-1.432014627682869e-07,
					7.992532552059138e-07
				};

				// Each table has TLEN*NSAMP = 17*128 = 2176 entries, one per interpolation point
				// across the 17-sample window.
				q = new double[TLEN * NSAMP];
				dq = new double[TLEN * NSAMP];
				ddq = new double[TLEN * NSAMP];
				int m;
				int k;
				double p;
				double pm;

				// This is the angular step between table entries, 2π/(17*128) radians, so the 2176
				// entries span one full period from -π.
				double h = 2.0 * Math.PI / TLEN / NSAMP;

				// This seeds p with the cosine series at w = -π, an alternating sum of a. That is
				// the value just before entry 0, so q[0] has a predecessor.
				for (m = 0, p = 0.0; m < a.Length; m++)
				{
					p += (m & 1) == 0 ? a[m] : -a[m];
				}
				for (m = 0; m < TLEN * NSAMP; m++)
				{
					// q[m] takes the series value at the previous point. dq is the forward
					// difference to the current point, and ddq is the curvature term taken from
					// the midpoint value pm.
					q[m] = p / TLEN;
					double w = (m + 1) * h - Math.PI;

					for (k = 0, p = 0.0; k < a.Length; k++)
					{
						p += a[k] * Math.Cos(w * k);
					}
					w -= h / 2.0;
					for (k = 0, pm = 0.0; k < a.Length; k++)
					{
						pm += a[k] * Math.Cos(w * k);
					}
					dq[m] = p / TLEN - q[m];
					// With n in [0,1), q + dq*n + ddq*n(1-n) gives q at n=0 and q+dq at n=1. At
					// n=0.5 it gives q + dq/2 + ddq/4, which works out to exactly pm/TLEN, the
					// midpoint value.
					ddq[m] = 4.0 * pm / TLEN - 2.0 * (p / TLEN + q[m]);
				}
			}
		}

		/// <summary>
		/// Resample a segment of data.
		/// </summary>
		/// <param name="x">Input data vector</param>
		/// <param name="y">Output data vector</param>
		/// <param name="ix">Resume index into x for next block (input/output)</param>
		/// <param name="iy">Resume index into y for next block (input/output)</param>
		/// <param name="t">Residual fractional sample delay (input/output)</param>
		/// <param name="dt">Input sample delay</param>
		/// <param name="rst">Reset the resampler if true</param>
		/// <remarks>
		/// Resample x to y.  The algorithm is first run through x and then
		/// stops when either y is full, or x and 1.0 have been exhausted.  It
		/// is normally called repeatedly to perform the resample operation.
		///
		/// The resampler must be reset the first time it is called.
		///
		/// The resampler stops just before producing an output value when either
		/// input or output buffers are exhausted.
		///
		/// The fractional part of the index to x has a resolution of 1/128 of
		/// an x sample.  The fractional part of the index to y has a resolution
		/// of 1/8 of a y sample.
		///
		/// A delay line with 17 elements is permanently held as class members
		/// to save the output of the block filters.  The sums of the outputs of
		/// the block filters are interpolated between points.
		/// </remarks>
		public void Resample(double[] x, double[] y, ref int ix, ref int iy,
			ref double t, double dt, bool rst)
		{
			int i, j;
			double pm;
			int xlen = x.Length;
			int ylen = y.Length;

			// Reset clears both delay lines so samples from an earlier stream do not leak into the
			// new one.
			if (rst)
			{
				for (i = 0; i < NTAP; i++)
				{
					c[i] = 0.0;
				}
				for (i = 0; i < TLEN; i++)
				{
					s[i] = 0.0;
				}
			}
			// This keeps producing while there is input left or an output is pending (t < 1), and
			// while y has room. ix, iy and t carry the exact position into the next call.
			while ((ix < xlen || t < 1.0) && iy < ylen)
			{
				// Each whole unit of t consumes one input sample and pushes one new filter output
				// into s.
				while (t >= 1.0 && ix < xlen)
				{
					// Advance the input and compute the next filter output
					for (i = 126; i > 0; i--)
					{
						c[i] = c[i - 1];
					}
					c[0] = x[ix++];
					for (i = 16; i > 0; i--)
					{
						s[i] = s[i - 1];
					}
					// This folds the symmetric filter: c[i] and c[126-i] share tap[i] for i =
					// 0..62. The loop ends with i == j == 63, and the centre sample uses tap[63]
					// once.
					for (i = 0, pm = 0.0, j = 126; i < j; i++, j--)
					{
						pm += tap[i] * (c[i] + c[j]);
					}
					if (i == j)
					{
						pm += tap[i] * c[i];
					}
					s[0] = pm;
					t--;
				}
				if (t < 1.0)
				{
					// Interpolate between filter output and the following point
					j = (int)Math.Floor(t * NSAMP);
					// n is the fraction between table points. For example t = 0.3 gives t*128 =
					// 38.4, so j = 38 and n = 0.4.
					double n = t * NSAMP - j;
					double o = n * (1.0 - n);

					for (i = 0, pm = 0.0; i < TLEN; i++, j += NSAMP)
					{
						pm = pm + (q[j] + dq[j] * n + ddq[j] * o) * s[i];
					}
					y[iy++] = pm;

					//  Increase the fractional step size as t advances
					t += dt;
				}
			}
		}

		/// <summary>
		/// Resample a segment of data.
		/// </summary>
		/// <param name="x">Input data vector</param>
		/// <param name="y">Output data vector</param>
		/// <param name="ix">Resume index into x for next block (input/output)</param>
		/// <param name="iy">Resume index into y for next block (input/output)</param>
		/// <param name="t">Residual fractional sample delay (input/output)</param>
		/// <param name="dt">Input sample delay</param>
		/// <param name="rst">Reset the resampler if true</param>
		/// <remarks>
		/// Resample x to y.  The algorithm is first run through x and then
		/// stops when either y is full, or x and 1.0 have been exhausted.  It
		/// is normally called repeatedly to perform the resample operation.
		///
		/// The resampler must be reset the first time it is called.
		///
		/// The resampler stops just before producing an output value when either
		/// input or output buffers are exhausted.
		///
		/// The fractional part of the index to x has a resolution of 1/128 of
		/// an x sample.  The fractional part of the index to y has a resolution
		/// of 1/8 of a y sample.
		///
		/// A delay line with 17 elements is permanently held as class members
		/// to save the output of the block filters.  The sums of the outputs of
		/// the block filters are interpolated between points.
		/// </remarks>
		public void Resample(Complex[] x, Complex[] y, ref int ix, ref int iy,
			ref double t, double dt, bool rst)
		{
			int i, j;
			Complex pm;
			int xlen = x.Length;
			int ylen = y.Length;

			// This is the same reset as the real version, done on the complex delay lines.
			if (rst)
			{
				for (i = 0; i < NTAP; i++)
				{
					ci[i].re = ci[i].im = 0.0;
				}
				for (i = 0; i < TLEN; i++)
				{
					si[i].re = si[i].im = 0.0;
				}
			}
			while ((ix < xlen || t < 1.0) && iy < ylen)
			{
				// This is the same input advance as the real version. Each whole unit of t
				// consumes one complex sample.
				while (t >= 1.0 && ix < xlen)
				{
					// Advance the input and compute the next filter output
					for (i = 126; i > 0; i--)
					{
						ci[i] = ci[i - 1];
					}
					ci[0] = x[ix++];
					for (i = 16; i > 0; i--)
					{
						si[i] = si[i - 1];
					}
					// The symmetric folding is identical to the real version, with tap applied to
					// both re and im through Complex arithmetic.
					for (i = 0, pm = (Complex)0.0, j = 126; i < j; i++, j--)
					{
						pm = pm + tap[i] * (ci[i] + ci[j]);
					}
					if (i == j)
					{
						pm = pm + tap[i] * ci[i];
					}
					si[0] = pm;
					t--;
				}
				if (t < 1.0)
				{
					// Interpolate between filter output and the following point
					j = (int)Math.Floor(t * NSAMP);
					double n = t * NSAMP - j;
					double o = n * (1.0 - n);

					for (i = 0, pm = (Complex)0.0; i < TLEN; i++, j += NSAMP)
					{
						pm = pm + (q[j] + dq[j] * n + ddq[j] * o) * si[i];
					}
					y[iy++] = pm;

					//  Increase the fractional step size as t advances
					t += dt;
				}
			}
		}

		/// <summary>
		/// These are 64 coefficients: tap[0..62] serve mirrored tap pairs and tap[63] is the centre
		/// tap.
		/// </summary>
		private static double[] tap = {
		   1.538945985280324E-07,
		-6.569410511047119E-07,
		 1.195226931797076E-06,
		 9.296400994406021E-08,
		-6.728585715715608E-06,
		 2.473292581404695E-05,
		-6.061900162428669E-05,
		 1.210321801634832E-04,
		-2.079911616440485E-04,
		 3.185997808961126E-04,
		-4.396438092762976E-04,
		 5.523381640684371E-04,
		-6.308678649099439E-04,
		 6.584993837606949E-04,
		-6.314316516160709E-04,
		 5.858863024658372E-04,
		-5.952430584864486E-04,
		 7.932014307472390E-04,
		-1.335711486671370E-03,
		 2.399764879167357E-03,
		-4.086712151358748E-03,
		 6.409355712229175E-03,
		-9.163513897515249E-03,
		 1.199530647068354E-02,
		-1.433684790875378E-02,
		 1.570435184646327E-02,
		-1.576843692121932E-02,
		 1.493577857350369E-02,
		-1.437372529728076E-02,
		 1.661825637196330E-02,
		-2.496946284450652E-02,
		 4.362691042873404E-02,
		-7.579746110519550E-02,
		 1.233447682992570E-01,
		-1.838438049393467E-01,
		 2.513624626393551E-01,
		-3.143585498943191E-01,
		 3.609557840704718E-01,
		-3.798725424239094E-01,
		 3.724842514006988E-01,
		-3.546034759230259E-01,
		 3.714476712076874E-01,
		-4.889700224426094E-01,
		 8.006550233251216E-01,
		-1.391939790934557E+00,
		 2.333240535409369E+00,
		-3.615240954131766E+00,
		 5.154188151896929E+00,
		-6.732592284931028E+00,
		 8.087616986209460E+00,
		-8.913703125422383E+00,
		 9.103855610793470E+00,
		-8.802024984497574E+00,
		 8.752874059718054E+00,
		-1.019821018778784E+01,
		 1.510771436645990E+01,
		-2.553883947313265E+01,
		 4.353550346456337E+01,
		-6.975606371201919E+01,
		 1.033935610564751E+02,
		-1.406166940875936E+02,
		 1.758725262187843E+02,
		-2.013254429068996E+02,
		 2.110774581777449E+02
		};
	}
}
