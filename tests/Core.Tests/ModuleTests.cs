/*
 * Drives a simulated module through its public API and checks each effect in the session's Memory
 * array, which the module writes and reads as its hardware. Each test builds its module through
 * Started, so Initialize has already run and Dispose closes it. Tests cover registers, fields and
 * locks, debug loops and dumps, events and timers, the LED, board info, the flash file system,
 * self test, the error queue, validation and Close. The tests also write to Memory themselves, so
 * a poke must come before the read it is meant to affect. InstrumentTests joins two started
 * modules in a minimal multi-module instrument.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Agilent.ModularInstruments.Common.IO;
using Agilent.ModularInstruments.Core;
using Agilent.ModularInstruments.Core.Events;
using Agilent.ModularInstruments.Core.Instrument;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.Recording;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Trigger;
using Xunit;

namespace Core.Tests
{
    /// <summary>
    /// The simulated module as a caller starts it: a MockSession, a MockModule on it, Initialize.
    /// </summary>
    internal sealed class Started : IDisposable
    {
        /// <summary>
        /// The tests write and read this session's Memory directly to set and check register
        /// contents.
        /// </summary>
        public readonly MockSession Session;
        public readonly MockModule Module;

        /// <summary>
        /// The options string passes the serial as "M0001A|" plus the given serial, so each test
        /// can choose the serial number the module reports.
        /// </summary>
        public Started(string serial = "MY00012345", short slot = 3)
        {
            Session = new MockSession((short)ModuleNameDeviceID.M0001A_MockModule, slot);
            Module = new MockModule(Session, new Dictionary<string, string> { { "SimulatedSerialNumbers", "M0001A|" + serial } });
            // Initialize runs here, so every user of Started gets an initialized module without
            // calling it.
            Module.Initialize();
        }

        /// <summary>
        /// Only the module is closed; the session is left alone.
        /// </summary>
        public void Dispose()
        {
            Module.Close();
        }
    }

    public class ModuleTests
    {
        [Fact]
        public void ConstructAndInitializeOnMockSession()
        {
            using (var s = new Started())
            {
                Assert.True(s.Module.IsFinishedConstruction);
                Assert.True(s.Module.IsSimulated);
                // The mock carrier has no plug-in; the session's device ID matches the module.
                Assert.Equal(ModuleErrors.PlugInNotPresent, s.Module.ValidateModule(ModuleErrors.None));
                // The groups come back as one comma-joined string, in this order.
                Assert.Equal(new[] { "Buffers", "Common", "JTAG", "Carrier" }, s.Module.GetRegisterGroups().Split(','));
                // Initialize wrote the register shadows out: the interrupt mask clear register is 0.
                Assert.Equal(0, s.Session.Memory[0x474]);
            }
        }

        [Fact]
        public void IdentityComesFromOptionsAndSimulatedHardware()
        {
            using (var s = new Started("MY99"))
            {
                Assert.Equal("M0001A", s.Module.ModelNumber);
                // The serial comes from the SimulatedSerialNumbers option set up by Started.
                Assert.Equal("MY99", s.Module.SerialNumber);
                // Slot 3 was passed to the session, yet 0x12 is expected: the value is read from
                // the simulated hardware, not taken from the constructor argument.
                Assert.Equal(0x12, s.Module.Slot);
                Assert.Equal("0.2.1.3", s.Module.GetFpgaVersion(0));
            }
        }

        [Fact]
        public void RegistersByNameAndAddressAndFieldsWithLocks()
        {
            using (var s = new Started())
            {
                var m = s.Module;
                // Trig1Threshold sits at address 0x20, so the write appears in Memory[0x20].
                m.WriteRegisterByName("Common", "Trig1Threshold", 0x1234, false);
                Assert.Equal(0x1234, s.Session.Memory[0x20]);
                // The test changes the hardware value behind the module's back, so both reads
                // below must go to the hardware. ReadRegisterByName also accepts a hex address
                // such as "0x24" as the register name.
                s.Session.Memory[0x24] = 0x77;
                Assert.Equal(0x77, m.ReadRegister(0x24));
                Assert.Equal(0x77, m.ReadRegisterByName("Common", "0x24"));

                // Slot is the low five bits of VersionSlot at 0x430, so only the 0x1F mask is
                // checked.
                m.WriteField("Common", "VersionSlot", "Slot", 5);
                Assert.Equal(5, s.Session.Memory[0x430] & 0x1F);
                // 0x02130009 & 0x1F = 9, so the field read must mask and shift the raw word rather
                // than return all of it.
                s.Session.Memory[0x430] = 0x02130009;
                Assert.Equal(9, m.ReadField("Common", "VersionSlot", "Slot"));

                // With field N locked, a write of 0 that passes true leaves the register nonzero;
                // it still holds bits from the earlier 0x1234 write.
                m.LockField("Common", "Trig1Threshold", "N");
                Assert.True(m.FieldLocked("Common", "Trig1Threshold", "N"));
                m.WriteRegisterByName("Common", "Trig1Threshold", 0, true);
                Assert.NotEqual(0, s.Session.Memory[0x20]);
                // Unlocking the whole register also clears the field lock set above.
                m.UnlockRegisterByName("Common", "Trig1Threshold");
                Assert.False(m.RegisterLockedByName("Common", "Trig1Threshold"));
                Assert.Throws<InvalidParameterException>(() => m.ReadRegisterByName("Common", "NoSuchRegister"));
            }
        }

        [Fact]
        public void DebugLoopsAndDumpsReachTheHardware()
        {
            using (var s = new Started())
            {
                var m = s.Module;
                // Only the last value the loop writes stays in the register; the test expects 45
                // at 0x24 (Trig2Threshold).
                m.SetValue("WRITELOOP", "Trig2Threshold,5,50,10");
                Assert.Equal(45, s.Session.Memory[0x24]);
                // The hardware is changed after the write loop, so the shadow's Value32 can only
                // show 0x55 if READLOOP reads the hardware into the shadow.
                s.Session.Memory[0x24] = 0x55;
                m.SetValue("READLOOP", "Trig2Threshold,3");
                Assert.Equal(0x55, m.RegManager.FindRegister("Common", "Trig2Threshold").Value32);
                // A failing SetValue throws and also queues an error, which ErrorQuery then
                // reports as a nonzero code.
                Assert.ThrowsAny<Exception>(() => m.SetValue("READLOOP", "NoSuchRegister,1"));
                m.ErrorQuery(out int code, out string message);
                Assert.NotEqual(0, code);

                // The dumps show the hardware, not the shadow.
                s.Session.Memory[0x24] = 0x56;
                // Lines have the form Group.Name,0xHHHHHHHH(decimal); here 0x56 is 86.
                Assert.Contains("Common.Trig2Threshold,0x00000056(86)", m.GetRegisterValues("Common"));
                // A unique temp prefix lets the search below find exactly the one file
                // DumpLatchValues created; it is deleted before the asserts, so a failing assert
                // does not leave it behind.
                string prefix = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                m.DumpLatchValues(prefix);
                string file = Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(prefix) + "*.txt").Single();
                string[] lines = File.ReadAllLines(file);
                File.Delete(file);
                Assert.StartsWith("Common.", lines[0]);
                // The dump file separates name and value with "=", where GetRegisterValues uses
                // ",".
                Assert.Contains("Common.Trig2Threshold=0x00000056(86)", lines);
            }
        }

        [Fact]
        public void WaitForGeneratedUserEventAndTimer()
        {
            using (var s = new Started())
            {
                var m = s.Module;
                // Initialize leaves no event latched, so the first timer wait lasts its delay.
                Assert.Equal(0, s.Session.Memory[0x460]);
                // The timer delay is in seconds, so 0.05 is 50 ms; the check allows 45 ms to leave
                // a little room for timer granularity.
                m.SetEventMaskEnabled(ModuleEvent.Timer, true);
                var watch = Stopwatch.StartNew();
                m.GenerateEvent(ModuleEvent.Timer, 0.05);
                Assert.True(m.WaitForEvent(ModuleEvent.Timer, 3000));
                Assert.True(watch.ElapsedMilliseconds >= 45, watch.ElapsedMilliseconds + " ms");

                // A worker handler that removes itself leaves its event masked.
                var events = (CommonCoreEvents)m.CoreEvents;
                var ran = new ManualResetEventSlim();
                EventHandler once = null;
                once = (sender, e) => { events.UserEvent -= once; ran.Set(); };
                events.UserEvent += once;
                m.GenerateEvent(ModuleEvent.UserEvent, 0);
                Assert.True(ran.Wait(2000));
                // The sleep gives the worker time to update the mask after the handler returns;
                // without it, the bit check could run too early.
                Thread.Sleep(100);
                Assert.Equal(0, s.Session.Memory[0x464] & 0x1000);

                m.SetEventMaskEnabled(ModuleEvent.UserEvent, true);
                m.SetEventMaskEnabled(ModuleEvent.Timer2, true);
                // With the mask enabled but nothing generated, a 50 ms wait must time out.
                Assert.False(m.WaitForEvent(ModuleEvent.UserEvent, 50));
                m.GenerateEvent(ModuleEvent.UserEvent, 0);
                Assert.True(m.WaitForEvent(ModuleEvent.UserEvent, 2000));
                // 0.02 s produces 200000 in Memory[0x54], which is 0.02 × 10,000,000, so the delay
                // is written as a count of 100 ns ticks.
                m.GenerateEvent(ModuleEvent.Timer2, 0.02);
                Assert.True(m.WaitForEvent(ModuleEvent.Timer2, 2000));
                Assert.Equal(200000, s.Session.Memory[0x54]);

                // A command write carries its own bit only: no second user event.
                m.ClearEvent(ModuleEvent.UserEvent);
                m.RegisterRefresh();
                // The command register at 0 holds only bit 3 (value 8) after the refresh, with no
                // user event bit set.
                Assert.Equal(1 << 3, s.Session.Memory[0]);
                Assert.False(m.WaitForEvent(ModuleEvent.UserEvent, 100));
            }
        }

        [Fact]
        public void FrontPanelLedSetsTheGreenAndRedBits()
        {
            using (var s = new Started())
            {
                // For each color, the low two bits of Memory[0x08] must equal the color's enum
                // value.
                foreach (LedColors color in new[] { LedColors.Green, LedColors.Red, LedColors.Orange })
                {
                    s.Module.FrontPanelLed(color);
                    Assert.Equal((int)color, s.Session.Memory[0x08] & 3);
                }
            }
        }

        [Fact]
        public void BoardInfoComesFromTheSimulatedFlash()
        {
            using (var s = new Started())
            {
                // Count, serial, version and notes are read from the simulated flash's board
                // record for board 0.
                Assert.Equal(1, s.Module.GetBoardCount());
                Assert.Equal("US12345678", s.Module.GetBoardSerialNumber(0));
                Assert.Equal("A.00.00.13", s.Module.GetBoardVersion(0));
                Assert.Equal("NOTES", s.Module.GetBoardNotes(0));
            }
        }

        [Fact]
        public void FileSystemSavesLoadsAndCatalogsInFlash()
        {
            using (var s = new Started())
            {
                // The source and the ".copy" path are deleted in finally, so the temp directory is
                // cleaned whether or not an assert fails.
                string source = Path.GetTempFileName();
                string copy = source + ".copy";
                try
                {
                    File.WriteAllText(source, "gain table");
                    // The host file is copied into the module's file system as gain.csv, applied,
                    // then saved back out to a second host file for comparison.
                    s.Module.FileSystemLoad(source, "gain.csv");
                    s.Module.FileSystemApply();
                    s.Module.FileSystemSave("gain.csv", copy);
                    Assert.Equal("gain table", File.ReadAllText(copy));
                    // A catalog entry begins with the name and the size; 10 is the length of "gain
                    // table".
                    Assert.StartsWith("gain.csv,10,", s.Module.FileSystemCatalog);
                }
                finally
                {
                    File.Delete(source);
                    File.Delete(copy);
                }
            }
        }

        [Fact]
        public void SelfTestGivesCodeMessageAndSavedLog()
        {
            // The serial is part of the saved log's file name, M0001A_MYSELFTEST_SelfTestLog.txt.
            using (var s = new Started("MYSELFTEST"))
            {
                // The test expects this fixed nonzero code and message from the simulated self
                // test; the full log names the versions it checked.
                s.Module.SelfTest(out int code, out string message);
                Assert.Equal(-2147205102, code);
                Assert.Contains("Unable to verify Agilent IO version", message);
                Assert.Contains("CarrierFPGAVersion", s.Module.SelfTestLog);
                // The log is also written to disk, at a path built from the model, the file name
                // and "Agilent".
                string log = Support.CreateDirectory(false, "M0001A", "M0001A_MYSELFTEST_SelfTestLog.txt", "Agilent");
                Assert.Contains("AgilentIOVersion", File.ReadAllText(log));
            }
        }

        [Fact]
        public void ErrorQueryReportsTheErrorOnce()
        {
            using (var s = new Started())
            {
                // The queue starts empty, so the first query returns 0.
                s.Module.ErrorQuery(out int code, out string message);
                Assert.Equal(0, code);
                // A 500 s delay is rejected; the call throws and also queues the error.
                Assert.Throws<InvalidParameterException>(() => s.Module.GenerateEvent(ModuleEvent.Timer, 500.0));
                s.Module.ErrorQuery(out code, out message);
                Assert.Equal(-2147205118, code);
                Assert.Contains("Timer1 delay", message);
                // Reading the error removes it, so a second query returns 0 again.
                s.Module.ErrorQuery(out code, out message);
                Assert.Equal(0, code);
            }
        }

        [Fact]
        public void ModuleOnAnotherDevicesSessionFailsValidation()
        {
            // Device ID 0x7777 is not the mock module's, and null options leave no simulated
            // serial; Initialize still succeeds.
            var session = new MockSession(0x7777, 2);
            var module = new MockModule(session, null);
            try
            {
                module.Initialize();
                Assert.Equal(ModuleErrors.DeviceIdCreatedModuleMismatch | ModuleErrors.PlugInNotPresent, module.ValidateModule(ModuleErrors.None));
                // Passing a flag that the module actually has makes ValidateModule throw instead
                // of returning it.
                Assert.Throws<ModuleValidateFailedException>(() => module.ValidateModule(ModuleErrors.DeviceIdCreatedModuleMismatch));
            }
            finally
            {
                module.Close();
            }
        }

        [Fact]
        public void CloseEndsTheSimulation()
        {
            // No using block here, because Close is the step under test and is called explicitly.
            var s = new Started();
            s.Module.SetEventMaskEnabled(ModuleEvent.UserEvent, true);
            s.Module.Close();
            // After Close, generating an event must not reach the waiter, even with its mask
            // enabled.
            s.Module.GenerateEvent(ModuleEvent.UserEvent, 0);
            Assert.False(s.Module.WaitForEvent(ModuleEvent.UserEvent, 200));
        }
    }

    public class InstrumentTests
    {
        /// <summary>
        /// Every abstract member returns empty or does nothing, so only the base class's joining of
        /// modules is tested.
        /// </summary>
        private class TwoModuleInstrument : AbstractMultiModuleInstrument
        {
            public TwoModuleInstrument(IEnumerable<IModule> modules) : base(true, null, modules)
            {
            }

            public override string ModelNumber { get { return "M0002X"; } }
            public override string InstrumentCapability { get { return string.Empty; } }
            public override string SelfTestLog { get { return string.Empty; } }
            public override bool NeedValidate { get { return false; } }
            public override void Initialize() { }
            public override void Reset() { }
            public override void RestoreDefaultProperties() { }
            public override void Apply() { }
            public override void Validate() { }
            public override void SelfTest(out int code, out string message) { code = 0; message = string.Empty; }
        }

        [Fact]
        public void InstrumentJoinsItsModules()
        {
            using (var a = new Started("MY2", 4))
            using (var b = new Started("MY1", 5))
            {
                // The null entry between the two modules must be skipped.
                var instrument = new TwoModuleInstrument(new IModule[] { a.Module, null, b.Module });
                // Serials are joined in module order, skipping the null entry.
                Assert.Equal("MY2,MY1", instrument.SerialNumber);
                // The identification string ends with the last module's model, serial and version.
                Assert.EndsWith("M0001A,MY1,1.0.0.0", instrument.IdentificationInformation);
                // Both modules are M0001A; GetModule returns the first match, a.
                Assert.Same(a.Module, instrument.GetModule("M0001A"));
                // An error raised on one module surfaces through the instrument's ErrorQuery with
                // the module's code.
                Assert.Throws<InvalidParameterException>(() => a.Module.GenerateEvent(ModuleEvent.Timer, 500.0));
                instrument.ErrorQuery(out int code, out string message);
                Assert.Equal(-2147205118, code);
            }
        }
    }
}
