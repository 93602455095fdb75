// Stand-in for Microsoft SQL Server (not part of the product): one client connection — PRELOGIN,
// TLS, LOGIN7, then requests (SQL batch, RPC, transaction manager, bulk load, attention), plain or
// over MARS, handed one at a time to the connection's engine session.
using System.Collections.Concurrent;
using System.Data;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SqlServerStandIn.Tds;

public sealed class TdsConnection
{
    public sealed record Options(ISqlEngine Engine, string User, string Password, X509Certificate2? Certificate, string ServerName);

    /// <summary>A plain connection or one MARS session, as far as requests and attention go.</summary>
    sealed class Channel(IMessageSink sink)
    {
        public readonly IMessageSink Sink = sink;
        public int PendingAttentions;
        public CancellationTokenSource? Current;
        public string? BulkTable;
    }

    sealed record WorkItem(Channel Channel, TdsMessage? Message);

    static int nextSpid = 51;
    readonly Socket socket;
    readonly Options options;
    /// <summary>
    /// Session ids start at 52 and only grow, one per connection, and are never handed out again.
    /// SQL Server reuses the session ids of closed connections.
    /// </summary>
    readonly ushort spid = (ushort)Interlocked.Increment(ref nextSpid);
    readonly object writeLock = new();
    readonly BlockingCollection<WorkItem> queue = new();
    Stream transport = null!;
    int packetSize = 4096;
    ISqlSession? session;

    public TdsConnection(Socket socket, Options options) { this.socket = socket; this.options = options; }

