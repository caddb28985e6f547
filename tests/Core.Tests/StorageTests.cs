/*
 * Tests the storage and data-format layers under a module: the flash ID and secure settings, the
 * carrier flash file system, flash streams, readers and writers across buffer and block
 * boundaries, and the board header. It also covers an in-memory BasicFileSystem, Xilinx bit file
 * parsing and streaming, recording buffer save and load, ABus test points and fixture loss tables.
 * The flash tests run on a mock module, so flash commands pass through the session's Memory, and a
 * test can raise a device error by setting a bit there. The other tests work on memory streams and
 * temp files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Agilent.ModularInstruments.Common.IO;
using Agilent.ModularInstruments.Core.ABus;
using Agilent.ModularInstruments.Core.Board;
using Agilent.ModularInstruments.Core.FileSystem;
using Agilent.ModularInstruments.Core.Flash;
using Agilent.ModularInstruments.Core.Fpga;
using Agilent.ModularInstruments.Core.Instrument;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.Recording;
using Agilent.ModularInstruments.Core.Secure;
using Agilent.ModularInstruments.Core.Status;
using Agilent.ModularInstruments.Core.DspLib;
using Agilent.ModularInstruments.Core.Utility;
using Xunit;

namespace Core.Tests
{
    public class FlashTests
    {
        /// <summary>
        /// This subclass exposes the protected CreateSecureSettings, so the test can build a fresh
        /// settings object from flash after writing and so show that the value persisted.
        /// </summary>
        private class ReloadingModule : MockModule
        {
            public ReloadingModule(ISession session) : base(session, null)
            {
            }

            public SecureSettings ReloadSecureSettings()
            {
                return (SecureSettings)CreateSecureSettings();
            }
        }

        [Fact]
        public void FlashIdIsStableAndSecureSettingsReloadValidWithIt()
        {
            var module = new ReloadingModule(new MockSession((short)ModuleNameDeviceID.M0001A_MockModule, 3));
            try
            {
                module.Initialize();
                // The flash ID must be nonzero and the same on every read.
                long id = module.GetFlashID(0);
                Assert.NotEqual(0, id);
                Assert.Equal(id, module.GetFlashID(0));
                var settings = (SecureSettings)module.SecureSettings;
                // The pending asset number is only committed by Write; the reload reads it back as
                // AssetNumber.
                settings.PendingAssetNumber = "ASSET-7";
                settings.Write(SecureWriteType.UserChange, string.Empty);

                SecureSettings reloaded = module.ReloadSecureSettings();
                Assert.True(reloaded.IsValid);
                Assert.Equal("ASSET-7", reloaded.AssetNumber);
            }
            finally
            {
                module.Close();
            }
        }

        [Fact]
        public void CarrierFileSystemWritesAndReadsStringAndBinaryFiles()
        {
            using (var s = new Started())
            {
                IFlashFileSystem files = s.Module.GetBoard(CommonBoardIndex.Carrier).FileSystem;
                // The two string files and the one binary file are separate carrier flash files,
                // so each must keep its own content.
                int notes = (int)CarrierFlashFileName.CarrierSparePages, config = (int)CarrierFlashFileName.SlugFactoryConfig;
                int binary = (int)CarrierFlashFileName.SlugQtiPropertiesVoid;
                files.WriteFlashFile(notes, "Calibrated 2024-05 on bench 3");
                files.WriteFlashFile(config, "cfg=1;gain=2");
                // The 5000-byte pattern (i * 7, truncated to a byte) is larger than a single short
                // buffer and has no long runs.
                byte[] blob = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
                files.WriteFlashFile(binary, blob);

                Assert.Equal("cfg=1;gain=2", files.ReadFlashFileAsString(config));
                Assert.Equal("Calibrated 2024-05 on bench 3", files.ReadFlashFileAsString(notes));
                Assert.Equal(blob, files.ReadFlashFileAsBinary(binary));
                // FileSize returns 8192 for a short string, so it is not the content length.
                Assert.Equal(8192, files.FileSize(notes));
            }
        }

        [Fact]
        public void ReadsOverSeveralBufferLoadsAndUnalignedShortWritesKeepTheirPlace()
        {
            using (var s = new Started())
            {
                AbstractFlash flash = s.Module.GetBoard(CommonBoardIndex.Carrier).Flash;
                int block = (int)FlashBlocks.UserBlockNum;
                // 6100 bytes of i % 251: because the period 251 does not match any power-of-two
                // buffer size, a read from the wrong offset shows up as a mismatch.
                byte[] data = Enumerable.Range(0, 6100).Select(i => (byte)(i % 251)).ToArray();
                new FlashWriter(flash, (uint)block, 1).Write(0, data);

                var stream = new FlashStream(flash, block, 1, FileAccess.Read);
                byte[] back = new byte[6000];
                // Two reads of 1000 and 5000 bytes continue from the stream's position and end at
                // 6000.
                stream.Read(back, 0, 1000);
                stream.Read(back, 1000, 5000);
                Assert.Equal(6000, stream.Position);
                Assert.Equal(data.Take(6000), back);

                var reader = new FlashReader(flash, (uint)block, 1);
                // FlashReader keeps its place: after reading 5000 bytes from 0, Read(100, out
                // next) returns bytes 5000 to 5099.
                reader.Read(0, 5000);
                reader.Read(100, out byte[] next);
                Assert.Equal(data.Skip(5000).Take(100), next);

                byte[] eight = { 1, 2, 3, 4, 5, 6, 7, 8 };
                // An 8-byte write at offset 1300 must land there without moving the data around
                // it, and it reads back in place.
                new FlashWriter(flash, (uint)block, 1).Write(1300, eight);
                Assert.Equal(eight, reader.Read(1300, 8));

                // A region from the last large block into the small ones: its size, and a place
                // past the size transition, counted from the region's own start.
                var across = new FlashStream(flash, (int)flash.Block1Count - 1, 2, FileAccess.Read);
                // The region spans one large block and one small block, so its length is
                // Block1Size + Block2Size.
                Assert.Equal(flash.Block1Size + flash.Block2Size, across.Length);
                // Position Block1Size + 8 is 8 bytes into the first small block, block
                // Block1Count, which the reader on that block reads from offset 8 to compare.
                across.Position = flash.Block1Size + 8;
                byte[] past = new byte[8];
                across.Read(past, 0, 8);
                Assert.Equal(new FlashReader(flash, flash.Block1Count, 1).Read(8, 8), past);

                // Seeking a stream writer into its next block locks the block it leaves, at its
                // flash address (the last flash command holds it).
                var streamWriter = new FlashStreamWriter(flash, flash.Block1Count + 1, 2);
                streamWriter.Write(eight);
                streamWriter.Seek((int)flash.Block2Size);
                // The stream writer starts at block Block1Count + 1, whose flash address is
                // Block1Count * Block1Size + Block2Size; with 8 bytes written, that address plus 8
                // is expected in the low 28 bits of Memory[0x3FC].
                uint left = flash.Block1Count * flash.Block1Size + flash.Block2Size + 8;
                Assert.Equal(left, (uint)s.Session.Memory[0x3FC] & 0x0FFFFFFF);

                // A write that the device flags with its error bit fails.
                var flagged = new FlashStream(flash, block, 1, FileAccess.Write);
                // int.MinValue sets only the top bit (0x80000000) of Memory[0x460], which makes
                // the next write throw.
                s.Session.Memory[0x460] |= int.MinValue;
                Assert.Throws<ApplicationException>(() => flagged.Write(eight, 0, 8));
            }
        }

        [Fact]
        public void WbuBoardHeaderIsWrittenAndReadBack()
        {
            using (var s = new Started())
            {
                IFlashFileSystem files = s.Module.GetBoard(CommonBoardIndex.Carrier).FileSystem;
                // Before anything is written, the pending part number reads "None".
                var info = new WbuBoardInfo(files, null, null, null, null, "1.0.0.0");
                Assert.Equal("None", info.PendingPartNumber);
                info.PendingPartNumber = "U2501323011";
                info.PendingSerialNumber = "MY123456789";
                info.PendingMaterialRevision = "A01";
                info.PendingName = "CARRIER";
                info.PendingHardwareRevision = 7;
                info.PendingOptionFlags = 0x21;
                // Reading the unwritten header keeps what is staged.
                Assert.Null(info.PartNumber);
                // BoardWrite commits the staged fields to flash, and a second instance reads them
                // back from the header.
                info.BoardWrite();

                var reread = new WbuBoardInfo(files, null, null, null, null, "1.0.0.0");
                Assert.Equal("U2501323011", reread.PartNumber);
                Assert.Equal("MY123456789", reread.SerialNumber);
                Assert.Equal("CARRIER", reread.Name);
                Assert.Equal(7, reread.HardwareRevision);
                Assert.Equal(0x21, reread.OptionFlags);
            }
        }
    }

    public class BasicFileSystemTests
    {
        [Fact]
        public void SaveLoadCatalogDeleteRoundTripOverAStream()
        {
            var store = new MemoryStream();
            // The first file system has no source to read and writes to store; the reload below
            // reads from a copy of store and writes nowhere. Both pass 1 << 20 (1,048,576).
            var fs = new BasicFileSystem(null, store, 1 << 20);
            fs.LoadFromBackingStore();
            fs.Write("cal.dat", new byte[] { 1, 2, 3 });
            fs.Write("notes.txt", Encoding.ASCII.GetBytes("hello"));
            // The removed file must be missing from the reloaded catalog, which leaves only
            // notes.txt.
            fs.Remove("cal.dat");
            fs.StoreToBackingStore();

            var reloaded = new BasicFileSystem(new MemoryStream(store.ToArray()), null, 1 << 20);
            reloaded.LoadFromBackingStore();
            Assert.Equal(new[] { "notes.txt" }, reloaded.Catalog.Select(i => i.Name).ToArray());
            Assert.Equal(5, reloaded.Catalog[0].Size);
            Assert.Equal("hello", Encoding.ASCII.GetString(reloaded.Read("notes.txt")));
        }
    }

    public class BitFileTests
    {
        /// <summary>
        /// Builds a minimal bit file: a fixed 13-byte preamble, then fields a to d, each a key
        /// byte, a two-byte big-endian length counting the trailing zero, the ASCII text and a
        /// zero. Then comes field e, a key byte and a four-byte big-endian payload length, with
        /// only the low 16 bits filled, so the payload must stay under 65536. The payload itself is
        /// four 0xFF bytes, the sync word AA 99 55 66, and payload - 8 filler bytes (i * 13 + 1). A
        /// field's text must be under 255 characters because its length takes one byte.
        /// </summary>
        internal static byte[] MakeBitFile(int payload, string design = "design.ncd;UserID=0xFFFFFFFF")
        {
            var ms = new MemoryStream();
            ms.Write(new byte[] { 0, 9, 0x0f, 0xf0, 0x0f, 0xf0, 0x0f, 0xf0, 0x0f, 0xf0, 0, 0, 1 });
            foreach (var (key, text) in new[] { ('a', design), ('b', "6slx45tfgg484"), ('c', "2013/05/01"), ('d', "15:43:00") })
            {
                ms.WriteByte((byte)key);
                ms.WriteByte(0);
                ms.WriteByte((byte)(text.Length + 1));
                ms.Write(Encoding.ASCII.GetBytes(text));
                ms.WriteByte(0);
            }
            ms.WriteByte((byte)'e');
            ms.Write(new byte[] { 0, 0, (byte)(payload >> 8), (byte)payload });
            ms.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xAA, 0x99, 0x55, 0x66 });
            for (int i = 0; i < payload - 8; i++)
                ms.WriteByte((byte)(i * 13 + 1));
            return ms.ToArray();
        }

        /// <summary>
        /// Mirrors the bit order of one byte, for example 0x01 becomes 0x80 and 0xAA becomes 0x55.
        /// </summary>
        private static byte Reverse8(byte b)
        {
            int r = 0;
            for (int i = 0; i < 8; i++)
                r |= ((b >> i) & 1) << (7 - i);
            return (byte)r;
        }

        /// <summary>
        /// The bytes as each swapping leaves them: 16-bit words bit-reversed, or 32-bit words
        /// byte-reversed.
        /// </summary>
        private static IEnumerable<byte> Swapped(byte[] data, DataSwapping swapping)
        {
            int size = swapping == DataSwapping.Endian32bitSwap ? 4 : 2;
            for (int i = 0; i < data.Length; i += size)
            {
                // A short last word is reversed as far as it goes. For example, with 16-bit words
                // AA 99 becomes 99 55, and with 32-bit words AA 99 55 66 becomes 66 55 99 AA.
                byte[] word = data.Skip(i).Take(size).Reverse().ToArray();
                foreach (byte b in swapping == DataSwapping.Endian32bitSwap ? word : word.Select(Reverse8))
                    yield return b;
            }
        }

        [Fact]
        public void HeaderParsesAndDataStreamsFromTheSyncWordAsEachSwappingAsks()
        {
            // The design field gives only the part before ";", and e gives the payload length.
            XilinxBitFile.ParseBitFileInfo(MakeBitFile(20000), out string a, out string b, out string c, out string d, out int e);
            Assert.Equal(new[] { "design.ncd", "6slx45tfgg484", "2013/05/01", "15:43:00" }, new[] { a, b, c, d });
            Assert.Equal(20000, e);

            // The sync word unaligned, aligned, and in a file shorter than one 8 KiB chunk.
            foreach (byte[] file in new[] { MakeBitFile(20000), MakeBitFile(20000, "aligned.ncd;UserID=0x00FFFFFFFF"), MakeBitFile(700) })
            {
                // The first 0xAA is the sync word's first byte, since nothing before it in these
                // files holds that byte.
                int sync = Array.IndexOf(file, (byte)0xAA);
                foreach (DataSwapping swapping in Enum.GetValues(typeof(DataSwapping)))
                {
                    var streamed = new List<byte>();
                    bool last = false;
                    Exception error = null;
                    using (var done = new ManualResetEventSlim())
                    {
                        // The write runs on another thread: the data callback collects each chunk
                        // and the last flag, and the completion callback records any exception and
                        // signals done, which is waited on for up to 5 s.
                        XilinxBitFile.WriteBitFileInThread(new BinaryReader(new MemoryStream(file)), swapping,
                            (data, isLast) => { streamed.AddRange(data); last = isLast; }, null, null,
                            (n, t, ex) => { error = ex; done.Set(); }, "test");
                        Assert.True(done.Wait(5000));
                    }
                    Assert.Null(error);
                    Assert.True(last);
                    // Swapping pads the sync's FF run so the data after it is 4-byte aligned.
                    int pad = swapping == DataSwapping.None ? 0 : (4 - sync % 4) % 4;
                    byte[] tail = file.Skip(sync).ToArray();
                    // Everything before the sync streams unchanged, then the padding, then the
                    // rest, swapped as the mode asks.
                    var expected = file.Take(sync).Concat(Enumerable.Repeat((byte)0xFF, pad))
                        .Concat(swapping == DataSwapping.None ? tail : Swapped(tail, swapping));
                    Assert.Equal(expected, streamed);
                }
            }
        }
    }

    public class RecordingBufferTests
    {
        [Fact]
        public void AppendPrintSaveLoad()
        {
            var buffer = new RecordingBuffer(64, 0x7000, 0x7004, 0x7008);
            buffer.AppendAddressAndWriteData(0, 0x34, 1234);
            buffer.AppendAddressAndWriteData(0, 0x2c, 0x55);
            // The section index is set between the two writes, so the main section starts at the
            // third entry.
            buffer.SetMainSectionIndex();
            buffer.AppendAddressAndWriteData(0, 0x40, 7);
            int used = buffer.BufferIndex;

            var text = new MemoryStream();
            buffer.Print(new StreamWriter(text));
            string printed = Encoding.UTF8.GetString(text.ToArray());
            // 1234 prints as 0x000004d2, with the address shown in five hex digits.
            Assert.Contains("Addr: 0x00034   Data: 0x000004d2", printed);
            Assert.Contains("Addr: 0x00040   Data: 0x00000007", printed);

            // An array of two words (padded to the next 64-bit boundary), then a peer forwarding
            // address write whose module address Load maps to the current one.
            buffer.AppendData((2 - 1) << 18 | (0x80 >> 2));
            buffer.Append(new[] { 11, 12 }, 0, 2);
            buffer.AppendData(0);
            buffer.SetEndSectionIndex();
            // Data 5 is the module address that Load maps to 9.
            buffer.AppendAddressAndData(0x7004, 5);
            buffer.CloseRecording();
            used = buffer.BufferIndex;
            // The arb header refuses the array write and leaves the recording itself unstalled.
            int[] recorded = buffer.Buffer.Take(used).ToArray();
            Assert.Throws<RecordingBufferException>(() => buffer.ConvertToArbEmbeddedControlStream());
            Assert.Equal(recorded, buffer.Buffer.Take(used));

            var saved = new MemoryStream();
            buffer.Save(new BinaryWriter(saved));
            var loaded = new RecordingBuffer(1, 0x7000, 0x7004, 0x7008);
            // Only module address 5 is mapped, to 9; everything else must load unchanged.
            loaded.Load(new BinaryReader(new MemoryStream(saved.ToArray())), new Dictionary<int, int> { { 5, 9 } });
            Assert.Equal(used, loaded.BufferIndex);
            // All words but the last three match; the mapped address sits at index used - 3.
            Assert.Equal(buffer.Buffer.Take(used - 3), loaded.Buffer.Take(used - 3));
            Assert.Equal(9, loaded.Buffer[used - 3]);
            // The section indices and stream-complete value survive save and load, and the main
            // and end sections stay distinct.
            Assert.Equal(new[] { buffer.MainSectionIndex, buffer.LoopbackSectionIndex, buffer.EndSectionIndex, buffer.StreamCompleteValue },
                new[] { loaded.MainSectionIndex, loaded.LoopbackSectionIndex, loaded.EndSectionIndex, loaded.StreamCompleteValue });
            Assert.NotEqual(loaded.MainSectionIndex, loaded.EndSectionIndex);
        }
    }

    public class ABusTestPointTests
    {
        [Fact]
        public void TestPointsParseAndCheckLimits()
        {
            // The comment line and the blank line are skipped, which leaves two points; the
            // optional sixth column marks a point as information only.
            var csv = "# node, units, expected, min, max, info\n\nP5V, V, 5.0, 4.75, 5.25\nTemp, C, 40, 0, 85, true\n";
            var points = ABusNodeTestPoint.CreateTestPoints(new MemoryStream(Encoding.ASCII.GetBytes(csv))).ToList();
            Assert.Equal(2, points.Count);
            Assert.Equal("P5V", points[0].ABusNodeName);
            // The maximum is inclusive: 5.25 passes and 5.3 fails.
            Assert.True(points[0].IsWithinLimits(5.25));
            Assert.False(points[0].IsWithinLimits(5.3));
            Assert.True(points[1].IsInformation);
            Assert.Contains("INFO", points[1].OutOfLimitErrorMessage("M9999A", 3, 90));
            // A non-numeric expected value throws a COMException carrying the same code that
            // ErrorQuery reported for the bad timer delay.
            var e = Assert.Throws<COMException>(() => new ABusNodeTestPoint("P5V, V, five, 4, 6"));
            Assert.Equal(-2147205118, e.ErrorCode);
        }
    }

    public class FixtureLossTableTests
    {
        [Fact]
        public void OffsetsInterpolateAndTableSavesAndLoads()
        {
            var table = new FixtureLossTable { Enabled = true };
            // The frequencies are given out of order; the table sorts them with their offsets, as
            // GetTable shows after the reload.
            table.SetTable("cable", new[] { 2e9, 1e9, 3e9 }, new[] { -6.0, 0.0, -12.0 });
            // 1.5e9 lies halfway between 1e9 (0 dB) and 2e9 (-6 dB), so linear interpolation gives
            // -3.
            Assert.True(table.GetOffset(1.5e9, out double mid));
            Assert.Equal(-3.0, mid, 9);
            // 5e9 is above the table, so the offset is held at the last point, -12.
            Assert.True(table.GetOffset(5e9, out double above));
            Assert.Equal(-12.0, above);

            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".flt");
            try
            {
                table.Save(path);
                var loaded = new FixtureLossTable { Enabled = true };
                // Load returns the table's name and restores its points in ascending frequency
                // order.
                Assert.Equal("cable", loaded.Load(path));
                loaded.GetTable(out string name, out double[] f, out double[] p);
                Assert.Equal(new[] { 1e9, 2e9, 3e9 }, f);
                Assert.Equal(new[] { 0.0, -6.0, -12.0 }, p);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
