/*
 * Replaces a form's native caption with a ThemedTitleBar control drawn inside the client area. It
 * subclasses the form's window, extends the DWM frame down by the bar's height, and in
 * WM_NCCALCSIZE keeps the client top at the window top so the client covers the caption. Hit
 * testing maps points on the bar to caption, system menu, resize edge or button codes; where the
 * bar draws its own buttons, their mouse messages are tracked here and turned into system
 * commands. Theme changes, resizes, DPI changes and Shown lead to Sync, which recomputes caption
 * height and button width, resizes the frame margin and may shift undocked controls.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ixvabex.Common
{
    public sealed class ThemedWindowTitle : NativeWindow
    {
        private const int WM_NCCALCSIZE = 131;
        private const int WM_NCHITTEST = 132;
        private const int WM_NCACTIVATE = 134;
        private const int WM_WINDOWPOSCHANGED = 71;
        private const int WM_NCMOUSEMOVE = 160;
        private const int WM_NCLBUTTONDOWN = 161;
        private const int WM_NCLBUTTONUP = 162;
        private const int WM_NCLBUTTONDBLCLK = 163;
        private const int WM_NCMOUSELEAVE = 674;
        private const int WM_LBUTTONUP = 514;
        private const int WM_CAPTURECHANGED = 533;
        private const int WM_SYSCOMMAND = 274;
        private const int SC_MINIMIZE = 61472;
        private const int SC_MAXIMIZE = 61488;
        private const int SC_RESTORE = 61728;
        private const int SC_CLOSE = 61536;
        private const int HTCLIENT = 1;
        private const int HTCAPTION = 2;
        private const int HTSYSMENU = 3;
        private const int HTTOP = 12;
        private const int HTTOPLEFT = 13;
        private const int HTTOPRIGHT = 14;
        private const int HTMINBUTTON = 8;
        private const int HTMAXBUTTON = 9;
        private const int HTCLOSE = 20;
        private const int SM_CYCAPTION = 4;
        private const int SM_CYSIZEFRAME = 33;
        private const int SM_CXPADDEDBORDER = 92;
        private const int DWMWA_CAPTION_BUTTON_BOUNDS = 5;
        private const int DWMWA_CAPTION_COLOR = 35;
        private const int HORZRES = 8;
        private const int DESKTOPHORZRES = 118;
        private const uint SWP_NOSIZE = 1u;
        private const uint SWP_NOMOVE = 2u;
        private const uint SWP_NOZORDER = 4u;
        private const uint SWP_NOACTIVATE = 16u;
        private const uint SWP_FRAMECHANGED = 32u;
        private const uint TME_LEAVE = 2u;
        private const uint TME_NONCLIENT = 16u;

        /// <summary>
        /// Private Form field looked up by reflection under either of two string-table names;
        /// TrackMaximizedState writes it, and a null result just skips that write.
        /// </summary>
        private static readonly FieldInfo restoreBoundsField =
            typeof(Form).GetField(Localization.StringTable.GetText086(), BindingFlags.Instance | BindingFlags.NonPublic)
            ?? typeof(Form).GetField(Localization.StringTable.GetText087(), BindingFlags.Instance | BindingFlags.NonPublic);

        private readonly Form hostForm;
        private readonly ThemedTitleBar titleBar;
        /// <summary>
        /// Read once in the constructor; later changes to composition or high contrast are not
        /// picked up by this instance.
        /// </summary>
        private readonly bool supported;
        private readonly bool shiftsContent;
        /// <summary>
        /// Offset AdjustLayout has currently applied to undocked controls.
        /// </summary>
        private int contentShift;
        private bool loaded;
        private WindowTitleStyle titleStyle;

        /// <summary>
        /// -1 means unknown, so the next SetNcMargin always reaches DWM; UpdateTitleAppearance
        /// resets it for that reason.
        /// </summary>
        private int ncMargin = -1;
        /// <summary>
        /// Set while a deferred Sync is posted, so a burst of resize events posts only one.
        /// </summary>
        private bool refreshQueued;
        private bool trackingMouse;
        /// <summary>
        /// wasRestored is set by each non-maximized position change; maximizedAfterRestore records
        /// that a maximize followed such a state.
        /// </summary>
        private bool wasRestored;
        private bool maximizedAfterRestore;

        [DllImport("dwmapi.dll")]
        private static extern bool DwmDefWindowProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, out IntPtr result);

        [DllImport("dwmapi.dll")]
        private static extern int DwmExtendFrameIntoClientArea(IntPtr hWnd, ref FrameMargins margins);

        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hWnd, int attribute, out Rect value, int size);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hWnd, int attribute, ref int value, int size);

        [DllImport("dwmapi.dll")]
        private static extern int DwmIsCompositionEnabled(out bool enabled);

        [DllImport("user32.dll")]
        private static extern IntPtr DefWindowProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern int GetSystemMetricsForDpi(int index, uint dpi);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForSystem();

        [DllImport("user32.dll")]
        private static extern bool IsZoomed(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool TrackMouseEvent(ref TrackMouseEventInfo info);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int index);

        /// <summary>
        /// Adds the bar behind the other controls and wires form events: Load enables AdjustLayout,
        /// handle creation subclasses the window, destruction releases it, and size, DPI and Shown
        /// trigger Refresh. The theme subscription is removed on Disposed because the static event
        /// would otherwise keep this object and its form reachable.
        /// </summary>
        private ThemedWindowTitle(Form form, MenuStrip menu, WindowTitleStyle style, bool shiftContent)
        {
            hostForm = form;
            titleStyle = style;
            shiftsContent = shiftContent;
            supported = IsSupported;
            titleBar = new ThemedTitleBar(menu) { Text = hostForm.Text };
            hostForm.Controls.Add(titleBar);
            titleBar.SendToBack();
            hostForm.Load += (s, e) => { loaded = true; AdjustLayout(); };
            hostForm.HandleCreated += (s, e) => Attach();
            hostForm.HandleDestroyed += (s, e) => ReleaseHandle();
            hostForm.SizeChanged += (s, e) => Refresh();
            hostForm.DpiChanged += (s, e) => Refresh();
            hostForm.Shown += (s, e) => Refresh();
            hostForm.TextChanged += (s, e) => titleBar.Text = hostForm.Text;
            hostForm.Activated += (s, e) => titleBar.SetActive(true);
            hostForm.Deactivate += (s, e) => titleBar.SetActive(false);
            Theme.OnCurrentChanged += OnThemeChanged;
            hostForm.Disposed += (s, e) => Theme.OnCurrentChanged -= OnThemeChanged;
            // HandleCreated will not fire for a handle that already exists, so attach now;
            // otherwise only the bar's caption mode is set until the handle arrives.
            if (hostForm.IsHandleCreated) Attach();
            else titleBar.CaptionMode = Active;
        }

        /// <summary>
        /// The returned object stays reachable through the form's event handlers and the theme
        /// subscription even if the caller discards it.
        /// </summary>
        public static ThemedWindowTitle Attach(Form form, MenuStrip menu, WindowTitleStyle style, bool shiftContent = false)
        {
            return new ThemedWindowTitle(form, menu, style, shiftContent);
        }

        public static bool IsSupported
        {
            get
            {
                // GetDpiForSystem is called only to probe for the export; a user32 without it
                // throws EntryPointNotFoundException and the property reports false. Composition
                // must be on and high contrast off.
                try
                {
                    GetDpiForSystem();
                    bool enabled;
                    return DwmIsCompositionEnabled(out enabled) == 0 && enabled && !SystemInformation.HighContrast;
                }
                catch (EntryPointNotFoundException) { return false; }
                catch (DllNotFoundException) { return false; }
            }
        }

        public ThemedTitleBar Bar
        {
            get { return titleBar; }
        }

        public WindowTitleStyle Style
        {
            get { return titleStyle; }
            set
            {
                // Setting the same style does nothing; otherwise the title is rebuilt and the
                // nonclient area repainted.
                if (titleStyle == value) return;
                titleStyle = value;
                UpdateTitleAppearance();
                RefreshNcAppearance();
            }
        }

        private bool Active
        {
            // The default style value means no custom title; Active gates all message handling in
            // WndProc as well as Sync and Refresh.
            get { return supported && titleStyle != default(WindowTitleStyle); }
        }

        private void Attach()
        {
            // After HandleDestroyed released the old handle this assigns the recreated one; an
            // existing assignment is kept.
            if (Handle == IntPtr.Zero) AssignHandle(hostForm.Handle);
            titleBar.SendToBack();
            UpdateTitleAppearance();
        }

        /// <summary>
        /// Moves undocked controls down by the bar height. contentShift holds the offset already
        /// applied, so repeated calls are no-ops and turning the feature off moves the controls
        /// back. Example: with 0 applied and a 32 px bar, controls move down 32. When the feature
        /// is disabled later, newHeight 0 gives delta = -32.
        /// </summary>
        private void AdjustLayout()
        {
            // Nothing moves before Load, unless an offset is already applied and must be undone.
            if (!loaded && contentShift == 0) return;
            int newHeight = shiftsContent && Active ? titleBar.Height : 0;
            int delta = newHeight - contentShift;
            if (delta == 0) return;
            contentShift = newHeight;

            hostForm.SuspendLayout();
            foreach (Control c in hostForm.Controls)
            {
                // The bar itself and docked controls are skipped; docked layout is left to the
                // form.
                if (c == titleBar || c.Dock != DockStyle.None) continue;
                bool top = (c.Anchor & AnchorStyles.Top) != 0;
                bool bottom = (c.Anchor & AnchorStyles.Bottom) != 0;
                // Controls anchored top and bottom keep their bottom edge: Top 10 and Height 100
                // with delta 32 become Top 42, Height 68, height clamped at 0. Bottom-only
                // controls stay; all others move by delta.
                if (top && bottom) c.SetBounds(c.Left, c.Top + delta, c.Width, Math.Max(0, c.Height - delta));
                else if (!bottom) c.Top += delta;
            }
            hostForm.ResumeLayout();
        }

        private void OnThemeChanged()
        {
            // Theme events reach every instance; forms without a handle or already disposed are
            // skipped.
            if (!hostForm.IsHandleCreated || hostForm.IsDisposed) return;
            UpdateTitleAppearance();
            RefreshNcAppearance();
        }

        private void RefreshNcAppearance()
        {
            // Sends WM_NCACTIVATE with the opposite state and then the current one so the frame
            // repaints in its present activation state; skipped on Windows 11 or later.
            if (OSHelper.IsWindows11OrGreater || !hostForm.IsHandleCreated) return;
            bool active = Form.ActiveForm == hostForm;
            SendMessage(hostForm.Handle, WM_NCACTIVATE, active ? IntPtr.Zero : (IntPtr)1, IntPtr.Zero);
            SendMessage(hostForm.Handle, WM_NCACTIVATE, active ? (IntPtr)1 : IntPtr.Zero, IntPtr.Zero);
        }

        private void UpdateTitleAppearance()
        {
            titleBar.CaptionMode = Active;
            if (!hostForm.IsHandleCreated) return;
            // Clears the cached margin so the margin calls that follow reach DWM even when the
            // height is unchanged.
            ncMargin = -1;
            if (!Active)
            {
                // Inactive: hide the bar's buttons, remove the frame extension and undo any
                // content shift.
                titleBar.SetShowButtons(false);
                SetNcMargin(0);
                AdjustLayout();
            }
            else
            {
                var themeColor = Theme.Current.BackgroundColor;
                // ToWin32 yields a COLORREF, red in the low byte, the layout the caption color
                // attribute takes.
                int cr = ColorTranslator.ToWin32(themeColor);
                // On Windows 11 or later, when DWM accepts the caption color, the bar uses the
                // theme background; otherwise ThemeColors style also uses it and other styles
                // follow the system accent settings.
                if (OSHelper.IsWindows11OrGreater &&
                    DwmSetWindowAttribute(hostForm.Handle, DWMWA_CAPTION_COLOR, ref cr, sizeof(int)) == 0)
                {
                    titleBar.SetBaseColor(themeColor);
                }
                else if (titleStyle == WindowTitleStyle.ThemeColors)
                {
                    titleBar.SetBaseColor(themeColor);
                }
                else
                {
                    ApplyAccentColors();
                }
                // The bar draws its own buttons only with ThemeColors style before Windows 11; in
                // every other case DWM's buttons are used and DwmDefWindowProc handles their
                // messages.
                titleBar.SetShowButtons(!OSHelper.IsWindows11OrGreater && titleStyle == WindowTitleStyle.ThemeColors);
            }
            // SWP_FRAMECHANGED makes the window recalculate its frame, so WM_NCCALCSIZE runs again
            // without moving, resizing or activating the window.
            SetWindowPos(hostForm.Handle, IntPtr.Zero, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
            Sync();
        }

        /// <summary>
        /// Reads two values from a per-user registry key named in the string table; the key or
        /// values being absent, or values not stored as DWORDs, count as 0.
        /// </summary>
        private void ApplyAccentColors()
        {
            int colorPrevalence = 0;
            int accentColor = 0;
            using (var key = Registry.CurrentUser.OpenSubKey(Localization.StringTable.GetText083()))
            {
                if (key != null)
                {
                    colorPrevalence = key.GetValue(Localization.StringTable.GetText084()) is int cp ? cp : 0;
                    accentColor = key.GetValue(Localization.StringTable.GetText085()) is int ac ? ac : 0;
                }
            }
            var darkTheme = Theme.Current.IsDark;
            var fallback = darkTheme ? Color.FromArgb(43, 43, 43) : Color.White;
            // The second value becomes the bar color only when the first equals 1 and the second
            // is nonzero. It is unpacked with red in the low byte: 0x00D77800 gives R 0, G 120, B
            // 215.
            if (colorPrevalence == 1 && accentColor != 0)
            {
                titleBar.SetAccentColors(Color.FromArgb(accentColor & 0xFF, (accentColor >> 8) & 0xFF, (accentColor >> 16) & 0xFF), fallback);
            }
            else if (darkTheme)
            {
                // Without an accent, dark themes get a black bar with the dark fallback, light
                // themes white for both colors.
                titleBar.SetAccentColors(Color.Black, fallback);
            }
            else
            {
                titleBar.SetAccentColors(Color.White, Color.White);
            }
        }

        /// <summary>
        /// Syncs now and once more from a posted call after queued messages are handled;
        /// refreshQueued keeps at most one posted call outstanding.
        /// </summary>
        private void Refresh()
        {
            Sync();
            if (!Active || refreshQueued || !hostForm.IsHandleCreated) return;
            refreshQueued = true;
            hostForm.BeginInvoke((MethodInvoker)(() => { refreshQueued = false; Sync(); }));
        }

        private void Sync()
        {
            if (!Active || !hostForm.IsHandleCreated) return;
            int dpi = Theme.DpiOf(hostForm);
            var clientOrigin = hostForm.PointToScreen(Point.Empty);
            // Window-relative offsets of the client origin: top is the height above the client
            // area and leftMargin the width to its left.
            int top = clientOrigin.Y - hostForm.Bounds.Top;
            int leftMargin = clientOrigin.X - hostForm.Bounds.Left;
            int captionHeight, controlsWidth;
            // Three sources for caption height and button width: the bar's own buttons, DWM's
            // caption button bounds, or system metrics with a fixed width scaled from 96 DPI.
            if (titleBar.IsShowingButtons())
            {
                captionHeight = GetSystemMetricsForDpi(SM_CYCAPTION, (uint)dpi) + GetFrameThickness(dpi);
                controlsWidth = titleBar.GetButtonsWidth();
            }
            else if (DwmGetWindowAttribute(hostForm.Handle, DWMWA_CAPTION_BUTTON_BOUNDS, out Rect buttons, Marshal.SizeOf(typeof(Rect))) == 0 && buttons.Right > buttons.Left)
            {
                int rawWidth = buttons.Right - buttons.Left;
                int rawBottom = buttons.Bottom;
                int rawRight = buttons.Right;
                var monitorScale = GetMonitorScaleFactor();
                // The DWM bounds are window-relative. When the desktop is scaled and their bottom
                // is more than 25% beyond the expected caption height, they are taken as physical
                // pixels and divided down, the right edge with them. Example: a 1.5 scale turns a
                // bottom of 69 into 46.
                if (monitorScale > 1.0 && rawBottom > (GetSystemMetricsForDpi(SM_CYCAPTION, (uint)dpi) + GetFrameThickness(dpi)) * 1.25)
                {
                    rawWidth = (int)Math.Round(rawWidth / monitorScale);
                    rawBottom = (int)Math.Round(rawBottom / monitorScale);
                    rawRight = (int)Math.Round(rawRight / monitorScale);
                }
                captionHeight = rawBottom - top;
                // Distance from the button strip's left edge to the client's right edge: client
                // width 800, leftMargin 8, strip right 808 and width 138 give 800 + 8 - 808 + 138
                // = 138.
                controlsWidth = hostForm.ClientSize.Width + leftMargin - rawRight + rawWidth;
            }
            else
            {
                captionHeight = GetSystemMetricsForDpi(SM_CYCAPTION, (uint)dpi) + GetFrameThickness(dpi);
                // Scaled from 96 DPI: at 144 DPI this is 138 * 144 / 96 = 207.
                controlsWidth = 138 * dpi / 96;
            }
            // Height clamped to at least 1 and width to at least 0; the frame thickness is passed
            // only while maximized.
            titleBar.SetMetrics(Math.Max(captionHeight, 1), Math.Max(controlsWidth, 0), IsZoomed(hostForm.Handle) ? GetFrameThickness(dpi) : 0);
            SetNcMargin(titleBar.Height);
            AdjustLayout();
        }

        /// <summary>
        /// Ratio of physical to logical desktop width, for example 2880 / 1920 = 1.5; 1.0 when
        /// unscaled or unreadable, and the DC is released even if a call throws.
        /// </summary>
        private static double GetMonitorScaleFactor()
        {
            IntPtr screenDc = GetDC(IntPtr.Zero);
            try
            {
                int logicalWidth = GetDeviceCaps(screenDc, HORZRES);
                int physicalWidth = GetDeviceCaps(screenDc, DESKTOPHORZRES);
                return logicalWidth > 0 && physicalWidth > logicalWidth ? (double)physicalWidth / logicalWidth : 1.0;
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, screenDc);
            }
        }

        private static int GetFrameThickness(int dpi)
        {
            // Sizing frame height plus padded border width, both for the given DPI.
            return GetSystemMetricsForDpi(SM_CYSIZEFRAME, (uint)dpi) + GetSystemMetricsForDpi(SM_CXPADDEDBORDER, (uint)dpi);
        }

        private void SetNcMargin(int top)
        {
            // Skips redundant DWM calls; only the top edge is extended, by the bar height.
            if (ncMargin == top) return;
            ncMargin = top;
            var margins = new FrameMargins { TopHeight = top };
            DwmExtendFrameIntoClientArea(hostForm.Handle, ref margins);
        }

        protected override void WndProc(ref Message m)
        {
            // While inactive every message goes straight to default handling.
            if (Active && HandleWndProc(ref m)) return;
            base.WndProc(ref m);
        }

        private bool HandleWndProc(ref Message m)
        {
            // Maximize tracking runs first, before any branch can consume the message.
            if (m.Msg == WM_WINDOWPOSCHANGED) TrackMaximizedState(IsZoomed(m.HWnd));
            // With self-drawn buttons the bar's mouse handling comes first and DWM is never asked;
            // with DWM buttons DwmDefWindowProc gets the first chance at every message.
            if (titleBar.IsShowingButtons())
            {
                HandleStateTransition(ref m);
                if (TrackTitleBarMouse(ref m)) return true;
            }
            if (!titleBar.IsShowingButtons() && DwmDefWindowProc(m.HWnd, m.Msg, m.WParam, m.LParam, out IntPtr result))
            {
                m.Result = result;
                return true;
            }

            // Nonzero wParam means lParam points to NCCALCSIZE_PARAMS. Default processing shrinks
            // NewRect to the client area; restoring its original top lets the client start at the
            // window top while the sides and bottom keep the frame. Example: window top 100 and
            // default client top 131 leave the client top at 100.
            if (m.Msg == WM_NCCALCSIZE && m.WParam != IntPtr.Zero)
            {
                var before = (CalcSizeParams)Marshal.PtrToStructure(m.LParam, typeof(CalcSizeParams));
                int topBefore = before.NewRect.Top;
                DefWindowProc(m.HWnd, m.Msg, m.WParam, m.LParam);
                var after = (CalcSizeParams)Marshal.PtrToStructure(m.LParam, typeof(CalcSizeParams));
                after.NewRect.Top = topBefore;
                Marshal.StructureToPtr(after, m.LParam, false);
                m.Result = IntPtr.Zero;
                return true;
            }
            if (m.Msg == WM_NCHITTEST)
            {
                int hit = (int)DefWindowProc(m.HWnd, m.Msg, m.WParam, m.LParam);
                // lParam packs signed 16-bit screen coordinates, x low and y high; the short casts
                // keep negative values on monitors left of or above the primary. Only points the
                // default logic calls client are reclassified.
                if (hit == HTCLIENT) hit = HitTest(new Point((short)((long)m.LParam & 0xFFFF), (short)(((long)m.LParam >> 16) & 0xFFFF)));
                m.Result = (IntPtr)hit;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A non-maximized change that ends a maximize entered from a restored state sets the
        /// reflected Form field to BoundsSpecified.None; each such change then records the restored
        /// state again.
        /// </summary>
        private void TrackMaximizedState(bool maximized)
        {
            if (maximized)
            {
                maximizedAfterRestore |= wasRestored;
                return;
            }
            if (maximizedAfterRestore && restoreBoundsField != null)
                restoreBoundsField.SetValue(hostForm, BoundsSpecified.None);
            maximizedAfterRestore = false;
            wasRestored = true;
        }

        private void HandleStateTransition(ref Message m)
        {
            // For the nonclient mouse messages wParam is the hit-test code, compared below against
            // the caption button codes.
            int sc = (int)(long)m.WParam;
            switch (m.Msg)
            {
                case WM_NCMOUSEMOVE:
                    titleBar.SetHoveredButton(IsCaptionButton(sc) ? sc : 0);
                    // Tracking is requested again only after a leave clears trackingMouse, since
                    // each request yields one WM_NCMOUSELEAVE and then ends.
                    if (!trackingMouse)
                    {
                        var tme = new TrackMouseEventInfo
                        {
                            Size = Marshal.SizeOf(typeof(TrackMouseEventInfo)),
                            Flags = TME_LEAVE | TME_NONCLIENT,
                            TrackWindow = m.HWnd
                        };
                        trackingMouse = TrackMouseEvent(ref tme);
                    }
                    break;
                case WM_NCMOUSELEAVE:
                    trackingMouse = false;
                    titleBar.SetHoveredButton(0);
                    titleBar.SetPressedButton(0);
                    break;
                case WM_NCLBUTTONDOWN:
                    // A press outside the buttons clears the pressed state; presses on a button
                    // are recorded by TrackTitleBarMouse.
                    if (!IsCaptionButton(sc)) titleBar.SetPressedButton(0);
                    break;
                case WM_LBUTTONUP:
                // Releasing in the client area or losing capture cancels a pending press.
                case WM_CAPTURECHANGED:
                    titleBar.SetPressedButton(0);
                    break;
            }
        }

        private static bool IsCaptionButton(int sc)
        {
            return sc == HTCLOSE || sc == HTMINBUTTON || sc == HTMAXBUTTON;
        }

        private bool IsCaptionButtonAvailable(int sc)
        {
            switch (sc)
            {
                // Close is always offered; maximize and minimize follow the form's box settings.
                case HTCLOSE: return true;
                case HTMAXBUTTON: return hostForm.MaximizeBox;
                case HTMINBUTTON: return hostForm.MinimizeBox;
                default: return false;
            }
        }

        private bool TrackTitleBarMouse(ref Message m)
        {
            int sc = (int)(long)m.WParam;
            // Only left-button down, up and double-click on a button are consumed; everything else
            // continues through HandleWndProc.
            if (!IsCaptionButton(sc) || (m.Msg != WM_NCLBUTTONDOWN && m.Msg != WM_NCLBUTTONUP && m.Msg != WM_NCLBUTTONDBLCLK))
                return false;
            if (m.Msg == WM_NCLBUTTONUP)
            {
                // A command fires only when the release lands on the button that was pressed and
                // that button is available, so dragging off a button cancels it. It is posted, so
                // it runs after this message returns.
                if (titleBar.GetPressedButton() == sc && IsCaptionButtonAvailable(sc))
                {
                    int command;
                    switch (sc)
                    {
                        case HTCLOSE: command = SC_CLOSE; break;
                        case HTMAXBUTTON: command = IsZoomed(m.HWnd) ? SC_RESTORE : SC_MAXIMIZE; break;
                        default: command = SC_MINIMIZE; break;
                    }
                    PostMessage(m.HWnd, WM_SYSCOMMAND, (IntPtr)command, IntPtr.Zero);
                }
                titleBar.SetPressedButton(0);
            }
            else
            {
                // Down and double-click mark the button pressed and are consumed, so the default
                // caption handling never sees them.
                titleBar.SetPressedButton(sc);
            }
            m.Result = IntPtr.Zero;
            return true;
        }

        private int HitTest(Point screen)
        {
            var client = hostForm.PointToClient(screen);
            // Points above or below the bar's rows stay client.
            if (client.Y < 0 || client.Y >= titleBar.Height) return HTCLIENT;
            int dpi = Theme.DpiOf(hostForm);
            // On sizable windows that are not maximized, the top 4 px scaled from 96 DPI act as
            // the resize edge with 8 px corners; at 144 DPI that is 6 px and 12 px.
            if ((hostForm.FormBorderStyle == FormBorderStyle.Sizable || hostForm.FormBorderStyle == FormBorderStyle.SizableToolWindow)
                && !IsZoomed(hostForm.Handle) && client.Y < 4 * dpi / 96)
            {
                int border = 8 * dpi / 96;
                if (client.X < border) return HTTOPLEFT;
                if (client.X >= hostForm.ClientSize.Width - border) return HTTOPRIGHT;
                return HTTOP;
            }
            // After the resize edge come the buttons, then the icon as system menu; any other
            // point on the bar drags as caption.
            int hit = titleBar.HitTestButton(client);
            if (hit != 0) return hit;
            if (!titleBar.GetIconBounds().Contains(client)) return HTCAPTION;
            return HTSYSMENU;
        }

        /// <summary>
        /// Field order matches the Win32 RECT layout.
        /// </summary>
        private struct Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Mirrors NCCALCSIZE_PARAMS; only NewRect is changed.
        /// </summary>
        private struct CalcSizeParams
        {
            public Rect NewRect;
            public Rect OldRect;
            public Rect OldClientRect;
            public IntPtr WindowPos;
        }

        /// <summary>
        /// Field order matches the DWM MARGINS struct; only TopHeight is ever set.
        /// </summary>
        private struct FrameMargins
        {
            public int LeftWidth;
            public int RightWidth;
            public int TopHeight;
            public int BottomHeight;
        }

        /// <summary>
        /// Mirrors TRACKMOUSEEVENT; Size must hold its marshaled size before the call.
        /// </summary>
        private struct TrackMouseEventInfo
        {
            public int Size;
            public uint Flags;
            public IntPtr TrackWindow;
            public uint HoverTime;
        }
    }
}
