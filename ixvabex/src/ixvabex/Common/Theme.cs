using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ixvabex.Common
{
    /// <summary>
    /// A colour scheme for forms and controls, and the scheme the application currently uses.
    /// </summary>
    public class Theme
    {
        private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        private const string AccessibilityKey = @"Software\Microsoft\Accessibility";

        private static Theme current = new LightTheme();
        private static float textScale = 1f;
        /// <summary>
        /// Forms whose font has been scaled already, so re-theming does not scale it again.
        /// </summary>
        private static readonly ConditionalWeakTable<Form, object> scaledForms = new ConditionalWeakTable<Form, object>();

        public Theme(string id, bool isDark, Color background, Color foreground, Color disabled, Color selectedBackground, Color strongLine)
        {
            Id = id;
            IsDark = isDark;
            BackgroundColor = background;
            ForegroundColor = foreground;
            DisabledColor = disabled;
            SelectedBackgroundColor = selectedBackground;
            StrongLineColor = strongLine;
        }

        /// <summary>
        /// Raised on every assignment of the current theme, even of an equal one.
        /// </summary>
        public static event Action OnCurrentChanged;

        public string Id { get; private set; }
        public bool IsDark { get; private set; }
        public Color BackgroundColor { get; private set; }
        public Color ForegroundColor { get; private set; }
        public Color DisabledColor { get; private set; }
        public Color SelectedBackgroundColor { get; private set; }
        public Color StrongLineColor { get; private set; }

        /// <summary>
        /// Setting a theme turns the automatic theme off.
        /// </summary>
        public static Theme Current
        {
            get { return current; }
            set
            {
                IsAutoThemeEnabled = false;
                SetCurrent(value);
            }
        }

        public static bool IsAutoThemeEnabled { get; private set; }

        /// <summary>
        /// When set, applying a theme to a shown form hides and shows it again, so that the system
        /// draws its title bar anew.
        /// </summary>
        public static bool RefreshTitleBarByVisibility { get; set; } = true;

        /// <summary>
        /// Asked for each control before the theme colours it; returning true keeps the control's
        /// own styling and that of its children.
        /// </summary>
        public static Func<Control, Theme, bool> OnBeforeApplyToControl { get; set; }

        /// <summary>
        /// Follows the system's light or dark setting for apps; a missing setting means light.
        /// </summary>
        public static void SetAutoTheme()
        {
            IsAutoThemeEnabled = true;
            SetCurrent(ReadUserDword(PersonalizeKey, "AppsUseLightTheme", 1) == 0 ? (Theme)new DarkTheme() : new LightTheme());
        }

        /// <summary>
        /// Reads "id.theme" in resourcesPath: lines of name=value giving IsDark and the five
        /// colours (HTML notation). Null when there is no such file or it cannot be read.
        /// </summary>
        public static Theme Load(string id, string resourcesPath)
        {
            if (string.IsNullOrEmpty(resourcesPath)) return null;
            try
            {
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var line in File.ReadAllLines(Path.Combine(resourcesPath, id + ".theme")))
                {
                    int separator = line.IndexOf('=');
                    if (separator > 0) values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
                return new Theme(id, bool.Parse(values["IsDark"]),
                    ColorTranslator.FromHtml(values["BackgroundColor"]),
                    ColorTranslator.FromHtml(values["ForegroundColor"]),
                    ColorTranslator.FromHtml(values["DisabledColor"]),
                    ColorTranslator.FromHtml(values["SelectedBackgroundColor"]),
                    ColorTranslator.FromHtml(values["StrongLineColor"]));
            }
            catch (Exception)
            {
                // A missing file, a missing value or an unreadable one.
                return null;
            }
        }

        public static ToolStripRenderer CreateToolStripRenderer()
        {
            return new ThemedProfessionalRenderer();
        }

        /// <summary>
        /// Takes the system's text size setting (100 to 225 percent); each form themed afterwards
        /// gets its font scaled by it once.
        /// </summary>
        public static void ApplyFontSize()
        {
            textScale = ReadUserDword(AccessibilityKey, "TextScaleFactor", 100) / 100f;
        }

        public static void ApplyBorder(Control control)
        {
            ThemedControlBorder.Attach(control);
        }

        /// <summary>
        /// Dots per inch of the control's window, or of the screen while it has none.
        /// </summary>
        public static int DpiOf(Control control)
        {
            using (var g = Graphics.FromHwnd(control.IsHandleCreated ? control.Handle : IntPtr.Zero))
                return (int)Math.Round(g.DpiX);
        }

        public void Apply(Form form)
        {
            object scaled;
            if (textScale != 1f && !scaledForms.TryGetValue(form, out scaled))
            {
                scaledForms.Add(form, null);
                form.Font = new Font(form.Font.FontFamily, form.Font.Size * textScale, form.Font.Style);
            }
            Apply((Control)form);
            // A modal form is left alone: hiding it would end its dialog.
            if (RefreshTitleBarByVisibility && form.Visible && !form.Modal)
            {
                form.Visible = false;
                form.Visible = true;
            }
        }

        /// <summary>
        /// Colours the control and its children, except those that OnBeforeApplyToControl claims.
        /// </summary>
        public void Apply(Control control)
        {
            var before = OnBeforeApplyToControl;
            var claimed = before != null && before(control, this);
            var applicable = control as IThemeApplicable;
            if (applicable != null) applicable.ApplyTheme(this);
            if (claimed) return;
            control.BackColor = BackgroundColor;
            control.ForeColor = ForegroundColor;
            foreach (Control child in control.Controls)
                Apply(child);
        }

        private static void SetCurrent(Theme theme)
        {
            current = theme;
            var changed = OnCurrentChanged;
            if (changed != null) changed();
        }

        private static int ReadUserDword(string keyName, string valueName, int missing)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(keyName))
            {
                var value = key == null ? null : key.GetValue(valueName);
                return value is int ? (int)value : missing;
            }
        }
    }

    public sealed class LightTheme : Theme
    {
        public LightTheme()
            : base("light", false, Color.White, Color.Black, Color.FromArgb(109, 109, 109), Color.FromArgb(0, 120, 215), Color.FromArgb(122, 122, 122))
        {
        }
    }

    public sealed class DarkTheme : Theme
    {
        public DarkTheme()
            : base("dark", true, Color.FromArgb(32, 32, 32), Color.FromArgb(241, 241, 241), Color.FromArgb(128, 128, 128), Color.FromArgb(0, 95, 184), Color.FromArgb(160, 160, 160))
        {
        }
    }
}
