/*
 * Shared self-test constants; code 0 with the Selftest passed text is what a passing run reports,
 * and the private constructor prevents instances.
 */
namespace Agilent.ModularInstruments.Core.SelfTest
{
    public abstract class SelfTestConstants
    {
        public const string SELFTEST_PASSED = "Selftest passed";
        public const int SELFTEST_PASSED_CODE = 0;
        public const int SAMPLE_PERIOD = 800;
        public const int AVERAGE = 10;
        public const int NUM_POINTS_MEASURED = 10;
        public const int NUM_POINTS_IGNORED = 1;
        public const int MEASURED_POINT_INDEX = 9;

        private SelfTestConstants() { }
    } 
}
