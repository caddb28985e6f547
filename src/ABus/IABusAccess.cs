/*
 * Defines the contract for reading monitor nodes by name, which EigerABus implements. It also
 * defines delegate types that report single or multiple sample results with units.
 */
namespace Agilent.ModularInstruments.Core.ABus
{
    using Agilent.ModularInstruments.Core.Module;
    using Agilent.ModularInstruments.Core.Utility;

    public delegate void SingleSampleCompleteDelegate(double result, string units);

    public delegate void MultipleSamplesCompleteDelegate(double[] results, double min, double max, string units);

    /// <summary>
    /// Generic delegate that converts a value to int, visible only inside this assembly.
    /// </summary>
    internal delegate int ToIntDelegate<T>(T value);

    public interface IABusAccess
    {
        string GetNodeNames();

        string GetNodeNames(ABusNodeCategory Category);

        string GetNodeUnits(string Name);

        bool EnablePolling { get; set; }

        double[] Measure(string nodeName, int samplePeriod, int averages, int ignore, int points);
    }
}
