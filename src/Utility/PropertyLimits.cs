using System;

namespace Agilent.ModularInstruments.Core.Utility
{
    /// <summary>
    /// The allowed range of a settings property.
    /// </summary>
    public class PropertyLimits<T> : FixedRange<T> where T : IComparable<T>
    {
        public PropertyLimits(T min, T max) : this(min, max, default(Units))
        {
        }

        public PropertyLimits(T min, T max, Units units) : base(min, max, units)
        {
        }

        /// <summary>
        /// Throws an InvalidParameterException, through the error log where there is one, when
        /// value lies outside the range.
        /// </summary>
        public void CheckValidity(T value, string name, IErrorLog log)
        {
            if (value.CompareTo(Minimum) >= 0 && value.CompareTo(Maximum) <= 0)
                return;
            var e = new InvalidParameterException(String.Format("{0} value {1} is outside the range {2} to {3}.", name, value, Minimum, Maximum));
            if (log != null)
                log.ThrowException(e);
            throw e;
        }
    }
}
