// Stand-in for Microsoft SQL Server (not part of the product): one client connection. Parses each batch with
// ScriptDom and runs it statement by statement: queries and DML are translated to SQLite, the procedural parts
// (variables, IF/WHILE, TRY/CATCH, RAISERROR/THROW, EXEC, transactions) are interpreted here.
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine;

sealed class Variable
{
    public SqlType? Type;
    public object? Value;
    public TableInfo? Table;
}

/// <summary>An error raised while running a batch, with what SQL Server does after it.</summary>
sealed class SqlError(int number, string message, byte severity = 16, byte state = 1) : Exception(message)
{
    public int Number { get; } = number;
    public byte Severity { get; } = severity;
    public byte State { get; } = state;
    public int Line { get; set; } = 1;
    public string? Procedure { get; set; }
    /// <summary>The rest of the batch is skipped (THROW, compile errors, XACT_ABORT, a trigger's rollback).</summary>
    public bool AbortsBatch { get; set; }
    public bool Reported { get; set; }
}

sealed class ReturnSignal(int? value) : Exception { public int? Value { get; } = value; }
sealed class LoopSignal(bool isBreak) : Exception { public bool IsBreak { get; } = isBreak; }

/// <summary>Variables and state of one level: the batch, a procedure, a trigger or dynamic SQL.</summary>
sealed class Frame
{
    public readonly Dictionary<string, Variable> Vars = new(StringComparer.OrdinalIgnoreCase);
    public decimal? ScopeIdentity;
    public SqlError? CurrentError;
    public Dictionary<string, TableInfo>? TriggerTables;
    public string? Procedure;
    public int TryDepth;
    public readonly List<string> TempTables = new();
}

sealed partial class Session : ISqlSession
{
    readonly SqliteEngine engine;
    readonly string loginDatabase;
    SqliteConnection conn;
    readonly HashSet<string> attached = new(StringComparer.OrdinalIgnoreCase);
    static int spidCounter = 50;
    IResultSink sink = NullSink.Instance;
    CancellationToken cancel;
    Frame frame = new();
    int tranCount;
    bool implicitTran;
    bool nocount, xactAbort, fmtOnly;
    int tempCounter;

    public string Database { get; private set; }
    public long TransactionId { get; private set; }
    public int TranCount => tranCount;
    public long RowCount { get; private set; }
    public decimal? LastIdentity { get; private set; }
    public decimal? ScopeIdentity => frame.ScopeIdentity;
    public int LastError { get; private set; }
    public int Spid { get; } = Interlocked.Increment(ref spidCounter);
    public string Login { get; set; } = "sa";
    static readonly bool TraceSql = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_TRACE") == "1";
    public string HostName { get; set; } = Environment.MachineName;
    public string AppName { get; set; } = "";
    public SqlError? CurrentError => frame.CurrentError;
    internal SqliteEngine Engine => engine;
    internal SqliteConnection Connection => conn;

    public Session(SqliteEngine engine, string database)
    {
        this.engine = engine;
        loginDatabase = Database = database;
        conn = Open(database);
    }

    SqliteConnection Open(string database)
    {
        var c = SqliteEngine.OpenFile(engine.FilePath(database));
        Functions.Register(c, this);
        SqliteEngine.Exec(c, "CREATE TABLE IF NOT EXISTS main.__ss_lock(x INTEGER)");
        attached.Clear();
        return c;
    }

    public void Dispose()
    {
        try { if (tranCount > 0) SqliteEngine.Exec(conn, "ROLLBACK"); } catch (SqliteException) { }
        conn.Dispose();
    }

    // ------------------------------------------------------------------ ISqlSession
    public void ExecuteBatch(string sql, IReadOnlyList<SqlParam> parameters, IResultSink sink, CancellationToken cancel)
    {
        Begin(sink, cancel);
        frame = new Frame();
        foreach (var p in parameters)
            frame.Vars[p.Name.StartsWith('@') ? p.Name : "@" + p.Name] = new Variable { Type = p.Type, Value = SqlTypes.ToStorage(p.Value) };
        try
        {
            RunText(sql, topLevel: true);
            foreach (var p in parameters.Where(p => p.IsOutput))
                if (frame.Vars.TryGetValue(p.Name.StartsWith('@') ? p.Name : "@" + p.Name, out var v)) p.Value = SqlTypes.FromStorage(v.Value, p.Type);
        }
        catch (Exception e) when (e is not OperationCanceledException) { Internal(e); }
        catch (OperationCanceledException) { }
        finally
        {
            // Temporary tables made by the batch are dropped when it ends, so a #table is gone by
            // the session's next batch. SQL Server keeps a #table made at batch level until the
            // connection closes or is reset.
            try { DropTemp(frame); } catch (Exception) { }
            End();
        }
    }

