using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace GameManager;

// The game picker: one tile per shortcut in the links folder, driven by mouse, touch, keyboard
// or gamepad, with the toolbar for refresh, full screen, the Advanced menu, power and About.
public partial class MainWindow : Window
{
    private const int PadRepeatDelayMs = 400;
    private const int PadRepeatMs = 150;

    // The toolbar cursor's border, and the buttons' own border from BarButton in the XAML.
    private static readonly Brush CursorBrush = new SolidColorBrush(Color.FromRgb(0x8D, 0xA4, 0xFF));
    private static readonly Brush BarBorderBrush = new SolidColorBrush(Color.FromRgb(0x3A, 0x3F, 0x5C));

    private readonly ObservableCollection<GameInfo> _games = new();
    private readonly DispatcherTimer _padTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private readonly bool _togglePickerOnReopen;

    private int _selected = -1;
    // >= 0 while the cursor is on a toolbar button instead of the tiles.
    private int _toolbarIndex = -1;
    private int _iconSize = 128;
    private bool _fullScreen;
    private WindowState _savedState;
    private WindowStyle _savedStyle;
    private ResizeMode _savedResizeMode;
    // Read on the pipe thread when a show request arrives, before App brings the window forward.
    private volatile bool _inFront;
    // True while a toolbar button is pressed through the pad, so the dialog it opens starts in pad mode.
    private bool _padClick;

    private PowerDialog? _powerDialog;
    private ConfirmDialog? _confirmDialog;
    private AboutWindow? _aboutWindow;

    private int _padDx, _padDy;
    private bool _padConfirm, _padBack;
    private DateTime _padRepeatAt;

    private int _frames;
    private TimeSpan _firstFrame, _lastFrame;
    private double _fps;

    internal bool StartFullScreen { get; init; }

    public MainWindow(bool togglePickerOnReopen)
    {
        InitializeComponent();
        _togglePickerOnReopen = togglePickerOnReopen;
        Title = Strings.AppTitle;
        RefreshButton.Content = Strings.BtnRefresh;
        FullScreenButton.Content = Strings.BtnFullScreen;
        AdvancedButton.Content = Strings.BtnAdvanced;
        PowerButton.Content = Strings.BtnPower;
        AboutButton.Content = Strings.BtnAbout;
        HintText.Text = $"← ↑ → ↓  {Strings.HintNavigate}     Enter / A  {Strings.HintOpen}";
        Tiles.ItemsSource = _games;

        SourceInitialized += (_, _) =>
        {
            if (StartFullScreen) SetFullScreen(true);
        };
        Loaded += (_, _) =>
        {
            LoadGames();
            // Measures the frame rate over the first second of rendering, for About.
            CompositionTarget.Rendering += OnRendering;
        };
        SizeChanged += (_, _) => UpdateIconSize();
        Activated += (_, _) => _inFront = true;
        Deactivated += (_, _) => _inFront = false;
        if (_togglePickerOnReopen) SingleInstance.ActivateRequested += OnShowRequested;
        _padTimer.Tick += OnPadTick;
        _padTimer.Start();
        Closed += (_, _) =>
        {
            _padTimer.Stop();
            CompositionTarget.Rendering -= OnRendering;
            SingleInstance.ActivateRequested -= OnShowRequested;
            SingleInstance.Release();
        };
    }

    private Button[] ToolbarButtons => [RefreshButton, FullScreenButton, AdvancedButton, PowerButton, AboutButton];

    // A show request while the picker is in front closes it; otherwise App brings it forward.
    private void OnShowRequested()
    {
        if (_inFront) Dispatcher.BeginInvoke(new Action(Close));
    }

