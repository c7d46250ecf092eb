/*
 * Implements a two-button confirm dialog driven by keyboard, mouse or game pad, with a focus ring
 * that slides between Cancel and Confirm. _confirmFocused records which button is current, and
 * PositionRing moves the ring to match, whether focus changed through SwitchFocus or through the
 * input system. _padMode picks whether keyboard or pad hint badges show. Mouse, stylus and key
 * input switch to keyboard hints, and a caller can switch to pad hints with MarkPadInput(true).
 * Confirmed and DialogResult carry the answer back to the caller.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GameManager;

public partial class ConfirmDialog : Window
{
    internal bool Confirmed { get; private set; }

    private bool _confirmFocused;
    private bool _padMode;

    // Horizontal distance the focus ring slides from Cancel to Confirm.
    private const double ConfirmOffset = 132.0;

    /// <summary>
    /// padMode sets which badges show first. Focus starts on Cancel once the dialog is loaded, so
    /// an early Enter or PressFocused cancels rather than confirms.
    /// </summary>
    internal ConfirmDialog(string title, string body, string confirmText, bool padMode)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        BodyText.Text = body;
        ConfirmButtonText.Text = confirmText;
        _padMode = padMode;
        UpdateBadges();

        PreviewMouseDown += (_, _) => MarkPadInput(false);
        PreviewStylusDown += (_, _) => MarkPadInput(false);

        Loaded += (_, _) =>
        {
            CancelButton.Focus();
            // The first placement is set without animation so the ring does not visibly slide when
            // the dialog opens.
            PositionRing(confirm: false, animate: false);
        };
    }

    private void UpdateBadges()
    {
        EscBadge.Visibility = _padMode ? Visibility.Collapsed : Visibility.Visible;
        PadBBadge.Visibility = _padMode ? Visibility.Visible : Visibility.Collapsed;
        EnterBadge.Visibility = _padMode ? Visibility.Collapsed : Visibility.Visible;
        PadABadge.Visibility = _padMode ? Visibility.Visible : Visibility.Collapsed;
    }

    internal void MarkPadInput(bool pad)
    {
        // Returns early when the mode is unchanged, so repeated input does no badge work.
        if (_padMode == pad) return;
        _padMode = pad;
        UpdateBadges();
    }

    internal void SwitchFocus(int dx)
    {
        // Any dx that is not positive, including 0, selects Cancel.
        _confirmFocused = dx > 0;
        if (_confirmFocused) ConfirmButton.Focus();
        else CancelButton.Focus();
        PositionRing(_confirmFocused, animate: true);
    }

    private void PositionRing(bool confirm, bool animate)
    {
        double target = confirm ? ConfirmOffset : 0;
        if (!animate)
        {
            RingSlide.X = target;
            FocusRing.Opacity = 1;
            return;
        }
        // Skips the animation when the ring is already within half a pixel of the target. The
        // animation starts from RingSlide.X, which reads the current animated value, so reversing
        // mid-slide continues from where the ring is.
        if (Math.Abs(RingSlide.X - target) < 0.5) return;
        var anim = new DoubleAnimation(RingSlide.X, target, TimeSpan.FromMilliseconds(150))
                   { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        RingSlide.BeginAnimation(TranslateTransform.XProperty, anim);
    }

    internal void PressFocused()
    {
        // Raising Click runs the Confirm button's click handlers as if it were clicked, while the
        // Cancel side goes straight to Cancel().
        if (_confirmFocused) ConfirmButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        else OnCancel(this, new RoutedEventArgs());
    }

    internal void Cancel()
    {
        Confirmed = false;
        // WPF only allows setting DialogResult on a window shown with ShowDialog, so this path and
        // OnConfirm expect the dialog to be modal.
        DialogResult = false;
        Close();
    }

    // Keep the ring on whatever button the input system moved focus to (Tab etc.).
    private void OnButtonFocusChanged(object sender, KeyboardFocusChangedEventArgs e)
    {
        bool confirm = ReferenceEquals(e.NewFocus, ConfirmButton);
        // Focus moving to any element other than the two buttons leaves the ring where it is.
        if (ReferenceEquals(e.NewFocus, ConfirmButton) || ReferenceEquals(e.NewFocus, CancelButton))
        {
            if (_confirmFocused != confirm)
            {
                _confirmFocused = confirm;
                PositionRing(confirm, animate: true);
            }
        }
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        Confirmed = true;
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Cancel();

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Any key press switches the hints back to keyboard badges, even keys not handled below.
        MarkPadInput(false);
        switch (e.Key)
        {
            case Key.Escape:
                Cancel();
                e.Handled = true;
                break;
            case Key.Enter:
                PressFocused();
                e.Handled = true;
                break;
            case Key.Left:
                SwitchFocus(-1);
                e.Handled = true;
                break;
            case Key.Right:
                SwitchFocus(1);
                e.Handled = true;
                break;
        }
    }
}
