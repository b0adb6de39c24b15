using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MelviRo.FlashUi;
using MelviRo.Lic;
using MelviRo.Maxxforce.Renrimex;
using MiroviaHost.Stubs;

namespace MiroviaHost
{
    /// <summary>
    /// The host's part for the Classic Maxxforce panel: the security service, the licence as the panel's
    /// only permission, opening and leaving the session, and every ClassicParts control laid out with FlashUi.
    /// </summary>
    public sealed class HostWindow : Form
    {
        /// <summary>
        /// The window's background; every palette lookup below derives from it.
        /// </summary>
        private static readonly Color Back = Color.FromArgb(24, 31, 39);
        private const string ZipAsks = "ZIP password required";
        private readonly Workspace ui = new Workspace(() => Palette.For(Back));
        private readonly Label licence = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        public readonly MiroviaMaxxforceHost Panel;

        public HostWindow(string dataRoot, string configFile)
        {
            Text = "Mirovia host (example) — Classic Maxxforce"; Size = new Size(1260, 980); BackColor = Back; StartPosition = FormStartPosition.CenterScreen;
            // The security hooks are configured before the panel below is constructed.
            MiroviaMaxxforceHost.ConfigureSecurity(OnlineSecurityService.Calculate, OnlineSecurityService.Ready, OnlineSecurityService.End);
            // The panel's permission is the host's licence and nothing else.
            Panel = new MiroviaMaxxforceHost(dataRoot, configFile, () => MiroviaLic.DuocChay) { Visible = false };
            ClassicParts p = Panel.Parts;
            Label unused;

            Card connCard = ui.Card("", ""); TableLayoutPanel conn = Columns(ui.Grid(7), 100, -150, -190, -90, -150, -170, 100);
            conn.Controls.Add(ui.Stack("ADAPTER", p.Adapter, out unused), 0, 0); conn.Controls.Add(ui.Stack("PROTOCOL", p.Protocol, out unused), 1, 0);
            conn.Controls.Add(ui.Stack("ECM TYPE", p.EcmType, out unused), 2, 0); conn.Controls.Add(p.Rescan, 3, 0); conn.Controls.Add(p.CheckAdapter, 4, 0);
            conn.Controls.Add(p.Identify, 5, 0);
            // StatusTone 2 is shown with tone 1; 0, 1 and any other value pass through unchanged.
            StatusBlock status = new StatusBlock(ui) { Chip = p.StatusText, Next = p.FlashStatus, Tone = delegate { int t = p.StatusTone(); return t == 2 ? 1 : t; } };
            conn.Controls.Add(status, 6, 0); connCard.Controls.Add(conn);

            // Any non-zero MessageTone shows the message as a warning.
            CompareCard compare = new CompareCard(ui) { FileTitle = "FILE PLAN", EcmTitle = "ECM ON TRUCK", EcmFields = p.Ecm, Message = p.Message, MessageWarning = delegate { return p.MessageTone() != 0; } };
            FileTile tile = new FileTile(p.File, p.LoadFile, ui) { Meta = p.FileMeta, Formats = "BIN · NAV · HEX · ZIP" };
            compare.FileHead.Controls.Add(tile);
            TableLayoutPanel zip = Columns(ui.Grid(2), 100, -100);
            zip.Controls.Add(ui.Input(p.ZipPassword), 0, 0); zip.Controls.Add(p.OpenZip, 1, 0);
            compare.Rows.Add(new CompareRow("ZIP password", null, null, null) { FileControl = zip });
            // Each row looks its key up in a fresh p.Plan() on every refresh, so the values follow
            // the latest plan; a key the plan lacks shows null.
            foreach (string key in new[] { "File module", "ECM type", "Route", "Checksum", "Calibration", "Areas", "CRC (TProg)", "BIN name", "Parse" }) { string k = key; compare.Rows.Add(new CompareRow(k, delegate { return PlanValue(p.Plan(), k); }, null, null)); }
            compare.Rows.Add(new CompareRow("Note", p.PlanNote, null, null));
            Card ecmCard = ui.Card("", "");
            EcmPlaceholder placeholder = new EcmPlaceholder(ui, delegate { return p.Ecm().Count > 0; }, delegate { return p.Ecm().Count > 0 ? "The ECM fields are listed under ECM ON TRUCK." : p.EcmEmpty(); });
            ecmCard.Controls.Add(placeholder);

            // Column 5 is the only percent column, so it takes whatever width the fixed columns
            // leave.
            Card actCard = ui.Card("", ""); TableLayoutPanel act = Columns(ui.Grid(8), -62, -84, -84, -84, -90, 100, -130, -150);
            // The second row starts at zero height; the timer opens it to 34 while the recovery
            // control is shown.
            act.RowCount = 2; act.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            Label write = ui.Label("WRITE", true); write.TextAlign = ContentAlignment.MiddleLeft; act.Controls.Add(write, 0, 0);
            CheckBox[] areas = { p.Pa, p.Str, p.Cal };
            for (int i = 0; i < 3; i++) act.Controls.Add(new AreaTile(ui, areas[i], ""), 1 + i, 0);
            act.Controls.Add(p.Parse, 4, 0); act.Controls.Add(p.Ready, 5, 0); act.Controls.Add(p.Simulate, 6, 0); act.Controls.Add(p.Flash, 7, 0);
            // The recovery control spans all eight columns and stays hidden until the timer shows
            // it.
            act.Controls.Add(p.Recovery, 0, 1); act.SetColumnSpan(p.Recovery, 8); p.Recovery.Visible = false;
            ui.Check(p.Parse, null, null); ui.Check(p.Ready, null, null); ui.Check(p.Recovery, null, delegate { return true; });
            actCard.Controls.Add(act);

            Card logCard = ui.Card("", ""); TableLayoutPanel log = ui.Grid(1); log.RowCount = 2; log.RowStyles.Clear(); log.RowStyles.Add(new RowStyle(SizeType.Absolute, 36)); log.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            TableLayoutPanel logHead = Columns(ui.Grid(6), -52, 100, -200, -96, -96, -96);
            Label logTitle = ui.Label("Log", true); logTitle.TextAlign = ContentAlignment.MiddleLeft; logHead.Controls.Add(logTitle, 0, 0);
            p.State.Dock = DockStyle.Fill; p.State.AutoEllipsis = true; p.State.TextAlign = ContentAlignment.MiddleLeft; logHead.Controls.Add(p.State, 1, 0);
            MiniProgress mini = new MiniProgress(ui, p.Progress); logHead.Controls.Add(mini, 2, 0);
            logHead.Controls.Add(p.Export, 3, 0); logHead.Controls.Add(p.Modules, 4, 0);
            Button more = new Button { Text = "⋯ More", Name = "MoreMenu" }; logHead.Controls.Add(more, 5, 0);
            LogTable table = new LogTable(p.Log, ui, false); log.Controls.Add(logHead, 0, 0); log.Controls.Add(table, 0, 1); logCard.Controls.Add(log);

            // Row 2 is the compare card's preferred height plus the 10 of its bottom margin set
            // below. For example, a preferred 300 gives an absolute row of 310. The log takes the
            // remaining height.
            TableLayoutPanel page = Rows(ui.Grid(1), -34, -96, -(compare.PreferredHeight + 10), -150, -90, 100);
            page.Padding = new Padding(14, 8, 14, 12); page.BackColor = Back;
            page.Controls.Add(licence, 0, 0); page.Controls.Add(connCard, 0, 1); page.Controls.Add(compare, 0, 2); page.Controls.Add(ecmCard, 0, 3); page.Controls.Add(actCard, 0, 4); page.Controls.Add(logCard, 0, 5);
            foreach (Control card in new Control[] { connCard, compare, ecmCard, actCard }) card.Margin = new Padding(0, 0, 0, 10);
            // The panel stays hidden; its controls are shown through this layout instead.
            Controls.Add(page); Controls.Add(Panel);

            foreach (Button b in new[] { p.Rescan, p.CheckAdapter, p.LoadFile, p.OpenZip, p.Identify, p.Export, p.Modules, p.Simulate, more }) ui.Button(b, false);
            ui.Button(p.Flash, delegate { return p.Flash.Enabled; });
            ui.Menu(more,
                new MenuEntry("Rescan drivers", delegate { return p.Rescan.Enabled; }, p.Rescan.PerformClick),
                new MenuEntry("V4.11 module reference…", null, p.ShowModules),
                new MenuEntry("Calibration code library…", null, p.ShowCodeLibrary),
                new MenuEntry("Correct checksum (new copy)…", p.CanCorrect, p.CorrectChecksum),
                new MenuEntry("Export logs…", p.CanExport, p.ExportLogs));
            ui.Update(); compare.Apply(); table.Apply();
            licence.Font = ui.Font(12); licence.ForeColor = Palette.For(Back).Muted; p.State.ForeColor = Palette.For(Back).Muted; p.State.BackColor = Palette.For(Back).Card;

            // The panel asks for a ZIP password through its file line; the host answers with its prompt.
            p.File.TextChanged += delegate { if (p.File.Text.EndsWith(ZipAsks, StringComparison.Ordinal)) BeginInvoke(new Action(AskZipPassword)); };
            // The panel's state is polled every 250 ms. Each step below changes the UI only on a
            // difference, so an idle tick causes no relayout or repaint.
            Timer timer = new Timer { Interval = 250 };
            string meta = null;
            timer.Tick += delegate {
                if (p.FileMeta() != meta) { meta = p.FileMeta(); tile.UpdateText(); }
                status.RefreshIfChanged(); compare.RefreshIfChanged(); mini.RefreshIfChanged(); placeholder.Invalidate();
                // The row height and the control's visibility change together, so the control is
                // never visible in a zero-height row.
                float recovery = p.ShowRecovery() ? 34 : 0; if (act.RowStyles[1].Height != recovery) { act.RowStyles[1].Height = recovery; p.Recovery.Visible = recovery > 0; }
                string title = "Mirovia host (example) — Classic Maxxforce" + (p.Busy() ? " — busy" : ""); if (Text != title) Text = title;
            };
            // Stopping the timer with the form keeps Tick from touching disposed controls.
            timer.Start(); Disposed += delegate { timer.Dispose(); ui.Dispose(); };
            // Run on Shown so the window handle exists before the callback's BeginInvoke.
            Shown += delegate { CheckLicence(); };
            // Closing is refused while the panel reports it cannot leave.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!Panel.TryLeave()) { e.Cancel = true; licence.Text = "An operation is running — wait for it to finish before closing."; } };
        }

