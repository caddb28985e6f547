/*
 * Builds MATLAB command text for plots. Each plot helper first stores its array with PutFullMatrix
 * under a variable name. It then passes a plot command that uses that name to Execute, and
 * finishes with LabelPlot, which adds the title and axis labels.
 */
namespace Agilent.ModularInstruments.Core.DspLib
{
    public class MatlabUtil { // Class mainly for testing
        public static string mWorkspace = "base";
        public static int PutFullMatrix(string name, Complex[] data) {
            return 1;
        }
        public static int PutFullMatrix(string name, double[] data) {
            return 1;
        }
        public static int PutFullMatrix(string name, int[] data) {
            return 1;
        }
        public static int PutFullMatrix(string name, float[] data) {
            return 1;
        }
        /// <summary>
        /// The out array is always set to null and the method returns 1.
        /// </summary>
        public static int GetFullMatrix(string name, out Complex[] data) {
            data = null;
            return 1;
        }
        public static void Execute(string cmd) {
        }
        public static void PlotLogMag(Complex[] data, string name) {
            PutFullMatrix(name, data);
            // 20*log10(abs(x)) gives magnitude in dB; a value of 10 plots as 20 dB, and a zero
            // sample gives -Inf.
            Execute(string.Format("plot(20*log10(abs({0})));", name)); // plot vs index
            LabelPlot(name, "X", "dB");
        }

        public static void PlotLogMagFftShift(Complex[] data, string name) {
            PutFullMatrix(name, data);
            // fftshift reorders the halves so the zero-frequency bin sits in the middle; it runs
            // after abs, so only magnitudes are reordered.
            Execute(string.Format("plot(20*log10(fftshift(abs({0}))));", name)); // plot vs index
            LabelPlot(string.Format("fftshift of {0}", name), "X", "dB");
        }

        public static void Plot(double[] data, string name) {
            PutFullMatrix(name, data);
            Execute(string.Format("plot({0});", name)); // plot vs index
            LabelPlot(name, "X", "Y");
        }

        public static void Plot(double[] xdata, double[] ydata) {
            PutFullMatrix("xdata", xdata); //xdata
            PutFullMatrix("ydata", ydata); //ydata
            // The fixed names xdata and ydata replace any workspace variables that already have
            // those names.
            Execute(string.Format("plot( xdata, ydata)")); // plot with x and y
            LabelPlot("XY Data from Csharp", "X", "Y");
        }

        /// <summary>
        /// Each text is placed inside a single-quoted MATLAB string, so it must not itself contain
        /// a single quote.
        /// </summary>
        public static void LabelPlot(string title, string xLabel, string yLabel) {
            Execute(string.Format("title('{0}');", title));
            Execute(string.Format("xlabel('{0}');", xLabel));
            Execute(string.Format("ylabel('{0}');", yLabel));
        }
        public static void PlotAngle(Complex[] data, string name) {
            PutFullMatrix(name, data);
            Execute(string.Format("plot(angle({0}));", name)); // plot vs index
            LabelPlot(name, "X", "angle, rad");
        }
        /// <summary>
        /// Stores the data under the variable name fromCSharp.
        /// </summary>
        public static void PlotAngle(Complex[] data) {
            PlotAngle(data, "fromCSharp");
        }

        public static void PlotUnwrapAngle(Complex[] data, string name) {
            PutFullMatrix(name, data);
            // unwrap removes the 2π jumps that angle produces, so the phase plots as a continuous
            // curve.
            Execute(string.Format("plot(unwrap(angle({0})));", name)); // plot vs index
            LabelPlot(name, "X", "unwrapped angle, rad");
        }

        public static void PlotUnwrapAngle(Complex[] data) {
            PlotUnwrapAngle(data, "fromCSharp");
        }
    }
}
