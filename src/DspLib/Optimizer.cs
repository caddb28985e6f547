using System;
using System.Linq;

namespace Agilent.ModularInstruments.Core.DspLib
{
    /// <summary>
    /// Implementation of simplex algorithm.
    /// http://en.wikipedia.org/wiki/Nelder%E2%80%93Mead_method
    /// </summary>
    public static class Optimizer
    {
        /// <summary>
        /// Cost function to minimise; the optimizer changes variables in place between calls, so it
        /// must not keep the array.
        /// </summary>
        public delegate double Cost(double[] variables, object constants);

        /// <summary>
        /// Sums each coordinate over all ndim+1 vertices, where n = GetUpperBound(0) = ndim.
        /// </summary>
        private static void GET_PSUM(double[,] p, ref double[] psum)
        {
            for (int n = p.GetUpperBound(0), j = 0; j < n; j++)
            {
                double sum = 0.0;
                for (int i = 0; i <= n; i++)
                {
                    sum += p[i, j];
                }
                psum[j] = sum;
            }
        }

        private static void SWAP(ref double a, ref double b)
        {
            double t = a; a = b; b = t;
        }

        /// <summary>
        /// Tries the point ptry = centroid*(1-fac) + high*fac, built from psum. fac=-1 reflects, 2
        /// expands past the high point, 0.7 contracts toward it. The high vertex is replaced only
        /// if the trial improves it, and psum is updated to match.
        /// </summary>
        private static double amotry(ref double[,] p, ref double[] y, ref double[] psum, int ndim, Cost funk, object constants, int ihi, double fac)
        {
            double[] ptry = new double[ndim];
            double fac1 = (1.0 - fac) / ndim;
            double fac2 = fac1 - fac;

            // extrapolate by a factor fac through the face of the simplex across from
            // the high point, i.e., reflect the simplex from the high point
            for (int j = 0; j < ndim; j++) ptry[j] = psum[j] * fac1 - p[ihi, j] * fac2;
            
            double ytry = funk(ptry, constants);
            if (ytry < y[ihi]) {
                // if it's better than the high point, then replace the high point
                y[ihi] = ytry;
                for (int j = 0; j < ndim; j++) {
                    psum[j] += ptry[j] - p[ihi, j];
                    p[ihi, j] = ptry[j];
                }
            }
            return ytry;
        }

        /// <summary>
        /// Builds a regular simplex of ndim+1 points by recursion, starting from the 1-D pair ±0.5.
        /// Each level puts a new vertex on the first axis and shifts the lower simplex down by -p.
        /// </summary>
        private static double[,] simplex(int ndim, Random rnd)
        {
            if (ndim == 1) {
                // terminate recursion.
                double[,] p2 = new double[2, 1];
                p2[0, 0] = 0.5;
                p2[1, 0] = -0.5;

                return p2;
            }
            // recursive call
            double[,] p0 = simplex(ndim - 1, rnd);

            // get the length of the second vector
            double l2 = p0[0, 0] * p0[0, 0];

            // For ndim==2 the lower simplex has one column only, so its second coordinate is read
            // only when ndim>2.
            if (ndim > 2) l2 += p0[0, 1] * p0[0, 1];
            double p = Math.Sqrt(1 - l2) / (ndim + 1);

            double[,] p1 = new double[ndim + 1, ndim];

            p1[0,0] = ndim * p;

            for (int n = 1; n <= ndim; n++) // for first dimensiona
            {
                p1[n,0] = -p;
                for (int m = 1; m < ndim; m++) // for the other dimensions
                {
                    p1[n,m] = p0[n-1,m-1];
                    
                }
            }

            // A random rotation of the first two axes only. It keeps the shape while changing its
            // orientation.
            if (rnd != null)
            {
                double z;

                // rotate first two dimensions by a random angle
                double a = 2 * Math.PI * rnd.NextDouble();
                double c = Math.Cos(a);
                double s = Math.Sin(a);

                for (int m = 0; m <= ndim; m++)
                {
                    z = p1[m, 0];
                    p1[m, 0] = c * z - s * p1[m, 1];
                    p1[m, 1] = s * z + c * p1[m, 1];
                }
            }
            return p1;
        }

