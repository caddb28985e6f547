/*
 * Exposes the error log that collects a session's errors and warnings.
 */
namespace Agilent.ModularInstruments.Core.Utility
{
    public interface IApiSession
    {
        IErrorLog ErrorLog { get; }
    }
}
