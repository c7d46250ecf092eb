/*
 * Represents one game shortcut as a bindable tile. Its name is the shortcut file name without the
 * extension, and IconSize and IsSelected raise PropertyChanged only when their value actually
 * changes. Launch opens the shortcut through the shell and suppresses any attempt that comes
 * within 500 ms of the previous one.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace GameManager;

public sealed class GameInfo : INotifyPropertyChanged
{
    private bool _isSelected;
    private int _iconSize = 256;
    public GameInfo(string lnkPath, object icon)
    {
        LnkPath = lnkPath;
        Icon = icon;
        // Example: a path ending in Chess.lnk gives the name Chess.
        Name = Path.GetFileNameWithoutExtension(lnkPath);
    }

    public string Name { get; }
    public string LnkPath { get; }
    public object Icon { get; }
    public int IconSize
    {
        get => _iconSize;
        set
        {
            if (_iconSize == value) return;
            _iconSize = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IconSize)));
        }
    }

    // Bound to the tile highlight; MainWindow owns the selection rules.
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    /// <summary>
    /// MinValue makes the first Launch always pass the 500 ms check.
    /// </summary>
    private DateTime _lastLaunchUtc = DateTime.MinValue;
    public bool Launch()
    {
        // A/Enter auto-repeat or tile-click + poll could fire twice before the game window
        // opens; ignore repeats within 500 ms.
        if ((DateTime.UtcNow - _lastLaunchUtc).TotalMilliseconds < 500) return false;
        // The time is stored before starting, so a launch that fails also blocks retries for 500
        // ms.
        _lastLaunchUtc = DateTime.UtcNow;
        try
        {
            // Shell execution is needed to open a .lnk file. Any exception is shown to the user in
            // a message box and reported as false.
            Process.Start(new ProcessStartInfo(LnkPath) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Strings.AppTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