        /// <summary>
        /// The session opens only once the licence server confirms the token; without a token the
        /// session opens and the panel's own activation messages refuse adapter access.
        /// </summary>
        private void CheckLicence()
        {
            // Without a token the session still opens; no licence check is made.
            if (!MiroviaLic.CoToken) { licence.Text = "No Mirovia licence: file jobs only; adapter access stays refused."; Panel.ActivateSession(); return; }
            licence.Text = "Checking the Mirovia licence with " + MiroviaLic.Server + "…";
            MiroviaLic.KiemNgam(delegate(MiroviaKq kq, string loi) {
                // The callback is marshalled to the UI thread. BeginInvoke throws
                // InvalidOperationException once the form's handle is gone, and the result is then
                // dropped.
                try { BeginInvoke(new Action(delegate {
                    licence.Text = kq == MiroviaKq.Ok ? "Mirovia licence confirmed" + (MiroviaLic.Xuong.Length > 0 ? " — " + MiroviaLic.Xuong : "") + "." : "Mirovia licence refused: " + loi;
                    // Only an Ok result opens the session; a refusal leaves it closed.
                    if (kq == MiroviaKq.Ok) Panel.ActivateSession();
                })); } catch (InvalidOperationException) { }
            });
        }

        private void AskZipPassword()
        {
            ClassicParts p = Panel.Parts;
            // The call was queued, so the file line is checked again; it may have changed since.
            if (!p.File.Text.EndsWith(ZipAsks, StringComparison.Ordinal)) return;
            // The first line of the file text is the name shown in the prompt.
            string name = p.File.Text.Split('\n')[0];
            string password = ZipPasswordPrompt.Ask(this, name, p.ZipPassword.TextLength > 0);
            // Null means the prompt was cancelled; the password and the file stay as they were.
            if (password == null) return;
            p.ZipPassword.Text = password;
            // Retries the open with the new password.
            p.OpenZip.PerformClick();
        }

        private static string PlanValue(IList<KeyValuePair<string, string>> plan, string key)
        {
            // The first row with the key wins; null when no row has it.
            foreach (KeyValuePair<string, string> row in plan) if (row.Key == key) return row.Value;
            return null;
        }

        /// <summary>Positive numbers are percent columns, negative ones absolute widths.</summary>
        private static TableLayoutPanel Columns(TableLayoutPanel grid, params int[] widths)
        {
            foreach (int w in widths) grid.ColumnStyles.Add(w > 0 ? new ColumnStyle(SizeType.Percent, w) : new ColumnStyle(SizeType.Absolute, -w));
            return grid;
        }

        private static TableLayoutPanel Rows(TableLayoutPanel grid, params int[] heights)
        {
            // Existing row styles are cleared so the row count matches the given heights.
            grid.RowStyles.Clear(); grid.RowCount = heights.Length;
            foreach (int h in heights) grid.RowStyles.Add(h > 0 ? new RowStyle(SizeType.Percent, h) : new RowStyle(SizeType.Absolute, -h));
            return grid;
        }
    }
}
