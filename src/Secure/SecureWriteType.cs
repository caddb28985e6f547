/*
 * Kinds of secure write that ISecureSettings.Write takes with an authorization string.
 */
namespace Agilent.ModularInstruments.Core.Secure
{
    public enum SecureWriteType
    {
        Calibration,
        Factory,
        ManufacturingChange,
        SerialNumberChange,
        LicenseKeyChange,
        UserChange,
        OptionReset
    }
}
