/*
 * Builds the real main window with CreateMainForm and clicks its menu items, while Modal answers
 * every form that opens. Error boxes are closed, and input dialogs receive a name or a password
 * depending on whether their box is masked. AccountsFile supplies a fresh account store. The theme
 * test saves and restores the real theme file, because ProgramHost writes to the user's data
 * folder.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using InputDialogs;
using ixvabex.Common;
using Xunit;

namespace ixvabex.Tests
{
    public class ProgramHostTests
    {
        private static ToolStripItem MenuItem(Form form, string text)
        {
            var items = form.MainMenuStrip.Items.Cast<ToolStripItem>();
            // One level of submenus is searched, so "Dark" under Theme is found. Removing "&"
            // drops mnemonics, and Single throws when a text is missing or appears twice.
            items = items.Concat(items.OfType<ToolStripMenuItem>().SelectMany(i => i.DropDownItems.Cast<ToolStripItem>()));
            return items.Single(i => i.Text.Replace("&", "") == text);
        }

        [Fact]
        public void AddUserCreatesANewAccountOnceAndKeepsTheWindowOpen()
        {
            using (new AccountsFile())
            using (var modal = new Modal(f =>
            {
                // Any form that is not an InputDialog here is an error box, and closing it lets
                // the code continue.
                if (!(f is InputDialog)) f.Close();
                else Modal.Enter(f, f.Controls.OfType<TextBox>().Single().UseSystemPasswordChar ? "S3cret!" : "alice");
            }))
            using (var form = ProgramHost.CreateMainForm())
            {
                form.Show();
                // DoEvents lets Shown fire, which runs the first member refresh.
                Application.DoEvents();
                MenuItem(form, "Add user...").PerformClick();
                // The members list's error at start, name, password, then the group step's error.
                Assert.Equal(new[] { false, true, true, false }, modal.Seen.Select(f => f is InputDialog));
                // A fresh manager confirms that the account was stored even though the group step
                // failed.
                using (var manager = new LocalGroupManager(new Logger(Path.Combine(Path.GetTempPath(), "ixvabex-tests.log"))))
                    Assert.NotNull(manager.FindUser("alice"));

                MenuItem(form, "Add user...").PerformClick();
                // An existing account is not asked a password for, nor created again.
                Assert.Equal(new[] { true, false }, modal.Seen.Skip(4).Select(f => f is InputDialog));
                // The window stays open because WithGroupManager catches the error.
                Assert.True(form.Visible);
            }
        }

        [Fact]
        public void ThemeMenuRethemesTheWindowAndSavesTheChoice()
        {
            // Null means no theme file existed, and the finally block deletes the file again in
            // that case.
            var saved = File.Exists(ProgramHost.ThemeFile) ? File.ReadAllText(ProgramHost.ThemeFile) : null;
            try
            {
                using (new AccountsFile())
                using (new Modal(f => f.Close()))
                using (var form = ProgramHost.CreateMainForm())
                {
                    form.Show();
                    Application.DoEvents();
                    MenuItem(form, "Dark").PerformClick();
                    Assert.Equal(new DarkTheme().BackgroundColor, form.Controls["members"].BackColor);
                    // The file is compared without trimming, so the id must be written bare, with
                    // no newline.
                    Assert.Equal("dark", File.ReadAllText(ProgramHost.ThemeFile));
                    MenuItem(form, "Auto").PerformClick();
                    Assert.Equal(ThemeSupport.AutoId, File.ReadAllText(ProgramHost.ThemeFile));
                }
            }
            finally
            {
                if (saved == null) File.Delete(ProgramHost.ThemeFile);
                else File.WriteAllText(ProgramHost.ThemeFile, saved);
            }
        }
    }
}
