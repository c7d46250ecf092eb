/*
 * Tests ThemedTitleBar's layout and colour decisions on a shown form: height from the menu or from
 * SetMetrics, the trailing control shrinking or hiding, text colour by accent and activity, and
 * the width and hit testing of the caption buttons. Expected sizes go through Scale, so the
 * numbers hold at any display scaling.
 */
using System.Drawing;
using System.Windows.Forms;
using ixvabex.Common;
using Xunit;

namespace ixvabex.Tests
{
    public class ThemedTitleBarTests
    {
        private static ThemedTitleBar BarIn(Form form)
        {
            var menu = new MenuStrip();
            menu.Items.Add("File");
            var bar = new ThemedTitleBar(menu);
            form.Controls.Add(bar);
            // Visible answers false for controls of a hidden form.
            form.Show();
            return bar;
        }

        private static int Scale(Control control, int value)
        {
            // Multiplying before dividing keeps precision: at 144 DPI, 46 becomes 46 * 144 / 96 =
            // 69.
            return value * Theme.DpiOf(control) / 96;
        }

        [Fact]
        public void HeightFollowsTheMenuOrTheCaption()
        {
            using (var form = new Form())
            {
                var bar = BarIn(form);
                bar.PerformLayout();
                // Outside caption mode, the bar is exactly as tall as the menu's preferred height.
                Assert.Equal(bar.Menu.GetPreferredSize(Size.Empty).Height, bar.Height);
                bar.CaptionMode = true;
                // In caption mode the first metric becomes the bar's height.
                bar.SetMetrics(60, 138, 0);
                Assert.Equal(60, bar.Height);
            }
        }

        [Fact]
        public void TrailingControlHidesWhenLessThanHalfFits()
        {
            using (var form = new Form())
            {
                var bar = BarIn(form);
                var trailing = new Label { Text = "A trailing control of some width", AutoSize = false };
                bar.Trailing = trailing;
                int preferred = trailing.GetPreferredSize(Size.Empty).Width;
                // The trailing control starts a scaled 16 pixels to the right of the menu.
                int start = bar.Menu.Right + Scale(bar, 16);
                // If the preferred width is 200, a gap of 120 shows the control at width 120; the
                // later gap of 80 is below half, so it hides.
                form.ClientSize = new Size(start + preferred * 6 / 10, 100);
                bar.PerformLayout();
                Assert.True(trailing.Visible);
                Assert.Equal(preferred * 6 / 10, trailing.Width);
                form.ClientSize = new Size(start + preferred * 4 / 10, 100);
                bar.PerformLayout();
                Assert.False(trailing.Visible);
            }
        }

        [Fact]
        public void TextColorContrastsWithTheAccentAndDimsWhenInactive()
        {
            using (var form = new Form())
            {
                var bar = BarIn(form);
                bar.SetAccentColors(Color.White, Color.Empty);
                // White accent gives black text and the blue accent gives white; when inactive,
                // the text is the white mixed with the blue at 0.45.
                Assert.Equal(Color.Black, bar.GetTextColor(true));
                var blue = Color.FromArgb(0, 120, 215);
                bar.SetAccentColors(blue, Color.Empty);
                Assert.Equal(Color.White, bar.GetTextColor(true));
                bar.SetActive(false);
                Assert.Equal(ThemeDraw.Mix(Color.White, blue, 0.45), bar.GetTextColor(true));
            }
        }

        [Fact]
        public void CaptionButtonsFollowTheFormAndAreHitWhenShown()
        {
            using (var form = new Form { Width = 500 })
            {
                var bar = BarIn(form);
                // One caption button is a scaled 46 pixels wide. There are three with minimize and
                // maximize, only close without them, and none without a control box.
                int one = Scale(bar, 46);
                Assert.Equal(3 * one, bar.GetButtonsWidth());
                form.MinimizeBox = form.MaximizeBox = false;
                Assert.Equal(one, bar.GetButtonsWidth());
                form.ControlBox = false;
                Assert.Equal(0, bar.GetButtonsWidth());

                form.ControlBox = form.MinimizeBox = form.MaximizeBox = true;
                bar.CaptionMode = true;
                bar.SetMetrics(32, 3 * one, 0);
                var close = new Point(bar.Width - 2, 10);
                // Buttons are not hit until SetShowButtons(true). Close sits at the right edge and
                // minimize starts three widths from it.
                Assert.Equal(0, bar.HitTestButton(close));
                bar.SetShowButtons(true);
                Assert.Equal(ThemedTitleBar.CloseButton, bar.HitTestButton(close));
                Assert.Equal(ThemedTitleBar.MinimizeButton, bar.HitTestButton(new Point(bar.Width - 3 * one + 2, 10)));
                Assert.Equal(0, bar.HitTestButton(new Point(2, 10)));
            }
        }
    }
}