    public void ExecuteProcedure(string name, IReadOnlyList<SqlParam> parameters, IResultSink sink, CancellationToken cancel)
    {
        Begin(sink, cancel);
        frame = new Frame();
        try
        {
            var args = parameters.Select(p => new ProcArg(p.Name.Length == 0 ? null : p.Name.StartsWith('@') ? p.Name : "@" + p.Name,
                SqlTypes.ToStorage(p.Value), p.Type, p.IsOutput)).ToList();
            int status = 0;
            try { status = CallProcedure(name, args, null); }
            catch (SqlError e) when (!cancel.IsCancellationRequested) { Report(e); }
            catch (SqlError) { }
            catch (Exception e) when (e is not (OperationCanceledException or ReturnSignal or LoopSignal)) { Internal(e); }
            catch (OperationCanceledException) { }
            for (int i = 0; i < parameters.Count; i++)
                if (parameters[i].IsOutput) parameters[i].Value = SqlTypes.FromStorage(args[i].Value, parameters[i].Type);
            sink.ReturnStatus(status);
        }
        finally { End(); }
    }

    /// <summary>
    /// The isolation level argument is ignored, so every transaction runs with SQLite's locking;
    /// SQL Server applies the requested level.
    /// </summary>
    public void BeginTransaction(System.Data.IsolationLevel level, IResultSink sink)
    {
        Begin(sink, default);
        try { BeginTran(); } catch (SqlError e) { Report(e); } catch (Microsoft.Data.Sqlite.SqliteException e) { Report(MapSqlite(e)); } finally { End(); }
    }

    public void CommitTransaction(IResultSink sink)
    {
        Begin(sink, default);
        try { CommitTran(all: true); } catch (SqlError e) { Report(e); } catch (Microsoft.Data.Sqlite.SqliteException e) { Report(MapSqlite(e)); } finally { End(); }
    }

    public void RollbackTransaction(IResultSink sink)
    {
        Begin(sink, default);
        try { RollbackTran(); } catch (SqlError e) { Report(e); } catch (Microsoft.Data.Sqlite.SqliteException e) { Report(MapSqlite(e)); } finally { End(); }
    }

    public void Reset()
    {
        if (tranCount > 0) { try { SqliteEngine.Exec(conn, "ROLLBACK"); } catch (SqliteException) { } tranCount = 0; TransactionId = 0; }
        nocount = xactAbort = fmtOnly = false;
        if (!Database.Equals(loginDatabase, StringComparison.OrdinalIgnoreCase)) { conn.Dispose(); conn = Open(loginDatabase); Database = loginDatabase; }
        frame = new Frame();
    }

    public void BulkInsert(string table, IReadOnlyList<ResultColumn> columns, IReadOnlyList<object?[]> rows, IResultSink sink)
    {
        Begin(sink, default);
        try
        {
            var name = new TSql160Parser(false).ParseSchemaObjectName(new StringReader(table), out var errs);
            var (alias, t, _) = ResolveTable(errs.Count == 0 ? name.DatabaseIdentifier?.Value : null, errs.Count == 0 ? name.BaseIdentifier.Value : table.Trim('[', ']'));
            if (t == null) throw new SqlError(208, $"Invalid object name '{table}'.");
            var cols = columns.Select(c => t.Find(c.Name) ?? throw new SqlError(207, $"Invalid column name '{c.Name}'.")).ToList();
            var extra = t.Columns.Where(c => c.EngineDefault != null && !cols.Contains(c)).ToList();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"INSERT INTO {Catalog.Q(alias)}.{Catalog.Q(t.Name)} ({string.Join(", ", cols.Concat(extra).Select(c => Catalog.Q(c.Name)))}) VALUES ({string.Join(", ", cols.Select((_, i) => "$p" + i).Concat(extra.Select(c => c.EngineDefault!)))})";
            var ps = cols.Select((_, i) => cmd.Parameters.Add("$p" + i, SqliteType.Text)).ToList();
            Atomic(() =>
            {
                foreach (var row in rows)
                {
                    for (int i = 0; i < cols.Count; i++)
                    {
                        var v = SqlTypes.ToStorage(row[i]);
                        if (v != null && cols[i].Type is { } ct && !(v is string && ct.IsString())) v = SqlTypes.Convert_(v, columns[i].Type, ct);
                        ps[i].SqliteType = v switch { long => SqliteType.Integer, double => SqliteType.Real, byte[] => SqliteType.Blob, _ => SqliteType.Text };
                        ps[i].Value = v ?? DBNull.Value;
                    }
                    cmd.ExecuteNonQuery();
                }
            });
            RowCount = rows.Count;
            sink.StatementDone(rows.Count);
        }
        catch (SqlError e) { Report(e); }
        catch (SqliteException e) { Report(MapSqlite(e)); }
        catch (SqlEngineException e) { Report(new SqlError(e.Number, e.Message)); }
        finally { End(); }
    }

    void Begin(IResultSink s, CancellationToken c) { sink = s; cancel = c; }
    void End() { sink = NullSink.Instance; cancel = default; }

