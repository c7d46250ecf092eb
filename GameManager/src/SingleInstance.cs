/*
 * Lets only one copy of the program run per user name: a named mutex decides whether this process
 * is the first, and later launches send an "ACTIVATE" line over a named pipe and then quit. The
 * first instance keeps the mutex, subscribes the caller's handler and waits for pipe connections
 * asynchronously. For each connection it reads one line, raises ActivateRequested on a match, then
 * creates a new server stream and waits again. Release disposes the pipe and gives up the mutex.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace GameManager;

/// <summary>
/// Single-instance coordination. A named mutex detects an already
/// running instance; secondary launches send an activation request over a named pipe
/// and exit.
/// </summary>
internal static class SingleInstance
{
    private static Mutex? _mutex;
    private static NamedPipeServerStream? _server;

    /// <summary>Raised when another instance asks us to come forward.</summary>
    public static event Action? ActivateRequested;

    /// <summary>Returns true when this is the first instance; otherwise signals the running one and returns false.</summary>
    public static bool Acquire(Action onActivate)
    {
        var mutexName = @"Local\GameManager." + Environment.UserName;
        // The mutex is requested as initially owned; created reports whether this call made it,
        // which is the only test for being first.
        _mutex = new Mutex(true, mutexName, out bool created);

        if (!created)
        {
            SignalActivate();
            return false;
        }

        ActivateRequested += onActivate;
        _server = new NamedPipeServerStream(
            "Local\\GameManager.pipe." + Environment.UserName,
            PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        ListenLoop();
        return true;
    }

    private static void ListenLoop()
    {
        _server!.BeginWaitForConnection(_ =>
        {
            try
            {
                // Returning here also skips the re-listen block below, so listening stops for
                // good.
                if (_server is null || !_server.IsConnected)
                {
                    return;
                }
                using var reader = new StreamReader(_server, Encoding.UTF8);
                // Only the first line is read; anything else the client sends is ignored.
                var msg = reader.ReadLine();
                if (msg == "ACTIVATE")
                {
                    ActivateRequested?.Invoke();
                }
                _server.Disconnect();
            }
            catch { }
            // A failure while recreating the server is swallowed and silently ends listening.
            try
            {
                _server = new NamedPipeServerStream(
                    "Local\\GameManager.pipe." + Environment.UserName,
                    PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                ListenLoop();
            }
            catch { }
        }, null);
    }

    private static void SignalActivate()
    {
        try
        {
            using var client = new NamedPipeClientStream(
                ".", "Local\\GameManager.pipe." + Environment.UserName, PipeDirection.Out);
            // Waits up to 1500 ms; if no server answers, the exception is swallowed and the caller
            // still gets false.
            client.Connect(1500);
            using var writer = new StreamWriter(client, Encoding.UTF8) { AutoFlush = true };
            writer.WriteLine("ACTIVATE");
            // Blocks until the server has read the bytes, so this process does not exit before the
            // message is delivered.
            client.WaitForPipeDrain();
        }
        catch { }
    }

    public static void Release()
    {
        // Each step has its own try, so one failure does not skip releasing or disposing the
        // mutex.
        try { _server?.Dispose(); } catch { }
        try { _mutex?.ReleaseMutex(); } catch { }
        try { _mutex?.Dispose(); } catch { }
    }
}
