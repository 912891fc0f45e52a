using System;
using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using Hellmets.Core.Networking;

namespace Hellmets.Core.Serialization;

/// <summary>
/// Provides methods for sequentially reading primitive values and strings from a span of bytes.
/// </summary>
public ref struct NetBufferReader(ReadOnlySpan<byte> buffer, int position = 0)
{
    private readonly ReadOnlySpan<byte> _buffer = buffer;
    private int _position = position;


    /// <summary>
    /// Sets the current position to the specified byte index within the buffer.
    /// </summary>
    /// <param name="position">The zero-based byte index to set as the current position. Must be within the bounds of the buffer.</param>
    public void SetPosition(int position) => _position = position;

    /// <summary>
    /// This always reads byte 0 no matter where the cursor is, and does not move the cursor.
    /// </summary>
    public MessageType GetMessageType() => (MessageType)_buffer[0];

    /// <summary>
    /// Gets a value indicating whether the read position has reached or exceeded the end of the buffer.
    /// </summary>
    public bool EndOfBuffer => _position >= _buffer.Length;

    public int ReadInt()
    {
        // BitConverter uses the machine's byte order. ReadUShort instead always decodes
        // little-endian, so both ends must share an endianness for int, short and float.
        var value = BitConverter.ToInt32(_buffer.Slice(_position, sizeof(int)));
        _position += sizeof(int);
        return value;
    }

    public float ReadFloat()
    {
        float result = BitConverter.ToSingle(_buffer.Slice(_position, sizeof(float)));
        _position += sizeof(float);
        return result;
    }

    public byte ReadByte() => _buffer[_position++];
    public sbyte ReadSByte() => (sbyte)_buffer[_position++];
    public bool ReadBool() => _buffer[_position++] != 0;

    public void ReadBytes(Span<byte> destination)
    {
        _buffer.Slice(_position, destination.Length).CopyTo(destination);
        _position += destination.Length;
    }

    public ReadOnlySpan<byte> ReadSpan(int length)
    {
        // The returned span points into the source buffer, so it is only valid while that buffer
        // is.
        var span = _buffer.Slice(_position, length);
        _position += length;
        return span;
    }

    /// <summary>
    /// C# evaluates arguments left to right, so X is read before Y, matching WriteFloat order.
    /// </summary>
    public Vector2 ReadVector2() => new Vector2(ReadFloat(), ReadFloat());

    public short ReadShort()
    {
        short value = BitConverter.ToInt16(_buffer.Slice(_position, sizeof(short)));
        _position += sizeof(short);
        return value;
    }

    public string ReadString()
    {
        // A two-byte length prefix counts UTF-8 bytes, not characters. A prefix of 0 yields an
        // empty string.
        var length = ReadUShort();
        string result = Encoding.UTF8.GetString(_buffer.Slice(_position, length));
        _position += length;
        return result;
    }

    public ushort ReadUShort()
    {
        // Byte-by-byte assembly keeps this little-endian regardless of platform.
        var value = (ushort)(_buffer[_position] | (_buffer[_position + 1] << 8));
        _position += sizeof(ushort);
        return value;
    }

    public int Remaining => _buffer.Length - _position;
}
