/*
 * Pairs an event kind with a string payload for sending over the network.
 */
namespace Network;

public enum ENetworkEvent
{
    Log
}


public class NetworkPacket
{
    public ENetworkEvent NetworkEvent { get; set; }
    public string Payload { get; set; }
}
