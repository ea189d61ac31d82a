/*
 * Runs the game in-process for tests. Fake command-line arguments start the main loop, log events
 * are captured for polling, an HTTP server on loopback serves in-memory files, and each test gets
 * a throwaway working folder. These helpers change process-wide state (OS.CmdlineArgs,
 * OS.Features, the current directory), so parallel test runs are turned off.
 */
using System.Net;
using System.Net.Sockets;
using Client;
using Essential;
using Godot;
using Host;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

static class Game
{
    // Starts the main loop as stubs/Host does, with these user arguments after "--".
    public static Entry Start(Entry entry, params string[] userArgs)
    {
        // For userArgs ["a"] this gives ["game", "--", "a"], and GetCmdlineUserArgs then returns
        // ["a"].
        OS.CmdlineArgs = ["game", "--", .. userArgs];
        Player.Start(entry);
        return entry;
    }
}

sealed class Logs : IDisposable
{
    private readonly List<string> lines = new();
    private readonly Delegate handler;

    /// <summary>
    /// Keeps the returned delegate so that Dispose can unsubscribe that same instance.
    /// </summary>
    public Logs() => handler = Event.Subscribe(ERootEvent.LogMessage, (string line) => { lock (lines) lines.Add(line); })!;

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while more lines arrive.
    /// </summary>
    public List<string> Lines { get { lock (lines) return new(lines); } }

    // Awaits, not blocks, so that the thread pool stays free for the in-game tests' timers.
    public async Task<bool> WaitFor(string prefix)
    {
        // At most 600 polls of 50 ms each, about 30 seconds, before giving up.
        for (var i = 0; i < 600 && !Lines.Any(e => e.StartsWith(prefix)); i++)
            await Task.Delay(50);
        return Lines.Any(e => e.StartsWith(prefix));
    }

    public void Dispose() => Event.Unsubscribe(ERootEvent.LogMessage, handler);
}

// A static file server on 127.0.0.1, as a CDN.
sealed class Cdn : IDisposable
{
    private readonly HttpListener listener = new();
    public Dictionary<string, byte[]> Files { get; } = new();
    public string Url { get; } = $"http://127.0.0.1:{FreePort()}";

    public Cdn()
    {
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        // Serve runs in the background and is not awaited.
        _ = Serve();
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            var context = await listener.GetContextAsync();
            // Files keys are absolute URL paths such as "/pack.pck", and any other path gets a
            // 404.
            if (Files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                context.Response.OutputStream.Write(body);
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free port, which is read and then released for HttpListener.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        return port;
    }

    public void Dispose() => listener.Close();
}

// A test's own folder as the current one, with the "template" feature of an exported build.
public class InFolder : IDisposable
{
    private readonly string previous = Directory.GetCurrentDirectory();
    protected readonly string Folder = Directory.CreateTempSubdirectory().FullName;

    public InFolder()
    {
        Directory.SetCurrentDirectory(Folder);
        OS.Features.Add("template");
    }

    public virtual void Dispose()
    {
        OS.Features.Remove("template");
        Directory.SetCurrentDirectory(previous);
        Directory.Delete(Folder, true);
    }
}
