using System;
using System.IO;
using System.Linq;
using System.Text;
using Ionic.Zip;
using MelviRo.Maxxforce.Renrimex;
using MelviRo.Security;
using Xunit;

namespace MelviRo.Maxxforce.Tests
{
    public class ChecksumTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "checksum-" + Guid.NewGuid().ToString("N"));

        public ChecksumTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// Writes v big-endian at offset o; for example 0x12345678 becomes the bytes 12 34 56 78.
        /// </summary>
        static void Put(byte[] b, int o, uint v) { for (int i = 0; i < 4; i++) b[o + i] = (byte)(v >> (24 - 8 * i)); }

        // SidChecksum layout: seed (0 / FFFFFFFF), stored CRC, range count, start/end pairs, FFFFFFFF.
        static void Descriptor(byte[] b, int p, uint seed, params int[] ranges)
        {
            // A fixed stored CRC that the image does not match, so Analyze is expected to report
            // MISMATCH.
            Put(b, p, seed); Put(b, p + 4, 0x12345678); Put(b, p + 8, (uint)(ranges.Length / 2));
            for (int k = 0; k < ranges.Length; k++) Put(b, p + 12 + k * 4, (uint)ranges[k]);
            // Each descriptor is 12 header bytes, 8 bytes per range and a 4-byte terminator; two
            // ranges give 12 + 16 + 4 = 32 bytes.
            Put(b, p + 12 + ranges.Length * 4, 0xFFFFFFFF);
        }

        static byte[] Image(bool blocks)
        {
            // Deterministic fill in which byte i is (i * 7 + 3) mod 256; offset 1, for example,
            // holds 10.
            byte[] b = Enumerable.Range(0, 4096).Select(i => (byte)(i * 7 + 3)).ToArray();
            if (!blocks) return b;
            // The first block covers the second block's stored CRC, so one pass cannot correct both.
            Descriptor(b, 0x100, 0xFFFFFFFF, 0x180, 0x1BF, 0x400, 0x4FF);
            // This descriptor's CRC field at 0x184 lies inside the first block's range
            // 0x180–0x1BF.
            Descriptor(b, 0x180, 0, 0x200, 0x3FF);
            return b;
        }

        string Write(string name, byte[] bytes) { string path = Path.Combine(dir, name); File.WriteAllBytes(path, bytes); return path; }

        [Fact]
        public void MismatchIsCorrectedIntoANewVerifiedCopy()
        {
            byte[] image = Image(true);
            var code = CodeLibrary.Data.Codes.First(c => c.Module != null);
            // The calibration code is written at 0xA00 with 0xFF at 0x9FF and 0xA08 around it, and
            // Analyze must find it and map it to its module.
            image[0x9FF] = 0xFF; Encoding.ASCII.GetBytes(code.Code).CopyTo(image, 0xA00); image[0xA08] = 0xFF;
            string source = Write("cal.bin", image), dest = Path.Combine(dir, "cal_CS.bin");
            byte[] payload = MaxxFileInspection.ReadRaw(source);
            MaxxFileInspection check = MaxxFileInspection.Analyze(payload);
            Assert.Equal("MISMATCH", check.Status);
            Assert.True(check.CanCorrect);
            Assert.Equal(code.Code, check.Calibration);
            Assert.Equal(code.Module, check.Module);

            // The payload hash covers the extracted bytes and the container hash covers the source
            // file. The candidate holds the uncorrected payload, and the source must stay
            // byte-identical.
            MaxxChecksumExport.SaveCopy(source, Write("candidate.tmp", payload), "", dest, MaxxFileInspection.Hash(payload), MaxxFileInspection.HashFile(source));
            Assert.Equal(image, File.ReadAllBytes(source));
            ChecksumReport copy = SidChecksum.Verify(File.ReadAllBytes(dest));
            Assert.Equal(2, copy.Count);
            Assert.True(copy.AllOk);
            Assert.Equal("OK", MaxxFileInspection.Analyze(File.ReadAllBytes(dest)).Status);
        }

        [Fact]
        public void SaveCopyRefusesChangedInputsAndExistingFiles()
        {
            byte[] image = Image(true);
            string source = Write("cal.bin", image), candidate = Write("candidate.tmp", image), dest = Path.Combine(dir, "out.bin");
            string payloadSha = MaxxFileInspection.Hash(image), containerSha = MaxxFileInspection.HashFile(source);

            // Each refusal case restores its input afterwards, so every case changes only one
            // thing. Here the candidate no longer matches payloadSha.
            File.WriteAllBytes(candidate, Image(false));
            Assert.Throws<InvalidDataException>(() => MaxxChecksumExport.SaveCopy(source, candidate, "", dest, payloadSha, containerSha));
            File.WriteAllBytes(candidate, image);

            string taken = Write("taken.bin", new byte[] { 1 });
            // An existing destination raises IOException and keeps its content.
            Assert.Throws<IOException>(() => MaxxChecksumExport.SaveCopy(source, candidate, "", taken, payloadSha, containerSha));
            Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(taken));

            // Flipping one bit in the source changes its container hash, so SaveCopy must refuse
            // and write nothing to dest.
            image[0x800] ^= 1; File.WriteAllBytes(source, image);
            Assert.Throws<InvalidDataException>(() => MaxxChecksumExport.SaveCopy(source, candidate, "", dest, payloadSha, containerSha));
            Assert.False(File.Exists(dest));
        }

        [Fact]
        public void ZipSourceGivesAZipProtectedWithTheSamePassword()
        {
            byte[] image = Image(true);
            string source = Path.Combine(dir, "cal.zip"), dest = Path.Combine(dir, "cal_CS.zip");
            // The source is AES-256 protected, so the copy must keep the entry name and require
            // the same password.
            using (ZipFile zip = new ZipFile { Password = "pw-7", Encryption = EncryptionAlgorithm.WinZipAes256 })
            {
                zip.AddEntry("cal.bin", image);
                zip.Save(source);
            }
            byte[] before = File.ReadAllBytes(source);

            MaxxChecksumExport.SaveCopy(source, Write("candidate.tmp", image), "pw-7", dest, MaxxFileInspection.Hash(image), MaxxFileInspection.HashFile(source));
            Assert.Equal(before, File.ReadAllBytes(source));
            using (ZipFile zip = ZipFile.Read(dest))
            {
                ZipEntry entry = zip.Entries.Single();
                Assert.Equal("cal.bin", entry.FileName);
                // Extracting without a password must fail, which shows the output entry is
                // encrypted.
                Assert.Throws<BadPasswordException>(() => entry.Extract(new MemoryStream()));
                MemoryStream bytes = new MemoryStream();
                entry.ExtractWithPassword(bytes, "pw-7");
                Assert.True(SidChecksum.Verify(bytes.ToArray()).AllOk);
            }
        }

        [Fact]
        public void FileWithoutSidBlocksIsNotOfferedACorrection()
        {
            byte[] image = Image(false);
            MaxxFileInspection check = MaxxFileInspection.Analyze(image);
            Assert.Equal("NOT FOUND", check.Status);
            Assert.False(check.CanCorrect);
            string source = Write("plain.bin", image), dest = Path.Combine(dir, "plain_CS.bin");
            // An image without SID descriptor blocks is refused and no output file is created.
            Assert.Throws<InvalidDataException>(() => MaxxChecksumExport.SaveCopy(source, Write("candidate.tmp", image), "", dest, MaxxFileInspection.Hash(image), MaxxFileInspection.HashFile(source)));
            Assert.False(File.Exists(dest));
        }
    }
}