        /// <summary>
        /// Minimize a function using simplex algorithm - a port of Amoeba found in numerical recipies
        /// </summary>
        /// <param name="function">Cost function</param>
        /// <param name="variables">Initial guess of the crunodes</param>
        /// <param name="constants">Constnat parameters passed to cost function</param>
        /// <param name="delta">Delta between initial guesses passed to simplex Amoeba</param>
        /// <param name="rnd">Whether to permute the initial guesses. Normally not used.</param>
        /// <param name="tolerance">Solving tolerance for ending criteria.</param>
        /// <returns>Cost as a result of the minimization.</returns>
        public static double Minimize(Cost function, ref double[] variables, object constants, double delta, Random rnd, double tolerance) {
            int ndim = variables.Length;
            int mpts = ndim + 1;
            double[,] p = simplex(ndim, rnd);

            // Moves vertex 0 to the origin in the first two coordinates, so after scaling vertex 0
            // lands exactly on the initial guess.
            double xx = p[0, 0], yy = ndim > 1 ? p[0, 1] : 0.0;
            int i,j;
            for (i = 0; i < mpts; i++) // shift the simplex, so its center is at the initial guess
            {
                p[i, 0] -= xx;
                if (ndim > 1)
                    p[i, 1] -= yy;
            }

            for (i = 0; i < mpts; i++) // now scale it by delta
            { 
                for (j = 0; j < ndim; j++)  
                {
                    p[i, j] = variables[j] + delta * p[i, j]; // and shift again, putting the initial guess with the simplex
                }
            }

            double[] y = new double[mpts];

            // call cost function once per corner of simplex
            for (i = 0; i < mpts; i++)
            {
                // variables is overwritten for each vertex and afterwards holds the result, not
                // the guess.
                for (j = 0; j < ndim; j++) variables[j] = p[i, j];
                y[i] = function(variables, constants);
            }

            amoeba(ref p, ref y, tolerance, function, constants); // minimize

            // amoeba leaves the best vertex in row 0.
            for (i = 0; i < ndim; i++) variables[i] = p[0, i]; // put a result point in variables

            return y[0];
        }

        private static void amoeba(ref double[,] p, ref double[] y, double ftol, Cost funk, object constants) {

            // For an (ndim+1) x ndim array the upper bound of dimension 0 is ndim.
            int ndim = p.GetUpperBound(0);
            // Bound on iterations, but the counter is reset to 0 after every successful expansion.
            int MAX_ITERATIONS = 100 * ndim; // max iterations = obvious scaling
            int mpts = ndim + 1;

            if (p.GetUpperBound(1) != ndim - 1) throw new Exception("Bad p arg in amodba");

            // basic idea: set $y[0] < y[1] < y[2] ... < y[n]$.
            // We then try to use an average (psum) which we iteratively
            // try to reflect about some worst point.  Worst in the
            // Nelder-Meade 'simplex' is given by the top of a pile that lines up the
            // bad (high) values.  IE we ignore the possibility that a
            // single bad point may not be our top point
            // else if ... means only one point can be our 'highest' and hence
            // worst in this case, we quit when this measure is the same.

            int i, ihi;
            double ytry;
            int ilo = 0; // to prevent the compiler from complaining
            int inhi;
            double[] psum = new double[ndim];

            for (int iter = 0; iter < MAX_ITERATIONS; iter++)
            {
                ilo = 0;
                // Seeds high and next-highest from the first two vertices before the scan.
                if (y[0] > y[1]) { ihi = 0; inhi = 1; } else { ihi = 1; inhi = 0; }
                for (i = 0; i < mpts; i++)
                {
                    if (y[i] <= y[ilo]) ilo = i;

                    if (y[i] > y[ihi])
                    {
                        inhi = ihi;
                        ihi = i;
                    }
                    else if (y[i] > y[inhi] && i != ihi) inhi = i;
                }

                // Relative spread between the worst and best values. If both are zero this is 0/0
                // = NaN, the comparison fails and the loop runs to the iteration cap.
                double rtol = 2 * Math.Abs(y[ihi] - y[ilo]) / Math.Abs(y[ihi] + y[ilo]);
                if (rtol < ftol) break;

                GET_PSUM(p, ref psum);

                // high = reflect away from bad *high* value (against the 'wind' of good values)

                // the -1 term says: retain the highest defined point - since we expect one of the 
                // four parameters to not have a zero in it's partial derivitive
                // (IE the retained value is essentially random)

                ytry = amotry(ref p, ref y, ref psum, ndim, funk, constants, ihi, -1.0);

                if (ytry < y[ilo])
                {
                    // expand away from the average - ie to make y smaller, or reasonable, then do it again
                    ytry = amotry(ref p, ref y, ref psum, ndim, funk, constants, ihi, 2.0);
                    // Resetting the counter lets a steady descent run beyond MAX_ITERATIONS.
                    iter = 0;
                }
                else if (ytry >= y[inhi]) {
                    double ysave = y[ihi];
                    // then we try just contracting the distance
                    // &  this doesn't end our loop - but will definitely shrink our volume
                    ytry = amotry(ref p, ref y, ref psum, ndim, funk, constants, ihi, 0.7);
                    if (ytry >= ysave)
                    {
                        // contraction did not help, so shrink every vertex halfway toward the best point
                        double[] pt = new double[ndim];
                        for (i = 0; i < mpts; i++)
                        {
                            if (i == ilo) continue;
                            for (int j = 0; j < ndim; j++) pt[j] = p[i, j] = 0.5 * (p[i, j] + p[ilo, j]);
                            y[i] = funk(pt, constants);
                        }
                    }
                }
            } // continue until we get above target

            // exit with point 0 the low point, and the other comfortably larger.
            ilo = 0;
            for (i = 1; i < mpts; i++) if (y[i] < y[ilo]) ilo = i;
            SWAP(ref y[0], ref y[ilo]);
            // The swap uses the ilo found by re-ranking all vertices after the loop.
            for (i = 0; i < ndim; i++) 
                SWAP(ref p[0, i], ref p[ilo, i]);
        }
    }
}