    // ------------------------------------------------------------------ batches
    /// <summary>Parses and runs T-SQL text (a batch, EXEC(…) text or sp_executesql text) at the current level.</summary>
    void RunText(string sql, bool topLevel)
    {
        var parser = new TSql160Parser(true);
        var script = parser.Parse(new StringReader(sql), out var errors);
        if (errors.Count > 0)
        {
            var e = errors[0];
            var err = new SqlError(102, $"Incorrect syntax near '{Near(sql, e)}'. ({e.Message})") { Line = e.Line, AbortsBatch = true };
            if (topLevel) { Report(err); return; }
            throw err;
        }
        var statements = ((TSqlScript)script).Batches.SelectMany(b => b.Statements).ToList();
        if (!topLevel) { RunList(statements, sql); return; }
        try { RunList(statements, sql); }
        catch (SqlError e) when (!cancel.IsCancellationRequested) { Report(e); }
        catch (SqlError) { }
        catch (ReturnSignal) { }
        catch (LoopSignal) { }
    }

    /// <summary>An exception the engine did not expect: reported as an error instead of ending the connection.</summary>
    void Internal(Exception e)
    {
        if (cancel.IsCancellationRequested) return;
        sink.Error(40000, $"The SQL Server stand-in failed: {e.GetType().Name}: {e.Message}");
    }

    static string Near(string sql, ParseError e)
    {
        int i = Math.Clamp(e.Offset, 0, sql.Length);
        var rest = sql[i..].TrimStart();
        int end = rest.IndexOfAny(new[] { ' ', '\n', '\r', '\t', '(', ')', ',' });
        return end <= 0 ? (rest.Length > 0 ? rest[..Math.Min(1, rest.Length)] : "") : rest[..end];
    }

    string batchText = "";

    void RunList(IEnumerable<TSqlStatement> statements, string? text = null)
    {
        var savedText = batchText;
        if (text != null) batchText = text;
        try
        {
            foreach (var st in statements)
            {
                try { Exec(st); }
                catch (SqlError e) when (!e.AbortsBatch && frame.TryDepth == 0 && !xactAbort)
                {
                    // a statement-level error: SQL Server reports it and goes on with the next statement
                    Report(e);
                }
                catch (SqlError e) when (xactAbort && !e.AbortsBatch && frame.TryDepth == 0)
                {
                    if (tranCount > 0) RollbackTran();
                    e.AbortsBatch = true;
                    throw;
                }
            }
        }
        finally { batchText = savedText; }
    }

    void Report(SqlError e)
    {
        if (e.Reported) return;
        e.Reported = true;
        LastError = e.Number;
        if (e.Severity <= 10) sink.Info(e.Number, e.Message);
        else sink.Error(e.Number, e.Message, e.Severity, e.State, e.Line);
    }

    void Exec(TSqlStatement st)
    {
        cancel.ThrowIfCancellationRequested();
        try
        {
            ExecInner(st);
            if (st is not (IfStatement or BeginEndBlockStatement or TryCatchStatement or WhileStatement or DeclareVariableStatement or SetVariableStatement or PrintStatement)) LastError = 0;
        }
        catch (SqlError e) { if (e.Line <= 1) e.Line = st.StartLine; throw; }
        catch (TranslateException e) { throw new SqlError(e.Number, e.Message) { Line = st.StartLine, AbortsBatch = e.Number is 208 or 207 or 40000 or 102 or 137 or 4104 }; }
        catch (SqlEngineException e) { throw new SqlError(e.Number, e.Message) { Line = st.StartLine, AbortsBatch = e.Number is 245 or 8114 or 241 }; }
        catch (SqliteException e) { SyncTransaction(); var err = MapSqlite(e); err.Line = st.StartLine; throw err; }
        catch (Exception e) when (e is ArgumentException or InvalidCastException or NullReferenceException or InvalidOperationException or FormatException or OverflowException or IndexOutOfRangeException)
        {
            throw new SqlError(40000, $"The SQL Server stand-in failed on this statement ({e.GetType().Name}: {e.Message}) near line {st.StartLine}: {Translator.Text(st)}") { Line = st.StartLine, AbortsBatch = true };
        }
    }

