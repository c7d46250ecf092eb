/*
 * Launches the system shutdown tool with log-off, shutdown or restart arguments, waits at most
 * three seconds for it, and logs how it ended; every exception is caught and logged, so callers
 * get no error back.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace GameManager;

// shutdown.exe rather than InitiateSystemShutdownEx: no SeShutdownPrivilege juggling,
// and /f means WM_QUERYENDSESSION and app prompts don't hold up the shutdown.
internal static class PowerActions
{
    internal static void LogOff() => RunShutdownTool("/l");
    internal static void Shutdown() => RunShutdownTool("/s /f /t 0");
    internal static void Restart() => RunShutdownTool("/r /f /t 0");

    private static void RunShutdownTool(string arguments)
    {
        string systemDir = Environment.SystemDirectory;
        // Falls back to a fixed System32 path when SystemDirectory is empty; either path still
        // goes through environment-variable expansion.
        string path = Environment.ExpandEnvironmentVariables(
            !string.IsNullOrEmpty(systemDir)
                ? Path.Combine(systemDir, "shutdown.exe")
                : @"C:\Windows\System32\shutdown.exe");
        try
        {
            var psi = new ProcessStartInfo(path, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            if (p is null)
            {
                ServiceHost.Log($"power: shutdown.exe {arguments} returned no process");
                return;
            }
            // On timeout the exit code is not read, because the process has not exited yet.
            if (!p.WaitForExit(3000))
                ServiceHost.Log($"power: shutdown.exe {arguments} still running after 3s");
            else
                ServiceHost.Log($"power: shutdown.exe {arguments} exit={p.ExitCode}");
        }
        catch (Exception ex)
        {
            ServiceHost.Log($"power: shutdown.exe {arguments} failed: {ex.Message}");
        }
    }
}
