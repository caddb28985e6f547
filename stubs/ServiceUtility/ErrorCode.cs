// Stand-in for the outside library Agilent.ModularInstruments.ServiceUtility: the error codes
// that SecureSettings reports, as HRESULTs (the project's own codes for an internal failure and
// an invalid parameter).
namespace Agilent.ModularInstruments.ServiceUtility
{
    public enum ErrorCode
    {
        CORE_GENERAL_FAILURE = -2147205112,
        INVALID_VALUE = -2147205118
    }
}
