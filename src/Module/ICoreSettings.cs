/*
 * Contract for a module's settings: resetting properties and default register values, validating,
 * computing register values and applying them to the hardware, optionally forced.
 */
namespace Agilent.ModularInstruments.Core.Module
{
    public interface ICoreSettings
    {
        bool AnyPropertyChangePending { get; }
        bool AnyRegSettingsDirty { get; }

        void Reset();
        void ResetProperties();
        void ResetDefaultRegValues();
        void Validate();
        void ClearDirtyRegSettings();
        void UpdateRegValues(bool ForceApply);
        void ApplyRegValuesToHw(bool ForceApply);
        void Apply(bool ForceApply);
        void Apply();
    }
}
