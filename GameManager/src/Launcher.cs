using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace GameManager;

/// <summary>Handles the `steam://run/<game>` protocol and per-game <c>.lnk</c> launches.</summary>
internal static class Launcher
{
    internal const string ProtocolName = "steam";
    private const string ProtocolKey = @"Software\Classes\steam";
    private const string TsPolicyKey = @"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services";

    // Current folder for launching shortcuts.
    internal static string LinksFolder
    {
        get => Config.Current.LinksFolder;
    }

    /// <summary>True when GameManager is running in console mode — messages go to the terminal instead of a dialog.</summary>
    internal static bool CliMode { set; get; }

    /// <summary>Full path of the running executable (the registered protocol handler points at this).</summary>
    internal static string ExePath
    {
        get => Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? "";
    }

    // HKLM registration covers all users but needs admin.
    internal static void RegisterAllUsers()
    {
        try
        {
            WriteProtocol(Registry.LocalMachine);
            Report(Strings.MsgRegisteredAll, MessageBoxImage.Information);
        }
        catch (UnauthorizedAccessException)
        {
            Report(Strings.MsgNeedAdmin, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            Report(ex.Message, MessageBoxImage.Error);
        }
    }

    // Remove both the HKLM and the HKCU registrations that point at GameManager.
    internal static void UnregisterAllUsers()
    {
        var removed = false;
        try
        {
            if (IsRegisteredOn(Registry.LocalMachine))
            {
                // HKLM is removed first, so a denied delete there jumps to the admin message
                // before the HKCU key is touched.
                Registry.LocalMachine.DeleteSubKeyTree(ProtocolKey, throwOnMissingSubKey: false);
                removed = true;
            }

            if (IsRegisteredOn(Registry.CurrentUser))
            {
                Registry.CurrentUser.DeleteSubKeyTree(ProtocolKey, throwOnMissingSubKey: false);
                removed = true;
            }

            Report(removed ? Strings.MsgRemoved : Strings.MsgNothingToRemove,
                removed ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (UnauthorizedAccessException)
        {
            Report(Strings.MsgNeedAdmin, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            Report(ex.Message, MessageBoxImage.Error);
        }
    }

    // Show a message: console output when running from the terminal (CLI mode or redirected stdout), dialog otherwise.
    internal static void Report(string message, MessageBoxImage icon)
    {
        try
        {
            // Errors and warnings go to stderr, other messages to stdout.
            if (CliMode || Console.IsOutputRedirected)
            {
                if (icon == MessageBoxImage.Error || icon == MessageBoxImage.Warning)
                    Console.Error.WriteLine(message);
                else
                    Console.WriteLine(message);
                return;
            }
        }
        catch { /* no console handle -- fall through to the dialog */ }

        MessageBox.Show(message, Strings.AppTitle, MessageBoxButton.OK, icon);
    }

    // If the handler already exists (HKLM or HKCU) leave it; otherwise self-register into HKCU.
    // Failures are swallowed.
    internal static void RegisterBestEffort()
    {
        try
        {
            // A GameManager registration in either hive stops the HKCU write, so an all-users
            // registration is never shadowed by a per-user one.
            if (IsRegisteredOn(Registry.LocalMachine) || IsRegisteredOn(Registry.CurrentUser))
                return;

            WriteProtocol(Registry.CurrentUser);
        }
        catch { /* best effort */ }
    }

    // Writes: HKLM/HKCU\Software\Classes\steam -> protocol + command.
    private static void WriteProtocol(RegistryKey hive)
    {
        using var key = hive.CreateSubKey(ProtocolKey)!;
        key.SetValue(null, "URL:Steam Protocol");
        // An empty "URL Protocol" value is what marks this key as a URL scheme handler for the
        // Windows shell.
        key.SetValue("URL Protocol", string.Empty);
        using var command = key.CreateSubKey(@"shell\open\command")!;
        // Both the executable path and %1 are quoted so spaces in either stay within one argument.
        command.SetValue(null, $"\"{ExePath}\" \"%1\"");
    }

    // A registration counts when its open command points at GameManager.
    private static bool IsRegisteredOn(RegistryKey hive)
    {
        try
        {
            using var command = hive.OpenSubKey(ProtocolKey + @"\shell\open\command");
            if (command == null) return false;
            var value = command.GetValue(null) as string;
            // Only a command containing "GameManager", in any case, counts as ours, so a handler
            // pointing at another program is never reported or deleted here.
            return !string.IsNullOrEmpty(value) && value.Contains("GameManager", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    internal static bool IsRegisteredAllUsers() => IsRegisteredOn(Registry.LocalMachine);

    // Status text for the settings panel: registered for all users / current user / not at all.
    internal static string ProtocolStatusText
    {
        get
        {
            var all = IsRegisteredAllUsers();
            var me = IsRegisteredOn(Registry.CurrentUser);
            // When both hives are registered, the all-users status wins.
            if (all) return Strings.ProtocolRegisteredAll;
            if (me) return Strings.ProtocolRegisteredUser;
            return Strings.ProtocolNotRegistered;
        }
    }

    // True when the Terminal Services policy value bEnumerateHWBeforeSW is set to a non-zero number.
    internal static bool IsRemoteGpuEnabled()
    {
        try
        {
            using var policy = Registry.LocalMachine.OpenSubKey(TsPolicyKey);
            var value = policy?.GetValue("bEnumerateHWBeforeSW");
            // A DWORD comes back as int; a missing value or any other type counts as off.
            return value is int n && n != 0;
        }
        catch { return false; }
    }

    internal static void RunElevated(string argument)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = ExePath,
                Arguments = argument,
                Verb = "runas",
                UseShellExecute = true,
            });
        }
        catch { /* the user may have declined elevation */ }
    }

    // Returns true if the arguments contain a steam:// URL; the game name is set for run/ URLs.
    internal static bool TryParseUrl(string[] args, out string? gameName)
    {
        gameName = null;
        const string prefix = ProtocolName + "://";

        foreach (var arg in args)
        {
            if (!arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;

            var rest = arg[prefix.Length..].TrimStart('/');
            if (rest.StartsWith("run/", StringComparison.OrdinalIgnoreCase))
                gameName = Uri.UnescapeDataString(rest[4..]);
            return true;
        }

        return false;
    }

    // Return true if a <name>.lnk exists in the current links folder and it was launched, false if there is no matching shortcut.
    internal static bool TryLaunchByName(string name)
    {
        try
        {
            if (!Directory.Exists(LinksFolder)) return false;
            // Matching ignores case and the extension; with several matches, the first file
            // returned is launched.
            var lnk = Directory.GetFiles(LinksFolder, "*.lnk")
                               .FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name,
                                                                  StringComparison.OrdinalIgnoreCase));
            if (lnk == null) return false;
            Launch(lnk);
            return true;
        }
        catch { return false; }
    }

    // Launch a shortcut without waiting for it; surface OS-level failures instead of swallowing them.
    internal static void Launch(string lnkPath)
    {
        try
        {
            Process.Start(new ProcessStartInfo(lnkPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Report(ex.Message, MessageBoxImage.Error);
        }
    }
}