    void ExecInner(TSqlStatement st)
    {
        switch (st)
        {
            case SelectStatement ss: SelectStmt(ss); return;
            case InsertStatement ins: Insert(ins); return;
            case UpdateStatement upd: Update(upd); return;
            case DeleteStatement del: Delete(del); return;
            case MergeStatement m: Merge(m); return;
            case DeclareVariableStatement dv:
                foreach (var d in dv.Declarations)
                {
                    var t = Translator.DataType(d.DataType);
                    var v = new Variable { Type = t };
                    frame.Vars[d.VariableName.Value] = v;
                    if (d.Value != null) v.Value = Evaluate(d.Value, t);
                }
                return;
            case DeclareTableVariableStatement dt: DeclareTable(dt); return;
            case SetVariableStatement sv:
                {
                    var v = GetVariable(sv.Variable.Name) ?? throw new SqlError(137, $"Must declare the scalar variable \"{sv.Variable.Name}\".") { AbortsBatch = true };
                    if (sv.Expression == null) throw Translator.Unsupported(sv, "this SET");
                    var tr = new Translator(this);
                    var x = tr.Scalar(sv.Expression, new Scope(null));
                    if (sv.AssignmentKind != AssignmentKind.Equals) x = tr.CompoundAssign(sv.Variable.Name, sv.AssignmentKind, x, v.Type);
                    v.Value = Fit(ScalarValue($"SELECT {tr.ConvertTo(x, v.Type)}", tr), v.Type);
                    return;
                }
            case IfStatement ifs:
                if (EvalBool(ifs.Predicate)) Exec(ifs.ThenStatement);
                else if (ifs.ElseStatement != null) Exec(ifs.ElseStatement);
                return;
            case WhileStatement ws:
                while (EvalBool(ws.Predicate))
                {
                    cancel.ThrowIfCancellationRequested();
                    try { Exec(ws.Statement); }
                    catch (LoopSignal l) { if (l.IsBreak) break; }
                }
                return;
            case BreakStatement: throw new LoopSignal(true);
            case ContinueStatement: throw new LoopSignal(false);
            case BeginEndBlockStatement be: RunList(be.StatementList.Statements); return;
            case TryCatchStatement tc: TryCatch(tc); return;
            case ReturnStatement rs:
                throw new ReturnSignal(rs.Expression == null ? null : Convert.ToInt32(SqlTypes.FromStorage(Evaluate(rs.Expression, SqlType.Int), SqlType.Int)));
            case PrintStatement ps:
                sink.Info(0, Convert.ToString(SqlTypes.FromStorage(Evaluate(ps.Expression, SqlType.NVarChar(4000)), SqlType.NVarChar(4000)), CultureInfo.InvariantCulture) ?? "");
                return;
            case RaiseErrorStatement re: RaiseError(re); return;
            case ThrowStatement th: Throw(th); return;
            case ExecuteStatement ex: Execute(ex); return;
            case BeginTransactionStatement: BeginTran(); return;
            case CommitTransactionStatement: CommitTran(all: false); return;
            case RollbackTransactionStatement rt:
                if (rt.Name != null && tranCount > 0 && savepoints.Contains(rt.Name.Value)) { RollbackToSavepoint(rt.Name.Value); return; }
                RollbackTran(); return;
            case SaveTransactionStatement sts:
                if (tranCount == 0) throw new SqlError(628, "Cannot issue SAVE TRANSACTION when there is no active transaction.");
                savepoints.Add(sts.Name.Value);
                SqliteEngine.Exec(conn, $"SAVEPOINT {Catalog.Q("sp_" + sts.Name.Value)}");
                return;
            case SetOnOffStatement so: SetOption(so); return;
            // SET TRANSACTION ISOLATION LEVEL is accepted but has no effect here, unlike SQL
            // Server, which changes the level for the session.
            case SetTransactionIsolationLevelStatement: return;
            case SetCommandStatement sc:
                // SET DEADLOCK_PRIORITY / LOCK_TIMEOUT / CONTEXT_INFO change nothing here; DATEFORMAT, LANGUAGE and the rest would
                if (sc.Commands.All(c => c is GeneralSetCommand g && g.CommandType is GeneralSetCommandType.DeadlockPriority or GeneralSetCommandType.LockTimeout or GeneralSetCommandType.ContextInfo or GeneralSetCommandType.QueryGovernorCostLimit))
                    return;
                throw Translator.Unsupported(st, "this SET option");
            // SET ROWCOUNT is rejected as unsupported, whereas SQL Server limits the rows that
            // later statements return or change.
            case SetRowCountStatement: throw Translator.Unsupported(st, "SET ROWCOUNT");
            case UseStatement us:
                {
                    if (!engine.TryGetDatabase(us.DatabaseName.Value, out var db)) throw new SqlError(911, $"Database '{us.DatabaseName.Value}' does not exist. Make sure that the name is entered correctly.");
                    // USE inside an open transaction is refused here, though SQL Server allows it.
                    if (tranCount > 0) throw Translator.Unsupported(st, "USE inside a transaction");
                    conn.Dispose(); conn = Open(db);
                    var old = Database; Database = db;
                    sink.DatabaseChanged(old, db);
                    return;
                }
            default:
                if (Ddl(st)) { if (!nocount) sink.StatementDone(null); return; }
                throw Translator.Unsupported(st, "the statement " + st.GetType().Name.Replace("Statement", ""));
        }
    }

    void SetOption(SetOnOffStatement so)
    {
        bool on = so.IsOn;
        // Only NOCOUNT, XACT_ABORT and FMTONLY are recorded. Any other ON/OFF option parsed into
        // this statement, such as ANSI_NULLS or QUOTED_IDENTIFIER, is accepted and changes
        // nothing, whereas SQL Server honours it.
        if (so is PredicateSetStatement ps)
        {
            if (ps.Options.HasFlag(SetOptions.NoCount)) nocount = on;
            if (ps.Options.HasFlag(SetOptions.XactAbort)) xactAbort = on;
            if (ps.Options.HasFlag(SetOptions.FmtOnly)) fmtOnly = on;
        }
    }

    // ------------------------------------------------------------------ variables and evaluation
    public Variable? GetVariable(string name) => frame.Vars.TryGetValue(name, out var v) ? v : null;

