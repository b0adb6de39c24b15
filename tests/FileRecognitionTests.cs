using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using MelviRo.Adapter411.Catalog;
using MelviRo.Maxxforce.Renrimex;
using Xunit;

namespace MelviRo.Maxxforce.Tests
{
    public class FileRecognitionTests
    {
        static RecognitionResult Inspect(string name, byte[] bytes)
        {
            using (var t = new TestFiles.TempFolder()) return FileRecognizer.Inspect(t.Write(name, bytes));
        }

        // Workbench step 1: the picked file's content gives the suggested ECM.
        [Theory]
        [InlineData("S4I6", "ECM-32")]
        [InlineData("S4I61", "NS9 (I367)")]
        public void RenrimexContentRuleSuggestsTheEcm(string module, string ecm)
        {
            using (var t = new TestFiles.TempFolder())
            {
                byte[] image = TestFiles.RenrimexImage(module);
                var state = new PreparationState();
                // The ".nav" extension does not matter; the suggestion comes from content.
                state.SelectBin(t.Write("file.nav", image));
                Assert.Equal("renrimex-content-match", state.Recognition.Code);
                Assert.Equal(ecm, state.Module);
                Assert.Equal(TestFiles.CodeFor(module), state.Recognition.CalibrationCode);
                Assert.Equal(module, state.Recognition.RenrimexModule);
                Assert.Equal(EnginePackage.Hash(image), state.Bin.SHA256);
                Assert.Equal(image.Length, state.Bin.Bytes);
                // Even a content match that suggests an ECM leaves review at "recognition-only".
                Assert.Equal("recognition-only", state.ReviewCode());
            }
        }

        [Fact]
        public void ContentConflictAssignsNoEcm()
        {
            byte[] image = TestFiles.RenrimexImage("S4I60");
            // A single changed byte at 0x100 makes the content evidence disagree, and on conflict
            // neither an ECM nor a calibration code is reported.
            image[0x100] = 0x00;
            var r = Inspect("file.bin", image);
            Assert.Equal("renrimex-content-conflict", r.Code);
            Assert.Null(r.SuggestedModule);
            Assert.Null(r.CalibrationCode);
        }

        [Fact]
        public void ZeroFillFullImageIsIdentificationOnly()
        {
            var r = Inspect("full.bin", TestFiles.ZeroFillImage("S4I60"));
            Assert.Equal("full-image-00-fill", r.Code);
            Assert.Equal("S4I60", r.RenrimexModule);
            Assert.Equal(TestFiles.CodeFor("S4I60"), r.CalibrationCode);
            Assert.Equal("ECM-32", r.ReferenceModule);
            // A zero-filled full image names a module, a code and a reference module, yet suggests
            // no ECM.
            Assert.Null(r.SuggestedModule);
        }

        [Fact]
        public void KnownCodeScanNamesOneCodeAndRefusesTwo()
        {
            // A 64 KiB image of 0xFF, so only the written codes can match.
            var b = Enumerable.Repeat((byte)0xFF, 0x10000).ToArray();
            TestFiles.Ascii(b, 0x100, "PBW2EJR0");
            var one = Inspect("one.bin", b);
            Assert.Equal("library-code-match", one.Code);
            Assert.Equal("PBW2EJR0", one.CalibrationCode);
            Assert.Equal("S4I61", one.RenrimexModule);
            Assert.Null(one.SuggestedModule);
            // A code-library match identifies the module but still suggests no ECM.
            Assert.Contains(one.Warnings, w => w.Contains("this file is"));

            // This longer token is not counted as a second code. The exact "PBL6A001" at 0x300 is
            // counted, and two distinct codes give a conflict with no code chosen.
            TestFiles.Ascii(b, 0x200, "PBL6A0019");
            Assert.Equal("library-code-match", Inspect("longer.bin", b).Code);
            TestFiles.Ascii(b, 0x300, "PBL6A001");
            var two = Inspect("two.bin", b);
            Assert.Equal("library-code-conflict", two.Code);
            Assert.Null(two.CalibrationCode);
            Assert.Equal(2, two.Evidence.Count);
        }

