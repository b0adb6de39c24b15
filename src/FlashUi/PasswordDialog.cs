/*
 * Builds a fixed-size modal dialog that asks for a ZIP archive password and returns it without
 * showing it. A one-column grid stacks a title, an explanation, the file name, the password field,
 * a status line and a right-aligned Cancel/Open row. The caller shows the form and reads its
 * DialogResult, since Open returns OK and Cancel returns Cancel. Setting wrongBefore swaps the
 * hint for a warning. Styling is applied once here and again in Load after the DPI scale is
 * measured, and the helper object is disposed with the form.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MelviRo.FlashUi {
	internal static class PasswordDialog {
		internal static Form Create(IWin32Window owner, string fileName, bool wrongBefore) {
			var control = owner as Control;
			// Falls back to a fixed dark color when owner is null or not a Control, so Palette.For
			// always gets a color.
			var p = Palette.For(control == null ? Color.FromArgb(24, 31, 39) : control.BackColor);
			var f = new Form {
				Name = "ZipPasswordDialog", Text = "Open encrypted file", FormBorderStyle = FormBorderStyle.FixedDialog,
				MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent,
				AutoScaleDimensions = new SizeF(96f, 96f), AutoScaleMode = AutoScaleMode.Dpi,
				ClientSize = new Size(480, 304), Font = new Font("Segoe UI", 10f), BackColor = p.Card, ForeColor = p.Text,
				Padding = new Padding(24)
			};
			var ui = new Workspace(() => p);
			var layout = ui.Grid(1);
			layout.RowCount = 7;
			layout.RowStyles.Clear();
			layout.ColumnStyles.Clear();
			layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			// Seven absolute heights, one for each row index 0–6 filled below, so RowCount and
			// this list must stay the same length.
			foreach (int h in new int[] { 30, 28, 42, 24, 44, 44, 44 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
			Label title = ui.Label("Unlock programming file", true);
			title.Font = ui.Font(18f, true, false);
			Label detail = ui.Label("Enter the password for this ZIP archive.", false);
			// UseMnemonic false shows an ampersand in a file name literally instead of turning it
			// into an access key, and AutoEllipsis cuts long names.
			Label nameLabel = new Label {
				Name = "EncryptedFileName", Text = fileName ?? "", AccessibleName = "Encrypted file", Dock = DockStyle.Fill,
				AutoEllipsis = true, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft,
				BackColor = p.Input, ForeColor = p.Text, Padding = new Padding(10, 0, 10, 0), Margin = new Padding(0, 4, 0, 6)
			};
			Label passwordLabel = ui.Label("ZIP password", false);
			TextBox box = new TextBox { Name = "ZipPassword", UseSystemPasswordChar = true };
			InputFrame field = ui.Input(box);
			field.Margin = new Padding(0, 2, 0, 2);
			Label status = ui.Label(wrongBefore
				? "Wrong password or damaged ZIP. Check the password and try again."
				: "Used only to open this file. Your password is not saved.", false);
			status.Name = "PasswordHint";
			status.ForeColor = wrongBefore ? p.Warning : p.Muted;
			var buttons = ui.Grid(3);
			buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
			buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
			Button cancel = new Button { Name = "CancelPassword", Text = "Cancel", DialogResult = DialogResult.Cancel };
			Button open = new Button { Name = "OpenEncryptedFile", Text = "Open file", DialogResult = DialogResult.OK, Enabled = false };
			buttons.Controls.Add(cancel, 1, 0);
			buttons.Controls.Add(open, 2, 0);
			ui.Button(cancel, false);
			ui.Button(open, true);
			layout.Controls.Add(title, 0, 0);
			layout.Controls.Add(detail, 0, 1);
			layout.Controls.Add(nameLabel, 0, 2);
			layout.Controls.Add(passwordLabel, 0, 3);
			layout.Controls.Add(field, 0, 4);
			layout.Controls.Add(status, 0, 5);
			layout.Controls.Add(buttons, 0, 6);
			f.Controls.Add(layout);
			f.AcceptButton = open;
			f.CancelButton = cancel;
			// Because AcceptButton is Open, this is also what keeps Enter from submitting an empty
			// password.
			box.TextChanged += delegate { open.Enabled = box.TextLength > 0; };
			f.Shown += delegate { box.Focus(); };
			f.Load += delegate {
				// The scale is measured only once a handle exists. For example, DpiX 144 gives
				// 1.5, so the 2-pixel field margin becomes 3 on each side.
				using (Graphics g = f.CreateGraphics()) ui.Scale = g.DpiX / 96f;
				ui.Update();
				title.Font = ui.Font(18f, true, false);
				field.Margin = new Padding(0, (int)(2 * ui.Scale), 0, (int)(2 * ui.Scale));
				status.ForeColor = wrongBefore ? p.Warning : p.Muted;
			};
			f.Disposed += delegate { ui.Dispose(); };
			ui.Update();
			title.Font = ui.Font(18f, true, false);
			field.Margin = new Padding(0, 2, 0, 2);
			status.ForeColor = wrongBefore ? p.Warning : p.Muted;
			return f;
		}
	}
}
