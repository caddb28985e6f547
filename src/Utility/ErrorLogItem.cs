/*
 * Describes one error log entry: when it was made, its priority, its source and an optional
 * exception, from which the message and numeric code are derived on each read. Message and
 * ErrorCode hold no state of their own, so replacing Exception changes both.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;


namespace Agilent.ModularInstruments.Core.Utility
{
    /// <summary>
    /// This class declares the datastructure used by the ErrorLog class.  Each ErrorLogItem contains
    /// a timestamp, a priority for the message, a source function for the message (where the message came
    /// from), and an exception.  Can also retrieve the error code associated with the exception
    /// as a property.
    /// </summary>
    public class ErrorLogItem
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public ErrorLogItem()
        {
            // The timestamp is the local time taken when the object is constructed; the public
            // setter can replace it.
            this.TimeStamp = DateTime.Now;

        }

        /// <summary>
        /// Time that the ErrorLogItem was created (default value of DateTime.Now).
        /// </summary>
        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// Priority level of the ErrorLogItem.
        /// </summary>
        public ErrorPriorities Priority { get; set; }

        /// <summary>
        /// Function that placed the message in the error log.
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// If the message in the log is from an exception, the exception will be stored in the Exception property, 
        /// otherwise it will be null.
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// If the ErrorLogItem contains an exception, this property will return the exception's message, otherwise
        /// it will return an empty string.
        /// </summary>
        public string Message
        {
            get
            {
                // This never returns null, so callers can show or join the message without a
                // check.
                if (this.Exception == null)
                    return string.Empty;

                return this.Exception.Message;
            }
        }

        /// <summary>
        /// If the ErrorLogItem contains an exception, this property will attempt to find the ErrorCode in the exception
        /// and return it.  Only COMExceptions, those exceptions that inherit from COMException, have error codes.
        /// If no error code is available then -1 is returned.  Error code is 32 bit signed number.
        /// </summary>
        public int ErrorCode
        {
            get
            {
                // The as-cast yields null both for a null Exception and for any type outside the
                // COMException hierarchy, and both cases fall through to -1.
                COMException c = this.Exception as COMException;
                // COMException.ErrorCode reads the exception's HResult, so the fixed codes set by
                // the module exception classes come back here; for example, a
                // HardwareTimeoutException gives -2147205082.
                if (c != null)
                    return c.ErrorCode;

                return -1;
            }
        }
    }
}
