using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MelviRo.Maxxforce.Renrimex;

namespace MelviRo.Maxxforce.Tests
{
    /// <summary>Test files made from the shipped catalogs (shared by every test class).</summary>
    internal static class TestFiles
    {
        internal static ContentRule Rule(string module) { return NavCatalog.Current.Rules.Single(r => r.RenrimexModule == module); }

        /// <summary>A library code for the module that also fits a RenriMex name rule of that module.</summary>
        internal static string CodeFor(string module)
        {
            return CodeLibrary.Data.Codes.Select(c => c.Code).First(code => Regex.IsMatch(code, @"\AP[A-Z0-9]{7}\z")
                && NavCatalog.Current.NameRules.Any(n => n.Module == module && Regex.IsMatch(code, n.Pattern)));
        }

        /// <summary>
        /// A NAV image that matches the module's RenriMex content rule: unused bytes FF, marker and
        /// three strategy copies at 0x20000, both address tables, the 0x400000 marker, the header
        /// at 0x840046 and the code pair at the rule's first code offset.
        /// </summary>
        internal static byte[] RenrimexImage(string module) { return Image(Rule(module), 0xFF, 0); }

        /// <summary>The same layout with unused bytes 00 and a tail of extra bytes after the NAV size.</summary>
        internal static byte[] ZeroFillImage(string module, int tail = 16) { return Image(Rule(module), 0x00, tail); }

        static byte[] Image(ContentRule r, byte fill, int tail)
        {
            var b = Enumerable.Repeat(fill, r.Bytes + tail).ToArray();
            Hex(b, 0x20000, "9ABCDEF0");
            for (int i = 0; i < 3; i++) Ascii(b, 0x20010 + i * 16, r.Strategy);
            Hex(b, 0x20048, r.Table1Hex);
            Hex(b, r.Table2Offset, r.Table2Hex);
            Hex(b, 0x400000, "4840000260000000");
            Hex(b, 0x840046, r.HeaderHex);
            string code = CodeFor(r.RenrimexModule);
            Ascii(b, r.CodeOffsets[0], code);
            Ascii(b, r.CodeOffsets[0] + 16, code);
            return b;
        }

        /// <summary>
        /// A 2 MiB EDC7 image (Edc7Images layout): FF fill, some data in PA and STR, and the code
        /// (default: the first EDC7 code in the library) at 0x180010 inside CAL.
        /// </summary>
        internal static byte[] Edc7Image(string code = null)
        {
            var b = Enumerable.Repeat((byte)0xFF, Edc7Images.ImageBytes).ToArray();
            Hex(b, 0x008000, "0102030405060708");
            Hex(b, 0x020000, "1112131415161718");
            Ascii(b, 0x180010, code ?? CodeLibrary.Data.Codes.First(c => c.Module == "EDC7").Code);
            return b;
        }

        /// <summary>
        /// A Bosch EDC17CV42 image of 3 MiB or 4 MiB (tail 00) with the four main blocks the
        /// ReferenceRecognizer reads (0x4000, 0x20000, 0x210000, 0x220000) and one software ID that
        /// fits the first EDC17 name rule's engine at 0x220100.
        /// </summary>
        internal static byte[] Edc17Image(int size)
        {
            var b = Enumerable.Repeat((byte)0xFF, size).ToArray();
            if (size > 0x300000) Array.Clear(b, 0x300000, size - 0x300000);
            Block(b, 0x4000, 0x30, 0x10000); Block(b, 0x20000, 0x40, 0x1E0000); Block(b, 0x210000, 0x60, 0x10000); Block(b, 0x220000, 0x70, 0xE0000);
            Ascii(b, 0x20100, "EDC17CV42");
            Ascii(b, 0x220100, "E17A0001");
            return b;
        }
        static void Block(byte[] b, int at, uint flag, int bytes)
        {
            BitConverter.GetBytes(flag).CopyTo(b, at);
            BitConverter.GetBytes((uint)bytes).CopyTo(b, at + 4);
            BitConverter.GetBytes(0u).CopyTo(b, at + 8);
            BitConverter.GetBytes((uint)(0x80000000L + at + bytes - 4)).CopyTo(b, at + 12);
            Hex(b, at + 64, "FECADEFAFEAFFECA");
            Hex(b, at + bytes - 4, "EFBEADDE");
        }

        internal static void Ascii(byte[] b, int at, string text) { Encoding.ASCII.GetBytes(text).CopyTo(b, at); }
        internal static void Hex(byte[] b, int at, string hex)
        {
            for (int i = 0; i < hex.Length; i += 2) b[at + i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
        }

        /// <summary>A fresh folder under the temp path, deleted on Dispose.</summary>
        internal sealed class TempFolder : IDisposable
        {
            internal readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mxtest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            internal TempFolder() { Directory.CreateDirectory(Path); }
            internal string Write(string name, byte[] bytes) { string p = System.IO.Path.Combine(Path, name); File.WriteAllBytes(p, bytes); return p; }
            public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
        }
    }
}
