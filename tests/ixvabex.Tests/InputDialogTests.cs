/*
 * Runs InputDialog.ShowInputDialog with the Modal helper, whose callback gets each dialog while it
 * is open and fills it in. The tests check the returned DialogResult, the value passed out,
 * masking when password is true, and how the OK button is enabled.
 */
using System.Linq;
using System.Windows.Forms;
using InputDialogs;
using Xunit;

namespace ixvabex.Tests
{
    public class InputDialogTests
    {
        [Fact]
        public void ReturnsTheTypedValueAndMasksAPassword()
        {
            bool masked = false;
            string value;
            // Masking is read inside the callback, while the dialog and its text box still exist.
            using (new Modal(f => { masked = f.Controls.OfType<TextBox>().Single().UseSystemPasswordChar; Modal.Enter(f, "server1"); }))
                Assert.Equal(DialogResult.OK, InputDialog.ShowInputDialog("Title", "Name:", out value));
            Assert.Equal("server1", value);
            Assert.False(masked);

            using (new Modal(f => { masked = f.Controls.OfType<TextBox>().Single().UseSystemPasswordChar; Modal.Enter(f, "pw"); }))
                InputDialog.ShowInputDialog("Title", "Password:", out value, password: true);
            Assert.True(masked);
        }

        [Fact]
        public void OkFollowsTheBoxAndCancelStillFillsTheValue()
        {
            // Three snapshots of OK: at start, after typing, and after clearing the box again.
            var okStates = new bool[3];
            string value;
            using (new Modal(f =>
            {
                var box = f.Controls.OfType<TextBox>().Single();
                var ok = f.Controls["okButton"];
                okStates[0] = ok.Enabled;
                box.Text = "x";
                okStates[1] = ok.Enabled;
                box.Text = "";
                okStates[2] = ok.Enabled;
                // The dialog is closed with the control named cancelButton; the typed value is
                // still expected to come back.
                Modal.Enter(f, "typed", "cancelButton");
            }))
                Assert.Equal(DialogResult.Cancel, InputDialog.ShowInputDialog("Title", "Name:", out value));
            // OK is enabled only while the box holds text.
            Assert.Equal(new[] { false, true, false }, okStates);
            Assert.Equal("typed", value);
        }
    }
}
