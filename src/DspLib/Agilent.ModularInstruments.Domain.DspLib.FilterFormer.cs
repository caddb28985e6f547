/*
 * Computes analog filter responses, transfer functions and ladder element values from root arrays
 * and polynomials. MagResp and PhaseResp build Poly objects from zero and pole arrays and sample
 * their ratio along the imaginary axis. XferFn goes the other way, turning a Comp netlist into
 * numerator and denominator polynomials through nodal determinants. LadderSynth scans sign choices
 * and topology digit strings, and for each candidate calls sectionNext, which recurses one digit
 * at a time through sectionVal and divzero while filling a shared netlist array and a running
 * impedance. Bessel and Chebychev produce pole arrays, the first by an iterative Jacobian solve
 * and the second by mapping and refactoring roots.
 */
using System;

namespace Agilent.ModularInstruments.Core.DspLib
{
    /// <summary>
    /// Exception type whose format overloads build the message with String.Format before passing it
    /// to Exception; the routines in Filt throw System.Exception rather than this type.
    /// </summary>
    public class DspLibraryException : Exception
    {
        public DspLibraryException() : base() { }
        public DspLibraryException(String message) : base(message) { }
        public DspLibraryException(String format, params Object[] args) : base(String.Format(format, args)) { }
        public DspLibraryException(String message, Exception innerException) : base(message, innerException) { }
        public DspLibraryException(String format, Exception innerException, params Object[] args) : base(String.Format(format, args), innerException) { }
    }
    /// <summary>
    /// Static routines with no fields; all state passes through arguments, ref parameters and the
    /// netlist array.
    /// </summary>
    public class Filt
    {
        //Filter Magnitude Response
        public static double[] MagResp(Complex[] ef, Complex[] pf, double gain, double w0, double wmin, double wmax, int n)
        {
            // u is built from ef and used as the denominator, v from pf as the numerator, so each
            // sample is 20·log10|v(jw)/u(jw)|.
            Poly u, v;
            double[] fd = new double[n];
            // X stays on the imaginary axis: only its im part is set below.
            Complex X = new Complex(0.0, 0.0);
            double wstep;
            int k;

            u = new Poly(ef);
            v = new Poly(pf);
            // A nonzero gain rescales v so that |v/u| at jw0 equals sqrt(gain), which puts the
            // response at 10·log10(gain) dB there; e.g. gain 0.5 gives about -3.01 dB at w0. Zero
            // gain leaves v unscaled.
            if (gain != 0.0)
            {
                X.im = w0;
                v *= Math.Sqrt(gain) * u.Eval(X).Mag() / v.Eval(X).Mag();
            }
            // The samples include both ends, so n must be at least 2; e.g. wmin 0, wmax 10 and n
            // 11 give a step of 1 and points at 0, 1, …, 10. With n = 1 the step divides by zero.
            wstep = (wmax - wmin) / (n - 1);
            for (k = 0; k < n; ++k)
            {
                X.im = wmin + k * wstep;
                // A zero of u on the sampled axis makes this sample infinite.
                fd[k] = 20.0 * Math.Log10(v.Eval(X).Mag() / u.Eval(X).Mag());
            }
            return fd;
        }
        //Filter Phase Response
        public static double[] PhaseResp(Complex[] ef, Complex[] pf, double gain, double w0, double wmin, double wmax, int n)
        {
            // Each sample is the angle of v(jw)/u(jw) from Atan2, so values stay within (-π, π]
            // and are not unwrapped across frequency.
            Poly u, v;
            double[] fd = new double[n];
            Complex X = new Complex(0.0, 0.0), Y;
            double wstep;
            int k;

            u = new Poly(ef);
            v = new Poly(pf);
            // Same spacing as MagResp, so n must again be at least 2.
            wstep = (wmax - wmin) / (n - 1);
            for (k = 0; k < n; ++k)
            {
                X.im = wmin + k * wstep;
                Y = v.Eval(X) / u.Eval(X);
                fd[k] = Math.Atan2(Y.im, Y.re);
            }
            return fd;
        }
        //Transfer Function from Node Analysis
        //  Returns numerator and denominator polynomials of Vout/Vin
        public struct Comp
        {
            /// <summary>
            /// XferFn turns rlc into the power 2 - rlc of s, so C, R and L give s², s and s⁰ terms.
            /// </summary>
            public int rlc;     //0=C, 1=R, 2=L
            /// <summary>
            /// Node 0 is ground; every node above 0 becomes a row of the admittance matrix, up to
            /// the highest node number used.
            /// </summary>
            public int nodea;
            public int nodeb;
            /// <summary>
            /// LadderSynth fills this with normalized values first and then scales them by rin and
            /// fscale.
            /// </summary>
            public double val;
        }
        /// <summary>
        /// Builds the nodal admittance matrix with every entry multiplied by s so all terms stay
        /// polynomial, then applies Cramer's rule: the denominator is its determinant and the
        /// numerator the determinant with the OutNode column replaced by s in the InNode row,
        /// giving the OutNode voltage for a unit excitation at InNode.
        /// </summary>
        public static Poly[] XferFn(Comp[] net, int InNode, int OutNode)
        {
            Poly[] x = new Poly[2];
            int n, m, r;
            Poly s;

            // m ends as the highest node number in the netlist; node 0 gets no row.
            for (n = 0, m = 0; n < net.Length; ++n)
            {
                if (net[n].nodea > m)
                    m = net[n].nodea;
                if (net[n].nodeb > m)
                    m = net[n].nodeb;
            }
            // Entries that no element stamps stay null.
            Poly[,] yff = new Poly[m, m];
            for (n = 0; n < net.Length; ++n)
            {
                // Each element adds s times its admittance: a C of 2 gives 2s² (r = 2, coefficient
                // val), an R of 50 gives s/50 (r = 1), an L of 0.001 gives 1000 (r = 0, since
                // s·1/(sL) = 1/L).
                r = 2 - net[n].rlc;
                s = new Poly(r);
                s.Coef[r] = (r == 2 ? net[n].val : 1.0 / net[n].val);
                int A = net[n].nodea - 1;
                int B = net[n].nodeb - 1;
                // An index of -1 marks a grounded end: the element is stamped only on the other
                // node's diagonal, and one with both ends at ground adds nothing.
                if (A < 0)
                {
                    if (B >= 0)
                        yff[B, B] += s;
                }
                else if (B < 0)
                {
                    yff[A, A] += s;
                }
                else
                {
                    // A floating element uses the four-entry stamp: +sY on both diagonals and -sY
                    // on both off-diagonal entries.
                    yff[A, A] += s;
                    yff[B, B] += s;
                    yff[A, B] -= s;
                    yff[B, A] -= s;
                }
            }
            x[1] = Poly.Det(yff);
            s = new Poly(1);
            s.Coef[1] = 1.0;
            // Clears the OutNode column; after the loop r is still OutNode - 1, which selects the
            // column that receives s next.
            for (n = 0, r = OutNode - 1; n < m; ++n)
                yff[n, r] = null;
            yff[InNode - 1, r] = s;
            x[0] = Poly.Det(yff);
            // Divides out the common power of s: the scan stops at the first index, up to the
            // smaller degree, where either polynomial has a nonzero coefficient; e.g. if both have
            // zero s⁰ and s¹ coefficients but not s², both are divided by s².
            m = Math.Min(x[0].Degree, x[1].Degree);
            for (n = 0; n < m; ++n)
                if (x[0].Coef[n] != 0.0 || x[1].Coef[n] != 0.0)
                    break;
            s = new Poly(n);
            s.Coef[n] = 1.0;
            x[0] /= s;
            x[1] /= s;
            return x;
        }
        //Top Level Filter Synthesis Routine
        public static Comp[] LadderSynth(Complex[] ef, Complex[] pf, double rin, double gain, ref string top0, ref long zsel0, ref long rsel0, 
                                         double w0, double fscale, int opt, double[] part)
        {
            // Searches for a ladder realizing zeros ef and poles pf. rsel counts sign and swap
            // choices, top is a digit string choosing one section type per position, and zsel
            // orders the attenuation frequencies; top0, zsel0 and rsel0 give the start and receive
            // the values of a found network, so a later call can continue the scan. opt bit 1
            // keeps the starting rsel, bit 2 freezes top, bit 4 freezes zsel, and bits 8 and 16 go
            // on to sectionVal. part supplies fractions for digit-8 sections.
            int n, m, v;
            double[] w2;
            Poly v1, v2;
            int dgz, dgp, i;
            long rsel, zsel;
            string top;
            Complex[] s1, s2;

            // w2 gets the square of each positive imaginary part among pf[1..]; e.g. poles at ±2j
            // contribute one entry, 4. Its length is the number of attenuation frequencies the
            // topology must place.
            for (n = 1, m = 0; n < pf.Length; ++n)
                if (pf[n].im > 0)
                    ++m;
            w2 = new double[m];
            for (n = 1, m = 0; n < pf.Length; ++n)
                if (pf[n].im > 0)
                    w2[m++] = pf[n].im * pf[n].im;
            // Element 0 of both caller arrays is overwritten before the polynomials are built.
            pf[0].re = ef[0].re = 1.0;
            pf[0].im = ef[0].im = 0.0;
            Poly yp = new Poly(pf);
            Poly ye = new Poly(ef);
            dgp = yp.Degree;
            dgz = ye.Degree;
            //Reduce polynomials;
            for (i = 0; i < dgp; ++i)
                if (yp.Coef[i] != 0.0)
                    break;
            // After the scan above, i is the lowest index with a nonzero yp coefficient, or dgp if
            // none below dgp; it serves below as the power of s counted in the size estimates.
            if (dgp > dgz) throw new Exception("More zeros than poles.");
            //Realizability Constraint
            Complex[] h2 = new Complex[ef.Length];
            // h2 maps each ef root r to conj(r)² + w0², with element 0 set to -1 for odd dgz and 1
            // otherwise; e.g. r = -1+2j with w0 = 1 gives -3+4j+1 = -2+4j.
            h2[0].re = (dgz & 1) == 1 ? -1 : 1;
            double w02sq = w0 * w0;
            for (n = 1; n < ef.Length; ++n)
            {
                h2[n] = ef[n];
                h2[n].im *= -1;
                h2[n] = h2[n] * h2[n] + w02sq;
            }
            Poly hep = new Poly(h2);
            Complex[] x1 = new Complex[pf.Length];
            // x1 holds each pf root squared plus w0², with element 0 carrying the parity sign of
            // dgp.
            x1[0].re = (dgp & 1) == 1 ? -1 : 1;
            for (n = 1; n < pf.Length; ++n)
            {
                x1[n] = pf[n];
                x1[n].im *= -1;
                x1[n] = pf[n] * pf[n] + w02sq;
            }
            Poly x1p = new Poly(x1);
            x1[0].re = 1.0;
            // A second copy of x1, with imaginary part -1 on each entry whose real part equals
            // w0², is multiplied into x1p.
            for (n = 1; n < x1.Length; ++n)
                if (x1[n].re == w02sq)
                    x1[n].im = -1;
            x1p *= new Poly(x1);    //Even and odd in sjw
            //General Solution that Satisfies Realizability Constraint

            //Look for roots of imaginary axis
            Poly q1 = hep * x1p.Derivative() - hep.Derivative() * x1p;
            // q1 is the numerator of the derivative of x1p/hep, so its real roots are the
            // stationary points of that ratio.
            Complex[] q = q1.Roots();
            //Find min value of continuous constraint residues
            double minr20 = x1p.Coef[0] / hep.Coef[0];
            for (n = 1; n < q.Length; ++n)
                if (q[n].im == 0)
                {
                    double r20 = x1p.Eval(q[n].re) / hep.Eval(q[n].re);
                    if (r20 > minr20) minr20 = r20;
                }
            // Scales x1p so that this largest ratio becomes |gain|; e.g. a peak of 4 with gain 2
            // multiplies x1p by 0.5.
            x1p *= Math.Abs(gain) / minr20;
            //Solve general case
            Poly nump = hep - x1p;
            s1 = nump.Roots();
            // Undoes the w0² shift on the roots of hep - x1p; for odd degree element 0 changes
            // sign.
            for (n = 1; n < s1.Length; ++n)
                s1[n] -= w02sq;
            if ((nump.Degree & 1) == 1)
                s1[0] *= -1;
            // Each root x becomes -Sqrt(x); a real negative root raises "Gain too high." and ends
            // the synthesis.
            for (n = 0; n < s1.Length; ++n)
            {
                if (s1[n].im == 0 && s1[n].re < 0)
                    throw new Exception("Gain too high.");
                s1[n] = -s1[n].Sqrt();
            }
            // Working copies: zsel and top change during the scan and are written back to the ref
            // arguments only when a network is returned.
            zsel = zsel0;
            top = top0;
            // rsel bits below s1.Length choose which roots get their real part negated, and bit
            // s1.Length swaps v1 and v2; e.g. with three roots rsel runs up to 15 and values 8 to
            // 15 swap.
            for (rsel = rsel0; rsel < 1 << (s1.Length + 1); ++rsel)
            {
                // v = dgz - (dgp - i)/2 is the minimum top length; e.g. dgz 5, dgp 4 and i 0 give
                // v = 3, padding "1" to "100".
                for (v = dgz - (dgp - i) / 2; top.Length < v; top += "0") ;//Minimum length of top vector
                // With dgz 5, dgp 4 and i 0 this gives 9 netlist slots; each digit 8 or 9 adds one
                // below.
                int nn = 2 + dgz + (dgp - i) / 2;         //Minimum number of elements that can be generated
                if ((opt & 1) == 1 && rsel != rsel0)
                    break;

                s2 = new Complex[s1.Length];
                for (n = 0; n < s2.Length; ++n)
                {
                    s2[n].re = s1[n].re * ((rsel & (1 << n)) != 0 ? -1 : 1);
                    s2[n].im = s1[n].im;
                }
                Poly nx = new Poly(s2);
                // v1 takes the even coefficients of ye + nx and v2 the odd coefficients of ye -
                // nx, each packed as a polynomial in the square; e.g. a degree-5 ye gives v1 from
                // indices 0, 2, 4 and v2 from 1, 3, 5.
                v1 = new Poly(ye.Degree >> 1);
                for (n = 0, m = 0; n <= v1.Degree; ++n, m += 2)
                    v1.Coef[n] = ye.Coef[m] + nx.Coef[m];
                v2 = new Poly((ye.Degree - 1) >> 1);
                for (n = 0, m = 1; n <= v2.Degree; ++n, m += 2)
                    v2.Coef[n] = ye.Coef[m] - nx.Coef[m];
                // rr ends as -1 plus 2 per power of pol divided out of v1 minus 2 per power
                // divided out of v2; e.g. one from v1 and none from v2 gives 1.
                int rr = -1;
                Poly pol = new Poly(1);
                pol.Coef[1] = 1.0;
                for (n = 0; n < v1.Degree && v1.Coef[0] == 0.0; ++n)
                {
                    v1 /= pol;
                    rr += 2;
                }
                for (n = 0; n < v2.Degree && v2.Coef[0] == 0.0; ++n)
                {
                    v2 /= pol;
                    rr -= 2;
                }
                v1.Resize();
                v2.Resize();
                // Rejects the choice when |rr| is not 1 or cancellation left too few total degrees
                // for ye; the next rsel is then tried with top and zsel reset unless opt bits 2 or
                // 4 freeze them, and with opt bit 1 the scan ends.
                if (Math.Abs(rr) != 1 || v1.Degree + v2.Degree + 1 < ye.Degree)
                {
                    if ((opt & 1) != 0)
                        break;              //No theoretically valid IZ network
                    if ((opt & 2) == 0)
                        top = new string('0', v);
                    if ((opt & 4) == 0)
                        zsel = 0;
                    continue;
                }
                // The swap bit exchanges the two halves and flips the sign of rr.
                if ((rsel & (1L << s2.Length)) != 0)
                {
                    Poly tpol = v1;
                    v1 = v2;
                    v2 = tpol;
                    rr *= -1;
                }
                // zsmax is zsel divided by L! for L attenuation frequencies, so it is nonzero once
                // zsel passes the L! orderings; e.g. L 3 and zsel 6 give 6/3/2 = 1.
                long zsmax = zsel;
                for (m = w2.Length; m > 1; --m)
                    zsmax /= m;
                // An exhausted zsel throws when frozen; otherwise it restarts at 0 and the last
                // top digit advances, or with top frozen the next rsel is tried.
                if (zsmax != 0)
                {
                    if ((opt & 4) != 0)
                        throw new Exception("Topology selector frozen out of range.");
                    zsel = 0;
                    if ((opt & 2) != 0)
                        continue;
                    m = Convert.ToInt32(top.Substring(top.Length - 1)) + 1;
                    top = top.Substring(0, top.Length - 1) + m.ToString("0");
                }
                // Each pass checks the current top against counting rules, tries to build it, and
                // on failure advances top like an odometer until a network is built or the digits
                // run out.
                bool success = false;
                while (!success)
                {
                    int da, db, dc, ddelem, decomp;
                    da = v1.Degree; db = v2.Degree; dc = rr;
                    n = i; ddelem = w2.Length; decomp = top.Length;
                    // da and db are the degrees of v1 and v2, dc the parity sign from rr, n the
                    // remaining power of s and ddelem the frequencies still to place; a complete
                    // string must bring ddelem, n and nna all to zero.
                    int nna = da + db + 1 - n - 2 * ddelem;
                    int ea = 0, ngnd = 1, nljf = 1;
                    for (m = 0; m < decomp; ++m)
                    {

                        // The check that follows breaks at the first digit the current degrees and
                        // dc do not allow, leaving m at that position; e.g. digits 0 and 8 need dc
                        // -1 with da = db, or dc 1 with db = da + 1.
                        ea = Convert.ToInt32(top.Substring(m, 1));
                        //
                        //Termination check for invalid section;
                        //
                        if (ea > 8 ||
                            ((ea == 0 || ea == 8) && !((dc == -1 && da == db) || (dc == 1 && da + 1 == db))) ||
                            (ea == 1 && !((dc == -1 && da == db + 1) || (dc == 1 && da == db))) ||
                            (ea == 2 && !((dc == -1 && da == db && da > 0) || (dc == 1 && da + 1 == db && da > 0))) ||
                            (ea == 3 && !((dc == -1 && da == db + 1 && db > 0) || (dc == 1 && da == db && db > 0))) ||
                            (ea == 4 && !(dc == -1 && db <= da)) || (ea == 5 && !(dc == 1 && db >= da)) ||
                            (ea == 6 && !(dc == -1 && db <= da && db >= 1)) || (ea == 7 && !(dc == 1 && da <= db && da >= 1)))
                            break;
                        //
                        //Construct element
                        //
                        if ((ea & 2) != 0)  //gnd then mod parameters
                        {
                            // Digits 2, 3, 6 and 7 place one attenuation frequency and lower both
                            // degrees.
                            --ddelem; --da; --db;
                        }

                        if (ea == 4 || ea == 6)
                        {
                            // ngnd (digits 4 to 7) and nljf (digits 0 to 3) remember the kind of
                            // the previous section; each change of kind uses up one unit of n or
                            // nna, while repeats cost nothing.
                            if (ngnd != 2) { ngnd = 2; --n; }
                        }
                        if (ea == 5 || ea == 7)
                        {
                            if (ngnd != 0) { ngnd = 0; --n; }
                        }
                        if (ea == 1 || ea == 3)
                        {
                            if (nljf != 2) { nljf = 2; --nna; }
                        }
                        if (ea == 0 || ea == 2)
                        {
                            if (nljf != 0) { nljf = 0; --nna; }
                        }
                        if (ea == 1 || ea == 4) --da;
                        if (ea == 0 || ea == 5) --db;
                        if (ea == 4 || ea == 5) dc *= -1;
                        // Any counter below zero ends the check at this digit.
                        if (ddelem < 0 || nna < 0 || n < 0) break;
                        if (ea == 8 || ea == 9) ++nn;
                    }
                    // Running through every digit with counters left over counts as a failure of
                    // the last digit, so the advance below starts there.
                    if (m >= decomp)        //Success
                        if (ddelem != 0 || nna != 0 || n != 0) m = decomp - 1;         //decomposition not complete
                    if (m >= decomp)        //success
                    {
                        // Slot 0 is a normalized 1-ohm source resistor from ground to node 1, and
                        // val starts as its impedance; sectionNext fills slots from 1 and updates
                        // val to the impedance seen at the last node.
                        Comp[] netlist = new Comp[nn];
                        Complex val = new Complex(1.0, 0.0);
                        netlist[0].nodea = 0;
                        netlist[0].nodeb = 1;
                        netlist[0].rlc = 1;
                        netlist[0].val = val.re;
                        if (success = sectionNext(v1, v2, rr, w2, w0, top, 1, 1, ref zsel, ref netlist, ref val, opt, part, 0))
                        {
                            // ro is nx(-jw0)/ye(jw0), negated for even dgp and again for the swap
                            // bit.
                            Complex jw = new Complex(0, w0);
                            Complex rx = nx.Eval(-jw);
                            Complex ry = ye.Eval(jw);
                            Complex ro = rx / ry;
                            if ((dgp & 1) == 0)
                                ro *= -1;
                            if ((rsel & (1L << s2.Length)) != 0)
                                ro *= -1;
                            //Terminate last node with resistor
                            i = netlist.Length - 1;
                            netlist[i].nodea = 0;
                            netlist[i].nodeb = netlist[i - 1].nodeb;
                            netlist[i].rlc = 1;
                            // The last slot terminates the final node in a resistor of Re(val·(1 -
                            // ro)/(1 + ro)); e.g. val 1 and ro 1/3 give 0.5.
                            netlist[i].val = (val * (1 - ro) / (1 + ro)).re;
                            // Denormalizes: with rin 50 and fscale 1000, a normalized C of 1
                            // becomes 2e-5, an L of 1 becomes 0.05 and an R of 1 becomes 50.
                            for (i = 0; i < netlist.Length; ++i)
                            {
                                if (netlist[i].rlc == 0)       //Capacitances
                                    netlist[i].val /= rin * fscale;
                                else if (netlist[i].rlc == 2) //Inductances
                                    netlist[i].val *= rin / fscale;
                                else if (netlist[i].rlc == 1) //Resistances
                                    netlist[i].val *= rin;
                            }
                            // Returns the values that produced this network so a caller can resume
                            // from them.
                            top0 = top;
                            zsel0 = zsel;
                            rsel0 = rsel;
                            return netlist;
                        }
                    }
                    // A failed top resets zsel unless frozen; with top frozen the loop exits to
                    // the next rsel.
                    if ((opt & 4) == 0)
                        zsel = 0;
                    if ((opt & 2) != 0)
                        break;
                    // Advances top: the failing digit is incremented and later digits dropped;
                    // past 7 the carry moves one position left, and a carry out of position 0 ends
                    // this rsel. E.g. "013" failing at position 1 becomes "02", padded to "020";
                    // "017" failing at position 2 becomes "018", carried to "02" and padded to
                    // "020".
                    int ie = System.Math.Min(m, decomp - 1);
                    ++ea;
                    top = top.Substring(0, ie) + ea.ToString("0");
                    if (ea > 7)
                    {
                        if (m-- <= 0) break;
                    }
                    if (ea > 7)
                    {
                        ea = Convert.ToInt32(top.Substring(m, 1));
                        top = top.Substring(0, m) + (ea + 1).ToString("0");
                    }
                    while (top.Length < v)
                        top += "0";
                }
                // Moves to the next rsel, resetting top and zsel unless frozen; opt bit 1 stops
                // here.
                if ((opt & 1) != 0) break;
                if ((opt & 2) == 0)
                    top = new string('0', v);
                if ((opt & 4) == 0)
                    zsel = 0;
            }
            // Reached when every rsel is used up, or opt bit 1 ends the scan, without a network.
            throw new Exception("Scan complete.");
        }
        //Bessel Filter Generator
        // dt = delay in seconds
        // w1 = delay match frequency
        // w2 = stop band edge
        public static Complex[] Bessel(double w1, double w2, double dt, out double t0, int n)
        {
            // Solves for n roots ei: each pass forms a residual dlk and its Jacobian yff, passes
            // them to Dsp.Ludcmp and Dsp.Lubksb, and subtracts the resulting dlk from ei. The
            // returned poles are w2 times ef, which is derived from each ei, and t0 receives a
            // delay figure from the best pass.
            int i, k, m, oi, es = 0;
            double g, dw, big, mm, d;
            double ow;
            Complex z, cx;
            Complex t2 = (Complex)0.0;
            Complex[] ei = new Complex[n];
            Complex[] ef = new Complex[n];
            Complex[,] yff = new Complex[n, n];
            Complex[] pf = new Complex[n];
            Complex[] dlk = new Complex[n];
            int[] indx;
            double dt2 = dt * w2;
            double wp = w1 / w2;
            double wp2 = wp * wp;
            t0 = 0.0;

            // Starting roots come in pairs g ± j·ow with ow stepping by dw = 2g/(n-1), each mapped
            // through sqrt((t²+1)/(t²+wp2)); for odd n the last is real. n = 1 divides by zero
            // here.
            g = wp - 1.0;
            ow = 1.0;
            dw = 2.0 * g / (n - 1);
            for (m = 0; m < n; ++m)
            {
                //initial roots of all-pass
                t2.re = g; t2.im = m < n - 1 ? ow : 0.0;
                t2 *= t2; t2 = (t2 + 1.0) / (t2 + wp2);
                ei[m] = t2.Sqrt();

                if (++m == n) break;
                t2.re = g; t2.im = -ow;
                t2 *= t2; t2 = (t2 + 1.0) / (t2 + wp2);
                ei[m] = t2.Sqrt();

                ow += dw;
            }
            big = 0.0;
            mm = 0.0;
            // At most 20000 passes; big is the squared norm of the residual.
            for (k = 0; k < 20000; ++k)    //iteration loop
            {
                big = 0.0;

                for (oi = 0; oi < n; ++oi)        //form denominator
                {
                    z = ei[oi] * ei[oi];
                    // Each ef is forced into the left half plane.
                    ef[oi] = ((1.0 - z * wp2) / (z - 1.0)).Sqrt();
                    if (ef[oi].re > 0.0)
                        ef[oi] *= -1.0;
                    cx = dt2 * (1.0 - wp2) / (1.0 - wp2 * z);
                    for (i = 0; i < n; ++i)
                        if (i != oi)
                            cx *= (ei[i] + ei[oi]) / (ei[i] - ei[oi]);
                    dlk[oi] = (z - 1.0) / (ef[oi] * z) + cx;
                    big += dlk[oi].re * dlk[oi].re + dlk[oi].im * dlk[oi].im;
                    for (m = 0; m < n; ++m)
                    {
                        if (m == oi)
                        {
                            t2.re = t2.im = 0.0;
                            for (i = 0; i < n; ++i)
                                if (i != oi)
                                    t2 += ei[i] / (ei[i] * ei[i] - z);
                            t2 += ei[oi] * wp2 / (1.0 - z * wp2);
                            t2 *= 2.0 * cx;
                            yff[oi, m] = t2 + (2.0 / z + wp2 / (ef[oi] * ef[oi]) + 1.0) / (ef[oi] * ei[oi]);
                        }
                        else
                            yff[oi, m] = 2.0 * ei[oi] * cx / (z - ei[m] * ei[m]);
                    }
                }
                // A pass is recorded on the first pass or when big beats the best mm so far; es
                // then counts down 2, 1, 0 on passes without improvement, so the third such pass
                // in a row ends the loop.
                if (k == 0 || big < mm)
                {
                    t2.re = 1.0;
                    t2.im = 0.0;
                    Complex tn = new Complex(1.0, 0.0);
                    for (i = 0; i < n; ++i)
                    {
                        pf[i] = w2 * ef[i];
                        // Poles whose imaginary part is below 1e-5 of their real part in size are
                        // made real.
                        if (Math.Abs(pf[i].im / pf[i].re) < 1e-5)
                            pf[i].im = 0.0;
                        t2 *= (ei[i] + 1.0) / (ei[i] - 1.0);
                        tn *= (ei[i] - 1.0) / (ei[i] + 1.0);
                    }
                    // dt2/(4·w2) equals dt/4, so t0 is dt/4 times the real part of the two
                    // products.
                    t0 = (t2 + tn).re * dt2 / (4.0 * w2);
                    mm = big;
                    es = 3;
                }
                else if (--es <= 0) break;
                indx = new int[n];
                // Passes without improvement still apply their step; pf and t0 keep the last
                // recorded values.
                Dsp.Ludcmp(yff, n, indx, out d);
                Dsp.Lubksb(yff, n, indx, dlk);
                for (i = 0; i < n; ++i)
                    ei[i] -= dlk[i];
            }
            return pf;
        }
        //Chebychev Stopband Filter Generator
        public static Complex[] Chebychev(double w, double t, double db, int ne, Complex[] pf)
        {
            // Maps each pf root through -sqrt((y²t²+1)/(y²+w²)), fills the rest with -t, scales
            // even coefficients by a ripple factor, refactors, maps the roots back through
            // -sqrt((1 - w²y²)/(y² - t²)), and puts a gain in element 0.
            int j, k;
            int m = 0;
            double t2 = t * t;
            double d1 = w * w;
            Complex y = new Complex(0.0, 0.0);
            Complex[] pvec2 = new Complex[ne + 1];
            pvec2[0] = pf[0];
            // A complex pf entry contributes two mapped roots, from its square and the conjugate
            // of that square, and a real one only one; the count must not pass ne.
            for (j = m = 1; j < pf.Length; ++j)
            {
                y = pf[j] * pf[j];
                pvec2[m++] = -Complex.Sqrt((y * t2 + 1.0) / (y + d1));
                y.im = -y.im;
                if (pf[j].im != 0.0)
                    pvec2[m++] = -Complex.Sqrt((y * t2 + 1.0) / (y + d1));
            }
            // Positions up to ne still unfilled get -t.
            for (; m <= ne; ++m)
                pvec2[m] = new Complex(-t, 0.0);
            Poly sx = new Poly(pvec2);
            // rip = 10^(|db|/20); e.g. db 20 or -20 gives 10, multiplying coefficients 0, 2, 4, ….
            double rip = Math.Pow(10.0, Math.Abs(db) / 20.0);
            for (j = 0; j <= ne; j += 2)
                sx.Coef[j] *= rip;
            pvec2 = sx.Factor();
            pvec2[0].re = 1.0;
            for (k = 1; k <= ne; ++k)
            {
                y = pvec2[k] * pvec2[k];
                pvec2[k] = -Complex.Sqrt((1.0 - d1 * y) / (y - t2));
            }
            sx = new Poly(pf); Poly sz = new Poly(pvec2);
            y.re = 0.0; y.im = w > 0 ? w : 1.0 / t;
            // Element 0 sets the gain to rip times the ratio of the two polynomial magnitudes at
            // j·w, or at j/t when w is not positive.
            pvec2[0].re = rip * sx.Eval(y).Mag() / sz.Eval(y).Mag();
            return pvec2;
        }
        //Used by LadderSynth
        static bool sectionNext(Poly u, Poly v, int k, double[] w2, double w0, string top, int icomp, int inode, ref long zsel,
                                ref Comp[] netlist, ref Complex zout, int opt, double[] part, int nprt)
        {
            // Consumes the first digit of top: builds that section with sectionVal, then recurses
            // on the remaining digits with the frequency used removed from w2. zsel is a
            // mixed-radix index over those choices: rsel = zsel / (L-1)! picks the frequency here,
            // the remainder goes to the recursion, and on success zsel is rebuilt from what was
            // used.
            Poly uu, vv;
            int uk, uicomp, uinode;
            Complex uzout;
            int t;
            long rsel = 0, xk, zrest;

            // An empty top ends the recursion successfully.
            if (top.Length == 0) return true;
            // Invariant: |2·(deg u - deg v) + k| must be 1; e.g. degrees 2 and 2 with k -1 pass,
            // degrees 3 and 1 do not.
            if (Math.Abs(2 * (u.Degree - v.Degree) + k) != 1) throw new Exception();
            /*
             *1.0     Function Description
             *
             *This function determines all possible partial inductance-last ladder
             *  sections based on the function value from sectionVal.  For each
             *  valid section it calls sectionNext to terminate the section.  False
             *  is returned if section is invalid or if any recurrsive call returns
             *  false.
             */
            uu = u.Clone(); vv = v.Clone(); uk = k; uicomp = icomp; uinode = inode; uzout = zout;
            // Digits 2, 3, 6 and 7 use an attenuation frequency.
            t = Convert.ToInt32(top.Substring(0, 1));
            xk = 1L;
            zrest = zsel;
            rsel = 0;
            bool rmod = t == 2 || t == 3 || t == 6 || t == 7;
            if (rmod)
            {
                // xk = (L-1)! for L frequencies; e.g. L 3 and zsel 5 give xk 2, rsel 2 and zrest
                // 1.
                for (int s = w2.Length - 1; s > 1; --s)
                    xk *= s;
                rsel = System.Math.DivRem(zsel, xk, out zrest);
            }
            // Digits above 7 take the next part entry, or 0 once part is used up.
            double rpart = t > 7 && nprt < part.Length ? part[nprt++] : 0.0;
            bool good = false;
            // sectionVal changes its ref arguments only when it returns true, so a failed try
            // leaves uu, vv and the counters intact for the next frequency. Without opt bit 4 a
            // failure moves on and resets zrest; with it, or for digits without a frequency, one
            // try is made.
            do
            {
                double w;
                w = rmod ? w2[rsel] : 0.0;
                good = sectionVal(ref uu, ref vv, ref uk, ref t, w, netlist, ref uicomp, ref uinode, ref uzout, w0, opt, rpart);
                if ((opt & 4) != 0 || !rmod) break;
                if (!good)
                    zrest = 0;
                if (good) break;
            } while (++rsel < w2.Length);
            if (!good)
                return false;
            zout = uzout;
            string stop;
            double[] wtest;
            stop = top.Substring(1);
            // wtest is w2 without the frequency just used, so none is placed twice.
            wtest = new double[w2.Length - (rmod ? 1 : 0)];
            int nn, n;
            for (n = nn = 0; n < wtest.Length; ++nn)		//Don't select element R already chosen
            {
                if (nn != rsel || !rmod)
                    wtest[n++] = w2[nn];
            }
            // A failed recursion returns false without trying another frequency at this level.
            if (sectionNext(uu, vv, uk, wtest, w0, stop, uicomp, uinode, ref zrest, ref netlist, ref zout, opt, part, nprt))
            {
                // Rebuilds zsel; e.g. rsel 2, xk 2 and zrest 1 give 5.
                zsel = rsel * xk + zrest;
                return true;
            }
            return false;
        }
        /*
        *1.0     Function Description
        *
        *This function finds the structure and element value of a single 'top'
        *  decomposition, given the if function numerator and
        *  denominator, u and v, respectively.  The degree of the difference
        *  must be one.  Either u or v may have degree 0, but not both.  Several
        *  select options determine strategies under which the network is
        *  constructed.
        *
        *Input Args:
        *  u[z][udeg]	    Numerator Coefficients from 0 to udeg
        *  v[w][vdeg]	    Denominator Coefficients from 0 to vdeg
        *  k		    Incrementing condition on u, +1 or -1
        *  t		    Function value
        *  w2	    Atennuation root for topology selector
        *  icomp	    Last edge index on entry
        *  inode	    Last node index on entry
        *  zout	    Output impedance of subnetwork
        *  w0              Angular frequency
        *  opt		    Selector options:
        *             0x08=Allow sections with R<0
        *             0x10=Allow sections with R<0 in second branch
        *
        *Output Args:
        *  u[z][udeg]	    Numerator Coefficients from 0 to udeg
        *  v[w][vdeg]	    Denominator Coefficients from 0 to vdeg
        *  t		    Topology selector
        *  icomp	    Last edge index on exit
        *  inode	    Last node edge on exit
        *  zout	    Input impedance
        */
        static bool sectionVal(ref Poly u, ref Poly v, ref int k, ref int t, double w2, Comp[] netlist, ref int icomp, ref int inode, ref Complex zout,
                               double w0, int opt, double part)
        {
            Complex jw;
            int ndu, ndv;
            double r;
            double rm1, rm2;
            bool noneg = (opt & 0x08) != 0;      //Allow r < 0
            bool noneg2 = (opt & 0x10) != 0;     //Allow r < 0 in second branch

            ndu = u.Degree;
            ndv = v.Degree;
            jw = new Complex(0.0, w0);

            // pol is the first-degree monomial that raises u or v by one degree depending on k.
            Poly pol = new Poly(1);
            pol.Coef[1] = 1.0;
            switch (t)
            {
                case 0: //C from source
                    if (k == -1 && ndu == ndv || k == 1 && (ndu + 1) == ndv) ;
                    else throw new Exception();
                    // The shunt C is the ratio of leading coefficients; subtracting r times u
                    // (times pol when k is 1) cancels v's leading term, which Resize drops, or the
                    // constant is zeroed when v has degree 0.
                    r = v.Coef[ndv] / u.Coef[ndu];
                    if (r < 0.0 && !noneg) return false;
                    netlist[icomp].nodea = 0;
                    netlist[icomp].nodeb = inode;
                    netlist[icomp].rlc = 0;
                    netlist[icomp++].val = r;
                    v -= r * (k == 1 ? pol * u : u);
                    if (ndv > 0) v.Resize(ndv - 1);
                    else v.Coef[0] = 0.0;
                    // Puts a shunt capacitance across zout; e.g. zout 1, r 1 and w0 1 give 1/(1+j)
                    // = 0.5-0.5j.
                    zout /= 1.0 + r * jw * zout;
                    break;
                case 1: //L in series
                    if (k == -1 && ndu == (ndv + 1) || k == 1 && ndu == ndv) ;
                    else throw new Exception();
                    // Mirrors case 0 with u and v exchanged; zout gains jw0·r.
                    r = u.Coef[ndu] / v.Coef[ndv];
                    if (r < 0.0 && !noneg2) return false;
                    netlist[icomp].nodea = inode; ++inode; netlist[icomp].nodeb = inode;
                    netlist[icomp].rlc = 2;
                    netlist[icomp++].val = r;
                    u -= r * (k == 1 ? v : pol * v);
                    if (ndu > 0) u.Resize(ndu - 1);
                    else u.Coef[0] = 0.0;
                    zout += r * jw;
                    break;
                case 2: //C from source then L to next node
                    if (k == -1 && ndu == ndv || k == 1 && (ndu + 1) == ndv) ;
                    else throw new Exception();
                    Poly vn = v.Clone();
                    // divzero removes a factor at -w2 from each half: r becomes a shunt C, rm1 a C
                    // from inode to inode+1 and rm2 = 1/(rm1·w2) an L across the same pair, a tank
                    // resonant where ω² = w2; e.g. w2 4 and rm1 0.5 give rm2 0.5.
                    r = divzero(ref vn, k == 1 ? pol * u : u, w2);
                    if (r < 0.0 && !noneg) return false;
                    Poly un = u.Clone();
                    rm1 = 1.0 / divzero(ref un, k == 1 ? vn : pol * vn, w2);
                    // Both 0x08 and 0x10 must be set for the second value to be negative.
                    if (rm1 < 0.0 && !(noneg & noneg2)) return false;
                    // u, v and netlist change only after every check passes, so a false return
                    // leaves the arguments unchanged.
                    u = un; v = vn;
                    netlist[icomp].nodea = 0;
                    netlist[icomp].nodeb = inode;
                    netlist[icomp].rlc = 0;
                    netlist[icomp++].val = r;
                    netlist[icomp].nodea = inode;
                    netlist[icomp].nodeb = inode + 1;
                    netlist[icomp].rlc = 0;
                    netlist[icomp++].val = rm1;
                    netlist[icomp].nodea = inode;
                    ++inode;
                    netlist[icomp].nodeb = inode;
                    netlist[icomp].rlc = 2;
                    netlist[icomp++].val = (rm2 = 1.0 / (rm1 * w2));
                    zout /= 1.0 + r * jw * zout;
                    // Adds the tank impedance jωL/(1 + LC(jω)²) in series.
                    zout += rm2 * jw / (1.0 + rm1 * rm2 * jw * jw);
                    break;
                case 3: //L from source then C to next node
                    if (k == -1 && ndu == (ndv + 1) || k == 1 && ndu == ndv) ;
                    else throw new Exception();
                    un = u.Clone();
                    // A series L to inode+2, then a shunt L at inode+1 and a C from inode+1 to
                    // inode+2 with rm1 = 1/(rm2·w2); inode advances by two.
                    r = divzero(ref un, k == 1 ? v : pol * v, w2);
                    if (r < 0.0 && !noneg2) return false;
                    vn = v.Clone();
                    rm2 = 1.0 / divzero(ref vn, k == 1 ? pol * un : un, w2);
                    if (rm2 < 0.0 && !(noneg & noneg2)) return false;
                    u = un; v = vn;
                    netlist[icomp].nodea = inode;
                    inode += 2;
                    netlist[icomp].nodeb = inode;
                    netlist[icomp].rlc = 2;
                    netlist[icomp++].val = r;
                    netlist[icomp].nodea = 0;
                    netlist[icomp].nodeb = inode - 1;
                    netlist[icomp].rlc = 2;
                    netlist[icomp++].val = rm2;
                    netlist[icomp].nodea = inode - 1;
                    netlist[icomp].nodeb = inode;
                    netlist[icomp].rlc = 0;
                    netlist[icomp++].val = (rm1 = 1.0 / (rm2 * w2));
                    zout += r * jw;
                    zout /= 1.0 + rm1 * jw * zout / (1.0 + rm2 * rm1 * jw * jw);
                    break;
                case 4: //C in series
                    // Uses the constant coefficients instead of the leading ones and flips k.
                    if (k != -1 || ndv > ndu) throw new Exception();
                    r = v.Coef[0] / u.Coef[0];
                    if (r < 0.0 && !noneg) return false;
                    netlist[icomp].nodea = inode;
                    ++inode;
                    netlist[icomp].nodeb = inode;
                    netlist[icomp].rlc = 0;
                    netlist[icomp++].val = r;
                    u = (u - (v / r)) / pol;
                    u.Resize(ndu - 1);
                    k = -k;
                    zout += 1.0 / (r * jw);
                    break;
                case 5: //L shunt
                    // Mirrors case 4 with u and v exchanged.
                    if (k != 1 || ndv < ndu) throw new Exception();
                    r = u.Coef[0] / v.Coef[0];
                    if (r < 0.0 && !noneg2) return false;
                    netlist[icomp].nodea = 0;
                    netlist[icomp].nodeb = inode;
                    netlist[icomp].rlc = 2;
                    netlist[icomp++].val = r;
                    v = (v - u / r) / pol;
                    v.Resize(ndv - 1);
                    k = -k;
                    zout /= 1.0 + zout / (jw * r);
                    break;
                case 6: //C from source follows L to next node
                    if (k != -1 || ndv > ndu) throw new Exception();
                    un = u.Clone();
                    // Same layout as case 3 with a series C in place of the series L.
                    r = 1.0 / divzero(ref un, v, w2);
                    if (r < 0.0 && !noneg) return false;
                    vn = v.Clone();
                    rm2 = 1.0 / divzero(ref vn, un, w2);
                    if (rm2 < 0.0 && !(noneg & noneg2)) return false;
                    u = un; v = vn;
                    netlist[icomp].nodea = inode;
                    inode += 2;
                    netlist[icomp].nodeb = inode;
                    netlist[icomp].rlc = 0;
                    netlist[icomp++].val = r;
                    netlist[icomp].nodea = 0;
                    netlist[icomp].nodeb = inode - 1;
                    netlist[icomp].rlc = 2;
                    netlist[icomp++].val = rm2;
                    netlist[icomp].nodea = inode - 1;
                    netlist[icomp].nodeb = inode;
                    netlist[icomp].rlc = 0;
                    netlist[icomp++].val = (rm1 = 1.0 / (rm2 * w2));
                    zout += 1.0 / (r * jw);
                    zout /= 1.0 + rm1 * jw * zout / (1.0 + rm2 * rm1 * jw * jw);
                    break;
                case 7: //C in shunt before L to output
                    if (k != 1 || ndu > ndv) throw new Exception();
                    vn = v.Clone();
                    // A shunt L followed by the tank of case 2.
                    r = 1.0 / divzero(ref vn, u, w2);
                    if (r < 0.0 && !noneg2) return false;
                    un = u.Clone();
                    rm1 = 1.0 / divzero(ref un, vn, w2);
                    if (rm1 < 0.0 && !(noneg & noneg2)) return false;
                    u = un; v = vn;
                    netlist[icomp].nodea = 0;
                    netlist[icomp].nodeb = inode;
                    netlist[icomp].rlc = 2;
                    netlist[icomp++].val = r;
                    netlist[icomp].nodea = inode;
                    netlist[icomp].nodeb = inode + 1;
                    netlist[icomp].rlc = 0;
                    netlist[icomp++].val = rm1;
                    netlist[icomp].nodea = inode;
                    ++inode;
                    netlist[icomp].nodeb = inode;
                    netlist[icomp].rlc = 2;
                    netlist[icomp++].val = (rm2 = 1.0 / (rm1 * w2));
                    // Combines zout in parallel with the shunt L.
                    zout = 1.0 / (1.0 / zout + 1.0 / (r * jw));
                    zout += 1.0 / (1.0 / (rm2 * jw) + rm1 * jw);
                    break;
                case 8: //just chop off edge from numerator, C from source without modification
                    if (k == -1 && ndu == ndv || k == 1 && (ndu + 1) == ndv) ;
                    else throw new Exception();
                    // r is scaled by part and v is not resized, so only that fraction of the
                    // leading term is taken; part 0 gives a 0 capacitor and leaves v unchanged.
                    r = part * v.Coef[ndv] / u.Coef[ndu];
                    if (r < 0.0 && !noneg) return false;
                    netlist[icomp].nodea = 0;
                    netlist[icomp].nodeb = inode;
                    netlist[icomp].rlc = 0;
                    netlist[icomp++].val = r;
                    v -= r * (k == 1 ? pol * u : u);
                    zout /= 1.0 + r * jw * zout;
                    break;
                case 9: //just chop off edge from denominator leaving L or C in the same position
                    //Partial section occurs as last element so this will never be used
                    break;
            }
            return true;
        }
        /// <summary>
        /// Chooses fo = x(-w)/y(-w) so x - fo·y vanishes at -w, then divides by (z + w) and returns
        /// fo; e.g. x = z + 3, y = 1 and w = 1 give fo 2 and x - 2 = z + 1, so x becomes 1.
        /// </summary>
        static double divzero(ref Poly x, Poly y, double w)    //Divide two polynomials without causing a zero at w
        {
            double fo = x.Eval(-w) / y.Eval(-w);
            x -= fo * y;
            Poly pol = new Poly(1);
            pol.Coef[1] = 1.0;
            pol.Coef[0] = w;
            x /= pol;
            return fo;
        }
    }
}

///////
// END
///////
