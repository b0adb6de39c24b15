using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MelviRo.FlashUi;
using Xunit;

namespace MelviRo.Maxxforce.Tests
{
    public class FlashUiTests
    {
        private static T Find<T>(Control root, string name) where T : Control
        {
            return (T)root.Controls.Find(name, true).Single();
        }

        [Fact]
        public void PasswordDialogOpensOnlyWithAPassword()
        {
            using (Form dialog = PasswordDialog.Create(null, "engine.zip", false))
            {
                TextBox box = Find<TextBox>(dialog, "ZipPassword");
                Button open = Find<Button>(dialog, "OpenEncryptedFile");
                Assert.Equal("engine.zip", Find<Label>(dialog, "EncryptedFileName").Text);
                Assert.False(open.Enabled);
                box.Text = "s";
                Assert.True(open.Enabled);
                box.Text = "";
                Assert.False(open.Enabled);
            }
            using (Form dialog = PasswordDialog.Create(null, "engine.zip", true))
                Assert.StartsWith("Wrong password", Find<Label>(dialog, "PasswordHint").Text);
        }

        [Fact]
        public void ZipPasswordPromptAnswersTheTypedPasswordOrNull()
        {
            // Answers the modal dialog from a timer running inside its message loop.
            Func<Action<Form>, string> ask = answer =>
            {
                using (Timer t = new Timer { Interval = 50 })
                {
                    t.Tick += delegate
                    {
                        Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Name == "ZipPasswordDialog" && x.Visible);
                        if (f != null) { t.Stop(); answer(f); }
                    };
                    t.Start();
                    return ZipPasswordPrompt.Ask(null, "engine.zip", false);
                }
            };
            Assert.Equal("pa55", ask(f => { Find<TextBox>(f, "ZipPassword").Text = "pa55"; Find<Button>(f, "OpenEncryptedFile").PerformClick(); }));
            Assert.Null(ask(f => f.DialogResult = DialogResult.OK));
            Assert.Null(ask(f => { Find<TextBox>(f, "ZipPassword").Text = "pa55"; Find<Button>(f, "CancelPassword").PerformClick(); }));
        }

        [Fact]
        public void LogTableSplitsTimedAndTaggedLines()
        {
            string text = "12:00:01  RX  frame 1\r\nplain line\r\n\r\n12:00:02 hello\r\n12:0";
            using (Workspace ui = new Workspace(() => Palette.For(Color.Black)))
            {
                Assert.Equal(new[] { "12:00:01|RX|frame 1", "|LOG|plain line", "12:00:02|LOG|hello", "|LOG|12:0" }, Rows(ui, text, true));
                Assert.Equal("12:00:01|LOG|RX  frame 1", Rows(ui, text, false)[0]);
                Assert.Equal(501, Rows(ui, string.Join("\n", Enumerable.Range(0, 600).Select(i => "line " + i)), false).Length);
            }
        }

        private static string[] Rows(Workspace ui, string text, bool tags)
        {
            using (LogTable table = new LogTable(new TextBox { Multiline = true, Text = text }, ui, tags))
            {
                DataGridView grid = table.Controls.OfType<DataGridView>().Single();
                return grid.Rows.Cast<DataGridViewRow>().Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))).ToArray();
            }
        }

        [Fact]
        public void WorkspaceFontRoundsToHalfPixelsWithAFloor()
        {
            using (Workspace ui = new Workspace(() => Palette.For(Color.White)))
            {
                Assert.Equal(13.5f, ui.Font(13.3f).Size);
                Assert.Equal(13f, ui.Font(13.2f, true).Size);
                Assert.True(ui.Font(13.2f, true).Bold);
                Assert.Equal(GraphicsUnit.Pixel, ui.Font(13f).Unit);
                Assert.Equal(11f, ui.Font(8f).Size);
                ui.Scale = 1.25f;
                Assert.Equal(16.5f, ui.Font(13f).Size);
                Assert.Equal(13.75f, ui.Font(8f, false, true).Size);
            }
        }
    }
}
