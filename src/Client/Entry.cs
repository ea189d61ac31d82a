/*
 * Parses the user arguments that follow "--", keeping only those shaped as --key=value. It starts
 * a network client only when both server and port are present. Each frame's _Process result and
 * each notification are returned from or passed to the proxy.
 */
using Godot;
using Modules;
using Network;
using Utils;

namespace Client;

/// <summary>
/// The main loop that Godot runs: hands the engine's calls to EntryProxy
/// </summary>
public partial class Entry : SceneTree
{
    public EntryProxy Proxy { get; } = new();
    public NetworkProxy? Network { get; private set; }

    public override void _Initialize()
    {
        var userArgs = OS.GetCmdlineUserArgs();
        var args = new Dictionary<string, string>();
        // The split is limited to 2 parts, so later "=" signs stay in the value: --cdn=a=b maps
        // cdn to "a=b". A repeated key keeps its last value.
        foreach (var pair in userArgs.Filter(e => e.StartsWith("--") && e.Contains('=')).Map(e => e[2..].Split('=', 2)))
            args[pair[0]] = pair[1];

        Proxy.Init(this, args);

        if (args.TryGetValue("server", out var server) && args.TryGetValue("port", out var port))
        {
            Network = new NetworkProxy();
            Network.StartClient(server, int.Parse(port));
        }

        ModuleManager.InitModules(userArgs);
    }

    public override bool _Process(double delta) => Proxy.Process(delta);

    public override void _Notification(int what) => Proxy.Notification(what);
}
