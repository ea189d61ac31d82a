/*
 * Declares client-side and server-side setup entry points for a mod.
 */
using Godot;

namespace Mods;

public interface IModEntry
{
    public void InitAsClient();

    public void InitAsServer();
}
