using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Ionic.Zip;
using MelviRo.Maxxforce.Renrimex;
using MelviRo.Standalone.Preflight;
using Xunit;

namespace MelviRo.Maxxforce.Tests
{
    public class PlanTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "plan-" + Guid.NewGuid().ToString("N"));
        public PlanTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { Directory.Delete(dir, true); }

        string Zip(string name, string password, params string[] entries)
        {
            string path = Path.Combine(dir, name);
            using (var zip = new ZipFile())
            {
                if (password != null) zip.Password = password;
                // Every entry holds the same 100 bytes, 0 to 99.
                foreach (string e in entries) zip.AddEntry(e, Enumerable.Range(0, 100).Select(i => (byte)i).ToArray());
                zip.Save(path);
            }
            return path;
        }

        static string Code(Action read)
        {
            // Returns the error code of the PreflightException the call must throw.
            return Assert.Throws<PreflightException>(read).Code;
        }

        [Fact]
        public void ZipGivesItsSingleImageOnlyWithTheRightPassword()
        {
            string path = Zip("locked.zip", "secret", "ecm.bin");
            // An encrypted archive with an empty password gives PasswordRequired. A wrong one
            // gives InvalidZipOrPassword. The size limit here is 1 << 20 = 1 MiB.
            Assert.Equal("PasswordRequired", Code(() => PreflightValidator.ReadSingleZipImage(path, "", 1 << 20)));
            Assert.Equal("InvalidZipOrPassword", Code(() => PreflightValidator.ReadSingleZipImage(path, "wrong", 1 << 20)));
            ZipImageData data = PreflightValidator.ReadSingleZipImage(path, "secret", 1 << 20);
            Assert.Equal("ecm.bin", data.EntryName);
            Assert.Equal(Enumerable.Range(0, 100).Select(i => (byte)i), data.Bytes);
            // ArchiveSha256 is the hash of the ZIP file itself, not of the entry inside it.
            Assert.Equal(EnginePackage.Hash(File.ReadAllBytes(path)), data.ArchiveSha256);
        }

        [Fact]
        public void ZipWithOtherContentIsRefusedWithThePanelsSentences()
        {
            var two = Assert.Throws<PreflightException>(() => PreflightValidator.ReadSingleZipImage(Zip("two.zip", null, "a.bin", "b.bin"), null, 1 << 20));
            // The message is asserted word for word because the panel shows it as is.
            Assert.Equal("ZIP chứa nhiều file; chỉ nhận đúng một file dữ liệu.", two.Message);
            Assert.Equal("NotBinOrNav", Code(() => PreflightValidator.ReadSingleZipImage(Zip("text.zip", null, "notes.txt"), null, 1 << 20)));
            // A 99-byte limit is below the 100-byte entry, so it is refused even with the right
            // password.
            Assert.Equal("EmptyOrTooLarge", Code(() => PreflightValidator.ReadSingleZipImage(Zip("big.zip", "pw", "big.nav"), "pw", 99)));
            string junk = Path.Combine(dir, "junk.zip");
            File.WriteAllBytes(junk, Encoding.ASCII.GetBytes("not a zip at all"));
            // Bytes that are no ZIP at all give the same code as a wrong password.
            Assert.Equal("InvalidZipOrPassword", Code(() => PreflightValidator.ReadSingleZipImage(junk, null, 1 << 20)));
        }

        /// <summary>
        /// Writes v big-endian, most significant byte first.
        /// </summary>
        static void Be32(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

        [Fact]
        public void RenrimexPlanTakesTheProfileRangesAndChecksTheSidChecksum()
        {
            byte[] nav = TestFiles.RenrimexImage("S4I6");
            // One SID descriptor: seed 0, stored CRC, one range 0x850100-0x8501FF, sentinel.
            Be32(nav, 0x850000, 0); Be32(nav, 0x850008, 1); Be32(nav, 0x85000C, 0x850100); Be32(nav, 0x850010, 0x8501FF); Be32(nav, 0x850014, 0xFFFFFFFF);
            // The CRC is computed after the descriptor is in place. The stored CRC word lies
            // outside the range it covers.
            Be32(nav, 0x850004, SidChecksum.Crc(nav, 0x850100, 0x8501FF, 0));
            string path = Path.Combine(dir, "s4i6.nav");
            File.WriteAllBytes(path, nav);
            string sha = EnginePackage.Hash(nav);

            FlashImage plan = FlashImage.Load(path, sha);
            Assert.Equal("S4I6", plan.Module.Name);
            Assert.Equal(new[] { "STRATEGY", "CALIBRATION" }, plan.AreaNames);
            Assert.Equal(new[] { 0x20000, 0x840000 }, plan.Areas.Select(a => a.Segments.Single().Start));
            // Worked example: strategy 0x7E0000 plus calibration 0x40000 is 0x820000 bytes
            // (8,519,680).
            Assert.Equal(0x7E0000 + 0x40000, plan.TotalBytes);
            Assert.Equal(sha, plan.SHA256);
            Assert.True(plan.Checksum.Count == 1 && plan.Checksum.AllOk);
            // Load refuses a file whose bytes do not match the expected hash.
            Assert.Throws<InvalidDataException>(() => FlashImage.Load(path, EnginePackage.Hash(new byte[1])));

            // Narrowing to CALIBRATION leaves 0x40000 bytes, keeps the whole-file hash, and keeps
            // the skipped list across Reload.
            FlashImage cal = plan.WithAreas(new[] { "CALIBRATION" });
            Assert.Equal(new[] { "STRATEGY" }, cal.SkippedAreas);
            Assert.Equal(0x40000, cal.TotalBytes);
            Assert.Equal(sha, cal.Reload().SHA256);
            Assert.Equal(new[] { "STRATEGY" }, cal.Reload().SkippedAreas);

            // Flipping a bit inside the CRC range changes the file. Reload of the old plan refuses
            // it, and a fresh Load succeeds but reports the checksum as bad.
            nav[0x850150] ^= 1;
            File.WriteAllBytes(path, nav);
            Assert.Throws<InvalidDataException>(() => cal.Reload());
            Assert.False(FlashImage.Load(path, EnginePackage.Hash(nav)).Checksum.AllOk);
        }

        [Fact]
        public void Edc7PlanHasThreeAreasAndNoSidReport()
        {
            string path = Path.Combine(dir, "edc7.bin");
            File.WriteAllBytes(path, TestFiles.Edc7Image());
            FlashImage plan = FlashImage.Load(path, EnginePackage.Hash(File.ReadAllBytes(path)));
            Assert.Equal("EDC7", plan.Module.Name);
            Assert.Equal("PA + STR + CAL", FlashImage.AreaLabel(plan.AreaNames));
            Assert.Equal(0x8000, plan.Areas[0].Segments[0].Start);
            // Worked example: from 0x8000 up to 0x200000 is 0x1F8000 bytes (2,064,384).
            Assert.Equal(0x200000 - 0x8000, plan.TotalBytes);
            Assert.Null(plan.Checksum);

            string junk = Path.Combine(dir, "junk.bin");
            File.WriteAllBytes(junk, new byte[4096]);
            // 4096 zero bytes are not recognised as any module.
            Assert.Throws<InvalidDataException>(() => FlashImage.Load(junk, EnginePackage.Hash(new byte[4096])));
        }

        [Fact]
        public void ZipPlanIsBoundToItsArchive()
        {
            string zipPath = Path.Combine(dir, "edc7.zip");
            using (var zip = new ZipFile { Password = "pw" }) { zip.AddEntry("edc7.bin", TestFiles.Edc7Image()); zip.Save(zipPath); }
            ZipImageData data = PreflightValidator.ReadSingleZipImage(zipPath, "pw", 33554432L);

            // The plan is built from the entry's bytes and then bound to the archive, so Reload
            // reads the ZIP again and checks it.
            FlashImage plan = FlashImage.Create(Path.GetFullPath(zipPath), data.Bytes);
            plan.BindZip(data);
            Assert.Equal("EDC7", plan.Module.Name);
            Assert.Equal("edc7.bin", plan.InputName);
            Assert.Equal(EnginePackage.Hash(File.ReadAllBytes(zipPath)), plan.ArchiveSha256);
            Assert.Equal(plan.SHA256, plan.Reload().SHA256);

            // Rewriting the archive with a different image makes Reload refuse it.
            using (var zip = new ZipFile { Password = "pw" }) { zip.AddEntry("edc7.bin", TestFiles.Edc7Image("P0000000")); zip.Save(zipPath); }
            Assert.Throws<InvalidDataException>(() => plan.Reload());
        }

        [Fact]
        public void TprogProfilePlanFromBinSelectsAreasAndKeepsItsHash()
        {
            TprogProfile hicm = TprogProfiles.ByName("HICM");
            // Blank 0xFF image of 0x84000 bytes with 64 non-blank bytes at 0x10000, and "HICM1"
            // placed at 0x10010, which TprogNameOk accepts.
            byte[] bin = Enumerable.Repeat((byte)0xFF, 0x84000).ToArray();
            for (int i = 0; i < 64; i++) bin[0x10000 + i] = (byte)(i + 1);
            Encoding.ASCII.GetBytes("HICM1").CopyTo(bin, 0x10010);
            string path = Path.Combine(dir, "hicm1.bin");
            File.WriteAllBytes(path, bin);

            FlashImage plan = TprogImage.Create(path, null, bin, hicm, false, null);
            Assert.Equal(new[] { "STRATEGY", "CALIBRATION" }, plan.AreaNames);
            ImageSegment cal = plan.Areas[1].Segments.Single();
            // Calibration runs from 0x70000 for 0x14000 (81,920) bytes, ending at 0x84000, the
            // file's size.
            Assert.Equal(0x70000, cal.Start);
            Assert.Equal(0x14000, cal.Length);
            Assert.Equal(0x10000, plan.Areas[0].Segments[0].Start);
            Assert.Equal(plan.Areas.Sum(a => a.Segments.Sum(s => s.Length)), plan.TotalBytes);
            Assert.Null(plan.Checksum);
            Assert.True(plan.TprogNameOk);
            Assert.Equal("hicm1.bin", plan.InputName);

            FlashImage calOnly = plan.Reload().WithAreas(new[] { "CALIBRATION" });
            Assert.Equal(new[] { "CALIBRATION" }, calOnly.AreaNames);
            Assert.Equal(new[] { "STRATEGY" }, calOnly.SkippedAreas);
            Assert.Equal(0x14000, calOnly.TotalBytes);
            // Narrowing the areas keeps the hash of the whole file.
            Assert.Equal(plan.SHA256, calOnly.SHA256);
            Assert.Equal("STR + CAL", FlashImage.AreaLabel(plan.AreaNames));
            Assert.Contains("\"skippedAreas\":[\"STRATEGY\"]", new JavaScriptSerializer().Serialize(calOnly.Describe()));

            // A change inside the strategy area makes Reload refuse the file.
            bin[0x10001] ^= 0x55;
            File.WriteAllBytes(path, bin);
            Assert.Throws<InvalidDataException>(() => plan.Reload());
        }

        /// <summary>
        /// Intel HEX record: byte count, 16-bit big-endian address, type, data, then a checksum
        /// that is the two's complement of the byte sum. ":00000001FF" is the end-of-file record.
        /// </summary>
        static string Record(int type, int address, byte[] data)
        {
            var bytes = new[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
            return ":" + BitConverter.ToString(bytes).Replace("-", "") + ((byte)-bytes.Sum(b => b)).ToString("X2") + "\r\n";
        }

        [Fact]
        public void AcmPlanFromIntelHexSendsWholeProfileRanges()
        {
            byte[] data = Enumerable.Range(0x10, 16).Select(i => (byte)i).ToArray();
            // The type-4 record sets the upper address half to 0x0004, so the 16 data bytes land
            // at 0x40010.
            string hex = Record(4, 0, new byte[] { 0, 4 }) + Record(0, 0x0010, data) + ":00000001FF\r\n";
            string path = Path.Combine(dir, "acm.hex");
            File.WriteAllText(path, hex);

            FlashImage plan = TprogImage.Create(path, null, File.ReadAllBytes(path), TprogProfiles.ByName("ACM"), false, null);
            Assert.Equal("ACM", plan.Module.Name);
            Assert.Equal(new[] { "STRATEGY" }, plan.AreaNames);
            Assert.Equal(new[] { 0x1080, 0x4100, 0x40000 }, plan.Areas[0].Segments.Select(s => s.Start));
            // Whole profile ranges are counted, not just the data bytes: 0x2F80 + 0xBF00 +
            // 0x2C0000 = 2,944,640 bytes.
            Assert.Equal((0x3FFF - 0x1080 + 1) + (0xFFFF - 0x4100 + 1) + (0x2FFFFF - 0x40000 + 1), plan.TotalBytes);
            // Copy takes an offset from the segment start, so 0x10 there is address 0x40010.
            Assert.Equal(data, plan.Areas[0].Segments[2].Copy(0x10, 16));
            // FileSHA256 is the hash of the HEX text file as stored.
            Assert.Equal(EnginePackage.Hash(File.ReadAllBytes(path)), plan.FileSHA256);
            Assert.Equal(plan.SHA256, plan.Reload().SHA256);

            // Dropping the end-of-file record changes the file, and Reload refuses it.
            File.WriteAllText(path, hex.Replace(":00000001FF\r\n", ""));
            Assert.Throws<InvalidDataException>(() => plan.Reload());
        }

        [Fact]
        public void Rp1210FramesCarryPdu1AndPdu2Addresses()
        {
            byte[] pdu1 = Rp1210Channel.Encode(new TpPacket(0xDA55, 249, 0x55, new byte[] { 0x10, 0x02 }));
            // PDU1: the PGN goes little-endian in three bytes (00 DA 00), followed by 0x06, the
            // source, the destination and the data.
            Assert.Equal(new byte[] { 0x00, 0xDA, 0x00, 0x06, 249, 0x55, 0x10, 0x02 }, pdu1);
            byte[] pdu2 = Rp1210Channel.Encode(new TpPacket(0xFEEB, 249, 255, new byte[] { 1 }));
            Assert.Equal(new byte[] { 0xEB, 0xFE, 0x00, 0x86, 249, 255, 1 }, pdu2);

            // A received frame has a 4-byte time stamp before the PGN.
            byte[] rx = new byte[] { 0, 0, 0, 0, 0x55, 0xEF, 0x00, 0x06, 0x55, 249, 0xAA, 0xBB };
            TpPacket p = Rp1210Channel.Decode(rx, rx.Length);
            // The received PDU1 PGN 0xEF55 is reported as 0xEF00, with the destination taken from
            // its own byte; two data bytes follow.
            Assert.Equal(new[] { 0xEF00, 0x55, 249, 2 }, new[] { p.Pgn, p.Source, p.Destination, p.Length });
            byte[] rx2 = new byte[] { 0, 0, 0, 0, 0xEB, 0xFE, 0x00, 0x86, 0x00, 255, 0x2A };
            TpPacket q = Rp1210Channel.Decode(rx2, rx2.Length);
            // A PDU2 PGN is kept whole, with destination 255.
            Assert.Equal(new[] { 0xFEEB, 0x00, 255, 0x2A }, new[] { q.Pgn, q.Source, q.Destination, (int)q[0] });

            // A PDU1 PGN whose low byte (0x00) differs from the destination 0x55 is refused.
            Assert.Throws<InvalidDataException>(() => Rp1210Channel.Encode(new TpPacket(0xDA00, 0x10, 0x55, new byte[] { 1 })));
            // A length of 10 leaves no data byte after the header and is refused.
            Assert.Throws<InvalidDataException>(() => Rp1210Channel.Decode(rx, 10));
        }
    }
}
