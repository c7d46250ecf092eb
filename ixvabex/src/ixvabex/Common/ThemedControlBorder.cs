/*
 * Draws a themed one-pixel outline over the non-client frame of text boxes and combo boxes. Attach
 * creates one subclass per control, kept in a weak table. The subclass follows the control's
 * handle: it assigns it on HandleCreated and releases it on HandleDestroyed. After the default
 * handler runs for paint, focus, enable, timer and mouse messages, WndProc paints the frame again.
 * The colour depends on whether the control is enabled and whether it holds focus. For drop-down
 * combos it also draws the arrow glyph, and on the first drop-down it subclasses the list window
 * to outline it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ixvabex.Common
{
    /// <summary>
    /// Adds a themed outline to text inputs and combo boxes so they read as outlined fields rather than
    /// flat rectangles. Draws into the window's non-client area over the standard border.
    /// </summary>
    public sealed class ThemedControlBorder : NativeWindow
    {
        /// <summary>
        /// Standard Windows message ids handled in WndProc, always after the default handler has
        /// run.
        /// </summary>
        private const int WM_SETFOCUS = 0x0007;
        private const int WM_KILLFOCUS = 0x0008;
        private const int WM_ENABLE = 0x000A;
        private const int WM_PAINT = 0x000F;
        private const int WM_NCPAINT = 0x0085;
        private const int WM_TIMER = 0x0113;
        private const int WM_MOUSEMOVE = 0x0200;
        private const int WM_MOUSELEAVE = 0x02A3;

        /// <summary>
        /// Weak keys mean the table does not keep a control alive, and an entry here is what makes
        /// Attach a no-op on later calls.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, ThemedControlBorder> cache = new ConditionalWeakTable<Control, ThemedControlBorder>();

        /// <summary>
        /// Control whose window is subclassed; its colours, focus, enabled state and disposal are
        /// read on every paint.
        /// </summary>
        private readonly Control control;

        private ThemedControlBorder(Control target)
        {
            control = target;
            // Handle events keep the subclass attached across handle recreation; a handle that
            // already exists is picked up at the end of the constructor.
            target.HandleCreated += OnHandleCreated;
            target.HandleDestroyed += OnHandleDestroyed;
            if (target is ComboBox combo)
                combo.DropDown += (sender, e) => ComboListBorder.AttachListBorder(combo);
            // Enter and Leave also cover focus moving into child windows, because DrawBorder tests
            // ContainsFocus rather than Focused.
            target.Enter += OnFocusChanged;
            target.Leave += OnFocusChanged;
            if (target.IsHandleCreated)
                OnHandleCreated();
        }

        /// <summary>
        /// Replaces a control's BorderStyle.FixedSingle with a themed border.
        /// Safe to call more than once per control (no-op after the first call).
        /// </summary>
        public static void Attach(Control control)
        {
            // Null controls and controls already in the cache are ignored.
            if (control == null || cache.TryGetValue(control, out _))
                return;
            // A TextBox with FixedSingle passes and a ComboBox passes, but a TextBox with
            // BorderStyle.None or any other control type returns here.
            if (control is TextBoxBase box ? box.BorderStyle == BorderStyle.None : !(control is ComboBox))
                return;
            cache.Add(control, new ThemedControlBorder(control));
        }

        /// <summary>
        /// Default parameters let the constructor call this directly as well as through the event;
        /// the Handle check stops the same window being assigned twice.
        /// </summary>
        private void OnHandleCreated(object sender = null, EventArgs e = null)
        {
            if (Handle == IntPtr.Zero)
                AssignHandle(control.Handle);
            DrawBorder();
        }

        /// <summary>
        /// Detaches from the dying window; OnHandleCreated attaches the next handle.
        /// </summary>
        private void OnHandleDestroyed(object sender, EventArgs e) => ReleaseHandle();

        private void OnFocusChanged(object sender, EventArgs e) => Invalidate();

        protected override void WndProc(ref Message m)
        {
            // The default handler paints first so the outline drawn afterwards sits on top of it.
            base.WndProc(ref m);
            switch (m.Msg)
            {
                // Focus and enable changes alter the outline colour, so the whole frame is
                // invalidated instead of only redrawn.
                case WM_SETFOCUS:
                case WM_KILLFOCUS:
                case WM_ENABLE:
                    Invalidate();
                    break;
                case WM_PAINT:
                case WM_NCPAINT:
                // The outline is drawn again after these messages too, so anything the default
                // handler painted while handling them is covered.
                case WM_TIMER:
                case WM_MOUSEMOVE:
                case WM_MOUSELEAVE:
                    // Default erase of the border strip happens during WM_PAINT's
                    // BeginPaint; repaint afterwards so the outline always wins.
                    DrawBorder();
                    break;
            }
        }

        /// <summary>
        /// Requires an assigned handle; after the forced redraw it paints the outline once more
        /// directly.
        /// </summary>
        private void Invalidate()
        {
            if (Handle == IntPtr.Zero) return;
            // RDW_INVALIDATE | RDW_FRAME | RDW_UPDATENOW: force an immediate
            // non-client repaint so the border updates synchronously with focus.
            RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, 0x0001 | 0x0100 | 0x0400);
            DrawBorder();
        }

        private void DrawBorder()
        {
            // Disposed controls and unassigned windows are skipped, since both the handle and the
            // control's colours are needed.
            if (Handle == IntPtr.Zero || control.IsDisposed) return;
            NativeRect rc;
            if (!GetWindowRect(Handle, out rc)) return;

            var origin = new Point(0, 0);
            // Converts the client origin to screen coordinates, so its distance from the window
            // rectangle's left edge is the frame thickness.
            ClientToScreen(Handle, ref origin);

            int width = rc.Right - rc.Left;
            int height = rc.Bottom - rc.Top;
            // The left inset is used for all four sides. Example: window left 100 and client
            // origin X 102 give borderWidth 2; equal values still give 1.
            int borderWidth = Math.Max(1, origin.X - rc.Left);

            // GetWindowDC covers the whole window, non-client area included, with (0,0) at the
            // window's top-left, so every rectangle below is in window coordinates.
            IntPtr hdc = GetWindowDC(Handle);
            if (hdc == IntPtr.Zero) return;
            try
            {
                using (var g = Graphics.FromHdc(hdc))
                {
                    var theme = Theme.Current;
                    var focused = control.ContainsFocus;

                    // Repaint whatever Windows drew into the wide default strip
                    // with the control's own surface colour so it reads as flush.
                    using (var clearPen = new Pen(control.BackColor))
                    {
                        // Inner rings 1..borderWidth-1 are repainted in BackColor, with ring 0
                        // left for the outline. Example: 100x24 with borderWidth 3 draws
                        // (1,1,97,21) and (2,2,95,19).
                        for (int i = 1; i < borderWidth; i++)
                            g.DrawRectangle(clearPen, i, i, width - 1 - 2 * i, height - 1 - 2 * i);
                    }

                    // Simple combos have no arrow button, so no glyph is drawn.
                    if (control is ComboBox comboBoxForExpander && comboBoxForExpander.DropDownStyle != ComboBoxStyle.Simple)
                        DrawExpanderGlyph(g, comboBoxForExpander, theme, width, height, borderWidth);

                    // Disabled takes precedence over focused, and focused over normal.
                    using (var pen = new Pen(!control.Enabled ? theme.DisabledColor
                        : focused ? theme.SelectedBackgroundColor
                        : theme.StrongLineColor))
                    {
                        g.DrawRectangle(pen, 0, 0, width - 1, height - 1);

                        // With a frame thicker than one pixel, focus adds a second line along the
                        // inner bottom edge, which makes the bottom edge heavier.
                        if (focused && borderWidth > 1)
                            g.DrawLine(pen, 1, height - 2, width - 2, height - 2);
                    }
                }
            }
            finally { ReleaseDC(Handle, hdc); }
        }

        /// <summary>
        /// The arrow cell is as wide as a system vertical scroll bar and sits at the right, inside
        /// the frame.
        /// </summary>
        private static void DrawExpanderGlyph(Graphics g, ComboBox combo, Theme theme, int width, int height, int borderWidth)
        {
            int arrowWidth = SystemInformation.VerticalScrollBarWidth;
            if (!combo.Enabled)
            {
                // A disabled combo gets its text repainted in the theme's disabled colour.
                var textRect = new Rectangle(borderWidth, borderWidth, Math.Max(0, width - 2 * borderWidth - arrowWidth), Math.Max(0, height - 2 * borderWidth));
                using (var bg = new SolidBrush(combo.BackColor))
                    g.FillRectangle(bg, textRect);
                TextRenderer.DrawText(g, combo.Text, combo.Font,
                    Rectangle.Inflate(textRect, -2, 0), theme.DisabledColor,
                    TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }

            var arrowRect = new Rectangle(width - borderWidth - arrowWidth, borderWidth, arrowWidth, Math.Max(0, height - 2 * borderWidth));
            using (var bg = new SolidBrush(combo.BackColor))
                g.FillRectangle(bg, arrowRect);

            // At least 5, else a third of the arrow width, then forced odd by "| 1" so the apex at
            // glyph/2 is centred. Example: 17 gives 5, and 24 gives 8|1 = 9.
            int glyph = Math.Max(5, arrowWidth / 3) | 1;
            int gx = arrowRect.Left + (arrowRect.Width - glyph) / 2;
            // The triangle is glyph/2+1 tall, so that height, not glyph, is centred vertically.
            int gy = arrowRect.Top + (arrowRect.Height - glyph / 2) / 2;
            var smoothing = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var brush = new SolidBrush(combo.Enabled ? combo.ForeColor : theme.DisabledColor))
            {
                // Downward triangle: full-width top edge, apex half a glyph below at the
                // horizontal middle.
                g.FillPolygon(brush, new[] { new Point(gx, gy), new Point(gx + glyph, gy), new Point(gx + glyph / 2, gy + glyph / 2 + 1) });
            }
            // Restores the caller's smoothing mode after the anti-aliased glyph.
            g.SmoothingMode = smoothing;
        }

        #region native

        /// <summary>
        /// Sequential layout mirrors the Win32 COMBOBOXINFO structure; CbSize must hold the
        /// structure size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ComboBoxInfo
        {
            public int CbSize;
            public NativeRect ItemRect;
            public NativeRect ButtonRect;
            public int ButtonState;
            public IntPtr ComboBoxHandle;
            public IntPtr EditHandle;
            public IntPtr ListHandle;
        }

        [DllImport("user32.dll")]
        private static extern bool GetComboBoxInfo(IntPtr hwnd, ref ComboBoxInfo info);

        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect
        {
            /// <summary>
            /// Matches the Win32 RECT layout: left, top, right, bottom in screen coordinates.
            /// </summary>
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out NativeRect rect);

        /// <summary>
        /// System.Drawing.Point is two ints, so it marshals as a Win32 POINT.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ClientToScreen(IntPtr hWnd, ref Point point);

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindowDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("user32.dll")]
        private static extern bool RedrawWindow(IntPtr hWnd, IntPtr rcUpdate, IntPtr hrgnUpdate, uint flags);

        #endregion native

        #region drop-down list border

        // Outlines the combo's drop-down list window with the theme's line colour.
        private sealed class ComboListBorder : NativeWindow
        {
            /// <summary>
            /// One list-window subclass per combo, keyed weakly like the outer cache.
            /// </summary>
            private static readonly ConditionalWeakTable<ComboBox, ComboListBorder> cache = new ConditionalWeakTable<ComboBox, ComboListBorder>();

            public static void AttachListBorder(ComboBox combo)
            {
                if (cache.TryGetValue(combo, out _)) return;

                var cbi = new ComboBoxInfo { CbSize = Marshal.SizeOf(typeof(ComboBoxInfo)) };
                // Without a list handle nothing is cached, so the next DropDown tries again.
                if (!GetComboBoxInfo(combo.Handle, ref cbi) || cbi.ListHandle == IntPtr.Zero)
                    return;

                var window = new ComboListBorder();
                window.AssignHandle(cbi.ListHandle);
                cache.Add(combo, window);
                // The subclass is detached and forgotten when the combo's handle is destroyed, so
                // a new handle's list is outlined again.
                combo.HandleDestroyed += (sender, e) => { window.ReleaseHandle(); cache.Remove(combo); };
            }

            protected override void WndProc(ref Message m)
            {
                // The outline is drawn after default painting so it stays on top.
                base.WndProc(ref m);
                if (m.Msg == WM_NCPAINT || m.Msg == WM_PAINT)
                    Repaint();
            }

            /// <summary>
            /// Draws only a one-pixel outer rectangle in the theme's strong line colour, whatever
            /// the focus or enabled state.
            /// </summary>
            private void Repaint()
            {
                if (!GetWindowRect(Handle, out NativeRect rc)) return;

                int width = rc.Right - rc.Left;
                int height = rc.Bottom - rc.Top;

                IntPtr hdc = GetWindowDC(Handle);
                if (hdc == IntPtr.Zero) return;
                try
                {
                    using (var g = Graphics.FromHdc(hdc))
                    {
                        using (var pen = new Pen(Theme.Current.StrongLineColor))
                            g.DrawRectangle(pen, 0, 0, width - 1, height - 1);
                    }
                }
                finally { ReleaseDC(Handle, hdc); }
            }
        }

        #endregion drop-down list border

    }
}