        [Theory]
        [InlineData(0x300000)]
        [InlineData(0x400000)]
        public void Edc17BlockStructureIsRead(int size)
        {
            var r = Inspect("edc17.bin", TestFiles.Edc17Image(size));
            Assert.Equal("edc17-structure-match", r.Code);
            Assert.Equal("Bosch EDC17CV42", r.HardwareFamily);
            // Both the 3 MiB and 4 MiB sizes give the same four block offsets.
            Assert.Equal(new[] { 0x4000, 0x20000, 0x210000, 0x220000 }, r.MemoryBlocks.Select(x => x.Offset));
            Assert.Equal("E17A0001", r.CalibrationCode);
            Assert.Equal("Engine i783 (EDC17)", r.EngineApplication);
            Assert.StartsWith(size == 0x300000 ? "Ảnh nhớ 3 MiB" : "Ảnh nhớ 4 MiB", r.FileKind);
            Assert.Null(r.SuggestedModule);
        }

        [Fact]
        public void Edc17LayoutConflict()
        {
            byte[] b = TestFiles.Edc17Image(0x300000);
            // Zeroing the last four bytes of a 3 MiB image (0x2FFFFC–0x2FFFFF) breaks the expected
            // layout, so no memory blocks are reported.
            TestFiles.Hex(b, 0x2FFFFC, "00000000");
            var r = Inspect("edc17.bin", b);
            Assert.Equal("reference-layout-conflict", r.Code);
            Assert.Null(r.MemoryBlocks);
        }

        [Fact]
        public void Edc7ImageGetsTheEdc7Module()
        {
            var r = Inspect("edc7.bin", TestFiles.Edc7Image());
            Assert.Equal("edc7-code-match", r.Code);
            Assert.Equal("EDC7", r.RenrimexModule);
            Assert.Equal("EDC7", r.SuggestedModule);
            // IsCode accepts the found EDC7 code and rejects an S4I61 library code.
            Assert.True(Edc7Images.IsCode(r.CalibrationCode));
            Assert.False(Edc7Images.IsCode("PBW2EJR0"));
            // The area IDs are asserted in this exact order.
            Assert.Equal(new byte[] { 45, 43, 44 }, Edc7Images.Module().Areas.Select(a => a.Id));

            // The same code in a file of another size is only a code-library match.
            byte[] shorter = TestFiles.Edc7Image().Take(Edc7Images.ImageBytes - 0x1000).ToArray();
            // Dropping 0x1000 bytes keeps the code but changes the image size.
            var other = Inspect("edc7.bin", shorter);
            Assert.Equal("library-code-match", other.Code);
            Assert.Equal("EDC7", other.RenrimexModule);
            Assert.Null(other.SuggestedModule);
        }

        [Fact]
        public void UnknownHexIsIdentificationOnly()
        {
            // A well-formed Intel HEX data record and end-of-file record that match no content
            // rule.
            byte[] hex = System.Text.Encoding.ASCII.GetBytes(":10000000000102030405060708090A0B0C0D0E0F78\r\n:00000001FF\r\n");
            var r = Inspect("acm.hex", hex);
            Assert.Equal("identification-only", r.Code);
            Assert.Null(r.SuggestedModule);
            Assert.Null(r.RenrimexModule);
            Assert.StartsWith("HEX", r.FileKind);
            Assert.Equal("acm.hex", r.File.Name);
            Assert.Equal(EnginePackage.Hash(hex), r.File.SHA256);
            // The same HEX bytes are refused when InspectBytes is called with the final flag set.
            Assert.Throws<InvalidDataException>(() => FileRecognizer.InspectBytes("x.zip", hex, "acm.hex", true));
        }

