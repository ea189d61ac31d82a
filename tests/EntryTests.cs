/*
 * Starts an Entry through Game.Start and checks what it leaves behind: the nodes under the root,
 * the lines Logs collects and the values handed to Event subscribers. Each PackageSyncTests
 * instance serves a manifest and .pck files from one Cdn and may sync several times. Each sync
 * then sees the files and manifest the previous one wrote to disk. Sync notes the log count before
 * starting, so it returns only that run's package lines.
 */
using System.Text;
using Client;
using Essential;
using Host;
using Xunit;

namespace Tests;

public class EntryTests
{
    [Fact]
    public void StartPutsTheSceneUnderWorld()
    {
        using var logs = new Logs();
        var entry = Game.Start(new Entry());

        // Assert.Single fails if anything besides World sits under the root.
        var world = Assert.Single(entry.Root.GetChildren());
        Assert.Equal("World", world.Name);
        Assert.Equal("Test3D", Assert.Single(world.GetChildren()).Name);
        // The lines must match exactly and in this order; any other logged line fails the test.
        Assert.Equal(["Hello client", "Running in editor, Skipping load packages"], logs.Lines);
    }

    [Fact]
    public void BridgeCallbackGetsTheMessage()
    {
        string? message = null;
        var callback = (string e) => message = e;
        var entry = new Entry();
        entry.Proxy.InitBridge(callback);
        Game.Start(entry);
        // The unsubscribe uses the same delegate that was handed to InitBridge, so it must be the
        // very callback variable.
        Event.Unsubscribe(ERootEvent.BridgeMessage, callback);

        Assert.Equal("asd", message);
    }

    [Fact]
    public void FrameFiresTickWithDelta()
    {
        double? delta = null;
        var handler = Event.Subscribe(ERootEvent.Tick, (double e) => delta = e)!;
        var entry = Game.Start(new Entry());

        // Frame returns the loop's _Process result, so false means the game did not ask to quit.
        // The 0.25 must reach the Tick handler unchanged.
        Assert.False(Player.Frame(entry, 0.25));
        Event.Unsubscribe(ERootEvent.Tick, handler);
        Assert.Equal(0.25, delta);
    }

    [Fact]
    public async Task RunTestsRunsEveryInGameTest()
    {
        using var logs = new Logs();
        // The in-game tests race 200 ms against 250 ms timers; the test host's blocked threads must not delay them.
        ThreadPool.SetMinThreads(8, 8);
        Game.Start(new Entry(), "--run-tests");

        // The in-game run finishes after Start returns, so the test waits for the summary line
        // instead of checking at once.
        Assert.True(await logs.WaitFor("Excuted"));
        Assert.Contains("Current available topic options:", logs.Lines);
        // Exactly one summary line may appear, and without a topic all 7 in-game tests must run
        // and pass.
        Assert.Equal("Excuted 7 tests, passed:7, failed:0", logs.Lines.Single(e => e.StartsWith("Excuted")));
    }

    [Fact]
    public async Task RunTestsWithATopicRunsOnlyItsTests()
    {
        using var logs = new Logs();
        // The None topic selects no tests, and with a topic given the list of topic options is not
        // printed.
        Game.Start(new Entry(), "--run-tests=None");

        Assert.True(await logs.WaitFor("Excuted"));
        Assert.DoesNotContain("Current available topic options:", logs.Lines);
        Assert.Equal("Excuted 0 tests, passed:0, failed:0", logs.Lines.Single(e => e.StartsWith("Excuted")));
    }
}

public class PackageSyncTests : InFolder
{
    private readonly Cdn cdn = new();
    private readonly Logs logs = new();

    private void Serve(string manifest)
    {
        // The keys are URL paths on the Cdn. Each manifest entry pairs a file name with a version
        // string. The two bodies differ, so the test can tell which copy reached the disk.
        cdn.Files["/Packages/Manifest.json"] = Encoding.ASCII.GetBytes(manifest);
        cdn.Files["/Packages/a.pck"] = [1];
        cdn.Files["/Packages/b.pck"] = [2];
    }

    private List<string> Sync(bool withCdn = true)
    {
        var before = logs.Lines.Count;
        // Without the Cdn, no --cdn argument is passed at all.
        Game.Start(new Entry(), withCdn ? [$"--cdn={cdn.Url}"] : []);
        // Keeps only the lines that mention Package, so other log output does not count.
        return logs.Lines[before..].FindAll(e => e.Contains("Package"));
    }

    [Fact]
    public void DownloadsOnlyWhatChanged()
    {
        Serve("""[["a.pck","1"],["b.pck","1"]]""");
        Assert.Equal(["Package a.pck Updated and Loaded.", "Package b.pck Updated and Loaded."], Sync());
        Assert.Equal([2], File.ReadAllBytes("Packages/b.pck"));

        // The same versions again: nothing is downloaded, and both files load from disk.
        Assert.Equal(["Package a.pck is latest and Loaded.", "Package b.pck is latest and Loaded."], Sync());

        Serve("""[["a.pck","1"],["b.pck","2"]]""");
        cdn.Files["/Packages/b.pck"] = [3];
        // Only b's version changes, to "2", along with its body, so only b is fetched again and
        // the disk copy must then hold 3.
        Assert.Equal(["Package a.pck is latest and Loaded.", "Package b.pck Updated and Loaded."], Sync());
        Assert.Equal([3], File.ReadAllBytes("Packages/b.pck"));
    }

    [Fact]
    public void SkipsNamesOutsidePackagesAndLoadsSavedManifestWhenCdnIsDown()
    {
        Serve("""[["../x.pck","1"],["a.pck","1"]]""");
        // The name ../x.pck would point outside the Packages folder. It is skipped, and nothing
        // named x.pck appears in the working folder.
        Assert.Equal(["Package ../x.pck has an invalid name, Skipped.", "Package a.pck Updated and Loaded."], Sync());
        Assert.False(File.Exists("x.pck"));

        cdn.Dispose();
        // With the Cdn stopped, the manifest saved by the previous sync is read back. It skips the
        // same bad name and loads a.pck from disk.
        Assert.Equal(["Local Package ../x.pck has an invalid name, Skipped.", "Local Package a.pck Loaded."], Sync());
    }

    [Fact]
    public void FailsWithoutCdnOrSavedManifest()
    {
        // With no --cdn argument and no manifest saved in this folder, Start must throw this exact
        // message.
        Assert.Equal("Fatal Error: Can not Update Package Manifest.", Assert.Throws<Exception>(() => Sync(false)).Message);
    }

    [Fact]
    public void FailsWhenAListedPackageIsMissing()
    {
        Serve("""[["c.pck","1"]]""");
        // c.pck is listed but never served, so its download fails and Start throws.
        Assert.Equal("Fatal Error: Can not Download Package.", Assert.Throws<Exception>(() => Sync()).Message);
    }

    public override void Dispose()
    {
        logs.Dispose();
        cdn.Dispose();
        base.Dispose();
    }
}