    private void LoadGames()
    {
        _games.Clear();
        _selected = -1;
        var folder = Launcher.LinksFolder;
        try
        {
            if (Directory.Exists(folder))
            {
                // A shortcut whose icon the shell cannot give gets a tile without an image.
                foreach (var lnk in Directory.GetFiles(folder, "*.lnk").OrderBy(Path.GetFileNameWithoutExtension, StringComparer.CurrentCultureIgnoreCase))
                    _games.Add(new GameInfo(lnk, ShellIcon(lnk)!) { IconSize = _iconSize });
            }
        }
        catch (Exception ex)
        {
            // An unreadable folder shows as empty.
            ServiceHost.Log($"picker: cannot list {folder}: {ex.Message}");
        }
        CountText.Text = _games.Count switch
        {
            0 => Strings.CountNone,
            1 => Strings.CountOne,
            var n => Strings.CountMany(n),
        };
        EmptyText.Text = Strings.EmptyHint(folder);
        EmptyText.Visibility = _games.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_games.Count > 0) Select(0);
    }

    // Icons grow with the window: an eighth of its width, in steps of 16, from 64 to 256.
    private void UpdateIconSize()
    {
        _iconSize = Math.Clamp((int)(ActualWidth / 8) / 16 * 16, 64, 256);
        foreach (var game in _games) game.IconSize = _iconSize;
    }

    private void Select(int index)
    {
        if (_selected >= 0 && _selected < _games.Count) _games[_selected].IsSelected = false;
        _selected = index;
        if (index < 0 || index >= _games.Count) return;
        _games[index].IsSelected = true;
        if (Tiles.ItemContainerGenerator.ContainerFromIndex(index) is FrameworkElement tile) tile.BringIntoView();
    }

    private int Columns()
    {
        if (Tiles.ItemContainerGenerator.ContainerFromIndex(0) is not FrameworkElement tile || tile.ActualWidth <= 0) return 1;
        return Math.Max(1, (int)(Tiles.ActualWidth / tile.ActualWidth));
    }

    // Up from the top row reaches the toolbar; down from the toolbar returns to the tiles.
    private void Move(int dx, int dy)
    {
        if (_toolbarIndex >= 0)
        {
            if (dy > 0 && _games.Count > 0)
            {
                SetToolbarIndex(-1);
                if (_selected < 0) Select(0);
                return;
            }
            SetToolbarIndex(Math.Clamp(_toolbarIndex + dx, 0, ToolbarButtons.Length - 1));
            return;
        }
        int columns = Columns();
        if (_games.Count == 0 || (dy < 0 && _selected < columns))
        {
            SetToolbarIndex(ToolbarButtons.Length - 1);
            return;
        }
        int target = Math.Max(_selected, 0) + dx + dy * columns;
        Select(Math.Clamp(target, 0, _games.Count - 1));
    }

    private void SetToolbarIndex(int index)
    {
        _toolbarIndex = index;
        var buttons = ToolbarButtons;
        for (int i = 0; i < buttons.Length; i++)
            buttons[i].BorderBrush = i == index ? CursorBrush : BarBorderBrush;
    }

    // Enter or pad A: press the toolbar button under the cursor, or launch the selected game.
    private void Confirm(bool fromPad)
    {
        if (_toolbarIndex >= 0)
        {
            _padClick = fromPad;
            try { ToolbarButtons[_toolbarIndex].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); }
            finally { _padClick = false; }
            return;
        }
        if (_selected < 0) return;
        var game = _games[_selected];
        if (!game.Launch()) return;
        StatusText.Text = Strings.Launching(game.Name);
        GamePad.Rumble();
    }

    // A click selects; a click on the selected tile (or the second click of a double-click) launches.
    private void OnTileClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: GameInfo game }) return;
        SetToolbarIndex(-1);
        int index = _games.IndexOf(game);
        if (index == _selected) Confirm(fromPad: false);
        else Select(index);
        e.Handled = true;
    }

    // Keeps the whole window from bouncing when a touch drag hits the end of the list.
    private void OnBoundaryFeedback(object? sender, ManipulationBoundaryFeedbackEventArgs e) => e.Handled = true;

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.F5: LoadGames(); break;
            case Key.F11: SetFullScreen(!_fullScreen); break;
            case Key.Escape:
                if (!_fullScreen) return;
                SetFullScreen(false);
                break;
            case Key.Enter: Confirm(fromPad: false); break;
            case Key.Left: Move(-1, 0); break;
            case Key.Right: Move(1, 0); break;
            case Key.Up: Move(0, -1); break;
            case Key.Down: Move(0, 1); break;
            default: return;
        }
        e.Handled = true;
    }

    private void SetFullScreen(bool on)
    {
        if (_fullScreen == on) return;
        _fullScreen = on;
        if (on)
        {
            _savedState = WindowState;
            _savedStyle = WindowStyle;
            _savedResizeMode = ResizeMode;
            // The style must change before maximizing, or the maximized window keeps the taskbar.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
        }
        else
        {
            WindowStyle = _savedStyle;
            ResizeMode = _savedResizeMode;
            WindowState = _savedState;
        }
    }

    private void OnRefresh(object sender, RoutedEventArgs e) => LoadGames();

    private void OnFullScreen(object sender, RoutedEventArgs e) => SetFullScreen(!_fullScreen);

    private void OnAdvanced(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = AdvancedButton, Placement = PlacementMode.Bottom };
        menu.Items.Add(new MenuItem { Header = Launcher.ProtocolStatusText, IsEnabled = false });
        menu.Items.Add(new MenuItem { Header = Strings.MenuRegisterAll, Command = new RelayCommand(_ => Launcher.RunElevated("--register-all")) });
        menu.Items.Add(new MenuItem { Header = Strings.MenuUnregisterAll, Command = new RelayCommand(_ => Launcher.RunElevated("--unregister-all")) });
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = ServiceHost.IsInstalled ? Strings.MenuServiceInstalled : Strings.MenuServiceNotInstalled, IsEnabled = false });
        menu.Items.Add(new MenuItem { Header = Strings.MenuInstallService, Command = new RelayCommand(_ => Launcher.RunElevated("--install-service")) });
        menu.Items.Add(new MenuItem { Header = Strings.MenuRemoveService, Command = new RelayCommand(_ => Launcher.RunElevated("--uninstall-service")) });
        menu.IsOpen = true;
    }

    private void OnPower(object sender, RoutedEventArgs e)
    {
        bool pad = _padClick;
        var dialog = new PowerDialog(PowerAction.LogOff, pad) { Owner = this };
        dialog.LogOffButton.Content = Strings.PowerLogOff;
        dialog.ShutdownButton.Content = Strings.PowerShutdown;
        dialog.RestartButton.Content = Strings.PowerRestart;
        _powerDialog = dialog;
        try { dialog.ShowDialog(); }
        finally { _powerDialog = null; }
        switch (dialog.Result)
        {
            case PowerAction.LogOff:
                PowerActions.LogOff();
                break;
            case PowerAction.Shutdown:
                if (AskConfirm(Strings.ConfirmShutdownTitle, Strings.ConfirmShutdownBody, pad)) PowerActions.Shutdown();
                break;
            case PowerAction.Restart:
                if (AskConfirm(Strings.ConfirmRestartTitle, Strings.ConfirmRestartBody, pad)) PowerActions.Restart();
                break;
        }
    }

    private bool AskConfirm(string title, string body, bool pad)
    {
        var dialog = new ConfirmDialog(title, body, Strings.PowerConfirm, pad) { Owner = this };
        dialog.CancelButton.Content = Strings.PowerCancel;
        _confirmDialog = dialog;
        try { dialog.ShowDialog(); }
        finally { _confirmDialog = null; }
        return dialog.Confirmed;
    }

    private void OnAbout(object sender, RoutedEventArgs e)
    {
        var about = new AboutWindow(Strings.AboutBody(Launcher.LinksFolder), Diagnostics())
        {
            Owner = this,
            Title = Strings.AboutTitle,
        };
        _aboutWindow = about;
        try { about.ShowDialog(); }
        finally { _aboutWindow = null; }
    }

    private string Diagnostics()
    {
        string detail;
        // The tier is in the high word: 0 means no usable hardware acceleration.
        if (RenderCapability.Tier >> 16 == 0) detail = Strings.DiagTier0;
        else if (IsHardwareAccelerationDisabled()) detail = Strings.DiagHwDisabled;
        else if (SystemParameters.IsRemoteSession)
            detail = Launcher.IsRemoteGpuEnabled() ? Strings.DiagRemoteSessionGpuOn : Strings.DiagRemoteSessionAppSwitchOn;
        else detail = Strings.DiagHwOn;
        return Strings.DiagRender(detail) + "\n" + Strings.DiagFps(_fps);
    }

    // WPF's own switch: DisableHWAcceleration under Avalon.Graphics turns it off for every WPF app.
    private static bool IsHardwareAccelerationDisabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Avalon.Graphics");
            return key?.GetValue("DisableHWAcceleration") is int n && n != 0;
        }
        catch { return false; }
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        var time = ((RenderingEventArgs)e).RenderingTime;
        // Rendering can be raised more than once for the same frame.
        if (_frames > 0 && time == _lastFrame) return;
        if (_frames == 0) _firstFrame = time;
        _lastFrame = time;
        _frames++;
        double elapsed = (time - _firstFrame).TotalSeconds;
        if (elapsed < 1) return;
        _fps = (_frames - 1) / elapsed;
        CompositionTarget.Rendering -= OnRendering;
    }

    // Polls the pads: a direction moves once, then repeats while held; A and B act on press.
    // While a dialog is open the pad drives it instead of the picker.
    private void OnPadTick(object? sender, EventArgs e)
    {
        if (!GamePad.Poll(out int dx, out int dy, out bool confirm, out bool back, out double scrollY))
        {
            _padDx = _padDy = 0;
            _padConfirm = _padBack = false;
            return;
        }
        var now = DateTime.UtcNow;
        bool move = false;
        if (dx != _padDx || dy != _padDy)
        {
            _padDx = dx;
            _padDy = dy;
            move = dx != 0 || dy != 0;
            _padRepeatAt = now.AddMilliseconds(PadRepeatDelayMs);
        }
        else if ((dx != 0 || dy != 0) && now >= _padRepeatAt)
        {
            move = true;
            _padRepeatAt = now.AddMilliseconds(PadRepeatMs);
        }
        bool confirmPressed = confirm && !_padConfirm;
        bool backPressed = back && !_padBack;
        _padConfirm = confirm;
        _padBack = back;

        if (_aboutWindow != null)
        {
            _aboutWindow.PadScrollY = scrollY;
            if (backPressed) _aboutWindow.Close();
            return;
        }
        if (_confirmDialog is { } confirmDialog)
        {
            DriveDialog(move, dx, confirmPressed, backPressed, confirmDialog.MarkPadInput, confirmDialog.SwitchFocus, confirmDialog.PressFocused, confirmDialog.Cancel);
            return;
        }
        if (_powerDialog is { } powerDialog)
        {
            DriveDialog(move, dx, confirmPressed, backPressed, powerDialog.MarkPadInput, powerDialog.SwitchFocus, powerDialog.PressFocused, powerDialog.Cancel);
            return;
        }
        // The picker follows the pad only while it is the active window.
        if (!IsActive) return;
        if (move) Move(dx, dy);
        if (confirmPressed) Confirm(fromPad: true);
    }

    private static void DriveDialog(bool move, int dx, bool confirm, bool back, Action<bool> markPadInput, Action<int> switchFocus, Action pressFocused, Action cancel)
    {
        if (!move && !confirm && !back) return;
        markPadInput(true);
        if (move && dx != 0) switchFocus(dx);
        if (confirm) pressFocused();
        else if (back) cancel();
    }

    // The shortcut's icon as the shell shows it, from the extra-large system image list.
    private static ImageSource? ShellIcon(string path)
    {
        var info = new ShFileInfo();
        if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<ShFileInfo>(), SHGFI_SYSICONINDEX) == IntPtr.Zero) return null;
        var iid = typeof(IImageList).GUID;
        if (SHGetImageList(SHIL_JUMBO, ref iid, out var list) != 0 || list.GetIcon(info.iIcon, ILD_TRANSPARENT, out var hIcon) != 0) return null;
        try
        {
            var source = Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
        finally { DestroyIcon(hIcon); }
    }

    private const uint SHGFI_SYSICONINDEX = 0x4000;
    private const int SHIL_JUMBO = 4;
    private const int ILD_TRANSPARENT = 1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileInfo
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    // Only GetIcon is called; the methods before it hold their places in the vtable.
    [ComImport, Guid("46EB5926-582E-4017-9FDF-E8998DAA0950"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IImageList
    {
        void Add();
        void ReplaceIcon();
        void SetOverlayImage();
        void Replace();
        void AddMasked();
        void Draw();
        void Remove();
        [PreserveSig] int GetIcon(int i, int flags, out IntPtr icon);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string path, uint attributes, ref ShFileInfo info, uint size, uint flags);

    [DllImport("shell32.dll")]
    private static extern int SHGetImageList(int list, ref Guid iid, out IImageList imageList);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);
}
