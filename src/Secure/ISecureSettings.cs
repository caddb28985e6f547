/*
 * Secure instrument settings: serial number, options and seed, downgraded, cleared, reset or
 * written with authorization.
 */
namespace Agilent.ModularInstruments.Core.Secure
{
    public interface ISecureSettings
    {
        string SerialNumber { get; }

        string OptionSummary { get; }

        string Seed { get; }

        void DowngradeOptions(string value);

        void Clear();

        void PendingHardwareOptionsReset();

        void Write(SecureWriteType type, string authorization);
    }
}
