/*
 * Shows an about dialog with body text, diagnostics text and a clickable project link. The user
 * can scroll it by keyboard, move it by dragging the card, or scroll it continuously through
 * PadScrollY. The constructor fills the text blocks and builds the hyperlink. Once the window is
 * loaded, OnRenderTick runs on every rendered frame and turns the current PadScrollY into a
 * time-scaled scroll; closing the window detaches it.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;

namespace GameManager;

public partial class AboutWindow : Window
{
    /// <summary>
    /// Read on every rendered frame. A positive value moves the view up, because OnRenderTick
    /// subtracts it from the vertical offset, and zero stops scrolling.
    /// </summary>
    internal double PadScrollY;

    private DateTime _lastTick = DateTime.UtcNow;

    public AboutWindow(string body, string diagnostics)
    {
        InitializeComponent();
        BodyText.Text = body;
        DiagText.Text = diagnostics;

        var link = new Hyperlink(new Run(Strings.AboutProjectUrl))
        {
            NavigateUri = new Uri(Strings.AboutProjectUrl),
            Foreground = new SolidColorBrush(Color.FromRgb(0x8D, 0xA4, 0xFF)),
            TextDecorations = null,
        };
        link.RequestNavigate += OnLinkClick;
        LinkHost.Cursor = Cursors.Hand;
        LinkHost.Inlines.Clear();
        LinkHost.Inlines.Add(link);

        // CompositionTarget.Rendering is a static event, so the handler is removed on Closed;
        // otherwise it would keep firing for a closed window and keep it referenced.
        Loaded += (_, _) => CompositionTarget.Rendering += OnRenderTick;
        Closed += (_, _) => CompositionTarget.Rendering -= OnRenderTick;
    }

    // Frame-rate-independent continuous scroll while the right stick is deflected.
    private void OnRenderTick(object? sender, EventArgs e)
    {
        double axis = PadScrollY;
        if (axis == 0)
        {
            // Resetting the clock while idle stops the first frame after a deflection from
            // counting the whole idle time as its dt.
            _lastTick = DateTime.UtcNow;
            return;
        }
        DateTime now = DateTime.UtcNow;
        double dt = (now - _lastTick).TotalSeconds;
        _lastTick = now;
        if (dt <= 0 || dt > 0.25) return; // ignore huge gaps (stalled frames)
        const double pixelsPerSecond = 540; // axis magnitude is clamped to 1.0
        // Example: axis 0.5 over a 16 ms frame moves 0.5 × 540 × 0.016 ≈ 4.3 pixels up. A frame
        // twice as long moves twice as far, so speed does not depend on frame rate.
        Scroll.ScrollToVerticalOffset(Scroll.VerticalOffset - axis * pixelsPerSecond * dt);
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    // Esc dismisses; arrows and page keys scroll the text.
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                Close();
                break;
            case Key.Up:
                Scroll.LineUp();
                e.Handled = true;
                break;
            case Key.Down:
                Scroll.LineDown();
                e.Handled = true;
                break;
            case Key.PageUp:
                Scroll.PageUp();
                e.Handled = true;
                break;
            case Key.PageDown:
                Scroll.PageDown();
                e.Handled = true;
                break;
        }
    }

    // The dialog has no title bar, so the card itself is the drag grip. Skip when the
    // press lands on the hyperlink so that still opens the browser untouched.
    private void OnDragMove(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject src && LinkHost.IsAncestorOf(src)) return;
        // DragMove is only valid while a mouse button is held down, hence the state check.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void OnLinkClick(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // Shell execution hands the URI to the system's default handler. Any failure to start
            // it is ignored, and the routed event is still marked handled so it goes no further.
            Process.Start(new ProcessStartInfo(e.Uri.ToString()) { UseShellExecute = true });
        }
        catch
        {
        }
        e.Handled = true;
    }
}
