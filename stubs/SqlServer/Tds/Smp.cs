// Stand-in for Microsoft SQL Server (not part of the product): the session multiplexing protocol
// (SMP) that carries MARS sessions over one connection.
using System.Buffers.Binary;

namespace SqlServerStandIn.Tds;

/// <summary>One MARS session: its own TDS packet stream, with SMP flow control on what the server sends.</summary>
public sealed class SmpSession : IMessageSink
{
    const byte Syn = 0x01, Ack = 0x02, Fin = 0x04, Data = 0x08;
    public const int HeaderSize = 16;

    readonly SmpConnection owner;
    public ushort Id { get; }
    readonly Queue<byte[]> outgoing = new();
    uint sentSeq, peerWindow = 4, receivedSeq, advertised = 4;
    bool closed;
    readonly List<byte> pending = new();
    public readonly MessageAssembler Assembler = new();

    public SmpSession(SmpConnection owner, ushort id) { this.owner = owner; Id = id; }

    byte[] Header(byte flags, int dataLength, uint seq)
    {
        var h = new byte[HeaderSize + dataLength];
        h[0] = 0x53; h[1] = flags;
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(2), Id);
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(4), (uint)(HeaderSize + dataLength));
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(8), seq);
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(12), advertised);
        return h;
    }

    public void SendMessage(byte type, ReadOnlySpan<byte> payload)
    {
        lock (this)
        {
            if (closed) return;
            Packets.Split(type, payload, owner.PacketSize, owner.Spid, p => outgoing.Enqueue(p));
            Pump();
        }
    }

    /// <summary>Sends queued packets while the client's window allows (the client counts it as exclusive).</summary>
    void Pump()
    {
        while (!closed && outgoing.Count > 0 && sentSeq + 1 < peerWindow)
        {
            var tds = outgoing.Dequeue();
            var packet = Header(Data, tds.Length, ++sentSeq);
            tds.CopyTo(packet, HeaderSize);
            owner.Write(packet);
        }
    }

    /// <summary>Handles an SMP packet for this session; returns the TDS packets completed by DATA.</summary>
    public List<(byte Type, byte Status, byte[] Payload)> Receive(byte flags, uint seq, uint window, ReadOnlySpan<byte> data)
    {
        var packets = new List<(byte, byte, byte[])>();
        lock (this)
        {
            if (window != peerWindow) { peerWindow = window; Pump(); }
            if (flags == Data)
            {
                receivedSeq = seq;
                if (advertised - receivedSeq <= 2)
                {
                    advertised = receivedSeq + 64;
                    owner.Write(Header(Ack, 0, sentSeq));
                }
                pending.AddRange(data.ToArray());
                while (pending.Count >= Packets.HeaderSize)
                {
                    int length = pending[2] << 8 | pending[3];
                    if (length < Packets.HeaderSize) throw new InvalidDataException("bad TDS packet length in MARS session");
                    if (pending.Count < length) break;
                    packets.Add((pending[0], pending[1], pending.GetRange(Packets.HeaderSize, length - Packets.HeaderSize).ToArray()));
                    pending.RemoveRange(0, length);
                }
            }
            else if (flags == Fin && !closed)
            {
                closed = true;
                outgoing.Clear();
                owner.Write(Header(Fin, 0, sentSeq));
            }
        }
        return packets;
    }

    public bool Closed { get { lock (this) return closed; } }
}

/// <summary>The SMP layer of one physical connection: reads SMP packets and routes them to sessions.</summary>
public sealed class SmpConnection(Stream transport, object writeLock, Func<int> packetSize, ushort spid)
{
    readonly Dictionary<ushort, SmpSession> sessions = new();
    public int PacketSize => packetSize();
    public ushort Spid => spid;

    public void Write(byte[] packet)
    {
        lock (writeLock) { transport.Write(packet); transport.Flush(); }
    }

    /// <summary>Reads until the connection ends, handing each complete TDS message of a session to onMessage.</summary>
    public void Run(Action<SmpSession, TdsMessage> onMessage)
    {
        var header = new byte[SmpSession.HeaderSize];
        while (Packets.ReadFully(transport, header, 0, header.Length, allowEof: true))
        {
            if (header[0] != 0x53) throw new InvalidDataException("expected an SMP packet");
            byte flags = header[1];
            ushort id = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2));
            int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
            uint seq = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8));
            uint window = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12));
            var data = new byte[Math.Max(0, length - SmpSession.HeaderSize)];
            Packets.ReadFully(transport, data, 0, data.Length, allowEof: false);

            SmpSession? session;
            lock (sessions)
            {
                if (flags == 0x01) sessions[id] = new SmpSession(this, id);
                if (!sessions.TryGetValue(id, out session)) continue;
                if (flags == 0x04) sessions.Remove(id);
            }
            foreach (var p in session.Receive(flags, seq, window, data))
            {
                var message = session.Assembler.Add(p.Type, p.Status, p.Payload);
                if (message != null) onMessage(session, message);
            }
        }
    }
}
