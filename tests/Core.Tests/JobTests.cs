/*
 * Runs module-level features on the simulated module and session. These are triggers, status bits
 * and the timer, analog-bus measurement, self-test records, register recording and playback,
 * identity and licences, an Eiger carrier, and fixture-loss lists. Most tests use Started. Where a
 * hook must be replaced, a test subclasses the module, builds its own session, and pairs
 * Initialize with Close in try/finally. Results are read from the session's Memory by register
 * offset, from its 32-bit buffers, or through In32 and MoveIn32 on bar 11.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Agilent.ModularInstruments.Common.IO;
using Agilent.ModularInstruments.Core;
using Agilent.ModularInstruments.Core.ABus;
using Agilent.ModularInstruments.Core.Board;
using Agilent.ModularInstruments.Core.DspLib;
using Agilent.ModularInstruments.Core.Instrument;
using Agilent.ModularInstruments.Core.License;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.Recording;
using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.Status;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Trigger;
using Xunit;

namespace Core.Tests
{
    public class TriggerJobTests
    {
        [Fact]
        public void TriggerResetsTakesASourceAppliesAndRoutesAnEvent()
        {
            using (var s = new Started())
            {
                var m = s.Module;
                // Triggers 0 and 1 are analog, and 2 and 3 are card-to-card.
                Assert.Equal(new[] { "AnalogTrigger", "AnalogTrigger", "CardToCardTrigger", "CardToCardTrigger" },
                    Enumerable.Range(0, m.TriggerCount).Select(i => m.GetTrigger(i).TriggerType));
                ICoreTrigger trig1 = m.GetTrigger(0);
                var settings = (ICoreSettings)trig1;
                // After ResetProperties and Apply, the source select in the low four bits at 0x2c
                // is 0xF. This is the same code the reset test below finds for Off.
                settings.ResetProperties();
                settings.Apply();
                Assert.Equal(0xF, s.Session.Memory[0x2c] & 0xF);

                Assert.Throws<InvalidParameterException>(() => trig1.Duration = 1e6);
                trig1.Direction = TriggerDirection.Output;
                trig1.OutputPortSource = TriggerSource.Hardware2;
                trig1.Duration = 1e-6;
                // Hardware2 writes select 5, and the output direction sets bit 0 at 0x28.
                // Hardware3 writes 6 and Hardware4 writes 7, so the sources take consecutive
                // codes.
                settings.Apply();
                Assert.Equal(5, s.Session.Memory[0x2c] & 0xF);
                Assert.Equal(1, s.Session.Memory[0x28] & 1);

                // The simulation routes the user event (select 5) to Trigger1.
                m.SetEventMaskEnabled(ModuleEvent.Trig1, true);
                m.GenerateEvent(ModuleEvent.UserEvent, 0);
                Assert.True(m.WaitForEvent(ModuleEvent.Trig1, 2000));

                ICoreTrigger cardToCard = m.GetTrigger(2);
                cardToCard.OutputPortSource = TriggerSource.Hardware4;
                ((ICoreSettings)cardToCard).Apply();
                Assert.Equal(7, s.Session.Memory[0x38] & 0xF);

                // Selecting PXI trigger 3 makes this trigger the one that GetPxiTrigger returns
                // for it. Asking for PxiTrigger5 throws.
                cardToCard.PxiTriggerSelect = PxiTrigger.PxiTrigger3;
                Assert.Same(cardToCard, m.GetPxiTrigger(PxiTrigger.PxiTrigger3));
                Assert.Throws<InvalidParameterException>(() => m.GetPxiTrigger(PxiTrigger.PxiTrigger5));
            }
        }

        [Fact]
        public void ModuleApplyAndResetReachTheTriggers()
        {
            using (var s = new Started())
            {
                var m = s.Module;
                ICoreTrigger trig1 = m.GetTrigger(0);
                trig1.OutputPortSource = TriggerSource.Hardware3;
                trig1.Threshold = 2.5;
                m.Apply();
                Assert.Equal(6, s.Session.Memory[0x2c] & 0xF);
                // (2.5 V + 5 V) at 409 counts a volt.
                Assert.Equal(3068, s.Session.Memory[0x20] & 0xFFF);
                // 3067.5 lands in the register as 3068, and Apply leaves no register settings
                // dirty.
                Assert.False(m.AnyRegSettingsDirty);

                // Reset restores Off and 1.4 V in the settings only. The device sees them on the
                // next Apply, when 0xF returns.
                m.Reset();
                Assert.Equal(TriggerSource.Off, trig1.OutputPortSource);
                Assert.Equal(1.4, trig1.Threshold);
                m.Apply();
                Assert.Equal(0xF, s.Session.Memory[0x2c] & 0xF);
            }
        }
    }

    public class StatusAndTimerJobTests
    {
        [Fact]
        public void LoggedErrorRaisesCheckErrorQueue()
        {
            using (var s = new Started())
            {
                // The bit starts clear. StartTimer(-1) throws, and the error it logs sets
                // CheckErrorQueue.
                Assert.False(s.Module.StatusEvents.GetStatusEventState(CoreStatusEventBits.CheckErrorQueue));
                Assert.Throws<InvalidParameterException>(() => s.Module.StartTimer(-1));
                Assert.True(s.Module.StatusEvents.GetStatusEventState(CoreStatusEventBits.CheckErrorQueue));
            }
        }

        [Fact]
        public void LongTimerFillsTheUnsignedTickCount()
        {
            using (var s = new Started())
            {
                // Initialize wrote the timer register, which expired at once.
                s.Module.SetEventMaskEnabled(ModuleEvent.Timer, true);
                s.Module.WaitForEvent(ModuleEvent.Timer, 500);
                s.Module.ClearEvent(ModuleEvent.Timer);
                // 300 s becomes 3,000,000,000 ticks, ten million a second. That is beyond
                // int.MaxValue (2,147,483,647), so the memory word is read back as uint.
                s.Module.StartTimer(300.0);
                Assert.Equal(3000000000u, (uint)s.Session.Memory[0x34]);
                // A timer that long must not fire within 200 ms.
                Assert.False(s.Module.WaitForEvent(ModuleEvent.Timer, 200));
            }
        }
    }

    public class AnalogBusJobTests
    {
        [Fact]
        public void NodesListAndMeasureInTheirUnits()
        {
            using (var s = new Started())
            {
                var m = s.Module;
                // Node names come back as one comma-separated string.
                Assert.Contains("TempCarrier", m.GetABusNodeNames().Split(','));
                Assert.Equal("C", m.GetABusNodeUnits("TempCarrier"));
                // Summed ADC counts of 10 averages; full scale is 10 V at 32767 per average.
                s.Session.Buffer32[CommonRegAddr.ABusBufAddr] = new[] { 32767, 65534 };
                // 32767 and 65534 counts summed over 10 averages are 1 V and 2 V at the converter.
                // The node reports 2.0 and 4.0, twice those values.
                double[] volts = m.MeasureABus("Backplane_12V", 800, 10, 0, 2);
                Assert.Equal(new[] { 2.0, 4.0 }, volts.Select(v => Math.Round(v, 9)));
                Assert.Equal(1 << 1, s.Session.Memory[0] & (1 << 1));
            }
        }
    }

    public class SelfTestJobTests
    {
        /// <summary>
        /// Self-test here runs only the analog-bus node checks, so the record below comes from the
        /// configuration file alone.
        /// </summary>
        private class AbusSelfTestModule : MockModule
        {
            public AbusSelfTestModule(ISession session) : base(session, null)
            {
            }

            protected override void SelfTest()
            {
                SelfTestAbusnodes();
            }
        }

        [Fact]
        public void AbusNodeRecordsCarryLimitsInOrderAndMeasuredTemperature()
        {
            var session = new MockSession((short)ModuleNameDeviceID.M0001A_MockModule, 3);
            var module = new AbusSelfTestModule(session);
            try
            {
                module.Initialize();
                // The configuration line gives the upper limit 12.5 before the lower 11.5. The
                // record must list them lower first, followed by 12.5 and the carrier temperature
                // 35.
                byte[] config = Encoding.ASCII.GetBytes("Backplane_12V,carrier,x,12.5,11.5\n");
                module.FileSystemWrite("M0001A_AbusTestConfiguration_1.txt", ref config);
                // 0.35 V at the converter is 35 C on TempCarrier.
                session.Buffer32[CommonRegAddr.ABusBufAddr] = new[] { 11469, 11469 };
                module.SelfTest(out int code, out string message);
                Assert.Equal(0, code);
                string line = module.SelfTestLog.Split('\n').Single(l => l.Contains("Backplane_12V"));
                Assert.EndsWith(",Backplane_12V,Y,11.5,12.5,12.5,35", line.Trim());
            }
            finally
            {
                module.Close();
            }
        }
    }

    public class RecordingJobTests
    {
        [Fact]
        public void RecordedWritesPlayBackOnTheSimulatedDevice()
        {
            using (var s = new Started())
            {
                IRecordingControl recording = s.Module.RecordingControl;
                // While recording, writes go into the recording buffer instead of the device.
                // Offset 0x24 therefore keeps its old value until playback puts 0x55 there.
                recording.Record = true;
                s.Module.WriteRegisterByName("Common", "Trig2Threshold", 0x55, true);
                // Writing {9, 8, 7, 6} with count 2 from index 1 stores {8, 7} at 0x40, which
                // playback confirms.
                s.Module.RecordingDriver.ArrayWrite(0x40, new[] { 9, 8, 7, 6 }, 2, 1);
                recording.Record = false;
                Assert.NotEqual(0x55, s.Session.In32(11, 0x24));

                recording.Start(2000);
                Assert.Equal(RecordingStatus.Complete, recording.WaitUntilFinished(2000, out int iteration, out int status));
                Assert.Equal(0x55, s.Session.In32(11, 0x24));
                Assert.Equal(new[] { 8, 7 }, s.Session.MoveIn32(11, 0x40, 2));

                // Recording again starts a new recording; three iterations report three.
                recording.Record = true;
                // Each recorded write is stored as a pair: word address (byte offset >> 2), then
                // value. The section marks between the writes add no entries to the buffer.
                s.Module.WriteRegister(0xF000, 1, true);
                recording.SetMainSectionIndex();
                s.Module.WriteRegister(0xF004, 2, true);
                recording.SetEndSectionIndex();
                s.Module.WriteRegister(0xF008, 3, true);
                recording.Record = false;
                IRecordingBuffer buffer = s.Module.RecordingDriver.RecordingBuffer;
                // A new recording opens by zeroing the write done count (0x3EC).
                Assert.Equal(new[] { 0x3EC >> 2, 0, 0xF000 >> 2, 1, 0xF004 >> 2, 2, 0xF008 >> 2, 3 }, buffer.Buffer.Take(buffer.BufferIndex));
                // Start with a count of 3 runs three iterations, and iteration reports 3 on
                // completion.
                recording.Start(3, 2000);
                Assert.Equal(RecordingStatus.Complete, recording.WaitUntilFinished(2000, out iteration, out status));
                Assert.Equal(3, iteration);
            }
        }

        [Fact]
        public void ModuleRecordsSavesLoadsAndPlaysBack()
        {
            using (var s = new Started())
            {
                var m = s.Module;
                string path = Path.GetTempFileName();
                try
                {
                    m.RegisterRecordingClear();
                    // Recording mode keeps this write off the device, and the text buffer shows it
                    // in hex. Saving, clearing, loading and one playback must then put 0x5A at
                    // 0xF500.
                    m.RegisterRecordingEnabled = true;
                    m.WriteRegister(0xF500, 0x5A, true);
                    m.RegisterRecordingEnabled = false;
                    Assert.NotEqual(0x5A, s.Session.In32(11, 0xF500));
                    Assert.Contains("Data: 0x0000005a", m.RegisterRecordingBuffer);
                    m.RegisterRecordingSave(path);
                    m.RegisterRecordingClear();
                    m.RegisterRecordingLoad(path);
                    m.RegisterRecordingStart(1, 2000);
                    Assert.Equal(RecordingStatus.Complete, m.RegisterRecordingWaitUntilDone(2000, out int iteration));
                    Assert.Equal(0x5A, s.Session.In32(11, 0xF500));
                }
                finally
                {
                    File.Delete(path);
                }
            }
        }
    }

    public class IdentityJobTests
    {
        private class ListingProxy : MockLicenseProxy, ILicenseProxy
        {
            /// <summary>
            /// The method hides the inherited one. Because the class lists ILicenseProxy again,
            /// calls through that interface reach this version.
            /// </summary>
            public new SortedList<string, string> InstalledSoftwareLicenses()
            {
                return new SortedList<string, string> { { "M0001A_B01", "B01 1.0" }, { "M0001A_B02", "B02 1.0" } };
            }
        }

        private class LicensedModule : MockModule
        {
            public LicensedModule(ISession session) : base(session, null)
            {
            }

            protected override ILicenseProxy CreateLicenseProxy()
            {
                return new ListingProxy();
            }
        }

        [Fact]
        public void IdentificationAndInstalledLicences()
        {
            using (var s = new Started("MY42"))
            {
                // The serial given to Started appears between model and version, joined by commas.
                // The default licence proxy lists no licences.
                Assert.Equal("M0001A,MY42,1.0.0.0", s.Module.IdentificationInformation);
                Assert.Equal(string.Empty, s.Module.InstalledLicenses);
            }
            var module = new LicensedModule(new MockSession((short)ModuleNameDeviceID.M0001A_MockModule, 3));
            try
            {
                module.Initialize();
                // The licence values are joined with semicolons in key order.
                Assert.Equal("B01 1.0;B02 1.0", module.InstalledLicenses);
            }
            finally
            {
                module.Close();
            }
        }
    }

    public class EigerJobTests
    {
        private class EigerTestReg : EigerReg
        {
            /// <summary>
            /// The carrier registers are created, but both apply overrides do nothing, so applying
            /// registers writes nothing to the session.
            /// </summary>
            public EigerTestReg(ICoreModule module) : base("Eiger", module)
            {
                CreateEigerCarrierRegisters(module);
            }

            public override void ApplyCarrierRegs(IRegDriver driver, bool bForceApply)
            {
            }

            public override void ApplyPlugInRegs(IRegDriver driver, bool bForceApply)
            {
            }
        }

        /// <summary>
        /// The caller's Eiger module: registers and the carrier power-up, nothing else.
        /// </summary>
        private class EigerTestModule : EigerCarrierModule
        {
            public EigerTestModule(ISession session)
                : base(new CoreApiSession(), "M0001A", (int)ModuleNameDeviceID.M0001A_MockModule, session, null, null)
            {
            }

            public override void FinishConstruction()
            {
                // Installs the register manager. Initialize runs this first so the carrier
                // registers exist when InitializeCarrier runs.
                RegManager = new EigerTestReg(this);
                IsFinishedConstruction = true;
            }

            public override void Initialize()
            {
                FinishConstruction();
                InitializeCarrier();
            }

            /// <summary>
            /// Stubs: geographic address 0, no plug-in, no events and null boards. The FPGA version
            /// list is empty, and FPGA programming and event generation throw
            /// NotSupportedException.
            /// </summary>
            protected override int GeographicAddress { get { return 0; } }
            public override bool PlugInPresent { get { return false; } }
            public override Type ModuleEventType { get { return typeof(ModuleEvent); } }
            public override ModuleEvent[] SupportedEvents { get { return new ModuleEvent[0]; } }
            public override void InitializeHardware() { }
            public override ModuleErrors ValidateModule(ModuleErrors throwExceptionOn) { return ModuleErrors.None; }
            protected override BoardCarrier CreateBoardCarrier(IBitField flashError, string minimumFpgaVersion) { return null; }
            protected override BoardCarrier CreateBoardCarrier(IBitField flashError) { return null; }
            protected override BoardPlugIn CreateBoardPlugIn(IBitField plugInJtagEnable, IBitField flashError, Reg32T<SlugFlashCmdBF> flashCmdReg, Reg32 flashLockReg, string minimumFpgaVersion) { return null; }
            protected override BoardPlugIn CreateBoardPlugIn(IBitField plugInJtagEnable, IBitField flashError, Reg32T<SlugFlashCmdBF> flashCmdReg, Reg32 flashLockReg) { return null; }
            protected override EventBF ModuleEventToBF(ModuleEvent value) { throw new NotSupportedException(); }
            public override void GenerateEvent(ModuleEvent which, double delay) { throw new NotSupportedException(); }
            public override string GetAvailableFpgaVersions(int BoardIndex) { return string.Empty; }
            public override FpgaUpdateStatusEnum ProgramFpga(int BoardIndex, string FilePath, bool Validate, FpgaUpdateOptionEnum options, bool WaitForProgram) { throw new NotSupportedException(); }
            public override FpgaUpdateStatusEnum WaitForProgramComplete(int BoardIndex, int TimeoutMilliseconds, out string Status, out int Progress) { throw new NotSupportedException(); }
        }

        [Fact]
        public void CarrierPowersUpAndMonitorsMeasureByCategory()
        {
            var session = new MockSession((short)ModuleNameDeviceID.M0001A_MockModule, 3);
            // The converter answers each conversion with 100 counts per channel number plus 100.
            session.WriteNotify = (ms, bar, offset, arg) =>
            {
                if (offset == 0x8110)
                {
                    // The channel sits in bits 27..30 of the written word. The reply replaces bits
                    // 10..19 with 100·(channel + 1), so channel 2 reads 300.
                    int channel = (ms.Memory[offset] >> 27) & 0xF;
                    ms.Memory[offset] = (ms.Memory[offset] & ~(0x3FF << 10)) | ((100 * (channel + 1)) << 10);
                }
            };
            var module = new EigerTestModule(session);
            try
            {
                module.Initialize();
                // The carrier power-up must leave these two registers holding fixed values.
                Assert.Equal(1107951616, session.Memory[module.EigerReg.GetReg_EigerCarrier(EigerCarrierReg.SpecialCommand4).Offset]);
                Assert.Equal(1587, session.Memory[module.EigerReg.GetReg_EigerCarrier(EigerCarrierReg.MainBoardPowerControl).Offset]);

                var abus = new EigerABus(module);
                // Ain0 and Ain1 are the current nodes. A category query lists only its own nodes,
                // so Ain1 is absent from the voltage list.
                Assert.Equal("Ain0 (I(+3.3V)),Ain1 (I(+12V))", abus.GetNodeNames(ABusNodeCategory.Current));
                Assert.DoesNotContain("Ain1", abus.GetNodeNames(ABusNodeCategory.Voltage));
                Assert.Contains("Ain2 (+12V)", abus.GetNodeNames(ABusNodeCategory.Voltage));
                // Ain2 is channel 2: 300 counts of 2.5/1024 V, times 6.
                double[] v = abus.Measure("Ain2 (+12V)", 800, 2, 0, 3);
                Assert.Equal(3, v.Length);
                // 6 · 300 · 2.5 / 1024 = 4.39453125 V for each of the three results.
                Assert.All(v, x => Assert.Equal(6.0 * 300 * 2.5 / 1024, x, 9));
            }
            finally
            {
                module.Close();
            }
        }
    }

    public class FixtureLossJobTests
    {
        [Fact]
        public void FlatnessListInterpolatesEachIntervalFromItsLowerPoint()
        {
            // The table holds 0, -6 and -12 dB at 1, 2 and 3 GHz, interpolated in linear
            // amplitude: 1.5 GHz gives (1 + half)/2, with half = 10^(-6/20). The expected values
            // are scaled so that the list's middle point, 2 GHz, reads 1.
            var table = new FixtureLossTable { Enabled = true };
            table.SetTable("cable", new[] { 1e9, 2e9, 3e9 }, new[] { 0.0, -6.0, -12.0 });
            object flatness = new Complex[5];
            Assert.True(table.GetOffsetList(1e9, 0.5e9, 5, ref flatness));
            double half = Math.Pow(10, -6.0 / 20), quarter = Math.Pow(10, -12.0 / 20);
            double[] expected = { 1.0, (1 + half) / 2, half, (half + quarter) / 2, quarter };
            Assert.Equal(expected.Select(x => Math.Round(x / half, 9)), ((Complex[])flatness).Select(c => Math.Round(c.re, 9)));

            // A repeated request hands out a fresh array each time, and a table switch drops the
            // last list.
            Assert.True(table.GetOffsetList(1e9, 0.5e9, 5, ref flatness));
            ((Complex[])flatness)[0].re = 99;
            Assert.True(table.GetOffsetList(1e9, 0.5e9, 5, ref flatness));
            Assert.Equal(1.0 / half, ((Complex[])flatness)[0].re, 9);
            // After a table switch the list must come from the newly named table, and the flat
            // table gives 1 at every point.
            table.SetTable("flat", new[] { 1e9, 3e9 }, new[] { 0.0, 0.0 });
            table.TableName = "cable";
            Assert.True(table.GetOffsetList(1e9, 0.5e9, 5, ref flatness));
            table.TableName = "flat";
            Assert.True(table.GetOffsetList(1e9, 0.5e9, 5, ref flatness));
            Assert.All((Complex[])flatness, c => Assert.Equal(1.0, c.re, 9));

            // A step wider than the table spacing, from a point on the table, reads each later
            // point from its own segment.
            table.SetTable("wide", new[] { 1e9, 2e9, 3e9, 4e9, 5e9 }, new[] { 0.0, -6.0, -12.0, -6.0, 0.0 });
            // Points 1, 3 and 5 GHz read 0, -12 and 0 dB. Scaled to the middle point, quarter,
            // they become 1/quarter, 1 and 1/quarter.
            Assert.True(table.GetOffsetList(1e9, 2e9, 3, ref flatness));
            Assert.Equal(new[] { 1 / quarter, 1.0, 1 / quarter }.Select(x => Math.Round(x, 9)), ((Complex[])flatness).Select(c => Math.Round(c.re, 9)));
            // A one-point list at the last table point is that point.
            Assert.True(table.GetOffsetList(5e9, 1e9, 1, ref flatness));
        }
    }
}
