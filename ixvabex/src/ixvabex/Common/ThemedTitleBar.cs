/*
 * Implements a top-docked band that hosts a MenuStrip and an optional trailing control, and can
 * stand in for a form's title bar. In caption mode, outside code supplies the band's metrics,
 * active state, accent colours, hovered and pressed buttons, and whether buttons show. OnPaint
 * draws the icon, caption text and minimize, maximize and close buttons from that state. Hit tests
 * return the transparent code so the form handles dragging and button clicks. OnLayout places the
 * menu after the icon and the trailing control after the menu, and sets the band height. Outside
 * caption mode the band uses the theme background, and the menu docks at the top unless a trailing
 * control needs manual layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Localization;

namespace ixvabex.Common
{
    /// <summary>
    /// Band docked at the top of a form. In caption mode it acts as the form's title bar:
    /// it draws the form icon, the caption text and the minimize/maximize/close buttons
    /// around the hosted menu. Otherwise it just hosts the menu and an optional trailing control.
    /// </summary>
    public sealed class ThemedTitleBar : Control, IThemeStylesItself, IThemeApplicable
    {
        #region Constants & Fields

        /// <summary>
        /// These values equal the standard Windows hit-test codes HTMINBUTTON, HTMAXBUTTON and
        /// HTCLOSE, and serve as button ids throughout; 0 means no button.
        /// </summary>
        public const Int32 MinimizeButton = 8;
        public const Int32 MaximizeButton = 9;
        public const Int32 CloseButton = 20;

        /// <summary>
        /// 132 is WM_NCHITTEST and -1 is HTTRANSPARENT, which passes the hit test to the window
        /// underneath.
        /// </summary>
        internal const Int32 NcHitTestMessage = 132;
        internal const Int32 NoHitResult = -1;

        /// <summary>
        /// Width of one caption button at 96 DPI, scaled through ScaleDpi.
        /// </summary>
        private const Int32 captionButtonWidth = 46;

        private readonly MenuStrip menuStrip;
        /// <summary>
        /// Icons built from the form icon, keyed by pixel width so each DPI size is created once;
        /// the band owns them and disposes them in Dispose.
        /// </summary>
        private readonly Dictionary<Int32, Icon> iconCache;

        /// <summary>
        /// The close button uses fixed red hover and pressed colours, independent of the theme.
        /// </summary>
        private static readonly Color closeHover = Color.FromArgb(232, 17, 35);
        private static readonly Color closePressed = Color.FromArgb(241, 112, 122);
        /// <summary>
        /// Static and shared by every band: tooltip text per string resource id, filled by
        /// ButtonTooltip.
        /// </summary>
        private static readonly Dictionary<UInt32, String> buttonTooltips = new Dictionary<UInt32, String>();

        /// <summary>
        /// accent is the bar colour; an Empty accentInactive makes an inactive caption keep accent.
        /// </summary>
        private Color accent = Color.White;
        private Color accentInactive = Color.Empty;
        private Boolean hasAccent;
        private Boolean captionMode;
        private Boolean captionActive = true;
        /// <summary>
        /// Set only through SetMetrics: full caption height, offset of the caption row from the
        /// top, and width of the button strip.
        /// </summary>
        private Int32 captionHeight;
        private Int32 captionTop;
        private Int32 captionButtonsWidth;
        private Boolean buttonsVisible;
        /// <summary>
        /// Hovered and pressed buttons as hit-test codes, or 0 for none.
        /// </summary>
        private Int32 hoverButton;
        private Int32 pressedButton;
        private Control trailing;
        private ToolTip hoverTooltip;
        /// <summary>
        /// Created on the first hover change and disposed with the band.
        /// </summary>
        private Timer hoverDelayTimer;

        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryEx", CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryEx(String fileName, IntPtr file, UInt32 flags);

        [DllImport("kernel32.dll")]
        private static extern Boolean FreeLibrary(IntPtr module);

        [DllImport("user32.dll", EntryPoint = "LoadString", CharSet = CharSet.Unicode)]
        private static extern Int32 LoadString(IntPtr instance, UInt32 id, StringBuilder buffer, Int32 bufferMax);

        #endregion Constants & Fields

        #region Constructor & .NET

        /// <summary>
        /// Band backed by a MenuStrip shown inside it.
        /// </summary>
        public ThemedTitleBar(MenuStrip menu)
        {
            // User painting with double buffering; ResizeRedraw keeps the right-aligned buttons
            // and caption text repainted when the width changes.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
            Dock = DockStyle.Top;

            menuStrip = menu;
            if (menu != null)
            {
                Controls.Add(menu);

                // Lets hit tests on the empty part of an undocked menu fall through to the form.
                new MenuStripWindow(menu);

                // Menu visibility changes both the layout and where the caption text starts.
                menu.VisibleChanged += (sender, e) => { PerformLayout(); Invalidate(); };
                menu.FontChanged += (sender, e) => PerformLayout();
                // In caption mode the menu colour is forced back to the caption colour; the
                // inequality test stops the handler re-running after its own assignment.
                menu.BackColorChanged += (sender, e) =>
                {
                    if (captionMode && menuStrip.BackColor != CaptionColor())
                        menuStrip.BackColor = CaptionColor();
                };
            }
            iconCache = new Dictionary<Int32, Icon>();
            ApplyBandColors();
        }

        /// <summary>
        /// Timer and tooltip stay null if no button was ever hovered; cached icons are owned here
        /// and disposed.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                hoverDelayTimer?.Dispose();
                hoverTooltip?.Dispose();
                foreach (var icon in iconCache.Values)
                    icon.Dispose();
                iconCache.Clear();
            }
            base.Dispose(disposing);
        }

        #endregion Constructor & .NET

        #region Properties

        /// <summary>
        /// Menu shown inside the band; null when the band has none.
        /// </summary>
        public MenuStrip Menu => menuStrip;

        /// <summary>
        /// Optional control placed after the menu. It is hidden while less than half
        /// of its preferred width fits. Assigning a different control removes the
        /// previous one from the band.
        /// </summary>
        public Control Trailing
        {
            get => trailing;
            set
            {
                // Reassigning the same control does nothing; otherwise the old control leaves
                // Controls before the new one is added.
                if (ReferenceEquals(trailing, value)) return;
                if (trailing != null)
                    Controls.Remove(trailing);
                trailing = value;
                if (trailing != null)
                    Controls.Add(trailing);
                // Band colours are re-applied because the menu's Dock depends on whether a
                // trailing control exists.
                ApplyBandColors();
                PerformLayout();
                Invalidate();
            }
        }

        /// <summary>
        /// When set, the band acts as the form's caption: it takes the caption colours,
        /// draws icon, text and caption buttons, and lets hit tests fall through to the form.
        /// </summary>
        public Boolean CaptionMode
        {
            get => captionMode;
            set
            {
                if (captionMode == value) return;
                captionMode = value;
                ApplyBandColors();
                PerformLayout();
                Invalidate();
            }
        }

        #endregion Properties

        #region Themes

        /// <summary>
        /// Colours come from Theme.Current through ApplyBandColors; Invalidate(true) also repaints
        /// the hosted menu and trailing control.
        /// </summary>
        public void ApplyTheme(Theme theme)
        {
            ApplyBandColors();
            Invalidate(true);
        }

        internal Boolean HasAccent() => hasAccent;

        /// <summary>
        /// An accent switches caption text to black or white contrast in GetTextColor and in
        /// MenuTextRenderer.
        /// </summary>
        internal void SetAccentColors(Color barColor, Color inactiveColor)
        {
            hasAccent = true;
            accentInactive = inactiveColor;
            accent = barColor;
            ApplyBandColors();
            Invalidate(true);
        }

        /// <summary>
        /// Without an accent, the caption text uses the theme colours and the inactive state keeps
        /// the same bar colour.
        /// </summary>
        internal void SetBaseColor(Color barColor)
        {
            hasAccent = false;
            accentInactive = Color.Empty;
            accent = barColor;
            ApplyBandColors();
            Invalidate(true);
        }

        internal Boolean IsActive() => captionActive;

        internal void SetActive(Boolean active)
        {
            // Ignores a repeated state; a change recolours the bar and menu.
            if (captionActive == active) return;
            captionActive = active;
            ApplyBandColors();
            Invalidate();
        }

        /// <summary>
        /// Example: inactive with accentInactive Empty returns accent, and inactive with a set
        /// accentInactive returns that colour.
        /// </summary>
        private Color CaptionColor()
        {
            if (captionActive || accentInactive == Color.Empty)
                return accent;
            return accentInactive;
        }

        /// <summary>
        /// Caption text colour: black or white by the accent's brightness when an accent is set,
        /// otherwise the theme's foreground; dimmed when disabled or the form is inactive.
        /// </summary>
        internal Color GetTextColor(Boolean enabled)
        {
            if (hasAccent)
            {
                var back = CaptionColor();
                // Rec. 601 luma weights. Example: back (0,120,215) gives (70.44+24.51)/255 ≈ 0.37,
                // which is not above 0.5, so the text is white.
                var contrast = (0.299 * back.R + 0.587 * back.G + 0.114 * back.B) / 255d > 0.5 ? Color.Black : Color.White;
                if (!enabled || !captionActive)
                    return ThemeDraw.Mix(contrast, back, 0.45);
                return contrast;
            }
            var theme = Theme.Current;
            if (!enabled || !captionActive)
                return theme.DisabledColor;
            return theme.ForegroundColor;
        }

        #endregion Themes

        #region Caption mode / layout

        internal void SetMetrics(Int32 height, Int32 buttonsWidth, Int32 top)
        {
            // Unchanged metrics return early, so repeated calls cause no layout or repaint.
            if (captionHeight == height && captionButtonsWidth == buttonsWidth && captionTop == top) return;
            captionHeight = height;
            captionButtonsWidth = buttonsWidth;
            captionTop = top;
            PerformLayout();
            Invalidate();
        }

        internal Rectangle GetIconBounds()
        {
            // 16 px at 96 DPI, 8 px from the left, centred in the caption row below captionTop.
            // Example: at 144 DPI with height 40 and top 8, the result is (12,12,24,24).
            int size = ScaleDpi(16);
            int top = captionTop + Math.Max(0, (CaptionRowHeight() - size) / 2);
            return new Rectangle(ScaleDpi(8), top, size, size);
        }

        /// <summary>
        /// Never below 1, so caption-row rectangles keep a positive height even before SetMetrics
        /// runs.
        /// </summary>
        private Int32 CaptionRowHeight() => Math.Max(captionHeight - captionTop, 1);

        /// <summary>
        /// Integer scaling that truncates. Example: at 120 DPI, 16 gives 20 and 10 gives 12.
        /// </summary>
        private Int32 ScaleDpi(Int32 value) => value * Theme.DpiOf(this) / 96;

        private void ApplyBandColors()
        {
            // Caption mode undocks and auto-sizes the menu so OnLayout can place it beside the
            // icon; the text renderer is installed once and kept.
            if (captionMode)
            {
                BackColor = CaptionColor();
                if (menuStrip == null) return;
                menuStrip.Dock = DockStyle.None;
                menuStrip.AutoSize = true;
                menuStrip.GripStyle = ToolStripGripStyle.Hidden;
                if (!(menuStrip.Renderer is MenuTextRenderer))
                    menuStrip.Renderer = new MenuTextRenderer();
                menuStrip.BackColor = CaptionColor();
                return;
            }
            BackColor = Theme.Current.BackgroundColor;
            if (menuStrip == null) return;
            // Without a trailing control the menu docks at the top; with one, OnLayout places
            // both. ManagerRenderMode returns the menu to the ToolStripManager renderer.
            menuStrip.Dock = trailing != null ? DockStyle.None : DockStyle.Top;
            menuStrip.AutoSize = true;
            menuStrip.RenderMode = ToolStripRenderMode.ManagerRenderMode;
            menuStrip.BackColor = BackColor;
        }

        // The band's height follows the menu and caption metrics, not the scale factor.
        protected override void ScaleControl(SizeF factor, BoundsSpecified specified) =>
            base.ScaleControl(factor, specified & ~BoundsSpecified.Height);

        protected override void OnLayout(LayoutEventArgs levent)
        {
            // Base layout, meaning docking, runs only when neither caption mode nor a trailing
            // control needs manual placement.
            var layout = captionMode || trailing != null;
            if (!layout)
                base.OnLayout(levent);
            var menuVisible = menuStrip != null && menuStrip.Visible;
            var menuSize = menuVisible ? menuStrip.GetPreferredSize(Size.Empty) : Size.Empty;
            var trailingSize = trailing != null ? trailing.GetPreferredSize(Size.Empty) : Size.Empty;
            // Caption height takes the larger of the metrics and the menu; otherwise the taller of
            // menu and trailing control sets it.
            int height = captionMode
                ? Math.Max(captionHeight, menuSize.Height)
                : Math.Max(menuSize.Height, trailingSize.Height);
            int top = captionMode ? captionTop : 0;
            int iconLeft = captionMode ? GetIconBounds().Right + ScaleDpi(4) : 0;
            // Centres the menu in the space below top. Example: height 40, top 8 and menu height
            // 24 give y = 8 + (40-8-24)/2 = 12.
            if (layout && menuVisible)
                menuStrip.SetBounds(
                    iconLeft,
                    top + Math.Max(0, (height - top - menuSize.Height) / 2),
                    menuSize.Width, menuSize.Height);
            if (trailing != null)
                LayoutTrailing(trailingSize, top, height, menuVisible ? menuStrip.Right : (captionMode ? GetIconBounds().Right : 0));
            // Height is assigned only on change, because setting it causes another layout pass.
            if (Height != height)
                Height = height;
            Invalidate();
        }

        /// <summary>
        /// Places the trailing control after the menu, clipping its width to the space left
        /// before the caption buttons and hiding it while less than half of it fits.
        /// </summary>
        private void LayoutTrailing(Size trailingSize, Int32 top, Int32 height, Int32 menuRight)
        {
            var left = menuRight + ScaleDpi(8);
            // Caption mode also reserves the button strip and a further 60 px, scaled. Example: at
            // 96 DPI, Width 800, strip 138 and menuRight 200 give left 208 and right 594.
            var right = Width - (captionMode ? captionButtonsWidth : 0) - ScaleDpi(8) - (captionMode ? ScaleDpi(60) : 0);
            var trailingWidth = Math.Min(trailingSize.Width, right - left);
            // Hidden when under half fits or nothing fits. Example: 140 px free for a preferred
            // 300 is below 150, so it is hidden; negative space also hides it.
            var visible = trailingWidth >= trailingSize.Width / 2 && trailingWidth > 0;
            if (trailing.Visible != visible)
                trailing.Visible = visible;
            if (visible)
                trailing.SetBounds(left,
                    top + Math.Max(0, (height - top - trailingSize.Height) / 2),
                    trailingWidth, trailingSize.Height);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            // The caption text is painted in OnPaint, so a text change needs a repaint.
            base.OnTextChanged(e);
            Invalidate();
        }

        #endregion Caption mode / layout

        #region Hover tooltip

        internal Int32 GetHoveredButton() => hoverButton;

        /// <summary>
        /// Called from outside with a hit-test code; repaints the strip and restarts the tooltip
        /// delay.
        /// </summary>
        internal void SetHoveredButton(Int32 button)
        {
            if (hoverButton == button)
                return;
            hoverButton = button;
            InvalidateButtons();
            UpdateButtonHover();
        }

        private void UpdateButtonHover()
        {
            if (hoverTooltip == null)
            {
                hoverTooltip = new ToolTip();
                hoverDelayTimer = new Timer { Interval = SystemInformation.MouseHoverTime };
                hoverDelayTimer.Tick += OnHoverTimerTick;
            }
            // Each hover change hides any shown tooltip and restarts the system hover delay, and
            // only an enabled button starts the timer.
            hoverDelayTimer.Stop();
            hoverTooltip.Hide(this);
            if (hoverButton != 0 && IsButtonEnabled(hoverButton))
                hoverDelayTimer.Start();
        }

        private void OnHoverTimerTick(object sender, EventArgs e)
        {
            // Stopping first makes each tooltip a single shot per hover.
            hoverDelayTimer.Stop();
            if (hoverButton == 0 || IsDisposed)
                return;
            var form = FindForm();
            var maximized = form != null && form.WindowState == FormWindowState.Maximized;
            // The maximize button gets different text while the form is maximized; each text comes
            // from ButtonTooltip with a StringTable fallback.
            var text = hoverButton == MinimizeButton ? ButtonTooltip(900u, StringTable.GetText454())
                : hoverButton == CloseButton ? ButtonTooltip(905u, StringTable.GetText453())
                : maximized ? ButtonTooltip(903u, StringTable.GetText452())
                : ButtonTooltip(901u, StringTable.GetText451());
            var location = PointToClient(Cursor.Position);
            // Shown one cursor height below the pointer for 5000 ms.
            hoverTooltip.Show(text, this, location.X, location.Y + Cursor.Size.Height, 5000);
        }

        // Reads a string resource by id from a library loaded as a data file,
        // falling back to the given text; results are cached per id.
        private static String ButtonTooltip(UInt32 id, String fallback)
        {
            // Fallbacks are cached too, so the library is loaded at most once per id.
            if (buttonTooltips.TryGetValue(id, out var cached))
                return cached;
            var value = fallback;
            // LOAD_LIBRARY_AS_DATAFILE
            var instance = LoadLibraryEx(StringTable.GetText449(), IntPtr.Zero, 2u);
            if (instance != IntPtr.Zero)
            {
                var buffer = new StringBuilder(256);
                // LoadString returns the copied length, and 0 keeps the fallback; the buffer
                // allows 256 characters.
                if (LoadString(instance, id, buffer, buffer.Capacity) > 0)
                    value = buffer.ToString();
                FreeLibrary(instance);
            }
            buttonTooltips[id] = value;
            return value;
        }

        #endregion Hover tooltip

        #region Caption buttons

        internal Boolean IsShowingButtons() => buttonsVisible;

        internal void SetShowButtons(Boolean show)
        {
            // Ignores a repeated value; a change only repaints.
            if (buttonsVisible == show) return;
            buttonsVisible = show;
            Invalidate();
        }

        internal Int32 GetPressedButton() => pressedButton;

        internal void SetPressedButton(Int32 button)
        {
            if (pressedButton == button) return;
            pressedButton = button;
            InvalidateButtons();
        }

        /// <summary>
        /// Example: three buttons at 144 DPI give 3 × 69 = 207.
        /// </summary>
        internal Int32 GetButtonsWidth() => GetButtons().Length * ScaleDpi(captionButtonWidth);

        private Int32[] GetButtons()
        {
            var form = FindForm();
            // No form or no ControlBox means no buttons, so both the width and the hit tests are
            // zero.
            if (form == null || !form.ControlBox)
                return new Int32[0];
            // If only one of minimize and maximize is enabled, all three buttons still appear, and
            // the disabled one is drawn dimmed.
            if (!form.MinimizeBox && !form.MaximizeBox)
                return new[] { CloseButton };
            return new[] { MinimizeButton, MaximizeButton, CloseButton };
        }

        private void InvalidateButtons()
        {
            // Repaints only the right-hand button strip, and only while buttons are shown.
            if (buttonsVisible && captionButtonsWidth > 0)
                Invalidate(new Rectangle(Width - captionButtonsWidth, 0, captionButtonsWidth, Height));
        }

        private Rectangle GetButtonRect(Int32 index, Int32 count)
        {
            // Equal widths, with the last button taking the remainder. Example: strip 140 and
            // count 3 give widths 46, 46 and 48.
            int width = captionButtonsWidth / Math.Max(1, count);
            return new Rectangle(Width - captionButtonsWidth + index * width, captionTop,
                index == count - 1 ? captionButtonsWidth - (count - 1) * width : width, CaptionRowHeight());
        }

        internal Int32 HitTestButton(Point point)
        {
            // Returns 0 while buttons are hidden or the strip has no width; point is in band
            // client coordinates.
            if (!buttonsVisible || captionButtonsWidth <= 0)
                return 0;
            var buttons = GetButtons();
            for (int i = 0; i < buttons.Length; i++)
            {
                if (GetButtonRect(i, buttons.Length).Contains(point))
                    return buttons[i];
            }
            return 0;
        }

        private Boolean IsButtonEnabled(Int32 button)
        {
            var form = FindForm();
            // Without a form every button counts as enabled; close is always enabled.
            if (form == null)
                return true;
            if (button == MinimizeButton)
                return form.MinimizeBox;
            return button != MaximizeButton || form.MaximizeBox;
        }

        private void DrawButtons(Graphics g)
        {
            var textColor = GetTextColor(true);
            var form = FindForm();
            var maximized = form != null && form.WindowState == FormWindowState.Maximized;
            var buttons = GetButtons();
            for (int i = 0; i < buttons.Length; i++)
            {
                var rect = GetButtonRect(i, buttons.Length);
                var enabled = IsButtonEnabled(buttons[i]);
                var isClose = buttons[i] == CloseButton;
                // Disabled buttons never show hover or pressed state, and a pressed button is
                // drawn hot even when the pointer is elsewhere.
                var pressed = enabled && pressedButton == buttons[i];
                var hot = enabled && (hoverButton == buttons[i] || pressed);
                using (var brush = new SolidBrush(!hot ? BackColor
                    : isClose ? (pressed ? closePressed : closeHover)
                    : ThemeDraw.Mix(BackColor, textColor, pressed ? 0.2 : 0.1)))
                {
                    g.FillRectangle(brush, rect);
                }
                // The glyph is white on the red close background, and otherwise uses normal or
                // dimmed text colour.
                DrawButtonGlyph(g, rect, buttons[i], maximized, isClose && hot ? Color.White : enabled ? textColor : GetTextColor(false));
            }
        }

        private void DrawButtonGlyph(Graphics g, Rectangle rect, Int32 button, Boolean maximized, Color color)
        {
            // A 10 px glyph square centred in the button; pen width is DPI/96 with integer
            // division, at least 1.
            int size = ScaleDpi(10);
            int x = rect.Left + (rect.Width - size) / 2;
            int y = rect.Top + (rect.Height - size) / 2;
            using (var pen = new Pen(color, Math.Max(1, Theme.DpiOf(this) / 96)))
            {
                if (button == MinimizeButton)
                {
                    g.DrawLine(pen, x, y + size / 2, x + size, y + size / 2);
                    return;
                }
                if (button == MaximizeButton && !maximized)
                {
                    g.DrawRectangle(pen, x, y, size, size);
                    return;
                }
                if (button == MaximizeButton)
                {
                    // Restore glyph: the front square is drawn shifted down, and four lines draw
                    // the visible top and right edges of a second square behind it.
                    int offset = ScaleDpi(2);
                    g.DrawRectangle(pen, x, y + offset, size - offset, size - offset);
                    g.DrawLine(pen, x + offset, y + offset, x + offset, y);
                    g.DrawLine(pen, x + offset, y, x + size, y);
                    g.DrawLine(pen, x + size, y, x + size, y + size - offset);
                    g.DrawLine(pen, x + size, y + size - offset, x + size - offset, y + size - offset);
                    return;
                }
                // The close button, the only remaining case, is drawn as an X.
                g.DrawLine(pen, x, y, x + size, y + size);
                g.DrawLine(pen, x + size, y, x, y + size);
            }
        }

        #endregion Caption buttons

        #region Painting

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // The whole band is filled first; outside caption mode nothing else is drawn.
            using (var background = new SolidBrush(BackColor))
                g.FillRectangle(background, ClientRectangle);
            if (!captionMode)
                return;

            if (captionButtonsWidth > 0 && buttonsVisible)
            {
                DrawButtons(g);
            }
            else if (captionButtonsWidth > 0)
            {
                // Leave the button strip fully transparent.
                g.CompositingMode = CompositingMode.SourceCopy;
                using (var clear = new SolidBrush(Color.FromArgb(0, 0, 0, 0)))
                    g.FillRectangle(clear, Width - captionButtonsWidth, 0, captionButtonsWidth, Height);
                g.CompositingMode = CompositingMode.SourceOver;
            }

            var iconBounds = GetIconBounds();
            var formIcon = FindForm()?.Icon;
            if (formIcon != null)
            {
                // Icons are created once per pixel width and reused from the cache.
                if (!iconCache.TryGetValue(iconBounds.Width, out var icon))
                    iconCache[iconBounds.Width] = icon = new Icon(formIcon, iconBounds.Size);
                g.DrawIcon(icon, iconBounds);
            }

            // The text starts after the visible trailing control, else the visible menu, else the
            // icon, checked in that order.
            var textLeft = (trailing != null && trailing.Visible ? trailing.Right
                : menuStrip != null && menuStrip.Visible ? menuStrip.Right
                : iconBounds.Right) + ScaleDpi(12);
            var textRight = Width - captionButtonsWidth - ScaleDpi(8);
            // Nothing is drawn when there is no room or even a short probe of the text would not
            // fit.
            if (textRight <= textLeft || !CaptionFits(g, Text, SystemFonts.CaptionFont, textRight - textLeft))
                return;
            DrawCaptionText(g, Text, SystemFonts.CaptionFont,
                new Rectangle(textLeft, captionTop, textRight - textLeft, CaptionRowHeight()),
                GetTextColor(true), HotkeyPrefix.None, true);
        }

        // The caption is drawn only when at least its first three characters fit.
        private static Boolean CaptionFits(Graphics g, String text, Font font, Int32 width)
        {
            if (String.IsNullOrEmpty(text)) return false;
            // Texts of three characters or fewer are measured whole; longer texts are measured as
            // their first three characters followed by StringTable.GetText450().
            String probe = text.Length <= 3 ? text : text.Substring(0, 3) + StringTable.GetText450();
            return g.MeasureString(probe, font).Width <= width;
        }

        internal static void DrawCaptionText(Graphics g, String text, Font font, Rectangle rect, Color color, HotkeyPrefix prefix, Boolean ellipsis)
        {
            using (var format = new StringFormat(StringFormatFlags.NoWrap))
            using (var brush = new SolidBrush(color))
            {
                // Single line, vertically centred; trimming adds an ellipsis only when requested.
                // The menu renderer passes false.
                format.LineAlignment = StringAlignment.Center;
                format.HotkeyPrefix = prefix;
                format.Trimming = ellipsis ? StringTrimming.EllipsisCharacter : StringTrimming.None;
                var hint = g.TextRenderingHint;
                // The caller's text rendering hint is restored after drawing.
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                g.DrawString(text, font, brush, rect, format);
                g.TextRenderingHint = hint;
            }
        }

        #endregion Painting

        #region WndProc

        protected override void WndProc(ref Message m)
        {
            // In caption mode the band is transparent to hit tests so the form handles them.
            if (m.Msg == NcHitTestMessage && captionMode)
            {
                m.Result = (IntPtr)NoHitResult;
                return;
            }
            base.WndProc(ref m);
        }

        #endregion WndProc

        #region Nested types

        // Lets hit tests on the empty part of an undocked menu fall through to the form.
        private sealed class MenuStripWindow : NativeWindow
        {
            private readonly MenuStrip menu;

            /// <summary>
            /// Follows the menu's handle across recreation, and attaches at once if the handle
            /// already exists.
            /// </summary>
            public MenuStripWindow(MenuStrip menuStrip)
            {
                menu = menuStrip;
                menuStrip.HandleCreated += (sender, e) => AssignHandle(menuStrip.Handle);
                menuStrip.HandleDestroyed += (sender, e) => ReleaseHandle();
                if (menuStrip.IsHandleCreated)
                    AssignHandle(menuStrip.Handle);
            }

            protected override void WndProc(ref Message m)
            {
                // Only an undocked menu, which happens in caption mode or with a trailing control,
                // passes hits on empty areas to the window underneath.
                if (m.Msg == NcHitTestMessage && menu.Dock == DockStyle.None)
                {
                    var lParam = (long)m.LParam;
                    // Hit-test coordinates are screen positions packed into lParam; the casts to
                    // short keep negative coordinates on monitors left of or above the primary
                    // one.
                    var point = menu.PointToClient(new Point((short)(lParam & 0xFFFF), (short)((lParam >> 16) & 0xFFFF)));
                    if (menu.GetItemAt(point) == null)
                    {
                        m.Result = (IntPtr)NoHitResult;
                        return;
                    }
                }
                base.WndProc(ref m);
            }
        }

        // Draws the menu's top-level item text in the caption's text colour.
        private sealed class MenuTextRenderer : ThemedProfessionalRenderer
        {
            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                // Only the menu bar's items are recoloured; drop-down menus keep the base
                // renderer.
                if (!(e.ToolStrip is MenuStrip))
                {
                    base.OnRenderItemText(e);
                    return;
                }
                var titleBar = e.ToolStrip.Parent as ThemedTitleBar;
                var selected = e.Item.Selected || e.Item.Pressed;
                // Selected or pressed items, and bands without an accent, keep the renderer's own
                // text colour; other items use the caption colour, which is dimmed for disabled
                // items.
                var color = titleBar == null || !titleBar.HasAccent() || selected
                    ? ThemedProfessionalRenderer.GetTextColor(e.Item)
                    : titleBar.GetTextColor(e.Item.Enabled);
                // HidePrefix in the item format hides the mnemonic underline; otherwise it is
                // shown.
                DrawCaptionText(e.Graphics, e.Text, e.TextFont, e.TextRectangle, color,
                    (e.TextFormat & TextFormatFlags.HidePrefix) != 0 ? HotkeyPrefix.Hide : HotkeyPrefix.Show, false);
            }
        }

        #endregion Nested types
    }
}
