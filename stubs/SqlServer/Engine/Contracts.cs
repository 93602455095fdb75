// Stand-in for Microsoft SQL Server (not part of the product): the contract between the TDS protocol
// layer (Tds/) and the T-SQL engine (Engine/), which runs statements on SQLite files.
// Members may be added; existing ones keep their meaning.
using System.Data;

namespace SqlServerStandIn;

/// <summary>SQL Server data types as reported in COLMETADATA and read from RPC parameters.</summary>
public enum SqlTypeKind
{
    Int, BigInt, SmallInt, TinyInt, Bit, Decimal, Money, SmallMoney, Float, Real,
    DateTime, SmallDateTime, DateTime2, Date, Time, DateTimeOffset,
    NVarChar, VarChar, NChar, Char, NText, Text,
    VarBinary, Binary, Image, UniqueIdentifier, Xml,
}

/// <summary>A column or parameter type. Length: characters for (n)(var)char, bytes for (var)binary, -1 = max.
/// Precision/Scale for decimal; Scale for time/datetime2/datetimeoffset.</summary>
public sealed record SqlType(SqlTypeKind Kind, int Length = 0, byte Precision = 0, byte Scale = 0)
{
    public static readonly SqlType Int = new(SqlTypeKind.Int);
    public static readonly SqlType BigInt = new(SqlTypeKind.BigInt);
    public static readonly SqlType Bit = new(SqlTypeKind.Bit);
    public static readonly SqlType Float = new(SqlTypeKind.Float);
    public static readonly SqlType DateTime = new(SqlTypeKind.DateTime);
    public static readonly SqlType NVarCharMax = new(SqlTypeKind.NVarChar, -1);
    public static SqlType NVarChar(int length) => new(SqlTypeKind.NVarChar, length);
    public static SqlType Decimal(byte precision, byte scale) => new(SqlTypeKind.Decimal, 0, precision, scale);
}

/// <summary>A result column. Values in rows are CLR values matching Type: int, long, short, byte, bool, decimal,
/// double, float, DateTime, TimeSpan, DateTimeOffset, string, byte[], Guid; null for SQL NULL.</summary>
public sealed record ResultColumn(string Name, SqlType Type, bool Nullable = true);

/// <summary>A parameter of sp_executesql or of an RPC call to a stored procedure. Name includes the '@'
/// (empty for positional RPC parameters). After execution the engine sets Value of output parameters.</summary>
public sealed class SqlParam
{
    public string Name { get; set; } = "";
    public SqlType Type { get; set; } = SqlType.NVarCharMax;
    public object? Value { get; set; }
    public bool IsOutput { get; set; }
}

/// <summary>Where the engine writes what a request produces, in order. The protocol layer turns each call
/// into TDS tokens (COLMETADATA/ROW, DONE/DONEINPROC/DONEPROC, ERROR, INFO, RETURNSTATUS, RETURNVALUE, ENVCHANGE).</summary>
public interface IResultSink
{
    /// <summary>One result set (a SELECT). The protocol layer follows it with a DONE carrying the row count.</summary>
    void ResultSet(IReadOnlyList<ResultColumn> columns, IReadOnlyList<object?[]> rows);
    /// <summary>A statement finished that is not a SELECT: rowCount = rows affected (INSERT/UPDATE/DELETE/MERGE), null when none is counted.</summary>
    void StatementDone(long? rowCount);
    /// <summary>An error (number as SQL Server gives it where the callers look at it, e.g. 2627/2601 duplicate key,
    /// 208 invalid object name, 207 invalid column name, 50000 for RAISERROR/THROW without a number).</summary>
    void Error(int number, string message, byte severity = 16, byte state = 1, int line = 1);
    /// <summary>A PRINT or an informational message (severity &lt;= 10).</summary>
    void Info(int number, string message);
    /// <summary>The return status of a stored procedure called by RPC.</summary>
    void ReturnStatus(int value);
    /// <summary>The current database changed (USE, or the login's initial catalog).</summary>
    void DatabaseChanged(string oldName, string newName);
    /// <summary>A transaction began (BEGIN TRAN in a batch or a transaction-manager request); id is its descriptor.</summary>
    void TransactionBegan(long id);
    /// <summary>The transaction with this descriptor was committed (committed=true) or rolled back.</summary>
    void TransactionEnded(long id, bool committed);
}

/// <summary>The engine: one per server process, over a data folder holding one SQLite file per database.</summary>
public interface ISqlEngine
{
    /// <summary>Opens a session for one client connection. database = the login's initial catalog ("" = master).
    /// Throws SqlEngineException(4060, ...) when that database does not exist.</summary>
    ISqlSession OpenSession(string database);
}

/// <summary>One client connection. Requests of one connection (MARS included) are handed in one at a time.</summary>
public interface ISqlSession : IDisposable
{
    string Database { get; }
    /// <summary>Descriptor of the open transaction, 0 when none.</summary>
    long TransactionId { get; }
    /// <summary>A SQL batch (SQLBatch packet) or the statement text of sp_executesql with its typed parameters.
    /// Errors of single statements go to sink.Error; the batch stops or goes on as SQL Server would (TRY/CATCH, XACT_ABORT).</summary>
    void ExecuteBatch(string sql, IReadOnlyList<SqlParam> parameters, IResultSink sink, CancellationToken cancel);
    /// <summary>An RPC to a named stored procedure (not sp_executesql): runs it, sets output parameters' Value, reports ReturnStatus.</summary>
    void ExecuteProcedure(string name, IReadOnlyList<SqlParam> parameters, IResultSink sink, CancellationToken cancel);
    /// <summary>Transaction-manager requests.</summary>
    void BeginTransaction(IsolationLevel level, IResultSink sink);
    void CommitTransaction(IResultSink sink);
    void RollbackTransaction(IResultSink sink);
    /// <summary>The client reset the connection (pooling): roll back any transaction, go back to the login database.</summary>
    void Reset();
    /// <summary>SqlBulkCopy: rows for an existing table (the columns the client sends, by name).</summary>
    void BulkInsert(string table, IReadOnlyList<ResultColumn> columns, IReadOnlyList<object?[]> rows, IResultSink sink);
}

public sealed class SqlEngineException(int number, string message) : Exception(message)
{
    public int Number { get; } = number;
}
