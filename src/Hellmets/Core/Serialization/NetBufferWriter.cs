using System;
using System.Text;

namespace Hellmets.Core.Serialization;

/// <summary>
/// Provides methods for sequentially writing primitive values and strings to a fixed-size span of bytes.
/// </summary>
public ref struct NetBufferWriter
{
    private Span<byte> _buffer;
    private int _position;

    /// <summary>
    /// Initializes a new instance of the NetBufferWriter struct using the specified buffer as the underlying storage
    /// for writing binary data.
    /// </summary>
    /// <param name="buffer">The span of bytes to be used as the write buffer. The buffer must have sufficient capacity to accommodate all
    /// values written to the NetBufferWriter.</param>
    public NetBufferWriter(Span<byte> buffer)
    {
        _buffer = buffer;
        _position = 0;
    }

    public void WriteInt(int value)
    {
        // The return value of TryWriteBytes is ignored. Slice already throws if fewer than four
        // bytes remain, so the position never advances past a failed write.
        BitConverter.TryWriteBytes(_buffer.Slice(_position, sizeof(int)), value);
        _position += sizeof(int);
    }

    public void WriteFloat(float value)
    {
        BitConverter.TryWriteBytes(_buffer.Slice(_position, sizeof(float)), value);
        _position += sizeof(float);
    }

    public void WriteShort(short value)
    {
        BitConverter.TryWriteBytes(_buffer.Slice(_position, sizeof(short)), value);
        _position += sizeof(short);
    }

    public void WriteByte(byte value) => _buffer[_position++] = value;
    public void WriteSByte(sbyte value) => _buffer[_position++] = (byte)value;
    public void WriteBool(bool value) => _buffer[_position++] = value ? (byte)1 : (byte)0;

    public void WriteBytes(ReadOnlySpan<byte> data)
    {
        // This copies into all remaining space and throws if data is longer than what is left.
        data.CopyTo(_buffer.Slice(_position));
        _position += data.Length;
    }

    public void WriteString(string value)
    {
        // A null string is written as a zero-length string, so it reads back as empty, not null.
        if (value == null) value = string.Empty;
        var byteCount = Encoding.UTF8.GetByteCount(value);
        // Lengths above 65535 bytes wrap when cast to ushort, and the prefix would then disagree
        // with the bytes written.
        WriteUShort((ushort)byteCount);  // write length prefix first
        Encoding.UTF8.GetBytes(value, _buffer.Slice(_position, byteCount));
        _position += byteCount;
    }

    public void WriteUShort(ushort value)
    {
        // The low byte goes first, which is the little-endian layout ReadUShort expects.
        _buffer[_position] = (byte)(value & 0xFF);
        _buffer[_position + 1] = (byte)(value >> 8);
        _position += sizeof(ushort);
    }

    public int Position => _position;

    /// <summary>
    /// This covers only the bytes written so far, which is the payload to send.
    /// </summary>
    public Span<byte> Span => _buffer.Slice(0, _position);
}
