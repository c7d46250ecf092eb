using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// The tests share the theme's static state and one display, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ixvabex.Tests
{
    /// <summary>
    /// Answers the modal forms that the code under test opens: each newly shown modal form is
    /// handed to the answer once, from inside the modal loop that shows it.
    /// </summary>
    internal sealed class Modal : IDisposable
    {
        private readonly Timer timer = new Timer { Interval = 20 };
        public readonly List<Form> Seen = new List<Form>();

        public Modal(Action<Form> answer)
        {
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible && !Seen.Contains(f));
                if (form == null) return;
                Seen.Add(form);
                answer(form);
            };
            timer.Start();
        }

        /// <summary>
        /// Types the text into the dialog's box and presses the named button.
        /// </summary>
        public static void Enter(Form dialog, string text, string button = "okButton")
        {
            dialog.Controls.OfType<TextBox>().Single().Text = text;
            ((Button)dialog.Controls[button]).PerformClick();
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }

    /// <summary>
    /// Points the account store stand-in at a file of the test's own.
    /// </summary>
    internal sealed class AccountsFile : IDisposable
    {
        public readonly string Path = System.IO.Path.GetTempFileName();

        public AccountsFile()
        {
            Environment.SetEnvironmentVariable("LOCAL_ACCOUNTS_FILE", Path);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("LOCAL_ACCOUNTS_FILE", null);
            File.Delete(Path);
        }
    }
}