    public void Run()
    {
        Thread? worker = null;
        try
        {
            socket.NoDelay = true;
            transport = new NetworkStream(socket, ownsSocket: true);
            bool mars = PreLogin();
            if (!Login()) return;
            worker = new Thread(Work) { IsBackground = true, Name = "tds-worker-" + spid };
            worker.Start();
            if (mars)
            {
                var channels = new Dictionary<SmpSession, Channel>();
                new SmpConnection(transport, writeLock, () => packetSize, spid).Run((smp, message) =>
                {
                    if (!channels.TryGetValue(smp, out var channel)) channels[smp] = channel = new Channel(smp);
                    Dispatch(channel, message);
                });
            }
            else
            {
                var channel = new Channel(new PlainSink(transport, writeLock, () => packetSize, spid));
                var assembler = new MessageAssembler();
                while (Packets.Read(transport) is { } p)
                {
                    var message = assembler.Add(p.Type, p.Status, p.Payload);
                    if (message != null) Dispatch(channel, message);
                }
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or EndOfStreamException) { }
        catch (Exception e) { Console.Error.WriteLine($"connection {spid}: {e}"); }
        finally
        {
            queue.CompleteAdding();
            worker?.Join();
            try { session?.Dispose(); } catch (Exception e) { Console.Error.WriteLine($"connection {spid}: {e.Message}"); }
            try { transport?.Dispose(); } catch { }
            socket.Dispose();
        }
    }

    void Dispatch(Channel channel, TdsMessage message)
    {
        if (message.Type == PacketType.Attention)
        {
            lock (channel)
            {
                channel.PendingAttentions++;
                channel.Current?.Cancel();
            }
            queue.Add(new WorkItem(channel, null));
        }
        else queue.Add(new WorkItem(channel, message));
    }

    void Work()
    {
        foreach (var item in queue.GetConsumingEnumerable())
        {
            var channel = item.Channel;
            try
            {
                if (item.Message == null)
                {
                    lock (channel) channel.PendingAttentions--;
                    var attn = new TokenWriter(options.ServerName);
                    attn.WriteDone(TokenWriter.Done, TokenWriter.DoneAttn, 0, 0);
                    channel.Sink.SendMessage(PacketType.Reply, attn.W.Span);
                    continue;
                }
                CancellationToken token;
                lock (channel)
                {
                    if (channel.PendingAttentions > 0) continue;
                    channel.Current = new CancellationTokenSource();
                    token = channel.Current.Token;
                }
                // The reply is built whole in memory and sent only once the request ends. A
                // cancelled request therefore sends nothing it produced, only the DONE with the
                // attention bit. SQL Server streams results as it makes them, so a client there
                // may read rows before its cancel takes effect.
                byte[]? response;
                try { response = Handle(channel, item.Message, token); }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"connection {spid}: {e}");
                    var tw = new TokenWriter(options.ServerName);
                    tw.WriteError(50000, "The SQL Server stand-in failed on this request: " + e.Message);
                    tw.Finish();
                    response = tw.W.ToArray();
                }
                bool cancelled;
                lock (channel)
                {
                    cancelled = channel.Current!.IsCancellationRequested;
                    channel.Current.Dispose();
                    channel.Current = null;
                }
                if (!cancelled && response != null) channel.Sink.SendMessage(PacketType.Reply, response);
            }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
        }
    }

    // ------------------------------------------------------------------ PRELOGIN and TLS

    /// <summary>Answers PRELOGIN, does the TLS handshake when the client requires encryption; returns whether MARS is on.</summary>
    bool PreLogin()
    {
        var message = Packets.ReadMessage(transport) ?? throw new EndOfStreamException();
        if (message.Type != PacketType.PreLogin) throw new InvalidDataException("expected PRELOGIN");
        byte encryption = 2;
        bool mars = false;
        var p = message.Payload;
        for (int i = 0; i < p.Length && p[i] != 0xFF; i += 5)
        {
            int offset = p[i + 1] << 8 | p[i + 2], length = p[i + 3] << 8 | p[i + 4];
            if (length == 0 || offset >= p.Length) continue;
            if (p[i] == 1) encryption = p[offset];
            if (p[i] == 4) mars = p[offset] == 1;
        }
        // ENCRYPT_OFF (0) / NOT_SUP (2) from the client: no TLS at all; ON (1) / REQ (3): TLS for the whole connection
        bool tls = (encryption == 1 || encryption == 3) && options.Certificate != null;
        var options_ = new (byte Token, byte[] Data)[]
        {
            (0, [16, 0, 0x03, 0xE8, 0, 0]),
            (1, [tls ? (byte)1 : (byte)2]),
            (2, [0]),
            (3, []),
            (4, [mars ? (byte)1 : (byte)0]),
        };
        var w = new TdsWriter();
        int dataOffset = options_.Length * 5 + 1;
        foreach (var (token, data) in options_)
        {
            w.Byte(token); w.UInt16BigEndian((ushort)dataOffset); w.UInt16BigEndian((ushort)data.Length);
            dataOffset += data.Length;
        }
        w.Byte(0xFF);
        foreach (var (_, data) in options_) w.Bytes(data);
        Packets.Split(PacketType.Reply, w.Span, 4096, spid, packet => transport.Write(packet));
        if (tls)
        {
            var handshake = new TlsHandshakeStream(transport);
            var ssl = new SslStream(handshake, leaveInnerStreamOpen: false);
            ssl.AuthenticateAsServer(options.Certificate!, clientCertificateRequired: false, SslProtocols.Tls12, checkCertificateRevocation: false);
            handshake.HandshakeDone = true;
            transport = ssl;
        }
        return mars;
    }

    // ------------------------------------------------------------------ LOGIN7

    bool Login()
    {
        var message = Packets.ReadMessage(transport) ?? throw new EndOfStreamException();
        if (message.Type != PacketType.Login7) throw new InvalidDataException("expected LOGIN7");
        var p = message.Payload;
        var r = new TdsReader(p);
        r.Skip(8);
        int requestedPacketSize = r.Int32();
        r.Skip(12);
        r.Byte(); r.Byte(); r.Byte();
        byte flags3 = r.Byte();
        r.Skip(8);
        string Field() { int ib = r.UInt16(), cch = r.UInt16(); return cch == 0 ? "" : Encoding.Unicode.GetString(p, ib, cch * 2); }
        Field();                                  // host name
        string user = Field();
        int ibPassword = r.UInt16(), cchPassword = r.UInt16();
        Field(); Field();                         // application, server
        int ibExtension = r.UInt16(), cbExtension = r.UInt16();
        Field(); Field();                         // client interface, language
        string database = Field();
        r.Skip(6);
        int cbSspi = r.Data.Length >= 82 ? new TdsReader(p, 80).UInt16() : 0;

        var password = new byte[cchPassword * 2];
        for (int k = 0; k < password.Length; k++)
        {
            int b = p[ibPassword + k] ^ 0xA5;
            password[k] = (byte)((b << 4 | b >> 4) & 0xFF);
        }
        bool featureExt = (flags3 & 0x10) != 0 && cbExtension >= 4;

        var tw = new TokenWriter(options.ServerName);
        // Integrated (SSPI) logins are refused outright, and only the one user and password from
        // Options are accepted. SQL Server also takes Windows logins and checks each login against
        // its own list.
        if (cbSspi > 0 || user != options.User || Encoding.Unicode.GetString(password) != options.Password)
        {
            tw.WriteError(18456, cbSspi > 0 ? "Login failed. The SQL Server stand-in accepts SQL Server logins only."
                : $"Login failed for user '{user}'.", 14, 1);
            tw.Finish();
            SendLoginReply(tw);
            return false;
        }
        try { session = options.Engine.OpenSession(database); }
        catch (SqlEngineException e)
        {
            tw.WriteError(e.Number, e.Message, 11, 1);
            tw.WriteError(18456, $"Login failed for user '{user}'.", 14, 1);
            tw.Finish();
            SendLoginReply(tw);
            return false;
        }
        int newPacketSize = Math.Clamp(requestedPacketSize == 0 ? 4096 : requestedPacketSize, 512, 32767);

        tw.DatabaseChanged("master", session.Database);
        tw.EnvBinary(7, TdsTypes.DefaultCollation, []);
        // The language is always us_english. The language named in LOGIN7 is read and dropped,
        // while SQL Server sets the session to the language the client asks for.
        tw.EnvString(2, "us_english", "");
        var w = tw.W;
        const string program = "Microsoft SQL Server";
        // The LOGINACK always acknowledges TDS 7.4 under a fixed product name and version,
        // whatever TDS version the client asked for. SQL Server answers with the version it and
        // the client agree on.
        w.Byte(TokenWriter.LoginAck); w.UInt16((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
        w.Byte(1); w.Bytes([0x74, 0x00, 0x00, 0x04]); w.BVarChar(program); w.Bytes([16, 0, 0x03, 0xE8]);
        tw.EnvString(4, newPacketSize.ToString(), "4096");
        // FEATUREEXTACK goes out empty, so no requested feature extension, such as session
        // recovery or UTF-8 support, is acknowledged. SQL Server acknowledges those it supports.
        if (featureExt) { w.Byte(TokenWriter.FeatureExtAck); w.Byte(0xFF); }
        tw.WriteDone(TokenWriter.Done, TokenWriter.DoneFinal, 0, 0);
        SendLoginReply(tw);
        packetSize = newPacketSize;
        return true;
    }

    void SendLoginReply(TokenWriter tw)
    {
        Packets.Split(PacketType.Reply, tw.W.Span, 4096, spid, packet => transport.Write(packet));
        transport.Flush();
    }

    // ------------------------------------------------------------------ requests

    byte[]? Handle(Channel channel, TdsMessage message, CancellationToken cancel)
    {
        if (message.Ignore) return null;
        var s = session!;
        var tw = new TokenWriter(options.ServerName);
        if (message.ResetConnection)
        {
            string before = s.Database;
            s.Reset();
            tw.EnvBinary(18, [], []);
            if (!string.Equals(before, s.Database, StringComparison.OrdinalIgnoreCase)) tw.DatabaseChanged(before, s.Database);
        }
        var r = new TdsReader(message.Payload);
        switch (message.Type)
        {
            case PacketType.SqlBatch:
                SkipAllHeaders(r);
                Batch(channel, s, r.Unicode(r.Remaining / 2), tw, cancel);
                break;
            case PacketType.Rpc:
                SkipAllHeaders(r);
                Rpc(s, r, tw, cancel);
                break;
            case PacketType.TransactionManager:
                SkipAllHeaders(r);
                TransactionRequest(s, r, tw);
                tw.Finish();
                break;
            case PacketType.BulkLoad:
                BulkLoad(channel, s, r, tw);
                break;
            default:
                tw.WriteError(50000, $"The SQL Server stand-in does not handle TDS message type {message.Type}.");
                tw.Finish();
                break;
        }
        return tw.W.ToArray();
    }

    static void SkipAllHeaders(TdsReader r)
    {
        if (r.Remaining < 4) return;
        int start = r.Position;
        uint total = r.UInt32();
        if (total >= 4 && total <= r.Remaining + 4) r.Position = start + (int)total;
        else r.Position = start;
    }

    void Batch(Channel channel, ISqlSession s, string sql, TokenWriter tw, CancellationToken cancel)
    {
        if (BulkCopySupport.IsMetadataQuery(sql, out var table))
        {
            BulkCopySupport.AnswerMetadataQuery(s, table, tw, cancel);
            tw.Finish();
            return;
        }
        // Only the table name of INSERT BULK is kept, for the next BULKLOAD on this channel. The
        // statement's column list and WITH options are ignored and nothing is checked here, while
        // SQL Server parses and validates the whole statement when it runs.
        if (BulkCopySupport.IsInsertBulk(sql, out table))
        {
            channel.BulkTable = table;
            tw.WriteDone(TokenWriter.Done, TokenWriter.DoneFinal, 0, 0);
            return;
        }
        Run(tw, () => s.ExecuteBatch(sql, [], tw, cancel));
        tw.Finish();
    }

    /// <summary>Engine failures that escape the engine become ERROR tokens of the request.</summary>
    void Run(TokenWriter tw, Action action)
    {
        try { action(); }
        catch (SqlEngineException e) { tw.WriteError(e.Number, e.Message); }
        catch (OperationCanceledException) { tw.WriteError(3980, "The request failed to run because the batch is aborted (the client cancelled it)."); }
        catch (Exception e) when (e is not (IOException or SocketException))
        {
            Console.Error.WriteLine($"connection {spid}: {e}");
            tw.WriteError(50000, "The SQL Server stand-in failed: " + e.Message);
        }
    }

    void Rpc(ISqlSession s, TdsReader r, TokenWriter tw, CancellationToken cancel)
    {
        tw.InProcedure = true;
        while (!r.AtEnd)
        {
            int nameLength = r.UInt16();
            int procId = 0;
            string name = "";
            if (nameLength == 0xFFFF) procId = r.UInt16(); else name = r.Unicode(nameLength);
            r.UInt16();                                            // option flags
            var parameters = new List<SqlParam>();
            while (!r.AtEnd)
            {
                byte next = r.Data[r.Position];
                if (next is 0x80 or 0xFE or 0xFF) { r.Position++; break; }
                string pname = r.BVarChar();
                byte status = r.Byte();
                var info = TdsTypes.ReadTypeInfo(r);
                var value = TdsTypes.ReadValue(r, info);
                parameters.Add(new SqlParam { Name = pname, Type = info.SqlType, Value = value, IsOutput = (status & 1) != 0 });
            }

            tw.ProcName = procId == 10 ? "sp_executesql" : name;
            int firstValue = 0;
            if (procId == 10 || name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                string sql = parameters.Count > 0 ? Convert.ToString(parameters[0].Value) ?? "" : "";
                firstValue = Math.Min(parameters.Count, 2);
                var values = parameters.GetRange(firstValue, parameters.Count - firstValue);
                tw.ProcName = "";
                Run(tw, () => s.ExecuteBatch(sql, values, tw, cancel));
                tw.W.Byte(TokenWriter.ReturnStatus); tw.W.Int32(0);
            }
            else if (procId != 0)
            {
                // Among procedures called by id, only sp_executesql is handled. sp_prepare,
                // sp_execute, the cursor procedures and the other ids that SQL Server accepts get
                // error 2812 here.
                tw.WriteError(2812, $"The SQL Server stand-in does not handle system procedure id {procId}.");
            }
            else
            {
                Run(tw, () => s.ExecuteProcedure(name, parameters, tw, cancel));
            }
            for (int k = firstValue; k < parameters.Count; k++)
            {
                var param = parameters[k];
                if (param.IsOutput) tw.WriteReturnValue(k, param.Name, TdsTypes.ForResult(param.Type), param.Value);
            }
            tw.ProcName = "";
            tw.WriteDone(TokenWriter.DoneProc, r.AtEnd ? TokenWriter.DoneFinal : TokenWriter.DoneMore, 0, 0);
        }
    }

    void TransactionRequest(ISqlSession s, TdsReader r, TokenWriter tw)
    {
        int type = r.UInt16();
        static IsolationLevel Level(byte b) => b switch
        {
            1 => IsolationLevel.ReadUncommitted, 2 => IsolationLevel.ReadCommitted, 3 => IsolationLevel.RepeatableRead,
            4 => IsolationLevel.Serializable, 5 => IsolationLevel.Snapshot, _ => IsolationLevel.Unspecified,
        };
        switch (type)
        {
            case 5:                                                // TM_BEGIN_XACT
                {
                    byte level = r.Byte();
                    if (!r.AtEnd) r.BVarChar();
                    Run(tw, () => s.BeginTransaction(Level(level), tw));
                }
                break;
            case 7 or 8:                                           // TM_COMMIT_XACT / TM_ROLLBACK_XACT, maybe beginning a new one
                {
                    if (!r.AtEnd) r.BVarChar();
                    byte flags = r.AtEnd ? (byte)0 : r.Byte();
                    if (type == 7) Run(tw, () => s.CommitTransaction(tw)); else Run(tw, () => s.RollbackTransaction(tw));
                    if ((flags & 1) != 0 && !r.AtEnd)
                    {
                        byte level = r.Byte();
                        if (!r.AtEnd) r.BVarChar();
                        Run(tw, () => s.BeginTransaction(Level(level), tw));
                    }
                }
                break;
            default:
                // Only begin, commit and rollback are understood, and any transaction name sent
                // with them is read and dropped. Save-transaction and the distributed-transaction
                // requests that SQL Server serves get error 50000.
                tw.WriteError(50000, $"The SQL Server stand-in does not handle transaction-manager request {type} (distributed transactions and savepoints).");
                break;
        }
    }

    void BulkLoad(Channel channel, ISqlSession s, TdsReader r, TokenWriter tw)
    {
        var table = channel.BulkTable;
        channel.BulkTable = null;
        var columns = new List<ResultColumn>();
        var infos = new List<TdsTypeInfo>();
        var rows = new List<object?[]>();
        while (!r.AtEnd)
        {
            byte token = r.Byte();
            if (token == TokenWriter.ColMetadata)
            {
                int count = r.UInt16();
                if (count == 0xFFFF) count = 0;
                for (int c = 0; c < count; c++)
                {
                    r.UInt32();
                    ushort flags = r.UInt16();
                    var info = TdsTypes.ReadTypeInfo(r);
                    if (info.Code is TdsTypes.Text or TdsTypes.NText or TdsTypes.Image)
                    {
                        int parts = r.Byte();
                        for (int k = 0; k < parts; k++) r.UsVarChar();
                    }
                    columns.Add(new ResultColumn(r.BVarChar(), info.SqlType, (flags & 1) != 0));
                    infos.Add(info);
                }
            }
            else if (token == TokenWriter.Row)
            {
                var row = new object?[infos.Count];
                for (int c = 0; c < row.Length; c++) row[c] = TdsTypes.ReadValue(r, infos[c], textPointer: true);
                rows.Add(row);
            }
            else if (token == 0xD2)                                // NBCROW: a null bitmap, then the non-null values
            {
                var bitmap = r.Bytes((infos.Count + 7) / 8);
                var row = new object?[infos.Count];
                for (int c = 0; c < row.Length; c++)
                    if ((bitmap[c / 8] & (1 << (c % 8))) == 0) row[c] = TdsTypes.ReadValue(r, infos[c], textPointer: true);
                rows.Add(row);
            }
            else break;                                            // DONE ends the rows
        }
        if (table == null)
        {
            tw.WriteError(4804, "A bulk load arrived without an INSERT BULK statement before it.");
        }
        else
        {
            int before = tw.W.Length;
            bool failed = false;
            Run(tw, () =>
            {
                try { s.BulkInsert(table, columns, rows, tw); }
                catch { failed = true; throw; }
            });
            if (!failed && !tw.HadError && tw.W.Length == before) tw.StatementDone(rows.Count);
        }
        tw.Finish();
    }
}
