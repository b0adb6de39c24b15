/*
 * Handles the file, adapter, licence and recovery side of the vehicle test form; every step
 * reports to the timestamped log through Append. Loading a file (plain, or a password-protected
 * ZIP read into memory) clears the old state first. It then fills `recognition` and either builds
 * a flash `image` or keeps the bytes for the Tprog-profile route. Scanning adapters or loading a
 * file clears `target`, so an ECM read must come before ApplyRecovery and BuildConfirmation can
 * act. Those two combine `image`, `target`, the area checkboxes and an interrupted-session note
 * kept as JSON under `root` into the operator's confirmation and its warnings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using MelviRo.Lic;
using Preflight = MelviRo.Standalone.Preflight;

namespace MelviRo.Maxxforce.Renrimex
{
    sealed partial class VehicleTestForm
    {
        /// <summary>
        /// Checks an activation token against the licensing server on a background thread and sends
        /// the outcome back to the UI thread. The apply button is disabled before the thread
        /// starts, so the operator cannot start a second check while one is running.
        /// </summary>
        private void ThuTokenMirovia(string token)
        {
            // Falls back to a fixed server address when MiroviaLic.Server is empty. The same `sv`
            // is later saved with the token, so the token stays paired with the server that
            // accepted it.
            string sv = MiroviaLic.Server.Length > 0 ? MiroviaLic.Server : "https://licensing.example";
            activationApply.Enabled = false;
            activationState.Text = "Checking " + sv + "…";
            new System.Threading.Thread(delegate()
            {
                // `xuong` and `loi` are filled by Kiem as out parameters. They are captured by the
                // UI delegate, so they are read only after the check has finished.
                string xuong, loi;
                MiroviaKq kq = MiroviaLic.Kiem(sv, token, out xuong, out loi);
                try {
                    // Kết quả về sau khi người ta có thể đã đóng form hoặc form đã hủy –
                    // bọc cả dòng: ném ngoại lệ trên luồng nền sẽ sập cả ứng dụng Mirovia.
                    this.BeginInvoke((Action)delegate()
                    {
                        // Three outcomes. Ok saves the token and shows `xuong` when it is
                        // non-empty; TuChoi shows the server's message in `loi`; any other result
                        // keeps the token unsaved and shows the server name with `loi`.
                        if (kq == MiroviaKq.Ok)
                        {
                            try
                            {
                                // Saving can throw (for example, settings not writable). The inner
                                // catch turns that into a log line, so the RefreshActivation call
                                // below still runs.
                                MelviRo.Lic.MiroviaLic.LuuToken(sv, token);
                                MelviRo.Lic.MiroviaLic.Xuong = xuong;
                                activationBox.Clear();
                                Append("Activated through Mirovia" + (xuong.Length > 0 ? " — " + xuong : "") + ".");
                            }
                            catch (Exception ex) { Append("The server accepted the code, but settings could not be saved: " + ex.Message); }
                        }
                        else if (kq == MiroviaKq.TuChoi)
                            Append("Mirovia: " + loi);
                        else Append("Mã không khớp máy này (đường offline), và chưa hỏi được " + sv + " (" + loi + "). Mã CHƯA lưu — kiểm tra lại mã, hoặc thử lại khi có mạng.");
                        // Runs for every outcome, so the activation label and buttons always
                        // reflect HostPermission after a check.
                        RefreshActivation(true);
                    });
                } catch { }
            }) { IsBackground = true }.Start();
        }
        /// <summary>
        /// Activation status is taken only from the HostPermission delegate; a null delegate counts
        /// as not activated. Both the token box and its apply button are hidden whatever the
        /// result.
        /// </summary>
        private void RefreshActivation(bool interactive)
        {
            activated = HostPermission != null && HostPermission();
            activationBox.Visible = activationApply.Visible = false;
            activationState.Text = activated ? "Licensed through Mirovia" : "Activate the Mirovia application before connecting.";
            if (interactive)
            {
                // Button state is refreshed only for interactive calls, which lets callers update
                // the label alone during setup.
                RefreshButtons();
            }
        }
        /// <summary>
        /// Shared styling for the form's action buttons: fills its layout cell, flat white, 39 px
        /// high, and wires Click to the given action.
        /// </summary>
        static void Button(Button button, string text, Action action)
        {
            button.Text = text; button.Dock = DockStyle.Fill; button.FlatStyle = FlatStyle.Flat;
            button.BackColor = Color.White; button.Height = 39; button.Click += delegate { action(); };
        }
        /// <summary>
        /// Ignored while a session is busy, because it clears the adapter list and the ECM target.
        /// </summary>
        void Scan()
        {
            if (busy) return;
            adapter.Items.Clear();
            string[] diagnostics;
            foreach (VehicleAdapter item in VehicleAdapter.Scan(out diagnostics)) adapter.Items.Add(item);
            int selected = 0;
            string wanted = null;
            try
            {
                // The memo is one line in the form `api|deviceId|protocol`. A missing file gives
                // an empty array, and any other field count skips the lookup, so the first adapter
                // stays selected.
                string[] remembered = File.Exists(AdapterMemo) ? File.ReadAllText(AdapterMemo).Trim().Split('|') : new string[0];
                if (remembered.Length == 3)
                    for (int i = 0; i < adapter.Items.Count; i++)
                    {
                        VehicleAdapter candidate = (VehicleAdapter)adapter.Items[i];
                        // The API name matches case-insensitively and the device id as text. The
                        // first match wins and also supplies the remembered protocol.
                        if (candidate.Api.Equals(remembered[0], StringComparison.OrdinalIgnoreCase) &&
                            candidate.DeviceId.ToString() == remembered[1]) { selected = i; wanted = remembered[2]; break; }
                    }
            }
            catch { }
            if (adapter.Items.Count > 0) adapter.SelectedIndex = selected;
            // The remembered protocol is applied only if it is still one of the listed options.
            if (wanted != null && protocol.Items.Contains(wanted)) protocol.SelectedItem = wanted;
            Append("Found: " + adapter.Items.Count + " J1939 configurations with valid x86 DLLs" +
                (wanted != null ? "; selected the previously connected adapter" : "") + ". Select Connect to check the adapter; no file is required.");
            foreach (string diagnostic in diagnostics) Append(diagnostic);
            // A new adapter list makes any earlier ECM read stale, so the target is cleared.
            InvalidateTarget();
        }
        void InvalidateTarget()
        {
            // Clears the read ECM data, the operator's confirmation tick and the recovery choice
            // together, so none of them can carry over to a different file or adapter.
            target = null; ecmInfo = null; ready.Checked = false; SetRecovery(false);
            identity.Text = "The ECM has not been read with the current file and adapter.";
            RefreshButtons();
        }
        void SetRecovery(bool on)
        {
            // Returns early when nothing changes. Otherwise `syncingRecovery` is true only while
            // Checked is being set, and the finally block clears it even if the assignment throws.
            if (recovery.Checked == on) return;
            syncingRecovery = true;
            try { recovery.Checked = on; } finally { syncingRecovery = false; }
        }
        /// <summary>
        /// The note lives under `root` with a fixed file name, so only one interrupted session is
        /// remembered per computer.
        /// </summary>
        string RecoveryNotePath { get { return Path.Combine(root, "hop-do-dang.json"); } }
        /// <summary>
        /// Returns null both when no note exists and when the file cannot be read or deserialised.
        /// Callers therefore treat a damaged note the same as no serial at all.
        /// </summary>
        internal RecoveryNote LoadRecoveryNote()
        {
            try
            {
                return File.Exists(RecoveryNotePath)
                    ? new JavaScriptSerializer().Deserialize<RecoveryNote>(File.ReadAllText(RecoveryNotePath))
                    : null;
            }
            catch { return null; }
        }
        /// <summary>
        /// Creates `root` if needed and writes the note as UTF-8 without a byte order mark. Any
        /// failure is reported as false instead of an exception.
        /// </summary>
        bool SaveRecoveryNote(RecoveryNote note)
        {
            try
            {
                Directory.CreateDirectory(root);
                File.WriteAllText(RecoveryNotePath, new JavaScriptSerializer().Serialize(note), new UTF8Encoding(false));
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Deleting a note that is absent, or one that cannot be deleted, is silently ignored.
        /// </summary>
        void ClearRecoveryNote()
        {
            try { if (File.Exists(RecoveryNotePath)) File.Delete(RecoveryNotePath); }
            catch { }
        }
        // Phục hồi chỉ áp dụng cho ECM 0x00 — không bao giờ cho EDC7.
        bool RecoveryPossible
        {
            // Recovery also needs a classic (non-Tprog) module and a read target that reported no
            // calibration code. Example: an ECM at source address 0 that answered with an empty
            // Calibration qualifies, but the same ECM returning a code does not.
            get { return image != null
                && image.Module.Name != "EDC7"
                && image.Module.Tprog == null
                && target != null && string.IsNullOrEmpty(target.Calibration)
                && target.SourceAddress == 0; }
        }
        void ApplyRecovery()
        {
            // Needs both a read ECM and a loaded file; otherwise nothing changes.
            if (target == null || image == null) return;
            RecoveryNote note = LoadRecoveryNote();
            // Recovery takes effect only if the operator ticked it and the conditions in
            // RecoveryPossible still hold. The serial comes from the saved note and is null when
            // there is no note.
            target.Recovery = recovery.Checked && RecoveryPossible;
            target.RecoverySerialHex = target.Recovery ? (note != null ? note.SerialHex : null) : null;
            // Recomputed after Recovery and RecoverySerialHex are set, so Check sees the final
            // target state.
            target.WriteBlockReason = VehicleTarget.Check(target, image);
            if (target.Recovery)
                Append("Interrupted-session recovery: " + (note != null
                        ? "bound to serial " + note.SerialHex + " from failed session " + note.Utc + " (file " + note.Calibration + ")"
                        : "NO failed-session serial is available on this computer — select only after verifying the exact ECM") +
                    ". Software ID and missing-RPM checks are bypassed; nonzero RPM, invalid NAME and file SHA checks remain." +
                    (target.WriteBlockReason == null ? "" : " Still blocked: " + target.WriteBlockReason));
            // Shows the block reason when there is one, otherwise the recovery prompt. When
            // neither applies, the existing identity text is kept.
            identity.Text = target.WriteBlockReason ?? (target.Recovery ? "Interrupted ECM — recovery uses its serial" +
                (target.RecoverySerialHex != null ? " " + target.RecoverySerialHex : " (no serial is available for comparison)") + ". Check the confirmation, then select Program." : identity.Text);
        }
        /// <summary>
        /// Walks up the Parent chain to the outermost control so that dialogs get the top-level
        /// window as owner even when this form is embedded.
        /// </summary>
        IWin32Window DialogOwner()
        {
            Control w = this; while (w.Parent != null) w = w.Parent; return w;
        }
        /// <summary>
        /// Builds the operator confirmation from the adapter, protocol, file, read target and
        /// chosen areas. `t` and `a` may be null, which yields null fields and extra warnings
        /// instead of an exception.
        /// </summary>
        internal FlashConfirmation BuildConfirmation(VehicleAdapter a, string proto, FlashImage img, VehicleTarget t, string[] selection)
        {
            // A non-null Tprog profile selects the Tprog wording for code, target and checksum.
            // Null means the classic or EDC7 route.
            TprogProfile tp = img.Module.Tprog;
            // FileName is `zipname / entryname` when the image came from an archive (ArchiveSha256
            // set). Otherwise it is just the input name.
            var c = new FlashConfirmation
            {
                FileName = img.ArchiveSha256 == null ? img.InputName : Path.GetFileName(img.SourcePath) + " / " + img.InputName,
                Code = tp != null ? tp.ConfirmToken : img.Recognition.CalibrationCode,
                CodeCaption = tp != null ? "Loại ECM (TProg)" : null,
                Target = tp != null
                    ? (tp.Uds ? "ACM 0x55 (CAN, UDS PGN 0xDA00)" :
                       (img.TprogAta ? "MID 0x" + tp.Mid.ToString("X2") + (proto == "ATAHS" ? " (ATAHS / J1708)" : " (ATA / J1708)") :
                        "ECM 0x" + tp.Address.ToString("X2") + (proto == "J1939:Baud=1000" ? " (CAN 1M, PGN 0x" : " (CAN, PGN 0x") + tp.Pgn.ToString("X4") + ")"))
                    : img.Module.Name == "EDC7" ? "ECM 0x12" : "ECM 0x00",
                ChecksumSummary = tp != null ? (img.TprogCrc ?? "TProg không kiểm checksum cho " + tp.Name + " — ECM tự báo nếu sai") :
                    (img.Checksum == null ? "not applicable to this profile (EDC7)" : img.Checksum.Summary),
                ChecksumOk = tp != null || img.Checksum == null || img.Checksum.AllOk,
                EcmCode = t == null ? null : t.Calibration,
                EcmModule = t == null ? null : t.Module,
                BindingNote = t == null ? null : t.BindingNote,
                Recovery = t != null && t.Recovery,
                RecoverySerialHex = t == null ? null : t.RecoverySerialHex,
                Areas = FlashImage.AreaLabel(selection),
                BatteryVolts = t == null ? null : t.BatteryVolts,
                Adapter = a == null ? null : a.Name,
                Protocol = proto
            };
            // Warnings are collected in order and shown to the operator. The first one, about the
            // ECM type, is always present.
            List<string> w = new List<string>();
            w.Add("ECM type selected: " + (SelectedEcmType ?? "none") + " · file: "
                + (EcmTypeOf(img.Module.Name) ?? img.Module.Name) + " (" + img.Module.Name + ")"
                + (c.Recovery || t == null || t.Calibration == null ? " — the ECM does not report its code: the ECM type is checked ONLY against your selection. Verify the label on the ECM." : "."));
            if (tp != null)
            {
                w.Add("NEW ROUTE: " + tp.Name + " is programmed with the TProg 4.11 profile over " + ConnectionLabel(proto) + ". This app has NOT yet programmed this ECM type on a real ECM — bench-test before customer vehicles.");
                if (tp.Uds)
                    w.Add("ACM (UDS): the app erases and writes the three STR ranges 0x1080–0x3FFF, 0x4100–0xFFFF, 0x40000–0x2FFFFF WHOLE (gaps 0xFF) from the HEX file, as TProg 4.11. Security key 27 06 follows TProg; RenriMex derives a different key — if the ACM answers invalidKey (0x35) the session stops BEFORE erase.");
                if (proto == "J1939:Baud=1000")
                    w.Add("SPEED SWITCH: after the ECM accepts 6C 0A at 250K, the app closes the adapter, waits 5 s and reopens it at J1939:Baud=1000 (TProg 4.11). Use 1M only with the ECM on its own bus (bench) — other modules stay at 250K. Not yet tested on a real ECM / adapter.");
                if (proto == "ATAHS")
                    w.Add("SPEED SWITCH: ATAHS — " + (TprogSpeed.NativeAtahs(a == null ? null : a.Api)
                        ? "the adapter opens ATAHS itself (TProg 4.11, " + (a == null ? null : a.Api) + ")"
                        : "after the ECM accepts 6C 7D the app sends RP1210 command 305 {00 06} to the adapter (TProg 4.11)")
                        + ". Not yet tested on a real ECM / adapter; if the adapter refuses, the session stops before erase." +
                        (img.Module.Tprog.Mid == 143 ? " IDM2: TProg does not quiet the engine ECM (MID 128) on ATAHS." : ""));
                // NameMismatch is set both for a Tprog BIN lacking its own name and for the
                // classic filename-code mismatch below.
                if (!img.TprogNameOk)
                {
                    c.NameMismatch = true;
                    w.Add("The BIN does not contain its own file name " + img.TprogBinName +
                        " (TProg: \"PID240 does not match BIN file name. Continue?\"). Verify that this is the correct file.");
                }
                if (t != null && t.Calibration != null)
                    w.Add("The ECM reports " + t.Calibration + (t.SoftwareId != null ? " / SW " + t.SoftwareId : "") +
                        " — the app cannot compare it with a TProg-style file. Verify the file belongs to this ECM.");
                // A missing RPM reading, including having no target at all, becomes a warning
                // instead of a block.
                if (t == null || t.Rpm == null)
                    w.Add("Engine speed was not reported by the ECM. Verify the engine is OFF; the ECM rejects programming while running (TP status 3).");
            }
            else
            {
                // The code pattern runs on the upper-cased file name without extension. Example:
                // "pbl6xwr3.bin" is tested as "PBL6XWR3" against the code read from the contents.
                Match nameCode = NameCode.Match(Path.GetFileNameWithoutExtension(img.InputName).ToUpperInvariant());
                if (nameCode.Success && nameCode.Value != c.Code)
                {
                    c.NameMismatch = true;
                    w.Add("The filename contains code " + nameCode.Value + " but its contents identify " + c.Code + " — verify that you selected the correct file.");
                }
                else if (!nameCode.Success)
                    w.Add("The filename contains no calibration code; code " + c.Code + " was read from the file contents.");
            }
            // A known voltage below FlashConfirmForm.BatteryWarnVolts gives a warning formatted to
            // two decimals. An unknown voltage gets its own warning, and a sufficient one adds
            // nothing.
            if (c.BatteryVolts != null && c.BatteryVolts < FlashConfirmForm.BatteryWarnVolts) w.Add("Battery " + c.BatteryVolts.Value.ToString("0.00") + " V is below " + FlashConfirmForm.BatteryWarnVolts.ToString("0.0") + " V — connect a suitable power supply before programming. A voltage drop can damage the ECM.");
            else if (c.BatteryVolts == null) w.Add("Battery voltage (PGN 65271) is unavailable — verify the power supply before programming.");
            // The parse preview is added only when its checkbox is both ticked and enabled.
            if (parse.Checked && parse.Enabled) w.AddRange(ParsePreview(img));
            string sidecar = SidecarWarning(img);
            if (sidecar != null) w.Add(sidecar);
            if (c.Recovery) w.Add(c.RecoverySerialHex != null
                ? "Recovery: the app stops before erasing if the ECM serial differs from " + c.RecoverySerialHex + "."
                : "Recovery has NO reference serial. The operator must verify the exact ECM and file.");
            // A partial selection lists the skipped areas, computed as the image's area names
            // minus the selection. Example: with PA, STR and CAL available and only STR, CAL
            // chosen, PA is named as skipped.
            if (selection.Length < img.Areas.Length)
                w.Add("Program only " + c.Areas + ", skip " +
                    FlashImage.AreaLabel(System.Linq.Enumerable.Except(img.AreaNames, selection)) +
                    " — the operator must determine whether partial programming is suitable for this ECM.");
            c.Warnings = w.ToArray();
            return c;
        }
        /// <summary>
        /// The first filter entry accepts all supported types at once. Any confirmed file goes
        /// through the ZIP-password handling.
        /// </summary>
        void Pick()
        {
            using (var dialog = new OpenFileDialog
            {
                Filter = "BIN / NAV / HEX / ZIP|*.bin;*.nav;*.hex;*.zip|BIN File (*.bin)|*.bin|NAV (*.nav)|*.nav|HEX File (*.hex)|*.hex|ZIP (*.zip)|*.zip|All files (*.*)|*.*",
                CheckFileExists = true
            })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    LoadAskingZipPassword(dialog.FileName);
        }
        /// <summary>
        /// Retries the last ZIP with whatever password is currently typed. selectedZipPath survives
        /// a failed password because LoadFile sets it before reading.
        /// </summary>
        void OpenSelectedZip() { if (!busy && !preview && selectedZipPath != null) LoadAskingZipPassword(selectedZipPath); }
        // Mật khẩu là dữ liệu thuộc phiên chọn file, không phải thiết đặt bền. Nếu không có mật khẩu,
        // xử lý continue và thông báo nghiệp vụ; nếu sai mật khẩu, giữ đúng file ZIP và bắt nhập lại.
        internal void LoadAskingZipPassword(string path)
        {
            // Refuses to change files during a session or preview instead of throwing.
            if (busy || preview) return;
            try { LoadFile(path); }
            catch (Preflight.PreflightException ex) when (
                string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase) &&
                (ex.Code == "PasswordRequired" || ex.Code == "InvalidZipOrPassword"))
            {
                // Only ZIP password errors reach this branch, through the exception filter. The
                // form stays on the password field so the operator can retry.
                file.Text = Path.GetFileName(path) + "\nZIP password required";
                state.Text = ex.Code == "PasswordRequired"
                    ? "Enter the ZIP password below, then click Open ZIP or press Enter."
                    : "Wrong password or damaged ZIP. Check the password, then click Open ZIP to retry.";
                Append(state.Text);
                RefreshButtons();
                zipPassword.Focus();
            }
            catch (Exception ex) { state.Text = ex.Message; Append(ex.Message); }
        }
        /// <summary>
        /// Resets every piece of state derived from the previous file before reading, so a failed
        /// load cannot leave an old image or target active.
        /// </summary>
        internal void LoadFile(string path)
        {
            if (busy) throw new InvalidOperationException("Wait for the current session to finish before changing files.");
            // Stored as a full path before the read, so that OpenSelectedZip can retry this
            // archive after a password failure.
            selectedZipPath = string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase) ? Path.GetFullPath(path) : null;
            mxFileInspection = null;
            mxCheckedPayload = null;
            // Mỗi lần nạp file phải đặt trạng thái khả dụng lại từ hồ sơ mới.
            image = null; recognition = null;
            ForgetTprogSource();
            RenderRecognition();
            InvalidateTarget();
            detail.Clear();
            file.Text = "Reading file…";
            state.Text = "No eligible file has been selected.";
            try
            {
                bool zip = string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase);
                // Reads a single image entry from the archive with the typed password, capped at
                // 32 MiB (33554432 bytes). The bytes stay in memory and no extracted file is
                // written.
                Preflight.ZipImageData zipped = zip ? Preflight.PreflightValidator.ReadSingleZipImage(path, zipPassword.Text, 33554432L) : null;
                recognition = zip ? FileRecognizer.InspectBytes(path, zipped.Bytes, Path.GetFileName(zipped.EntryName), false) : FileRecognizer.Inspect(path);
                InspectClassicFile(path, zip ? zipped.Bytes : null);
                file.Text = Path.GetFileName(path) + (zip ? " / " + Path.GetFileName(zipped.EntryName) : "") + "\n" + (recognition.CalibrationCode ?? "Code unknown") + "  ·  " + (recognition.HardwareFamily ?? recognition.RenrimexModule ?? "ECM unknown");
                if (zip) Append("ZIP: " + Path.GetFileName(path) + " / " + zipped.EntryName + ". Password and CRC verified; data remains in memory and the password is not saved.");
                Append("ECM / engine: " + (recognition.HardwareFamily ?? recognition.RenrimexModule ?? "Unknown") + " / " + (recognition.EngineApplication ?? "Application unknown"));
                Append("Module V4.11: " + (recognition.ReferenceModule ?? "Unknown"));
                // Sizes are shown both as exact bytes and in MiB to three decimals. Example:
                // 1,500,000 bytes gives "1.431 MiB".
                Append("File type: " + recognition.FileKind + " | " + recognition.File.Bytes.ToString("N0") + " byte (" + (recognition.File.Bytes / 1048576.0).ToString("0.###") + " MiB)");
                Append("Source: " + recognition.FileOrigin);
                Append("Parameters: " + recognition.ParameterInfo);
                Append("Result: " + recognition.Message);
                Append("SHA-256: " + recognition.File.SHA256);
                if (recognition.MemoryBlocks != null)
                    foreach (RecognizedBlock block in recognition.MemoryBlocks)
                        Append("0x" + block.Offset.ToString("X6") + "–0x" + (block.Offset + block.Bytes - 1).ToString("X6") + "  " + block.Kind);
                foreach (string line in recognition.Evidence) Append(line);
                foreach (string line in recognition.Warnings) Append(line);
                // A flash image is built only when a module is suggested and it is EDC7 or has a
                // profile in the current NavCatalog. Otherwise the file goes to the Tprog or
                // identification-only branch below.
                if (recognition.SuggestedModule != null && (recognition.RenrimexModule == "EDC7" ||
                    System.Linq.Enumerable.Any(NavCatalog.Current.Profiles, p => p.Name == recognition.RenrimexModule)))
                {
                    try
                    {
                        // SHA đã có trong Recognition ở trên — truyền vào để KHÔNG băm toàn bộ file lần nữa khi tải.
                        image = zip ? FlashImage.Create(Path.GetFullPath(path), zipped.Bytes)
                                    : FlashImage.Load(path, recognition.File.SHA256);
                        // Binds the archive data to the image so that the ZIP source is carried
                        // with it.
                        if (zip && image != null) image.BindZip(zipped);
                    }
                    catch (InvalidDataException ex) { Append("Session unavailable: " + ex.Message); }
                }
                if (image != null)
                {
                    // Logs, per planned area, its segment count and total length in bytes.
                    foreach (PlannedArea area in image.Areas) Append(area.Definition.Name + ": " + area.Segments.Length + " areas, " + area.Segments.Sum(s => s.Length).ToString("N0") + " byte");
                    state.Text = image.Module.Name == "EDC7" ? "EDC7: read ECM and back up PP → confirm → PA / STR / CAL → restore and verify PP. Experimental; hardware compatibility is unverified." :
                        "An experimental STR + CAL route is available. Hardware compatibility is unverified; parameter backup/restore is unavailable. Select the adapter, then Read ECM.";
                }
                else
                {
                    string routeBlock = TprogRouteBlock(recognition);
                    // Tprog source bytes are kept only when TprogRouteBlock finds no reason to
                    // block. For a plain file they are re-read through ReadImage, which applies
                    // the 32 MiB cap.
                    if (routeBlock == null) KeepTprogSource(path, zip ? zipped : null, zip ? zipped.Bytes : ReadImage(path));
                    state.Text = routeBlock != null
                        ? "IDENTIFICATION ONLY — " + routeBlock
                        : "No RenriMex content plan. Select the ECM type from the ECM label (ECM / module): Classic builds the TProg 4.11 plan for that type.";
                    identity.Text = routeBlock != null
                        ? "File identified above. This version has no ECM read/write route for this file."
                        : "TProg-style route: choose the ECM type and Connection (CAN / ATA) first.";
                }
            }
            catch
            {
                // On any failure the partial results are dropped and the exception is rethrown for
                // LoadAskingZipPassword to report.
                image = null; recognition = null; ForgetTprogSource();
                file.Text = "Cannot read the file. Select it again.";
                throw;
            }
            finally
            {
                // Runs on both success and failure: rebuilds the Tprog plan if bytes were kept,
                // resets the area boxes and labels, and scrolls the log to its top.
                if (tprogBytes != null) RebuildTprog(false);
                SyncAreaBoxes(); RenderRecognition();
                RefreshButtons(); detail.SelectionStart = 0; detail.SelectionLength = 0; detail.ScrollToCaret();
            }
            // Reached only when loading succeeded, because the catch above rethrows.
            OfferClassicCorrection(false);
        }
        /// <summary>
        /// Reads a whole file into memory and refuses empty files and files over 32 MiB.
        /// </summary>
        internal static byte[] ReadImage(string path)
        {
            using (var stream = new FileStream(Path.GetFullPath(path), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length < 1 || stream.Length > 33554432L) throw new InvalidDataException("Chỉ đọc ảnh nhớ tối đa 32 MB.");
                byte[] bytes = new byte[(int)stream.Length];
                int offset = 0, read;
                while (offset < bytes.Length && (read = stream.Read(bytes, offset, bytes.Length - offset)) > 0) offset += read;
                // A short read means the file shrank while it was being read; this is reported
                // instead of returning a partly zero buffer.
                if (offset != bytes.Length) throw new EndOfStreamException();
                return bytes;
            }
        }
        void SyncAreaBoxes()
        {
            // The `syncingAreas` flag stays true while the boxes are changed here and is cleared
            // in finally.
            syncingAreas = true;
            try
            {
                // Box order must match FlashImage.AreaOrder, because index i links box i to area
                // name AreaOrder[i].
                CheckBox[] boxes = { areaPa, areaStr, areaCal };
                for (int i = 0; i < boxes.Length; i++)
                {
                    bool available = image != null && image.Areas.Any(a => a.Definition.Name == FlashImage.AreaOrder[i]);
                    boxes[i].Enabled = available && !busy && !preview;
                    // Every area present in the image starts ticked. Boxes are locked while busy
                    // or previewing, and areas that are missing are unticked and disabled.
                    boxes[i].Checked = available;
                }
            } finally { syncingAreas = false; }
            UpdateReadyText();
        }
        /// <summary>
        /// Returns area names in AreaOrder order, and only for ticked boxes whose area exists in
        /// the current image; with no image the result is empty.
        /// </summary>
        string[] AreaSelection()
        {
            CheckBox[] boxes = { areaPa, areaStr, areaCal };
            var result = new List<string>();
            for (int i = 0; i < boxes.Length; i++)
                if (boxes[i].Checked && image != null && image.Areas.Any(a => a.Definition.Name == FlashImage.AreaOrder[i])) result.Add(FlashImage.AreaOrder[i]);
            return result.ToArray();
        }
        void UpdateReadyText()
        {
            string[] selected = AreaSelection();
            // Picks the confirmation text from four cases: no image, no areas selected, EDC7
            // (parameters preserved), or classic with or without recovery.
            ready.Text = image == null ? "Power is stable and the engine is OFF. I authorize experimental programming of STR + CAL on the exact ECM just identified."
                : selected.Length == 0 ? "No program areas selected. Select PA / STR / CAL before confirming."
                : ReadyPrefix + FlashImage.AreaLabel(selected) + (image.Module.Name == "EDC7" ? " and preserve the EDC7 parameters that were read."
                : recovery.Checked ? " on the interrupted ECM (TP serial recovery)." : " on the exact ECM just identified.");
        }
        void RenderRecognition()
        {
            // Each label has its own fallback text both when no file is recognised and when a
            // single field is unknown.
            recognizedCode.Text = recognition == null ? "No file selected" : recognition.CalibrationCode ?? "File code unknown";
            recognizedEcm.Text = recognition == null ? "Results appear here after selecting BIN / NAV / ZIP." : (recognition.HardwareFamily ?? recognition.RenrimexModule ?? "ECM unknown") + " / " + (recognition.EngineApplication ?? "Application unknown");
            recognizedModule.Text = recognition == null ? "Unknown" : recognition.ReferenceModule ?? "Unknown";
            recognizedKind.Text = recognition == null ? "—" : recognition.FileKind + "  |  " + recognition.File.Bytes.ToString("N0") + " byte (" + (recognition.File.Bytes / 1048576.0).ToString("0.###") + " MiB)";
            recognizedParameters.Text = (recognition == null ? null : recognition.ParameterInfo)
                ?? "Select a file to inspect parameter information. File identification does not require an adapter.";
        }
        void ShowModules()
        {
            // Modal reference window; the optional PrepareDialog hook lets the host style the
            // dialog before it is shown.
            using (var form = new Form { Text = "V4.11 module reference", Size = new Size(880, 780), StartPosition = FormStartPosition.CenterParent })
            {
                form.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                    Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10f), Text = ReferenceRecognizer.ModuleList() });
                if (MiroviaMaxxforceHost.PrepareDialog != null) MiroviaMaxxforceHost.PrepareDialog(form);
                form.ShowDialog(this);
            }
        }
        void ShowCodeLibrary()
        {
            using (var form = new Form { Text = "Calibration code library", Size = new Size(880, 780), StartPosition = FormStartPosition.CenterParent })
            {
                var output = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                    Dock = DockStyle.Fill, Font = new Font("Consolas", 10f) };
                // Input is upper-cased and limited to 16 characters before each lookup.
                var query = new TextBox { Dock = DockStyle.Top, Font = new Font("Segoe UI", 12f), CharacterCasing = CharacterCasing.Upper, MaxLength = 16 };
                var instruction = new Label { Dock = DockStyle.Top, Font = new Font("Segoe UI", 10f),
                    Text = "Type a calibration code (for example PBL6XWR3) or its first characters:", Height = 28, TextAlign = ContentAlignment.MiddleLeft };
                // Pre-fills the query with the file's code, then the read ECM's code, then an
                // empty string.
                string initial = (recognition != null ? recognition.CalibrationCode : null)
                    ?? (target != null ? target.Calibration ?? "" : "");
                query.TextChanged += delegate { output.Text = CodeLibrary.Lookup(query.Text); };
                // The Fill control is added first because docking runs in reverse order. This puts
                // the instruction at the top, the query below it and the output filling the rest.
                form.Controls.Add(output); form.Controls.Add(query); form.Controls.Add(instruction);
                query.Text = initial;
                // Setting Text to an empty string fires no TextChanged, so the first lookup is
                // also run directly.
                output.Text = CodeLibrary.Lookup(initial);
                form.Shown += delegate { query.Focus(); query.SelectAll(); };
                if (MiroviaMaxxforceHost.PrepareDialog != null) MiroviaMaxxforceHost.PrepareDialog(form);
                form.ShowDialog(this);
            }
        }
        /// <summary>
        /// Every log line gets a local HH:mm:ss timestamp and ends with a newline.
        /// </summary>
        void Append(string text)
        {
            detail.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + text + Environment.NewLine);
        }
    }
}
