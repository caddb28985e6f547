namespace Agilent.ModularInstruments.Core.Utility
{
    /// <summary>
    /// A closed range of values in the given units.
    /// </summary>
    public class FixedRange<T>
    {
        public FixedRange(T min, T max, Units units)
        {
            Minimum = min;
            Maximum = max;
            Units = units;
        }

        public T Minimum { get; private set; }

        public T Maximum { get; private set; }

        public Units Units { get; private set; }
    }
}
