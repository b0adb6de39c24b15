/*
 * WinForms controls that draw parts of a four-step flashing screen by hand: a step bar, a file
 * tile, an ECM placeholder, option tiles, a status chip and a data holder for compare rows. Each
 * control reads colors and scale from delegates or a Workspace during paint and layout, so a
 * redraw uses whatever those return at that moment. FileTile and AreaTile take in controls made
 * elsewhere (a hidden text source, a Browse button, a check box) and place them by hand in
 * OnLayout. StatusBlock redraws only when RefreshIfChanged finds that its combined text has
 * changed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace MelviRo.FlashUi {
    /// <summary>
    /// Paints four equal columns and highlights the one at index Current(). OnPaint calls Colors
    /// and Current without a null check, so both must be set before the first paint. Scale
    /// multiplies every pixel measurement.
    /// </summary>
    public sealed class Steps : Control {
        public Func<Palette> Colors;
        public Func<int> Current;
        public float Scale = 1f;
        readonly string[] labels = new string[] { "Prepare file", "Identify ECM", "Confirm operation", "Review result" };
        public Steps() { DoubleBuffered = true; }
        protected override void OnPaint(PaintEventArgs e) {
            Palette p = Colors();
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int current = Current();
            // Each step gets a quarter of the width. For example, a Width of 800 gives w = 200, so
            // step 2 is highlighted from x 400 to 600.
            float w = Width / 4f;
            using (GraphicsPath path = Drawing.Round(new RectangleF(.5f, .5f, Width - 1, Height - 1), 6 * Scale)) {
                using (SolidBrush b = new SolidBrush(p.Card)) g.FillPath(b, path);
                // The clip keeps the highlight inside the rounded outline so it cannot paint over
                // the corners. Restoring the state afterwards keeps the border and the labels from
                // being clipped.
                GraphicsState state = g.Save();
                g.SetClip(path);
                // A Current() value outside 0–3 puts this rectangle outside the path, so no column
                // shows as highlighted.
                using (SolidBrush soft = new SolidBrush(p.Soft)) g.FillRectangle(soft, current * w, 0, w, Height);
                g.Restore(state);
                using (Pen pen = new Pen(p.Border)) g.DrawPath(pen, path);
            }
            for (int i = 0; i < 4; i++) {
                if (i > 0) using (Pen pen = new Pen(p.Border)) g.DrawLine(pen, i * w, 0, i * w, Height);
                // The number circle is 23·Scale across and sits 18·Scale inside its column,
                // centred vertically. For example, Scale 1.5, i = 1 and w = 200 give d = 34 and x
                // = 227.
                int d = (int)(23 * Scale), x = (int)(i * w + 18 * Scale), y = (Height - d) / 2;
                Color c = i == current ? p.Accent : p.Muted;
                using (Pen pen = new Pen(i == current ? p.Accent : p.Border)) g.DrawEllipse(pen, x, y, d, d);
                TextRenderer.DrawText(g, (i + 1).ToString(), Font, new Rectangle(x, y, d, d), c, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                // The label width is the column width minus the circle and padding. It has a floor
                // of 1 so a narrow control never passes a negative width.
                TextRenderer.DrawText(g, labels[i], Font, new Rectangle(x + d + (int)(9 * Scale), 0, Math.Max(1, (int)w - d - (int)(38 * Scale)), Height), c,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }
        }
    }

    public sealed class FileTile : Panel {
        // Hosts the existing Browse button inside the tile rather than
        // leaving the button floating free.
        Control source;
        Button browse;
        Workspace ui;
        /// <summary>
        /// When Meta returns non-empty text, that text replaces the second line under the file
        /// name.
        /// </summary>
        public Func<string> Meta;
        /// <summary>
        /// Shown as the second line while no file is recognised.
        /// </summary>
        public string Formats = "BIN · NAV · MPC · ZIP";
        Label name = new Label(), meta = new Label();
        /// <summary>
        /// "FILE" marks that no file is recognised, and HasFile depends on this value.
        /// </summary>
        string kind = "FILE";
        public FileTile(Control original, Button choose, Workspace workspace) {
            DoubleBuffered = true; source = original; browse = choose; ui = workspace;
            Dock = DockStyle.Fill; Margin = Padding.Empty;
            // The original control stays as a hidden child, and its Text is the only input the
            // tile reads.
            Controls.Add(source); source.Visible = false;
            Controls.Add(name); Controls.Add(meta); Controls.Add(browse);
            browse.Dock = DockStyle.None;
            name.AutoEllipsis = meta.AutoEllipsis = true; name.UseMnemonic = meta.UseMnemonic = false;
            source.TextChanged += Changed;
            UpdateText();
        }
        void Changed(object s, EventArgs e) { UpdateText(); }
        public bool HasFile { get { return kind != "FILE"; } }

        /// <summary>
        /// Takes the first non-empty line of the source's text and treats the part before " / " as
        /// the main path. Its extension sets kind and decides what the two labels show.
        /// </summary>
        public void UpdateText() {
            string[] lines = (source.Text ?? "").Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            string text = lines.Length > 0 ? lines[0].Trim() : "";
            // For example, "C:\x\a.bin / b.nav\r\n512 KB" gives primary "C:\x\a.bin", ext "BIN",
            // name "a.bin / b.nav" and meta "512 KB".
            string primary = text.Split(new string[] { " / " }, StringSplitOptions.None)[0];
            string ext = "";
            // If Path rejects the string with ArgumentException, ext stays empty and the tile
            // shows that no file is selected.
            try { ext = Path.GetExtension(primary).TrimStart('.').ToUpperInvariant(); } catch (ArgumentException) { }
            bool kindExt = ext == "BIN" || ext == "NAV" || ext == "ZIP" || ext == "MPC";
            kind = kindExt ? ext : "FILE";
            string names = "";
            if (kindExt) {
                // The text after the main path, such as " / b.nav", is appended so any further
                // names stay visible.
                try { names = Path.GetFileName(primary) + text.Substring(primary.Length); } catch (ArgumentException) { names = text; }
            }
            name.Text = kindExt ? names : "No file selected";
            string custom = Meta != null ? Meta() : null;
            // Order of choice: first Meta's text, then the second line for a recognised file.
            // Otherwise Formats is shown when the text is empty or starts with "Select", and the
            // raw first line in any other case.
            meta.Text = !string.IsNullOrEmpty(custom) ? custom
                : (kindExt ? (lines.Length > 1 ? lines[1].Trim() : "")
                    : (text.Length == 0 || text.StartsWith("Select", StringComparison.OrdinalIgnoreCase) ? Formats : text));
            Invalidate();
        }
        protected override void OnLayout(LayoutEventArgs e) {
            base.OnLayout(e); float sc = ui.Scale;
            // Browse is set back to undocked because docking would override the SetBounds call
            // below.
            if (browse.Dock != DockStyle.None) browse.Dock = DockStyle.None;
            // The badge is at most 38·sc and at least 1 pixel square. x is where the labels start,
            // to the right of it.
            int icon = Math.Min((int)(38 * sc), Math.Max(1, Height - (int)(8 * sc))); int x = icon + (int)(12 * sc);
            int bw = (int)(112 * sc), bh = Math.Min((int)(32 * sc), Height);
            // Math.Max(x, …) stops the button from moving left over the badge when the tile is
            // narrow.
            browse.SetBounds(Math.Max(x, Width - bw), Math.Max(0, (Height - bh) / 2), bw, bh);
            int tw = Math.Max(1, browse.Left - x - (int)(10 * sc));
            name.SetBounds(x, Height / 2 - (int)(20 * sc), tw, (int)(21 * sc));
            meta.SetBounds(x, Height / 2 + (int)(1 * sc), tw, (int)(18 * sc));
            // Fonts and colors are applied again on every layout, so a new layout picks up current
            // scale and palette values.
            name.Font = ui.Font(14, true, false); meta.Font = ui.Font(12, false, false);
            Palette p = ui.Colors();
            name.ForeColor = p.Text; meta.ForeColor = p.Muted; name.BackColor = meta.BackColor = BackColor = p.Input;
        }
        protected override void OnPaint(PaintEventArgs e) {
            Palette p = ui.Colors(); float sc = ui.Scale; Graphics g = e.Graphics;
            g.Clear(p.Input);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Uses the same size formula as OnLayout so the badge lines up with where the labels
            // start.
            int s = Math.Min((int)(38 * sc), Math.Max(1, Height - (int)(8 * sc))); Rectangle icon = new Rectangle(0, (Height - s) / 2, s, s);
            using (GraphicsPath path = Drawing.Round(new RectangleF(icon.X + .5f, icon.Y + .5f, icon.Width - 1, icon.Height - 1), 4 * sc))
            using (Pen pen = new Pen(p.Border)) g.DrawPath(pen, path);
            TextRenderer.DrawText(g, kind, ui.Font(10, true, true), icon, p.Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
        /// <summary>
        /// Detaches the handler from the adopted source control before base disposal.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) source.TextChanged -= Changed; base.Dispose(disposing); }
    }

    /// <summary>
    /// Draws a centred icon box, a title and a wrapped message. known() chooses the glyph, its
    /// color and the title, and message() supplies the body each time it paints.
    /// </summary>
    public sealed class EcmPlaceholder : Control {
        readonly Workspace ui;
        readonly Func<bool> known;
        readonly Func<string> message;
        public EcmPlaceholder(Workspace workspace, Func<bool> identified, Func<string> detail) { ui = workspace; known = identified; message = detail; DoubleBuffered = true; Dock = DockStyle.Fill; Margin = Padding.Empty; }
        protected override void OnPaint(PaintEventArgs e) {
            Palette p = ui.Colors(); float sc = ui.Scale; Graphics g = e.Graphics; g.Clear(p.Card); bool k = known();
            int s = (int)(43 * sc); int x = (Width - s) / 2;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = Drawing.Round(new RectangleF(x, 0, s, s), 8 * sc)) using (Pen pen = new Pen(p.Border)) g.DrawPath(pen, path);
            TextRenderer.DrawText(g, k ? "✓" : "⌁", ui.Font(24), new Rectangle(x, 0, s, s), k ? p.Accent : p.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, k ? "ECM information received" : "No ECM information yet", ui.Font(16, true), new Rectangle(0, (int)(52 * sc), Width, (int)(24 * sc)), p.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // The message width is capped at 450·sc and centred. A null message draws as empty
            // text.
            string body = message(); int maxWidth = Math.Min(Width, (int)(450 * sc));
            TextRenderer.DrawText(g, body ?? "", ui.Font(13), new Rectangle((Width - maxWidth) / 2, (int)(83 * sc), maxWidth, Math.Max(1, Height - (int)(83 * sc))), p.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        }
    }

    /// <summary>
    /// Wraps an existing CheckBox in a rounded tile. A caption line appears under it only when the
    /// caption is not empty.
    /// </summary>
    public sealed class AreaTile : Panel {
        readonly Workspace ui;
        readonly CheckBox check;
        readonly Label hint = new Label();
        public AreaTile(Workspace workspace, CheckBox original, string caption) {
            DoubleBuffered = true; ui = workspace; check = original;
            Dock = DockStyle.Fill; Margin = new Padding(0, 0, 8, 0);
            Controls.Add(check); Controls.Add(hint);
            // Visibility is set once here from the caption. OnLayout checks it to choose between
            // the two-row and single-row arrangement.
            hint.Text = caption ?? ""; hint.UseMnemonic = false; hint.AutoEllipsis = true; hint.Visible = hint.Text.Length > 0;
            check.Dock = DockStyle.None; check.AutoSize = false;
        }
        protected override void OnLayout(LayoutEventArgs e) {
            base.OnLayout(e); float sc = ui.Scale;
            if (hint.Visible) {
                // Tile shape: check row, then the caption under its label.
                check.SetBounds((int)(12 * sc), (int)(8 * sc), Math.Max(1, Width - (int)(24 * sc)), (int)(27 * sc));
                hint.SetBounds((int)(33 * sc), (int)(38 * sc), Math.Max(1, Width - (int)(38 * sc)), (int)(19 * sc));
            } else {
                // Without a caption, the check box is centred vertically in the tile.
                check.SetBounds((int)(10 * sc), Math.Max(0, (Height - (int)(24 * sc)) / 2), Math.Max(1, Width - (int)(14 * sc)), (int)(24 * sc));
            }
            hint.Font = ui.Font(11); hint.ForeColor = ui.Colors().Muted;
            hint.BackColor = check.BackColor = ui.Colors().Input;
        }
        protected override void OnPaint(PaintEventArgs e) {
            Palette p = ui.Colors(); e.Graphics.Clear(p.Card); e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = Drawing.Round(new RectangleF(.5f, .5f, Width - 1, Height - 1), 4 * ui.Scale)) {
                using (SolidBrush b = new SolidBrush(p.Input)) e.Graphics.FillPath(b, path);
                using (Pen pen = new Pen(p.Border)) e.Graphics.DrawPath(pen, path);
            }
        }
    }

    // Draws the status chip with its tone dot and the next-action
    // line beneath it, both right-aligned.
    public sealed class StatusBlock : Control {
        readonly Workspace ui;
        public Func<string> Chip;
        public Func<string> Next;
        public Func<int> Tone;
        /// <summary>
        /// Key of the last painted Chip, Next and Tone values, used by RefreshIfChanged.
        /// </summary>
        string last;
        public StatusBlock(Workspace workspace) { ui = workspace; DoubleBuffered = true; Dock = DockStyle.Fill; Margin = Padding.Empty; }
        /// <summary>
        /// Combines all three values into one key, for example "Ready|Connect ECM|1". It
        /// invalidates only when the key differs, so callers can poll often without extra repaints.
        /// </summary>
        public void RefreshIfChanged() {
            string key = (Chip != null ? Chip() : "") + "|" + (Next != null ? Next() : "") + "|" + (Tone != null ? Tone() : 0);
            if (key != last) { last = key; Invalidate(); }
        }
        protected override void OnPaint(PaintEventArgs e) {
            Palette p = ui.Colors(); float sc = ui.Scale; Graphics g = e.Graphics;
            g.Clear(p.Card);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int tone = Tone != null ? Tone() : 0;
            string chip = Chip != null ? Chip() : "", next = Next != null ? Next() : "";
            Font chipFont = ui.Font(12, true);
            Size size = TextRenderer.MeasureText(g, chip, chipFont, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            // The chip width is the text width plus 36·sc of padding, capped at Width − 2 and
            // aligned right. For example, Width 300, text width 80 and sc 1 give w = 116 and x =
            // 183. y places the chip just above the vertical centre.
            int h = (int)(26 * sc), w = Math.Min(Width - 2, size.Width + (int)(36 * sc)), x = Width - w - 1, y = Math.Max(0, Height / 2 - h - (int)(1 * sc));
            using (GraphicsPath path = Drawing.Round(new RectangleF(x + .5f, y + .5f, w - 1, h - 1), h / 2f))
            using (Pen pen = new Pen(p.Border)) g.DrawPath(pen, path);
            // Tone 1 uses the accent color, 2 or more uses the warning color, and anything else
            // uses the muted color.
            Color dotColor = tone == 1 ? p.Accent : (tone >= 2 ? p.Warning : p.Muted);
            int d = (int)(8 * sc);
            using (SolidBrush b = new SolidBrush(dotColor)) g.FillEllipse(b, x + (int)(12 * sc), y + (h - d) / 2, d, d);
            TextRenderer.DrawText(g, chip, chipFont, new Rectangle(x + (int)(26 * sc), y, Math.Max(1, w - (int)(30 * sc)), h), p.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // The next-action line turns to the warning color at tone 2 or above and is drawn
            // below the centre line.
            TextRenderer.DrawText(g, next, ui.Font(12, true), new Rectangle(0, Height / 2 + (int)(3 * sc), Width, (int)(20 * sc)), tone >= 2 ? p.Warning : p.Accent, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }
    }

    // One row of the compare card: caption, file value, ECM value and mark.
    public sealed class CompareRow {
        public string Caption;
        public Func<string> File;
        public Func<string> Ecm;
        public Func<int> Mark;
        public Control FileControl;
        /// <summary>
        /// Stores the delegates without calling them, so the values are read only when the row is
        /// shown.
        /// </summary>
        public CompareRow(string caption, Func<string> file, Func<string> ecm, Func<int> mark) {
            Caption = caption; File = file; Ecm = ecm; Mark = mark;
        }
    }
}
