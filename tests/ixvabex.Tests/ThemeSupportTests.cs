/*
 * Tests the static ThemeSupport: how Initialize picks built-in, file-based or automatic themes,
 * that repeated calls do not stack its handler, and how Apply styles each kind of control. Because
 * ThemeSupport and Theme.Current are shared static state, each test sets the theme it needs first
 * and resets Changed or StylesItself in a finally block. HasBorder reads ThemedControlBorder's
 * private static table through reflection.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using ixvabex.Common;
using Xunit;

namespace ixvabex.Tests
{
    public class ThemeSupportTests
    {
        /// <summary>
        /// A bare control that carries only the marker interface; Apply is expected to leave its
        /// colours alone.
        /// </summary>
        private sealed class SelfStyled : Control, IThemeStylesItself
        {
        }

        internal static bool HasBorder(Control control)
        {
            // The reflection depends on the private static field being named "cache". TryGetValue
            // answers true only when a border was attached to that control.
            var cache = (ConditionalWeakTable<Control, ThemedControlBorder>)typeof(ThemedControlBorder)
                .GetField("cache", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            ThemedControlBorder border;
            return cache.TryGetValue(control, out border);
        }

        [Fact]
        public void PicksBuiltInThemesAndFallsBackToTheAutomaticOne()
        {
            ThemeSupport.Initialize("light", null);
            Assert.IsType<LightTheme>(Theme.Current);
            ThemeSupport.Initialize("dark", null);
            Assert.IsType<DarkTheme>(Theme.Current);
            Assert.Equal("dark", ThemeSupport.CurrentId);
            foreach (var id in new[] { null, "", "auto", "no-such-theme" })
            {
                // Each id is tried right after switching to dark, so the assertion proves a real
                // switch to the automatic theme and not leftover state.
                ThemeSupport.Initialize("dark", null);
                ThemeSupport.Initialize(id, null);
                Assert.Equal(ThemeSupport.AutoId, ThemeSupport.CurrentId);
            }
        }

        [Fact]
        public void LoadsAThemeFileNamedAfterTheId()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // The file name is the id plus ".theme"; each line holds key=value, with colours
            // written as #RRGGBB.
            File.WriteAllLines(Path.Combine(folder, "sea.theme"), new[]
            {
                "IsDark=true", "BackgroundColor=#102030", "ForegroundColor=#F0F0F0", "DisabledColor=#808080",
                "SelectedBackgroundColor=#0050A0", "StrongLineColor=#A0A0A0",
            });
            ThemeSupport.Initialize("sea", null, folder);
            // The folder is deleted right after Initialize, so the theme must be read completely
            // during that call.
            Directory.Delete(folder, true);
            Assert.Equal("sea", ThemeSupport.CurrentId);
            Assert.True(Theme.Current.IsDark);
            // #102030 gives red 0x10, green 0x20 and blue 0x30.
            Assert.Equal(System.Drawing.Color.FromArgb(0x10, 0x20, 0x30), Theme.Current.BackgroundColor);
        }

        [Fact]
        public void ASecondInitializeDoesNotDoubleTheHandler()
        {
            int saves = 0, changes = 0;
            Action changed = () => changes++;
            ThemeSupport.Changed += changed;
            try
            {
                ThemeSupport.Initialize("light", id => saves++);
                ThemeSupport.Initialize("light", id => saves++);
                // The counters are reset after both calls, so only the single theme change below
                // is counted. One save shows that only one save callback is attached.
                saves = changes = 0;
                Theme.Current = new DarkTheme();
                Assert.Equal(1, saves);
                Assert.Equal(1, changes);
            }
            finally
            {
                ThemeSupport.Changed -= changed;
            }
        }

        [Fact]
        public void ControlStylesClaimBorderAndFlattenControls()
        {
            ThemeSupport.Initialize("dark", null);
            var theme = Theme.Current;
            var claimed = new Label();
            var selfStyled = new SelfStyled();
            var box = new TextBox();
            var combo = new ComboBox();
            var drawnCombo = new ComboBox { DrawMode = DrawMode.OwnerDrawFixed };
            // The predicate claims only the label, so Apply must skip it.
            ThemeSupport.StylesItself = (c, t) => c == claimed;
            try
            {
                using (var form = new Form())
                {
                    form.Controls.AddRange(new Control[] { claimed, selfStyled, box, combo, drawnCombo });
                    ThemeSupport.Apply(form);
                }
            }
            finally
            {
                ThemeSupport.StylesItself = null;
            }
            // Claimed and self-styled controls keep their defaults. The text box gets the
            // background and a border, and the plain combo gets a border but keeps its flat style.
            // The owner-drawn combo is flattened and recoloured.
            Assert.NotEqual(theme.BackgroundColor, claimed.BackColor);
            Assert.NotEqual(theme.BackgroundColor, selfStyled.BackColor);
            Assert.Equal(theme.BackgroundColor, box.BackColor);
            Assert.True(HasBorder(box));
            Assert.True(HasBorder(combo));
            Assert.Equal(FlatStyle.Flat, drawnCombo.FlatStyle);
            Assert.Equal(theme.ForegroundColor, drawnCombo.ForeColor);
            Assert.NotEqual(FlatStyle.Flat, combo.FlatStyle);
        }

        [Fact]
        public void BorderGoesOnlyToFramedTextBoxesAndCombosOnce()
        {
            var framed = new TextBox();
            // BorderStyle.None means no frame to replace, so no border is attached; a label never
            // gets one.
            var plain = new TextBox { BorderStyle = BorderStyle.None };
            var label = new Label();
            foreach (var control in new Control[] { framed, plain, label })
                ThemedControlBorder.Attach(control);
            Assert.True(HasBorder(framed));
            Assert.False(HasBorder(plain));
            Assert.False(HasBorder(label));
            // A second call must not add the control again (the table would refuse it).
            ThemedControlBorder.Attach(framed);
        }
    }
}
