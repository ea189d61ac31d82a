/*
 * Checks helpers from Essential and Utils: enum-keyed Event dispatch, the sequence and logging
 * extensions, Helper's save and network JSON paths, and AssemblyLoader. The Event tests clear
 * their enum at the end, so their handlers do not stay registered. The Helper tests read and write
 * relative paths in the test's current folder.
 */
using System.Reflection;
using Essential;
using Godot;
using Utils;
using Xunit;

namespace Tests;

public class EventTests
{
    /// <summary>
    /// Two enums with the same member name show that Event tells keys apart by enum type, not by
    /// member name or underlying value.
    /// </summary>
    private enum First { Key }
    private enum Second { Key }

    [Fact]
    public void ClearDropsOnlyThatEnumsHandlers()
    {
        var calls = new List<string>();
        Event.Subscribe(First.Key, () => calls.Add("first"));
        Event.Subscribe(First.Key, (int e) => calls.Add("first int"));
        Event.Subscribe(Second.Key, () => calls.Add("second"));
        Event.Clear<First>();
        // Clear<First> dropped both First handlers, the one with no arguments and the int one, so
        // invoking with 1 reaches neither.
        Event.Invoke(First.Key, 1);
        Event.Invoke(Second.Key);
        Event.Clear<Second>();

        Assert.Equal(["second"], calls);
    }

    [Fact]
    public void InvokeSkipsHandlersWantingMoreArgumentsAndGivesParamsAll()
    {
        object[]? all = null;
        var skipped = false;
        void TakesAll(params object[] args) => all = args;
        // This handler wants three arguments but Invoke gives two, so it is skipped rather than
        // called. The params handler gets both arguments as one array.
        Event.Subscribe(First.Key, (int a, string b, int c) => skipped = true);
        Event.Subscribe(First.Key, TakesAll);
        Event.Invoke(First.Key, 1, "two");
        Event.Clear<First>();

        Assert.False(skipped);
        Assert.Equal([1, "two"], all);
    }
}

public class ExtensionsTests
{
    [Fact]
    public void SequenceHelpers()
    {
        int[] numbers = [1, 2, 3];
        string[] words = ["a", "bb"];
        Assert.Equal([2, 4, 6], numbers.Map(e => e * 2));
        Assert.Equal([1, 3], numbers.Filter(e => e % 2 == 1));
        // Reduce folds from the seed 0: after 1 the sum is 1, after 2 it is 3, and after 3 it is
        // 6.
        Assert.Equal(6, numbers.Reduce((e, sum) => e + sum, 0));
        Assert.Equal("bb", words.Find(e => e.Length == 2));
        // Find gives the first match, or null when nothing matches.
        Assert.Null(words.Find(e => e.Length == 3));
        Assert.Equal(1, Extensions.First(numbers));
        Assert.Equal(3, Extensions.Last(numbers));
        Assert.Equal("bb", Extensions.Last(words.Map(e => e)));
        // First and Last are called through Extensions, and on an empty array they give null
        // instead of throwing.
        Assert.Null(Extensions.First(Array.Empty<string>()));
        Assert.Null(Extensions.Last(Array.Empty<string>()));
    }

    [Fact]
    public void AddLogFormatsAndFiresLogMessage()
    {
        using var logs = new Logs();
        // The placeholders {0} and {1} are filled as in string.Format, and the formatted text is
        // what Logs collects.
        Extensions.AddLog("Package {0} is {1}.", "a.pck", 1);
        Assert.Equal(["Package a.pck is 1."], logs.Lines);
    }
}

public class HelperTests : InFolder
{
    [Fact]
    public void WritePathDependsOnTemplateAndMakesTheFolder()
    {
        // The file sits under a folder named like the test's Folder, so GetWritePath has to create
        // that folder.
        var name = Path.GetFileName(Folder) + "/f.json";
        // While OS.Features holds "template", the write path is relative to the current folder
        // with "./" in front.
        Assert.Equal("./" + name, Helper.GetWritePath(name));
        Assert.True(Directory.Exists(Path.GetFileName(Folder)));

        OS.Features.Remove("template");
        var user = ProjectSettings.GlobalizePath("user://" + name);
        Assert.Equal(user, Helper.GetWritePath(name));
        Assert.True(Directory.Exists(Path.GetDirectoryName(user)));
        // Only the innermost folder is removed, and a non-recursive Directory.Delete needs it
        // empty.
        Directory.Delete(Path.GetDirectoryName(user)!);
    }

    [Fact]
    public void SavedJsonReadsBack()
    {
        // The non-ASCII name checks that the saved text reads back unchanged.
        Helper.SaveJson("saved.json", """[["é.pck","1"]]""");
        Assert.Equal([["é.pck", "1"]], Helper.GetSavedJson<string[][]>("saved.json"));
        // A file never saved gives null, not an exception.
        Assert.Null(Helper.GetSavedJson<string[][]>("missing.json"));
    }

    [Fact]
    public void NetworkJsonIsReturnedAndSaved()
    {
        using var cdn = new Cdn();
        cdn.Files["/m.json"] = "[1,2]"u8.ToArray();
        Assert.Equal([1, 2], Helper.GetNetworkJson<int[]>(cdn.Url + "/m.json", "m.json"));
        // The fetched JSON is both parsed and saved under the given name.
        Assert.Equal("[1,2]", File.ReadAllText("m.json"));
        // FreePort gives a port with nothing listening, so the request fails and null comes back.
        Assert.Null(Helper.GetNetworkJson<int[]>($"http://127.0.0.1:{Cdn.FreePort()}/m.json"));
    }
}

public class AssemblyLoaderTests
{
    // A framework assembly that nothing here loads, so it is new to the process.
    private static byte[] Unloaded(string name)
    {
        // Fails early if the assembly is already loaded, since a loader test with it would prove
        // nothing.
        Assert.DoesNotContain(AppDomain.CurrentDomain.GetAssemblies(), e => e.GetName().Name == name);
        // Reads the dll from the runtime folder, which is found from where System.Object's
        // assembly lies.
        return File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location)!, name + ".dll"));
    }

    [Fact]
    public void LoadsFromPathAndFromAddress()
    {
        var path = Path.GetTempFileName();
        // Each loader gets a different assembly, because each one must be new to the process.
        File.WriteAllBytes(path, Unloaded("System.Web.HttpUtility"));
        Assert.NotNull(AssemblyLoader.LoadFromPath(path).GetType("System.Web.HttpUtility"));
        File.Delete(path);

        using var cdn = new Cdn();
        cdn.Files["/tar.dll"] = Unloaded("System.Formats.Tar");
        Assert.NotNull(AssemblyLoader.LoadFromAddress(cdn.Url + "/tar.dll").GetType("System.Formats.Tar.TarFile"));
    }
}
