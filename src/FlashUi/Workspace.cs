/*
 * Builds themed WinForms controls whose colors and sizes can be reapplied later. Each factory
 * wires a control and registers closures in the theme, sizing or dataUpdates lists, which Update,
 * Refresh and RefreshData replay against the current Colors palette and Scale. Fonts are cached by
 * size, weight and family, and freed in Dispose. PasswordFrame wraps a masked TextBox with a
 * Show/Hide button, lays both out by hand, draws an arc-over-rectangle icon and remasks the text
 * when focus leaves, the frame hides or the box is disabled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MelviRo.FlashUi {
    public sealed class Workspace : IDisposable {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        /// <summary>
        /// Every theme closure and paint handler calls this, so a new palette shows on the next
        /// Refresh, Update or repaint.
        /// </summary>
        public Func<Palette> Colors;
        /// <summary>
        /// Multiplies pixel sizes in the sizing closures and paint handlers; controls only pick up
        /// a new value after Update or their next paint.
        /// </summary>
        public float Scale = 1F;
        /// <summary>
        /// One refresher per Data table, replayed by RefreshData.
        /// </summary>
        private readonly List<Action> dataUpdates = new List<Action>();
        private readonly List<Font> fonts = new List<Font>();
        /// <summary>
        /// Color closures; they are kept apart from sizing so Refresh can recolor without relayout.
        /// </summary>
        private readonly List<Action> theme = new List<Action>();
        private readonly List<Action> sizing = new List<Action>();
        public Workspace(Func<Palette> colors) { Colors = colors; }
        public Font Font(float px, bool bold = false, bool mono = false) {
            // Rounds to the nearest half pixel, then floors at 11*Scale. For example, px 13 at
            // Scale 1.25 gives 16.25, which doubles to 32.5, rounds away from zero to 33, and
            // halves to 16.5. px 10 at Scale 1.25 gives 12.5, raised to 13.75.
            float size = (float)Math.Round(px * Scale * 2.0, MidpointRounding.AwayFromZero) / 2f; size = Math.Max(11F * Scale, size);
            // Cache hit needs a size within 0.01, the same bold flag and the same family; the
            // fonts are pixel-unit, so Size is in pixels.
            Font font = fonts.Find(x => Math.Abs(x.Size - size) < 0.01 && x.Bold == bold && x.FontFamily.Name == (mono ? "Consolas" : "Segoe UI"));
            if (font == null) { font = new Font(mono ? "Consolas" : "Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel); fonts.Add(font); }
            return font;
        }
        /// <summary>
        /// Unlike Font, no half-pixel rounding, minimum size or bold variant is applied.
        /// </summary>
        public Font DisplayFont(float px) { float size = px * Scale; Font font = fonts.Find(x => x.FontFamily.Name == "Bahnschrift" && Math.Abs(x.Size - size) < 0.01); if (font == null) { font = new Font("Bahnschrift", size, FontStyle.Regular, GraphicsUnit.Pixel); fonts.Add(font); } return font; }
        public Label Label(string text, bool bold) {
            Label l = new Label { Text = text, AutoSize = false, Dock = DockStyle.Fill, Margin = Padding.Empty, UseMnemonic = false };
            // Bold labels get the Text color and others Muted, reread from the palette on each
            // replay.
            theme.Add(() => { l.ForeColor = bold ? Colors().Text : Colors().Muted; l.BackColor = Colors().Card; });
            sizing.Add(() => { l.Font = Font(13F, bold, false); });
            return l;
        }
        public Card Card(string heading, string hint) {
            // A null or empty heading makes the card headerless, which drops its top padding from
            // 61 to 17 scaled pixels.
            var c = new Card { Heading = heading, Hint = hint, Headerless = String.IsNullOrEmpty(heading), Colors = Colors, Dock = DockStyle.Fill };
            theme.Add(() => { c.BackColor = Colors().Card; c.ForeColor = Colors().Text; c.Invalidate(); });
            sizing.Add(() => {
                c.Scale = Scale; c.Font = Font(11F, false, false); c.HeadingFont = Font(15F, true, false);
                // At Scale 1.5 with a heading this yields Padding(27, 91, 27, 25), since the int
                // casts truncate 91.5 and 25.5.
                c.Padding = new Padding((int)(18 * Scale), (int)((c.Headerless ? 17 : 61) * Scale), (int)(18 * Scale), (int)(17 * Scale)); c.Invalidate();
            });
            return c;
        }
        public TableLayoutPanel Grid(int columns) {
            var g = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = columns, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty };
            // Starts with one 100% row; Data clears it and builds its own rows.
            g.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            theme.Add(() => g.BackColor = Colors().Card);
            return g;
        }
        public InputFrame Input(Control input) {
            TextBox box = input as TextBox;
            // A TextBox with a system or explicit password character gets a PasswordFrame. The 4
            // px margin is replaced by the scaled margin once Update runs.
            InputFrame frame = (box != null && (box.UseSystemPasswordChar || box.PasswordChar != '\0')) ? new PasswordFrame(box, Colors) : new InputFrame(input, Colors); frame.Dock = DockStyle.Fill; frame.Margin = new Padding(0, 4, 0, 4);
            theme.Add(() => {
                input.BackColor = frame.BackColor = Colors().Input; input.ForeColor = Colors().Text; frame.Invalidate();
            });
            sizing.Add(() => {
                // Only a TextBox named "HexInput" gets the monospace font.
                frame.Scale = Scale; input.Font = Font(14F, false, input is TextBox && input.Name == "HexInput");
                if (input is ComboBox) ((ComboBox)input).ItemHeight = (int)(23 * Scale);
                frame.Margin = new Padding(0, (int)(6 * Scale), 0, (int)(6 * Scale)); frame.PerformLayout();
            });
            return frame;
        }
        public Control Field(TableLayoutPanel g, int row, string caption, Control input) {
            // Column styles are created only by the first Field call on a grid; each call then
            // adds its own sizing closure rescaling the 136 px caption column.
            if (g.ColumnStyles.Count == 0) { g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 136)); g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); }
            g.Controls.Add(Label(caption, false), 0, row); InputFrame frame = Input(input); g.Controls.Add(frame, 1, row); sizing.Add(() => g.ColumnStyles[0].Width = 136 * Scale); return frame;
        }
        /// <summary>
        /// Wraps the fixed flag in a function so both overloads share one painter.
        /// </summary>
        public void Button(Button b, bool primary) { Button(b, () => primary); }
        public void Button(Button b, Func<bool> primaryNow) {
            // Resets any spans so the button fills exactly one cell when its parent is a
            // TableLayoutPanel.
            TableLayoutPanel p = b.Parent as TableLayoutPanel; if (p != null) { p.SetColumnSpan(b, 1); p.SetRowSpan(b, 1); }
            b.AutoSize = false; b.Dock = DockStyle.Fill; b.UseVisualStyleBackColor = false; b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0;
            // Hover state lives in this closure, one per button, and drives the Soft fill below.
            bool hover = false; b.MouseEnter += delegate { hover = true; b.Invalidate(); }; b.MouseLeave += delegate { hover = false; b.Invalidate(); };
            b.Paint += (sender, e) => {
                Palette p2 = Colors(); bool primary = primaryNow();
                // Priority: disabled, then primary (Accent), then hover (Soft), otherwise Card.
                Color fill = !b.Enabled ? p2.Disabled : (primary ? p2.Accent : (hover ? p2.Soft : p2.Card));
                // Primary text is white on a light palette background (brightness above .5), else
                // the background color.
                Color foreground = !b.Enabled ? p2.Muted : (primary ? (p2.Background.GetBrightness() > .5 ? Color.White : p2.Background) : p2.Text);
                // The parent's color is used only when fully opaque; it fills the corners outside
                // the rounded shape.
                Color backdrop = (b.Parent != null && b.Parent.BackColor.A == 255) ? b.Parent.BackColor : p2.Card;
                using (SolidBrush owner = new SolidBrush(backdrop)) e.Graphics.FillRectangle(owner, b.ClientRectangle);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Half-pixel inset keeps the 1 px outline inside the client area; corner radius is
                // 5*Scale.
                using (GraphicsPath path = Drawing.Round(new RectangleF(.5F, .5F, b.Width - 1, b.Height - 1), 5F * Scale)) {
                    using (SolidBrush brush = new SolidBrush(fill)) e.Graphics.FillPath(brush, path);
                    using (Pen pen = new Pen(primary && b.Enabled ? p2.Accent : p2.Border)) e.Graphics.DrawPath(pen, path);
                }
                TextRenderer.DrawText(e.Graphics, b.Text, b.Font, b.ClientRectangle, foreground, TextFormatFlags.Default | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                // Focus cue is inset 4 px and drawn in Accent over the fill.
                if (b.Focused) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(b.ClientRectangle, -4, -4), p2.Accent, fill);
            };
            theme.Add(() => { b.BackColor = Colors().Card; b.ForeColor = Colors().Text; b.Invalidate(); });
            // Right margin spaces neighbouring buttons by 8*Scale.
            sizing.Add(() => { b.Font = Font(13F, true, false); b.Margin = new Padding(0, 3, (int)(8 * Scale), 3); });
        }
        public TableLayoutPanel Stack(string caption, Control input, out Label label) {
            TableLayoutPanel g = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty, Padding = Padding.Empty };
            // The caption row is 20 px, rescaled on Update; the input row takes the rest.
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); g.RowStyles.Add(new RowStyle(SizeType.Absolute, 20)); g.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Label l = new Label { Text = caption, AutoSize = false, Dock = DockStyle.Fill, Margin = Padding.Empty, UseMnemonic = false, TextAlign = ContentAlignment.BottomLeft, AutoEllipsis = true };
            InputFrame frame = Input(input); g.Controls.Add(l, 0, 0); g.Controls.Add(frame, 0, 1);
            theme.Add(() => { g.BackColor = l.BackColor = Colors().Card; l.ForeColor = Colors().Muted; }); sizing.Add(() => { l.Font = Font(11F, true, false); g.RowStyles[0].Height = 20 * Scale; frame.Margin = new Padding(0, (int)(3 * Scale), 0, 0); });
            label = l; return g;
        }
        /// <summary>
        /// Paint-only: it registers no theme or sizing closure. A non-null text function replaces
        /// c.Text, and warning turns the text Warning-colored while enabled.
        /// </summary>
        public void Check(CheckBox c, Func<string> text, Func<bool> warning) {
            c.Paint += (sender, e) => {
                Palette p = Colors(); Graphics g = e.Graphics; Color backdrop = (c.Parent != null && c.Parent.BackColor.A == 255) ? c.Parent.BackColor : p.Card; using (SolidBrush owner = new SolidBrush(backdrop)) g.FillRectangle(owner, c.ClientRectangle);
                // The square is 17*Scale wide at x = 2, vertically centered: height 30 at Scale 1
                // puts its top at y = 6.
                int box = (int)(17 * Scale); Rectangle r = new Rectangle(2, (c.Height - box) / 2, box, box);
                using (SolidBrush fill = new SolidBrush(c.Checked && c.Enabled ? p.Accent : p.Input)) g.FillRectangle(fill, r);
                using (Pen border = new Pen(!c.Enabled ? p.Disabled : (c.Checked ? p.Accent : p.Border))) g.DrawRectangle(border, r);
                if (c.Checked) TextRenderer.DrawText(g, "✓", c.Font, r, c.Enabled ? (p.Background.GetBrightness() > .5 ? Color.White : p.Background) : p.Muted, TextFormatFlags.Default | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                string value = text != null ? text() : c.Text;
                // Text starts after the box plus a 10*Scale gap; width is clamped to at least 1 so
                // a narrow control still draws.
                TextRenderer.DrawText(g, value, c.Font, new Rectangle(box + (int)(10 * Scale), 0, Math.Max(1, c.Width - box - (int)(10 * Scale)), c.Height), !c.Enabled ? p.Muted : ((warning != null && warning()) ? p.Warning : p.Text), TextFormatFlags.Default | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            };
        }
        public static void Cue(TextBox box, string text) {
            // The message goes to the native handle, so it is resent on every HandleCreated and
            // sent at once if a handle already exists.
            EventHandler apply = delegate { SendMessage(box.Handle, 0x1501, (IntPtr)1, text); }; box.HandleCreated += apply; if (box.IsHandleCreated) apply(box, EventArgs.Empty);
        }
        public void Menu(Button b, params MenuEntry[] entries) {
            // The menu is disposed together with the button that opens it.
            ContextMenuStrip menu = new ContextMenuStrip(); b.Disposed += delegate { menu.Dispose(); };
            foreach (MenuEntry entry in entries) { MenuEntry current = entry; ToolStripMenuItem item = new ToolStripMenuItem(current.Text); item.Click += delegate { current.Run(); }; menu.Items.Add(item); }
            // Runs on each opening: refreshes the font and enables each item from its entry's
            // Enabled function, where null means enabled. Items are matched to entries by index.
            menu.Opening += delegate { menu.Font = Font(13F, false, false); for (int i = 0; i < entries.Length; i++) menu.Items[i].Enabled = entries[i].Enabled == null || entries[i].Enabled(); };
            // Opens the menu just below the button's lower edge.
            b.Click += delegate { menu.Show(b, new Point(0, b.Height)); };
        }
        public void Notice(Control l) {
            // Left accent stripe is 3*Scale wide but never under 3 px.
            l.Paint += (sender, e) => { using (SolidBrush b = new SolidBrush(Colors().Warning)) e.Graphics.FillRectangle(b, 0, 0, Math.Max(3, (int)(3 * Scale)), l.Height); };
            theme.Add(() => { l.BackColor = Colors().WarningFill; l.ForeColor = Colors().Warning; Label label = l as Label; if (label != null) label.TextAlign = ContentAlignment.MiddleLeft; });
            sizing.Add(() => { l.Font = Font(12F, false, false); l.Padding = new Padding((int)(12 * Scale), 0, (int)(12 * Scale), 0); });
        }
        public TableLayoutPanel Data(string[] captions, Func<string[]> values) {
            // Clears the single row Grid added so there is exactly one row style per caption.
            TableLayoutPanel g = Grid(2); g.RowCount = captions.Length; g.RowStyles.Clear(); g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 126)); g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            List<Label> labels = new List<Label>();
            for (int r = 0; r < captions.Length; r++) {
                // Rows share height equally: 4 captions give 25% each.
                g.RowStyles.Add(new RowStyle(SizeType.Percent, 100F / captions.Length));
                Label caption = Label(captions[r], false); caption.TextAlign = ContentAlignment.MiddleLeft; caption.Margin = new Padding(0, 0, 0, 1);
                // Shows a dash until the first update fills it.
                Label value = Label("—", true); value.Margin = new Padding(0, 0, 0, 1); value.TextAlign = ContentAlignment.MiddleLeft;
                g.Controls.Add(caption, 0, r); g.Controls.Add(value, 1, r); labels.Add(value);
            }
            g.CellPaint += (sender, e) => {
                // Separators go under caption cells only, skipping the last row, and span the
                // whole grid width.
                if (e.Column != 0 || e.Row >= captions.Length - 1) return;
                using (Pen p = new Pen(Colors().Border)) e.Graphics.DrawLine(p, 0, e.CellBounds.Bottom - 1, g.Width, e.CellBounds.Bottom - 1);
            };
            Action update = delegate {
                string[] value = values();
                // Missing, blank or whitespace values show a dash; values beyond the label count
                // are ignored.
                for (int i = 0; i < labels.Count; i++) labels[i].Text = i < value.Length && !String.IsNullOrWhiteSpace(value[i]) ? value[i] : "—";
            };
            dataUpdates.Add(update);
            sizing.Add(() => { g.ColumnStyles[0].Width = 126 * Scale; });
            // Runs once now, so values must already be callable when Data is called.
            update(); return g;
        }
        /// <summary>
        /// Sizing runs before theme so the invalidations issued by theme closures repaint with the
        /// new fonts and padding.
        /// </summary>
        public void Update() { foreach (Action resize in sizing) resize(); foreach (Action paint in theme) paint(); }
        public void RefreshData() { foreach (Action update in dataUpdates) update(); }
        /// <summary>
        /// Recolors and refreshes data without rerunning sizing.
        /// </summary>
        public void Refresh() { foreach (Action paint in theme) paint(); RefreshData(); }
        /// <summary>
        /// Frees only the cached fonts; controls still holding one must not draw afterwards.
        /// </summary>
        public void Dispose() { foreach (Font font in fonts) font.Dispose(); }
    }
    public sealed class PasswordFrame : InputFrame {
        /// <summary>
        /// True on runtimes with major version 5 or above.
        /// </summary>
        private static readonly bool NetMoi = Environment.Version.Major >= 5;
        private static Size DoChu(string t, Font f) { return TextRenderer.MeasureText(t, f); }
        /// <summary>
        /// On those runtimes the NoPadding flag is cleared before measuring.
        /// </summary>
        private static Size DoChu(string t, Font f, Size s, TextFormatFlags fl) { if (NetMoi) fl &= ~TextFormatFlags.NoPadding; return TextRenderer.MeasureText(t, f, s, fl); }
        private readonly TextBox box;
        private readonly Button reveal;
        public PasswordFrame(TextBox input, Func<Palette> colors) : base(input, colors) {
            // AutoSize is off so OnLayout can set the box height itself.
            box = input; box.AutoSize = false; Name = "ZipPasswordField"; box.AccessibleName = "ZIP password";
            // Swaps the system mask for an explicit bullet, since the toggle flips PasswordChar
            // between the bullet and '\0'.
            box.UseSystemPasswordChar = false; box.PasswordChar = '•';
            reveal = new Button { Name = "RevealPassword", Text = "Show", AccessibleName = "Show password", TabStop = true, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, Cursor = Cursors.Hand, Margin = Padding.Empty };
            reveal.FlatAppearance.BorderSize = 0; Controls.Add(reveal);
            reveal.Paint += (sender, e) => {
                Palette p = Colors();
                using (SolidBrush fill = new SolidBrush(p.Input)) e.Graphics.FillRectangle(fill, reveal.ClientRectangle);
                // Disabled text is the per-channel midpoint of Muted and Input: R values 120 and
                // 40 give 80.
                Color mark = reveal.Enabled ? p.Muted : Color.FromArgb((p.Muted.R + p.Input.R) / 2, (p.Muted.G + p.Input.G) / 2, (p.Muted.B + p.Input.B) / 2);
                TextRenderer.DrawText(e.Graphics, reveal.Text, reveal.Font, reveal.ClientRectangle, mark, TextFormatFlags.Default | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                if (reveal.Focused) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(reveal.ClientRectangle, -3, -3), p.Accent, p.Input);
            };
            reveal.Click += delegate {
                // Selection is saved and restored around the mask change so the caret and
                // selection stay in place.
                int start = box.SelectionStart; int length = box.SelectionLength;
                box.PasswordChar = box.PasswordChar == '\0' ? '•' : '\0'; reveal.Text = box.PasswordChar == '\0' ? "Hide" : "Show";
                reveal.AccessibleName = box.PasswordChar == '\0' ? "Hide password" : "Show password";
                box.Select(start, length); Invalidate();
            };
            box.TextChanged += delegate { Sync(); };
            // Disabling the box always remasks it.
            box.EnabledChanged += delegate { if (!box.Enabled) Mask(); Sync(); };
            Sync();
        }
        /// <summary>
        /// The button is usable only while the box is enabled and holds text.
        /// </summary>
        private void Sync() { if (reveal != null) { reveal.Enabled = box.Enabled && box.TextLength > 0; reveal.Invalidate(); } }
        private void Mask() {
            // These null checks cover calls arriving before the constructor body has assigned box
            // and reveal.
            if (box == null || reveal == null) return;
            box.PasswordChar = '•'; reveal.Text = "Show"; reveal.AccessibleName = "Show password"; Invalidate();
        }
        /// <summary>
        /// Leaving the frame always hides the password again.
        /// </summary>
        protected override void OnLeave(EventArgs e) { base.OnLeave(e); Mask(); }
        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); if (!Visible) Mask(); }
        protected override void OnLayout(LayoutEventArgs e) {
            base.OnLayout(e); if (box == null || reveal == null) return;
            // At Scale 1: inset 10 and the text starts at x = 34, after the icon.
            int inset = Math.Max(8, (int)(10 * Scale)), start = (int)(34 * Scale);
            // The button is at least 60*Scale wide, or wider to fit the measured "Show" text plus
            // an inset on each side.
            int buttonWidth = Math.Max((int)(60 * Scale), DoChu("Show", box.Font).Width + inset * 2);
            int border = Math.Max(2, (int)Math.Ceiling(2 * Scale));
            // The box height is the sample string's measured height plus max(1, ceil(Scale)),
            // capped to the inner height between borders and never below 1.
            int textHeight = Math.Min(Math.Max(1, Height - border * 2), DoChu("Ágjpqy", box.Font, Size.Empty, TextFormatFlags.NoPadding).Height + Math.Max(1, (int)Math.Ceiling(Scale)));
            // Vertically centered, and it leaves room for the button and an inset on the right.
            box.Bounds = new Rectangle(start, Math.Max(border, (Height - textHeight) / 2), Math.Max(1, Width - start - buttonWidth - inset), textHeight);
            // The button hugs the right border at full inner height and never starts left of the
            // text column.
            reveal.Bounds = new Rectangle(Math.Max(start, Width - buttonWidth - border), border, Math.Max(1, buttonWidth), Math.Max(1, Height - border * 2));
            // Colors and font are reapplied on every layout, then Sync refreshes the enabled
            // state.
            Palette p = Colors(); reveal.Font = box.Font; reveal.ForeColor = p.Muted; reveal.BackColor = p.Input; reveal.FlatAppearance.MouseOverBackColor = reveal.FlatAppearance.MouseDownBackColor = p.Soft; Sync();
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e); if (box == null || reveal == null) return; Palette p = Colors();
            // The icon sits 12*Scale from the left, its top 6*Scale above the vertical middle.
            float x = 12 * Scale, y = Height / 2f - 6 * Scale;
            // A 180-degree arc over a rectangle; pen width is at least 1.
            using (Pen pen = new Pen(box.Enabled ? p.Muted : p.Border, Math.Max(1F, 1.25F * Scale))) { e.Graphics.DrawArc(pen, x + 2 * Scale, y, 7 * Scale, 9 * Scale, 180, 180); e.Graphics.DrawRectangle(pen, x, y + 5 * Scale, 11 * Scale, 8 * Scale); }
        }
        /// <summary>
        /// A left click anywhere on the frame moves focus into an enabled box.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (box != null && box.Enabled && e.Button == MouseButtons.Left) box.Focus(); }
    }
}
