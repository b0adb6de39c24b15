/*
 * Drives the tab's adapter work: reading or identifying the ECM, programming it, and probing
 * adapters with Connect. All shared state is held in form fields (busy, preview, writing,
 * connecting, programRead, activated, image, target, cancellation), and RefreshButtons recomputes
 * every control from them after each change. Start and Connect set busy and a fresh
 * CancellationTokenSource, run the vehicle work on a pool thread through Task.Run, apply the
 * outcome on the UI thread, and reset the flags in finally. Programming always goes through a
 * read: ProgramOneStep reads first if no target is held, re-checks it, then calls Start(true),
 * which asks for confirmation. Background code reaches the UI only through BeginInvoke, in
 * Progress, Status and RunConnect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace MelviRo.Maxxforce.Renrimex {
    internal sealed partial class VehicleTestForm : Form {
        void RefreshButtons() {
            // While busy or in preview, canOperate is false, so the only control this method can
            // still enable is the read button, acting as a stop, or cancelRead.
            var canOperate = !busy && !preview;
            pick.Enabled = modules.Enabled = scan.Enabled = adapter.Enabled = protocol.Enabled = zipPassword.Enabled = ecmType.Enabled = canOperate;
            activationBox.Enabled = activationApply.Enabled = canOperate;
            // Opening a zip needs both a chosen path and a non-empty password.
            openZip.Enabled = canOperate && selectedZipPath != null && zipPassword.TextLength > 0;
            connect.Enabled = canOperate && adapter.SelectedItem != null;
            readiness.Text = Readiness();
            var areaOk = AreaSelection().Length > 0;
            // Each box maps to an area by its position: areaStr sits at index 1 and so checks
            // FlashImage.AreaOrder[1]. A box is enabled only if the loaded image contains an area
            // with that definition name.
            foreach (var box in new[] { areaPa, areaStr, areaCal })
                box.Enabled = canOperate && image != null && System.Linq.Enumerable.Any(image.Areas, a => a.Definition.Name == FlashImage.AreaOrder[Array.IndexOf(new[] { areaPa, areaStr, areaCal }, box)]);
            recovery.Enabled = canOperate && RecoveryPossible;
            // A recovery option that can no longer be enabled is also unchecked, so a hidden
            // checked state cannot reach a later write.
            if (!recovery.Enabled && recovery.Checked) SetRecovery(false);
            // During a manual identification the read button acts as a stop button and stays
            // enabled only until cancellation is requested. Otherwise it needs activation, an
            // image and an adapter.
            read.Enabled = ManualIdentificationRunning ? (cancellation != null && !cancellation.IsCancellationRequested) : (canOperate && activated && image != null && adapter.SelectedItem != null);
            read.Text = ClassicIdentifyCaption;
            read.AccessibleName = read.Text;
            simulate.Enabled = canOperate && image != null && areaOk;
            parse.Enabled = canOperate && ParseAllowed(image);
            // The confirmation may be ticked with no target at all, because ProgramOneStep reads
            // the ECM first. If a target is held, it must carry no WriteBlockReason.
            ready.Enabled = canOperate && image != null && areaOk && (target == null || target.WriteBlockReason == null) && EcmTypeBlock() == null;
            // Flash repeats the full gate on top of the ticked confirmation. With a target held,
            // VehicleTarget.Check must return null, meaning the file matches.
            flash.Enabled = canOperate && activated && ready.Checked && areaOk && image != null && adapter.SelectedItem != null
                && (target == null || VehicleTarget.Check(target, image) == null) && EcmTypeBlock() == null;
            export.Enabled = canOperate && sessionFolder != null;
            // Writes pass CancellationToken.None in Start, so cancelling is offered only for reads
            // and connects.
            cancelRead.Enabled = !preview && busy && !writing;
        }

        /// <summary>
        /// Called from background threads. Raw traffic kinds are dropped. "progress" events are
        /// throttled to one per Frequency/5 ticks, which is 200 ms. Any event that passes resets
        /// the throttle window.
        /// </summary>
        void Progress(string kind, string text, int bytes) {
            if (kind == "tx" || kind == "rx" || kind == "ignore") return;
            var now = System.Diagnostics.Stopwatch.GetTimestamp();
            if (kind == "progress" && now - lastProgress < System.Diagnostics.Stopwatch.Frequency / 5) return;
            lastProgress = now;
            // The form can close between this check and the queued delegate, so IsDisposed is
            // tested again inside it.
            if (IsDisposed) return;
            BeginInvoke(new Action(delegate {
                if (IsDisposed) return;
                state.Text = text;
                // The multiply is done in long to avoid int overflow. For example, 300000 bytes of
                // a 1200000 plan gives 25. The value is capped at 100 and is 0 when no total is
                // planned.
                progress.Value = plannedTotal <= 0 ? 0 : Math.Min(100, (int)(bytes * 100L / plannedTotal));
                // Only non-progress events are written to the log, so the throttled byte counts do
                // not flood it.
                if (kind != "progress") Append(text);
            }));
        }

        /// <summary>
        /// One-click programming. Identity is read first if needed, both ECM-type and file-match
        /// refusals are re-checked, and only then does the confirmed write in Start(true) run.
        /// </summary>
        async System.Threading.Tasks.Task ProgramOneStep() {
            if (busy || preview || image == null || adapter.SelectedItem == null) return;
            // Returning here leaves the form unchanged, because the confirmation tick is the
            // operator's explicit opt-in.
            if (!ready.Checked) { state.Text = "Tick the confirmation first, then select Program."; return; }
            var typeRefusal = EcmTypeBlock();
            if (typeRefusal != null) {
                // An ECM-type refusal also clears the confirmation, so the operator must tick it
                // again after changing the type.
                state.Text = "Programming stopped: " + typeRefusal; Append(state.Text);
                ready.Checked = false; RefreshButtons();
                return;
            }
            if (target == null) {
                Append("Program: reading the ECM first.");
                // programRead keeps ManualIdentificationRunning false and makes Start clear
                // infoNow for this read. finally resets it even if Start throws.
                programRead = true;
                try { await Start(false); }
                finally { programRead = false; }
                // A failed or cancelled read leaves target null, and programming stops without
                // writing.
                if (target == null) return;
            }
            // Both refusals are re-run against the freshly read target. ?? reports the file-match
            // refusal first.
            var postRefusal = VehicleTarget.Check(target, image) ?? EcmTypeBlock();
            if (postRefusal != null) {
                state.Text = "Programming stopped: " + postRefusal;
                Append(state.Text);
                RefreshButtons();
                return;
            }
            // Start clears the confirmation when a read is cancelled or fails, so it is checked
            // again before writing.
            if (!ready.Checked) return;
            await Start(true);
        }

        /// <summary>
        /// True only for a read started from IdentifyFromButton. It is false for the read before
        /// programming, for Connect and for writes.
        /// </summary>
        bool ManualIdentificationRunning {
            get { return manualIdentification && busy && !writing && !programRead && !connecting; }
        }

        string ClassicIdentifyCaption {
            get {
                if (!ManualIdentificationRunning) return "Identify ECM";
                // The caption shows "Stopping…" once cancellation is requested, until Start's
                // finally clears busy.
                return cancellation != null && cancellation.IsCancellationRequested ? "Stopping…" : "Stop identification";
            }
        }

        /// <summary>
        /// manualIdentification is set only around this Start call. finally refreshes the buttons
        /// because the read button's role depends on the flag.
        /// </summary>
        async System.Threading.Tasks.Task IdentifyFromButton() {
            if (busy || preview) return;
            manualIdentification = true;
            try { await Start(false); }
            finally { manualIdentification = false; RefreshButtons(); }
        }

        void StopClassicReading() {
            // Writes cannot be stopped from here. The guard is repeated after the dialog, because
            // the read may finish or be cancelled while the modal box is open.
            if (!busy || writing || cancellation == null || cancellation.IsCancellationRequested) return;
            if (MessageBox.Show(DialogOwner(), "Stop the current ECM identification/read?\r\n\r\nIts results will be discarded. Keep power and the adapter connected until stopping finishes. The current driver request must return and the client must close before the app can finish stopping. Identify again before normal programming.\r\n\r\nStop now?", "Stop identification", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            if (!busy || writing || cancellation == null || cancellation.IsCancellationRequested) return;
            cancellation.Cancel();
            state.Text = "Stopping identification — waiting for the adapter request and client close.";
            Append(state.Text);
            RefreshButtons();
        }

        /// <summary>
        /// Shared by reads (write false) and writes. The guards run in order: ECM type, host
        /// permission, activation, then confirmation and file match for writes.
        /// </summary>
        async System.Threading.Tasks.Task Start(bool write) {
            if (busy || preview || image == null || adapter.SelectedItem == null) return;
            if (write && EcmTypeBlock() != null) {
                state.Text = "Programming stopped: " + EcmTypeBlock();
                Append(state.Text);
                ready.Checked = false;
                RefreshButtons();
                return;
            }
            if (HostPermission != null && !HostPermission()) { state.Text = "The host has not granted adapter access. Reopen this tab with a valid licence."; return; }
            if (!activated) { state.Text = "Activation is required. Machine code: " + Activation.MachineCodeDisplay + ". Activate Mirovia before connecting to the ECM."; return; }
            // A write still needs the tick and a passing file check here, even when called
            // directly rather than through ProgramOneStep.
            if (write && (!ready.Checked || VehicleTarget.Check(target, image) != null)) return;
            var selected = (VehicleAdapter)adapter.SelectedItem;
            var speed = (string)protocol.SelectedItem;
            // The adapter, speed, image, target and area selection are captured now. The
            // background run then uses exactly the values that were confirmed, even if the UI
            // changes meanwhile.
            var selectedImage = image;
            var selectedTarget = target;
            var selection = AreaSelection();
            if (write && selection.Length == 0) { state.Text = "No program areas selected (PA / STR / CAL)."; return; }
            if (write) {
                var confirm = BuildConfirmation(selected, speed, selectedImage, selectedTarget, selection);
                // ConfirmOverride, when set, replaces the confirmation dialog. Returning false
                // aborts before any flag is set.
                var ask = ConfirmOverride ?? delegate(FlashConfirmation c) { return FlashConfirmForm.Ask(DialogOwner(), c); };
                if (!ask(confirm)) { state.Text = "Not confirmed; no programming started. Verify the details before trying again."; Append(state.Text); return; }
                Append("Confirmed: file " + confirm.FileName + " · ECM type " + SelectedEcmType + " · code " + confirm.Code + " · checksum " + confirm.ChecksumSummary + " · battery " + (confirm.BatteryVolts == null ? "unavailable" : confirm.BatteryVolts.Value.ToString("0.00") + " V") + (confirm.Recovery ? " · INTERRUPTED-SESSION RECOVERY" : "") + (confirm.Warnings.Length > 0 ? " · " + confirm.Warnings.Length + " warnings displayed" : "") + ".");
            }
            // Parsing happens only on writes with the parse box both checked and enabled. ECM info
            // is requested only on reads that are not the read before programming.
            parseNow = write && parse.Checked && parse.Enabled;
            infoNow = !write && !programRead;
            if (write) {
                var sidecarWarning = SidecarWarning(selectedImage);
                if (sidecarWarning != null) Append(sidecarWarning);
            }
            // busy and the new token are set before RefreshButtons, so every control is locked
            // before the first await.
            busy = true; writing = write; cancellation = new System.Threading.CancellationTokenSource(); progress.Value = 0; RefreshButtons();
            state.Text = write ? "Rechecking ECM before programming…" : "Connecting and reading ECM…";
            // Areas in the image but not selected are listed as skipped. For example, selecting PA
            // and CAL of three areas logs STR as skipped.
            if (write) Append("Program areas: " + FlashImage.AreaLabel(selection) + (selection.Length < selectedImage.Areas.Length ? " · skipped: " + FlashImage.AreaLabel(System.Linq.Enumerable.Except(selectedImage.AreaNames, selection)) : "") + ".");
            if (HostBusyChanged != null) HostBusyChanged(true);
            try {
                var outcome = await System.Threading.Tasks.Task.Run(
                    delegate { return RunVehicle(selected, speed, selectedImage, selectedTarget, write, selection, write ? System.Threading.CancellationToken.None : cancellation.Token); });
                // A stop that arrived while the read was finishing still throws here. The outcome
                // is then discarded by the OperationCanceledException handler.
                if (!write) cancellation.Token.ThrowIfCancellationRequested();
                sessionFolder = outcome.Folder; logPath.Text = sessionFolder;
                if (outcome.Parse != null) {
                    foreach (var line in outcome.Parse.Lines) Append(line);
                    // The parse may have rewritten the file (corrections); keep the confirmed image in step with disk.
                    if (outcome.Parse.NewBytes != null && tprogBytes != null && tprogPath != null && string.Equals(Path.GetFullPath(tprogPath), Path.GetFullPath(selectedImage.SourcePath), StringComparison.OrdinalIgnoreCase))
                        tprogBytes = outcome.Parse.NewBytes;
                }
                if (!write) {
                    // An identity is accepted only from an error-free read, and ecmInfo is kept
                    // only together with a target.
                    target = outcome.Error == null ? outcome.Target : null; ecmInfo = target != null ? outcome.Info : null;
                    AppendEcmInfo(outcome.Info);
                    // The recovery note is loaded only when an ECM was read but returned no
                    // software code.
                    var note = target != null && string.IsNullOrEmpty(target.Calibration) ? LoadRecoveryNote() : null;
                    identity.Text = target == null ? "ECM could not be read." :
                        "ECM: " + (target.Calibration ?? "no code") + "  /  " + (target.Module ?? "unidentified") + "  /  RPM: " + (target.Rpm.HasValue ? target.Rpm.GetValueOrDefault().ToString("0.###") : "none") + " / Battery: " + (target.BatteryVolts == null ? "not read" : target.BatteryVolts.Value.ToString("0.00") + " V") +
                        "\nNAME: " + (target.AddressNameHex ?? (target.BindingNote != null ? "not broadcast — bound using Software ID and TP serial" : "unavailable")) + "    VIN: " + (EcmVinText() ?? "unavailable") + EcmInfoLine(ecmInfo) +
                        "\n" + (target.WriteBlockReason ?? "The code matches the file. This permits the experimental route; it does not establish hardware compatibility.") +
                        (RecoveryPossible ? "\nInterrupted previous programming session" + (note == null ? "" : " (serial " + note.SerialHex + ", " + note.Utc + ")") + "? Select interrupted-session recovery to retry using the serial." : "");
                    // Status precedence is the read error first, then the target's block reason,
                    // then the success text.
                    state.Text = outcome.Error ?? (target == null ? null : target.WriteBlockReason) ?? "Read completed and connection closed. The ECM will be read again before experimental programming.";
                    // The adapter and speed are stored only after an error-free read.
                    if (outcome.Error == null) Remember(selected, speed);
                } else {
                    // The session ran to its end: drop the stale read so a finished or failed session cannot be chased by a second one.
                    var areaWritten = FlashImage.AreaLabel(selection);
                    target = null; ecmInfo = null; ready.Checked = false;
                    // EDC7 modules get their own completion text. Other modules report the
                    // acknowledged areas and the completed TP.
                    state.Text = outcome.Error ?? (selectedImage.Module.Name == "EDC7" ? "EDC7: " + areaWritten + " acknowledged; parameters restored and read back. Verify the ECM and engine operation on the vehicle." : "Received acknowledgement for " + areaWritten + " and completed TP. Verify the ECM and engine operation on the vehicle.");
                    identity.Text = outcome.Target == null ? "Session finished. Previous identity data cannot authorize another session. Read the ECM again before continuing." :
                        "Post-session read: " + (outcome.Target.Calibration ?? "code unavailable") + "  /  " + (outcome.Target.Module ?? "unidentified") + "\nNAME: " + (outcome.Target.AddressNameHex ?? (outcome.Target.BindingNote != null ? "not broadcast — bound using Software ID and TP serial" : "unavailable")) + "    VIN: " + (outcome.Target.Vin ?? "unavailable") + "\nEngine-start verification and full flash readback are unconfirmed. Read the ECM again before another session.";
                    if (outcome.Result != null) Append(outcome.Result.Status + " / ACK " + outcome.Result.AcknowledgedBytes.ToString("N0") + " byte" + (outcome.Result.EcmSerialHex == null ? "" : " / serial " + outcome.Result.EcmSerialHex));
                    // The key-cycle notice is checked before the speed-switch notice. Either one
                    // replaces the success text only when there is no error.
                    if (outcome.Result != null && outcome.Result.KeyCycleRequired && outcome.Error == null) { state.Text = "Programming acknowledged. Please turn the ignition key OFF, then ON (TProg), before reading the ECM again."; identity.Text = "Turn the ignition key OFF/ON, then read the ECM again to verify."; }
                    else if (outcome.Result != null && outcome.Result.SpeedSwitched && outcome.Error == null) { state.Text = "Programming acknowledged at " + ConnectionLabel(speed) + ". The session ended at that speed — turn the ignition key OFF/ON, then read the ECM again at the normal speed to verify."; identity.Text = "Turn the ignition key OFF/ON, then read the ECM again (" + (TprogSpeed.IsAta(speed) ? "ATA (J1708)" : "J1939:Baud=250") + ") to verify."; }
                    // The recovery instructions are given only when an erase was attempted and the
                    // session then failed. An error-free session gets the operator-action note
                    // instead.
                    if ((outcome.Result != null && outcome.Result.EraseAttempted) && outcome.Error != null) Append("RECOVERY: maintain power and adapter connection; do not switch off the ignition yet. Export logs and read the ECM again. No software code may be returned. Select interrupted-session recovery and retry the same file; the app requires serial " + (outcome.Result.EcmSerialHex ?? "recorded in the session") + ".");
                    else if (outcome.Error == null) Append("OPERATOR ACTION: after the session closes, cycle the ignition according to the vehicle procedure, read the ECM again and verify operation. The app does not automatically reset the ECU.");
                }
                Append(state.Text);
            } catch (OperationCanceledException) {
                // A stopped read keeps no identity and clears the confirmation, so programming
                // needs a fresh read.
                target = null; ecmInfo = null; ready.Checked = false;
                identity.Text = "Identification stopped. No ECM identity was accepted.";
                state.Text = "Identification stopped after the read session ended. Identify again before normal programming.";
                Append(state.Text);
            } catch (Exception ex) { target = null; ready.Checked = false; state.Text = ex.Message; Append(ex.ToString()); }
            finally { busy = false; writing = false; cancellation.Dispose(); cancellation = null; RefreshButtons(); if (HostBusyChanged != null) HostBusyChanged(false); }
        }

        /// <summary>
        /// The last working adapter is kept in this file under root.
        /// </summary>
        string AdapterMemo { get { return Path.Combine(root, "adapter-cuoi.txt"); } }

        /// <summary>
        /// Writes "Api|DeviceId|protocol" as UTF-8 without a byte-order mark. Any I/O failure is
        /// ignored, so storing the memo cannot fail the read or connect.
        /// </summary>
        void Remember(VehicleAdapter a, string proto) {
            if (preview || a == null) return;
            try { Directory.CreateDirectory(root); File.WriteAllText(AdapterMemo, a.Api + "|" + a.DeviceId + "|" + proto, new System.Text.UTF8Encoding(false)); } catch { }
        }

        /// <summary>
        /// Returns the first applicable hint in priority order: preview, busy, no adapter,
        /// activation, no image, no areas, no target, blocked target, ready.
        /// </summary>
        string Readiness() {
            if (preview) return "Preview mode — adapter access disabled.";
            if (busy) return connecting ? "Checking the adapter and reading ECM identity. Select Stop reading to cancel." : (writing ? "Programming — maintain power and cable connection. Do not close the app." : "Reading ECM…");
            if (adapter.Items.Count == 0) return "No J1939 adapter found. Install the manufacturer's x86 RP1210 driver, then select Rescan drivers.";
            if (!activated) return "Activate Mirovia before connecting or reading the ECM.";
            // With no usable plan, the text depends on whether the file was recognised and whether
            // TProg bytes or a build error exist.
            if (image == null) return recognition != null
                ? (tprogBytes == null ? "This file supports identification only. You can still select Connect to inspect the vehicle ECM." : (tprogError ?? "Select the ECM type from the ECM label (ECM / module) to build the TProg programming plan."))
                : "Select Connect to check the adapter and ECM without a file. To program, select a file in step 1.";
            if (AreaSelection().Length == 0) return "Select program areas PA / STR / CAL.";
            if (target == null) return ready.Checked ? "Select Program. The app reads the ECM first and stops if it does not match the file." : "Tick the confirmation, then select Program. The ECM is read first.";
            if (target.WriteBlockReason != null) return "Programming unavailable: " + target.WriteBlockReason;
            return "ECM matches the file. Tick the confirmation and select Program (" + FlashImage.AreaLabel(AreaSelection()) + ").";
        }

        /// <summary>
        /// Can be called from any thread. Exceptions from BeginInvoke are discarded, so a late
        /// status update cannot throw into the caller.
        /// </summary>
        void Status(string text) {
            try { BeginInvoke(new Action(delegate { if (!IsDisposed) state.Text = text; })); } catch { }
        }

        /// <summary>
        /// Probes adapters and reads identity without needing a file. It shares busy, cancellation
        /// and the host notifications with Start.
        /// </summary>
        async System.Threading.Tasks.Task Connect() {
            if (busy || preview || adapter.SelectedItem == null) return;
            if (HostPermission != null && !HostPermission()) { state.Text = "The host has not granted adapter access. Reopen this tab with a valid licence."; return; }
            if (!activated) {
                state.Text = "Activate Mirovia, then select Connect.";
                identity.Text = "Activation is required to connect (machine code " + Activation.MachineCodeDisplay + "). File identification and simulation remain available.";
                return;
            }
            var requested = (VehicleAdapter)adapter.SelectedItem;
            var speed = (string)protocol.SelectedItem;
            // ProbeOrder receives the requested adapter together with every listed adapter and
            // decides the order in which they are tried.
            var candidates = VehicleAdapter.ProbeOrder(requested, System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<VehicleAdapter>(adapter.Items)));
            InvalidateTarget();
            busy = true; connecting = true; cancellation = new System.Threading.CancellationTokenSource(); progress.Value = 0; RefreshButtons();
            if (HostBusyChanged != null) HostBusyChanged(true);
            state.Text = "Checking " + requested.Name + " · " + speed + "…";
            identity.Text = "Opening the adapter and reading ECM identity; no file is required…";
            try {
                // The token is copied into a local because finally disposes and nulls the
                // cancellation field while the background delegate may still hold the token.
                var token = cancellation.Token;
                var outcome = await System.Threading.Tasks.Task.Run(delegate { return RunConnect(candidates, speed, token); });
                sessionFolder = outcome.Folder;
                logPath.Text = outcome.Folder;
                foreach (var line in outcome.Log) Append(line);
                if (outcome.Adapter != null) {
                    // The UI is switched to whichever adapter and protocol actually answered.
                    if (adapter.SelectedItem != outcome.Adapter) adapter.SelectedItem = outcome.Adapter;
                    if (!String.Equals((string)protocol.SelectedItem, outcome.Protocol, StringComparison.Ordinal)) protocol.SelectedItem = outcome.Protocol;
                    // A cancelled bus session is not stored as the remembered adapter.
                    if (outcome.Bus != null && !outcome.Bus.Cancelled) Remember(outcome.Adapter, outcome.Protocol);
                }
                string summary;
                identity.Text = ConnectSummary(outcome, out summary);
                state.Text = summary;
                Append(summary);
            } catch (Exception ex) {
                state.Text = ex.Message;
                identity.Text = "Connection failed: " + Short(ex.Message, 110);
                Append(ex.ToString());
            } finally {
                busy = false; connecting = false; cancellation.Dispose(); cancellation = null;
                RefreshButtons();
                if (HostBusyChanged != null) HostBusyChanged(false);
            }
        }

        /// <summary>
        /// Runs on a pool thread. Candidates are tried in order until one succeeds, the operator
        /// stops, or a real failure occurs. Every attempt is recorded in one journal.
        /// </summary>
        ConnectOutcome RunConnect(VehicleAdapter[] candidates, string speed, System.Threading.CancellationToken ct) {
            var c = new ConnectOutcome();
            var probes = new List<object>();
            using (var journal = new VehicleJournal(root)) {
                c.Folder = journal.Folder;
                // The journal folder is posted to the UI right away, so the log path is visible
                // while probing continues.
                BeginInvoke(new Action(delegate { sessionFolder = journal.Folder; logPath.Text = journal.Folder; }));
                foreach (var candidate in candidates) {
                    // Cancellation is checked only between candidates. A single TryConnect call
                    // receives the token itself.
                    if (ct.IsCancellationRequested) { c.Stop = "Stopped at operator request."; break; }
                    var err = TryConnect(candidate, speed, journal, ct, c, probes);
                    // RP1210 code 136 on a non-J1939 speed gets one retry of the same adapter at
                    // plain "J1939".
                    if (err == 136 && speed != "J1939" && c.Stop == null) err = TryConnect(candidate, "J1939", journal, ct, c, probes);
                    // Code 0 means connected. A stop reason set by TryConnect also ends the loop.
                    if (err == 0 || c.Stop != null) break;
                    // -2 or a no-hardware code moves on to the next candidate. Any other code
                    // stops the search with the last failure text or the raw code.
                    if (err == -2 || Rp1210Codes.NoHardware(err)) continue;
                    c.Stop = c.LastFailure ?? ("RP1210 code " + err);
                    break;
                }
                // connect.json always records WroteEcu and ResetEcu as false, because this path
                // only identifies.
                journal.Save("connect.json", new { Version, RequestedAt = DateTime.UtcNow.ToString("o"), Mode = "connect-identify", RequestedSpeed = speed,
                    Candidates = Array.ConvertAll(candidates, delegate(VehicleAdapter c2) { return c2.ToString(); }),
                    Probes = probes, Adapter = c.Adapter == null ? null : c.Adapter.ToString(), Protocol = c.Protocol, Bus = c.Bus, StopReason = c.Stop, Error = c.Error, WroteEcu = false, ResetEcu = false });
            }
            return c;
        }
    }
}
