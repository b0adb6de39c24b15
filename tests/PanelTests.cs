using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Ionic.Zip;
using MelviRo.Adapter411.Catalog;
using MelviRo.FlashUi;
using MelviRo.Lic;
using MelviRo.Maxxforce.Renrimex;
using MiroviaHost;
using Xunit;

// MiroviaLic holds the licence state for the whole process, and several test classes set it: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelviRo.Maxxforce.Tests
{
    public class PanelTests
    {
        /// <summary>The example host window, shown, with a data folder and a cau-hinh.txt that has no token.</summary>
        private sealed class Host : IDisposable
        {
            internal readonly TestFiles.TempFolder Folder = new TestFiles.TempFolder();
            internal readonly HostWindow Window;
            internal readonly ClassicParts P;
            internal readonly VehicleTestForm View;
            internal string DataRoot { get { return Path.Combine(Folder.Path, "data"); } }
            internal Host()
            {
                // The config names a server but holds no token, so every host starts without a
                // licence.
                string config = Folder.Write("cau-hinh.txt", Encoding.UTF8.GetBytes("server=http://127.0.0.1:9\n"));
                Window = new HostWindow(DataRoot, config);
                Window.Show(); Pump();
                P = Window.Panel.Parts;
                // Assumes the panel's first child is the vehicle form; the cast throws if that
                // layout changes.
                View = (VehicleTestForm)Window.Panel.Controls[0];
            }
            internal void Load(string path) { View.LoadAskingZipPassword(path); Pump(); }
            internal string Plan(string key) { return P.Plan().Where(r => r.Key == key).Select(r => r.Value).FirstOrDefault(); }
            /// <summary>
            /// Loading and selection changes finish on later message-loop rounds. Ten rounds with
            /// short sleeps let the posted handlers run before the asserts.
            /// </summary>
            internal static void Pump() { for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(5); } }
            public void Dispose() { Window.Close(); Window.Dispose(); Folder.Dispose(); }
        }

        static string Nav(Host h, string module)
        {
            // The file is named with the module's code and the .nav extension, holding that
            // module's image.
            return h.Folder.Write(TestFiles.CodeFor(module) + ".nav", TestFiles.RenrimexImage(module));
        }

        [Fact]
        public void RecognisedNavBuildsItsPlanTicksItsAreasAndEnablesSimulate()
        {
            using (var h = new Host())
            {
                Assert.False(h.P.Simulate.Enabled);
                h.Load(Nav(h, "S4I6"));
                Assert.Equal("STR + CAL", h.Plan("Areas"));
                Assert.StartsWith("ECM-32", h.Plan("ECM type"));
                Assert.True(h.P.Str.Checked && h.P.Cal.Checked);
                // For this module PA is neither ticked nor offered.
                Assert.False(h.P.Pa.Checked || h.P.Pa.Enabled);
                Assert.True(h.P.Simulate.Enabled);
            }
        }

        [Fact]
        public void UnknownBinBuildsThePlanOfTheChosenTprogEcmType()
        {
            using (var h = new Host())
            {
                // 0x84000 bytes (540,672) of a repeating i % 251 pattern. The content matches no
                // known image, so no ECM type is detected and Simulate stays off until a TProg
                // type is chosen.
                byte[] bin = new byte[0x84000];
                for (int i = 0; i < bin.Length; i++) bin[i] = (byte)(i % 251);
                h.Load(h.Folder.Write("unknown.bin", bin));
                Assert.Null(h.Plan("ECM type"));
                Assert.Equal("SELECT ECM TYPE", h.P.FlashStatus());
                Assert.False(h.P.Simulate.Enabled);
                h.P.EcmType.SelectedItem = "HICM"; Host.Pump();
                Assert.Equal("HICM (HICM)", h.Plan("ECM type"));
                Assert.Contains("STR", h.Plan("Areas"));
                Assert.StartsWith("TProg 4.11 · CAN PGN 0xFFE9", h.Plan("Route"));
                Assert.True(h.P.Str.Checked && h.P.Cal.Checked);
                Assert.True(h.P.Simulate.Enabled);
                h.P.Parse.Checked = true; Host.Pump();
                CompareCard card = All<CompareCard>(h.Window).Single();
                // Only the "BIN name" and "Parse" rows may carry a file; any other captioned row
                // with a file fails the superset check.
                Assert.Superset(new HashSet<string> { "BIN name", "Parse" }, new HashSet<string>(card.Rows.Where(r => r.File != null && r.File() != null).Select(r => r.Caption)));
            }
        }

        [Fact]
        public void PasswordZipAsksRefusesAWrongPasswordAndLoadsWithTheRightOne()
        {
            using (var h = new Host())
            {
                string zip = Path.Combine(h.Folder.Path, "locked.zip");
                using (var z = new ZipFile()) { z.Password = "secret"; z.AddEntry(TestFiles.CodeFor("S4I6") + ".nav", TestFiles.RenrimexImage("S4I6")); z.Save(zip); }
                var asked = new List<bool>();
                var answers = new[] { "wrong", "secret" };
                // Replaces the password dialog. Each call records whether the previous try was
                // wrong and gets "wrong", then "secret". Any later call returns null, so stray
                // prompts end instead of looping.
                ZipPasswordPrompt.Override = delegate(string name, bool wrongBefore) { asked.Add(wrongBefore); return asked.Count <= answers.Length ? answers[asked.Count - 1] : null; };
                try
                {
                    h.Load(zip);
                    // The second prompt only comes after the first answer is tried. Pump up to
                    // five times until two prompts are seen, then once more so the load completes.
                    for (int i = 0; i < 5 && asked.Count < 2; i++) Host.Pump();
                    Host.Pump();
                }
                finally { ZipPasswordPrompt.Override = null; }
                // The first prompt is not flagged as a retry; the second is.
                Assert.Equal(new[] { false, true }, asked);
                Assert.Equal("STR + CAL", h.Plan("Areas"));
                Assert.True(h.P.Simulate.Enabled);
            }
        }

        [Fact]
        public void WithoutTheHostsLicenceConnectAndReadRefuseAndOpenNothing()
        {
            using (var h = new Host())
            {
                h.Load(Nav(h, "S4I6"));
                // An adapter entry built in memory, added to the list without going through driver
                // discovery.
                var api = new APIModel { Api = "TESTAPI", VendorName = "Test", DllPath = Path.Combine(h.Folder.Path, "driver.dll"), DllExists = true, IsValidApi = true };
                var device = new DeviceModel { DeviceId = 1, Description = "USB test adapter" };
                device.ProtocolStrings.Add("J1939");
                h.P.Adapter.Items.Add(new VehicleAdapter(api, device)); h.P.Adapter.SelectedIndex = 0; Host.Pump();
                Assert.False(MiroviaLic.DuocChay);
                Assert.False(h.P.Identify.Enabled);
                Assert.False(h.P.Flash.Enabled);
                h.P.CheckAdapter.PerformClick(); Host.Pump();
                // With no token the host refuses the adapter check, and the refusal shows in the
                // state and status texts.
                Assert.StartsWith("The host has not granted adapter access", h.P.State.Text);
                Assert.Equal("activate Mirovia first", h.P.StatusText());
                // No vehicle-sessions folder means the refused check created no session on disk.
                Assert.False(Directory.Exists(Path.Combine(h.DataRoot, "vehicle-sessions")));
            }
        }

        static IEnumerable<T> All<T>(Control c) where T : Control
        {
            // Depth-first walk: each control is yielded before its own children.
            foreach (Control k in c.Controls) { if (k is T) yield return (T)k; foreach (T t in All<T>(k)) yield return t; }
        }

        [Fact]
        public void ConfirmationEnablesWriteOnlyForTheExactCode()
        {
            var c = new FlashConfirmation { FileName = "PBL6XWR3.nav", Code = "PBL6XWR3", Areas = "STR + CAL", ChecksumSummary = "OK", ChecksumOk = true, Warnings = new string[0] };
            using (var form = new FlashConfirmForm(c))
            {
                TextBox typed = All<TextBox>(form).Single();
                Button write = All<Button>(form).Single(b => b.DialogResult == DialogResult.OK);
                Assert.False(write.Enabled);
                // The typed code is compared after trimming and without regard to case. A prefix
                // or a longer text never enables Write.
                typed.Text = "PBL6XWR"; Assert.False(write.Enabled);
                typed.Text = " pbl6xwr3 "; Assert.True(write.Enabled);
                typed.Text = "PBL6XWR3X"; Assert.False(write.Enabled);
            }
            // With no code to match, no text enables Write. Typing "X" and then clearing it fires
            // the change handler for the empty case too.
            c.Code = null;
            using (var form = new FlashConfirmForm(c))
            {
                TextBox typed = All<TextBox>(form).Single();
                typed.Text = "X"; typed.Text = "";
                Assert.False(All<Button>(form).Single(b => b.DialogResult == DialogResult.OK).Enabled);
            }
        }

        // ---- licence client against a loopback server ----

        /// <summary>Answers every request on a free 127.0.0.1 port with one status and body until disposed.</summary>
        private sealed class LoopbackServer : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            internal readonly string Url;
            internal string LastAuthorization;
            internal LoopbackServer(int status, string body)
            {
                // Binding port 0 makes the OS pick a free port, which is released so HttpListener
                // can take it.
                var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
                Url = "http://127.0.0.1:" + port;
                listener.Prefixes.Add(Url + "/"); listener.Start();
                // Background thread, so it never keeps the test process alive. Closing the
                // listener makes GetContext throw, and the catch ends the loop quietly.
                new Thread(delegate() {
                    try {
                        while (listener.IsListening) {
                            HttpListenerContext c = listener.GetContext();
                            // Kept so the test can check the header the licence client sent.
                            LastAuthorization = c.Request.Headers["Authorization"];
                            byte[] b = Encoding.UTF8.GetBytes(body);
                            c.Response.StatusCode = status; c.Response.ContentLength64 = b.Length;
                            c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
                        }
                    } catch (Exception) { }
                }) { IsBackground = true }.Start();
            }
            public void Dispose() { listener.Close(); }
        }

        [Fact]
        public void RefusedTokenIsRevokedByTheBackgroundCheck()
        {
            const string message = "Mã máy đã bị thu hồi.";
            using (var server = new LoopbackServer(401, "{\"ok\":false,\"loi\":\"" + message + "\"}"))
            {
                string xuong, loi;
                // A 401 whose body has ok=false is a refusal, and the client's error text is taken
                // from the body's "loi" field.
                Assert.Equal(MiroviaKq.TuChoi, MiroviaLic.Kiem(server.Url, "TESTTOKEN", out xuong, out loi));
                Assert.Equal(message, loi);
                // The token travels as a Bearer Authorization header.
                Assert.Equal("Bearer TESTTOKEN", server.LastAuthorization);
                try
                {
                    MiroviaLic.Server = server.Url; MiroviaLic.Token = "TESTTOKEN"; MiroviaLic.BiThuHoi = false;
                    var done = new ManualResetEvent(false); MiroviaKq seen = MiroviaKq.Ok;
                    // KiemNgam runs the check off the test thread and reports through the
                    // callback; wait up to 15 seconds for it.
                    MiroviaLic.KiemNgam(delegate(MiroviaKq kq, string l) { seen = kq; done.Set(); });
                    Assert.True(done.WaitOne(15000));
                    Assert.Equal(MiroviaKq.TuChoi, seen);
                    Assert.True(MiroviaLic.BiThuHoi);
                    Assert.False(MiroviaLic.DuocChay);
                    Assert.Equal(message, MiroviaLic.LoiCuoi);
                }
                finally { MiroviaLic.Token = ""; MiroviaLic.Server = ""; MiroviaLic.BiThuHoi = false; }
            }
        }

        [Fact]
        public void PageWithoutOkIsANetworkFailureNotALicence()
        {
            // A 200 page that is not the expected JSON, such as a Wi-Fi login page, counts as a
            // network failure and not a licence answer. The error mentions a proxy.
            using (var server = new LoopbackServer(200, "<html>wifi login</html>"))
            {
                string xuong, loi;
                Assert.Equal(MiroviaKq.Mang, MiroviaLic.Kiem(server.Url, "TESTTOKEN", out xuong, out loi));
                Assert.Contains("proxy", loi);
            }
        }
    }
}
