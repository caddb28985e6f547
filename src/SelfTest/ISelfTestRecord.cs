/*
 * One self-test result: code, message and id, the slots and parameter tested, the measured value
 * and temperature, and its limits.
 */
namespace Agilent.ModularInstruments.Core.SelfTest
{
    public interface ISelfTestRecord
    {
        int Code { get; }

        string Message { get; }

        bool IsInformational { get; }

        string Id { get; }

        Slots Slots { get; }

        string Parameter { get; }

        bool IsInclusiveLimits { get; }

        double LowerLimit { get; }

        double UpperLimit { get; }

        double MeasuredValue { get; }

        string MeasuredValueString { get; }

        string ValidRangeString { get; }

        double MeasuredTemperature { get; }
    }
}
