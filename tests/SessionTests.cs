using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using MelviRo.Maxxforce.Renrimex;
using Xunit;

namespace MelviRo.Maxxforce.Tests
{
    public class SessionTests
    {
        /// <summary>
        /// A null areas argument keeps every area of the image; the default narrows the plan to the
        /// CALIBRATION area alone.
        /// </summary>
        static FlashImage Renrimex(string areas = "CALIBRATION")
        {
            var plan = FlashImage.Create(Path.Combine(Path.GetTempPath(), "s4i6.nav"), TestFiles.RenrimexImage("S4I6"));
            return areas == null ? plan : plan.WithAreas(new[] { areas });
        }

        /// <summary>
        /// Every run goes through SimulationProgrammingBus over an in-memory ECM, so no test here
        /// touches hardware; the first test checks HardwareAccessed is false.
        /// </summary>
        static SimulationResult Run(FlashImage plan, OfflineEcmBus ecm, CancellationToken cancel = default(CancellationToken), Action<string, object> save = null, byte[] serial = null)
        {
            return new RenrimexSession(plan, new SimulationProgrammingBus(ecm), cancel, save, serial).Run();
        }

        [Fact]
        public void NormalRunAcknowledgesEveryPlannedByteAndRedactsTheKey()
        {
            var plan = Renrimex(null);
            var ecm = new OfflineEcmBus(plan);
            var r = Run(plan, ecm);
            Assert.Equal("SIMULATION_VERIFIED", r.Status);
            Assert.Equal(plan.TotalBytes, r.AcknowledgedBytes);
            Assert.Equal(plan.TotalBytes, r.VerifiedBytes);
            // VerifyMemory counts the ECM bytes that match the plan, so a full count shows every
            // planned byte was written, not just acknowledged.
            Assert.Equal(plan.TotalBytes, ecm.VerifyMemory(plan));
            Assert.True(r.EraseAttempted); Assert.False(r.FlashAllowed); Assert.False(r.HardwareAccessed);
            Assert.Equal(2, r.CompletedAreas);
            Assert.Equal(ecm.SerialHex, r.EcmSerialHex);
            Assert.True(r.KeyCycleRequired);   // ECM-32 profile: RebootMessage
            Assert.Equal(0, r.IgnoredReplies);
            var key = r.Events.Single(e => e.Kind == "tx" && e.Detail == "Send Key");
            Assert.Equal("REDACTED", key.PayloadSHA256);
            // The expected header ends in 16 zero hex digits, so the key shows in neither the
            // payload hash nor the header.
            Assert.Equal("7A01303500000000" + new string('0', 16), key.HeaderHex);
            Assert.Equal("REDACTED", r.Events.Single(e => e.Kind == "rx" && e.HeaderHex.StartsWith("7900")).PayloadSHA256);
        }

        [Fact]
        public void FaultScenariosEndAsTheirRulesSay()
        {
            var plan = Renrimex();
            var stale = Run(plan, new OfflineEcmBus(plan, EcmScenario.StaleAck));
            Assert.Equal("SIMULATION_VERIFIED", stale.Status);
            Assert.Equal("StaleAck", stale.Scenario);
            Assert.Equal(1, stale.IgnoredReplies);
            Assert.Equal(plan.TotalBytes, stale.AcknowledgedBytes);

            var order = Run(plan, new OfflineEcmBus(plan, EcmScenario.OutOfOrder));
            Assert.Equal("SIMULATION_STOPPED", order.Status);
            Assert.Contains("sai thứ tự", order.Failure);
            Assert.Equal(1000, order.AcknowledgedBytes);   // the refused reply counts nothing
            Assert.Equal(1, order.IgnoredReplies);
            Assert.True(order.EraseAttempted);

            var lostEcm = new OfflineEcmBus(plan, EcmScenario.LostReply);
            var lost = Run(plan, lostEcm);
            Assert.Equal("SIMULATION_STOPPED", lost.Status);
            // Send and timeout counts are equal: each try resends the same frame, and nothing is
            // sent after the last timeout.
            Assert.Equal(RenrimexSession.Tries, lost.Events.Count(e => e.Kind == "tx" && e.HeaderHex.StartsWith("8130350001")));
            Assert.Equal(RenrimexSession.Tries, lost.Events.Count(e => e.Kind == "timeout"));
            Assert.Contains("no response", lost.Failure);
            Assert.Equal(1000, lost.AcknowledgedBytes);
            Assert.True(lost.EraseAttempted);
            Assert.True(lostEcm.Now >= RenrimexSession.Tries * 5000);   // virtual waits, not real ones
        }

