// Sent as a byte in the disconnect message.
public enum DisconnectReason : byte
{
    ServerFull,
    ConnectionsLocked,
    ConnectionLost
}
