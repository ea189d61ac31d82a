// Stands in for the Godot engine: its global calls, answered by the host process.
namespace Godot;

public static class GD
{
    public static void Print(string what) => Console.WriteLine(what);

    public static T Load<T>(string path) where T : class => (T)(object)new PackedScene(path);
}

public static class OS
{
    // Filled by the host, as an exported build has "template".
    public static readonly HashSet<string> Features = new();
    public static string[] CmdlineArgs { get; set; } = Environment.GetCommandLineArgs();

    public static bool HasFeature(string name) => Features.Contains(name);

    public static string[] GetCmdlineUserArgs() => CmdlineArgs.SkipWhile(e => e != "--").Skip(1).ToArray();
}

public static class ProjectSettings
{
    public static string GlobalizePath(string path) =>
        path.StartsWith("user://")
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "godot-stub", path[7..])
            : path;

    public static bool LoadResourcePack(string path) => File.Exists(path);
}
