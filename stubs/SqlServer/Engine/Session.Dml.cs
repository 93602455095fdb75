// Stand-in for Microsoft SQL Server (not part of the product): INSERT, UPDATE, DELETE and MERGE — translated to
// SQLite (UPDATE/DELETE … FROM through rowids), with OUTPUT as RETURNING, SCOPE_IDENTITY, @@ROWCOUNT and the
// AFTER triggers the engine keeps (inserted/deleted as temporary tables).
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine;

sealed partial class Session
{
    (string Sql, TableInfo Table, string Alias, string DbAlias) Target(TableReference target, Translator tr, Scope sc)
    {
        if (target is VariableTableReference vt)
        {
            var v = GetVariable(vt.Variable.Name);
            if (v?.Table == null) throw new SqlError(1087, $"Must declare the table variable \"{vt.Variable.Name}\".") { AbortsBatch = true };
            return ($"temp.{Catalog.Q(v.Table.Name)}", v.Table, vt.Variable.Name, "temp");
        }
        if (target is not NamedTableReference n) throw Translator.Unsupported(target, "this DML target");
        var so = n.SchemaObject;
        // In SQL Server, DML can go through an updatable common table expression. Here INSERT and
        // DELETE through a CTE throw. Only the one-table UPDATE form handled in Update gets
        // through.
        if (so.SchemaIdentifier == null && so.DatabaseIdentifier == null && sc.Cte(so.BaseIdentifier.Value) != null)
            throw Translator.Unsupported(target, "DML through a common table expression of this form");
        var (alias, t, view) = ResolveTable(so.DatabaseIdentifier?.Value, so.BaseIdentifier.Value);
        if (t == null)
        {
            // A view target always throws in this stub, unlike SQL Server, which lets INSERT,
            // UPDATE and DELETE write through an updatable view.
            if (view != null) throw Translator.Unsupported(target, "DML on a view");
            throw new SqlError(208, $"Invalid object name '{Translator.Name(so)}'.") { AbortsBatch = true };
        }
        return ($"{Catalog.Q(alias)}.{Catalog.Q(t.Name)}", t, n.Alias?.Value ?? so.BaseIdentifier.Value, alias);
    }

    List<ObjectDef> Triggers(string dbAlias, TableInfo t, TriggerActionType action)
    {
        if (dbAlias == "temp") return new();
        var db = dbAlias == "main" ? Database : dbAlias;
        return CatalogOf(db).Objects(conn, dbAlias).Where(o => o.Type == "TR" && t.Name.Equals(o.Parent, StringComparison.OrdinalIgnoreCase)
            && TriggerDef(o).TriggerActions.Any(a => a.TriggerActionType == action)).ToList();
    }

    readonly Dictionary<string, TriggerStatementBody> triggerCache = new();

