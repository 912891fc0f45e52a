namespace Hellmets.Core.Networking;

/// <summary>
/// The kind of a network message, read from its first byte (NetBufferReader.GetMessageType).
/// </summary>
public enum MessageType : byte
{
}
