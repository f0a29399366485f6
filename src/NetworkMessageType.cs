/*
 * Describes one network message: its byte id, name, channel and handler.
 */
using System.IO;

public class NetworkMessageType
{
    public byte messageId;
    public string name;
    public NetworkChannelType channelType;
    public System.Action<PeerId, PeerId, BinaryReader> handleMessage;
}
