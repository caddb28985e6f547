/*
 * Holds one self-test result in read-only fields set once by either constructor, and renders it as
 * one comma-separated report row whose column order matches the header string from Fieldnames. The
 * limits constructor records numeric limits, a measured value and a temperature. The description
 * constructor records free text in place of those four columns. ToString picks the layout by
 * whether a description is present, so a report is the Fieldnames line followed by one ToString
 * row per result.
 */
using System;
using System.Resources;
using System.Globalization;
using System.Text;

namespace Agilent.ModularInstruments.Core.Utility
{
    /// <summary>
	/// Reports one self test result
	/// </summary>
	public class SelfTestMeasurement
	{
		readonly bool mPass;
		readonly string mModuleModel;
		readonly string mSerialNumber;
	    readonly string mParameter;
		readonly double mLowerLimit;
		readonly double mUpperLimit;
		readonly double mMeasuredValue;
		/// <summary>
		/// A NaN here is printed as N/A; the description constructor leaves this field at 0, not
		/// NaN.
		/// </summary>
		readonly double mMeasuredTemperature;
		/// <summary>
		/// Set only by the second constructor; null or empty selects the numeric layout in
		/// ToString.
		/// </summary>
		readonly string mAlternateDescription;

        /// <summary>
        /// Constructs this measurement object
        /// </summary>
        /// <param name="pass">true if the test passed</param>
        /// <param name="moduleModel">module model</param>
        /// <param name="serialNumber">module serial number</param>
        /// <param name="parameter">test parameter</param>
        /// <param name="lowerLimit">specified lower limit</param>
        /// <param name="upperLimit">specified upper limit</param>
        /// <param name="measuredValue">measured value</param>
        /// <param name="measuredTemperature">temperature measurement</param>
        public SelfTestMeasurement(bool pass, string moduleModel, string serialNumber, string parameter, double lowerLimit, double upperLimit, double measuredValue, double measuredTemperature)
    	{
    		mPass = pass;
    		mModuleModel = moduleModel;
			mSerialNumber = serialNumber;
    		mParameter = parameter;
    		mLowerLimit = lowerLimit;
    		mUpperLimit = upperLimit;
    		// Rounding happens once, at construction, so the row shows at most three decimals for
    		// the value and one for the temperature: 1.23456 becomes 1.235. Math.Round rounds
    		// halves to even by default, and NaN stays NaN.
    		mMeasuredValue = Math.Round(measuredValue, 3);
    		mMeasuredTemperature = Math.Round(measuredTemperature, 1);
    	}

        /// <summary>
        /// Constructs this measurement object for a measurement without specification limits
        /// </summary>
        /// <param name="pass">true if the test passed</param>
        /// <param name="moduleModel">module model</param>
        /// <param name="serialNumber">module serial number</param>
        /// <param name="parameter">test parameter</param>
        /// <param name="description">description (for measurements without limits)</param>
        public SelfTestMeasurement(bool pass, string moduleModel, string serialNumber, string parameter, string description)
        {
            mPass = pass;
            mModuleModel = moduleModel;
            mSerialNumber = serialNumber;
            mParameter = parameter;
            // Limits, value and temperature keep their default 0, so a null or empty description
            // makes ToString print 0,0,0,0 in those columns.
            mAlternateDescription = description;
        }

        /// <summary>
        /// Generates a comma delimited string of self test results
        /// </summary>
        /// <returns>Comma delimited string of self test results</returns>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(mPass ? "PASS" : "FAIL").Append(',');
            sb.Append(mModuleModel).Append(',');
            sb.Append(mSerialNumber).Append(',');
            sb.Append(mParameter).Append(',');
            // The description layout writes the text as the fifth column and, like the numeric
            // layout, adds no line break at the end of the row.
            if (string.IsNullOrEmpty(mAlternateDescription))
            {
                // Doubles are appended with invariant number formatting, as the
                // temperature is below.
                sb.Append(mLowerLimit.ToString(CultureInfo.InvariantCulture)).Append(',');
                sb.Append(mUpperLimit.ToString(CultureInfo.InvariantCulture)).Append(',');
                sb.Append(mMeasuredValue.ToString(CultureInfo.InvariantCulture)).Append(',');
                sb.Append(double.IsNaN(mMeasuredTemperature) ? "N/A" : mMeasuredTemperature.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                sb.Append(mAlternateDescription);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Generates a comma delimited string containing the field names
        /// </summary>
        /// <returns>Comma delimited string containing the field names</returns>
        public static string Fieldnames()
		{
			return "Status,ModuleModel,SerialNumber,ParameterName,LowerLimit,UpperLimit,MeasuredValue,MeasuredTemperature";
		}
    }
}
