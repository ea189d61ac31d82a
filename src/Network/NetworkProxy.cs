/*
 * LiteNetLib client that connects to a server, logs incoming strings and can send log packets
 * back. Network events are delivered only when OnTick polls, which happens on each
 * ERootEvent.Tick. The server peer, writer and packet processor are set by the first received
 * message, so SendNetworkLog does nothing until then.
 */
using System;
using Essential;
using LiteNetLib;
using LiteNetLib.Utils;
using Utils;

namespace Network;

public class NetworkProxy
{
    NetManager client;
    NetPeer server;
    NetPacketProcessor packetProcessor;
    NetDataWriter writer;

    public void StartClient(string address, int port)
    {
        var listener = new EventBasedNetListener();
        client = new NetManager(listener)
        {
            AutoRecycle = true
        };

        client.Start();
        client.Connect(address, port, "");
        // Each received message replaces the stored peer, writer and processor.
        listener.NetworkReceiveEvent += (fromPeer, dataReader, deliveryMethod, channel) =>
        {
            server = fromPeer;
            Extensions.AddLog("We got: {0}", dataReader.GetString(100 /* max length of string */));
            
            writer = new NetDataWriter();
            packetProcessor = new NetPacketProcessor();
        };

        // OnTick takes no parameters, so the delta passed with Tick is dropped when it runs.
        Event.Subscribe(ERootEvent.Tick, OnTick);
    }

    public void OnTick()
    {
        if (client == null)
            return;
        client.PollEvents();
    }

    public void SendNetworkLog(string msg)
    {
        if (server == null)
            return;
        
        writer.Reset();
        packetProcessor.Write(writer, new NetworkPacket()
        {
            NetworkEvent = ENetworkEvent.Log, 
            Payload = msg
        });
        server.Send(writer, DeliveryMethod.ReliableOrdered);
    }
}