        [Fact]
        public void SessionStopsBeforeEraseOnCancellationOrAnotherSerial()
        {
            var plan = Renrimex();
            var cancelled = new OfflineEcmBus(plan);
            // The token is cancelled before Run starts, so the session must check it before
            // erasing anything.
            var c = Run(plan, cancelled, new CancellationToken(true));
            Assert.Equal("SIMULATION_CANCELLED", c.Status);
            Assert.False(c.EraseAttempted);
            // A zero count means nothing reached the ECM's memory.
            Assert.Equal(0, cancelled.VerifyMemory(plan));

            var other = new OfflineEcmBus(plan);
            var s = Run(plan, other, serial: new byte[] { 1, 2, 3, 4 });
            Assert.Equal("SIMULATION_STOPPED", s.Status);
            Assert.False(s.EraseAttempted);
            // The failure text must name the serial that was passed in.
            Assert.Contains("01020304", s.Failure);
            Assert.DoesNotContain(s.Events, e => e.Detail.StartsWith("Erase"));

            var same = new OfflineEcmBus(plan);
            // Parses the first eight hex digits of the ECM's serial into four bytes, e.g.
            // "01020304" gives {1, 2, 3, 4}, so the expected serial matches.
            Assert.Equal("SIMULATION_VERIFIED", Run(plan, same, serial: Enumerable.Range(0, 4).Select(i => Convert.ToByte(same.SerialHex.Substring(i * 2, 2), 16)).ToArray()).Status);
        }

        [Fact]
        public void Edc7HandsItsParametersToSaveDurableBeforeTheFirstEraseAndRestoresThem()
        {
            var plan = FlashImage.Create(Path.Combine(Path.GetTempPath(), "edc7.bin"), TestFiles.Edc7Image()).WithAreas(new[] { "PROTECTIVE", "CALIBRATION" });
            Assert.Equal("SIMULATION_STOPPED", Run(plan, new OfflineEcmBus(plan)).Status);   // no durable store: nothing erased

            var saved = new Dictionary<string, object>();
            var r = Run(plan, new OfflineEcmBus(plan), save: (name, value) => saved[name] = value);
            Assert.Equal("SIMULATION_VERIFIED", r.Status);
            Assert.Equal(4, ((Array)saved["edc7-parameters.json"]).Length);
            // FindIndex returns -1 when no event matches, and InRange then fails, so a missing
            // durable or erase event fails the test as well.
            int durable = r.Events.FindIndex(e => e.Kind == "durable"), erase = r.Events.FindIndex(e => e.Detail.StartsWith("Erase"));
            // The durable save must come strictly before the first erase.
            Assert.InRange(durable, 0, erase - 1);
            Assert.Contains(r.Events, e => e.Kind == "parameters");
        }

        [Fact]
        public void AtaPlanRunsOnTheJ1708WireWithShortFramesAndWrappingBlockNumbers()
        {
            // 0x80000 bytes (512 KiB) of 0xFF, with only the words and bytes below set.
            var b = Enumerable.Repeat((byte)0xFF, 0x80000).ToArray();
            // BitConverter writes the two ints in the machine's byte order.
            BitConverter.GetBytes(0x10200).CopyTo(b, 0x10140); BitConverter.GetBytes(0x10210).CopyTo(b, 0x10144);
            b[0x10202] = b[0x10203] = b[0x10210] = b[0x10211] = 0;
            // The values run 0 to 199 and never reach 0xFF, so every byte of this 30000-byte run
            // differs from the 0xFF fill.
            for (int i = 0; i < 30000; i++) b[0x60100 + i] = (byte)(i % 200);
            var plan = TprogImage.Create(Path.Combine(Path.GetTempPath(), "ecm2.bin"), null, b, TprogProfiles.ByName("ECM2"), true, null);
            var ecm = new OfflineEcmBus(plan);
            var r = Run(plan, ecm);
            Assert.Equal("SIMULATION_VERIFIED", r.Status);
            Assert.Equal(plan.TotalBytes, ecm.VerifyMemory(plan));
            Assert.Equal("6C09", r.Events.First(e => e.Kind == "tx").HeaderHex);
            Assert.Contains(r.Events, e => e.Kind == "tx" && e.HeaderHex.StartsWith("81393700"));   // block 256 as 00
            Assert.False(r.KeyCycleRequired);
            Assert.Contains(r.Events, e => e.Kind == "ecm-back");
        }

