// Stand-in for Microsoft SQL Server (not part of the product): TDS packets on a stream, the TLS
// handshake carried inside PRELOGIN packets, and messages made of packets.
using System.Buffers.Binary;

namespace SqlServerStandIn.Tds;

public static class PacketType
{
    public const byte SqlBatch = 1, Rpc = 3, Reply = 4, Attention = 6, BulkLoad = 7, TransactionManager = 14, Login7 = 16, PreLogin = 18;
}

/// <summary>One request: the packets of one message joined. Status is the first packet's status
/// (0x08/0x10 = reset the connection); Ignore is set when the client marked it to be dropped.</summary>
public sealed record TdsMessage(byte Type, byte Status, byte[] Payload, bool Ignore)
{
    public bool ResetConnection => (Status & 0x18) != 0;
}

/// <summary>Joins TDS packets into messages.</summary>
public sealed class MessageAssembler
{
    readonly MemoryStream data = new();
    byte type, status;
    bool started;

    public TdsMessage? Add(byte packetType, byte packetStatus, ReadOnlySpan<byte> payload)
    {
        if (!started) { type = packetType; status = packetStatus; started = true; }
        data.Write(payload);
        if ((packetStatus & 0x01) == 0) return null;
        var message = new TdsMessage(type, status, data.ToArray(), (packetStatus & 0x02) != 0);
        data.SetLength(0); started = false;
        return message;
    }
}

/// <summary>Where a response goes: a plain connection or one MARS session.</summary>
public interface IMessageSink
{
    void SendMessage(byte type, ReadOnlySpan<byte> payload);
}

public static class Packets
{
    public const int HeaderSize = 8;

    /// <summary>Reads one packet; null at the end of the stream.</summary>
    public static (byte Type, byte Status, byte[] Payload)? Read(Stream s)
    {
        var header = new byte[HeaderSize];
        if (!ReadFully(s, header, 0, HeaderSize, allowEof: true)) return null;
        int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
        if (length < HeaderSize) throw new InvalidDataException("bad TDS packet length");
        var payload = new byte[length - HeaderSize];
        ReadFully(s, payload, 0, payload.Length, allowEof: false);
        return (header[0], header[1], payload);
    }

    public static TdsMessage? ReadMessage(Stream s)
    {
        var assembler = new MessageAssembler();
        while (true)
        {
            var p = Read(s);
            if (p == null) return null;
            var m = assembler.Add(p.Value.Type, p.Value.Status, p.Value.Payload);
            if (m != null) return m;
        }
    }

    public static bool ReadFully(Stream s, byte[] buffer, int offset, int count, bool allowEof)
    {
        int done = 0;
        while (done < count)
        {
            int n = s.Read(buffer, offset + done, count - done);
            if (n == 0)
            {
                if (allowEof && done == 0) return false;
                throw new EndOfStreamException();
            }
            done += n;
        }
        return true;
    }

    /// <summary>Splits a message into packets of at most packetSize bytes; each is handed to write.</summary>
    public static void Split(byte type, ReadOnlySpan<byte> payload, int packetSize, ushort spid, Action<byte[]> write)
    {
        int chunk = packetSize - HeaderSize;
        int offset = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(chunk, payload.Length - offset);
            bool last = offset + n >= payload.Length;
            var packet = new byte[HeaderSize + n];
            packet[0] = type;
            packet[1] = last ? (byte)1 : (byte)0;
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), spid);
            packet[6] = id++;
            payload.Slice(offset, n).CopyTo(packet.AsSpan(HeaderSize));
            write(packet);
            offset += n;
        } while (offset < payload.Length);
    }
}

/// <summary>A plain (non-MARS) connection: packets go straight to the transport.</summary>
public sealed class PlainSink(Stream transport, object writeLock, Func<int> packetSize, ushort spid) : IMessageSink
{
    public void SendMessage(byte type, ReadOnlySpan<byte> payload)
    {
        lock (writeLock)
        {
            Packets.Split(type, payload, packetSize(), spid, p => transport.Write(p));
            transport.Flush();
        }
    }
}

/// <summary>Carries the TLS handshake inside PRELOGIN packets; afterwards passes TLS records through unchanged.</summary>
public sealed class TlsHandshakeStream(Stream inner) : Stream
{
    int leftInPacket;
    public bool HandshakeDone { get; set; }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (HandshakeDone) return inner.Read(buffer, offset, count);
        while (leftInPacket == 0)
        {
            var header = new byte[Packets.HeaderSize];
            if (!Packets.ReadFully(inner, header, 0, header.Length, allowEof: true)) return 0;
            leftInPacket = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - Packets.HeaderSize;
        }
        int n = inner.Read(buffer, offset, Math.Min(count, leftInPacket));
        leftInPacket -= n;
        return n;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (HandshakeDone) { inner.Write(buffer, offset, count); return; }
        Packets.Split(PacketType.PreLogin, buffer.AsSpan(offset, count), 4096, 0, p => inner.Write(p));
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        Task.Run(() => Read(buffer, offset, count), cancellationToken);
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    { Write(buffer, offset, count); return Task.CompletedTask; }
    public override void Flush() => inner.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
}
