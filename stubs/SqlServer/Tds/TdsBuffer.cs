// Stand-in for Microsoft SQL Server (not part of the product): little-endian byte writer and reader
// for TDS messages.
using System.Buffers.Binary;
using System.Text;

namespace SqlServerStandIn.Tds;

/// <summary>A growable little-endian byte buffer for outgoing TDS data.</summary>
public sealed class TdsWriter
{
    byte[] buffer = new byte[1024];
    public int Length { get; private set; }

    public ReadOnlySpan<byte> Span => buffer.AsSpan(0, Length);
    public byte[] ToArray() => buffer.AsSpan(0, Length).ToArray();

    Span<byte> Grow(int n)
    {
        if (Length + n > buffer.Length) Array.Resize(ref buffer, Math.Max(buffer.Length * 2, Length + n));
        var span = buffer.AsSpan(Length, n);
        Length += n;
        return span;
    }

    public void Byte(byte v) => Grow(1)[0] = v;
    public void UInt16(ushort v) => BinaryPrimitives.WriteUInt16LittleEndian(Grow(2), v);
    public void UInt16BigEndian(ushort v) => BinaryPrimitives.WriteUInt16BigEndian(Grow(2), v);
    public void Int16(short v) => BinaryPrimitives.WriteInt16LittleEndian(Grow(2), v);
    public void Int32(int v) => BinaryPrimitives.WriteInt32LittleEndian(Grow(4), v);
    public void UInt32(uint v) => BinaryPrimitives.WriteUInt32LittleEndian(Grow(4), v);
    public void Int64(long v) => BinaryPrimitives.WriteInt64LittleEndian(Grow(8), v);
    public void UInt64(ulong v) => BinaryPrimitives.WriteUInt64LittleEndian(Grow(8), v);
    public void Single(float v) => BinaryPrimitives.WriteSingleLittleEndian(Grow(4), v);
    public void Double(double v) => BinaryPrimitives.WriteDoubleLittleEndian(Grow(8), v);
    public void Bytes(ReadOnlySpan<byte> v) => v.CopyTo(Grow(v.Length));
    public void Unicode(string s) => Encoding.Unicode.GetBytes(s, Grow(s.Length * 2));

    /// <summary>B_VARCHAR: one byte of character count, then UTF-16.</summary>
    public void BVarChar(string? s) { s ??= ""; if (s.Length > 255) s = s[..255]; Byte((byte)s.Length); Unicode(s); }
    /// <summary>US_VARCHAR: two bytes of character count, then UTF-16.</summary>
    public void UsVarChar(string? s) { s ??= ""; if (s.Length > 65535) s = s[..65535]; UInt16((ushort)s.Length); Unicode(s); }

    public void SetUInt16(int offset, ushort v) => BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(offset, 2), v);
    public ushort GetUInt16(int offset) => BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(offset, 2));
    public void Clear() => Length = 0;
}

/// <summary>Reads a TDS message payload.</summary>
public sealed class TdsReader(byte[] data, int start = 0, int end = -1)
{
    readonly int end = end < 0 ? data.Length : end;
    public int Position { get; set; } = start;
    public byte[] Data => data;
    public bool AtEnd => Position >= end;
    public int Remaining => end - Position;

    ReadOnlySpan<byte> Take(int n)
    {
        if (n < 0 || Position + n > end) throw new InvalidDataException("TDS message ends too early");
        var span = data.AsSpan(Position, n);
        Position += n;
        return span;
    }

    public byte Byte() => Take(1)[0];
    public ushort UInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
    public ushort UInt16BigEndian() => BinaryPrimitives.ReadUInt16BigEndian(Take(2));
    public short Int16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
    public int Int32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    public uint UInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
    public uint UInt32BigEndian() => BinaryPrimitives.ReadUInt32BigEndian(Take(4));
    public long Int64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
    public ulong UInt64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
    public float Single() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));
    public double Double() => BinaryPrimitives.ReadDoubleLittleEndian(Take(8));
    public byte[] Bytes(int n) => Take(n).ToArray();
    public void Skip(int n) => Take(n);
    public string Unicode(int chars) => Encoding.Unicode.GetString(Take(chars * 2));
    public string BVarChar() => Unicode(Byte());
    public string UsVarChar() => Unicode(UInt16());
}