        [Fact]
        public void ReadEcmInfoOverTheInMemoryEcmFillsSerialParametersAndRequests()
        {
            var plan = Renrimex();
            var ecm = new OfflineEcmBus(plan);
            // Only the module name is set before the read; every other field is filled by
            // ReadEcmInfo.
            var info = new EcmInfo { Module = plan.Module.Name };
            new RenrimexSession(plan, new SimulationProgrammingBus(ecm), CancellationToken.None, null, null).ReadEcmInfo(info);
            Assert.Equal(ecm.SerialHex, info.Serial);
            Assert.True(info.TpIdentityRead);
            Assert.Equal("1HTSIMULATED00001", info.Vin);
            Assert.Equal("470HM2U0000001", info.EngineSerial);
            Assert.Equal("66-85 (6 blocks)", info.BlockRange);
            Assert.Equal(1 + RenrimexSession.InfoBlocks.Length - 7 + info.Parameters.Count, info.Requests);   // one per level, one per absent block
            Assert.Null(info.Stopped); Assert.Null(info.StrTt); Assert.False(info.PpModeUsed);
            Assert.Contains("128 254 182 6 112 0 77 82 10 81 ", EcmInfoReport.Xml(info));
        }

        [Fact]
        public void WindowRunsAScenarioAndSavesItsJson()
        {
            using (var root = new TestFiles.TempFolder())
            {
                var plan = Renrimex();
                using (var form = new RenrimexSimulationForm(plan, root.Path, false))
                {
                    form.Show();
                    var all = Controls(form).ToList();
                    // One list row per segment, summed over all areas.
                    Assert.Equal(plan.Areas.Sum(a => a.Segments.Length), ((ListView)all.Single(c => c.Name == "areas")).Items.Count);
                    ((ComboBox)all.Single(c => c.Name == "scenario")).SelectedIndex = (int)EcmScenario.StaleAck;
                    ((Button)all.Single(c => c.Name == "run")).PerformClick();
                    Assert.StartsWith("SIMULATION_VERIFIED · ACK cũ", all.Single(c => c.Name == "status").Text);
                    Assert.True(((ListView)all.Single(c => c.Name == "events")).VirtualListSize > 10);
                    ((Button)all.Single(c => c.Name == "save")).PerformClick();
                }
                string file = Directory.GetFiles(Path.Combine(root.Path, "renrimex-simulations"), "*.json").Single();
                // The event list can exceed JavaScriptSerializer's default length limit, so the
                // limit is raised to the maximum.
                var json = (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(File.ReadAllText(file));
                var result = (Dictionary<string, object>)json["Result"];
                Assert.Equal("SIMULATION_VERIFIED", result["Status"]);
                Assert.Equal("StaleAck", result["Scenario"]);
                Assert.NotEmpty((object[])result["Events"]);
            }
            // The last argument true opens a preview: RunScenario returns null and the run button
            // stays disabled.
            using (var preview = new RenrimexSimulationForm(Renrimex(), Path.GetTempPath(), true))
            {
                Assert.Null(preview.RunScenario());
                Assert.False(Controls(preview).Single(c => c.Name == "run").Enabled);
            }
        }

        /// <summary>
        /// Depth-first walk that yields each control before its children.
        /// </summary>
        static IEnumerable<Control> Controls(Control c) { foreach (Control x in c.Controls) { yield return x; foreach (var y in Controls(x)) yield return y; } }
    }
}