    /// <summary>Evaluates a scalar expression (no FROM) to the storage form of type t.</summary>
    object? Evaluate(ScalarExpression e, SqlType? t)
    {
        var tr = new Translator(this);
        var x = tr.Scalar(e, new Scope(null));
        return Fit(ScalarValue($"SELECT {tr.ConvertTo(x, t)}", tr), t);
    }

    static object? Fit(object? v, SqlType? t) =>
        v is string s && t != null && t.IsString() && t.Length > 0 && s.Length > t.Length ? s[..t.Length] : v;

    bool EvalBool(BooleanExpression e)
    {
        var tr = new Translator(this);
        var cond = tr.Bool(e, new Scope(null));
        return Convert.ToInt64(ScalarValue($"SELECT CASE WHEN {cond} THEN 1 ELSE 0 END", tr) ?? 0L) != 0;
    }

    object? ScalarValue(string sql, Translator tr)
    {
        var rows = Query(sql, tr, out _);
        return rows.Count > 0 ? rows[0][0] : null;
    }

    /// <summary>Runs SQLite SQL with the translator's variables bound; returns the rows in storage form.</summary>
    internal List<object?[]> Query(string sql, Translator tr, out int changes)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        if (TraceSql) Console.Error.WriteLine("[sqlite] " + sql);
        foreach (var (name, p) in tr.Vars)
        {
            var v = GetVariable(name);
            cmd.Parameters.AddWithValue(p, v?.Value ?? DBNull.Value);
        }
        using var reg = cancel.CanBeCanceled ? cancel.Register(() => SQLitePCL.raw.sqlite3_interrupt(conn.Handle)) : default;
        var rows = new List<object?[]>();
        using (var r = cmd.ExecuteReader())
        {
            while (r.Read())
            {
                var row = new object?[r.FieldCount];
                for (int i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                rows.Add(row);
            }
            changes = r.RecordsAffected;
        }
        return rows;
    }

    internal int NonQuery(string sql, Translator? tr = null)
    {
        if (tr == null) { using var cmd = conn.CreateCommand(); cmd.CommandText = sql; return cmd.ExecuteNonQuery(); }
        Query(sql, tr, out int n);
        return n;
    }

    /// <summary>Sends a result set: values converted to the CLR types of the columns' SQL Server types.</summary>
    void SendRows(List<Col> cols, List<object?[]> rows)
    {
        var types = cols.Select((c, i) => c.Type ?? Guess(rows, i)).ToList();
        var result = new List<object?[]>(rows.Count);
        foreach (var r in rows)
        {
            var o = new object?[cols.Count];
            for (int i = 0; i < o.Length; i++) o[i] = SqlTypes.FromStorage(r[i], types[i]);
            result.Add(o);
        }
        sink.ResultSet(cols.Select((c, i) => new ResultColumn(c.Name, types[i], c.Nullable)).ToList(), result);
    }

    static SqlType Guess(List<object?[]> rows, int i)
    {
        var vals = rows.Select(r => r[i]).Where(v => v != null).ToList();
        if (vals.Count == 0) return SqlType.Int;
        if (vals.All(v => v is long l && l is >= int.MinValue and <= int.MaxValue)) return SqlType.Int;
        if (vals.All(v => v is long)) return SqlType.BigInt;
        if (vals.All(v => v is long or double)) return SqlType.Float;
        if (vals.All(v => v is byte[])) return SqlTypes.VarBinaryMax;
        return SqlType.NVarChar(4000);
    }

    void SelectStmt(SelectStatement ss)
    {
        // SELECT … INTO is rejected as unsupported, whereas SQL Server creates the target table
        // from the query.
        if (ss.Into != null) throw Translator.Unsupported(ss, "SELECT … INTO");
        var tr = new Translator(this);
        var sc = new Scope(null);
        string with = tr.Ctes(ss.WithCtesAndXmlNamespaces, sc);
        var q = tr.Select(ss.QueryExpression, sc, null);
        if (fmtOnly && tr.Assignments == null) { SendRows(q.Columns, new()); return; }
        var rows = Query(with + q.Sql, tr, out _);
        RowCount = rows.Count;
        if (tr.Assignments != null)
        {
            if (rows.Count > 0)
            {
                var last = rows[^1];
                for (int i = 0; i < tr.Assignments.Count; i++)
                {
                    var v = GetVariable(tr.Assignments[i].Var)!;
                    v.Value = Fit(last[i], v.Type);
                }
            }
            return;
        }
        SendRows(q.Columns, rows);
    }

    void TryCatch(TryCatchStatement tc)
    {
        SqlError? caught = null;
        frame.TryDepth++;
        try { RunList(tc.TryStatements.Statements); }
        catch (SqlError e) when (e.Severity > 10) { caught = e; }
        finally { frame.TryDepth--; }
        if (caught == null) return;
        var saved = frame.CurrentError;
        frame.CurrentError = caught;
        LastError = caught.Number;
        try { RunList(tc.CatchStatements.Statements); }
        finally { frame.CurrentError = saved; }
    }

