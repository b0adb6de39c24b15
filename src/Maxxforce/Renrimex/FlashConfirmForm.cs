/*
 * Builds a modal dialog from a FlashConfirmation and reports whether the technician chose to
 * write. The constructor lays out a two-column table of caption and value rows through Row,
 * coloring risky values amber. It then adds a prompt, a text box and a button row. The write
 * button stays disabled until the typed text equals the normalized code. Ask creates, shows and
 * disposes the dialog, and returns true only on an OK result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MelviRo.Maxxforce.Renrimex
{
    // Ngay trước khi ghi lên ECM mục tiêu, hộp thoại buộc người thợ gõ đúng
    // mã calibration rồi mới bật nút ghi màu đỏ; mặc định là Huỷ.
    internal sealed class FlashConfirmForm : Form
    {
        /// <summary>
        /// Threshold for the battery row: a reading of 11.87 shows "11.87 V" with the low warning
        /// in amber, while 12.00 shows "(đủ)" in green.
        /// </summary>
        internal const double BatteryWarnVolts = 12.0;
        static readonly Color Ink = Color.FromArgb(22, 43, 61);
        static readonly Color Muted = Color.FromArgb(81, 98, 110);
        static readonly Color Amber = Color.FromArgb(165, 69, 19);
        static readonly Color Green = Color.FromArgb(23, 120, 80);
        /// <summary>
        /// Normalized code the technician must retype; it is fixed for the life of the dialog.
        /// </summary>
        readonly string expected;
        readonly TextBox typed = new TextBox();
        readonly Button ok = new Button();
        readonly Button cancel = new Button();

        internal FlashConfirmForm(FlashConfirmation c)
        {
            // A null or blank code becomes an empty string, so the write button can never be
            // enabled and only Cancel can close the dialog.
            expected = (c.Code ?? "").Trim().ToUpperInvariant();
            Text = "Xác nhận trước khi FLASH";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.White;
            ForeColor = Ink;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            AutoScaleMode = AutoScaleMode.Dpi;

            var page = new TableLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2, Padding = new Padding(18, 14, 18, 14), Width = 760
            };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 560));

            // Recovery mode adds a prefix and turns the row amber; a null Target, Adapter or
            // Protocol falls back to a fixed placeholder, so the text never contains "null".
            Row(page, "Sắp ghi", (c.Recovery ? "GHI LẠI HỘP DỞ DANG — " : "") + c.Areas +
                " vào " + (c.Target ?? "ECM 0x00") + " qua " + (c.Adapter ?? "?") + " · " + (c.Protocol ?? "?"),
                c.Recovery ? Amber : Ink, true);
            // The mismatch note has two wordings, picked by whether CodeCaption is set; the row
            // turns amber only when NameMismatch is true.
            Row(page, "File", c.FileName + (c.NameMismatch
                ? (c.CodeCaption != null ? "   ⚠ tên file không có trong nội dung BIN" : "   ⚠ tên file mang mã khác mã bên trong") : ""),
                c.NameMismatch ? Amber : Ink);
            Row(page, c.CodeCaption ?? "Mã trong file", c.Code, Ink, true);
            Row(page, "Checksum", c.ChecksumSummary, c.ChecksumOk ? Green : Amber, true);
            // When the ECM returned no code, the row explains why, with wording picked by
            // CodeCaption, and turns amber; otherwise the module and binding note are appended
            // only if present.
            Row(page, "ECM trên xe", c.EcmCode != null
                ? c.EcmCode + (c.EcmModule != null ? " (" + c.EcmModule + ")" : "") + (c.BindingNote != null ? " · " + c.BindingNote : "")
                : (c.CodeCaption != null
                    ? "không trả mã định danh — hồ sơ TProg không so mã với file; ràng buộc bằng serial TP lúc ghi"
                    : "KHÔNG trả mã — hộp dở dang; ràng buộc bằng serial TP lúc ghi"),
                c.EcmCode != null ? Ink : Amber);
            if (c.Recovery)
            {
                // Shown only in recovery mode; a missing serial is replaced by an amber notice
                // rather than left blank.
                Row(page, "Serial phiên hỏng", c.RecoverySerialHex ?? "không có trên máy này — thợ tự chịu trách nhiệm đúng hộp",
                    c.RecoverySerialHex != null ? Ink : Amber);
            }
            Row(page, "Ắc-quy", c.BatteryVolts == null ? "chưa đọc được (PGN 65271)"
                : c.BatteryVolts.Value.ToString("0.00") + " V" + (c.BatteryVolts.Value < BatteryWarnVolts ? "   ⚠ thấp — cắm sạc trước khi ghi" : "   (đủ)"),
                c.BatteryVolts == null || c.BatteryVolts.Value < BatteryWarnVolts ? Amber : Green);
            // Each caller-supplied warning gets its own amber row, in the order given.
            foreach (string warning in c.Warnings)
            {
                Row(page, "⚠", warning, Amber);
            }
            Row(page, "Nhớ", "Không rút cáp, không tắt khoá, không đóng app cho tới khi báo xong. Đứt giữa chừng → hộp dở dang, ghi lại được; sai checksum / sai file → hỏng luôn.", Muted);

            var ask = new Label
            {
                Text = "Gõ lại " + (c.CodeCaption != null ? "loại ECM" : "mã calibration") + "  " + expected + "  để bật nút GHI:",
                AutoSize = true, Margin = new Padding(3, 12, 3, 3),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold)
            };
            // Uses the same placement pattern as Row: put the control at the current RowCount,
            // then bump RowCount so the next control lands below it.
            page.Controls.Add(ask, 0, page.RowCount);
            page.SetColumnSpan(ask, 2);
            page.RowCount = page.RowCount + 1;

            typed.Font = new Font("Consolas", 12F);
            // Upper-casing while typing matches the upper-cased expected value; the handler below
            // still trims and upper-cases, so pasted text with surrounding spaces also matches.
            typed.CharacterCasing = CharacterCasing.Upper;
            typed.Width = 220;
            typed.Margin = new Padding(3, 3, 3, 10);
            // Re-evaluated on every keystroke: with expected "P1234567", typing "P123456" keeps
            // the button disabled, and the eighth character enables it. The length check keeps an
            // empty expected value from matching an empty box.
            typed.TextChanged += (a, b) => ok.Enabled = typed.Text.Trim().ToUpperInvariant() == expected && expected.Length > 0;
            page.Controls.Add(typed, 0, page.RowCount);
            page.SetColumnSpan(typed, 2);
            page.RowCount = page.RowCount + 1;

            var buttons = new FlowLayoutPanel
            {
                AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Fill, Margin = Padding.Empty
            };
            cancel.Text = "Huỷ — chưa ghi";
            cancel.AutoSize = true;
            cancel.Padding = new Padding(10, 4, 10, 4);
            cancel.DialogResult = DialogResult.Cancel;
            ok.Text = "GHI — tôi đã kiểm tra";
            ok.AutoSize = true;
            ok.Padding = new Padding(10, 4, 10, 4);
            ok.DialogResult = DialogResult.OK;
            ok.BackColor = Amber;
            ok.ForeColor = Color.White;
            ok.FlatStyle = FlatStyle.Flat;
            // The handler is attached before Enabled is set to false, so that change raises
            // EnabledChanged and paints the button grey; reversing the order would leave a
            // disabled button in amber.
            ok.EnabledChanged += (a, b) =>
            {
                ok.BackColor = ok.Enabled ? Amber : Color.FromArgb(219, 226, 232);
                ok.ForeColor = ok.Enabled ? Color.White : Color.FromArgb(99, 113, 122);
            };
            ok.Enabled = false;
            // With right-to-left flow, the button added first sits at the far right, so the write
            // button appears to the right of Cancel.
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            page.Controls.Add(buttons, 0, page.RowCount);
            page.SetColumnSpan(buttons, 2);
            page.RowCount = page.RowCount + 1;

            Controls.Add(page);
            // Enter maps to the write button and Esc to Cancel; closing the window any other way
            // yields a result other than OK.
            AcceptButton = ok;
            CancelButton = cancel;
            // Focus moves to the text box once the dialog is visible, so the technician can type
            // immediately.
            Shown += (a, b) => typed.Focus();
            // An optional host hook runs last, so it sees the fully built dialog; when it is null,
            // nothing runs.
            var prepare = MiroviaMaxxforceHost.PrepareDialog;
            if (prepare != null) prepare(this);
        }

        /// <summary>
        /// Appends one auto-sized row: a muted caption in column 0 and the value in column 1. The
        /// value is capped at 540 pixels wide, so long text wraps inside the 560-pixel column. A
        /// null value is shown as "—".
        /// </summary>
        static void Row(TableLayoutPanel page, string caption, string value, Color color, bool bold = false)
        {
            int row = page.RowCount;
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.Controls.Add(new Label { Text = caption, AutoSize = true, ForeColor = Muted, Margin = new Padding(3, 4, 3, 4), Font = new Font("Segoe UI", 9F) }, 0, row);
            page.Controls.Add(new Label
            {
                Text = value ?? "—", AutoSize = true, MaximumSize = new Size(540, 0), ForeColor = color,
                Margin = new Padding(3, 4, 3, 4),
                Font = new Font("Segoe UI", bold ? 10.5F : 9.5F, bold ? FontStyle.Bold : FontStyle.Regular)
            }, 1, row);
            page.RowCount = row + 1;
        }

        /// <summary>
        /// The using block disposes the form after ShowDialog returns; only an OK result counts as
        /// consent.
        /// </summary>
        internal static bool Ask(IWin32Window owner, FlashConfirmation c)
        {
            using (var form = new FlashConfirmForm(c))
            {
                return form.ShowDialog(owner) == DialogResult.OK;
            }
        }
    }
}
