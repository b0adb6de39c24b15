/*
 * Custom WinForms pieces for a flashing screen. CompareCard paints a file-versus-ECM grid whose
 * captions, values, status marks, optional ECM key/value sub-grid and footer all come from
 * delegates. Those delegates are called again on every paint and on every RefreshIfChanged poll,
 * and a snapshot string of their results limits repaints to real changes. OnLayout places the two
 * header panels and any per-row file controls so they line up with what OnPaint draws.
 * MiniProgress and ProgressLine draw progress bars from a polled percentage. LayoutBatch suspends
 * layout across a control tree, and LogTable turns a hidden log text box into a TIME/TYPE/MESSAGE
 * grid refreshed by two timers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MelviRo.FlashUi
{
    /// <summary>
    /// File-versus-ECM comparison: one card with a shaded header band, a hairline grid
    /// and small status chips beside values.
    /// </summary>
    public sealed class CompareCard : Panel
    {
        /// <summary>
        /// Supplies the scale factor, fonts and palette; they are read again on every layout and
        /// paint, so a changed Scale shows after the next PerformLayout and Invalidate.
        /// </summary>
        private readonly Workspace ui;
        /// <summary>
        /// Child panels placed in the header band just after each column title; OnLayout owns their
        /// bounds, so anything set on them from outside is overwritten.
        /// </summary>
        public readonly System.Windows.Forms.Panel FileHead = new System.Windows.Forms.Panel();
        public readonly System.Windows.Forms.Panel EcmHead = new System.Windows.Forms.Panel();
        /// <summary>
        /// One entry per grid line, drawn top to bottom in list order; PreferredHeight and the grid
        /// lines count these entries.
        /// </summary>
        public readonly List<CompareRow> Rows = new List<CompareRow>();
        public Func<string> Message;
        public Func<bool> MessageWarning;
        public string FileTitle = "FILE";
        public string EcmTitle = "ECM ON TRUCK";
        /// <summary>
        /// Snapshot string built by RefreshIfChanged; null forces the next call to repaint.
        /// </summary>
        private string last;
        /// <summary>
        /// When set and returning a non-null list, the ECM column shows these pairs as a sub-grid
        /// and the per-row Ecm values and marks are not drawn.
        /// </summary>
        public Func<IList<KeyValuePair<string, string>>> EcmFields;

        public CompareCard(Workspace workspace)
        {
            ui = workspace;
            // OnPaint redraws the whole surface, and column widths depend on Width, so a resize
            // must repaint everything.
            DoubleBuffered = true;
            ResizeRedraw = true;
            Dock = DockStyle.Fill;
            Margin = Padding.Empty;
            FileHead.Margin = EcmHead.Margin = Padding.Empty;
            Controls.Add(FileHead);
            Controls.Add(EcmHead);
        }

        /// <summary>
        /// Sizes are design units times S. For example, with S = 1.5 the caption column is 225 px,
        /// the header 87 px and each row 51 px.
        /// </summary>
        private float S { get { return ui.Scale; } }
        private int CaptionWidth { get { return (int)(150 * S); } }
        private int Head { get { return (int)(58 * S); } }
        private int RowHeight { get { return (int)(34 * S); } }
        private int MessageHeight { get { return (int)(30 * S); } }
        /// <summary>
        /// With S = 1 and 4 rows this gives 58 + 4*34 + 30 + 2 = 226 px: header, rows and footer,
        /// plus 2 px.
        /// </summary>
        public int PreferredHeight { get { return Head + Rows.Count * RowHeight + MessageHeight + 2; } }
        /// <summary>
        /// Measured bold title width plus 26 scaled units. OnLayout uses it to offset the header
        /// panels and OnPaint uses it as the title box, which keeps both in step.
        /// </summary>
        private int TitleWidth(string text)
        {
            TextFormatFlags measure = Environment.Version.Major >= 5 ? TextFormatFlags.Default : TextFormatFlags.NoPadding;
            return TextRenderer.MeasureText(text, ui.Font(11, true), Size.Empty, measure).Width + (int)(26 * S);
        }

        public void Apply()
        {
            Palette p = ui.Colors();
            FileHead.BackColor = EcmHead.BackColor = p.Input;
            foreach (CompareRow row in Rows)
                if (row.FileControl != null) row.FileControl.BackColor = p.Card;
            // Clearing the snapshot makes the next RefreshIfChanged invalidate even when the
            // values are unchanged; call this after a palette or scale change.
            last = null;
            PerformLayout();
            Invalidate();
        }

        public void RefreshIfChanged()
        {
            // Every File, Ecm and Mark delegate, every ECM field and the footer go into one
            // string. For example, file "A", ECM "B" and mark 1 add "A|B|1\n".
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (CompareRow row in Rows)
                sb.Append(row.File != null ? row.File() : "").Append('|').Append(row.Ecm != null ? row.Ecm() : "").Append('|')
                  .Append(row.Mark != null ? row.Mark() : 0).Append('\n');
            if (EcmFields != null)
            {
                IList<KeyValuePair<string, string>> fields = EcmFields();
                if (fields != null)
                    foreach (KeyValuePair<string, string> field in fields)
                        sb.Append(field.Key).Append('=').Append(field.Value).Append('\n');
            }
            // Appends the footer text and then "True" or "False", so switching only the warning
            // state still counts as a change.
            sb.Append(Message != null ? Message() : "").Append(MessageWarning != null && MessageWarning());
            string now = sb.ToString();
            if (now != last) { last = now; Invalidate(); }
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Half of the width left after the caption column. For example, Width 750 with S = 1
            // gives col2 300, so the ECM column starts at x 450.
            int col2 = Math.Max(1, (Width - CaptionWidth) / 2);
            int divider = (int)(12 * S);
            // The header panels start right after their column's caption.
            int fileTitleWidth = TitleWidth(FileTitle);
            int ecmTitleWidth = TitleWidth(EcmTitle);
            // The title is drawn from CaptionWidth + 14 units, and TitleWidth adds 26 units to the
            // text, so the panel starts 12 units after the title text ends. The panel is 8 units
            // from the top and Head - 16 units tall, which is 42 px at S = 1.
            Rectangle fh = new Rectangle(CaptionWidth + fileTitleWidth, (int)(8 * S),
                Math.Max(1, col2 - fileTitleWidth - divider), Math.Max(1, Head - (int)(16 * S)));
            // Bounds are assigned only when they differ, so repeated layout passes do not reapply
            // the same bounds.
            if (FileHead.Bounds != fh) FileHead.Bounds = fh;
            Rectangle eh = new Rectangle(CaptionWidth + col2 + ecmTitleWidth, (int)(8 * S),
                Math.Max(1, col2 - ecmTitleWidth - divider), Math.Max(1, Head - (int)(16 * S)));
            if (EcmHead.Bounds != eh) EcmHead.Bounds = eh;
            for (int i = 0; i < Rows.Count; i++)
            {
                Control fileControl = Rows[i].FileControl;
                if (fileControl == null) continue;
                // A row's file control is added to this card's Controls on the first layout that
                // sees it.
                if (fileControl.Parent != this) Controls.Add(fileControl);
                // The control is inset 14 units into the file column and 3 units from the row top.
                // At S = 1 it is 28 px tall in a 34 px row and col2 - 26 px wide.
                Rectangle b = new Rectangle(
                    CaptionWidth + (int)(14 * S), Head + i * RowHeight + (int)(3 * S),
                    Math.Max(1, col2 - (int)(26 * S)), Math.Max(1, RowHeight - (int)(6 * S)));
                if (fileControl.Bounds != b) fileControl.Bounds = b;
            }
        }

        /// <summary>
        /// True only for strings of at least 5 characters, with no space, made of letters, digits,
        /// '-', '_' or '.', and holding at least one digit. For example, "AB12-3" is true, "ABCDE"
        /// is false with no digit, and "12 34" is false. Such values are drawn in the monospace
        /// font.
        /// </summary>
        private static bool Code(string v)
        {
            if (v.Length < 5 || v.IndexOf(' ') >= 0) return false;
            bool digit = false;
            foreach (char c in v)
            {
                if (char.IsDigit(c)) digit = true;
                else if (!char.IsLetter(c) && c != '-' && c != '_' && c != '.') return false;
            }
            return digit;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Palette p = ui.Colors();
            Graphics g = e.Graphics;
            // Clearing to the parent's color makes the area outside the rounded corners blend with
            // the surroundings.
            g.Clear(Parent != null ? Parent.BackColor : p.Background);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int col2 = Math.Max(1, (Width - CaptionWidth) / 2);
            int divider = CaptionWidth + col2, pad = (int)(14 * S);
            // The half-pixel inset places the 1 px antialiased border on pixel centers.
            using (GraphicsPath card = Drawing.Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 7 * S))
            {
                using (SolidBrush fill = new SolidBrush(p.Card)) g.FillPath(fill, card);
                // The header band is clipped to the card path so its square corners do not cover
                // the rounded top corners; Restore removes the clip again.
                GraphicsState layers = g.Save();
                g.SetClip(card);
                using (SolidBrush bandFill = new SolidBrush(p.Input))
                    g.FillRectangle(bandFill, 0, 0, Width, Head);
                g.Restore(layers);
                // Grid lines are drawn without antialiasing so they stay sharp 1 px hairlines.
                g.SmoothingMode = SmoothingMode.None;
                using (Pen line = new Pen(p.Border))
                {
                    g.DrawLine(line, 1, Head, Width - 2, Head);
                    // The caption separator spans only the header. The file/ECM divider runs down
                    // through every row but stops above the footer.
                    g.DrawLine(line, CaptionWidth, 1, CaptionWidth, Head);
                    g.DrawLine(line, divider, 1, divider, Head + Rows.Count * RowHeight);
                    for (int i = 1; i <= Rows.Count; i++) g.DrawLine(line, 1, Head + i * RowHeight, Width - 2, Head + i * RowHeight);
                }
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (Pen border = new Pen(p.Border)) g.DrawPath(border, card);
            }

            Font captionFont = ui.Font(11, true);
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;
            TextRenderer.DrawText(g, FileTitle, captionFont, new Rectangle(CaptionWidth + pad, 0, TitleWidth(FileTitle), Head), p.Muted, flags);
            TextRenderer.DrawText(g, EcmTitle, captionFont, new Rectangle(divider + pad, 0, TitleWidth(EcmTitle), Head), p.Muted, flags);

            Font body = ui.Font(13), bold = ui.Font(13, true), mono = ui.Font(13, true, true), mark = ui.Font(11, true);
            IList<KeyValuePair<string, string>> fields = EcmFields != null ? EcmFields() : null;
            for (int i = 0; i < Rows.Count; i++)
            {
                CompareRow r = Rows[i];
                int y = Head + i * RowHeight;
                // A heading row has no caption, no File delegate and no FileControl; its file
                // column is left empty, while its ECM cell is still drawn.
                bool heading = string.IsNullOrEmpty(r.Caption) && r.File == null && r.FileControl == null;
                TextRenderer.DrawText(g, r.Caption, body, new Rectangle(pad, y, CaptionWidth - pad, RowHeight), p.Muted, flags);
                // A row with a FileControl shows its file value through that control, so painting
                // it here would overlap.
                if (r.FileControl == null && !heading)
                {
                    string fileValue = r.File != null ? r.File() : null;
                    Value(g, fileValue, new Rectangle(CaptionWidth + pad, y, col2 - 2 * pad, RowHeight), bold, mono, p, 0, mark);
                }
                // Marks reach only the ECM column; file values always pass 0, which draws no chip.
                if (fields == null)
                {
                    string ecm = r.Ecm != null ? r.Ecm() : null;
                    Value(g, ecm, new Rectangle(divider + pad, y, Width - divider - 2 * pad, RowHeight), bold, mono, p, r.Mark != null ? r.Mark() : 0, mark);
                }
            }
            // The sub-grid is drawn after the row loop, on top of the ECM column that the loop
            // left empty.
            if (fields != null) EcmTable(g, fields, divider, p, bold, mono, mark);

            // The footer sits in the MessageHeight strip below the last row and uses the warning
            // color when MessageWarning returns true.
            string footer = Message != null ? Message() : null;
            if (!string.IsNullOrEmpty(footer))
                TextRenderer.DrawText(g, footer, ui.Font(12), new Rectangle(pad, Head + Rows.Count * RowHeight, Width - 2 * pad, MessageHeight),
                    MessageWarning != null && MessageWarning() ? p.Warning : p.Muted, flags);
        }

        /// <summary>ECM metadata as its own sub-grid in the ECM column. Rows first; when there
        /// are more fields than rows, the grid continues in a second column (2*rows max).</summary>
        private void EcmTable(Graphics g, IList<KeyValuePair<string, string>> fields, int x2, Palette p, Font bold, Font mono, Font mark)
        {
            // At most two fields per row are shown, spread over one or two columns. For example, 4
            // rows with 6 fields gives capacity 6 and 2 columns: fields 0-3 on the left and 4-5 on
            // the right. With 10 fields capacity is 8, so the last two are not drawn.
            int rows = Math.Max(1, Rows.Count);
            int capacity = Math.Min(fields.Count, rows * 2);
            int columns = capacity > rows ? 2 : 1;
            int keyPad = (int)(14 * S), gap = (int)(12 * S);
            // The space from x2 to the card edge is split evenly between the sub-grid columns.
            int width = Math.Max(1, (Width - x2) / columns);
            Font keyFont = ui.Font(12);
            TextFormatFlags lineFlags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            if (columns > 1)
            {
                g.SmoothingMode = SmoothingMode.None;
                using (Pen line = new Pen(p.Border))
                    g.DrawLine(line, x2 + width, Head, x2 + width, Head + rows * RowHeight);
                g.SmoothingMode = SmoothingMode.AntiAlias;
            }
            for (int c = 0; c < columns; c++)
            {
                // Column c covers fields c*rows up to but not including count, which is capped by
                // capacity.
                int first = c * rows, count = Math.Min(capacity, first + rows);
                int keyWidth = 0;
                for (int i = first; i < count; i++)
                    keyWidth = Math.Max(keyWidth, TextRenderer.MeasureText(g, fields[i].Key ?? "", keyFont, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width);
                // Key width is the widest key in this column plus 2 units, capped at 45% of the
                // column's inner width. For example, width 300 at S = 1 caps it at (300 - 28) *
                // 0.45 = 122 px.
                keyWidth = Math.Min(keyWidth + (int)(2 * S), (int)((width - 2 * keyPad) * 0.45f));
                for (int i = first; i < count; i++)
                {
                    int y = Head + (i - first) * RowHeight;
                    int x = x2 + c * width + keyPad;
                    TextRenderer.DrawText(g, fields[i].Key ?? "", keyFont, new Rectangle(x, y, keyWidth, RowHeight), p.Muted, lineFlags);
                    // The value starts 12 units after the key cell and gets whatever width is
                    // left, at least 1 px.
                    Value(g, fields[i].Value, new Rectangle(x + keyWidth + gap, y, Math.Max(1, width - 2 * keyPad - keyWidth - gap), RowHeight), bold, mono, p, 0, mark);
                }
            }
        }

        private void Value(Graphics g, string v, Rectangle r, Font bold, Font mono, Palette p, int markKind, Font markFont)
        {
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            // Null, blank or an em dash is drawn as a muted em dash, with no chip even when a mark
            // is given.
            if (string.IsNullOrWhiteSpace(v) || v == "—")
            {
                TextRenderer.DrawText(g, "—", bold, r, p.Muted, flags);
                return;
            }
            // Line breaks become spaces so a multi-line value still renders on one line.
            v = v.Replace("\r", " ").Replace("\n", " ").Trim();
            Font measured = Code(v) ? mono : bold;
            // Mark 1 draws a match chip, 2 a will-change chip and 3 a differs chip; any other
            // value draws no chip.
            string label = markKind == 3 ? "✗ differs" : markKind == 2 ? "will change" : markKind == 1 ? "✓ match" : null;
            // Room reserved for the chip is the label width plus 18 units; 0 when there is no
            // chip.
            int markCell = label == null ? 0 : TextRenderer.MeasureText(g, label, markFont, Size.Empty, TextFormatFlags.NoPadding).Width + (int)(18 * S);
            // Text width is the measured width plus 4 units, capped so the text, the chip and 10
            // units of spacing fit in r. Longer values end in an ellipsis.
            int textWidth = Math.Min(TextRenderer.MeasureText(g, v, measured, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width + (int)(4 * S), Math.Max(1, r.Width - markCell - (int)(10 * S)));
            TextRenderer.DrawText(g, v, measured, new Rectangle(r.X, r.Y, textWidth, r.Height), p.Text, flags);
            if (label == null) return;

            // Differs uses the warning color, match the accent color, and will-change the muted
            // color.
            Color color = markKind == 3 ? p.Warning : markKind == 1 ? p.Accent : p.Muted;
            int chipHeight = (int)(20 * S);
            // The chip sits 8 units after the text, not against the right edge. It is 20 units
            // tall and vertically centered, and a radius of half its height gives pill ends.
            RectangleF chip = new RectangleF(r.X + textWidth + (int)(8 * S) + .5f, r.Y + (r.Height - chipHeight) / 2 + .5f, markCell - 1, chipHeight - 1);
            using (GraphicsPath path = Drawing.Round(chip, chipHeight / 2f))
            using (Pen border = new Pen(color))
                g.DrawPath(border, path);
            TextRenderer.DrawText(g, label, markFont, Rectangle.Round(chip), color, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>Slim determinate progress: muted track, accent fill and the percentage
    /// beside the bar.</summary>
    public sealed class MiniProgress : Control
    {
        private readonly Workspace ui;
        private readonly Func<int> value;
        /// <summary>
        /// Starting at -1 makes the first RefreshIfChanged repaint unless the delegate itself
        /// returns -1.
        /// </summary>
        private int last = -1;

        public MiniProgress(Workspace workspace, Func<int> progress)
        {
            ui = workspace;
            value = progress;
            DoubleBuffered = true;
            Margin = Padding.Empty;
            Dock = DockStyle.Fill;
        }

        public void RefreshIfChanged()
        {
            // Polls the delegate and invalidates only when the number changed.
            int now = value();
            if (now != last) { last = now; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Palette p = ui.Colors();
            float scale = ui.Scale;
            Graphics g = e.Graphics;
            g.Clear(p.Card);
            // Values are clamped, so 150 draws 100% and -5 draws 0%.
            int percent = Math.Max(0, Math.Min(100, value()));
            int textWidth = (int)(46 * scale), bar = Math.Max(3, (int)(5 * scale));
            // The track leaves 46 units for the percentage text plus a 6 unit gap. The fill uses
            // integer math, so a 201 px track at 50% fills 100 px.
            int trackWidth = Math.Max(1, Width - textWidth - (int)(6 * scale));
            int y = (Height - bar) / 2;
            using (SolidBrush track = new SolidBrush(p.Disabled))
                g.FillRectangle(track, 0, y, trackWidth, bar);
            using (SolidBrush fill = new SolidBrush(p.Accent))
                g.FillRectangle(fill, 0, y, trackWidth * percent / 100, bar);
            TextRenderer.DrawText(g, percent + "%", ui.Font(12, true), new Rectangle(trackWidth, 0, Width - trackWidth, Height),
                p.Text, TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }
    }

    public static class LayoutBatch
    {
        /// <summary>
        /// Suspends layout on every control under <paramref name="root"/> that has children,
        /// breadth-first; <see cref="Resume"/> resumes them in reverse order.
        /// </summary>
        public static List<Control> Suspend(Control root)
        {
            List<Control> held = new List<Control>();
            Queue<Control> pending = new Queue<Control>();
            pending.Enqueue(root);
            while (pending.Count > 0)
            {
                Control c = pending.Dequeue();
                // Controls without children are neither suspended nor returned.
                if (c.Controls.Count == 0) continue;
                held.Add(c);
                c.SuspendLayout();
                foreach (Control child in c.Controls) pending.Enqueue(child);
            }
            return held;
        }

        public static void Resume(List<Control> list)
        {
            if (list == null) return;
            // Resuming in reverse breadth-first order lays out deeper containers before their
            // ancestors. Controls disposed in the meantime are skipped, and a null list does
            // nothing.
            for (int i = list.Count - 1; i >= 0; i--)
                if (!list[i].IsDisposed) list[i].ResumeLayout(true);
        }
    }

    /// <summary>
    /// Asks for a zip password; <see cref="Override"/> can answer instead of the dialog.
    /// </summary>
    public static class ZipPasswordPrompt
    {
        /// <summary>
        /// Called with the file name and the wrong-before flag; its result is returned as is,
        /// without the blank check the dialog path applies.
        /// </summary>
        public static Func<string, bool, string> Override;

        /// <summary>The entered password, or null when cancelled or left blank.</summary>
        public static string Ask(IWin32Window owner, string fileName, bool wrongBefore)
        {
            if (Override != null) return Override(fileName, wrongBefore);
            using (Form dialog = PasswordDialog.Create(owner, fileName, wrongBefore))
            {
                // The dialog must contain a TextBox named "ZipPassword" somewhere in its control
                // tree; Find returns an empty array otherwise, and indexing it throws.
                TextBox box = (TextBox)dialog.Controls.Find("ZipPassword", true)[0];
                bool confirmed = dialog.ShowDialog(owner) == DialogResult.OK;
                // Only an empty box yields null; whitespace-only text is returned unchanged.
                return confirmed && box.TextLength > 0 ? box.Text : null;
            }
        }
    }

    /// <summary>One menu action: its caption, an enabled check and the action to run.</summary>
    public sealed class MenuEntry
    {
        public string Text;
        /// <summary>
        /// Stored as given and not called here; running and enabling the entry is up to whoever
        /// consumes the menu.
        /// </summary>
        public Func<bool> Enabled;
        public Action Run;

        public MenuEntry(string text, Func<bool> enabled, Action run)
        {
            Text = text;
            Enabled = enabled;
            Run = run;
        }
    }
    /// <summary>Labelled percentage plus a determinate bar, polling a caller-supplied
    /// value.</summary>
    public sealed class ProgressLine : Control
    {
        private readonly Workspace ui;
        private readonly Func<int> value;

        /// <param name="progress">0-100, polled on each repaint; the caller schedules repaints.</param>
        public ProgressLine(Workspace workspace, Func<int> progress)
        {
            ui = workspace;
            value = progress;
            DoubleBuffered = true;
            Dock = DockStyle.Fill;
            Margin = Padding.Empty;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Palette p = ui.Colors();
            int percent = Math.Max(0, Math.Min(100, value()));
            Graphics g = e.Graphics;
            g.Clear(p.Card);
            // At S = 1 the label row spans y 0 to 23 and the bar is drawn from y 27 with a
            // thickness of 6 px. Label and percentage share one rectangle, aligned left and right.
            int header = (int)(23 * ui.Scale);
            TextRenderer.DrawText(g, "Programming progress", ui.Font(12), new Rectangle(0, 0, Width, header),
                p.Muted, TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, percent + "%", ui.Font(12, true), new Rectangle(0, 0, Width, header),
                p.Text, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            int bar = (int)(27 * ui.Scale);
            using (SolidBrush track = new SolidBrush(p.Disabled))
                g.FillRectangle(track, 0, bar, Width, Math.Max(3, (int)(6 * ui.Scale)));
            using (SolidBrush fill = new SolidBrush(p.Accent))
                g.FillRectangle(fill, 0, bar, Width * percent / 100, Math.Max(3, (int)(6 * ui.Scale)));
        }
    }

    /// <summary>
    /// Shows a hidden log TextBox as a TIME/TYPE/MESSAGE table. The table is rebuilt from the
    /// box's text (its last 501 lines) when the text changes or its length differs on a poll.
    /// </summary>
    public sealed class LogTable : Panel
    {
        private readonly DataGridView grid = new DataGridView();
        private readonly TextBoxBase source;
        private readonly Workspace ui;
        private readonly bool tags;
        /// <summary>
        /// Full text from the last rebuild; Sync skips the rebuild when the text has not changed.
        /// </summary>
        private string previous;
        /// <summary>
        /// TextChanged starts this timer, so a burst of appends leads to a single rebuild 100 ms
        /// after the first change.
        /// </summary>
        private readonly Timer debounce = new Timer { Interval = 100 };
        /// <summary>
        /// Catches length changes that raise no TextChanged; lastLength holds the length at the
        /// last Sync.
        /// </summary>
        private readonly Timer poll = new Timer { Interval = 400 };
        private int lastLength = -1;

        public LogTable(TextBoxBase original, Workspace workspace, bool hasTags)
        {
            source = original;
            ui = workspace;
            tags = hasTags;
            Dock = DockStyle.Fill;
            Margin = Padding.Empty;
            // Adding the box to this panel takes it from any earlier parent; it stays in the tree
            // hidden, and the grid shows its contents.
            Controls.Add(source);
            source.Visible = false;
            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AllowUserToDeleteRows = grid.AllowUserToResizeRows = grid.AllowUserToAddRows = false;
            grid.RowHeadersVisible = false;
            grid.BorderStyle = BorderStyle.None;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            grid.EnableHeadersVisualStyles = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.Columns.Add("time", "TIME");
            grid.Columns.Add("type", "TYPE");
            grid.Columns.Add("message", "MESSAGE");
            // Time and type keep fixed widths; MESSAGE takes the rest.
            DataGridViewColumn time = grid.Columns[0], type = grid.Columns[1];
            // Apply sets fixed widths for these two columns; the Fill sizing mode then gives
            // MESSAGE the rest.
            type.AutoSizeMode = time.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            foreach (DataGridViewColumn column in grid.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;
            Controls.Add(grid);
            source.TextChanged += Changed;
            // The timer stops itself so each burst rebuilds once.
            debounce.Tick += delegate { debounce.Stop(); Sync(); };
            poll.Tick += delegate { if (source.TextLength != lastLength) Sync(); };
            poll.Start();
            Sync();
        }
        private void Changed(object sender, EventArgs e) { if (!debounce.Enabled) debounce.Start(); }

        private void Sync()
        {
            // Length is recorded before the early return so the poll timer does not keep calling
            // Sync for text that has not changed.
            lastLength = source.TextLength;
            string now = source.Text;
            if (now == previous) return;
            previous = now;
            // Carriage returns are stripped before splitting on line feeds. Only the last 501
            // pieces are read, and a trailing newline's empty piece counts toward that limit.
            string[] all = now.Replace("\r", "").Split('\n');
            grid.Rows.Clear();
            for (int i = Math.Max(0, all.Length - 501); i < all.Length; i++)
            {
                string line = all[i];
                if (line.Length == 0) continue;
                string time = "", kind = "LOG", message = line;
                // A line counts as timestamped when it has at least 10 characters and colons at
                // positions 2 and 5. For example, "12:03:45  WRITE  block ok" gives time
                // "12:03:45"; with tags it gives type "WRITE" and message "block ok". Other lines
                // keep an empty time and type LOG.
                if (line.Length >= 10 && line[2] == ':' && line[5] == ':')
                {
                    time = line.Substring(0, 8);
                    message = line.Substring(8).TrimStart();
                    if (tags)
                    {
                        // The type ends at the first double space; a tag followed by only one
                        // space is not split off and stays in the message.
                        int gap = message.IndexOf("  ", StringComparison.Ordinal);
                        if (gap > 0) { kind = message.Substring(0, gap); message = message.Substring(gap).TrimStart(); }
                    }
                }
                grid.Rows.Add(time, kind, message);
            }
            // The grid scrolls to the newest row after each rebuild.
            if (grid.Rows.Count > 0) grid.FirstDisplayedScrollingRowIndex = grid.Rows.Count - 1;
        }

        public void Apply()
        {
            Palette p = ui.Colors();
            grid.BackgroundColor = BackColor = p.Card;
            grid.GridColor = p.Border;
            grid.DefaultCellStyle.BackColor = p.Card;
            grid.DefaultCellStyle.ForeColor = p.Text;
            grid.DefaultCellStyle.SelectionBackColor = p.Soft;
            grid.DefaultCellStyle.SelectionForeColor = p.Text;
            grid.DefaultCellStyle.Font = ui.Font(12, false, true);
            grid.DefaultCellStyle.Padding = new Padding((int)(10 * ui.Scale), 0, 2, 0);
            grid.ColumnHeadersDefaultCellStyle.BackColor = p.Input;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = p.Muted;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = p.Input;
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = p.Muted;
            grid.ColumnHeadersDefaultCellStyle.Font = ui.Font(11, true);
            grid.ColumnHeadersDefaultCellStyle.Padding = new Padding((int)(10 * ui.Scale), 0, 0, 0);
            grid.ColumnHeadersHeight = (int)(28 * ui.Scale);
            grid.RowTemplate.Height = (int)(27 * ui.Scale);
            // RowTemplate affects only rows added later, so rows already in the grid are resized
            // here.
            foreach (DataGridViewRow r in grid.Rows) r.Height = grid.RowTemplate.Height;
            // TIME gets 90 units and TYPE 80 units of width; MESSAGE fills the rest.
            grid.Columns[0].Width = (int)(90 * ui.Scale);
            grid.Columns[1].Width = (int)(80 * ui.Scale);
            grid.Columns[0].DefaultCellStyle.ForeColor = p.Muted;
            grid.Columns[1].DefaultCellStyle.ForeColor = p.Accent;
        }

        protected override void Dispose(bool disposing)
        {
            // Unhooks the text handler and disposes both timers so no Tick or TextChanged reaches
            // Sync after disposal.
            if (disposing) { source.TextChanged -= Changed; debounce.Dispose(); poll.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