    void RaiseError(RaiseErrorStatement re)
    {
        int severity = Convert.ToInt32(SqlTypes.FromStorage(Evaluate(re.SecondParameter, SqlType.Int), SqlType.Int));
        int state = Convert.ToInt32(SqlTypes.FromStorage(Evaluate(re.ThirdParameter, SqlType.Int), SqlType.Int));
        var first = SqlTypes.FromStorage(Evaluate(re.FirstParameter, null), null);
        int number = 50000;
        string message;
        // A numeric first argument is not looked up, and the text becomes 'Error n'. SQL Server
        // takes the message for that number from sys.messages and raises an error if the number is
        // not there.
        if (first is int or long) { number = Convert.ToInt32(first); message = $"Error {number}"; }
        else message = Convert.ToString(first, CultureInfo.InvariantCulture) ?? "";
        var args = re.OptionalParameters.Select(p => SqlTypes.FromStorage(Evaluate(p, null), null)).ToList();
        message = FormatMessage(message, args);
        var err = new SqlError(number, message, (byte)Math.Clamp(severity, 0, 25), (byte)Math.Clamp(state, 0, 255)) { Procedure = frame.Procedure };
        if (severity <= 10) { sink.Info(number, message); return; }
        throw err;
    }

    static string FormatMessage(string fmt, List<object?> args)
    {
        var sb = new System.Text.StringBuilder();
        int a = 0;
        for (int i = 0; i < fmt.Length; i++)
        {
            if (fmt[i] != '%' || i + 1 >= fmt.Length) { sb.Append(fmt[i]); continue; }
            if (fmt[i + 1] == '%') { sb.Append('%'); i++; continue; }
            int j = i + 1;
            while (j < fmt.Length && "-+ #0123456789.lhI".Contains(fmt[j])) j++;
            // Flags, width and precision between % and the type letter are skipped, so '%5d'
            // prints the bare value; SQL Server's RAISERROR pads and cuts the value as they say.
            if (j < fmt.Length && "sdiuxXo".Contains(fmt[j]))
            {
                sb.Append(a < args.Count ? Convert.ToString(args[a], CultureInfo.InvariantCulture) ?? "(null)" : "(null)");
                a++; i = j;
            }
            else sb.Append(fmt[i]);
        }
        return sb.ToString();
    }

    void Throw(ThrowStatement th)
    {
        if (th.ErrorNumber == null)
        {
            var cur = frame.CurrentError ?? throw new SqlError(10704, "To rethrow an error, a THROW statement must be used inside a CATCH block. Insert the THROW statement inside a CATCH block, or add error parameters to the THROW statement.");
            throw new SqlError(cur.Number, cur.Message, cur.Severity, cur.State) { AbortsBatch = true, Procedure = cur.Procedure };
        }
        int number = Convert.ToInt32(SqlTypes.FromStorage(Evaluate(th.ErrorNumber, SqlType.Int), SqlType.Int));
        string msg = Convert.ToString(SqlTypes.FromStorage(Evaluate(th.Message, SqlType.NVarChar(2048)), SqlType.NVarChar(2048)), CultureInfo.InvariantCulture) ?? "";
        int state = Convert.ToInt32(SqlTypes.FromStorage(Evaluate(th.State, SqlType.Int), SqlType.Int));
        throw new SqlError(number, msg, 16, (byte)Math.Clamp(state, 0, 255)) { AbortsBatch = true, Procedure = frame.Procedure };
    }

    // ------------------------------------------------------------------ transactions
    readonly HashSet<string> savepoints = new(StringComparer.OrdinalIgnoreCase);

    void BeginTran()
    {
        if (tranCount == 0)
        {
            // SQLite cannot ATTACH inside a transaction: the other databases are attached now, so that three-part
            // names work inside it; the write lock is taken on this database only (the others lock when written)
            AttachAll();
            SqliteEngine.Exec(conn, "BEGIN");
            // Writing to __ss_lock takes SQLite's write lock on this database's file at once. No
            // other session can write there until commit or rollback, whereas SQL Server locks
            // only what the transaction touches.
            try { SqliteEngine.Exec(conn, "DELETE FROM main.__ss_lock WHERE 0"); }
            catch { SqliteEngine.Exec(conn, "ROLLBACK"); throw; }
            TransactionId = engine.NewTransactionId();
            implicitTran = false;
            sink.TransactionBegan(TransactionId);
        }
        tranCount++;
    }

    void CommitTran(bool all)
    {
        if (tranCount == 0) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        tranCount = all ? 0 : tranCount - 1;
        if (tranCount > 0) return;
        SqliteEngine.Exec(conn, "COMMIT");
        savepoints.Clear();
        var id = TransactionId; TransactionId = 0;
        if (!implicitTran) sink.TransactionEnded(id, true);
    }

    void RollbackTran()
    {
        if (tranCount == 0) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        tranCount = 0;
        try { SqliteEngine.Exec(conn, "ROLLBACK"); } catch (SqliteException) { }
        savepoints.Clear();
        foreach (var c in engine.Catalogs.Values) c.Invalidate();
        var id = TransactionId; TransactionId = 0;
        if (!implicitTran) sink.TransactionEnded(id, false);
    }

