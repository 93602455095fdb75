// Stand-in for Microsoft SQL Server (not part of the product): turns what the engine reports through
// IResultSink into the TDS token stream of one response message.
namespace SqlServerStandIn.Tds;

public sealed class TokenWriter : IResultSink
{
    public const byte ColMetadata = 0x81, Row = 0xD1, Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF, Error = 0xAA, Info = 0xAB,
        ReturnStatus = 0x79, ReturnValue = 0xAC, EnvChange = 0xE3, LoginAck = 0xAD, FeatureExtAck = 0xAE;
    public const ushort DoneFinal = 0, DoneMore = 1, DoneError = 2, DoneInXact = 4, DoneCount = 0x10, DoneAttn = 0x20, DoneSrvError = 0x100;
    public const ushort CmdSelect = 0xC1, CmdInsert = 0xC3, CmdOther = 0x00;

    public readonly TdsWriter W = new();
    readonly string serverName;
    /// <summary>Inside an RPC the statements end with DONEINPROC, the call itself with DONEPROC.</summary>
    public bool InProcedure { get; set; }
    public string ProcName { get; set; } = "";
    int lastDoneAt = -1;
    bool errorPending, anyError;

    public TokenWriter(string serverName) { this.serverName = serverName; }

    public bool HadError => anyError;

    public void ResultSet(IReadOnlyList<ResultColumn> columns, IReadOnlyList<object?[]> rows)
    {
        if (columns.Count == 0) { StatementDone(null); return; }
        var infos = WriteColumns(columns);
        foreach (var row in rows)
        {
            W.Byte(Row);
            for (int c = 0; c < infos.Length; c++) TdsTypes.WriteValue(W, infos[c], c < row.Length ? row[c] : null);
        }
        WriteDone(InProcedure ? DoneInProc : Done, DoneMore | DoneCount, CmdSelect, rows.Count);
    }

    /// <summary>COLMETADATA for the columns; returns their wire types for the ROW tokens.</summary>
    public TdsTypeInfo[] WriteColumns(IReadOnlyList<ResultColumn> columns)
    {
        var infos = new TdsTypeInfo[columns.Count];
        W.Byte(ColMetadata);
        W.UInt16((ushort)columns.Count);
        for (int c = 0; c < columns.Count; c++)
        {
            infos[c] = TdsTypes.ForResult(columns[c].Type);
            W.UInt32(0);                                   // user type
            // Every column is flagged nullable here, whereas SQL Server sets this bit from each
            // column's declared nullability.
            W.UInt16(0x9);                                 // nullable (the drivers read NOT NULL columns as fixed-length types), updatable unknown
            TdsTypes.WriteTypeInfo(W, infos[c]);
            W.BVarChar(columns[c].Name);
        }
        return infos;
    }

    public void StatementDone(long? rowCount) =>
        WriteDone(InProcedure ? DoneInProc : Done, (ushort)(DoneMore | (rowCount.HasValue ? DoneCount : 0)), CmdInsert, rowCount ?? 0);

    void IResultSink.Error(int number, string message, byte severity, byte state, int line) => WriteError(number, message, severity, state, line);

    public void WriteError(int number, string message, byte severity = 16, byte state = 1, int line = 1)
    {
        WriteMessage(Error, number, message, severity, state, line);
        if (severity > 10) { errorPending = true; anyError = true; }
    }

    void IResultSink.Info(int number, string message) => WriteMessage(Info, number, message, 0, 1, 1);

    void WriteMessage(byte token, int number, string message, byte severity, byte state, int line)
    {
        int start = W.Length;
        W.Byte(token); W.UInt16(0);
        W.Int32(number); W.Byte(state); W.Byte(severity);
        W.UsVarChar(message); W.BVarChar(serverName); W.BVarChar(ProcName); W.Int32(line);
        W.SetUInt16(start + 1, (ushort)(W.Length - start - 3));
    }

    void IResultSink.ReturnStatus(int value) { W.Byte(ReturnStatus); W.Int32(value); }

    public void DatabaseChanged(string oldName, string newName) => EnvString(1, newName, oldName);

    public void TransactionBegan(long id) => EnvBinary(8, BitConverter.GetBytes(id), []);

    public void TransactionEnded(long id, bool committed) => EnvBinary(committed ? (byte)9 : (byte)10, [], BitConverter.GetBytes(id));

    public void EnvString(byte type, string newValue, string oldValue)
    {
        int start = W.Length;
        W.Byte(EnvChange); W.UInt16(0); W.Byte(type); W.BVarChar(newValue); W.BVarChar(oldValue);
        W.SetUInt16(start + 1, (ushort)(W.Length - start - 3));
    }

    public void EnvBinary(byte type, byte[] newValue, byte[] oldValue)
    {
        W.Byte(EnvChange); W.UInt16((ushort)(3 + newValue.Length + oldValue.Length)); W.Byte(type);
        W.Byte((byte)newValue.Length); W.Bytes(newValue); W.Byte((byte)oldValue.Length); W.Bytes(oldValue);
    }

    public void WriteReturnValue(int ordinal, string name, TdsTypeInfo info, object? value)
    {
        W.Byte(ReturnValue);
        W.UInt16((ushort)ordinal); W.BVarChar(name); W.Byte(1); W.UInt32(0); W.UInt16(1);
        TdsTypes.WriteTypeInfo(W, info);
        TdsTypes.WriteValue(W, info, value);
    }

    public void WriteDone(byte token, ushort status, ushort curCmd, long count)
    {
        if (errorPending) { status |= DoneError; errorPending = false; }
        lastDoneAt = W.Length;
        W.Byte(token); W.UInt16(status); W.UInt16(curCmd); W.Int64(count);
    }

    /// <summary>Ends the response: the last DONE loses its MORE bit, or a final DONE(PROC) is added.</summary>
    public void Finish(bool procedure = false)
    {
        if (procedure)
        {
            WriteDone(DoneProc, DoneFinal, CmdOther, 0);
        }
        else if (lastDoneAt >= 0 && lastDoneAt + 13 == W.Length && !errorPending)
        {
            W.SetUInt16(lastDoneAt + 1, (ushort)(W.GetUInt16(lastDoneAt + 1) & ~DoneMore));
        }
        else
        {
            WriteDone(Done, DoneFinal, CmdOther, 0);
        }
    }
}
