/*
 * Holds one self-test measurement and derives its pass state, return code and error message from
 * it. A record works in one of two modes. In numeric mode MeasuredValueString is empty and IsPass
 * compares MeasuredValue with the limits. In string mode the caller supplies the measured text,
 * the range text and the pass flag directly. Code and Message both read IsPass, and Message builds
 * on PrefixedErrorMessage and ErrorMessageFormatter. The base constructors leave Model,
 * SerialNumber, Slots and ErrorMessageFormatter unset; subclasses such as ModuleSelfTestRecord
 * fill them.
 */
using System;
using System.Globalization;

namespace Agilent.ModularInstruments.Core.SelfTest
{
    /// <summary>
    /// Implementation of basic self test instance
    /// </summary>
    public abstract class SelfTestRecord 
        : ISelfTestRecord
    {
        private const string INFORMATIONAL_MESSAGE_PREFIX = "INFO";
        /// <summary>
        /// Used as CustomErrorCode until a caller sets another value; Code returns it for every
        /// failing record.
        /// </summary>
        private const int DEFAULT_CUSTOM_ERROR_CODE = -2147205102;
        /// <summary>
        /// Starts true; in numeric mode the IsPass getter can only turn it false.
        /// </summary>
        private bool m_IsPass = true;

        /// <summary>
        /// Cunstructor. Creates new instance
        /// </summary>
        /// <param name="parameter">Measured parameter name</param>
        /// <param name="measuredValue">Measured value</param>
        /// <param name="measuredTemperature">Measured temperature</param>
        protected SelfTestRecord(
            string parameter,
            double measuredValue,
            double measuredTemperature)
        {
            Parameter = parameter;
            // Values are rounded to three decimals before any limit check, so 0.12345 is stored
            // and compared as 0.123.
            MeasuredValue = Math.Round(measuredValue, 3);
            MeasuredTemperature = Math.Round(measuredTemperature,1);
            MeasuredValueString = "";
            ValidRangeString = "";

            // default values to pass the self-test
            // some classes may not implement units and limits
            LowerLimit = 1;
            UpperLimit = 1;
            Units = "";
            IsInclusiveLimits = true;
            IsAddLimitsErrorMessage = false;
            CustomErrorCode = DEFAULT_CUSTOM_ERROR_CODE;
            CustomErrorMessage = "";
            IsInformational = false;
        }

        /// <summary>
        /// Cunstructor. Creates new instance
        /// </summary>
        /// <param name="parameter">Measured parameter name</param>
        /// <param name="measuredValueString">Measured value as string</param>
        /// <param name="validRangeString">Valid range string</param>
        /// <param name="isPass">true in casde of pass, otherwise false</param>
        /// <param name="measuredTemperature">Measured temperature</param>
        protected SelfTestRecord(
            string parameter,
            string measuredValueString,
            string validRangeString,
            bool isPass,
            double measuredTemperature)
        {
            Parameter = parameter;
            MeasuredValueString = measuredValueString;
            ValidRangeString = validRangeString;
            MeasuredTemperature = Math.Round(measuredTemperature, 1);
            IsPass = isPass;
            // Setting the numeric value to 1 keeps it inside the default limits. IsPass ignores it
            // anyway as long as measuredValueString is not empty.
            MeasuredValue = 1;

            // default values to pass the self-test
            // some classes may not implement units and limits
            LowerLimit = 1;
            UpperLimit = 1;
            Units = "";
            IsInclusiveLimits = true;
            IsAddLimitsErrorMessage = false;
            CustomErrorCode = DEFAULT_CUSTOM_ERROR_CODE;
            CustomErrorMessage = "";
            IsInformational = false;
        }

        /// <summary>
        /// Model number
        /// </summary>
        public string Model
        {
            get;
            set;
        }

        /// <summary>
        /// Module serial number
        /// </summary>
        public string SerialNumber
        {
            get;
            set;
        }

        /// <summary>
        /// Error message formatter
        /// </summary>
        public string ErrorMessageFormatter
	    {
		    get;
		    set;
	    }

        /// <summary>
        /// Measured parameter units
        /// </summary>
        public string Units
        {
            get;
            set;
        }

        /// <summary>
        /// Custom error code. 
        /// Use it to provide module/channel specific error code. 
        /// Default value is E2135_BpiSelftestFailed.
        /// If must be a negative number.
        /// </summary>
        public int CustomErrorCode
        {
            get;
            set;
        }

        /// <summary>
        /// Custom error message. 
        /// Use it to provide module/channel specific detailed error message.
        /// Do not reference module name or slot. 
        /// Leave it empty if CustomErrorCode is a standard message.
        /// </summary>
        public string CustomErrorMessage
        {
            get;
            set;
        }

        /// <summary>
        /// Returns a prefixed error message, which is to be written to the instrument.
        /// This is necessary because an informational message must be prefixed  
        /// with INFO: so it is not considered as an error when retrieved from instrument's queue.
        /// </summary>
        public virtual string PrefixedErrorMessage
        {
            get
            {
                // Empty for a passing record or for one without CustomErrorMessage; an
                // informational failure gets INFO and a space before the custom text.
                string prefixedErrorMessage = "";
                if (!IsPass && !string.IsNullOrEmpty(CustomErrorMessage))
                {
                    if (IsInformational)
                    {
                        prefixedErrorMessage = INFORMATIONAL_MESSAGE_PREFIX + " ";
                    }

                    prefixedErrorMessage += CustomErrorMessage;
                }

                return prefixedErrorMessage;
            }
        }

        public bool IsAddLimitsErrorMessage
        {
            get;
            set;
        }

        public virtual string Id 
        { 
            // Also used as the Id column of the self-test log.
            get { return Model + "(" + SerialNumber + ")"; }
        }

        public Slots Slots
        {
            get;
            set;
        }

        public string Parameter
        {
            get;
            set;
        }

        public bool IsInclusiveLimits
        {
            get;
            set;
        }

        public double LowerLimit
        {
            get;
            set;
        }

        public double UpperLimit
        {
            get;
            set;
        }

        public double MeasuredValue
        {
            get;
            set;
        }

        public string MeasuredValueString
        {
            get;
            set;
        }

        public string ValidRangeString
        {
            get;
            set;
        }
        
        public double MeasuredTemperature
	    {
		    get;
		    set;
	    }

        /// <summary>
        /// Get self test return code
        /// </summary>
        public virtual int Code 
        {
            get
            {
                // A passing record always returns 0, so CustomErrorCode shows through only once
                // IsPass is false.
                return  IsPass ? SelfTestConstants.SELFTEST_PASSED_CODE : CustomErrorCode;
            }
        }

        /// <summary>
        /// Get self test return message
        /// </summary>
        public virtual string Message
        {
            get
            {
                string message = "";

                // Passing records return an empty message, which is what lets GetMessage's loop
                // skip them.
                if (!IsPass)
                {
                    if (IsAddLimitsErrorMessage)
                    {
                        // Need to include the Model, and meausured and limit values
                        string limits;
                        if (IsInclusiveLimits)
                        {
                            limits = "[{0}, {1}]";
                        }
                        else
                        {
                            limits = "({0}, {1})";
                        }
                        limits = string.Format(
                            CultureInfo.InvariantCulture,
                            limits,
                            LowerLimit,
                            UpperLimit) + Units;

                        // With inclusive limits 0 and 10, units V and a value of 12, this gives:
                        // Parameter P measured 12V which is outside the limits [0, 10]V. The
                        // invariant culture keeps the decimal point a period whatever the machine
                        // locale.
                        message = string.Format(
                            CultureInfo.InvariantCulture,
                            "Parameter {0} measured {1}{2} which is outside the limits {3}.",
                            Parameter,
                            MeasuredValue,
                            Units,
                            limits);
                    }

                    // Get additional information if failed
                    var errorMessage = PrefixedErrorMessage;
                    // The custom text follows the limits text after one space, or stands alone
                    // when no limits text was built.
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        if (!string.IsNullOrEmpty(message))
                        {
                            message += " ";
                        }
                        message += errorMessage;
                    }
                    // The whole text is then placed into ErrorMessageFormatter as {2}, with Model
                    // as {0} and Slots as {1}.
                    message = string.Format(
                        CultureInfo.InvariantCulture,
                        ErrorMessageFormatter,
                        Model,
                        Slots,
                        message);
                }

                return message;
            }
        }

        /// <summary>
        /// Get/set self test pass/failed state
        /// </summary>
        public virtual bool IsPass
        {
            get
            {
                // In string mode the stored flag is the answer and the limits are not consulted.
                if (MeasuredValueString != "")
                    return m_IsPass;

                if (IsInclusiveLimits)
                {
                    // Inclusive limits accept a value equal to either limit: 10 passes against [0,
                    // 10].
                    if (MeasuredValue < LowerLimit || MeasuredValue > UpperLimit)
                    {
                        m_IsPass = false;
                    }
                }
                else
                {
                    // Exclusive limits reject equality: 10 fails against (0, 10).
                    if (MeasuredValue <= LowerLimit || MeasuredValue >= UpperLimit)
                    {
                        m_IsPass = false;
                    }
                }

                // Because the getter only ever writes false, a failure found once is kept even if
                // the limits are widened later, until the setter stores a new value.
                return m_IsPass;
            }
            set
            {
                // Setting true lasts only while the limits pass, because in numeric mode the next
                // read may turn it false again.
                m_IsPass = value;
            }
        }

        /// <summary>
        /// Gets/sets report if measured value is informational message
        /// </summary>
        public bool IsInformational
        {
            get;
            set;
        }
    }
}
