/*
 * Covers logging configuration and output, register shadowing and bit-field locks, signed
 * settings, self-test reporting, unit conversion and the code timer. The register and logging
 * tests start a simulated module through Started, disposed by using. They read the session's
 * memory to see which writes reached the device. The root logger is shared by the whole process,
 * so the first test sets its level back to Off in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Agilent.ModularInstruments.Common.IO;
using Agilent.ModularInstruments.Core.License;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.Secure;
using Agilent.ModularInstruments.Core.SelfTest;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Core.Utility.CodeTiming;
using Agilent.ModularInstruments.Core.Utility.Log;
using Xunit;

namespace Core.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void RootLoggerCachesEventsAndFlushWritesThemThroughRegLayout()
        {
            ILogger root = LogManager.RootLogger;
            // A unique prefix in the temp folder lets the file that DriverLogPrint writes be found
            // afterwards by the pattern prefix*.txt.
            string prefix = Path.Combine(Path.GetTempPath(), "root" + Guid.NewGuid().ToString("N"));
            using (var s = new Started())
            {
                try
                {
                    s.Module.LoggingLevel = LogLevel.Fine;
                    // Disabled twice, the driver log comes back at the level it had.
                    s.Module.DriverLogEnabled = false;
                    s.Module.DriverLogEnabled = false;
                    s.Module.DriverLogEnabled = true;
                    Assert.Equal(LogLevel.Fine, s.Module.LoggingLevel);
                    // "hello {0}" is formatted with its argument, while "set {x}" has no arguments
                    // and must come out exactly as written.
                    root.LogAppend(new LoggingEvent(LogLevel.Info, "hello {0}", 42));
                    root.LogAppend(new LoggingEvent(LogLevel.Info, "set {x}"));
                    root.LogAppend(new LoggingEvent(LogLevel.Fine, "second"));
                    // Each of these calls makes a traced access: a bit-field set, a register
                    // write, and file-system writes plus an apply that move flash buffers.
                    s.Module.WriteField("Common", "Command", "CmdAbort", 1);
                    s.Module.WriteRegisterByName("Common", "Timer2", 0x123, true);
                    byte[] content = { 1, 2, 3, 4, 5 };
                    s.Module.FileSystemWrite("log.bin", ref content);
                    s.Module.FileSystemApply();
                    s.Module.DriverLogPrint(prefix);
                }
                finally
                {
                    root.LoggingLevel = LogLevel.Off;
                }
            }
            // Single fails the test if the print left no file or more than one.
            string file = Directory.GetFiles(Path.GetDirectoryName(prefix), Path.GetFileName(prefix) + "*.txt").Single();
            string[] lines = File.ReadAllLines(file);
            File.Delete(file);
            Assert.Contains(lines, l => l.StartsWith("[Info] - ") && l.EndsWith(" hello 42") && l.Contains(" s "));
            Assert.Contains(lines, l => l.StartsWith("[Fine] - ") && l.EndsWith(" second"));
            Assert.Contains(lines, l => l.StartsWith("[Info] - ") && l.EndsWith(" set {x}"));
            // Register and buffer accesses are traced, each rendered for its tag.
            Assert.Contains(lines, l => l.Contains(" SET Bitfield: ") && l.EndsWith(" M0001A_Command:CmdAbort"));
            // The written value 0x123 appears as 291 in decimal and again in hex.
            Assert.Contains(lines, l => l.Contains(" WRITE Reg: ") && l.EndsWith(" 291 |         0x00000123  0x0054 M0001A_Timer2"));
            Assert.Contains(lines, l => l.Contains(" WRITE Buffer: ") && l.Contains(" Bytes:") && l.EndsWith(" M0001A_Flash"));
            Assert.Contains(lines, l => l.Contains(" READ Buffer(32+): ") && l.Contains(" Bytes:"));
            Assert.Contains(lines, l => l.Contains(" READ Buffer(32-): ") && l.Contains(" Bytes:"));
        }

        [Fact]
        public void CreateLoggersBuildsFileLoggerThatWritesWithSimpleLayoutAndFiltersByLevel()
        {
            string file = Path.Combine(Path.GetTempPath(), "cfg" + Guid.NewGuid().ToString("N") + ".log");
            string name = "test-" + Guid.NewGuid().ToString("N");
            // Each configuration line is a record type followed by Name=Value pairs split on
            // semicolons. The logger is set to Warning and writes through a file appender that
            // starts the file afresh.
            string config =
                "# test configuration\n" +
                "Layout;Name=simple;Class=Agilent.ModularInstruments.Core.Utility.Log.Layouts.SimpleLayout\n" +
                "Appender;Name=" + name + "-file;Class=Agilent.ModularInstruments.Core.Utility.Log.Appenders.FileAppender;Layout=simple;FileName=" + file + ";Append=false\n" +
                "Logger;Name=" + name + ";Level=Warning;Appender=" + name + "-file\n";
            LoggerFactory.CreateLoggers(new StringReader(config));
            ILogger logger = LogManager.GetLogger(name);
            Assert.NotSame(LogManager.RootLogger, logger);

            // Error passes the Warning level and Info does not, so the file holds a single line.
            logger.LogAppend(new LoggingEvent(LogLevel.Error, "disk {0} failed", "B"));
            logger.LogAppend(new LoggingEvent(LogLevel.Info, "dropped"));
            Assert.False(logger.IsLoggingEnabledFor(LogLevel.Debug));
            Assert.True(logger.IsLoggingEnabledFor(LogLevel.Fatal));

            string text;
            // ReadWrite sharing lets the file be read while the appender may still hold it open.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                text = reader.ReadToEnd();
            Assert.Equal("[Error] - disk B failed" + Environment.NewLine, text);
        }
    }

    public class RegisterTests
    {
        private enum TestBF
        {
            Low,
            High
        }

        [Fact]
        public void BitFieldsGoThroughShadowAndDirtyBit()
        {
            using (var s = new Started())
            {
                // The register sits at offset 0x60, with Low in bits 0..3 and High in bits 8..15.
                // The enum order matches the order in which the fields are added, since GetField
                // looks fields up by that index.
                var reg = new Reg32("Test_Control", 0x60, typeof(TestBF), RegType.int32, s.Module.RegDriver);
                reg.AddField(new RegField32("Test_Control:Low", 0, 4, reg));
                reg.AddField(new RegField32("Test_Control:High", 8, 8, reg));
                reg.Apply(false);
                Assert.False(reg.NeedApply);

                IBitField low = reg.GetField((uint)TestBF.Low), high = reg.GetField((uint)TestBF.High);
                Assert.Equal("High", high.ShortName);
                // Setting Value changes only the shadow and marks the register dirty. Memory stays
                // 0 until Apply, which writes 0xAB << 8 = 0xAB00.
                high.Value = 0xAB;
                Assert.True(reg.NeedApply);
                Assert.Equal(0, s.Session.Memory[0x60]);
                reg.Apply(false);
                Assert.Equal(0xAB00, s.Session.Memory[0x60]);

                // Write reaches the device at once, merged with the shadow: 0xAB00 | 5 = 0xAB05.
                low.Write(5);
                Assert.Equal(0xAB05, s.Session.Memory[0x60]);

                // Memory is changed behind the register's back. Read fetches 0x1207 & 0xF = 7, and
                // High then reports 0x12 rather than the 0xAB it was given.
                s.Session.Memory[0x60] = 0x1207;
                Assert.Equal(7, low.Read());
                Assert.Equal(0x12, high.Value);

                // With High's bits locked, writing 0xFFFF changes only the low byte: bits 8..15
                // keep 0x12, giving 0x12FF, and the lock mask is 0xFF00.
                high.LockBits();
                reg.Write(0xFFFF);
                Assert.Equal(0x12FF, s.Session.Memory[0x60]);
                Assert.Equal(0xFF00L, reg.GetLockMask64());
            }
        }
    }

    public class SecureSettingsTests
    {
        private class OptionedSettings : SecureSettings
        {
            public OptionedSettings() : base("US12345678", "M9999A", new MockLicenseProxy())
            {
            }

            /// <summary>
            /// Mask 1 maps to B01 and every other mask to B02. Name B01 maps to 1 and every other
            /// name to 2.
            /// </summary>
            public override string OptionName(long mask)
            {
                return mask == 1 ? "B01" : "B02";
            }

            public override long OptionMask(string name)
            {
                return name == "B01" ? 1 : 2;
            }
        }

        [Fact]
        public void WrittenSettingsReloadValidWithTheirValues()
        {
            byte[] written = null;
            // The writer callback catches the serialised settings so they can be reloaded below.
            var settings = new SecureSettings(data => written = data, "M9999A", "M9999A", new MockLicenseProxy());
            settings.PendingAssetNumber = "ASSET-7";
            settings.Write(SecureWriteType.UserChange, string.Empty);
            Assert.NotNull(written);

            // The data reloads as valid only under the same unique id. With id + 1 it is invalid
            // and the asset number reads empty.
            var reloaded = new SecureSettings(written, settings.UniqueId, null, "M9999A", "M9999A", new MockLicenseProxy());
            Assert.True(reloaded.IsValid);
            Assert.Equal("ASSET-7", reloaded.AssetNumber);

            var wrongId = new SecureSettings(written, settings.UniqueId + 1, null, "M9999A", "M9999A", new MockLicenseProxy());
            Assert.False(wrongId.IsValid);
            Assert.Equal(string.Empty, wrongId.AssetNumber);

            settings.PendingAssetNumber = "ASSET-8";
            // A calibration write needs the right authorization string; a wrong one throws a
            // COMException.
            var refused = Assert.Throws<COMException>(() => settings.Write(SecureWriteType.Calibration, "not the authorization"));
            Assert.Equal("Invalid authorization", refused.Message);
        }

        [Fact]
        public void LicenseKeyChangeAddingAnOptionIsRefusedWithoutLicence()
        {
            var settings = new OptionedSettings();
            // Adding B02 through a licence-key change needs a licence that this proxy does not
            // supply. Write therefore throws, naming product and option in the message.
            settings.AddOption("B02");
            var e = Assert.Throws<COMException>(() => settings.Write(SecureWriteType.LicenseKeyChange, string.Empty));
            Assert.Equal(-2147205118, e.ErrorCode);
            Assert.Contains("license required for M9999A_B02 upgrade", e.Message);
        }
    }

    public class SelfTestAndUtilityTests
    {
        [Fact]
        public void SelfTestManagerTurnsRecordsIntoCodeMessageAndLog()
        {
            var manager = new SelfTestManager();
            // 5.0 lies within 4.5..5.5, so the manager reports code 0 and the passed message.
            manager.Add(new ModuleSelfTestRecord("M9999A", "US1", 3, "Supply", 5.0, 25.0) { LowerLimit = 4.5, UpperLimit = 5.5 });
            Assert.Equal(0, manager.GetCode());
            Assert.Equal("Selftest passed", manager.GetMessage());

            // 2.0 is above the upper limit 1, so this record fails and its custom code becomes the
            // manager's code. The log still lists both records.
            manager.Add(new ModuleSelfTestRecord("M9999A", "US1", 3, "Current", 2.0, 25.0) { LowerLimit = 0, UpperLimit = 1, CustomErrorCode = -2147205102 });
            Assert.Equal(-2147205102, manager.GetCode());
            Assert.StartsWith("Module M9999A in slot [3]", manager.GetMessage());
            string log = manager.GetLog();
            Assert.Contains("Supply", log);
            Assert.Contains("Current", log);
        }

        [Fact]
        public void UnitConversionsAreInverse()
        {
            // Both numbers fit a 50 Ω load: 10 dBm is 10 mW, which 1 V peak gives, and 33.01 dBm ≈
            // 2 W is 10 V rms.
            Assert.Equal(10.0, UnitUtil.Convert(1.0, Units.Volts, Units.dBm), 12);
            Assert.Equal(10.0, UnitUtil.Convert(33.01, Units.dBm, Units.vRMS), 12);
            // Assert.Throws wants exactly Exception, not a subtype, for a conversion between the
            // same units.
            Assert.Throws<Exception>(() => UnitUtil.Convert(1.0, Units.Volts, Units.Volts));
        }

        [Fact]
        public void CodeTimerMeasuresElapsedTime()
        {
            double seconds = new CodeTimer().TimeAction("sleep", () => Thread.Sleep(50));
            // The 0.045 lower bound leaves room for timer granularity below the 50 ms sleep.
            Assert.InRange(seconds, 0.045, 1.0);
        }
    }
}
