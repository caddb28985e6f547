/*
 * Defines the contract of a bit field: a run of bits in a register's shadow value, read and
 * written alone or through the whole register, and locked with it.
 */
namespace Agilent.ModularInstruments.Core.Register
{
    public interface IBitField
    {
        /// <summary>
        /// The register's name, then ':' and the field's enum name.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The field's enum name.
        /// </summary>
        string ShortName { get; }

        int StartBit { get; }
        int Size { get; }
        long Mask { get; }

        /// <summary>
        /// The field in the register's shadow value.
        /// </summary>
        int Value { get; set; }

        /// <summary>
        /// Reads the register from the hardware and returns the field.
        /// </summary>
        int Read();

        /// <summary>
        /// Sets the field and writes the whole register, so fields set before go out too.
        /// </summary>
        void Write(int value);
        void Write(IRegDriver driver, int value);

        void Apply(bool forceApply);
        void Apply(IRegDriver driver, bool forceApply);

        void LockBits();
        void UnlockBits();
    }
}