    /// <summary>SQLite rolls a transaction back by itself after some failures (an interrupt, a full disk): follow it.</summary>
    void SyncTransaction()
    {
        if (tranCount == 0 || SQLitePCL.raw.sqlite3_get_autocommit(conn.Handle) == 0) return;
        tranCount = 0;
        savepoints.Clear();
        foreach (var c in engine.Catalogs.Values) c.Invalidate();
        var id = TransactionId; TransactionId = 0;
        if (!implicitTran) sink.TransactionEnded(id, false);
    }

    void RollbackToSavepoint(string name)
    {
        SqliteEngine.Exec(conn, $"ROLLBACK TO {Catalog.Q("sp_" + name)}");
        foreach (var c in engine.Catalogs.Values) c.Invalidate();
    }

    /// <summary>Runs a multi-step statement atomically (a savepoint inside a transaction, else its own transaction).</summary>
    void Atomic(Action a)
    {
        if (tranCount > 0)
        {
            string sp = "\"__stmt" + (++tempCounter) + "\"";
            SqliteEngine.Exec(conn, "SAVEPOINT " + sp);
            try { a(); SqliteEngine.Exec(conn, "RELEASE " + sp); }
            catch
            {
                if (tranCount > 0) { try { SqliteEngine.Exec(conn, "ROLLBACK TO " + sp); SqliteEngine.Exec(conn, "RELEASE " + sp); } catch (SqliteException) { } }
                throw;
            }
            return;
        }
        SqliteEngine.Exec(conn, "BEGIN IMMEDIATE");
        tranCount = 1; implicitTran = true; TransactionId = 0;
        try
        {
            a();
            if (tranCount > 0) { tranCount = 0; SqliteEngine.Exec(conn, "COMMIT"); }
        }
        catch
        {
            if (tranCount > 0) { tranCount = 0; try { SqliteEngine.Exec(conn, "ROLLBACK"); } catch (SqliteException) { } }
            throw;
        }
        finally { implicitTran = false; }
    }

    // ------------------------------------------------------------------ names
    /// <summary>Finds a table (or view) by [db.]name: the SQLite schema alias it lives under, and its definition.</summary>
    public (string Alias, TableInfo? Table, ObjectDef? View) ResolveTable(string? db, string name)
    {
        string alias = "main", dbName = Database;
        if (db != null && !db.Equals(Database, StringComparison.OrdinalIgnoreCase))
        {
            if (!engine.TryGetDatabase(db, out dbName)) throw new TranslateException(208, $"Invalid object name '{db}.dbo.{name}'.");
            alias = Attach(dbName);
        }
        var cat = CatalogOf(dbName);
        var t = cat.Table(conn, alias, name);
        if (t != null) return (alias, t, null);
        return (alias, null, cat.Object(conn, alias, name, "V"));
    }

    internal DbCatalog CatalogOf(string db) => engine.Catalogs.GetOrAdd(db, n => new DbCatalog(n));

    void AttachAll()
    {
        foreach (var (id, name) in engine.ListDatabases())
        {
            if (attached.Count >= 9) break;
            if (id is > 1 and < 5 || name.Equals(Database, StringComparison.OrdinalIgnoreCase) || attached.Contains(name) || !File.Exists(engine.FilePath(name))) continue;
            try { Attach(name); } catch (Microsoft.Data.Sqlite.SqliteException) { }
        }
    }

    internal string Attach(string db)
    {
        if (db.Equals(Database, StringComparison.OrdinalIgnoreCase)) return "main";
        if (attached.Contains(db)) return db;
        if (tranCount > 0) throw new TranslateException(40000, $"The SQL Server stand-in cannot open database '{db}' by a three-part name inside a transaction (SQLite attaches at most 10 databases, and only outside transactions).");
        if (attached.Count >= 9)
        {
            var old = attached.First();
            SqliteEngine.Exec(conn, $"DETACH DATABASE {Catalog.Q(old)}");
            attached.Remove(old);
        }
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"ATTACH DATABASE $f AS {Catalog.Q(db)}";
        cmd.Parameters.AddWithValue("$f", engine.FilePath(db));
        cmd.ExecuteNonQuery();
        attached.Add(db);
        return db;
    }

    public TableInfo? TriggerTable(string name) =>
        frame.TriggerTables != null && frame.TriggerTables.TryGetValue(name, out var t) ? t : null;