    TriggerStatementBody TriggerDef(ObjectDef o)
    {
        if (triggerCache.TryGetValue(o.Definition, out var d)) return d;
        var script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(o.Definition), out var errs);
        if (errs.Count > 0) throw new SqlError(40000, $"The stored definition of trigger '{o.Name}' cannot be read.");
        d = (TriggerStatementBody)script.Batches[0].Statements[0];
        // INSTEAD OF triggers are refused here, unlike SQL Server, which runs them in place of the
        // triggering statement.
        if (d.TriggerType == TriggerType.InsteadOf) throw Translator.Unsupported(d, "INSTEAD OF triggers");
        return triggerCache[o.Definition] = d;
    }

    List<Col> OutputColumns(OutputClause? oc, TableInfo t, Translator tr, out string returning, string? deletedOk = null)
    {
        returning = "";
        if (oc == null) return new();
        var sc = new Scope(null);
        sc.Sources.Add(new Source { Alias = deletedOk ?? "inserted", Cols = t.Columns.Select(c => new Col(c.Name, c.Type, c.Nullable)).ToList() });
        var items = new List<string>(); var cols = new List<Col>();
        foreach (var el in oc.SelectColumns)
        {
            if (el is SelectStarExpression)
            {
                foreach (var c in t.Columns) { items.Add(Catalog.Q(c.Name)); cols.Add(new Col(c.Name, c.Type, c.Nullable)); }
                continue;
            }
            if (el is not SelectScalarExpression se) throw Translator.Unsupported(el, "this OUTPUT element");
            var x = tr.Scalar(se.Expression, sc);
            string name = se.ColumnName?.Value ?? (se.Expression is ColumnReferenceExpression cr ? cr.MultiPartIdentifier.Identifiers[^1].Value : "");
            items.Add(x.Sql.Replace(Catalog.Q(deletedOk ?? "inserted") + ".", "", StringComparison.OrdinalIgnoreCase));
            cols.Add(new Col(name, x.Type));
        }
        returning = " RETURNING " + string.Join(", ", items);
        return cols;
    }

    void Finish(long count, List<Col> outCols, List<object?[]>? outRows)
    {
        RowCount = count;
        if (outRows != null) { SendRows(outCols, outRows); return; }
        if (!nocount) sink.StatementDone(count);
    }

    // ------------------------------------------------------------------ INSERT
    void Insert(InsertStatement st)
    {
        var spec = st.InsertSpecification;
        // OUTPUT … INTO and INSERT TOP both throw in this stub, while SQL Server accepts them.
        if (spec.OutputIntoClause != null) throw Translator.Unsupported(spec.OutputIntoClause, "OUTPUT … INTO");
        if (spec.TopRowFilter != null) throw Translator.Unsupported(spec.TopRowFilter, "INSERT TOP");
        var tr = new Translator(this);
        var sc = new Scope(null);
        string with = tr.Ctes(st.WithCtesAndXmlNamespaces, sc);
        var (tsql, t, _, dbAlias) = Target(spec.Target, tr, sc);
        var cols = spec.Columns.Count > 0
            ? spec.Columns.Select(c => t.Find(c.MultiPartIdentifier.Identifiers[^1].Value) ?? throw new TranslateException(207, $"Invalid column name '{c.MultiPartIdentifier.Identifiers[^1].Value}'.")).ToList()
            : t.Columns.Where(c => !c.Identity).ToList();
        // This stub never reads an IDENTITY_INSERT setting, so naming an identity column always
        // raises 544. SQL Server allows an explicit value once IDENTITY_INSERT is ON for the
        // table.
        if (cols.Any(c => c.Identity))
            throw new SqlError(544, $"Cannot insert explicit value for identity column in table '{t.Name}' when IDENTITY_INSERT is set to OFF.");
        var extra = t.Columns.Where(c => c.EngineDefault != null && !cols.Contains(c)).ToList();
        string colList = string.Join(", ", cols.Concat(extra).Select(c => Catalog.Q(c.Name)));
        string body;
        switch (spec.InsertSource)
        {
            case ValuesInsertSource vs when vs.IsDefaultValues:
                body = extra.Count == 0 ? " DEFAULT VALUES" : $" ({colList}) VALUES ({string.Join(", ", extra.Select(c => c.EngineDefault))})";
                break;
            case ValuesInsertSource vs:
                {
                    var rows = new List<string>();
                    foreach (var row in vs.RowValues)
                    {
                        // Any count mismatch raises 110 with the "fewer columns" text. SQL Server
                        // uses 109 when the column list is longer than the values and 110 only
                        // when it is shorter.
                        if (row.ColumnValues.Count != cols.Count)
                            throw new TranslateException(110, "There are fewer columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.");
                        var vals = row.ColumnValues.Select((v, i) => v is DefaultLiteral ? DefaultSql(cols[i]) : tr.ConvertTo(tr.Scalar(v, sc), cols[i].Type))
                            .Concat(extra.Select(c => c.EngineDefault!));
                        rows.Add("(" + string.Join(", ", vals) + ")");
                    }
                    body = $" ({colList}) VALUES {string.Join(", ", rows)}";
                    break;
                }
            case SelectInsertSource ss:
                {
                    var q = tr.Select(ss.Select, sc, cols.Select(c => c.Type).ToList());
                    // Any mismatch raises 121 here. SQL Server raises 120 when the select list is
                    // shorter than the insert list and 121 when it is longer.
                    if (q.Columns.Count != cols.Count)
                        throw new TranslateException(121, "The select list for the INSERT statement contains fewer items than the insert list. The number of SELECT values must match the number of INSERT columns.");
                    body = extra.Count == 0 ? $" ({colList}) {q.Sql}"
                        : $" ({colList}) SELECT *, {string.Join(", ", extra.Select(c => c.EngineDefault))} FROM ({q.Sql})";
                    if (!body.Contains(" WHERE ", StringComparison.Ordinal) && extra.Count == 0) body = $" ({colList}) SELECT * FROM ({q.Sql}) WHERE true";
                    break;
                }
            case ExecuteInsertSource es:
                InsertExec(es, tsql, t, cols);
                return;
            default: throw Translator.Unsupported(spec.InsertSource, "this INSERT source");
        }
        var outCols = OutputColumns(spec.OutputClause, t, tr, out var returning);
        string sql = $"{with}INSERT INTO {tsql}{body}{returning}";
        var triggers = Triggers(dbAlias, t, TriggerActionType.Insert);
        List<object?[]>? outRows = null; int count = 0;
        void Run()
        {
            long before = triggers.Count > 0 ? Convert.ToInt64(ScalarValue($"SELECT ifnull(max(rowid), 0) FROM {tsql}", tr) ?? 0L) : 0;
            var rows = Query(sql, tr, out count);
            if (returning.Length > 0) { outRows = rows; count = rows.Count; }
            if (t.Identity != null && count > 0)
            {
                var id = Convert.ToDecimal(ScalarValue("SELECT last_insert_rowid()", tr));
                frame.ScopeIdentity = id; LastIdentity = id;
            }
            // AFTER triggers run here only when at least one row was written, unlike SQL Server,
            // which fires them once per statement even when no row is affected.
            if (triggers.Count > 0 && count > 0)
                FireTriggers(triggers, t, tsql, $"rowid > {before}", insertedOnly: true, count);
        }
        if (triggers.Count > 0) Atomic(Run); else Run();
        Finish(count, outCols, outRows);
    }

    static string DefaultSql(ColumnInfo c) => c.EngineDefault ?? (c.Default != null ? "(" + c.Default + ")" : "NULL");

    void InsertExec(ExecuteInsertSource es, string tsql, TableInfo t, List<ColumnInfo> cols)
    {
        var capture = new CaptureSink(sink);
        var saved = sink; sink = capture;
        try { Execute(new ExecuteStatement { ExecuteSpecification = es.Execute }); }
        finally { sink = saved; }
        int count = 0;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"INSERT INTO {tsql} ({string.Join(", ", cols.Select(c => Catalog.Q(c.Name)))}) VALUES ({string.Join(", ", cols.Select((_, i) => "$p" + i))})";
        foreach (var (rcols, rows) in capture.Sets)
            foreach (var row in rows)
            {
                cmd.Parameters.Clear();
                for (int i = 0; i < cols.Count; i++)
                {
                    var v = SqlTypes.ToStorage(i < row.Length ? row[i] : null);
                    if (v != null && cols[i].Type is { } ct) v = SqlTypes.Convert_(v, rcols[i].Type, ct);
                    cmd.Parameters.AddWithValue("$p" + i, v ?? DBNull.Value);
                }
                count += cmd.ExecuteNonQuery();
            }
        Finish(count, new(), null);
    }

    sealed class CaptureSink(IResultSink inner) : IResultSink
    {
        public readonly List<(IReadOnlyList<ResultColumn>, IReadOnlyList<object?[]>)> Sets = new();
        public void ResultSet(IReadOnlyList<ResultColumn> columns, IReadOnlyList<object?[]> rows) => Sets.Add((columns, rows));
        public void StatementDone(long? rowCount) { }
        public void Error(int number, string message, byte severity = 16, byte state = 1, int line = 1) => inner.Error(number, message, severity, state, line);
        public void Info(int number, string message) => inner.Info(number, message);
        public void ReturnStatus(int value) { }
        public void DatabaseChanged(string oldName, string newName) => inner.DatabaseChanged(oldName, newName);
        public void TransactionBegan(long id) => inner.TransactionBegan(id);
        public void TransactionEnded(long id, bool committed) => inner.TransactionEnded(id, committed);
    }

    // ------------------------------------------------------------------ UPDATE
    void Update(UpdateStatement st)
    {
        var spec = st.UpdateSpecification;
        if (spec.OutputIntoClause != null) throw Translator.Unsupported(spec.OutputIntoClause, "OUTPUT … INTO");
        if (spec.WhereClause?.Cursor != null) throw Translator.Unsupported(spec.WhereClause, "WHERE CURRENT OF");
        var tr = new Translator(this);
        var sc = new Scope(null);
        string with = tr.Ctes(st.WithCtesAndXmlNamespaces, sc);
        // ;WITH Q AS (SELECT TOP … FROM T …) UPDATE Q SET … — an updatable CTE over one table
        if (spec.Target is NamedTableReference cteRef && cteRef.SchemaObject.SchemaIdentifier == null
            && st.WithCtesAndXmlNamespaces?.CommonTableExpressions.FirstOrDefault(c => c.ExpressionName.Value.Equals(cteRef.SchemaObject.BaseIdentifier.Value, StringComparison.OrdinalIgnoreCase)) is { } cte)
        {
            UpdateThroughCte(spec, cte, tr);
            return;
        }
        var (tsql, t, alias, dbAlias, fromSql) = DmlTarget(spec.Target, spec.FromClause, tr, sc);
        var sets = new List<(ColumnInfo Col, string Value)>();
        foreach (var clause in spec.SetClauses)
        {
            // UPDATE … SET @variable = … is refused here, unlike SQL Server, which allows
            // assigning variables inside an UPDATE.
            if (clause is not AssignmentSetClause a || a.Column == null) throw Translator.Unsupported(clause, "SET of a variable inside UPDATE");
            var ids = a.Column.MultiPartIdentifier.Identifiers;
            var col = t.Find(ids[^1].Value) ?? throw new TranslateException(207, $"Invalid column name '{ids[^1].Value}'.");
            if (col.Identity) throw new SqlError(8102, $"Cannot update identity column '{col.Name}'.");
            var x = tr.Scalar(a.NewValue, sc);
            if (a.AssignmentKind != AssignmentKind.Equals)
                x = tr.CompoundAssign(null, a.AssignmentKind, x, col.Type, new Expr(Catalog.Q(alias) + "." + Catalog.Q(col.Name), col.Type));
            sets.Add((col, a.NewValue is DefaultLiteral ? DefaultSql(col) : tr.ConvertTo(x, col.Type)));
        }
        string where = spec.WhereClause?.SearchCondition != null ? tr.Bool(spec.WhereClause.SearchCondition, sc) : "1";
        string top = spec.TopRowFilter != null ? " LIMIT " + tr.Scalar(spec.TopRowFilter.Expression, sc).Sql : "";
        // Only an "inserted" source is in scope for UPDATE, and RETURNING reads each row after the
        // change. So OUTPUT cannot give the old values through deleted, as SQL Server does.
        var outCols = OutputColumns(spec.OutputClause, t, tr, out var returning);
        var triggers = Triggers(dbAlias, t, TriggerActionType.Update);
        string qa = Catalog.Q(alias);
        string sql, rowids;
        if (fromSql == null)
        {
            rowids = $"SELECT {qa}.rowid FROM {tsql} AS {qa} WHERE {where}{top}";
            string cond = top.Length > 0 || triggers.Count > 0 ? $"{qa}.rowid IN (SELECT rid FROM temp.__ss_rids)" : where;
            sql = $"{with}UPDATE {tsql} AS {qa} SET {string.Join(", ", sets.Select(s => $"{Catalog.Q(s.Col.Name)} = {s.Value}"))} WHERE {cond}{returning}";
        }
        else
        {
            rowids = $"SELECT {qa}.rowid FROM {fromSql} WHERE {where}{top}";
            string derived = $"SELECT {qa}.rowid AS __rid{string.Concat(sets.Select((s, i) => $", {s.Value} AS __v{i}"))} FROM {fromSql} WHERE {where}{top}";
            if (triggers.Count > 0) derived = $"SELECT * FROM ({derived}) WHERE __rid IN (SELECT rid FROM temp.__ss_rids)";
            sql = $"{with}UPDATE {tsql} AS \"__u\" SET {string.Join(", ", sets.Select((s, i) => $"{Catalog.Q(s.Col.Name)} = \"__s\".__v{i}"))} FROM ({derived}) AS \"__s\" WHERE \"__u\".rowid = \"__s\".__rid{returning}";
        }
        bool needRids = triggers.Count > 0 || (fromSql == null && top.Length > 0);
        List<object?[]>? outRows = null; int count = 0;
        void Run()
        {
            if (needRids) MakeRowids(with + rowids, tr);
            string deletedTable = triggers.Count > 0 ? Snapshot(tsql, t, "rowid IN (SELECT rid FROM temp.__ss_rids)") : "";
            var rows = Query(sql, tr, out count);
            if (returning.Length > 0) { outRows = rows; count = rows.Count; }
            // As with INSERT, update triggers are skipped when no row changed, whereas SQL Server
            // still fires them once for the statement.
            if (triggers.Count > 0 && count > 0) FireTriggers(triggers, t, tsql, "rowid IN (SELECT rid FROM temp.__ss_rids)", false, count, deletedTable);
        }
        if (triggers.Count > 0) Atomic(Run); else Run();
        Finish(count, outCols, outRows);
    }

    /// <summary>The table an UPDATE or DELETE writes: with a FROM clause, the source it names (or the target added to it); else the target alone.</summary>
    (string Sql, TableInfo Table, string Alias, string DbAlias, string? FromSql) DmlTarget(TableReference targetRef, FromClause? from, Translator tr, Scope sc)
    {
        if (from == null)
        {
            var only = Target(targetRef, tr, sc);
            sc.Sources.Add(new Source { Alias = only.Alias, TableName = only.Table.Name, Table = only.Table, Cols = only.Table.Columns.Select(c => new Col(c.Name, c.Type, c.Nullable)).ToList() });
            return (only.Sql, only.Table, only.Alias, only.DbAlias, null);
        }
        var fromSql = tr.From(from, sc);
        var name = targetRef is NamedTableReference tn && tn.SchemaObject.DatabaseIdentifier == null ? tn.SchemaObject.BaseIdentifier.Value : null;
        var target = name == null ? null : sc.Sources.FirstOrDefault(x => x.Table != null && x.Alias.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? sc.Sources.FirstOrDefault(x => x.Table != null && x.Matches(name));
        if (target == null)
        {
            var (sql0, t0, a0, _) = Target(targetRef, tr, sc);
            target = new Source { Alias = a0, TableName = t0.Name, Table = t0, Cols = t0.Columns.Select(c => new Col(c.Name, c.Type, c.Nullable)).ToList() };
            sc.Sources.Add(target);
            fromSql += $", {sql0} AS {Catalog.Q(a0)}";
        }
        var (tsql, _, _, dbAlias) = ResolveTarget(target.Table!);
        return (tsql, target.Table!, target.Alias, dbAlias, fromSql);
    }

    (string Sql, TableInfo T, string Alias, string DbAlias) ResolveTarget(TableInfo t)
    {
        string dbAlias = t.Database;
        return ($"{Catalog.Q(dbAlias)}.{Catalog.Q(t.Name)}", t, t.Name, dbAlias);
    }

    void UpdateThroughCte(UpdateSpecification spec, CommonTableExpression cte, Translator tr)
    {
        if (cte.QueryExpression is not QuerySpecification qs || qs.FromClause?.TableReferences.Count != 1 || qs.FromClause.TableReferences[0] is not NamedTableReference baseRef
            || qs.GroupByClause != null || qs.UniqueRowFilter == UniqueRowFilter.Distinct)
            throw Translator.Unsupported(cte, "an UPDATE through this common table expression");
        var sc = new Scope(null);
        var (tsql, t, alias, dbAlias) = Target(baseRef, tr, sc);
        var src = new Source { Alias = alias, TableName = t.Name, Table = t, Cols = t.Columns.Select(c => new Col(c.Name, c.Type, c.Nullable)).ToList() };
        sc.Sources.Add(src);
        string qa = Catalog.Q(alias);
        string where = qs.WhereClause?.SearchCondition != null ? tr.Bool(qs.WhereClause.SearchCondition, sc) : "1";
        sc.SelectColumns = new();
        string tail = qs.OrderByClause != null || qs.TopRowFilter != null
            ? $"SELECT {qa}.rowid FROM {tsql} AS {qa} WHERE {where}{tr.OrderByLimit(qs.OrderByClause, qs.OffsetClause, qs.TopRowFilter, sc)}" : "";
        // CTE column names map to the base table's columns (plain column references only)
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var el in qs.SelectElements)
        {
            if (el is SelectStarExpression) foreach (var c in t.Columns) map[c.Name] = c.Name;
            else if (el is SelectScalarExpression { Expression: ColumnReferenceExpression cr } se)
                map[se.ColumnName?.Value ?? cr.MultiPartIdentifier.Identifiers[^1].Value] = cr.MultiPartIdentifier.Identifiers[^1].Value;
        }
        var upd = new Scope(null);
        upd.Sources.Add(new Source { Alias = alias, TableName = t.Name, Table = t, Cols = src.Cols });
        var sets = new List<string>();
        foreach (var clause in spec.SetClauses)
        {
            if (clause is not AssignmentSetClause a || a.Column == null) throw Translator.Unsupported(clause, "this SET");
            var name = a.Column.MultiPartIdentifier.Identifiers[^1].Value;
            var col = t.Find(map.GetValueOrDefault(name, name)) ?? throw new TranslateException(207, $"Invalid column name '{name}'.");
            var x = tr.Scalar(a.NewValue, upd);
            if (a.AssignmentKind != AssignmentKind.Equals) x = tr.CompoundAssign(null, a.AssignmentKind, x, col.Type, new Expr(qa + "." + Catalog.Q(col.Name), col.Type));
            sets.Add($"{Catalog.Q(col.Name)} = {tr.ConvertTo(x, col.Type)}");
        }
        var outCols = OutputColumns(spec.OutputClause, t, tr, out var returning);
        string cond = tail.Length > 0 ? $"{qa}.rowid IN ({tail})" : where;
        if (spec.WhereClause?.SearchCondition != null) cond = $"({cond}) AND {tr.Bool(spec.WhereClause.SearchCondition, upd)}";
        string sql = $"UPDATE {tsql} AS {qa} SET {string.Join(", ", sets)} WHERE {cond}{returning}";
        // An UPDATE through a CTE on a table with update triggers throws here. SQL Server runs the
        // table's triggers in that case.
        if (Triggers(dbAlias, t, TriggerActionType.Update).Count > 0) throw Translator.Unsupported(cte, "an UPDATE through a CTE on a table with triggers");
        var rows = Query(sql, tr, out int count);
        Finish(returning.Length > 0 ? rows.Count : count, outCols, returning.Length > 0 ? rows : null);
    }

    void MakeRowids(string select, Translator tr)
    {
        NonQuery("DROP TABLE IF EXISTS temp.__ss_rids");
        NonQuery("CREATE TEMP TABLE __ss_rids(rid INTEGER PRIMARY KEY)");
        Query($"INSERT OR IGNORE INTO temp.__ss_rids(rid) {select}", tr, out _);
    }

    /// <summary>Copies the rows matching cond into a new temporary table (deleted/inserted for triggers).</summary>
    string Snapshot(string tsql, TableInfo t, string cond)
    {
        string name = "__ss_trg" + (++tempCounter);
        NonQuery($"CREATE TEMP TABLE {Catalog.Q(name)} AS SELECT {string.Join(", ", t.Columns.Select(c => Catalog.Q(c.Name)))} FROM {tsql} WHERE {cond}");
        frame.TempTables.Add(name);
        return name;
    }

    void FireTriggers(List<ObjectDef> triggers, TableInfo t, string tsql, string cond, bool insertedOnly, int count, string? deletedTable = null, bool deletedOnly = false)
    {
        string? inserted = deletedOnly ? null : Snapshot(tsql, t, cond);
        TableInfo Pseudo(string? name)
        {
            var ti = new TableInfo { Name = name ?? Snapshot(tsql, t, "0"), Database = "temp" };
            ti.Columns.AddRange(t.Columns.Select(c => new ColumnInfo { Name = c.Name, Type = c.Type, Nullable = c.Nullable, Ordinal = c.Ordinal }));
            return ti;
        }
        var tables = new Dictionary<string, TableInfo>(StringComparer.OrdinalIgnoreCase)
        {
            ["inserted"] = Pseudo(inserted),
            ["deleted"] = Pseudo(insertedOnly ? null : deletedTable),
        };
        long savedRowCount = count;
        foreach (var trg in triggers)
        {
            var def = TriggerDef(trg);
            bool inTran = tranCount > 0;
            RunNested(def.StatementList.Statements, trg.Name, f => { f.TriggerTables = tables; }, batchText);
            RowCount = savedRowCount;
            if (inTran && tranCount == 0)
                throw new SqlError(3609, "The transaction ended in the trigger. The batch has been aborted.") { AbortsBatch = true };
        }
    }

    // ------------------------------------------------------------------ DELETE
    void Delete(DeleteStatement st)
    {
        var spec = st.DeleteSpecification;
        if (spec.OutputIntoClause != null) throw Translator.Unsupported(spec.OutputIntoClause, "OUTPUT … INTO");
        if (spec.WhereClause?.Cursor != null) throw Translator.Unsupported(spec.WhereClause, "WHERE CURRENT OF");
        var tr = new Translator(this);
        var sc = new Scope(null);
        string with = tr.Ctes(st.WithCtesAndXmlNamespaces, sc);
        var (tsql, t, alias, dbAlias, fromSql) = DmlTarget(spec.Target, spec.FromClause, tr, sc);
        string qa = Catalog.Q(alias);
        string where = spec.WhereClause?.SearchCondition != null ? tr.Bool(spec.WhereClause.SearchCondition, sc) : "1";
        string top = spec.TopRowFilter != null ? " LIMIT " + tr.Scalar(spec.TopRowFilter.Expression, sc).Sql : "";
        var outCols = OutputColumns(spec.OutputClause, t, tr, out var returning, "deleted");
        var triggers = Triggers(dbAlias, t, TriggerActionType.Delete);
        string rowids = $"SELECT {qa}.rowid FROM {fromSql ?? $"{tsql} AS {qa}"} WHERE {where}{top}";
        bool needRids = triggers.Count > 0 || fromSql != null || top.Length > 0;
        string sql = needRids
            ? $"DELETE FROM {tsql} WHERE rowid IN (SELECT rid FROM temp.__ss_rids){returning}"
            : $"{with}DELETE FROM {tsql} AS {qa} WHERE {where}{returning}";
        List<object?[]>? outRows = null; int count = 0;
        void Run()
        {
            if (needRids) MakeRowids(with + rowids, tr);
            string deletedTable = triggers.Count > 0 ? Snapshot(tsql, t, "rowid IN (SELECT rid FROM temp.__ss_rids)") : "";
            var rows = Query(sql, tr, out count);
            if (returning.Length > 0) { outRows = rows; count = rows.Count; }
            // Delete triggers likewise run only when rows were removed, unlike SQL Server's
            // once-per-statement firing.
            if (triggers.Count > 0 && count > 0) FireTriggers(triggers, t, tsql, "0", false, count, deletedTable, deletedOnly: true);
        }
        if (triggers.Count > 0) Atomic(Run); else Run();
        Finish(count, outCols, outRows);
    }

    // ------------------------------------------------------------------ MERGE
    void Merge(MergeStatement st)
    {
        var spec = st.MergeSpecification;
        // MERGE with OUTPUT is refused here, while SQL Server supports OUTPUT, including $action,
        // on MERGE.
        if (spec.OutputClause != null || spec.OutputIntoClause != null) throw Translator.Unsupported(st, "MERGE with OUTPUT");
        var tr = new Translator(this);
        var sc = new Scope(null);
        string with = tr.Ctes(st.WithCtesAndXmlNamespaces, sc);
        var (tsql, t, talias, dbAlias) = Target(spec.Target, tr, sc);
        if (spec.TableAlias != null) talias = spec.TableAlias.Value;
        string qa = Catalog.Q(talias);
        // the source, as it reads in FROM
        var srcScope = new Scope(sc);
        string srcSql = tr.From(new FromClause { TableReferences = { spec.TableReference } }, srcScope);
        var source = srcScope.Sources.Single();
        var targetSrc = new Source { Alias = talias, TableName = t.Name, Table = t, Cols = t.Columns.Select(c => new Col(c.Name, c.Type, c.Nullable)).ToList() };
        var both = new Scope(sc); both.Sources.Add(targetSrc); both.Sources.Add(source);
        string on = tr.Bool(spec.SearchCondition, both);
        var srcOnly = new Scope(sc); srcOnly.Sources.Add(source);
        // Each WHEN clause becomes a separate SQLite statement, run in clause order against the
        // table as the earlier ones left it. SQL Server evaluates all actions from a single join
        // of source and target, so results can differ. For example, WHEN MATCHED THEN DELETE
        // followed by WHEN NOT MATCHED THEN INSERT re-inserts the rows just deleted.
        var statements = new List<string>();
        foreach (var ac in spec.ActionClauses)
        {
            string extra = ac.SearchCondition != null ? " AND " + tr.Bool(ac.SearchCondition, ac.Condition == MergeCondition.NotMatched || ac.Condition == MergeCondition.NotMatchedByTarget ? srcOnly : both) : "";
            switch (ac.Condition, ac.Action)
            {
                case (MergeCondition.Matched, UpdateMergeAction um):
                    {
                        var sets = new List<string>();
                        foreach (var clause in um.SetClauses)
                        {
                            if (clause is not AssignmentSetClause a || a.Column == null) throw Translator.Unsupported(clause, "this SET");
                            var col = t.Find(a.Column.MultiPartIdentifier.Identifiers[^1].Value) ?? throw new TranslateException(207, $"Invalid column name '{a.Column.MultiPartIdentifier.Identifiers[^1].Value}'.");
                            var x = tr.Scalar(a.NewValue, both);
                            if (a.AssignmentKind != AssignmentKind.Equals) x = tr.CompoundAssign(null, a.AssignmentKind, x, col.Type, new Expr(qa + "." + Catalog.Q(col.Name), col.Type));
                            sets.Add($"{Catalog.Q(col.Name)} = {tr.ConvertTo(x, col.Type)}");
                        }
                        // When one target row matches several source rows, SQL Server's MERGE
                        // raises error 8672. This UPDATE … FROM has no such check and updates the
                        // row anyway.
                        statements.Add($"{with}UPDATE {tsql} AS {qa} SET {string.Join(", ", sets)} FROM {srcSql} WHERE {on}{extra}");
                        break;
                    }
                case (MergeCondition.Matched, DeleteMergeAction):
                    statements.Add($"{with}DELETE FROM {tsql} AS {qa} WHERE EXISTS (SELECT 1 FROM {srcSql} WHERE {on}{extra})");
                    break;
                case (MergeCondition.NotMatched or MergeCondition.NotMatchedByTarget, InsertMergeAction im):
                    {
                        var cols = im.Columns.Count > 0
                            ? im.Columns.Select(c => t.Find(c.MultiPartIdentifier.Identifiers[^1].Value) ?? throw new TranslateException(207, $"Invalid column name '{c.MultiPartIdentifier.Identifiers[^1].Value}'.")).ToList()
                            : t.Columns.Where(c => !c.Identity).ToList();
                        var extraCols = t.Columns.Where(c => c.EngineDefault != null && !cols.Contains(c)).ToList();
                        var vals = im.Source.RowValues[0].ColumnValues.Select((v, i) => v is DefaultLiteral ? DefaultSql(cols[i]) : tr.ConvertTo(tr.Scalar(v, srcOnly), cols[i].Type))
                            .Concat(extraCols.Select(c => c.EngineDefault!));
                        statements.Add($"{with}INSERT INTO {tsql} ({string.Join(", ", cols.Concat(extraCols).Select(c => Catalog.Q(c.Name)))}) SELECT {string.Join(", ", vals)} FROM {srcSql} WHERE NOT EXISTS (SELECT 1 FROM {tsql} AS {qa} WHERE {on}){extra}");
                        break;
                    }
                case (MergeCondition.NotMatchedBySource, DeleteMergeAction):
                    statements.Add($"{with}DELETE FROM {tsql} AS {qa} WHERE NOT EXISTS (SELECT 1 FROM {srcSql} WHERE {on}){extra}");
                    break;
                case (MergeCondition.NotMatchedBySource, UpdateMergeAction um2):
                    {
                        var sets = new List<string>();
                        var tOnly = new Scope(sc); tOnly.Sources.Add(targetSrc);
                        foreach (var clause in um2.SetClauses)
                        {
                            if (clause is not AssignmentSetClause a || a.Column == null) throw Translator.Unsupported(clause, "this SET");
                            var col = t.Find(a.Column.MultiPartIdentifier.Identifiers[^1].Value) ?? throw new TranslateException(207, "Invalid column name.");
                            sets.Add($"{Catalog.Q(col.Name)} = {tr.ConvertTo(tr.Scalar(a.NewValue, tOnly), col.Type)}");
                        }
                        statements.Add($"{with}UPDATE {tsql} AS {qa} SET {string.Join(", ", sets)} WHERE NOT EXISTS (SELECT 1 FROM {srcSql} WHERE {on}){extra}");
                        break;
                    }
                default: throw Translator.Unsupported(ac, "this MERGE action");
            }
        }
        foreach (var a in new[] { TriggerActionType.Insert, TriggerActionType.Update, TriggerActionType.Delete })
            if (Triggers(dbAlias, t, a).Count > 0) throw Translator.Unsupported(st, "MERGE into a table with triggers");
        int total = 0;
        Atomic(() =>
        {
            foreach (var sql in statements)
            {
                Query(sql, tr, out int n);
                total += n;
                if (sql.Contains("INSERT INTO", StringComparison.Ordinal) && n > 0 && t.Identity != null)
                {
                    var id = Convert.ToDecimal(ScalarValue("SELECT last_insert_rowid()", tr));
                    frame.ScopeIdentity = id; LastIdentity = id;
                }
            }
        });
        Finish(total, new(), null);
    }

    // ------------------------------------------------------------------ table variables
    void DeclareTable(DeclareTableVariableStatement dt)
    {
        var body = dt.Body;
        string name = "__ss_tv" + (++tempCounter);
        var def = TableDdl(name, body.Definition, temp: true, out var info);
        NonQuery(def);
        foreach (var ix in DdlIndexes) NonQuery(ix);
        frame.TempTables.Add(name);
        info = new TableInfo { Name = name, Database = "temp" };
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT cid, name, type, \"notnull\", dflt_value, pk FROM pragma_table_xinfo($t, 'temp')";
            cmd.Parameters.AddWithValue("$t", name);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var decl = r.IsDBNull(2) ? "" : r.GetString(2);
                bool identity = decl == "INTEGER" && r.GetInt32(5) > 0;
                info.Columns.Add(new ColumnInfo { Name = r.GetString(1), Type = identity ? SqlType.Int : SqlTypes.Parse(decl), Nullable = r.GetInt32(3) == 0, Identity = identity, Default = r.IsDBNull(4) ? null : r.GetString(4), Ordinal = r.GetInt32(0) + 1 });
            }
        }
        frame.Vars[body.VariableName.Value] = new Variable { Table = info };
    }

    void DropTemp(Frame f)
    {
        foreach (var t in f.TempTables)
            try { NonQuery($"DROP TABLE IF EXISTS temp.{Catalog.Q(t)}"); } catch (Microsoft.Data.Sqlite.SqliteException) { }
        f.TempTables.Clear();
    }
}