        [Fact]
        public void ZipEntryIsNamedInsideItsContainer()
        {
            var r = FileRecognizer.InspectBytes("pack.zip", TestFiles.Edc7Image(), "edc7.bin", false);
            Assert.Equal("EDC7", r.SuggestedModule);
            // Path is the container's full path while Name is the entry name, so a zip entry can
            // be traced to its archive.
            Assert.Equal(Path.GetFullPath("pack.zip"), r.File.Path);
            Assert.Equal("edc7.bin", r.File.Name);
        }

        [Fact]
        public void ReviewFollowsTheFileOnDisk()
        {
            using (var t = new TestFiles.TempFolder())
            {
                string path = t.Write("any.bin", new byte[] { 1, 2, 3, 4 });
                var state = new PreparationState();
                state.SelectBin(path);
                Assert.Equal("identification-only", state.Recognition.Code);
                // ReviewCode re-reads the file on every call: a one-byte change gives
                // "bin-changed" and deletion gives "bin-unreadable".
                Assert.Equal("recognition-blocked", state.ReviewCode());
                File.WriteAllBytes(path, new byte[] { 1, 2, 3, 5 });
                Assert.Equal("bin-changed", state.ReviewCode());
                File.Delete(path);
                Assert.Equal("bin-unreadable", state.ReviewCode());
                // A failed SelectBin clears Bin instead of keeping the earlier file, and an empty
                // file is refused.
                Assert.Throws<FileNotFoundException>(() => state.SelectBin(path));
                Assert.Null(state.Bin);
                Assert.Throws<InvalidDataException>(() => state.SelectBin(t.Write("empty.bin", new byte[0])));
            }
        }

        [Fact]
        public void WorkSessionSavesTheRecognition()
        {
            using (var t = new TestFiles.TempFolder())
            {
                var r = FileRecognizer.Inspect(t.Write("file.nav", TestFiles.RenrimexImage("S4I61")));
                var adapter = new AdapterEntry { Api = new APIModel { Api = "NULN2R32", VendorName = "Test" } };
                // session.json must record the recognition code, the bin hash and the module
                // passed in.
                var s = WorkSession.Create(t.Path, r.File, adapter, "note", "J1939", r.SuggestedModule, r);
                var json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(s.Folder, "session.json")));
                var saved = (Dictionary<string, object>)json["Recognition"];
                Assert.Equal("renrimex-content-match", saved["Code"]);
                Assert.Equal(r.File.SHA256, ((Dictionary<string, object>)json["Bin"])["SHA256"]);
                Assert.Equal("NS9 (I367)", json["SelectedEcmModule"]);
            }
        }

        [Fact]
        public void CodeLibraryLookup()
        {
            // The lookup trims spaces and ignores case.
            string exact = CodeLibrary.Lookup(" pbw2ejr0 ");
            Assert.Contains("Module:   S4I61", exact);
            Assert.Contains("V4.11: NS9 (I367)", exact);
            string prefix = CodeLibrary.Lookup("E7C1");
            Assert.Contains("Codes starting with E7C1:", prefix);
            // The prefix listing must contain exactly two EDC7 codes, each printed with two
            // leading and three trailing spaces.
            Assert.Equal(2, CodeLibrary.Data.Codes.Count(c => c.Module == "EDC7" && prefix.Contains("  " + c.Code + "   ")));
            // Queries shorter than 3 characters are refused.
            Assert.Contains("Type at least 3 characters", CodeLibrary.Lookup("PB"));
            Assert.Contains("names it MaxxForce DT", CodeLibrary.Lookup("PBL6ZZZZ"));
        }

        [Fact]
        public void ModuleListReadsTheManifest()
        {
            string list = ReferenceRecognizer.ModuleList();
            Assert.Contains("ECM-32  |", list);
            Assert.Contains("NS9 (I367)  |", list);
            Assert.Contains("EDC7  |", list);
            // Every module line contains exactly one "|", so the number of pieces minus one equals
            // the number of modules.
            Assert.Equal(EnginePackage.ModuleNames().Length, list.Split('|').Length - 1);
        }
    }
}
