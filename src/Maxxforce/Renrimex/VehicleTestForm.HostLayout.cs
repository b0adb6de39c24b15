/*
 * Builds a scrollable, scalable page on the supplied surface that replaces the form's first child
 * control and re-homes the form's existing controls into four cards: connection, file-versus-ECM
 * comparison, write actions and log. Most visible text and colour comes from delegates that read
 * form state (busy, target, image, recognition, checkboxes) when they are painted or refreshed,
 * not from values pushed in. A 250 ms timer polls that state and asks the status, compare and
 * progress widgets to repaint when something changed. Sizing is handled by one closure, `scale`,
 * which resize events and the host (through HostRescale) both call. Painting happens in `recolor`,
 * which hostRepaint calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MelviRo.FlashUi;

namespace MelviRo.Maxxforce.Renrimex
{
    internal sealed partial class VehicleTestForm
    {
        /// <summary>
        /// Expects the form's first child to be the layout being replaced. It should run once per
        /// surface, because every call adds another scroll panel, another set of event handlers and
        /// another timer.
        /// </summary>
        internal void ConfigureHostLayout(Control surface)
        {
            // Paired with the ResumeLayout(true) just before the first scale() call, so the whole
            // tree is built without intermediate layout passes.
            SuspendLayout();
            // Hidden and undocked rather than removed. Adding adapter, protocol, scan and the
            // other fields to new parents below moves them out of this container, because a
            // WinForms control has only one parent.
            Control legacy = Controls[0]; legacy.Visible = false; legacy.Dock = DockStyle.None;
            // The workspace and the paint handlers below resolve the palette from hBackground on
            // each call, so a background change shows up on the next paint without rebuilding
            // anything.
            Workspace ui = new Workspace(delegate { return Palette.For(hBackground); });
            Func<Palette> palette = delegate { return Palette.For(hBackground); };
            Panel scroll = new Panel { Name = "MaxxforceWorkspace", Dock = DockStyle.Fill, AutoScroll = true };
            TableLayoutPanel page = new TableLayoutPanel { Name = "MaxxforcePage", Dock = DockStyle.None, ColumnCount = 1, RowCount = 4, Margin = Padding.Empty };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // These starting heights are placeholders. scale() rewrites rows 0 to 2 from the
            // factor, and the last row, at 100 percent, gives the log whatever height is left.
            foreach (int height in new int[] { 90, 330, 76 }) page.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            scroll.Controls.Add(page);
            Card connCard = ui.Card("", ""); TableLayoutPanel conn = ui.Grid(5);
            conn.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Column 0 only absorbs slack. Columns 1 to 4 are rescaled in scale(), and column 4,
            // which holds the status block, is also clamped to 240 to 360 unscaled pixels based on
            // page width.
            foreach (int width in new int[] { 200, 44, 150, 330 }) conn.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, width));
            Label adapterLabel; Label protocolLabel; conn.Controls.Add(ui.Stack("ADAPTER", adapter, out adapterLabel), 0, 0);
            conn.Controls.Add(ui.Stack("PROTOCOL", protocol, out protocolLabel), 1, 0);
            scan.Text = "⟳"; conn.Controls.Add(scan, 2, 0);
            connect.Text = "Check adapter"; conn.Controls.Add(connect, 3, 0);
            StatusBlock status = new StatusBlock(ui); conn.Controls.Add(status, 4, 0);
            connCard.Controls.Add(conn);
            // The loop variable is copied into `current` so each DrawItem handler reads its own
            // combo box.
            foreach (ComboBox selector in new ComboBox[] { adapter, protocol }) { ComboBox current = selector;
                selector.FlatStyle = FlatStyle.Flat; selector.DrawMode = DrawMode.OwnerDrawFixed;
                selector.DrawItem += delegate(object sender, DrawItemEventArgs e) { Palette c = palette();
                    // The soft highlight is used only for the selected row in the dropdown list.
                    // The edit portion (ComboBoxEdit) always uses the input colour, so the closed
                    // box never looks highlighted.
                    using (SolidBrush br = new SolidBrush((e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0 ? c.Soft : c.Input)) e.Graphics.FillRectangle(br, e.Bounds);
                    // Index is -1 when the edit area draws with nothing selected, so the combo's
                    // own Text is drawn instead of an item.
                    string itemText = e.Index >= 0 ? current.GetItemText(current.Items[e.Index]) : current.Text;
                    TextRenderer.DrawText(e.Graphics, itemText, current.Font, e.Bounds, c.Text, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis); };
            }
            // Busy states take priority over ECM state. Among them, writing wins over connecting,
            // and connecting wins over reading. A read target with a null WriteBlockReason counts
            // as verified.
            status.Chip = delegate { return busy ? (writing ? "Programming" : connecting ? "Checking adapter" : "Reading ECM") : target == null ? "ECM not read" : (target.WriteBlockReason == null ? "ECM verified" : "ECM differs"); };
            // Tone codes used in this file: 0 neutral, 1 match or verified, 2 busy, 3 mismatch.
            // The compare rows below use the same numbers.
            status.Tone = delegate { return busy ? 2 : target == null ? 0 : (target.WriteBlockReason == null ? 1 : 3); };
            // The first failing step wins, in order: preview, busy, driver present, activation,
            // file loaded, areas ticked, then ECM match. For example, with activation done, an
            // image loaded, PA ticked, no ECM read yet and ready unticked, the result is "Next ▸
            // Tick confirmation, then Program ECM". When the ECM differs, the recovery hint
            // replaces the stop text only if RecoveryPossible is true and recovery is unticked.
            status.Next = delegate { return preview ? "Preview mode" : busy ? (writing ? "Programming — keep key ON, do not unplug" : "Reading ECM — keep key ON") : (adapter.Items.Count == 0 ? "Install the RP1210 driver, then ⟳" : (!activated ? "Activate Mirovia first" : (image == null ? (recognition == null ? "Next ▸ Select file" : "Identify only — no write route") : (AreaSelection().Length == 0 ? "Next ▸ Tick PA / STR / CAL" : (target == null || target.WriteBlockReason == null ? (ready.Checked ? "Ready ▸ Program ECM" : "Next ▸ Tick confirmation, then Program ECM") : (RecoveryPossible && !recovery.Checked ? "Next ▸ Tick interrupted-ECM recovery" : "Stopped ▸ ECM does not match")))))); };
            CompareCard compare = new CompareCard(ui); pick.Text = "Select file…"; FileTile tile = new FileTile(file, pick, ui); tile.Formats = "BIN · NAV · ZIP";
            TableLayoutPanel fileHead = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty };
            fileHead.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); fileHead.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150)); fileHead.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            InputFrame zipFrame = ui.Input(zipPassword); Workspace.Cue(zipPassword, "ZIP password"); fileHead.Controls.Add(tile, 0, 0); fileHead.Controls.Add(zipFrame, 1, 0); compare.FileHead.Controls.Add(fileHead);
            TableLayoutPanel ecmHead = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty };
            ecmHead.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); ecmHead.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130)); ecmHead.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120)); ecmHead.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            read.Text = "Read ECM"; cancelRead.Text = "Cancel"; ecmHead.Controls.Add(read, 1, 0); ecmHead.Controls.Add(cancelRead, 2, 0); compare.EcmHead.Controls.Add(ecmHead);
            // A case-insensitive, trimmed containment test in either direction, and false when
            // either side is blank. For example, "abc123" against " ABC123-01" becomes "ABC123"
            // and "ABC123-01", and the second contains the first, so the result is true.
            Func<string, string, bool> same = delegate(string a, string b) { if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false; a = a.Trim().ToUpperInvariant(); b = b.Trim().ToUpperInvariant(); return a.Contains(b) || b.Contains(a); };
            // Tone is 0 whenever either side or either calibration string is missing. Otherwise it
            // is 1 when `same` matches and 3 when it does not.
            compare.Rows.Add(new CompareRow("Calibration", delegate { return recognition == null ? null : recognition.CalibrationCode; }, delegate { return target == null ? null : target.Calibration; }, delegate { return target == null || recognition == null || string.IsNullOrWhiteSpace(target.Calibration) || string.IsNullOrWhiteSpace(recognition.CalibrationCode) ? 0 : (same(target.Calibration, recognition.CalibrationCode) ? 1 : 3); }));
            // The out parameter `how` from CodeLibrary.EcmApplication is discarded. Only the
            // application text is shown and compared.
            Func<string> ecmApp = delegate { if (target == null) return null; string how; return CodeLibrary.EcmApplication(target.Calibration, out how); };
            // File side falls back from HardwareFamily to RenrimexModule to "Unknown". ECM side is
            // null only when both module and application are missing. Tone is 3 if
            // CodeLibrary.SameApplication rejects the pair and 1 if it accepts it, which needs
            // both applications and both objects present, and 0 otherwise.
            compare.Rows.Add(new CompareRow("ECM / engine", delegate { return recognition == null ? null : (recognition.HardwareFamily ?? recognition.RenrimexModule ?? "Unknown") + (recognition.EngineApplication == null ? "" : " · " + recognition.EngineApplication); }, delegate { if (target == null) return null; string application = ecmApp(); return target.Module == null && application == null ? null : (target.Module ?? "Unknown") + (application == null ? "" : " · " + application); }, delegate { string application = ecmApp(); return target != null && recognition != null && application != null && recognition.EngineApplication != null ? (!CodeLibrary.SameApplication(application, recognition.EngineApplication) ? 3 : 1) : 0; }));
            // The ECM column prefers the NAME hex. It shows the binding sentence only when there
            // is no NAME but a BindingNote exists. This row always has tone 0.
            compare.Rows.Add(new CompareRow("Reference", delegate { return recognition == null ? null : recognition.ReferenceModule; }, delegate { return target == null ? null : (target.AddressNameHex == null ? (target.BindingNote == null ? null : "Bound by software ID + serial") : "NAME " + target.AddressNameHex); }, delegate { return 0; }));
            // A null Checksum object on a loaded image is reported as "Not used (EDC7)". A
            // non-null one shows OK only when AllOk is true, otherwise its Summary.
            compare.Rows.Add(new CompareRow("Checksum", delegate { return image == null ? null : (image.Checksum == null ? "Not used (EDC7)" : (image.Checksum.AllOk ? "OK ✓" : image.Checksum.Summary)); }, delegate { return null; }, delegate { return 0; }));
            compare.Rows.Add(new CompareRow("VIN", delegate { return null; }, delegate { return target == null ? null : target.Vin; }, delegate { return 0; }));
            // Each value degrades to a dash on its own. For example, Rpm 650 and no battery
            // reading give "650 rpm · — V", and 12.5 V formats as "12.50 V".
            compare.Rows.Add(new CompareRow("RPM / battery", delegate { return null; }, delegate { return target == null ? null : ((target.Rpm == null ? "— rpm" : target.Rpm.Value.ToString("0.###") + " rpm") + " · " + (target.BatteryVolts == null ? "— V" : target.BatteryVolts.Value.ToString("0.00") + " V")); }, delegate { return 0; }));
            // Checked in order: a blocked ECM first, then a loaded image, then no recognition at
            // all, then the special full-image code, which names the calibration to use instead,
            // and finally plain identification only.
            compare.Message = delegate { return target != null && target.WriteBlockReason != null ? HostBlockText(target.WriteBlockReason) : (image != null ? (target == null ? "Program reads the ECM first and stops if it does not match the file." : "ECM matches the file. It is read again before erasing.") : (recognition == null ? "Select a BIN / NAV / ZIP file. File identification does not need the truck." : (recognition.Code == "full-image-00-fill" ? "Full-image BIN with unused bytes 00 — identification only. Program with the NAV / TProg image of " + recognition.CalibrationCode + "." : "Identification only: this version has no programming route for this file."))); };
            // Warning style applies when the ECM blocks writing, or when a file was recognised but
            // produced no programmable image.
            compare.MessageWarning = delegate { return (target != null && target.WriteBlockReason != null) || (image == null && recognition != null); };
            // Row 1 starts at zero height and holds the recovery checkbox. scale() opens it to 38
            // scaled pixels only when recoveryShown is true.
            Card actCard = ui.Card("", ""); TableLayoutPanel act = ui.Grid(6); act.RowCount = 2; act.RowStyles.Clear(); act.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); act.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            foreach (int width in new int[] { 62, 84, 84, 84 }) act.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, width));
            act.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); act.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
            // The area tiles carry their own captions, so the original areas label is hidden.
            Label writeLabel = ui.Label("WRITE", true); writeLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft; act.Controls.Add(writeLabel, 0, 0); areasLabel.Visible = false;
            AreaTile[] tiles = new AreaTile[] { new AreaTile(ui, areaPa, ""), new AreaTile(ui, areaStr, ""), new AreaTile(ui, areaCal, "") };
            for (int i = 0; i < 3; i++) act.Controls.Add(tiles[i], 1 + i, 0);
            act.Controls.Add(ready, 4, 0);
            flash.Text = "Program ECM"; act.Controls.Add(flash, 5, 0);
            recovery.Text = "Interrupted ECM (no software ID) — recover using its serial. Tick only after checking the exact ECM."; act.Controls.Add(recovery, 0, 1); act.SetColumnSpan(recovery, 6);
            actCard.Controls.Add(act);
            Card logCard = ui.Card("", ""); TableLayoutPanel log = ui.Grid(1); log.RowCount = 2; log.RowStyles.Clear(); log.RowStyles.Add(new RowStyle(SizeType.Absolute, 36)); log.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            TableLayoutPanel logHead = ui.Grid(5); foreach (ColumnStyle style in new ColumnStyle[] { new ColumnStyle(SizeType.Absolute, 52), new ColumnStyle(SizeType.Percent, 100), new ColumnStyle(SizeType.Absolute, 220), new ColumnStyle(SizeType.Absolute, 104), new ColumnStyle(SizeType.Absolute, 96) }) logHead.ColumnStyles.Add(style);
            Label logTitle = ui.Label("Log", true); logTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft; logHead.Controls.Add(logTitle, 0, 0); state.AutoEllipsis = true; state.TextAlign = System.Drawing.ContentAlignment.MiddleLeft; state.Dock = DockStyle.Fill; state.Visible = true; logHead.Controls.Add(state, 1, 0);
            // The mini bar only reads progress.Value through the delegate, so the original
            // progress control stays the source of truth.
            MiniProgress mini = new MiniProgress(ui, delegate { return progress.Value; }); mini.Margin = new Padding(12, 0, 12, 0); logHead.Controls.Add(mini, 2, 0); export.Text = "Export"; logHead.Controls.Add(export, 3, 0);
            Button more = new Button { Text = "⋯ More", Name = "MoreMenu" }; logHead.Controls.Add(more, 4, 0);
            log.Controls.Add(logHead, 0, 0); LogTable tableLog = new LogTable(detail, ui, false); log.Controls.Add(tableLog, 0, 1); logCard.Controls.Add(log);
            page.Controls.Add(connCard, 0, 0); page.Controls.Add(compare, 0, 1); page.Controls.Add(actCard, 0, 2); page.Controls.Add(logCard, 0, 3);
            foreach (Button button in new Button[] { scan, connect, export, more, cancelRead }) ui.Button(button, false);
            ui.Button(pick, delegate { return !busy && image == null && recognition == null; });
            ui.Button(read, delegate { return false; });
            ui.Button(flash, delegate { return flash.Enabled; });
            // Only the rescan entry has an enable predicate, and it follows scan.Enabled. The two
            // reference dialogs pass null.
            ui.Menu(more, new MenuEntry("Rescan drivers", delegate { return scan.Enabled; }, Scan), new MenuEntry("V4.11 module reference…", null, ShowModules), new MenuEntry("Calibration code library…", null, ShowCodeLibrary));
            // Maps exact status texts that other code assigns to these labels onto English
            // replacements. None of the English values is itself a key, so a replaced label stays
            // as it is.
            Dictionary<string, string> translations = new Dictionary<string, string>();
            translations["Chọn BIN / NAV / ZIP để hiện kết quả ngay bên dưới."] = "Select a file to inspect its identity and supported route.";
            translations["Chưa chọn file"] = "No file selected";
            translations["Kết quả sẽ xuất hiện tại đây sau khi chọn BIN / NAV / ZIP."] = "Select a BIN / NAV / ZIP file to see the recognition result.";
            translations["Chưa xác định"] = "Not determined";
            translations["Chọn file để xem thông tin parameters. Không cần cắm adapter để nhận dạng file."] = "Select a file to inspect parameter coverage. No adapter connection is required.";
            translations["Chưa đọc ECM với file/adapter hiện tại."] = "ECM not verified for the current file / adapter. Read the ECM before arming.";
            translations["Kết nối / Đọc ECM cần kích hoạt trước — dán mã máy Mirovia hoặc mã offline ở dòng trên."] = "ECM access requires an active host licence. Return to Connection to activate this machine.";
            translations["Chọn file để nhận dạng. Khi chưa kết nối, app chỉ đọc nội dung file trên máy tính."] = "Ready for file inspection. No vehicle connection is open.";
            translations["Bấm Kết nối để thử adapter và xem ECM (không cần file). Muốn flash: chọn file ở bước 1."] = "Connect to identify the ECM without a file. Select a supported file before programming.";
            translations["Chưa thấy adapter J1939 nào — cài driver RP1210 x86 của hãng rồi bấm Quét driver."] = "No J1939 adapter found. Install the vendor's x86 RP1210 driver, then rescan.";
            translations["Nguồn ổn định, động cơ tắt; tôi muốn flash thử PA / STR / CAL và giữ parameter đọc được của EDC7."] = "Stable power, engine OFF. I authorize experimental PA / STR / CAL programming and preservation of the parameters read from this EDC7.";
            translations["Nguồn điện ổn định, động cơ tắt; tôi muốn flash thử STR + CAL trên đúng ECM vừa đọc."] = "Stable power, engine OFF. I authorize experimental STR + CAL programming on the ECM just verified.";
            translations["Chưa chọn vùng ghi nào — tick PA / STR / CAL ở bên trái trước khi xác nhận."] = "No program area selected. Tick PA / STR / CAL on the left before arming.";
            translations["Chưa chọn vùng ghi nào — tick PA / STR / CAL (như TProg 4.11) rồi xác nhận."] = "No program area selected. Tick PA / STR / CAL (as in TProg 4.11), then arm.";
            translations["Chưa chọn vùng ghi nào (PA / STR / CAL)."] = "No program area selected (PA / STR / CAL).";
            translations["Chưa chọn vùng ghi nào (PA / STR / CAL) để mô phỏng."] = "No program area selected (PA / STR / CAL) to simulate.";
            translations["ZIP mã hóa cần mật khẩu trước khi chuẩn bị phiên."] = "This ZIP is password-protected. Enter its password.";
            translations["Không đọc được ZIP: sai mật khẩu, file hỏng hoặc dạng ZIP không hỗ trợ."] = "Cannot open the ZIP: wrong password, damaged file or unsupported ZIP type.";
            translations["ZIP chứa nhiều file; chỉ nhận đúng một file dữ liệu."] = "The ZIP must contain exactly one BIN or NAV file (remove other files).";
            translations["File duy nhất trong ZIP phải là BIN hoặc NAV."] = "The file inside the ZIP must be a BIN or NAV.";
            translations["ZIP không chứa file BIN."] = "The ZIP contains no BIN or NAV file.";
            translations["ZIP rỗng hoặc vượt giới hạn 32 MB của ảnh Maxxforce."] = "The ZIP is empty or larger than the 32 MB Maxxforce limit.";
            // Every listed control is translated once now and again whenever its Text changes, so
            // text assigned later by other code is also replaced.
            foreach (Control label in new Control[] { file, identity, state, readiness, ready, recognizedCode, recognizedEcm, recognizedModule, recognizedKind, recognizedParameters })
            {
                // Setting current.Text inside translate raises TextChanged again. A dictionary hit
                // ends there because its English value is not a key. The ready fallback runs only
                // for texts starting with ReadyPrefix, and only while ReadyPrefix itself does not
                // start with "Power is stable". It takes the text after the prefix, cuts it at "
                // trên ", else at " và ", else keeps all of it, and builds the English sentence
                // from that core. It adds the EDC7 clause when the original mentions EDC7.
                Control current = label; Action translate = delegate { string translated; if (translations.TryGetValue(current.Text, out translated)) { current.Text = translated; } else if (current == ready && current.Text.StartsWith(ReadyPrefix, StringComparison.Ordinal) && !ReadyPrefix.StartsWith("Power is stable", StringComparison.Ordinal)) { string action = current.Text.Substring(ReadyPrefix.Length); int cut = action.IndexOf(" trên ", StringComparison.Ordinal); if (cut < 0) cut = action.IndexOf(" và ", StringComparison.Ordinal); if (cut < 0) cut = action.Length; string core = action.Substring(0, cut); current.Text = "Stable power, engine OFF. I authorize experimental " + core + " programming on the ECM just verified" + (action.Contains("EDC7") ? " and preservation of the parameters read from this EDC7." : "."); } };
                current.TextChanged += delegate { translate(); }; translate();
            }
            // This is the sentence actually painted on the ready box, so the box's Text is not
            // what the user sees. With no area ticked it says "the selected areas", and a ticked
            // recovery box appends " (recovery)".
            Func<string> readyShort = delegate { string[] selected = AreaSelection(); return "Engine OFF, power stable. I authorize programming " + (selected.Length == 0 ? "the selected areas" : FlashImage.AreaLabel(selected)) + (recovery.Checked ? " (recovery)" : "") + "."; };
            foreach (CheckBox check in new CheckBox[] { ready, recovery })
            {
                CheckBox current = check; current.AutoSize = false; current.Dock = DockStyle.Fill; current.Margin = new Padding(8, 0, 12, 0);
                // Fully owner-painted checkbox. At scale 1 the box is 17 px square, centred
                // vertically, and the text starts at 27 px. The tick is white on light backgrounds
                // (brightness above 0.5) and the background colour otherwise. Recovery text uses
                // the warning colour while enabled, and any disabled box uses the muted colour.
                current.Paint += delegate(object sender, PaintEventArgs e) { Palette c = palette(); using (SolidBrush bg = new SolidBrush(c.Card)) e.Graphics.FillRectangle(bg, current.ClientRectangle); int size = (int)(17 * ui.Scale); Rectangle box = new Rectangle(2, (current.Height - size) / 2, size, size); using (SolidBrush fill = new SolidBrush(current.Checked ? c.Accent : c.Input)) e.Graphics.FillRectangle(fill, box); using (Pen border = new Pen(current.Checked ? c.Accent : (current.Enabled ? c.Border : c.Disabled))) e.Graphics.DrawRectangle(border, box); if (current.Checked) TextRenderer.DrawText(e.Graphics, "✓", current.Font, box, c.Background.GetBrightness() > 0.5 ? System.Drawing.Color.White : c.Background, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); string checkText = current == ready ? readyShort() : current.Text; TextRenderer.DrawText(e.Graphics, checkText, current.Font, new Rectangle(size + (int)(10 * ui.Scale), 0, Math.Max(1, current.Width - size - (int)(10 * ui.Scale)), current.Height), current.Enabled ? (current == recovery ? c.Warning : c.Text) : c.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis); };
            }
            foreach (CheckBox area in new CheckBox[] { areaPa, areaStr, areaCal })
            {
                CheckBox current = area;
                // Same idea with a 16 px box and an 8 px gap. A disabled box is never
                // accent-filled, even when checked, and its tick is drawn muted.
                current.Paint += delegate(object sender, PaintEventArgs e) { Palette c = palette(); using (SolidBrush clear = new SolidBrush(c.Input)) e.Graphics.FillRectangle(clear, current.ClientRectangle); int size = (int)(16 * ui.Scale); Rectangle box = new Rectangle(1, (current.Height - size) / 2, size, size); using (SolidBrush bg = new SolidBrush(current.Checked && current.Enabled ? c.Accent : c.Input)) e.Graphics.FillRectangle(bg, box); using (Pen border = new Pen(current.Enabled ? (current.Checked ? c.Accent : c.Border) : c.Disabled)) e.Graphics.DrawRectangle(border, box); if (current.Checked) TextRenderer.DrawText(e.Graphics, "✓", current.Font, box, current.Enabled ? (c.Background.GetBrightness() > 0.5 ? System.Drawing.Color.White : c.Background) : c.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); TextRenderer.DrawText(e.Graphics, current.Text, current.Font, new Rectangle(size + (int)(8 * ui.Scale), 0, Math.Max(1, current.Width - size - (int)(8 * ui.Scale)), current.Height), current.Enabled ? c.Text : c.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter); };
            }
            // Reapplies palette colours to plain controls and asks each custom widget to reapply
            // its own. The hostRepaint event calls it, and so does the end of every full rescale.
            Action recolor = delegate { Palette c = palette(); scroll.BackColor = page.BackColor = c.Background; BackColor = c.Background;
                foreach (Control panel in new Control[] { ready, recovery, areaPa, areaStr, areaCal, state }) panel.BackColor = c.Card;
                state.ForeColor = c.Muted; detail.BackColor = c.Input; detail.ForeColor = c.Text;
                foreach (CheckBox check in new CheckBox[] { ready, recovery, areaPa, areaStr, areaCal }) check.Invalidate();
                ui.Refresh(); fileHead.BackColor = ecmHead.BackColor = c.Input; logTitle.ForeColor = c.Text; writeLabel.ForeColor = c.Muted; compare.Apply(); tile.PerformLayout(); foreach (AreaTile areaTile in tiles) areaTile.PerformLayout(); tableLog.Apply(); status.Invalidate(); mini.Invalidate(); };
            // State shared by the closures below. lastSize, lastFactor and lastColor decide how
            // much work scale() does. fullNext forces a full pass. pendingScale collapses bursts
            // of resize events.
            bool scaling = false; bool recoveryShown = false; bool fullNext = false; bool pendingScale = false; Size lastSize = Size.Empty; float lastFactor = 0f; System.Drawing.Color lastColor = System.Drawing.Color.Empty;
            // Light pass that only recomputes the page size and scrolling. At factor 1 the minimum
            // height is 14+80+10+h2+10+62+10+110+12, which is 308 plus the compare height (346
            // with the recovery row shown). With h2 = 330 that is 638, so a 600 px tall surface
            // scrolls. When scrolling, the page is narrowed by the scrollbar width, but never
            // below 600 px.
            Action<float> frame = delegate(float factor) { int space = (int)(10 * factor); int h1 = (int)(80 * factor); int h2 = compare.PreferredHeight; int h3 = (int)((recoveryShown ? 100 : 62) * factor); int h4 = (int)(110 * factor); int minimum = (int)(14 * factor) + h1 + space + h2 + space + h3 + space + h4 + (int)(12 * factor); int clientWidth = surface.ClientSize.Width; int clientHeight = surface.ClientSize.Height; bool scrollNeeded = minimum > clientHeight; scroll.AutoScroll = scrollNeeded; scroll.AutoScrollMinSize = new Size(0, scrollNeeded ? minimum : 0); if (!scrollNeeded) scroll.AutoScrollPosition = System.Drawing.Point.Empty; page.SetBounds(0, 0, Math.Max(600, clientWidth - (scrollNeeded ? SystemInformation.VerticalScrollBarWidth : 0)), Math.Max(clientHeight, minimum)); conn.ColumnStyles[4].Width = Math.Max(240, Math.Min(360, (int)(page.Width / factor * 0.24f))) * factor; };
            // The factor is clamped to at least 0.35 and to the smallest of HostScale(),
            // width/1100 and height/700. For example, HostScale 1.25 on an 880×700 surface gives
            // min(1.25, 0.8, 1.0) = 0.8. The scaling flag blocks reentry from the layout changes
            // made here. When only the size changed, the early return inside try still runs
            // finally and resumes layout.
            Action scale = delegate { if (scaling) return; float factor = HostScale != null ? Math.Max(0.35f, Math.Min(HostScale(), Math.Min(surface.ClientSize.Width / 1100f, surface.ClientSize.Height / 700f))) : 1f; bool sameDrawing = lastFactor == factor && lastColor == hBackground && !fullNext; if (lastSize == surface.ClientSize && sameDrawing) return; scaling = true; SuspendLayout(); page.SuspendLayout(); System.Collections.Generic.List<Control> suspendedDescendants = null; try { lastSize = surface.ClientSize; if (sameDrawing) { frame(factor); return; }
                // Full pass: runs on a new factor, on a background colour change, or when fullNext
                // is set. Descendant layout is suspended in one batch and ui.Scale is updated
                // before any font or size is recomputed from it.
                suspendedDescendants = LayoutBatch.Suspend(page); fullNext = false; lastFactor = factor; lastColor = hBackground; ui.Scale = factor; ui.Update(); int pad = (int)(18 * factor); int space = (int)(10 * factor); int h1 = (int)(80 * factor); int h2 = compare.PreferredHeight; int h3 = (int)((recoveryShown ? 100 : 62) * factor); int h4 = (int)(110 * factor);
                // Repeats frame's sizing so the full pass does not depend on it. Then it sets the
                // page padding and the three fixed row heights, each row including the gap below
                // its card. The log card gets no bottom margin because it fills the last,
                // percent-sized row.
                int minimum = (int)(14 * factor) + h1 + space + h2 + space + h3 + space + h4 + (int)(12 * factor); int clientWidth = surface.ClientSize.Width; int clientHeight = surface.ClientSize.Height; bool scrollNeeded = minimum > clientHeight; scroll.AutoScroll = scrollNeeded; scroll.AutoScrollMinSize = new Size(0, scrollNeeded ? minimum : 0); if (!scrollNeeded) scroll.AutoScrollPosition = System.Drawing.Point.Empty; page.SetBounds(0, 0, Math.Max(600, clientWidth - (scrollNeeded ? SystemInformation.VerticalScrollBarWidth : 0)), Math.Max(clientHeight, minimum)); page.Padding = new Padding(pad, (int)(14 * factor), pad, (int)(12 * factor)); page.RowStyles[0].Height = h1 + space; page.RowStyles[1].Height = h2 + space; page.RowStyles[2].Height = h3 + space; foreach (Control item in new Control[] { connCard, compare, actCard }) item.Margin = new Padding(0, 0, 0, space); logCard.Margin = Padding.Empty;
                connCard.Padding = new Padding((int)(14 * factor), (int)(10 * factor), (int)(14 * factor), (int)(10 * factor)); actCard.Padding = new Padding((int)(14 * factor), (int)(10 * factor), (int)(14 * factor), (int)(10 * factor)); logCard.Padding = new Padding((int)(14 * factor), (int)(6 * factor), (int)(14 * factor), (int)(10 * factor));
                // Column 4 of the connection grid is clamped before scaling. For example, a 1200
                // px page at factor 1 gives 1200×0.24 = 288, which lies between 240 and 360, so
                // 288.
                int[] widths = new int[] { 200, 44, 150, Math.Max(240, Math.Min(360, (int)(page.Width / factor * 0.24f))) }; for (int i = 0; i < 4; i++) conn.ColumnStyles[1 + i].Width = widths[i] * factor; foreach (Button button in new Button[] { scan, connect }) button.Margin = new Padding((int)(10 * factor), (int)(23 * factor), 0, 0); status.Margin = new Padding((int)(14 * factor), 0, 0, 0);
                fileHead.ColumnStyles[1].Width = 160 * factor; zipFrame.Margin = new Padding((int)(12 * factor), (int)(5 * factor), 0, (int)(5 * factor)); ecmHead.ColumnStyles[1].Width = 130 * factor; ecmHead.ColumnStyles[2].Width = 120 * factor; foreach (Button button in new Button[] { read, cancelRead }) button.Margin = new Padding((int)(8 * factor), (int)(5 * factor), 0, (int)(5 * factor));
                // The recovery row height and the recovery checkbox visibility both follow
                // recoveryShown, so the row is never left visible at zero height or the other way
                // round.
                int[] actionWidths = new int[] { 62, 84, 84, 84 }; for (int i = 0; i < 4; i++) act.ColumnStyles[i].Width = actionWidths[i] * factor; act.ColumnStyles[5].Width = 230 * factor; act.RowStyles[1].SizeType = SizeType.Absolute; act.RowStyles[1].Height = recoveryShown ? 38 * factor : 0; recovery.Visible = recoveryShown;
                foreach (AreaTile areaTile in tiles) areaTile.Margin = new Padding(0, (int)(4 * factor), (int)(8 * factor), (int)(4 * factor)); flash.Margin = new Padding(0, (int)(2 * factor), 0, (int)(2 * factor)); writeLabel.Font = ui.Font(11, true, false);
                log.RowStyles[0].Height = 36 * factor; logHead.ColumnStyles[0].Width = 52 * factor; logHead.ColumnStyles[2].Width = 220 * factor; logHead.ColumnStyles[3].Width = 104 * factor; logHead.ColumnStyles[4].Width = 96 * factor; mini.Margin = new Padding((int)(12 * factor), 0, (int)(12 * factor), 0); foreach (Button button in new Button[] { export, more }) button.Margin = new Padding((int)(8 * factor), (int)(3 * factor), 0, (int)(3 * factor));
                // Font sizes are passed in unscaled points. ui.Font builds them after ui.Scale was
                // set above.
                foreach (Control check in new Control[] { ready, recovery }) check.Font = ui.Font(13, false, false); foreach (Control check in new Control[] { areaPa, areaStr, areaCal }) check.Font = ui.Font(13, true, false);
                state.Font = ui.Font(12, false, false); logTitle.Font = ui.Font(13, true, false); flash.Font = ui.Font(15, true, false); scan.Font = ui.Font(16, true, false); detail.Font = ui.Font(12, false, true);
                // Recoloring runs last so custom widgets lay out and repaint with the new scale
                // and fonts in place.
                recolor();
                } finally { LayoutBatch.Resume(suspendedDescendants); page.ResumeLayout(true); ResumeLayout(true); scaling = false; } };
            // Lets the host trigger the same rescale and repaint paths that resize events use.
            hostRepaint += recolor; HostRescale = scale;
            // Before the surface has a handle, BeginInvoke cannot be used, so scale runs directly.
            // After that, a burst of resizes queues a single deferred scale until the queued call
            // clears pendingScale.
            surface.Resize += delegate { if (!surface.IsHandleCreated) { scale(); return; } if (pendingScale) return; pendingScale = true; surface.BeginInvoke((Action)delegate { pendingScale = false; scale(); }); };
            // The workspace is disposed with the form. The first scale() call runs after layout
            // resumes, with lastSize empty, so it always does a full pass.
            Disposed += delegate { ui.Dispose(); }; surface.Controls.Add(scroll); ResumeLayout(true); scale();
            Timer visualTimer = new Timer { Interval = 250 };
            // Polls state that has no change event here. A change in recovery visibility sets
            // fullNext because row heights depend on it. Button captions are written only when
            // they differ, which avoids needless TextChanged and layout work.
            visualTimer.Tick += delegate { bool recoveryNow = RecoveryPossible || recovery.Checked; if (recoveryNow != recoveryShown) { recoveryShown = recoveryNow; fullNext = true; scale(); } string pickText = image == null && recognition == null ? "Select file…" : "Change…"; if (pick.Text != pickText) pick.Text = pickText; string readText = target == null ? "Read ECM" : "Read again"; if (read.Text != readText) read.Text = readText; status.RefreshIfChanged(); compare.RefreshIfChanged(); mini.RefreshIfChanged(); pick.Invalidate(); };
            // The timer belongs to the surface, not the form, and is disposed together with the
            // surface.
            visualTimer.Start(); surface.Disposed += delegate { visualTimer.Dispose(); };
            // Ticking an area or the recovery box changes the sentence painted on the ready box, so
            // that box must repaint too.
            ready.CheckedChanged += delegate { ready.Invalidate(); }; foreach (CheckBox area in new CheckBox[] { areaPa, areaStr, areaCal, recovery }) area.CheckedChanged += delegate { ready.Invalidate(); };
        }
    }
}
