using System;
using System.Drawing;

namespace ixvabex.Common
{
    public static class ThemeDraw
    {
        /// <summary>
        /// Blends two colours channel by channel: an amount of 0 gives a, 1 gives b.
        /// </summary>
        public static Color Mix(Color a, Color b, double amount)
        {
            return Color.FromArgb(Blend(a.A, b.A, amount), Blend(a.R, b.R, amount), Blend(a.G, b.G, amount), Blend(a.B, b.B, amount));
        }

        private static int Blend(int from, int to, double amount)
        {
            return (int)Math.Round(from + (to - from) * amount);
        }
    }

    /// <summary>
    /// A control that styles itself: the theme leaves its colours and its children to it.
    /// </summary>
    public interface IThemeStylesItself
    {
    }

    /// <summary>
    /// A control that is handed the theme whenever a theme is applied to it.
    /// </summary>
    public interface IThemeApplicable
    {
        void ApplyTheme(Theme theme);
    }

    /// <summary>
    /// How ThemedWindowTitle draws a form's caption. The default member turns it off.
    /// </summary>
    public enum WindowTitleStyle
    {
        None,
        /// <summary>
        /// The caption takes the theme's background colour.
        /// </summary>
        ThemeColors,
        /// <summary>
        /// The caption takes the system's accent colour where the system shows it on title bars.
        /// </summary>
        AccentColors,
    }
}
