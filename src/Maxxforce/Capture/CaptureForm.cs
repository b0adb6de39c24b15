/*
 * Runs one capture session at a time around an adapter driver's own logging. Candidate driver
 * configs come from RecorderCore; starting a session switches the chosen config to logging, a
 * one-second timer polls log growth, timeline marks are saved into the session, and stopping
 * restores the config and packages the session folder into a ZIP. The fields active,
 * lastCompleted, lastFolder and exporting hold the shared state, and UpdateButtons recomputes
 * every control's enabled state from them after each change. Callers are expected to run
 * SetInitialContext or SetRecoveryOnly after construction; then start, mark, stop (or recover an
 * older folder), with export triggered by stop and recover themselves. Closing is refused while a
 * session is open or an export is running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelviRo.Maxxforce.Capture
{
    internal sealed class CaptureForm : Form
    {
        ComboBox adapters, family, milestone;
        TextBox ecm, tool, firmware, output, note;
        Label configNotice;
        Label status, amount, stateDetail, folderLabel;
        CheckBox ready;
        Button start, stop, resume, recover, open, export, addMark;
        Button pickTool, pickFirmware, pickOutput;
        ListView timeline;
        Timer timer;
        /// <summary>
        /// active is non-null only while a session's driver config has been changed and not yet
        /// restored; lastCompleted is the last restored session, which the Export ZIP button
        /// re-exports.
        /// </summary>
        SessionInfo active, lastCompleted;
        /// <summary>
        /// True while a background ZIP export runs; it disables start, stop, recover, export and
        /// every input so session state cannot change under the export.
        /// </summary>
        bool exporting;
        string lastFolder;
        /// <summary>
        /// Set only by SetInitialContext; while it is null, StartSession refuses to start any
        /// session.
        /// </summary>
        string expectedAdapterLabel;
        /// <summary>
        /// Once set, StartSession returns immediately even if its button were reachable; recovery
        /// and export stay available.
        /// </summary>
        bool recoveryOnly;

        /// <summary>
        /// Supplied by the host; when it returns true, start, stop and recover are refused. A null
        /// callback counts as never busy.
        /// </summary>
        public Func<bool> EngineBusy { get; set; }

        /// <summary>
        /// Locks the tool and firmware paths to the host's values and hides their pickers. It then
        /// maps the api name case-insensitively to an adapter label: "nuln3r32" yields the USB-Link
        /// 3 label, and any unlisted name yields null, so no adapter is selected and StartSession
        /// will refuse.
        /// </summary>
        public void SetInitialContext(string exe, string bin, string api)
        {
            tool.Text = exe; firmware.Text = bin ?? "";
            family.Text = "Maxxforce"; tool.ReadOnly = firmware.ReadOnly = true;
            pickTool.Visible = pickFirmware.Visible = false;
            expectedAdapterLabel = api.Equals("NULN3R32", StringComparison.OrdinalIgnoreCase) ? "NEXIQ USB-Link 3" :
                                   api.Equals("NULN2R32", StringComparison.OrdinalIgnoreCase) ? "NEXIQ USB-Link 2" : null;
            // Clears the default choice made by Discover so a non-matching adapter is never left
            // selected; only a supported candidate with an exact label match is re-selected below.
            adapters.SelectedIndex = -1;
            if (expectedAdapterLabel != null)
                for (int i = 0; i < adapters.Items.Count; i++)
                {
                    ConfigCandidate item = adapters.Items[i] as ConfigCandidate;
                    if (item != null && item.Supported && item.Label == expectedAdapterLabel)
                    {
                        adapters.SelectedIndex = i;
                        break;
                    }
                }
            // Reached when the label is null or no supported candidate carries it, leaving the
            // adapter list empty-selected and Start disabled.
            if (adapters.SelectedIndex < 0)
                configNotice.Text = "Chưa tìm thấy cấu hình ghi phù hợp cho adapter đã chọn.";
            UpdateButtons();
        }

        /// <summary>
        /// Hides start and resume but leaves recover and export usable, so old sessions can still
        /// be restored and packaged.
        /// </summary>
        public void SetRecoveryOnly()
        {
            recoveryOnly = true;
            start.Visible = resume.Visible = false;
            status.Text = "CHỈ KHÔI PHỤC / XUẤT PHIÊN CŨ";
            stateDetail.Text = "Nhánh nhận dạng file đã khóa flash. Không tạo engine hoặc phiên ghi mới.";
        }

        /// <summary>
        /// Returns true after warning the user when the host reports its engine busy; every caller
        /// aborts on true before touching the driver config.
        /// </summary>
        bool BlockConfigChange()
        {
            if (EngineBusy != null && EngineBusy()) { MessageBox.Show(this, "Đóng bàn flash trước khi thay đổi cấu hình ghi driver."); return true; }
            return false;
        }
        readonly Color ink = Color.FromArgb(31, 48, 67), blue = Color.FromArgb(35, 86, 167), quiet = Color.FromArgb(90, 108, 124);
        /// <summary>
        /// Keys of one-time timeline notices such as "cap" or "disk"; cleared at each successful
        /// start so every session gets its own notices.
        /// </summary>
        readonly HashSet<string> notices = new HashSet<string>();

        /// <summary>
        /// The output folder is forced to captureRoot and made read-only, overriding the default
        /// path BuildUi sets. Discover must follow BuildUi because it fills the adapter list. The
        /// timer fires every 1000 ms on the UI thread; RefreshStatus does nothing while no session
        /// is active.
        /// </summary>
        public CaptureForm(string captureRoot)
        {
            Text = "Mirovia Flash Studio • Ghi log tool khác"; ClientSize = new Size(1080, 708); MinimumSize = new Size(1000, 735);
            StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 9F); ForeColor = ink;
            BackColor = Color.FromArgb(238, 242, 247); AutoScaleMode = AutoScaleMode.Dpi;
            BuildUi(); resume.Visible = false; output.Text = captureRoot; output.ReadOnly = true; pickOutput.Visible = false; Discover();
            timer = new Timer(); timer.Interval = 1000; timer.Tick += delegate { RefreshStatus(); }; timer.Start();
            FormClosing += OnClosing;
        }

        /// <summary>
        /// Lays out four rows: an 88-pixel header, a 348-pixel work area split 58/42 between inputs
        /// and status, the timeline filling the remaining height, and a 28-pixel footer.
        /// </summary>
        void BuildUi()
        {
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 348));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            Controls.Add(root);
            Panel header = new Panel { Dock = DockStyle.Fill, BackColor = ink, Margin = Padding.Empty };
            header.Controls.Add(new Label { Text = "MIROVIA  /  GHI PHIÊN FLASH", ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 21F), Location = new Point(23, 13), AutoSize = true });
            header.Controls.Add(new Label { Text = "Ghi log tool bạn đang dùng     |     Chạy trên laptop đang nối adapter", ForeColor = Color.FromArgb(191, 210, 231), Location = new Point(26, 56), AutoSize = true });
            root.Controls.Add(header, 0, 0);
            TableLayoutPanel work = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(16, 12, 16, 2), Margin = Padding.Empty };
            work.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58)); work.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
            root.Controls.Add(work, 0, 1);
            TableLayoutPanel left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 8, BackColor = Color.White, Padding = new Padding(13), Margin = new Padding(0, 0, 10, 0) };
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 103)); left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); left.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 54));
            // Six fixed 34-pixel input rows, then the config notice row that absorbs spare height,
            // then the 28-pixel file note.
            for (int i = 0; i < 6; i++) left.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); left.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            adapters = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, DisplayMember = "Label" };
            // Changing the selection refreshes the notice text and the Start button's enabled
            // state through ShowCandidate.
            adapters.SelectedIndexChanged += delegate { ShowCandidate(); }; Put(left, "Adapter", adapters, 0); left.SetColumnSpan(adapters, 2);
            family = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Dock = DockStyle.Fill }; family.Items.AddRange(new object[] { "Paccar", "Detroit", "Maxxforce", "Cummins", "Volvo", "Caterpillar", "Khác" });
            family.SelectedIndex = 0; Put(left, "Dòng động cơ", family, 1); left.SetColumnSpan(family, 2);
            ecm = new TextBox { Dock = DockStyle.Fill }; Put(left, "Model / boot ID", ecm, 2); left.SetColumnSpan(ecm, 2);
            tool = new TextBox { Dock = DockStyle.Fill, ReadOnly = true }; Put(left, "Tool đang dùng", tool, 3);
            pickTool = SmallButton("…", delegate { PickInput(tool, "Ứng dụng Windows (*.exe)|*.exe", "Chọn đúng EXE bạn sẽ dùng để flash"); }); left.Controls.Add(pickTool, 2, 3);
            firmware = new TextBox { Dock = DockStyle.Fill, ReadOnly = true }; Put(left, "File flash", firmware, 4);
            pickFirmware = SmallButton("…", delegate { PickInput(firmware, "Tệp dữ liệu|*.*", "Chọn file để lưu tên, kích thước và SHA-256"); }); left.Controls.Add(pickFirmware, 2, 4);
            output = new TextBox { Dock = DockStyle.Fill, Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "MelviRo-Sessions") }; Put(left, "Thư mục lưu", output, 5);
            pickOutput = SmallButton("…", delegate { using (FolderBrowserDialog d = new FolderBrowserDialog { Description = "Chọn nơi lưu phiên trên ổ cứng laptop", SelectedPath = output.Text }) { if (d.ShowDialog(this) == DialogResult.OK) output.Text = d.SelectedPath; } }); left.Controls.Add(pickOutput, 2, 5);
            configNotice = new Label { Dock = DockStyle.Fill, ForeColor = quiet, Padding = new Padding(0, 5, 0, 0), Text = "Đang tìm cấu hình driver…" };
            left.Controls.Add(configNotice, 0, 6); left.SetColumnSpan(configNotice, 3);
            Label fileNote = new Label { Text = "File flash: chỉ lưu thông tin nhận diện; không chép file gốc.", Dock = DockStyle.Fill, ForeColor = quiet, Font = new Font("Segoe UI", 8F) };
            left.Controls.Add(fileNote, 0, 7); left.SetColumnSpan(fileNote, 3); work.Controls.Add(left, 0, 0);
            TableLayoutPanel right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8, BackColor = Color.White, Padding = new Padding(16), Margin = Padding.Empty };
            // Fixed heights for status, amount, detail, checkbox and the three button rows; the
            // folder label row takes what is left.
            foreach (int h in new[] { 26, 38, 61, 29, 44, 40, 39 }) right.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            status = new Label { Text = "CHƯA BẬT GHI", Dock = DockStyle.Fill, ForeColor = blue, Font = new Font("Segoe UI Semibold", 11F) };
            amount = new Label { Text = "Chưa có phiên", Dock = DockStyle.Fill, Font = new Font("Consolas", 19F, FontStyle.Bold) };
            stateDetail = new Label { Text = "Bật ghi trước khi mở tool. Kiểm tra log tăng sau bước kết nối rồi thao tác như thường lệ.", Dock = DockStyle.Fill, ForeColor = quiet };
            // This checkbox gates both Start and Stop; StartSession clears it after starting, so
            // stopping needs a fresh confirmation.
            ready = new CheckBox { Text = "Tôi đã đóng tool flash trước khi bật ghi", Dock = DockStyle.Fill }; ready.CheckedChanged += delegate { UpdateButtons(); };
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
            start = ActionButton("Bật ghi", blue, 105, StartSession); stop = ActionButton("Khôi phục & đóng gói", ink, 225, StopSession);
            actions.Controls.Add(start); actions.Controls.Add(stop);
            FlowLayoutPanel recoveryRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
            resume = FlatButton("Tiếp tục phiên", 135, ResumeSession); recover = FlatButton("Khôi phục phiên cũ", 180, RecoverSession);
            recoveryRow.Controls.Add(resume); recoveryRow.Controls.Add(recover);
            FlowLayoutPanel finishRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
            // Open does nothing until a session folder is known; Export acts on lastCompleted, not
            // on the active session.
            open = FlatButton("Mở thư mục", 135, delegate { if (!string.IsNullOrEmpty(lastFolder)) System.Diagnostics.Process.Start("explorer.exe", Quote(lastFolder)); }); export = FlatButton("Xuất ZIP", 180, delegate { if (lastCompleted != null) ExportFinishedSession(lastCompleted); });
            finishRow.Controls.Add(open); finishRow.Controls.Add(export);
            folderLabel = new Label { Dock = DockStyle.Fill, ForeColor = quiet, AutoEllipsis = true, Text = "ZIP được lưu tại máy; không tự gửi đi.", Font = new Font("Segoe UI", 8F) };
            right.Controls.Add(status, 0, 0); right.Controls.Add(amount, 0, 1); right.Controls.Add(stateDetail, 0, 2); right.Controls.Add(ready, 0, 3);
            right.Controls.Add(actions, 0, 4); right.Controls.Add(recoveryRow, 0, 5); right.Controls.Add(finishRow, 0, 6); right.Controls.Add(folderLabel, 0, 7); work.Controls.Add(right, 1, 0);
            TableLayoutPanel timelinePanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(16, 8, 16, 0), Margin = Padding.Empty };
            timelinePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 27)); timelinePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); timelinePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            timelinePanel.Controls.Add(new Label { Text = "MỐC THAO TÁC  /  giúp đối chiếu với dữ liệu của driver", Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 10F) }, 0, 0);
            TableLayoutPanel markRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Margin = Padding.Empty };
            markRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 215)); markRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); markRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125));
            milestone = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList }; milestone.Items.AddRange(new object[] { "Kết nối adapter", "Đọc nhận diện ECM", "Bắt đầu flash", "Đang truyền dữ liệu", "Kiểm tra sau ghi", "Tool báo hoàn tất", "Tool báo lỗi", "Ghi chú" }); milestone.SelectedIndex = 0;
            note = new TextBox { Dock = DockStyle.Fill }; addMark = SmallButton("Ghi mốc", Mark);
            markRow.Controls.Add(milestone, 0, 0); markRow.Controls.Add(note, 1, 0); markRow.Controls.Add(addMark, 2, 0);
            timelinePanel.Controls.Add(markRow, 0, 1);
            timeline = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = false, BorderStyle = BorderStyle.None, HideSelection = false };
            timeline.Columns.Add("Giờ trên máy", 112); timeline.Columns.Add("Sự kiện", 200); timeline.Columns.Add("Chi tiết", 670);
            timelinePanel.Controls.Add(timeline, 0, 2); root.Controls.Add(timelinePanel, 0, 2);
            root.Controls.Add(new Label { Text = "  Dùng logging có sẵn của NEXIQ USB-Link 2/3  ·  Không mở kết nối ECM  ·  v0.2 / chưa kiểm chứng trên phần cứng", Dock = DockStyle.Fill, ForeColor = quiet, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 8F) }, 0, 3);
        }

        /// <summary>
        /// Puts a caption label in column 0 and the control in column 1 of the given row.
        /// </summary>
        void Put(TableLayoutPanel p, string text, Control c, int row) { p.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row); c.Margin = new Padding(0, 4, 4, 3); p.Controls.Add(c, 1, row); }
        Button SmallButton(string text, Action action) { Button b = new Button { Text = text, Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(240, 245, 251), Margin = new Padding(2, 3, 0, 3), FlatAppearance = { BorderColor = Color.FromArgb(206, 218, 231) } }; b.Click += delegate { action(); }; return b; }
        Button ActionButton(string text, Color color, int width, Action action) { Button b = new Button { Text = text, Width = width, Height = 36, FlatStyle = FlatStyle.Flat, BackColor = color, ForeColor = Color.White, Margin = new Padding(0, 1, 7, 0), FlatAppearance = { BorderSize = 0 } }; b.Click += delegate { action(); }; return b; }
        /// <summary>
        /// Reuses SmallButton's look and click wiring, then undocks it to a fixed 30-pixel height
        /// so it sizes correctly inside a FlowLayoutPanel.
        /// </summary>
        Button FlatButton(string text, int width, Action action) { Button b = SmallButton(text, action); b.Dock = DockStyle.None; b.Width = width; b.Height = 30; b.Margin = new Padding(0, 1, 7, 0); return b; }
        /// <summary>
        /// Removes any double quotes from the path before wrapping it, so C:\a"b becomes "C:\ab"
        /// and explorer receives it as one argument.
        /// </summary>
        static string Quote(string path) { return "\"" + path.Replace("\"", "") + "\""; }
        void PickInput(TextBox target, string filter, string title) { using (OpenFileDialog d = new OpenFileDialog { Filter = filter, Title = title, CheckFileExists = true }) if (d.ShowDialog(this) == DialogResult.OK) target.Text = d.FileName; }
        /// <summary>
        /// Adds every discovered candidate and selects the first, which fires ShowCandidate. A
        /// discovery exception is shown in the notice rather than thrown, so the form still opens.
        /// </summary>
        void Discover()
        {
            try { foreach (ConfigCandidate c in RecorderCore.DiscoverCandidates()) adapters.Items.Add(c); if (adapters.Items.Count > 0) adapters.SelectedIndex = 0; else configNotice.Text = "Chưa thấy cấu hình NEXIQ được hỗ trợ. Cần xác định driver của adapter trên laptop này."; }
            catch (Exception ex) { configNotice.Text = "Không đọc được cấu hình: " + ex.Message; }
            UpdateButtons();
        }
        /// <summary>
        /// Shows whether the selected candidate is supported, followed by its config path on a
        /// second line.
        /// </summary>
        void ShowCandidate() { ConfigCandidate c = adapters.SelectedItem as ConfigCandidate; if (c != null) configNotice.Text = (c.Supported ? "Tìm thấy cấu hình. Cần kiểm tra log thực tế sau khi bật." : "Cấu hình này chưa được hỗ trợ để bật ghi tự động.") + "\r\n" + c.ConfigPath; UpdateButtons(); }
        /// <summary>
        /// Returns early when called before BuildUi has created the buttons. Start needs no export,
        /// no active session, the confirmation ticked and a supported candidate; Stop needs an
        /// active session and the confirmation. Inputs are locked while a session is active or an
        /// export runs.
        /// </summary>
        void UpdateButtons()
        {
            if (start == null) return;
            ConfigCandidate c = adapters.SelectedItem as ConfigCandidate;
            start.Enabled = !exporting && active == null && ready.Checked && c != null && c.Supported;
            stop.Enabled = !exporting && active != null && ready.Checked;
            start.BackColor = start.Enabled ? blue : Color.FromArgb(221, 229, 240); stop.BackColor = stop.Enabled ? ink : Color.FromArgb(221, 229, 240);
            resume.Enabled = recover.Enabled = !exporting && active == null;
            open.Enabled = !string.IsNullOrEmpty(lastFolder);
            export.Enabled = !exporting && active == null && lastCompleted != null; addMark.Enabled = active != null;
            adapters.Enabled = family.Enabled = ecm.Enabled = pickTool.Enabled = pickFirmware.Enabled = output.Enabled = pickOutput.Enabled = !exporting && active == null;
        }
        /// <summary>
        /// Checks run in order: recovery-only mode, host busy, adapter label equal to the expected
        /// one, supported and idle with confirmation, then the ECM model and tool path being filled
        /// in.
        /// </summary>
        void StartSession()
        {
            if (recoveryOnly) return;
            if (BlockConfigChange()) return;
            ConfigCandidate c = adapters.SelectedItem as ConfigCandidate;
            if (expectedAdapterLabel == null || c == null || c.Label != expectedAdapterLabel) { MessageBox.Show(this, "Cấu hình ghi phải khớp adapter đã chọn trong bộ Maxxforce Flash."); return; }
            if (c == null || !c.Supported || active != null || !ready.Checked) return;
            if (String.IsNullOrWhiteSpace(ecm.Text) || String.IsNullOrWhiteSpace(tool.Text))
            { MessageBox.Show(this, "Nhập model ECM và chọn đúng file EXE bạn sẽ sử dụng để đối chiếu phiên.", "Thiếu thông tin phiên"); return; }
            try
            {
                UseWaitCursor = true;
                // Session metadata handed to RecorderCore; the strings are stored with the session
                // as written.
                Dictionary<string, string> session = new Dictionary<string, string>();
                session["family"] = family.Text;
                session["ecm_model_boot"] = ecm.Text.Trim();
                session["capture_mode"] = "NEXIQ vendor RP1210 logging; configured, not hardware-verified";
                session["tool_file_name"] = Path.GetFileName(tool.Text);
                session["firmware_evidence"] = "Prepared BIN; not verified as the file actually opened in native 4.11";
                session["config_evidence"] = c.ConfigPathEvidence;
                // A result of -1 means the drive could not be queried, and then the space check is
                // skipped.
                long free = AvailableDiskBytes(output.Text);
                // One 512 MiB capture plus a ZIP can be written together at stop time.
                // Block obviously insufficient space before either driver file is changed.
                if (free >= 0 && free < 1342177280L) throw new IOException("Thư mục lưu cần ít nhất 1,25 GiB trống để chứa log tối đa 512 MiB và gói ZIP. Chọn ổ còn dung lượng trước khi bật ghi.");
                // From here the driver config has been changed. An exception after this assignment
                // leaves active set, so Stop remains available to restore it.
                active = RecorderCore.StartWithConfig(c.ConfigPath, c.Label, output.Text, session);
                // Unchecking and relabeling the box forces the user to confirm that the tool has
                // finished and closed before Stop is enabled.
                lastFolder = active.DirectoryPath; notices.Clear(); ready.Checked = false; ready.Text = "Tool flash đã hoàn tất và đã đóng";
                folderLabel.Text = active.DirectoryPath;
                AddEvent("Đã bật cấu hình ghi", "Mở tool và kết nối; đợi thấy log tăng trước khi flash.");
                // Hash failures are logged but do not abort, because the config change has already
                // happened and the session must stay stoppable.
                try { RecorderCore.FingerprintFile(active, tool.Text, "flash_tool"); if (!String.IsNullOrWhiteSpace(firmware.Text)) RecorderCore.FingerprintFile(active, firmware.Text, "firmware"); }
                catch (Exception hashEx) { AddEvent("Thiếu hash file", hashEx.Message); }
                RecordDriverFiles(c.Label);
                // Looks for an already running driver process whose name is picked by whether the
                // label contains "3"; one already running may not have loaded the changed config,
                // so a mark is written.
                using (ProcessList processes = new ProcessList(c.Label.Contains("3") ? "NULN3R32" : "NULN2R32"))
                    if (processes.Count > 0) { string m = "Tiến trình driver đã chạy. Chưa xác nhận nó nạp cấu hình mới; kiểm tra log trước khi flash."; RecorderCore.Mark(active, "driver_already_running", m); AddEvent("Driver đang chạy", m); }
                RefreshStatus();
                return;
            }
            catch (Exception ex) { ShowError("Chưa bật ghi thành công", ex); return; }
            finally { UseWaitCursor = false; UpdateButtons(); }
        }
        /// <summary>
        /// Saves the selected milestone and note into the session, then to the timeline; the note
        /// is cleared only when saving succeeds.
        /// </summary>
        void Mark() { if (active == null) return; try { RecorderCore.Mark(active, milestone.Text, note.Text); AddEvent(milestone.Text, note.Text); note.Clear(); } catch (Exception ex) { ShowError("Không lưu được mốc", ex); } }
        /// <summary>
        /// Picks generation "3" when the label contains "3", otherwise "2", and hashes two driver
        /// candidates: an exe under Program Files (x86) and a dll in SysWOW64 on a 64-bit OS or
        /// System32 otherwise. Files that do not exist are skipped without a note.
        /// </summary>
        void RecordDriverFiles(string label)
        {
            string gen = label.Contains("3") ? "3" : "2"; string api = "NULN" + gen + "R32";
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            foreach (string file in new[] { Path.Combine(pf, "NEXIQ", "USB-Link " + gen, "RP1210", api + ".exe"), Path.Combine(win, Environment.Is64BitOperatingSystem ? "SysWOW64" : "System32", api + ".dll") })
                if (File.Exists(file)) try { RecorderCore.FingerprintFile(active, file, "driver_candidate"); } catch (Exception ex) { AddEvent("Thiếu hash driver", Path.GetFileName(file) + ": " + ex.Message); }
        }
        /// <summary>
        /// Exceptions are shown in the status labels instead of thrown, since this runs on every
        /// timer tick.
        /// </summary>
        void RefreshStatus()
        {
            if (active == null) return;
            try
            {
                LogStatus s = RecorderCore.GetLogStatus(active);
                // The hh format shows only the hours part of the TimeSpan, so a session longer
                // than 24 hours shows hours without the days.
                TimeSpan elapsed = DateTime.UtcNow - active.StartedUtc;
                amount.Text = FormatSize(s.Bytes) + "  /  " + elapsed.ToString(@"hh\:mm\:ss");
                // Only one status branch is chosen: at-limit first, then a non-empty log, else
                // still waiting.
                if (s.AtLimit)
                {
                    status.Text = "LOG ĐÃ CHẠM GIỚI HẠN"; status.ForeColor = Color.FromArgb(174, 78, 32);
                    stateDetail.Text = "Driver có thể đã dừng ghi ở 512 MiB. Giữ phiên flash hiện tại ổn định; log này có thể bị thiếu."; NoticeOnce("cap", "Log chạm giới hạn", "Phiên cần được đánh dấu có khả năng thiếu dữ liệu.");
                }
                else if (s.Exists && s.Bytes > 0)
                {
                    status.Text = "ĐÃ NHẬN FILE LOG"; status.ForeColor = blue;
                    stateDetail.Text = "Driver đã tạo dữ liệu. Cần phân tích nội dung để xác nhận đủ TX/RX; số byte không chứng minh flash thành công."; NoticeOnce("log", "Driver đã tạo log", "Chưa kiểm nội dung giao thức.");
                }
                else
                {
                    status.Text = "ĐANG CHỜ LOG CỦA DRIVER"; status.ForeColor = Color.FromArgb(155, 100, 25);
                    stateDetail.Text = "Mở tool và kết nối adapter. Nếu log vẫn 0 byte, chưa có bằng chứng ghi dữ liệu; cần xử lý trước khi flash.";
                }
                // 510027366 is 95% of 512 MiB (536870912 × 0.95 = 510027366.4, truncated). It
                // overwrites the detail text, but not once the limit is reached.
                if (!s.AtLimit && s.Bytes >= 510027366L) { stateDetail.Text = "Log đã gần giới hạn 512 MiB. Driver có thể dừng ghi trước khi đủ phiên; bộ ghi không tự dừng tool flash."; NoticeOnce("near-cap", "Log gần giới hạn", "Cần kiểm tra đoạn kết của trace sau phiên."); }
                long free = AvailableDiskBytes(active.DirectoryPath);
                // 268435456 bytes is 256 MiB. Because this check runs last, the low-disk warning
                // replaces any earlier detail text.
                if (free >= 0 && free < 268435456L) { stateDetail.Text = "Ổ lưu còn dưới 256 MiB. Log có thể bị thiếu nếu hết chỗ; bộ ghi không tự dừng tool đang chạy."; NoticeOnce("disk", "Ổ lưu sắp đầy", "Còn " + FormatSize(free) + "; không thay đổi phiên flash đang chạy."); }
            }
            catch (Exception ex) { status.Text = "KHÔNG ĐỌC ĐƯỢC TRẠNG THÁI LOG"; stateDetail.Text = ex.Message; }
        }
        /// <summary>
        /// HashSet.Add returns false for a key already present, so each notice reaches the timeline
        /// once per session.
        /// </summary>
        void NoticeOnce(string key, string title, string description) { if (notices.Add(key)) AddEvent(title, description); }
        /// <summary>
        /// Below 1048576 bytes it shows KiB with one decimal, e.g. 1536 gives 1.5 KiB; otherwise
        /// MiB, e.g. 5242880 gives 5.0 MiB.
        /// </summary>
        static string FormatSize(long size) { return size < 1048576 ? (size / 1024.0).ToString("0.0") + " KiB" : (size / 1048576.0).ToString("0.0") + " MiB"; }
        /// <summary>
        /// Needs the confirmation ticked again after start. If RecorderCore.Stop reports the config
        /// was not restored, active stays set so Stop can be retried and the session folder is
        /// kept.
        /// </summary>
        void StopSession()
        {
            if (BlockConfigChange()) return;
            if (active == null || !ready.Checked) return;
            try
            {
                UseWaitCursor = true;
                SessionInfo closing = active; RestoreResult restored = RecorderCore.Stop(closing);
                if (!restored.Restored) { AddEvent("Chưa khôi phục", restored.Message); MessageBox.Show(this, restored.Message + "\r\nGiữ lại thư mục phiên và bản cấu hình gốc.", "Cần xử lý cấu hình", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                active = null; ready.Checked = false; ready.Text = "Tôi đã đóng tool flash trước khi bật ghi";
                status.Text = "ĐÃ KHÔI PHỤC CẤU HÌNH"; status.ForeColor = blue;
                // The export is async void and returns at its first await, so the finally below
                // runs UpdateButtons while exporting is still true.
                AddEvent("Đã kết thúc ghi", restored.Message); lastCompleted = closing; ExportFinishedSession(closing);
                return;
            }
            catch (Exception ex) { ShowError("Chưa hoàn tất đóng phiên", ex); return; }
            finally { UseWaitCursor = false; UpdateButtons(); }
        }
        /// <summary>
        /// Opens in the output folder when it exists; returns null on cancel.
        /// </summary>
        string ChooseSession()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Chọn thư mục của một phiên đã ghi (có recovery journal)", SelectedPath = Directory.Exists(output.Text) ? output.Text : "" })
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
        }
        /// <summary>
        /// Only directs the user to recover the old session and start a new one.
        /// </summary>
        void ResumeSession() { MessageBox.Show(this, "Dùng Khôi phục phiên cũ rồi tạo phiên ghi mới với adapter đang chọn."); }
        /// <summary>
        /// Requires the host idle and the confirmation ticked. lastFolder is set to the chosen path
        /// whether or not recovery succeeds; only a restored session becomes lastCompleted and is
        /// exported.
        /// </summary>
        void RecoverSession()
        {
            if (BlockConfigChange()) return;
            if (!ready.Checked) { MessageBox.Show(this, "Đóng tool flash và đánh dấu xác nhận trước khi khôi phục cấu hình của phiên cũ."); return; }
            string path = ChooseSession(); if (path == null) return;
            try
            {
                RestoreResult result = RecorderCore.Recover(path); lastFolder = path; AddEvent(result.Restored ? "Đã khôi phục phiên cũ" : "Chưa khôi phục", result.Message);
                if (result.Restored) { lastCompleted = result.Session; status.Text = "ĐÃ KHÔI PHỤC CẤU HÌNH"; ExportFinishedSession(result.Session); }
                else MessageBox.Show(this, result.Message, "Cần xử lý cấu hình", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                UpdateButtons();
            }
            catch (Exception ex) { ShowError("Không khôi phục được phiên", ex); }
        }
        /// <summary>
        /// Returns immediately if an export is already running. PackageExporter.Export runs on the
        /// thread pool so the window stays responsive, and the code after the await continues on
        /// the UI thread where the labels are updated.
        /// </summary>
        async void ExportFinishedSession(SessionInfo session)
        {
            if (exporting) return;
            exporting = true; UpdateButtons(); status.Text = "ĐÃ KHÔI PHỤC • ĐANG TẠO ZIP"; stateDetail.Text = "Đang đóng gói dữ liệu; các file gốc vẫn được giữ lại.";
            try
            {
                string zip = await Task.Run(delegate { return PackageExporter.Export(session); });
                long rawSize;
                // Reads the ZIP back to find the rp1210.log entry; a missing or empty entry gives
                // a size of 0 and the status reporting that no protocol log was captured.
                using (ZipArchive archive = ZipFile.OpenRead(zip)) { ZipArchiveEntry raw = archive.GetEntry("rp1210.log"); rawSize = raw == null ? 0 : raw.Length; }
                folderLabel.Text = zip;
                status.Text = rawSize > 0 ? "ĐÃ LƯU GÓI PHIÊN" : "ĐÃ LƯU ZIP • CHƯA CÓ LOG";
                stateDetail.Text = rawSize > 0 ? "Đã lưu ZIP; chưa xác nhận đủ TX/RX. Xem CAPTURE-STATUS.txt trước khi gửi." : "ZIP chỉ có thông tin phiên; chưa thu được dữ liệu giao thức từ driver.";
                AddEvent("Đã đóng gói", Path.GetFileName(zip));
            }
            catch (Exception ex) { status.Text = "ĐÃ KHÔI PHỤC • CHƯA TẠO ZIP"; stateDetail.Text = "Dữ liệu gốc vẫn còn. Đóng tool nếu log đang bị giữ, kiểm tra dung lượng rồi bấm Xuất ZIP để thử lại."; AddEvent("Tạo ZIP chưa thành công", ex.Message); MessageBox.Show(this, "Cấu hình đã được khôi phục. Dữ liệu gốc vẫn được giữ lại.\r\n\r\n" + ex.Message + "\r\n\r\nBấm Xuất ZIP để thử lại sau khi xử lý nguyên nhân.", "Chưa tạo được ZIP", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { exporting = false; UpdateButtons(); }
        }
        /// <summary>
        /// Queries the drive holding the full path's root; any failure returns -1, which callers
        /// treat as unknown and skip their space checks.
        /// </summary>
        static long AvailableDiskBytes(string path) { try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace; } catch { return -1; } }
        /// <summary>
        /// Times are local wall-clock hours, minutes and seconds; each new row is scrolled into
        /// view.
        /// </summary>
        void AddEvent(string title, string text) { ListViewItem item = new ListViewItem(DateTime.Now.ToString("HH:mm:ss")); item.SubItems.Add(title); item.SubItems.Add(text); timeline.Items.Add(item); item.EnsureVisible(); }
        /// <summary>
        /// Walks the whole InnerException chain, so an UnauthorizedAccessException nested at any
        /// depth adds the administrator hint.
        /// </summary>
        void ShowError(string title, Exception ex) { AddEvent(title, ex.Message); bool access = false; for (Exception cur = ex; cur != null; cur = cur.InnerException) if (cur is UnauthorizedAccessException) access = true; string hint = access ? "\r\n\r\nĐóng tool flash rồi mở bộ ghi bằng Run as administrator nếu cần ghi cấu hình driver. Không đổi quyền thư mục hệ thống." : ""; MessageBox.Show(this, ex.Message + hint, title, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        /// <summary>
        /// Cancels closing while a session is active or an export runs, so a changed driver config
        /// is not left without a restore.
        /// </summary>
        void OnClosing(object sender, FormClosingEventArgs e) { if (exporting || active != null) { MessageBox.Show(this, "Phiên ghi tool khác vẫn đang mở. Có thể thu nhỏ cửa sổ để làm việc. Sau khi tool đã hoàn tất và đã đóng, bấm Khôi phục & đóng gói trước khi đóng bộ Maxxforce Flash.", "Đang ghi log"); e.Cancel = true; } }
        /// <summary>
        /// Disposes the polling timer with the form.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing && timer != null) timer.Dispose(); base.Dispose(disposing); }
    }
}
