/*
 * Sets up the client's scene tree and loads resource packs before the first game scene appears.
 * Init wraps the startup scene under a new World node, logs, runs CheckPackageManifest, then swaps
 * that scene for a loaded one. Process and Notification are the per-frame and notification hooks.
 * Packs come from a CDN manifest of name/hash pairs, which is compared with a saved copy; if the
 * download fails, the saved copy is used on its own. Events go through the shared Event bus:
 * BridgeMessage during startup and Tick every frame.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using Essential;
using Godot;
using Utils;

namespace Client;

public class EntryProxy
{
    public SceneTree Entry { get; private set; }
    public Node World { get; private set; }
    public Node CurrentWorld { get; private set; }

    public Dictionary<string, string> Args { get; private set; }

    /// <summary>
    /// Subscribe before Init. CheckPackageManifest raises BridgeMessage with one string argument
    /// during startup, so a callback with zero or one parameter receives it.
    /// </summary>
    public void InitBridge(Delegate callback)
    {
        Event.Subscribe(ERootEvent.BridgeMessage, callback);
    }

    /// <summary>
    /// Requires entry.CurrentScene to be non-null. The startup scene is detached from Root and
    /// re-added under World, so later scenes sit at Root/World rather than directly under Root.
    /// </summary>
    public void Init(SceneTree entry, Dictionary<string, string> args)
    {
        Entry = entry;
        Args = args;
        
        World = new Node() { Name = "World" };
        CurrentWorld = Entry.CurrentScene;

        Entry.Root.RemoveChild(Entry.CurrentScene);
        Entry.Root.AddChild(World);
        World.AddChild(CurrentWorld);
        
        
        Extensions.AddLog("Hello client");

        CheckPackageManifest();

        // QueueFree defers deletion to the end of the frame, so the old scene is still a child of
        // World when the new one is added beside it.
        CurrentWorld.QueueFree();
        CurrentWorld = LoadScene("res://Scenes/Test3D.tscn");
        World.AddChild(CurrentWorld);
    }

    void CheckPackageManifest()
    {
        Event.Invoke(ERootEvent.BridgeMessage, "asd");

        if (!OS.HasFeature("template"))
        {
            Extensions.AddLog("Running in editor, Skipping load packages");
            return;
        }
        
        var cdn = Args.GetValueOrDefault("cdn"); // cdn: required

        var savePath = Helper.GetWritePath("Packages/Manifest.json");
        var packagesDir = Path.GetDirectoryName(savePath) ?? "";

        // Both manifests are arrays of [name, hash] pairs. Each inner array needs at least two
        // entries, and a repeated name makes the Dictionary constructor below throw.
        var saved = Helper.GetSavedJson<string[][]>(savePath);
        var remote = Helper.GetNetworkJson<string[][]>(cdn + "/Packages/Manifest.json");


        Dictionary<string, string>? hashRemote = null, hashSaved = null;

        if (remote != null)
            hashRemote = new(remote.Map(e => new KeyValuePair<string, string>(e[0], e[1])));
        if (saved != null)
            hashSaved = new(saved.Map(e => new KeyValuePair<string, string>(e[0], e[1])));

        // Example: saved {a: h1}, remote {a: h1, b: h2}. Package a is loaded from its cached file,
        // b is downloaded, written and loaded, and the remote list then replaces the saved
        // manifest.
        if (hashRemote != null)
        {
            foreach (var name in hashRemote.Keys)
            {
                if (!IsInsideFolder(packagesDir, name))
                {
                    Extensions.AddLog("Package {0} has an invalid name, Skipped.", name);
                    continue;
                }

                var pathPackage = Helper.GetWritePath("Packages/" + name);
                

                // A name absent from the saved manifest yields null, which differs from any
                // non-null remote hash, so new packages are downloaded.
                if (hashSaved != null && hashSaved.GetValueOrDefault(name) == hashRemote.GetValueOrDefault(name))
                {
                    ProjectSettings.LoadResourcePack(pathPackage);
                    Extensions.AddLog("Package {0} is latest and Loaded.", name);
                    continue;
                }


                // A failed download aborts the whole check before the manifest is rewritten. The
                // next start then compares against the old saved hashes and downloads again.
                var bytes = Helper.GetNetworkFile(cdn + "/Packages/" + name) ?? throw new Exception("Fatal Error: Can not Download Package.");


                using var fs = new FileStream(pathPackage, FileMode.Create);
                fs.Write(bytes);
                fs.Close();

                
                ProjectSettings.LoadResourcePack(pathPackage);
                Extensions.AddLog("Package {0} Updated and Loaded.", name);
            }

            // Written only after every package has been handled. ASCII is enough because
            // JsonSerializer escapes non-ASCII characters by default.
            using var fs2 = new FileStream(savePath, FileMode.Create);
            fs2.Write(Encoding.ASCII.GetBytes(JsonSerializer.Serialize(remote)));
            fs2.Close();
        }
        else if (hashSaved != null)
        {
            // The remote manifest is unavailable here, so every saved package is loaded without
            // hash checks.
            foreach (var name in hashSaved.Keys)
            {
                if (!IsInsideFolder(packagesDir, name))
                {
                    Extensions.AddLog("Local Package {0} has an invalid name, Skipped.", name);
                    continue;
                }
                
                ProjectSettings.LoadResourcePack(Helper.GetWritePath("Packages/" + name));
                Extensions.AddLog("Local Package {0} Loaded.", name);
            }
        }
        else
        {
            throw new Exception("Fatal Error: Can not Update Package Manifest.");
        }
    }


    /// <summary>
    /// Keeps package files inside Packages. Example with folder /p: a.pck resolves to /p/a.pck and
    /// passes; ../x.pck resolves to /x.pck and fails; . resolves to /p itself, which lacks the
    /// trailing separator, and fails.
    /// </summary>
    private static bool IsInsideFolder(string folder, string name)
    {
        if (string.IsNullOrEmpty(name))
            return false;
        var baseDir = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var full = Path.GetFullPath(Path.Combine(baseDir, name));
        return full.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    public Node LoadScene(string path)
    {
        return GD.Load<PackedScene>(path).Instantiate();
    }

    /// <summary>
    /// Raises Tick with the frame delta to every subscriber, such as NetworkProxy.OnTick, and
    /// always returns false.
    /// </summary>
    public bool Process(double delta)
    {
        Event.Invoke(ERootEvent.Tick, delta);
        return false;
    }

    public void Notification(int what)
    {
        Extensions.AddLog("Notification, {0}", what);
    }
}
