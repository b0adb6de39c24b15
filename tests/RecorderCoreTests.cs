using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using MelviRo.Maxxforce.Capture;
using Xunit;

namespace MelviRo.Maxxforce.Tests
{
    public class RecorderCoreTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "rec-" + Guid.NewGuid().ToString("N"));

        public RecorderCoreTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        /// <summary>
        /// Written as raw ASCII bytes so each test controls the exact line endings.
        /// </summary>
        string Ini(string text) { string path = Path.Combine(dir, "NULN3R32.ini"); File.WriteAllBytes(path, Encoding.ASCII.GetBytes(text)); return path; }
        SessionInfo Start(string ini) { return RecorderCore.StartWithConfig(ini, "NEXIQ USB-Link 3", Path.Combine(dir, "captures"), new Dictionary<string, string> { { "family", "Maxxforce" } }); }

        [Fact]
        public void StartThenStopPutsTheIniBackAndExportPacksTheSession()
        {
            string ini = Ini("[VendorInformation]\r\nName=Test\r\n[Logging]\r\nenable = 0\r\n[DeviceInformation1]\r\nDeviceID=1");
            byte[] before = File.ReadAllBytes(ini);
            SessionInfo s = Start(ini);
            // Start rewrites the existing [Logging] section in place before the next section,
            // keeping CRLF. It sets LogFile, MaxFileSize=536870912 (512 MiB) and Enable=1.
            Assert.Contains("[Logging]\r\nLogFile=" + s.LogPath + "\r\nMaxFileSize=536870912\r\nEnable=1\r\n[Device", File.ReadAllText(ini));

            File.WriteAllText(s.LogPath, "TX 18DA00F1 0210\r\n");
            RecorderCore.FingerprintFile(s, ini, "driver_candidate");
            RecorderCore.Mark(s, "Kết nối adapter", "ok");
            Assert.True(RecorderCore.GetLogStatus(s).Exists);
            // Export is refused while the session is still running.
            Assert.Throws<InvalidOperationException>(() => PackageExporter.Export(s));

            RestoreResult r = RecorderCore.Stop(s);
            Assert.True(r.Restored, r.Message);
            // Stop puts back the original file byte for byte.
            Assert.Equal(before, File.ReadAllBytes(ini));
            Assert.Equal("Restored", s.State);

            string zip = PackageExporter.Export(s);
            using (ZipArchive archive = ZipFile.OpenRead(zip))
                Assert.Equal(new[] { "rp1210.log", "events.jsonl", "metadata.json", "session.json", "manifest.json", "fingerprints.jsonl", "files.jsonl", "CAPTURE-STATUS.txt", "SHA256SUMS.txt" }, archive.Entries.Select(e => e.FullName));
        }

        [Fact]
        public void RecoverRestoresAndRefusesAnIniChangedSince()
        {
            string ini = Ini("[VendorInformation]\nName=Test");
            byte[] before = File.ReadAllBytes(ini);
            SessionInfo first = Start(ini);
            // With no [Logging] section, one is appended at the end using the file's own LF
            // endings.
            Assert.EndsWith("[Logging]\nEnable=1\nLogFile=" + first.LogPath + "\nMaxFileSize=536870912", File.ReadAllText(ini));
            RestoreResult r = RecorderCore.Recover(first.DirectoryPath);
            Assert.True(r.Restored, r.Message);
            Assert.Equal(before, File.ReadAllBytes(ini));
            Assert.Equal("Restored", r.Session.State);

            SessionInfo second = Start(ini);
            // An edit made after Start makes Recover report a conflict. It leaves the file
            // untouched, names the LogFile line to delete, and still refuses export.
            File.AppendAllText(ini, "\nDebug=1");
            byte[] edited = File.ReadAllBytes(ini);
            r = RecorderCore.Recover(second.DirectoryPath);
            Assert.True(r.Conflict);
            Assert.False(r.Restored);
            Assert.Contains("xóa dòng \"LogFile=" + second.LogPath + "\"", r.Message);
            Assert.Equal(edited, File.ReadAllBytes(ini));
            Assert.Throws<InvalidOperationException>(() => PackageExporter.Export(r.Session));
        }

        [Fact]
        public void RecoveryOnlyWindowExportsARecoveredSession()
        {
            SessionInfo s = Start(Ini("[VendorInformation]\r\nName=Test\r\n"));
            RestoreResult r = RecorderCore.Recover(s.DirectoryPath);
            using (CaptureForm form = new CaptureForm(Path.Combine(dir, "captures")))
            using (Timer dismiss = new Timer { Interval = 200 })
            {
                form.SetInitialContext(null, null, "");
                form.SetRecoveryOnly();
                form.Show();
                // Any message box the window raises is closed, so a failure shows in the status text.
                dismiss.Tick += delegate { foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) f.Close(); };
                dismiss.Start();
                List<Control> all = Walk(form).ToList();
                Label status = all.OfType<Label>().Single(l => l.Text == "CHỈ KHÔI PHỤC / XUẤT PHIÊN CŨ");
                // Hands the recovered session to the window through the private lastCompleted
                // field; renaming that field breaks this test.
                typeof(CaptureForm).GetField("lastCompleted", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, r.Session);
                all.OfType<CheckBox>().Single().Checked = true;
                all.OfType<Button>().Single(b => b.Text == "Xuất ZIP").PerformClick();
                // Export finishes on later message-loop rounds; pump until the in-progress status
                // changes or 20 seconds pass.
                for (DateTime end = DateTime.UtcNow.AddSeconds(20); status.Text.StartsWith("ĐÃ KHÔI PHỤC • ĐANG") && DateTime.UtcNow < end; ) Application.DoEvents();
                Assert.Equal("ĐÃ LƯU ZIP • CHƯA CÓ LOG", status.Text);
                // Exactly one ZIP lands in the captures folder.
                Assert.Single(Directory.GetFiles(Path.Combine(dir, "captures"), "*.zip"));
                form.Hide();
            }
        }

        static IEnumerable<Control> Walk(Control c) { foreach (Control child in c.Controls) { yield return child; foreach (Control d in Walk(child)) yield return d; } }
    }
}
