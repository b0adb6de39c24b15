/*
 * Handles adapter connection, ECM identification and read or programming runs for the vehicle test
 * form, along with the form's palette handling. TryConnect opens one adapter and protocol, reads
 * ECM identity over J1939 or J1708, and fills a ConnectOutcome. ConnectSummary turns that outcome
 * into the user-facing summary and a status line. RunVehicle runs a read or programming session
 * inside a VehicleJournal, picks the J1708 or J1939 bus from the protocol, and writes a JSON
 * record for each stage. The h-prefixed palette getters index hostPal, which HostSetPalette
 * replaces and HostApplyPalette also pushes through the control tree by mapping old colors to new
 * ones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MelviRo.Maxxforce.Renrimex
{
    internal sealed partial class VehicleTestForm : Form
    {
        /// <summary>
        /// True when the background's HSL lightness (0 to 1 from GetBrightness) is above one half;
        /// the shades below then blend palette colors for light themes and use fixed colors for
        /// dark ones.
        /// </summary>
        private bool hLight { get { return hBackground.GetBrightness() > 0.5f; } }
        /// <summary>
        /// Blends each channel linearly from a toward b by fraction t and truncates to int; no
        /// alpha is passed, so the result is opaque. Example: a.R 200, b.R 0, t 0.10 gives 200 + (0
        /// − 200) × 0.10 = 180.
        /// </summary>
        private static Color HBlend(Color a, Color b, double t) { return Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t)); }
        /// <summary>
        /// In a light theme the hover shade moves the raised color 10% toward teal; a dark theme
        /// uses a fixed color.
        /// </summary>
        private Color hHover { get { return hLight ? HBlend(hRaised, hTeal, 0.10) : Color.FromArgb(42, 61, 65); } }
        // Destructive actions: hover and press shades of amber.
        private Color hFlashHover { get { return hLight ? HBlend(hAmber, Color.Black, 0.12) : Color.FromArgb(241, 200, 88); } }
        /// <summary>
        /// The press shade is darker than the hover shade in light themes: it moves 25% toward
        /// black instead of 12%.
        /// </summary>
        private Color hFlashDown { get { return hLight ? HBlend(hAmber, Color.Black, 0.25) : Color.FromArgb(206, 161, 39); } }

        /// <summary>
        /// Stores a copy of the palette without recoloring existing controls; a null array or one
        /// with fewer than ten entries is ignored and the current palette stays.
        /// </summary>
        internal void HostSetPalette(Color[] p) { if (p != null && p.Length >= 10) hostPal = (Color[])p.Clone(); }
        /// <summary>
        /// Replaces the palette and recolors the form in place: each control color equal to an old
        /// palette entry becomes the new entry at the same index.
        /// </summary>
        internal void HostApplyPalette(Color[] p)
        {
            if (p == null || p.Length < 10) return;
            // The previous palette is read at indexes 0 to 9, so it must already hold ten colors
            // when this runs.
            Color[] old = hostPal;
            hostPal = (Color[])p.Clone();

            // If two old entries share a color, the first index wins, because later duplicates are
            // skipped. Keys use Color equality, which also compares named-color state, so a named
            // color and an unnamed color with the same ARGB are different keys.
            Dictionary<Color, Color> map = new Dictionary<Color, Color>();
            for (int i = 0; i < 10; i++)
                if (!map.ContainsKey(old[i])) map[old[i]] = hostPal[i];
            // Remapping runs before the repaint and the invalidation of all children, so the
            // redraw sees the new colors.
            HostRemap(this, map);
            hostRepaint();
            Invalidate(true);
        }
        /// <summary>
        /// Walks the control tree depth-first; colors not in the map are left unchanged. The border
        /// color is remapped only on flat-style buttons.
        /// </summary>
        private static void HostRemap(Control c, Dictionary<Color, Color> map)
        {
            Color swap;
            if (map.TryGetValue(c.BackColor, out swap)) c.BackColor = swap;
            if (map.TryGetValue(c.ForeColor, out swap)) c.ForeColor = swap;
            ButtonBase b = c as ButtonBase;
            if (b != null && b.FlatStyle == FlatStyle.Flat && map.TryGetValue(b.FlatAppearance.BorderColor, out swap))
                b.FlatAppearance.BorderColor = swap;
            foreach (Control k in c.Controls) HostRemap(k, map);
        }

        /// <summary>
        /// Tries one adapter and protocol and records every outcome in o, in attempts and in the
        /// journal. Returns −2 when the driver cannot be loaded, −1 for any other open failure, the
        /// code carried by Rp1210ConnectException, and 0 once a channel opened, even if
        /// identification then failed; identification errors go into o.Error instead.
        /// </summary>
        private short TryConnect(VehicleAdapter a, string proto, VehicleJournal journal, CancellationToken ct, ConnectOutcome o, List<object> attempts)
        {
            Status("Checking " + a.Name + " · " + proto + "…");
            // Timing starts before the driver load, so the logged durations include it.
            Stopwatch sw = Stopwatch.StartNew();
            IRp1210Api api;
            // A failure here means no channel was tried; o.LastFailure takes the message, and
            // ConnectSummary falls back to it.
            try { api = apiFactory(a.DllPath); }
            catch (Exception ex)
            {
                attempts.Add(new { Adapter = a.ToString(), Protocol = proto, Error = ex.Message });
                journal.Note("driver-load", a + ": " + ex);
                o.Log.Add("✖ " + a + ": cannot load driver — " + ex.Message);
                o.Tried.Add(a.Name + " (driver error)");
                o.LastFailure = ex.Message;
                return -2;
            }
            // ATA protocols take a J1708-only path: no J1939 channel is opened, and the bus
            // identity holds empty ECU and source lists plus the J1708 result.
            if (TprogSpeed.IsAta(proto))
            {
                string ch = TprogSpeed.ChannelProtocol(proto, a.Api);
                // Adapter and protocol are recorded before identification, so the outcome counts
                // as connected even when the J1708 read fails.
                o.Adapter = a; o.Protocol = proto;
                attempts.Add(new { Adapter = a.ToString(), Protocol = proto, J1708Protocol = ch, DurationMs = sw.ElapsedMilliseconds });
                o.Log.Add("Opening " + a + " · " + ch + (proto == "ATAHS" ? " (ATAHS selected)" : " (ATA)") + ". Reading ECM identity using SAE J1587 requests; no programming commands.");
                J1708Identity d;
                try
                {
                    Status("Opened " + a.Name + " — reading ECM identity over J1708…");
                    d = J1708Reader.Identify(api, a.DeviceId, ch, journal, ct, 4000);
                }
                catch (Exception ex2) { d = new J1708Identity { Attempted = true, Error = ex2.Message }; journal.Note("j1708-exception", ex2.ToString()); }
                o.Bus = new BusIdentity { Ecus = new EcuSeen[0], Sources = new int[0], J1708 = d };
                // An identity error is also copied to o.Error; ConnectSummary's ATA branch reports
                // it from bus.J1708.Error.
                if (d.Error != null) { o.Log.Add("  J1708: " + d.Error); o.Error = d.Error; }
                else o.Log.Add("  J1708 " + d.ListenedMs + " ms: " + d.Messages + " messages from MID [" + string.Join(", ", d.Mids) + "]; cal " + (d.Calibration ?? "—") + " · VIN " + (d.Vin ?? "—") + " · SW " + (d.SoftwareId ?? "—") + " · Component " + (d.ComponentId ?? "—") + ".");
                return 0;
            }
            Rp1210Channel channel;
            try
            {
                // Opening failures surface from this constructor; a refusal arrives as
                // Rp1210ConnectException carrying the driver's code.
                channel = new Rp1210Channel(api, a.DeviceId, TprogSpeed.ChannelProtocol(proto, a.Api), journal);
            }
            catch (Rp1210ConnectException rx)
            {
                attempts.Add(new { Adapter = a.ToString(), Protocol = proto, Code = rx.Code, DurationMs = sw.ElapsedMilliseconds, Message = rx.Message });
                o.Log.Add("✖ " + a + " · " + proto + ": " + rx.Message + " (" + sw.ElapsedMilliseconds + " ms)");
                // Tried shows the code without its sign; for example, a code of −12 appears as
                // "(12)".
                o.Tried.Add(a.Name + " (" + Math.Abs(rx.Code) + ")");
                o.LastFailure = rx.Message;
                return rx.Code;
            }
            catch (Exception ex)
            {
                attempts.Add(new { Adapter = a.ToString(), Protocol = proto, Error = ex.Message });
                journal.Note("exception", ex.ToString());
                o.Log.Add("✖ " + a + " · " + proto + ": " + ex.Message);
                o.Tried.Add(a.Name);
                // Only this branch sets o.Stop. ConnectSummary prefers o.Stop over LastFailure
                // when no adapter opened.
                o.Stop = ex.Message;
                return -1;
            }
            o.Adapter = a; o.Protocol = proto;
            attempts.Add(new { Adapter = a.ToString(), Protocol = proto, ReturnCode = 0, DurationMs = sw.ElapsedMilliseconds });
            o.Log.Add("Opened " + a + " · " + proto + " (" + sw.ElapsedMilliseconds + " ms). Reading ECM identity using standard J1939 requests; no programming commands.");
            // Identification runs on the open channel, and the finally block disposes the channel
            // whether or not it succeeded. A dispose error is appended to any earlier error with a
            // " · " separator.
            try { Status("Opened " + a.Name + " — reading ECM identity…"); o.Bus = VehicleConnect.Identify(channel, ct, 4500); }
            catch (Exception ex) { o.Error = ex.Message; journal.Note("exception", ex.ToString()); }
            finally
            {
                try { channel.Dispose(); }
                catch (Exception ex) { o.Error = (o.Error == null ? "" : o.Error + " · ") + ex.Message; journal.Note("exception", ex.ToString()); }
            }
            // Logs one line per ECU seen, with — for each field the ECU did not return.
            if (o.Bus != null)
                foreach (EcuSeen e in o.Bus.Ecus)
                    o.Log.Add("  0x" + e.Address.ToString("X2") + "  NAME " + (e.NameHex ?? "—") + "  SW " + (e.SoftwareId ?? "—") + "  Component " + (e.ComponentId ?? "—") + "  VIN " + (e.Vin ?? "—"));
            // The foreign-frame count is appended only when it is above zero.
            if (o.Bus != null) o.Log.Add("  Nghe " + o.Bus.ListenedMs + " ms: " + o.Bus.Frames + " frames from " + o.Bus.Sources.Length + " addresses (" + string.Join(", ", o.Bus.Sources.Select(s => "0x" + s.ToString("X2"))) + ")" + (o.Bus.OddFrames > 0 ? ", " + o.Bus.OddFrames + " foreign frames" : "") + ".");
            // Only a calibration counts here; a Software ID alone still allows the J1708 fallback.
            bool haveCalibration = o.Bus != null && o.Bus.Ecm != null && (o.Bus.Ecm.Calibration != null);
            // The J1708 fallback runs only when the adapter declares a J1708 protocol, the run is
            // not cancelled and J1939 gave no calibration. The J1939 channel is already disposed
            // by then, and a fresh API instance is created for this read.
            if (a.J1708Protocol != null && !ct.IsCancellationRequested && !haveCalibration)
            {
                Status("No J1939 code — reading ECM identity over J1708…");
                o.Log.Add("  J1939 returned no engine code; reading identity over " + a.J1708Protocol + " (read-only, SAE J1587 requests).");
                J1708Identity d;
                try { d = J1708Reader.Identify(apiFactory(a.DllPath), a.DeviceId, a.J1708Protocol, journal, ct, 4000); }
                catch (Exception ex) { d = new J1708Identity { Attempted = true, Error = ex.Message }; journal.Note("j1708-exception", ex.ToString()); }
                // A failed J1939 identify leaves o.Bus null, so an empty identity is created to
                // hold the J1708 result.
                if (o.Bus == null) o.Bus = new BusIdentity { Ecus = new EcuSeen[0], Sources = new int[0] };
                o.Bus.J1708 = d;
                if (d.Error != null) o.Log.Add("  J1708: " + d.Error);
                else o.Log.Add("  J1708 " + d.ListenedMs + " ms: " + d.Messages + " messages from MID [" + string.Join(", ", d.Mids) + "]; cal " + (d.Calibration ?? "—") + " · VIN " + (d.Vin ?? "—") + " · SW " + (d.SoftwareId ?? "—") + " · Component " + (d.ComponentId ?? "—") + ".");
            }
            return 0;
        }
        /// <summary>
        /// Returns an extra line that starts with a newline, or an empty string when no J1708 read
        /// was attempted; callers test Length to choose between this line and their own hint.
        /// Errors are cut to 90 characters.
        /// </summary>
        private static string J1708Line(BusIdentity bus)
        {
            J1708Identity j = bus == null ? null : bus.J1708;
            if (j == null || !j.Attempted) return "";
            if (j.Error != null) return "\nJ1708 (read-only): " + Short(j.Error, 90);
            if (!j.AnyData) return "\nJ1708 (read-only): " + j.Messages + " messages; no engine identity returned.";
            return "\nJ1708 (read-only): " + (j.Calibration ?? j.SoftwareId ?? "identity") + (j.Vin != null ? " · VIN " + j.Vin : "")
                + (j.Calibration != null ? " — this is the ECM calibration code read over J1708. Programming still requires reading it over J1939." : " — identity only; programming requires J1939.");
        }
        /// <summary>
        /// Builds the multi-line summary, and through stateText a one-line status, by checking
        /// cases in a fixed order: no adapter opened, identity failed, cancelled, ATA, no J1939
        /// frames, no ECM identity, then a full identity compared with the selected file. Each case
        /// returns, so only the first case that applies is reported.
        /// </summary>
        private string ConnectSummary(ConnectOutcome o, out string stateText)
        {
            if (o.Adapter == null)
            {
                // The reason is chosen in this order: o.Stop, then o.LastFailure, then a default
                // that depends on whether any adapter was tried.
                string reason = o.Stop ?? o.LastFailure ?? (o.Tried.Count == 0 ? "no adapter available." : "no device responded.");
                // Strips a leading "Cannot connect to adapter: " (27 characters) so the prefix
                // added below is not doubled; for example, "Cannot connect to adapter: busy"
                // becomes "busy".
                reason = reason.StartsWith("Cannot connect to adapter: ", StringComparison.Ordinal) ? reason.Substring(27) : reason;
                stateText = "Cannot connect to adapter — " + reason;
                // Lists at most three tried entries; with five, the first three are shown followed
                // by a pointer to the log.
                string tried = o.Tried.Count == 0 ? "No device could be checked." : "Checked: " + string.Join(" · ", o.Tried.Take(3)) + (o.Tried.Count > 3 ? " · … (see log)" : "");
                return "Cannot connect to adapter — " + Short(reason, 95) + "\n" + tried + "\nCheck USB, adapter indicators, the 9-pin cable and ignition ON. Close other applications that own the adapter.";
            }
            string head = "Connected " + o.Adapter.Name + " · " + o.Protocol;
            BusIdentity bus = o.Bus;
            if (bus == null)
            {
                stateText = "Adapter opened, but ECM identification failed: " + o.Error;
                return head + "\nECM identification error: " + Short(o.Error, 95) + "\nSelect Export log ZIP to save the logs.";
            }
            if (bus.Cancelled) { stateText = "Stopped while reading ECM identity."; return head + " — stopped before completion.\nSelect Connect again when ready."; }
            if (TprogSpeed.IsAta(o.Protocol))
            {
                J1708Identity j = bus.J1708;
                // got means at least one J1708 message arrived; it selects the programming hint or
                // the cabling hint.
                bool got = j != null && j.Messages > 0;
                stateText = j != null && j.Error != null ? "J1708 (ATA) could not be opened: " + Short(j.Error, 90)
                    : got ? "Connected over J1708 (ATA); " + j.Messages + " messages from MID [" + string.Join(", ", j.Mids) + "]."
                    : "J1708 opened, but no J1708 traffic was received.";
                // When j is null, the null-conditional passes null to Short, which returns an
                // empty string.
                return head + (j == null || j.Error != null ? "\nJ1708 error: " + Short(j?.Error, 95)
                    : "\nMID [" + string.Join(", ", j.Mids) + "] · cal " + (j.Calibration ?? "—") + " · SW " + (j.SoftwareId ?? "—") + " · VIN " + (j.Vin ?? "—"))
                    + (got ? "\nProgramming over ATA uses the TProg profile chosen in ECM / module; select Read ECM before programming."
                        : "\nSwitch ignition ON and check the 9-pin cable (J1708 pins F/G).");
            }
            // With no J1939 frames, the summary shows the J1708 line if there is one, and
            // otherwise cabling and baud advice.
            if (bus.Frames == 0)
            {
                string j = J1708Line(bus);
                stateText = bus.J1708 != null && bus.J1708.AnyData ? "Connected; no J1939 traffic, but the ECM answered over J1708." : "Adapter opened, but no vehicle traffic was received.";
                return head + " — NO J1939 frames received." + (j.Length > 0 ? j : "\nSwitch ignition ON and check the 9-pin diagnostic cable.\nFor a 500K vehicle, select J1939:Baud=500 and reconnect.");
            }
            // From here on, frames were seen; the head adds the source count and a warning when
            // AddressConflict is set.
            head = head + " · nghe " + bus.Sources.Length + " modules on the bus" + (bus.AddressConflict ? " · WARNING: another tool is using 0xF9" : "");
            EcuSeen e = bus.Ecm;
            // The RPM text tells an EEC1 message without a usable RPM apart from no EEC1 at all; a
            // value prints with at most one decimal, so 1450.26 becomes 1450.3.
            string engine = bus.Rpm == null ? (bus.Eec1Seen ? "RPM unavailable" : "RPM not received") : "RPM " + bus.Rpm.Value.ToString("0.#");
            // Either a calibration or a Software ID is enough to treat the ECM as identified.
            if (e == null || (e.Calibration == null && e.SoftwareId == null))
            {
                string j = J1708Line(bus);
                stateText = bus.J1708 != null && bus.J1708.Calibration != null ? "Connected; ECM code read over J1708 (J1939 returned none)." : "Connected; ECM has not returned a Software ID.";
                return head + "\nECM 0x00 / 0x12 did not return Software ID / VIN over J1939 · " + engine + (j.Length > 0 ? j : "\nReconnect, or select a file and choose Read ECM.");
            }
            string cal = e.Calibration;
            // The calibration is preferred; without one, the Software ID cut to 28 characters is
            // shown.
            string ecm = "ECM 0x" + e.Address.ToString("X2") + ": " + (cal ?? Short(e.SoftwareId, 28)) + (e.Module == null ? "" : " (" + e.Module + ")")
                + " · VIN " + (e.Vin ?? "unavailable") + " · " + engine;
            // The code check runs in this order: no RenriMex calibration, then no file chosen, then
            // a file with no route, then an exact match, then a mismatch. Only an exact string
            // match with the file's code is reported as matching.
            string code = cal == null ? "Software ID is not a RenriMex code (P…/OA…). This version has no programming route for this ECM."
                : image == null ? (recognition == null ? "Select a file with matching code " + cal + " (step 1), then Read ECM to verify before programming." : "The selected file has no programming route. A file with matching code is required: " + cal + ".")
                : image.Recognition.CalibrationCode == cal ? "Code matches file " + cal + ". Select Read ECM for full verification before programming."
                : "→ ECM " + cal + " differs from file " + image.Recognition.CalibrationCode + " — the experimental route requires a matching code.";
            // The status mentions the address conflict only when one was seen, since it must be
            // cleared before programming.
            stateText = "Connected and closed the session. ECM " + (cal ?? Short(e.SoftwareId, 28)) + "." + (bus.AddressConflict ? " Another tool is using 0xF9. Close it before programming." : "");
            return head + "\n" + ecm + "\n" + code;
        }
        /// <summary>
        /// Turns line breaks into spaces and caps the length at max, ellipsis included; with max
        /// 95, a 100-character text becomes its first 94 characters plus "…". Null or empty input
        /// gives an empty string.
        /// </summary>
        private static string Short(string s, int max = 110)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace("\r", " ").Replace("\n", " ");
            return s.Length > max ? s.Substring(0, max - 1) + "…" : s;
        }

        /// <summary>
        /// Runs one read session (write false) or programming session (write true) on the selected
        /// areas. Once session.json is saved, errors are returned in the outcome instead of thrown.
        /// The journal folder is posted to the UI, the bus is chosen from the protocol, and
        /// outcome.json is written before the journal closes.
        /// </summary>
        private VehicleOutcome RunVehicle(VehicleAdapter selected, string protocolName, FlashImage selectedImage, VehicleTarget selectedTarget,
            bool write, string[] selection, CancellationToken ct)
        {
            // The image is reloaded before areas are applied; an empty selection passes null to
            // WithAreas.
            FlashImage plan = selectedImage.Reload().WithAreas(selection.Length == 0 ? null : selection);
            VehicleOutcome result = new VehicleOutcome();
            // plannedTotal takes the plan's total byte count, the same value reported with the
            // post-write read progress.
            plannedTotal = plan.TotalBytes;
            // VehicleAwake, created with the write flag, spans the whole session; the journal is
            // disposed only after outcome.json is saved.
            using (new VehicleAwake(write))
            using (VehicleJournal journal = new VehicleJournal(root))
            {
                result.Folder = journal.Folder;
                // BeginInvoke posts the folder update to the form's thread without waiting for it.
                BeginInvoke((Action)(() => { sessionFolder = journal.Folder; logPath.Text = journal.Folder; }));
                // This save runs before the try, so a failure here, including reading the driver
                // file to hash it, propagates to the caller instead of becoming result.Error.
                journal.Save("session.json", new
                {
                    Version,
                    StartedUtc = DateTime.UtcNow.ToString("o"),
                    Mode = write ? "flash-test" : "read-ecm",
                    AreaNames = plan.AreaNames,
                    SkippedAreas = plan.SkippedAreas,
                    AdapterName = selected.ToString(),
                    selected.DllPath,
                    DriverVersion = selected.DriverVersion,
                    DllSHA256 = EnginePackage.Hash(File.ReadAllBytes(selected.DllPath)),
                    Protocol = protocolName,
                    File = plan.Describe(),
                    ProgrammingTarget = selectedTarget,
                    SimulationRecorded = false
                });
                try
                {
                    // TprogSpeed.Block returns a reason when this protocol cannot serve the plan.
                    // Throwing it lands in the catch below, so result.Error carries the reason and
                    // no channel is opened.
                    string tBlock = TprogSpeed.Block(protocolName, selected.Api, plan.Module.Tprog);
                    if (tBlock != null) throw new InvalidOperationException(tBlock);
                    // Parsing runs only for writes with parseNow set; a new hash from it replaces
                    // FileSHA256 on the selected image, not on the reloaded plan.
                    if (write && parseNow)
                    {
                        result.Parse = WriteParse(selectedImage);
                        foreach (string line in result.Parse.Lines) journal.Note("parse", line);
                        if (result.Parse.NewSha != null) selectedImage.FileSHA256 = result.Parse.NewSha;
                    }
                    if (TprogSpeed.IsAta(protocolName))
                    {
                        // An ATA run needs a TProg plan built for ATA; otherwise it throws before
                        // the J1708 channel is opened.
                        if (plan.Module.Tprog == null || !plan.TprogAta) throw new InvalidOperationException("ATA (J1708) chỉ dùng cho kế hoạch TProg dựng cho ATA. Chọn lại Connection.");
                        using (Rp1210J1708Channel ch = new Rp1210J1708Channel(apiFactory(selected.DllPath), selected.DeviceId, journal, null, TprogSpeed.ChannelProtocol(protocolName, selected.Api)))
                        {
                            J1708ProgrammingBus bus = new J1708ProgrammingBus(ch, journal, plan, selectedTarget, Progress, ct, protocolName, selected.Api);
                            if (write)
                            {
                                // ATA writes always use RenrimexSession, which receives the
                                // journal's durable save.
                                result.Result = new RenrimexSession(plan, bus, ct, journal.SaveDurable).Run();
                                result.Error = result.Result.Failure;
                                journal.Save("flash-result.json", result.Result);
                                // The post-write identity is read only after an error-free run
                                // that needs no key cycle and switched no speed; on this path it
                                // is saved without comparing codes.
                                if (result.Error == null && !result.Result.KeyCycleRequired && !result.Result.SpeedSwitched) { Progress("post-read", "Acknowledgement received; reading post-session ECM identity over J1708…", plan.TotalBytes); result.Target = bus.ReadTarget(); journal.Save("target-after-write.json", result.Target); }
                            }
                            else { result.Target = bus.ReadTarget(); journal.Save("target-read.json", result.Target); }
                        }
                    }
                    else using (Rp1210Channel channel = new Rp1210Channel(apiFactory(selected.DllPath), selected.DeviceId, TprogSpeed.ChannelProtocol(protocolName, selected.Api), journal))
                    {
                        // This check runs after the channel is opened; the using block still
                        // disposes the channel when it throws.
                        if (plan.TprogAta) throw new InvalidOperationException("Kế hoạch này dựng cho ATA (J1708). Chọn lại Connection = J1708 hoặc dựng lại cho CAN.");
                        VehicleProgrammingBus bus = new VehicleProgrammingBus(channel, journal, plan, selectedTarget, Progress, ct, protocolName);
                        if (write)
                        {
                            // A UDS TProg module is programmed by AcmSession; every other plan
                            // goes through RenrimexSession.
                            result.Result = plan.Module.Tprog != null && plan.Module.Tprog.Uds
                                ? new AcmSession(plan, bus, ct).Run()
                                : new RenrimexSession(plan, bus, ct, journal.SaveDurable).Run();
                            result.Error = result.Result.Failure;
                            journal.Save("flash-result.json", result.Result);
                            if (result.Error == null && !result.Result.KeyCycleRequired && !result.Result.SpeedSwitched)
                            {
                                Progress("post-read", "Acknowledgement received; reading post-session ECM identity…", plan.TotalBytes);
                                result.Target = bus.ReadTarget();
                                journal.Save("target-after-write.json", result.Target);
                                // Verification: without TProg, the calibration must equal the
                                // file's code; on every plan, the NAME, source address and engine
                                // NAME must equal those of the selected target, or the run is
                                // reported as unconfirmed even though it was acknowledged.
                                if ((plan.Module.Tprog == null && result.Target.Calibration != plan.Recognition.CalibrationCode)
                                    || result.Target.AddressNameHex != selectedTarget.AddressNameHex
                                    || result.Target.SourceAddress != selectedTarget.SourceAddress
                                    || result.Target.EngineAddressNameHex != selectedTarget.EngineAddressNameHex)
                                    result.Error = "Programming was acknowledged, but the expected code/NAME was not verified afterward. Vehicle verification is required; programming success is unconfirmed.";
                            }
                        }
                        else
                        {
                            result.Target = bus.ReadTarget();
                            journal.Save("target-read.json", result.Target);
                            // EDC7 captures parameters at the start of Flash; Identify does not enter programming mode.
                            if (plan.Module.Name == "EDC7")
                            {
                                // Only a progress note is shown here, and only when the target
                                // reports no WriteBlockReason; EDC7 reads never run the info step.
                                if (result.Target.WriteBlockReason == null)
                                    Progress("parameter-backup", "EDC7: parameters are captured at the start of Flash, before anything is erased. Identify does not enter programming mode.", 0);
                            }
                            else if (infoNow && EcmInfoStep.Supported(plan))
                            {
                                // The info step runs only when infoNow is set and the plan is
                                // supported; an ExitProblem becomes the run's error.
                                result.Info = EcmInfoStep.Run(plan, bus, result.Target, journal, ReaderVersion(), selected.Api, selected.DeviceId, protocolName, ct);
                                if (result.Info.ExitProblem != null) result.Error = result.Info.ExitProblem;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure inside the session, including the block and plan checks above,
                    // becomes result.Error, and the full exception goes to the journal.
                    result.Error = ex.Message;
                    journal.Note("exception", ex.ToString());
                }
                if (write && result.Result != null)
                {
                    // A recovery note is saved only when erase was attempted and the run ended
                    // with an error, a failed post-write verification included. A clean run clears
                    // the note, and an error without erase leaves it as it was.
                    if (result.Result.EraseAttempted && result.Error != null)
                    {
                        var note = new RecoveryNote
                        {
                            Utc = DateTime.UtcNow.ToString("o"),
                            SerialHex = result.Result.EcmSerialHex,
                            FileSHA256 = plan.SHA256,
                            Calibration = plan.Recognition.CalibrationCode,
                            Module = plan.Module.Name,
                            Folder = journal.Folder,
                            Failure = result.Error
                        };
                        journal.Note("recovery-note", SaveRecoveryNote(note) ? "hop-do-dang.json: serial " + (note.SerialHex ?? "?") : "cannot save hop-do-dang.json");
                    }
                    else if (result.Error == null) { ClearRecoveryNote(); journal.Note("recovery-note", "programming completed — remove the recovery marker if present"); }
                }
                // Written on every path that reaches the end of the session, with null flash
                // fields on read runs.
                journal.Save("outcome.json", new { result.Error, Flash = result.Result == null ? null : result.Result.Status, result.Target, EcmSerialHex = result.Result == null ? null : result.Result.EcmSerialHex, SimulationRecorded = false });
            }
            return result;
        }
        private void Simulate()
        {
            // Does nothing when no file is loaded or while busy.
            if (image == null || busy) return;
            // UDS TProg modules have no simulator here, and an empty area selection is refused;
            // both set a status message.
            string[] selection = AreaSelection(); if (image.Module.Tprog != null && image.Module.Tprog.Uds) { state.Text = "ACM (UDS) has no offline simulator in Classic. Use Read ECM, then Program."; Append(state.Text); return; } if (selection.Length == 0) { state.Text = "Select program areas PA / STR / CAL before simulation."; return; }
            // The dialog gets the current image with only the selected areas and is disposed when
            // it closes.
            using (RenrimexSimulationForm simulation = new RenrimexSimulationForm(image.WithAreas(selection), root, false)) simulation.ShowDialog(this);
        }
        private void Export()
        {
            // Export needs a session folder from an earlier run and is skipped while busy.
            if (sessionFolder == null || busy) return;
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "ZIP (*.zip)|*.zip", FileName = "MelviRo-test-" + Path.GetFileName(sessionFolder) + ".zip" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // An existing file is never overwritten; the IOException message is shown as
                    // the status.
                    if (File.Exists(dialog.FileName)) throw new IOException("Choose a new ZIP filename to preserve the existing file.");
                    // includeBaseDirectory false puts the session files at the ZIP root.
                    ZipFile.CreateFromDirectory(sessionFolder, dialog.FileName, CompressionLevel.Optimal, false);
                    state.Text = "Log exported: " + dialog.FileName;
                }
                catch (Exception ex) { state.Text = ex.Message; }
            }
        }

        internal bool HostBusy { get { return busy; } }
        internal void HostResetTarget() { InvalidateTarget(); RefreshActivation(true); }

        // Name the known Vietnamese block reasons plainly in English.
        private string HostBlockText(string reason)
        {
            // The pattern captures the ECM code as group 1 and the file code as group 2; each is a
            // run of non-space characters, and the pattern must match the whole message.
            var match = System.Text.RegularExpressions.Regex.Match(reason, @"^Mã trên ECM (\S+) khác file (\S+)\. Bản test chỉ ghi lại cùng mã\.$");
            if (match.Success)
            {
                // Each code is mapped to an engine application where CodeLibrary knows one; the
                // different-application note needs both applications and SameApplication returning
                // false.
                string how, ecmApp = CodeLibrary.EcmApplication(match.Groups[1].Value, out how);
                string fileApp = recognition == null ? null : recognition.EngineApplication;
                return "ECM code " + match.Groups[1].Value + (ecmApp != null ? " (" + ecmApp + ")" : "") + " differs from file " + match.Groups[2].Value + (fileApp != null ? " (" + fileApp + ")" : "")
                    + (ecmApp != null && fileApp != null && !CodeLibrary.SameApplication(ecmApp, fileApp) ? " — a different engine application" : "") + ". This version only re-programs the same code.";
            }
            // Exact-text match only; the ECM group comes from target.Module and the layout from
            // image.Module.Name, with "unknown" for either when missing.
            if (reason == "Nhóm ECM đọc từ xe không khớp vùng nhớ trong file.")
                return "The ECM group read from the truck (" + (target != null && target.Module != null ? target.Module : "unknown") + ") does not match the file's memory layout (" + (image != null ? image.Module.Name : "unknown") + ").";
            // Any other reason is returned untranslated.
            return reason;
        }

        /// <summary>
        /// Palette roles are indexes 0 to 9 into hostPal; HostApplyPalette maps these ten entries
        /// position by position.
        /// </summary>
        private Color hBackground { get { return hostPal[0]; } }
        private Color hCard { get { return hostPal[1]; } }
        private Color hInput { get { return hostPal[2]; } }
        private Color hRaised { get { return hostPal[3]; } }
        private Color hBorder { get { return hostPal[4]; } }
        private Color hForeground { get { return hostPal[5]; } }
        private Color hMuted { get { return hostPal[6]; } }
        private Color hTeal { get { return hostPal[7]; } }
        private Color hAmber { get { return hostPal[8]; } }
        private Color hConnect { get { return hostPal[9]; } }
    }
}
