/*
 * Collects self-test records and reports a code, message and log, which it saves or clears.
 */
namespace Agilent.ModularInstruments.Core.SelfTest
{
    public interface ISelfTestManager
    {
        int Add(ISelfTestRecord record);

        int GetCode();

        string GetMessage();

        string GetLog();

        void SaveLog(string logSubDirectory, string logPrefix);

        void Clear();
    }
}
