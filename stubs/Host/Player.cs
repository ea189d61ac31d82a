// Stands in for the Godot player running an exported game: it runs the game's main loop, and no more.
using Client;
using Godot;

namespace Host;

public static class Player
{
    private const int NotificationWMCloseRequest = 1006;

    public static int Main(string[] args)
    {
        // Godot's own options come before "--", the game's after it.
        var own = args.TakeWhile(e => e != "--").ToList();
        var quitAt = own.IndexOf("--quit-after");
        var quitAfter = quitAt >= 0 ? int.Parse(own[quitAt + 1]) : int.MaxValue;
        var stopped = false;
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stopped = true;
        };

        OS.Features.Add("template");
        var entry = new Entry();
        try
        {
            Start(entry);
            // Runs only process frames, each with a fixed 1/60 s delta; unlike Godot's player, it
            // never measures real elapsed time and never delivers input to a node's _Input.
            for (var frame = 0; frame < quitAfter && !stopped && !Frame(entry, 1 / 60.0); frame++)
                Thread.Sleep(1000 / 60);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
        Stop(entry);
        return 0;
    }

    public static void Start(SceneTree loop)
    {
        var main = new Node { Name = "Main" };
        loop.Root.AddChild(main);
        loop.CurrentScene = main;
        loop._Initialize();
    }

    public static bool Frame(SceneTree loop, double delta)
    {
        var quit = loop._Process(delta);
        foreach (var node in Nodes(loop.Root))
            node._Process(delta);
        return quit;
    }

    public static void Stop(SceneTree loop)
    {
        loop._Notification(NotificationWMCloseRequest);
        foreach (var node in Nodes(loop.Root))
            node._Notification(NotificationWMCloseRequest);
    }

    private static List<Node> Nodes(Node node) => [node, .. node.GetChildren().SelectMany(Nodes)];
}