    public Query ViewQuery(ObjectDef view, string dbAlias, Translator tr)
    {
        var script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(view.Definition), out var errs);
        if (errs.Count > 0 || script.Batches.Count == 0 || script.Batches[0].Statements[0] is not (CreateViewStatement or AlterViewStatement or CreateOrAlterViewStatement))
            throw new TranslateException(40000, $"The stored definition of view '{view.Name}' cannot be read.");
        var cv = (ViewStatementBody)script.Batches[0].Statements[0];
        var sc = new Scope(null);
        var q = tr.Select(cv.SelectStatement.QueryExpression, sc, null);
        string with = tr.Ctes(cv.SelectStatement.WithCtesAndXmlNamespaces, sc);
        var cols = q.Columns.Select((c, i) => cv.Columns.Count > i ? c with { Name = cv.Columns[i].Value } : c).ToList();
        return new Query { Sql = with.Length > 0 ? $"{with}SELECT * FROM ({q.Sql})" : q.Sql, Columns = cols };
    }

    // ------------------------------------------------------------------ errors from SQLite
    SqlError MapSqlite(SqliteException e)
    {
        string m = e.Message;
        int marker = m.IndexOf("[ss:", StringComparison.Ordinal);
        if (marker >= 0)
        {
            int end = m.IndexOf(']', marker);
            int number = int.Parse(m[(marker + 4)..end], CultureInfo.InvariantCulture);
            var text = m[(end + 1)..].Trim();
            if (text.EndsWith("'.", StringComparison.Ordinal)) text = text[..^2];
            return new SqlError(number, text) { AbortsBatch = number is 245 or 8114 or 241 };
        }
        if (m.Contains("UNIQUE constraint failed", StringComparison.Ordinal))
        {
            var what = m[(m.IndexOf("failed:", StringComparison.Ordinal) + 7)..].Trim().TrimEnd('.', '\'');
            var table = what.Split(',')[0].Split('.')[0].Trim();
            var (isConstraint, idx) = UniqueOrigin(table, what);
            return isConstraint
                ? new SqlError(2627, $"Violation of {(idx.StartsWith("PK", StringComparison.OrdinalIgnoreCase) ? "PRIMARY KEY" : "UNIQUE KEY")} constraint '{idx}'. Cannot insert duplicate key in object 'dbo.{table}'.", 14)
                : new SqlError(2601, $"Cannot insert duplicate key row in object 'dbo.{table}' with unique index '{idx}'.", 14);
        }
        if (m.Contains("NOT NULL constraint failed", StringComparison.Ordinal))
        {
            var what = m[(m.IndexOf("failed:", StringComparison.Ordinal) + 7)..].Trim().TrimEnd('.', '\'').Split('.');
            return new SqlError(515, $"Cannot insert the value NULL into column '{what[^1]}', table '{Database}.dbo.{what[0]}'; column does not allow nulls. INSERT fails.");
        }
        if (m.Contains("FOREIGN KEY constraint failed", StringComparison.Ordinal))
            return new SqlError(547, "The statement conflicted with a FOREIGN KEY constraint. The conflict occurred in database '" + Database + "'.");
        if (m.Contains("CHECK constraint failed", StringComparison.Ordinal))
            return new SqlError(547, "The statement conflicted with the CHECK constraint. " + m);
        if (m.Contains("no such table", StringComparison.Ordinal))
            return new SqlError(208, $"Invalid object name '{m[(m.IndexOf("no such table:", StringComparison.Ordinal) + 14)..].Trim().TrimEnd('.', '\'').Replace("main.", "")}'.") { AbortsBatch = true };
        if (m.Contains("no such column", StringComparison.Ordinal))
            return new SqlError(207, $"Invalid column name '{m[(m.IndexOf("no such column:", StringComparison.Ordinal) + 15)..].Trim().TrimEnd('.', '\'').Split('.')[^1]}'.") { AbortsBatch = true };
        if (e.SqliteErrorCode is 5 or 6) return new SqlError(1222, "Lock request time out period exceeded. " + m);
        if (e.SqliteErrorCode == 9) return new SqlError(3980, "The request failed to run because the batch is aborted (cancelled).") { AbortsBatch = true };
        return new SqlError(40001, "The SQL Server stand-in's SQLite reported: " + m) { AbortsBatch = true };
    }

    (bool IsConstraint, string Name) UniqueOrigin(string table, string what)
    {
        var cols = what.Split(',').Select(p => p.Trim().Split('.')[^1]).ToList();
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT il.name, il.origin, (SELECT group_concat(name) FROM pragma_index_info(il.name)) FROM pragma_index_list($t) il WHERE il.\"unique\"=1";
            cmd.Parameters.AddWithValue("$t", table);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var ic = (r.IsDBNull(2) ? "" : r.GetString(2)).Split(',');
                if (ic.Length == cols.Count && ic.Zip(cols).All(z => z.First.Equals(z.Second, StringComparison.OrdinalIgnoreCase)))
                {
                    string name = r.GetString(0), origin = r.GetString(1);
                    if (origin != "c") name = ConstraintName(table, name, origin);
                    return (origin != "c", name);
                }
            }
        }
        catch (SqliteException) { }
        return (true, "PK_" + table);
    }

    sealed class NullSink : IResultSink
    {
        public static readonly NullSink Instance = new();
        public void ResultSet(IReadOnlyList<ResultColumn> columns, IReadOnlyList<object?[]> rows) { }
        public void StatementDone(long? rowCount) { }
        public void Error(int number, string message, byte severity = 16, byte state = 1, int line = 1) { }
        public void Info(int number, string message) { }
        public void ReturnStatus(int value) { }
        public void DatabaseChanged(string oldName, string newName) { }
        public void TransactionBegan(long id) { }
        public void TransactionEnded(long id, bool committed) { }
    }
}
