// Stands in for the game server: it welcomes each client and prints the packets that clients send.
using System.Net;
using LiteNetLib;
using LiteNetLib.Utils;
using Network;

namespace GameServer;

public static class Server
{
    public static NetManager Start(int port, Action<NetworkPacket> received)
    {
        var listener = new EventBasedNetListener();
        var server = new NetManager(listener) { AutoRecycle = true };
        var packetProcessor = new NetPacketProcessor();
        packetProcessor.SubscribeReusable(received);

        listener.ConnectionRequestEvent += request => request.AcceptIfKey("");
        listener.PeerConnectedEvent += peer =>
        {
            var writer = new NetDataWriter();
            writer.Put("Welcome to the game server");
            peer.Send(writer, DeliveryMethod.ReliableOrdered);
        };
        listener.NetworkReceiveEvent += (_, reader, _, _) => packetProcessor.ReadAllPackets(reader);

        server.Start(IPAddress.Loopback, IPAddress.IPv6None, port);
        return server;
    }

    public static void Main(string[] args)
    {
        var server = Start(int.Parse(args[0]), packet => Console.WriteLine($"{packet.NetworkEvent}: {packet.Payload}"));
        Console.WriteLine($"Listening on 127.0.0.1:{server.LocalPort}");
        while (true)
        {
            server.PollEvents();
            Thread.Sleep(15);
        }
    }
}
