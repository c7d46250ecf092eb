/*
 * Window offering three power actions, with a focus ring that slides under the current button and
 * hint badges that switch between keyboard and gamepad glyphs. _focusIndex decides which button is
 * current: arrow keys and SwitchFocus move it with wrap-around, focus moved by mouse or Tab syncs
 * it back, and Enter or PressFocused raises Click on that button. Click handlers set Result and
 * DialogResult before closing, while Cancel leaves Result null.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace GameManager;

// Power actions menu (Log off / Shutdown / Restart). Enter presses the focused action,
// Esc or the close button cancels. Result is the action picked; null means closed
// without committing.
public partial class PowerDialog : Window
{
    /// <summary>
    /// The ring's X offset is index × SlotWidth, so Restart at index 2 sits at 240.
    /// </summary>
    private const double SlotWidth = 120; // button width + margins, for the ring offset

    /// <summary>
    /// Index into Buttons: 0 log off, 1 shutdown, 2 restart.
    /// </summary>
    private int _focusIndex;
    private bool _padMode;

    internal PowerAction? Result { get; private set; }

    /// <summary>
    /// The order here must match the _focusIndex numbering and the ring slots; a new array is built
    /// on each access.
    /// </summary>
    private System.Windows.Controls.Button[] Buttons =>
        [LogOffButton, ShutdownButton, RestartButton];

    internal PowerDialog(PowerAction initial, bool padMode)
    {
        InitializeComponent();
        Title = Strings.PowerTitle;
        _padMode = padMode;
        // Initial focus follows the action the caller preselected.
        _focusIndex = initial switch
        {
            PowerAction.Shutdown => 1,
            PowerAction.Restart => 2,
            _ => 0,
        };
        UpdateCancelBadge();
        PreviewMouseDown += (_, _) => MarkPadInput(pad: false); // mouse is not the gamepad
        PreviewStylusDown += (_, _) => MarkPadInput(pad: false);
        // The ring is placed without animation so it starts on the preselected button.
        Loaded += (_, _) =>
        {
            Buttons[_focusIndex].Focus();
            PositionRing(_focusIndex, animate: false);
        };
    }

    private void UpdateCancelBadge()
    {
        EscBadge.Visibility = _padMode ? Visibility.Collapsed : Visibility.Visible;
        PadBBadge.Visibility = _padMode ? Visibility.Visible : Visibility.Collapsed;
        EnterBadge.Visibility = _padMode ? Visibility.Collapsed : Visibility.Visible;
        PadABadge.Visibility = _padMode ? Visibility.Visible : Visibility.Collapsed;
    }

    internal void MarkPadInput(bool pad)
    {
        if (_padMode == pad) return;
        _padMode = pad;
        UpdateCancelBadge();
    }

    internal void SwitchFocus(int dx)
    {
        int count = Buttons.Length;
        // The double modulo keeps negative steps in range: from 0 with dx = -1, (-1 % 3 + 3) % 3 =
        // 2, wrapping to Restart.
        _focusIndex = ((_focusIndex + dx) % count + count) % count;
        Buttons[_focusIndex].Focus();
        PositionRing(_focusIndex, animate: true);
    }

    private void PositionRing(int index, bool animate)
    {
        double target = index * SlotWidth;
        if (!animate)
        {
            RingSlide.X = target;
            FocusRing.Opacity = 1;
            return;
        }
        if (Math.Abs(RingSlide.X - target) < 0.5) return;
        // 150ms cubic ease-out.
        var slide = new DoubleAnimation(RingSlide.X, target, TimeSpan.FromMilliseconds(150))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        RingSlide.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, slide);
    }

    internal void PressFocused()
    {
        // Raising Click runs the same handler a mouse click would, ending in CloseWith.
        Buttons[_focusIndex].RaiseEvent(new RoutedEventArgs(
            System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
    }

    // Cancel: close without committing. Shared by Esc and the close button.
    internal void Cancel()
    {
        Result = null;
        Close();
    }

    private void OnButtonFocusChanged(object sender, KeyboardFocusChangedEventArgs e)
    {
        int i = Array.IndexOf(Buttons, e.NewFocus as System.Windows.Controls.Button);
        // SwitchFocus sets _focusIndex before calling Focus, so this check skips a second
        // animation there; only focus moved some other way gets through.
        if (i >= 0 && i != _focusIndex)
        {
            _focusIndex = i;
            PositionRing(i, animate: true);
        }
    }

    private void OnLogOff(object sender, RoutedEventArgs e) => CloseWith(PowerAction.LogOff);
    private void OnShutdown(object sender, RoutedEventArgs e) => CloseWith(PowerAction.Shutdown);
    private void OnRestart(object sender, RoutedEventArgs e) => CloseWith(PowerAction.Restart);
    private void OnClose(object sender, RoutedEventArgs e) => Cancel();

    private void CloseWith(PowerAction action)
    {
        Result = action;
        // Cancel never sets DialogResult, so only a picked action sets it.
        DialogResult = true;
        Close();
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        MarkPadInput(pad: false); // a physical key is not the gamepad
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
                SwitchFocus(+1);
                e.Handled = true;
                break;
        }
    }
}
