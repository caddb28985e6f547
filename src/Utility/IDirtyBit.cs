/*
 * Exposes one read-write IsDirty flag that implementers report and callers can set.
 */
namespace Agilent.ModularInstruments.Core.Utility
{
    public interface IDirtyBit
    {
        bool IsDirty { get; set; }
    }
}
