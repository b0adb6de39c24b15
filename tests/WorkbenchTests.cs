using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MelviRo.Adapter411.Catalog;
using MelviRo.Maxxforce.Capture;
using MelviRo.Maxxforce.Renrimex;
using Xunit;

namespace MelviRo.Maxxforce.Tests
{
    /// <summary>The Workbench window's jobs, driven through its buttons as a user would.</summary>
    public class WorkbenchTests
    {
        static IEnumerable<Control> All(Control c) { foreach (Control x in c.Controls) { yield return x; foreach (Control y in All(x)) yield return y; } }
        static string Texts(Control c) { return string.Join("\n", All(c).Select(x => x.Text)); }
        /// <summary>
        /// First throws when no button's text matches exactly, so these captions must follow the
        /// window's wording.
        /// </summary>
        static Button ButtonFor(Control c, string text) { return All(c).OfType<Button>().First(b => b.Text == text); }
        /// <summary>
        /// Reads a private instance field by name. A renamed field makes GetField return null, and
        /// the test then fails with a null reference.
        /// </summary>
        static T Field<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }

        [Fact]
        public void PreviewShowsTheRecognisedFileAndKeepsEveryChangeLocked()
        {
            // The second argument true opens the window in preview mode, where simulation and
            // saving stay disabled.
            using (var dir = new TestFiles.TempFolder())
            using (var wb = new Workbench(dir.Path, true))
            {
                string path = dir.Write("truck.nav", TestFiles.RenrimexImage("S4I61"));
                wb.PreviewFile(path);
                var result = Field<PreparationState>(wb, "preparation").Recognition;
                string texts = Texts(wb);
                Assert.Contains("truck.nav", texts);
                Assert.Contains("Mã calibration: " + TestFiles.CodeFor("S4I61"), texts);
                Assert.Contains(result.SuggestedModule, texts);
                Assert.Contains(result.Message, texts);
                Assert.NotEmpty(result.Evidence);
                Assert.Contains("Không có đăng ký RP1210", texts);
                Assert.False(ButtonFor(wb, "Mô phỏng RenriMex").Enabled);
                Assert.False(ButtonFor(wb, "Lưu hồ sơ").Enabled);
                Assert.True(ButtonFor(wb, "Hướng dẫn").Enabled);
            }
        }

        [Fact]
        public void StartWithAMissingFileShowsTheMessageAndOpensThePreview()
        {
            using (var dir = new TestFiles.TempFolder())
            using (var t = new Timer { Interval = 50 })
            {
                // Main is pointed at the temp folder through XDG_DATA_HOME. The old value is
                // restored in finally even if Main throws.
                string data = System.Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir.Path);
                var seen = new List<string>();
                // The message is modal and Main runs the window's loop: read and close each from the timer
                // (Mono's message box is a form that keeps its text in msgbox_text).
                t.Tick += delegate
                {
                    // The last visible form is the newest one, so the message box is read before
                    // the workbench behind it.
                    Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible);
                    // Closing the workbench ends Main's loop, so Main returns after the second
                    // close.
                    if (f != null) { seen.Add(f is Workbench ? "workbench" : Field<string>(f, "msgbox_text")); f.Close(); }
                };
                t.Start();
                try { typeof(Workbench).Assembly.GetType("MelviRo.Maxxforce.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { Path.Combine(dir.Path, "missing.nav") } }); }
                finally { System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); }
                // Exactly two forms: the missing-file message first, then the workbench.
                Assert.Equal(2, seen.Count);
                Assert.Contains("Không tìm thấy file missing.nav", seen[0]);
                Assert.Equal("workbench", seen[1]);
            }
        }

        [Fact]
        public void RecordIsRefusedOnceTheFileChangesAndSavedWhileItIsAsPicked()
        {
            using (var dir = new TestFiles.TempFolder())
            using (var wb = new Workbench(dir.Path, false))
            {
                wb.Show();
                byte[] image = TestFiles.RenrimexImage("S4I6");
                string path = dir.Write("edit.nav", image);
                // The file's bytes at selection time are what a later save is checked against.
                Field<PreparationState>(wb, "preparation").SelectBin(path);
                var entry = new AdapterEntry { Api = new APIModel { Api = "TEST", VendorName = "Test adapter" }, Status = "test" };
                ListView adapters = Field<ListView>(wb, "adapters");
                adapters.Items.Add(new ListViewItem("Test adapter") { Tag = entry, Selected = true });
                // Flipping one bit changes the content while the size stays the same.
                image[0] ^= 1; File.WriteAllBytes(path, image);
                ButtonFor(wb, "Lưu hồ sơ").PerformClick();
                Assert.Contains("BIN đã thay đổi", Texts(wb));
                // A refused save leaves no sessions folder at all.
                Assert.False(Directory.Exists(Path.Combine(dir.Path, "sessions")));
                // Flipping the bit back restores the exact bytes with a newer write time, and the
                // save is accepted.
                image[0] ^= 1; File.WriteAllBytes(path, image);
                ButtonFor(wb, "Lưu hồ sơ").PerformClick();
                Assert.Single(Directory.GetFiles(Path.Combine(dir.Path, "sessions"), "session.json", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void SimulationAndRecoveryWindowsOpenFromTheirButtons()
        {
            using (var dir = new TestFiles.TempFolder())
            using (var wb = new Workbench(dir.Path, false))
            {
                wb.Show();
                Field<PreparationState>(wb, "preparation").SelectBin(dir.Write("sim.nav", TestFiles.RenrimexImage("S4I60")));
                string seen = null;
                // The timer stops on first sight, so the simulator is read and closed only once.
                using (var t = new Timer { Interval = 50 })
                {
                    // The simulator is modal: read it and close it from inside its message loop.
                    t.Tick += delegate
                    {
                        var sim = Application.OpenForms.OfType<RenrimexSimulationForm>().FirstOrDefault(f => f.Visible);
                        if (sim != null) { t.Stop(); seen = sim.Text + "\n" + Texts(sim); sim.Close(); }
                    };
                    t.Start();
                    // PerformClick returns only after the modal simulator closes.
                    ButtonFor(wb, "Mô phỏng RenriMex").PerformClick();
                }
                Assert.Contains("S4I60", seen);
                Assert.Contains("sim.nav", seen);
                ButtonFor(wb, "Khôi phục nhật ký").PerformClick();
                // The capture window is not modal, so it is still open here. Rescanning stays
                // disabled until it closes.
                var capture = Application.OpenForms.OfType<CaptureForm>().Single();
                Assert.Contains(Path.Combine(dir.Path, "driver-captures"), Texts(capture));
                Assert.False(ButtonFor(wb, "Quét lại").Enabled);
                capture.Close();
                Assert.True(ButtonFor(wb, "Quét lại").Enabled);
            }
        }
    }
}
