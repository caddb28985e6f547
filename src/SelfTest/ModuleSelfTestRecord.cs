/*
 * Self-test record for one module in one slot. Both constructors pass the measurement to
 * SelfTestRecord, then store the model and serial number, wrap the single slot number in a
 * one-element array for Slots and set the message format.
 */
namespace Agilent.ModularInstruments.Core.SelfTest
{
    /// <summary>
    /// Implementation of Agilent module multi instrument selftest instance
    /// </summary>
    public class ModuleSelfTestRecord 
        : SelfTestRecord
    {
        /// <summary>
        /// Message fills {0} with Model, {1} with Slots and {2} with the failure text it builds.
        /// </summary>
        private const string DEFAULT_ERROR_MESSAGE_FORMAT = "Module {0} in slot {1}: {2}";

        public ModuleSelfTestRecord(
            string model,
            string serialNumber,
            int slot,
            string parameter,
            double measuredValue,
            double measuredTemperature)
            : base(parameter, measuredValue, measuredTemperature)
        {
            Model = model;
            SerialNumber = serialNumber;
            Slots = new Slots(new [] { slot });
            ErrorMessageFormatter = DEFAULT_ERROR_MESSAGE_FORMAT;
        }
        public ModuleSelfTestRecord(
            string model,
            string serialNumber,
            int slot,
            string parameter,
            string measuredValueString,
            string validRangeString,
            bool isPass,
            double measuredTemperature)
            : base(parameter, measuredValueString, validRangeString, isPass, measuredTemperature)
        {
            Model = model;
            SerialNumber = serialNumber;
            Slots = new Slots(new[] { slot });
            ErrorMessageFormatter = DEFAULT_ERROR_MESSAGE_FORMAT;
        }
    }
}
