using System;
using System.IO;
using MelviRo.Lic;
using Xunit;

namespace MelviRo.Maxxforce.Tests
{
    /// <summary>
    /// Each test gets its own temp folder. MiroviaLic keeps its state in static fields, so the
    /// constructor and Dispose reset them and no test sees another's token or source file.
    /// </summary>
    public class MiroviaLicTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "mx-lic-" + Guid.NewGuid().ToString("N"));

        public MiroviaLicTests()
        {
            Directory.CreateDirectory(dir);
            // Start every test with no server, token or source file and BiThuHoi cleared.
            MiroviaLic.Server = MiroviaLic.Token = MiroviaLic.NguonFile = "";
            MiroviaLic.BiThuHoi = false;
        }

        public void Dispose()
        {
            MiroviaLic.Server = MiroviaLic.Token = MiroviaLic.NguonFile = "";
            Directory.Delete(dir, true);
        }

        private string Write(string name, params string[] lines)
        {
            string f = Path.Combine(dir, name);
            File.WriteAllLines(f, lines);
            return f;
        }

        [Fact]
        public void DocCauHinhSkipsCommentsAndLaterLinesWin()
        {
            string f = Write("a.txt", "# token=COMMENTED", "server=http://one.test/", "token=FIRST", "  token= SECOND ", "server=http://two.test//");
            Assert.True(MiroviaLic.DocCauHinh(f));
            Assert.Equal("http://two.test", MiroviaLic.Server);
            Assert.Equal("SECOND", MiroviaLic.Token);
            Assert.Equal(f, MiroviaLic.NguonFile);
            Assert.True(MiroviaLic.DuocChay);

            // No token (only a commented one) is "not loaded" and leaves everything as it was;
            // so does a missing file.
            Assert.False(MiroviaLic.DocCauHinh(Write("b.txt", "server=http://three.test", "#token=X")));
            Assert.False(MiroviaLic.DocCauHinh(Path.Combine(dir, "missing.txt")));
            Assert.Equal("http://two.test", MiroviaLic.Server);
            Assert.Equal("SECOND", MiroviaLic.Token);
            Assert.Equal(f, MiroviaLic.NguonFile);

            // A token without a server falls back to the default host.
            Assert.True(MiroviaLic.DocCauHinh(Write("c.txt", "token=ONLY")));
            Assert.Equal(MiroviaLic.MacDinhServer, MiroviaLic.Server);
        }

        [Fact]
        public void LuuTokenReplacesServerAndTokenInPlace()
        {
            string f = Write("cau-hinh.txt", "# ghi chu", "server=http://old.test", "xuong=A", "  token=OLD", "#server=keep");
            MiroviaLic.NguonFile = f;
            MiroviaLic.BiThuHoi = true;
            MiroviaLic.LuuToken("http://new.test/", "NEWTOKEN");
            // Existing server and token lines are rewritten where they stand, dropping their
            // leading spaces. Comments (even "#server=keep") and other keys stay as they were. The
            // file keeps the server as given, with its trailing slash, while Server holds it
            // trimmed.
            Assert.Equal(new[] { "# ghi chu", "server=http://new.test/", "xuong=A", "token=NEWTOKEN", "#server=keep" }, File.ReadAllLines(f));
            Assert.Equal("http://new.test", MiroviaLic.Server);
            // DuocChay is true after the save even though BiThuHoi was set just before it.
            Assert.True(MiroviaLic.DuocChay);

            // Saved as plain text, it reads back as the same token.
            MiroviaLic.Token = "";
            Assert.True(MiroviaLic.DocCauHinh(f));
            Assert.Equal("NEWTOKEN", MiroviaLic.Token);

            // A file without the keys gets them appended after its own lines.
            string g = Write("other.txt", "xuong=B");
            MiroviaLic.NguonFile = g;
            MiroviaLic.LuuToken("http://s.test", "T");
            Assert.Equal(new[] { "xuong=B", "server=http://s.test", "token=T" }, File.ReadAllLines(g));
        }

        /// <summary>
        /// Hex shape: 48 hex digits in either case, with dashes and spaces ignored, and a single
        /// 'g' rejects it. Base32 shape: '1' is outside the base32 alphabet, and 19 characters is
        /// too short.
        /// </summary>
        [Theory]
        [InlineData("0123456789abcdef-0123456789ABCDEF 0123456789abcdef", true)]
        [InlineData("0123456789abcdef0123456789ABCDEF0123456789abcdeg", false)]
        [InlineData("abcd-efgh-ijkl-mnop-2345", true)]
        [InlineData("ABCD-EFGH-IJKL-MNOP-2341", false)]
        [InlineData("ABCDEFGHIJKLMNOPQRS", false)]
        [InlineData(null, false)]
        public void GiongTokenAcceptsHexAndBase32Shapes(string input, bool expected)
        {
            Assert.Equal(expected, MiroviaLic.GiongToken(input));
        }

        [Fact]
        public void ChuanHoaTokenDropsDashesAndSpaces()
        {
            // Dashes and spaces go anywhere in the text, including at the ends. Null gives an
            // empty string rather than an exception.
            Assert.Equal("ABCD2345", MiroviaLic.ChuanHoaToken(" AB-CD 23-45 "));
            Assert.Equal("", MiroviaLic.ChuanHoaToken(null));
        }
    }
}
