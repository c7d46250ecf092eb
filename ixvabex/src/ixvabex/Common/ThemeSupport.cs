/*
 * Applies the application theme chosen by id at startup and keeps it in force. Initialize stores a
 * save callback and picks the built-in light or dark theme, a theme loaded from resources, or
 * automatic mode. It also installs a per-control styling hook and a tool strip renderer, and
 * subscribes to theme changes. On each change, RaiseApplied first persists the current id through
 * the callback and then raises Changed. Forms are styled through Apply directly, or through Attach
 * once they load; the hook and renderer exist only after Initialize has run.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ixvabex.Common
{
    public static class ThemeSupport
    {
        /// <summary>
        /// Id that CurrentId reports and Initialize accepts to mean automatic selection rather than
        /// one fixed theme.
        /// </summary>
        public const string AutoId = "auto";

        private static Action<string> saveThemeId;
        /// <summary>
        /// Backing delegate for Changed; RaiseApplied invokes it after the save callback.
        /// </summary>
        private static Action themeApplied;
        private static Func<Control, Theme, bool> stylesItself;

        /// <summary>
        /// Lock-free add and remove: each loop retries CompareExchange until no other thread
        /// swapped the delegate between the read and the write, so concurrent subscriptions are not
        /// lost.
        /// </summary>
        public static event Action Changed
        {
            add
            {
                var prev = themeApplied;
                Action cur;
                do { cur = prev; prev = Interlocked.CompareExchange(ref themeApplied, (Action)Delegate.Combine(cur, value), cur); }
                while (prev != cur);
            }
            remove
            {
                var prev = themeApplied;
                Action cur;
                do { cur = prev; prev = Interlocked.CompareExchange(ref themeApplied, (Action)Delegate.Remove(cur, value), cur); }
                while (prev != cur);
            }
        }

        /// <summary>
        /// Optional hook asked first for every control passed to ApplyControlStyles; returning true
        /// ends that method before any border or combo handling.
        /// </summary>
        public static Func<Control, Theme, bool> StylesItself
        {
            get { return stylesItself; }
            set { stylesItself = value; }
        }

        public static string CurrentId
        {
            // Reports AutoId while automatic mode is on, so a saved value restores automatic mode
            // instead of freezing whichever theme it currently resolved to.
            get { return Theme.IsAutoThemeEnabled ? AutoId : Theme.Current.Id; }
        }

        public static void Initialize(string themeId, Action<string> saveThemeId, string resourcesPath = null, bool drawnTitles = true)
        {
            ThemeSupport.saveThemeId = saveThemeId;
            ApplyThemeById(themeId, resourcesPath);
            if (drawnTitles) Theme.RefreshTitleBarByVisibility = false;
            Theme.OnBeforeApplyToControl = ThemeSupport.ApplyControlStyles;
            var toolStripRenderer = Theme.CreateToolStripRenderer();
            if (toolStripRenderer != null) ToolStripManager.Renderer = toolStripRenderer;
            Theme.ApplyFontSize();
            // Removing before adding keeps a repeated Initialize from subscribing RaiseApplied
            // twice, which would save and notify twice per change.
            Theme.OnCurrentChanged -= RaiseApplied;
            Theme.OnCurrentChanged += RaiseApplied;
        }

        public static void Apply(Control control)
        {
            // Forms use the form overload of Theme.Apply; a null control is ignored.
            var form = control as Form;
            if (form != null) Theme.Current.Apply(form);
            else if (control != null) Theme.Current.Apply(control);
        }

        public static void Attach(Form form)
        {
            // Styling waits for Load, so controls added in the form constructor are included.
            form.Load += (s, e) => Apply(form);
        }

        private static void ApplyThemeById(string id, string resourcesPath)
        {
            Theme theme = null;
            // Null, empty or the auto id fall through to automatic mode. Built-in ids are matched
            // against fresh instances; any other id goes to Theme.Load with resourcesPath, and a
            // null result also ends in automatic mode.
            if (!string.IsNullOrEmpty(id) && id != AutoId)
            {
                var light = new LightTheme();
                var dark = new DarkTheme();
                theme = id == light.Id ? light : id == dark.Id ? dark : Theme.Load(id, resourcesPath);
            }
            if (theme != null) Theme.Current = theme;
            else Theme.SetAutoTheme();
        }

        private static void RaiseApplied()
        {
            saveThemeId?.Invoke(CurrentId);
            themeApplied?.Invoke();
        }

        private static bool ApplyControlStyles(Control control, Theme theme)
        {
            // Order matters: the external hook, then controls marked IThemeStylesItself, both
            // return true before any border is applied.
            if (StylesItself != null && StylesItself(control, theme)) return true;
            if (control is IThemeStylesItself) return true;
            if (control is TextBox || control is ComboBox) Theme.ApplyBorder(control);
            var combo = control as ComboBox;
            // Owner-drawn combo boxes get theme colors and flat style here and report true;
            // ordinary text and combo boxes only get the border and report false.
            if (combo != null && combo.DrawMode != DrawMode.Normal)
            {
                combo.BackColor = theme.BackgroundColor;
                combo.ForeColor = theme.ForegroundColor;
                combo.FlatStyle = FlatStyle.Flat;
                // Detaching first keeps repeated theme passes from stacking handlers on the same
                // combo.
                combo.SizeChanged -= RedrawCombo;
                combo.SizeChanged += RedrawCombo;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Invalidates the combo and its children after a resize so the owner-drawn surface
        /// repaints at the new size.
        /// </summary>
        private static void RedrawCombo(object sender, EventArgs e)
        {
            ((Control)sender).Invalidate(true);
        }
    }
}
