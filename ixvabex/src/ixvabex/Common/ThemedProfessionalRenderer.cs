/*
 * Gives WinForms' professional renderer a colour table whose properties read Theme.Current on
 * every access, and overrides the colours of text and arrows. Because no colour is cached,
 * changing Theme.Current needs only a repaint and no new renderer.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ixvabex.Common
{
    /// <summary>
    /// Draws menus and tool strips in the colours of the current theme.
    /// </summary>
    public class ThemedProfessionalRenderer : ToolStripProfessionalRenderer
    {
        public ThemedProfessionalRenderer()
            : base(new ThemeColorTable())
        {
            // With RoundedEdges off, menu strips and drop-downs are drawn with square corners.
            RoundedEdges = false;
        }

        /// <summary>
        /// Readable on the item's background, highlighted or not; dimmed when disabled.
        /// </summary>
        public static Color GetTextColor(ToolStripItem item)
        {
            // Only Enabled decides the colour: enabled items use ForegroundColor whether
            // highlighted or not, and disabled items use DisabledColor.
            return item.Enabled ? Theme.Current.ForegroundColor : Theme.Current.DisabledColor;
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // The colour is set before the base call so that the base draws the text with it.
            e.TextColor = GetTextColor(e.Item);
            base.OnRenderItemText(e);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            // Submenu arrows take the same colour as the item's text.
            e.ArrowColor = GetTextColor(e.Item);
            base.OnRenderArrow(e);
        }

        // Read on every paint, so a change of theme shows at the next repaint.
        private sealed class ThemeColorTable : ProfessionalColorTable
        {
            private static Color Back { get { return Theme.Current.BackgroundColor; } }
            /// <summary>
            /// The highlight blends the background with the selected colour through ThemeDraw.Mix
            /// at 0.3.
            /// </summary>
            private static Color Highlight { get { return ThemeDraw.Mix(Theme.Current.BackgroundColor, Theme.Current.SelectedBackgroundColor, 0.3); } }

            /// <summary>
            /// Begin and End return the same colour, so the strip is painted as a flat fill rather
            /// than a gradient.
            /// </summary>
            public override Color MenuStripGradientBegin { get { return Back; } }
            public override Color MenuStripGradientEnd { get { return Back; } }
            public override Color ToolStripDropDownBackground { get { return Back; } }
            public override Color ImageMarginGradientBegin { get { return Back; } }
            public override Color ImageMarginGradientMiddle { get { return Back; } }
            public override Color ImageMarginGradientEnd { get { return Back; } }
            public override Color MenuItemSelected { get { return Highlight; } }
            public override Color MenuItemSelectedGradientBegin { get { return Highlight; } }
            public override Color MenuItemSelectedGradientEnd { get { return Highlight; } }
            public override Color MenuItemPressedGradientBegin { get { return Highlight; } }
            public override Color MenuItemPressedGradientMiddle { get { return Highlight; } }
            public override Color MenuItemPressedGradientEnd { get { return Highlight; } }
            /// <summary>
            /// The border uses the selected colour unmixed, while the fill uses the weaker blend.
            /// </summary>
            public override Color MenuItemBorder { get { return Theme.Current.SelectedBackgroundColor; } }
            public override Color MenuBorder { get { return Theme.Current.StrongLineColor; } }
            public override Color SeparatorDark { get { return Theme.Current.StrongLineColor; } }
            /// <summary>
            /// The light half of a separator matches the background, so only the dark line shows.
            /// </summary>
            public override Color SeparatorLight { get { return Back; } }
        }
    }
}
