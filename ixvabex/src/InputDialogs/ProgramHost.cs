/*
 * Builds and runs the main window: it loads the saved theme id, fills the window with a list box
 * and a menu, and puts the menu either into a native themed caption or into a ThemedTitleBar.
 * Every use of the account store goes through WithGroupManager. That method opens a new
 * LocalGroupManager for one action, disposes it afterwards, and turns any exception into a log
 * line and an error box. The member list is filled once the window is first shown and again after
 * each add that did not throw. Theme menu items call ThemeSupport.Initialize with SaveThemeId, and
 * the form re-applies the theme on every ThemeSupport.Changed until it is disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ixvabex.Common;

namespace InputDialogs
{
    /// <summary>
    /// The program's start: a main window listing the members of the local group, with a menu to
    /// add a user to it and to choose the theme.
    /// </summary>
    internal static class ProgramHost
    {
        /// <summary>
        /// The folder under the user's roaming application data holds both the theme file and the
        /// log; the theme file stores a single theme id.
        /// </summary>
        internal static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ixvabex");
        internal static readonly string ThemeFile = Path.Combine(DataFolder, "theme.txt");
        private static readonly Logger logger = new Logger(Path.Combine(DataFolder, "ixvabex.log"));

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(CreateMainForm());
        }

        internal static Form CreateMainForm()
        {
            // A missing file passes null, which ThemeSupport treats as the automatic theme; Trim
            // drops a trailing newline left by hand editing.
            InitializeTheme(File.Exists(ThemeFile) ? File.ReadAllText(ThemeFile).Trim() : null);
            var form = new Form { Text = "ixvabex", ClientSize = new System.Drawing.Size(480, 360), StartPosition = FormStartPosition.CenterScreen };
            var members = new ListBox { Name = "members", Dock = DockStyle.Fill, IntegralHeight = false };
            var menu = new MenuStrip();
            var theme = new ToolStripMenuItem("&Theme");
            theme.DropDownItems.Add("&Auto", null, (s, e) => InitializeTheme(ThemeSupport.AutoId));
            theme.DropDownItems.Add("&Light", null, (s, e) => InitializeTheme(new LightTheme().Id));
            theme.DropDownItems.Add("&Dark", null, (s, e) => InitializeTheme(new DarkTheme().Id));
            menu.Items.Add(new ToolStripMenuItem("&Add user...", null, (s, e) => AddUser(form, members)));
            menu.Items.Add(theme);
            form.Controls.Add(members);
            if (ThemedWindowTitle.IsSupported)
            {
                ThemedWindowTitle.Attach(form, menu, WindowTitleStyle.ThemeColors);
            }
            else
            {
                var bar = new ThemedTitleBar(menu);
                form.Controls.Add(bar);
                // Sending the bar to the back of the z-order makes WinForms lay it out before the
                // Fill-docked list, so a docked bar claims its edge first.
                bar.SendToBack();
            }
            // The tests' menu lookup goes through MainMenuStrip, so this assignment must stay.
            form.MainMenuStrip = menu;
            ThemeSupport.Attach(form);
            Action retheme = () => ThemeSupport.Apply(form);
            ThemeSupport.Changed += retheme;
            // Changed is static, so without this unsubscribe the event would keep the disposed
            // form alive and keep calling Apply on it.
            form.Disposed += (s, e) => ThemeSupport.Changed -= retheme;
            // Loading on Shown rather than here means that an error box raised by the store has a
            // visible owner window.
            form.Shown += (s, e) => RefreshMembers(form, members);
            return form;
        }

        private static void InitializeTheme(string themeId)
        {
            // Theme files named after the id are looked up in the Themes folder beside the
            // executable.
            ThemeSupport.Initialize(themeId, SaveThemeId, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Themes"));
        }

        private static void SaveThemeId(string themeId)
        {
            // The data folder may not exist yet on the first save; CreateDirectory does nothing
            // when it already exists.
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(ThemeFile, themeId);
        }

        private static void AddUser(Form form, ListBox members)
        {
            string userName;
            if (InputDialog.ShowInputDialog("Add user", "User name:", out userName) != DialogResult.OK) return;
            var added = WithGroupManager(form, manager =>
            {
                var user = manager.FindUser(userName);
                // An existing account gets no password prompt and is not created again; only the
                // group step runs. Cancelling the password prompt leaves the lambda early, but
                // WithGroupManager still returns true, so the list is refreshed.
                if (user == null)
                {
                    string password;
                    if (InputDialog.ShowInputDialog("Add user", "Password for " + userName + ":", out password, password: true) != DialogResult.OK) return;
                    user = manager.CreateUser(userName, password);
                }
                manager.AddUserToGroup(user);
            });
            if (added) RefreshMembers(form, members);
        }

        private static void RefreshMembers(Form form, ListBox members)
        {
            WithGroupManager(form, manager =>
            {
                // The names are collected into an array before Clear, so if enumerating them
                // throws, the old list stays as it was.
                var names = manager.GetGroupMemberNames().ToArray();
                members.Items.Clear();
                members.Items.AddRange(names);
            });
        }

        /// <summary>
        /// An error of the account store is logged and shown, and gives false; the window stays
        /// open.
        /// </summary>
        private static bool WithGroupManager(Form form, Action<LocalGroupManager> action)
        {
            try
            {
                // The using disposes the manager even when the action throws, and the catch below
                // covers both the constructor and the action.
                using (var manager = new LocalGroupManager(logger))
                    action(manager);
                return true;
            }
            catch (Exception ex)
            {
                // The log entry is stamped with the time; the box is owned by the form, so it
                // stays on top of it.
                logger.Log(ex.Message, Logger.StateKind.Error, true);
                MessageBox.Show(form, ex.Message, form.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
    }
}
