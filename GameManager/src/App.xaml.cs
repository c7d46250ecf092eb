/*
 * Decides at startup, from the command-line flags, which mode the process runs in: a one-shot
 * maintenance command, the service host, the picker window, a game launch from a URL, or the full
 * main window. Maintenance flags and --service are checked first, and each ends the process after
 * its work. The --show path and the normal path both claim the single-instance slot, passing
 * OnActivateRequest so another instance can bring this window forward. Each window path shuts the
 * application down when its window closes.
 */
using System.Windows;

namespace GameManager;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        string[] args = e.Args;
        // CliMode is set before any branch runs and covers only the four maintenance flags, not
        // --service. When several flags are given, the first matching branch below wins, in the
        // order register, unregister, install, uninstall, service.
        Launcher.CliMode = args.Any(a =>
            a.Equals("--register-all", StringComparison.OrdinalIgnoreCase)
            || a.Equals("--unregister-all", StringComparison.OrdinalIgnoreCase)
            || a.Equals("--install-service", StringComparison.OrdinalIgnoreCase)
            || a.Equals("--uninstall-service", StringComparison.OrdinalIgnoreCase));

        if (args.Any(a => a.Equals("--register-all", StringComparison.OrdinalIgnoreCase)))
        {
            Launcher.RegisterAllUsers();
            Shutdown();
            return;
        }
        if (args.Any(a => a.Equals("--unregister-all", StringComparison.OrdinalIgnoreCase)))
        {
            Launcher.UnregisterAllUsers();
            Shutdown();
            return;
        }
        if (args.Any(a => a.Equals("--install-service", StringComparison.OrdinalIgnoreCase)))
        {
            ServiceHost.Install();
            Shutdown();
            return;
        }
        if (args.Any(a => a.Equals("--uninstall-service", StringComparison.OrdinalIgnoreCase)))
        {
            ServiceHost.Uninstall();
            Shutdown();
            return;
        }
        if (args.Any(a => a.Equals("--service", StringComparison.OrdinalIgnoreCase)))
        {
            ServiceHost.Run();
            Shutdown();
            return;
        }

        bool fullscreen = args.Any(a => a.Equals("--fullscreen", StringComparison.OrdinalIgnoreCase));

        if (args.Any(a => a.Equals("--show", StringComparison.OrdinalIgnoreCase)))
        {
            // A false result means another instance holds the slot, so this one exits without
            // opening a window.
            if (!SingleInstance.Acquire(OnActivateRequest))
            {
                Shutdown();
                return;
            }
            var picker = new MainWindow(togglePickerOnReopen: true)
            {
                StartFullScreen = fullscreen || Config.Current.StartFullScreen
            };
            picker.Show();
            MainWindow = picker;
            picker.Closed += (_, _) => Shutdown();
            return;
        }

        // With a game name, a successful launch ends the process at once. An unknown name is
        // reported, and startup continues to the main window.
        if (Launcher.TryParseUrl(args, out string? gameName))
        {
            if (!string.IsNullOrEmpty(gameName))
            {
                if (Launcher.TryLaunchByName(gameName))
                {
                    Shutdown();
                    return;
                }
                Launcher.Report(Strings.MsgGameNotFound(gameName), MessageBoxImage.Information);
            }
            else if (ServiceHost.TrySignalShow())
            {
                // Bare URL: if an idle service is resident, hand off instantly.
                Shutdown();
                return;
            }
            // Otherwise fall through to full startup.
        }

        if (!SingleInstance.Acquire(OnActivateRequest))
        {
            Shutdown();
            return;
        }

        // Only the full startup calls RegisterBestEffort; the --show picker path does not.
        Launcher.RegisterBestEffort();
        var window = new MainWindow(togglePickerOnReopen: false)
        {
            StartFullScreen = fullscreen || Config.Current.StartFullScreen
        };
        window.Show();
        MainWindow = window;
        window.Closed += (_, _) => Shutdown();
    }

    private void OnActivateRequest()
    {
        // Queued on the dispatcher so the window is touched on the UI thread whichever thread
        // invokes the callback. Nothing happens when no main window is set.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            if (MainWindow is Window w)
            {
                if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
                // Switching Topmost on and straight back off lifts the window above others without
                // leaving it pinned on top.
                w.Topmost = true;
                w.Activate();
                w.Topmost = false;
            }
        }));
    }
}
