/*
 * Runs the stub server and an Entry client together. The loop alternates client frames and server
 * polls until the client logs the welcome and the server receives one log packet.
 */
using Client;
using GameServer;
using Host;
using LiteNetLib;
using Network;
using Xunit;

namespace Tests;

public class NetworkTests
{
    [Fact]
    public void ClientHearsTheServerThenSendsItLogs()
    {
        var packets = new List<(ENetworkEvent, string)>();
        // Port 0 lets the system pick a free port, which LocalPort then reports.
        var server = Server.Start(0, e => packets.Add((e.NetworkEvent, e.Payload)));
        using var logs = new Logs();
        var entry = Game.Start(new Entry(), "--server=127.0.0.1", $"--port={server.LocalPort}");

        // Sent before the server has spoken; the final assertion requires that only "hello server"
        // arrives.
        entry.Network!.SendNetworkLog("before the server spoke");
        Assert.True(RunUntil(entry, server, () => logs.Lines.Contains("We got: Welcome to the game server")));

        entry.Network.SendNetworkLog("hello server");
        Assert.True(RunUntil(entry, server, () => packets.Count > 0));
        server.Stop();
        Assert.Equal([(ENetworkEvent.Log, "hello server")], packets);
    }

    private static bool RunUntil(Entry entry, NetManager server, Func<bool> done)
    {
        // Runs at most 500 rounds about 10 ms apart. done is checked again after the loop, so the
        // result reflects the last round.
        for (var frame = 0; frame < 500 && !done(); frame++)
        {
            Player.Frame(entry, 1 / 60.0);
            server.PollEvents();
            Thread.Sleep(10);
        }
        return done();
    }
}
