// Stand-in for Microsoft SQL Server (not part of the product): EXEC of stored procedures (kept as T-SQL text in
// __ss_objects and interpreted), EXEC(N'…') and sp_executesql, and the few system procedures the code calls.
using System.Globalization;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine;

sealed class ProcArg(string? name, object? value, SqlType? type, bool isOutput)
{
    public string? Name { get; } = name;
    public object? Value { get; set; } = value;
    public SqlType? Type { get; set; } = type;
    public bool IsOutput { get; } = isOutput;
    public bool IsDefault { get; init; }
}

sealed partial class Session
{
    void Execute(ExecuteStatement ex)
    {
        var spec = ex.ExecuteSpecification;
        if (spec.LinkedServer != null || spec.ExecuteContext != null) throw Translator.Unsupported(ex, "EXEC AT / EXEC AS");
        switch (spec.ExecutableEntity)
        {
            case ExecutableStringList sl:
                {
                    var text = string.Concat(sl.Strings.Select(s => Convert.ToString(SqlTypes.FromStorage(Evaluate(s, SqlType.NVarCharMax), SqlType.NVarCharMax), CultureInfo.InvariantCulture)));
                    RunDynamic(text, new());
                    return;
                }
            case ExecutableProcedureReference pr:
                {
                    if (pr.ProcedureReference.ProcedureVariable != null) throw Translator.Unsupported(ex, "EXEC of a procedure named by a variable");
                    var name = pr.ProcedureReference.ProcedureReference.Name;
                    var args = new List<ProcArg>();
                    var outTargets = new List<(int Index, string Var)>();
                    foreach (var p in pr.Parameters)
                    {
                        string? pname = p.Variable?.Name;
                        if (p.ParameterValue is DefaultLiteral) { args.Add(new ProcArg(pname, null, null, false) { IsDefault = true }); continue; }
                        if (p.IsOutput && p.ParameterValue is VariableReference vr)
                        {
                            var v = GetVariable(vr.Name) ?? throw new SqlError(137, $"Must declare the scalar variable \"{vr.Name}\".") { AbortsBatch = true };
                            outTargets.Add((args.Count, vr.Name));
                            args.Add(new ProcArg(pname, v.Value, v.Type, true));
                            continue;
                        }
                        var tr = new Translator(this);
                        var x = tr.Scalar(p.ParameterValue, new Scope(null));
                        args.Add(new ProcArg(pname, ScalarValue("SELECT " + x.Sql, tr), x.Type, p.IsOutput));
                    }
                    int status = CallProcedure(Translator.Name(name), args, name);
                    foreach (var (i, var) in outTargets)
                    {
                        var v = GetVariable(var)!;
                        v.Value = v.Type == null ? args[i].Value : SqlTypes.Convert_(args[i].Value, args[i].Type, v.Type);
                    }
                    if (spec.Variable != null)
                    {
                        var rv = GetVariable(spec.Variable.Name) ?? throw new SqlError(137, $"Must declare the scalar variable \"{spec.Variable.Name}\".") { AbortsBatch = true };
                        rv.Value = (long)status;
                    }
                    return;
                }
        }
        throw Translator.Unsupported(ex, "this EXEC");
    }

    /// <summary>Dynamic SQL: its own level with its own variables (the parameters given).</summary>
    void RunDynamic(string text, Dictionary<string, Variable> vars)
    {
        var script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(text), out var errs);
        if (errs.Count > 0)
            throw new SqlError(102, $"Incorrect syntax near '{Near(text, errs[0])}'. ({errs[0].Message})") { Line = errs[0].Line };
        RunNested(script.Batches.SelectMany(b => b.Statements).ToList(), frame.Procedure, f => { foreach (var kv in vars) f.Vars[kv.Key] = kv.Value; }, text);
    }

    /// <summary>Runs statements one level down (procedure, trigger, dynamic SQL). Returns RETURN's value.</summary>
    int RunNested(IList<TSqlStatement> statements, string? procedure, Action<Frame> setup, string text)
    {
        var saved = frame;
        var (savedNocount, savedXactAbort) = (nocount, xactAbort);
        frame = new Frame { Procedure = procedure, TryDepth = saved.TryDepth > 0 ? 1 : 0 };
        setup(frame);
        try
        {
            RunList(statements, text);
            return 0;
        }
        catch (ReturnSignal r) { return r.Value ?? 0; }
        finally
        {
            DropTemp(frame);
            frame = saved;
            (nocount, xactAbort) = (savedNocount, savedXactAbort);
        }
    }

    /// <summary>Calls a stored procedure (a kept one or a system procedure) with positional/named arguments.</summary>
    int CallProcedure(string name, List<ProcArg> args, SchemaObjectName? so)
    {
        string baseName = so?.BaseIdentifier.Value ?? name.Split('.')[^1].Trim('[', ']');
        string? db = so?.DatabaseIdentifier?.Value;
        switch (baseName.ToLowerInvariant())
        {
            case "sp_executesql": return SpExecuteSql(args);
            // In this stub, sp_getapplock and sp_releaseapplock take and release no lock and
            // always return 0, unlike SQL Server, which grants, waits for or refuses an
            // application lock and reports which of these happened.
            case "sp_getapplock": case "sp_releaseapplock": return 0;
            case "sp_tablecollations_100": case "sp_tablecollations_90": case "sp_tablecollations": SpTableCollations(args); return 0;
            case "sp_msforeachtable": SpForEachTable(args); return 0;
            case "sp_rename": SpRename(args); return 0;
            // In this stub, sp_set_session_context stores nothing, so SESSION_CONTEXT cannot read
            // the value back, unlike SQL Server, which keeps the key and value for the session.
            case "sp_set_session_context": return 0;
        }
        string alias = "main", dbName = Database;
        if (db != null && !db.Equals(Database, StringComparison.OrdinalIgnoreCase))
        {
            if (!engine.TryGetDatabase(db, out dbName)) throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
            // In this stub, a procedure named with another database is refused, unlike SQL Server,
            // which runs procedures in other databases.
            if (!dbName.Equals(Database, StringComparison.OrdinalIgnoreCase)) throw Translator.Unsupported(so!, "EXEC of a procedure in another database");
        }
        var def = CatalogOf(dbName).Object(conn, alias, baseName, "P") ?? throw new SqlError(2812, $"Could not find stored procedure '{baseName}'.");
        var body = ProcedureDef(def);
        var ps = body.Parameters;
        var bound = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        var outMap = new List<(ProcArg Arg, string Param)>();
        int pos = 0;
        foreach (var a in args)
        {
            ProcedureParameter? p;
            if (a.Name != null)
            {
                p = ps.FirstOrDefault(x => x.VariableName.Value.Equals(a.Name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new SqlError(8145, $"{a.Name} is not a parameter for procedure {baseName}.");
            }
            else
            {
                if (pos >= ps.Count) throw new SqlError(8144, $"Procedure or function {baseName} has too many arguments specified.");
                p = ps[pos++];
            }
            if (a.IsDefault) continue;
            var t = Translator.DataType(p.DataType);
            bound[p.VariableName.Value] = new Variable { Type = t, Value = a.Value == null ? null : Fit(SqlTypes.Convert_(a.Value, a.Type, t), t) };
            // In this stub, OUTPUT on an argument whose parameter is not OUTPUT is silently
            // ignored, unlike SQL Server, which raises error 8162.
            if (a.IsOutput && p.Modifier == ParameterModifier.Output) outMap.Add((a, p.VariableName.Value));
        }
        foreach (var p in ps.Where(p => !bound.ContainsKey(p.VariableName.Value)))
        {
            var t = Translator.DataType(p.DataType);
            if (p.Value == null && p.Modifier != ParameterModifier.Output)
                throw new SqlError(201, $"Procedure or function '{baseName}' expects parameter '{p.VariableName.Value}', which was not supplied.");
            bound[p.VariableName.Value] = new Variable { Type = t, Value = p.Value == null ? null : Evaluate(p.Value, t) };
        }
        int status = RunNested(body.StatementList?.Statements ?? (IList<TSqlStatement>)new List<TSqlStatement>(), def.Name, f => { foreach (var kv in bound) f.Vars[kv.Key] = kv.Value; }, def.Definition);
        foreach (var (a, param) in outMap)
        {
            a.Value = bound[param].Value;
            a.Type = bound[param].Type;
        }
        return status;
    }

    readonly Dictionary<string, ProcedureStatementBody> procCache = new();

    ProcedureStatementBody ProcedureDef(ObjectDef o)
    {
        if (procCache.TryGetValue(o.Definition, out var d)) return d;
        var script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(o.Definition), out var errs);
        if (errs.Count > 0) throw new SqlError(40000, $"The stored definition of procedure '{o.Name}' cannot be read: {errs[0].Message}");
        d = (ProcedureStatementBody)script.Batches[0].Statements[0];
        return procCache[o.Definition] = d;
    }

    int SpExecuteSql(List<ProcArg> args)
    {
        if (args.Count == 0) throw new SqlError(201, "Procedure or function 'sp_executesql' expects parameter '@statement', which was not supplied.");
        string text = Convert.ToString(args[0].Value, CultureInfo.InvariantCulture) ?? "";
        var vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        var outMap = new List<(ProcArg, string)>();
        if (args.Count > 1 && args[1].Value is string decl && decl.Trim().Length > 0)
        {
            var script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader($"CREATE PROCEDURE __p {decl} AS RETURN"), out var errs);
            if (errs.Count > 0) throw new SqlError(102, $"Incorrect syntax near the parameter list of sp_executesql: {errs[0].Message}");
            var ps = ((ProcedureStatementBody)script.Batches[0].Statements[0]).Parameters;
            int pos = 0;
            foreach (var p in ps) vars[p.VariableName.Value] = new Variable { Type = Translator.DataType(p.DataType) };
            foreach (var a in args.Skip(2))
            {
                var p = a.Name != null ? ps.FirstOrDefault(x => x.VariableName.Value.Equals(a.Name, StringComparison.OrdinalIgnoreCase)) : pos < ps.Count ? ps[pos++] : null;
                if (p == null) throw new SqlError(8145, $"{a.Name} is not a parameter for procedure sp_executesql.");
                var v = vars[p.VariableName.Value];
                v.Value = SqlTypes.Convert_(a.Value, a.Type, v.Type!);
                if (a.IsOutput) outMap.Add((a, p.VariableName.Value));
            }
        }
        RunDynamic(text, vars);
        foreach (var (a, n) in outMap) { a.Value = vars[n].Value; a.Type = vars[n].Type; }
        return 0;
    }

    void SpTableCollations(List<ProcArg> args)
    {
        string name = Convert.ToString(args.FirstOrDefault()?.Value, CultureInfo.InvariantCulture) ?? "";
        var so = new TSql160Parser(false).ParseSchemaObjectName(new StringReader(name), out var errs);
        var (_, t, _) = ResolveTable(null, errs.Count == 0 ? so.BaseIdentifier.Value : name);
        if (t == null) throw new SqlError(208, $"Invalid object name '{name}'.");
        // In this stub, every string column reports the same fixed collation and every other
        // column reports null, unlike SQL Server, which reports each column's own collation.
        var cols = new List<Col> { new("colid", SqlType.Int), new("name", SqlTypes.SysName), new("tds_collation", new SqlType(SqlTypeKind.Binary, 5)), new("collation", SqlTypes.SysName) };
        var rows = t.Columns.Select(c => new object?[]
        {
            (long)c.Ordinal, c.Name,
            c.Type.IsString() ? new byte[] { 0x1A, 0x04, 0xD0, 0x00, 0x00 } : null,
            c.Type.IsString() ? "Croatian_CI_AS" : null,
        }).ToList();
        SendRows(cols, rows);
    }

    void SpForEachTable(List<ProcArg> args)
    {
        // In this stub, sp_MSforeachtable reads only its first argument and ignores any further
        // commands or filters; SQL Server's version also accepts them.
        string cmd = Convert.ToString(args.FirstOrDefault()?.Value, CultureInfo.InvariantCulture) ?? "";
        var tables = new List<string>();
        using (var c = conn.CreateCommand())
        {
            c.CommandText = "SELECT name FROM main.sqlite_master WHERE type='table' AND name NOT LIKE '\\_\\_ss%' ESCAPE '\\' AND name NOT LIKE 'sqlite%' ORDER BY name";
            using var r = c.ExecuteReader();
            while (r.Read()) tables.Add(r.GetString(0));
        }
        // In this stub, each table is always qualified with dbo, unlike SQL Server, which uses
        // each table's own schema.
        foreach (var t in tables) RunDynamic(cmd.Replace("?", "[dbo].[" + t + "]"), new());
    }

    void SpRename(List<ProcArg> args)
    {
        string from = Convert.ToString(args.ElementAtOrDefault(0)?.Value, CultureInfo.InvariantCulture) ?? "";
        string to = Convert.ToString(args.ElementAtOrDefault(1)?.Value, CultureInfo.InvariantCulture) ?? "";
        string kind = Convert.ToString(args.ElementAtOrDefault(2)?.Value, CultureInfo.InvariantCulture) ?? "";
        var parts = from.Split('.').Select(p => p.Trim('[', ']')).ToList();
        // In this stub, any @objtype other than COLUMN renames a table, unlike SQL Server, which
        // also renames indexes, statistics, user data types and databases according to @objtype.
        if (kind.Equals("COLUMN", StringComparison.OrdinalIgnoreCase))
        {
            var (alias, t, _) = ResolveTable(null, parts[^2]);
            if (t == null) throw new SqlError(15248, $"Either the parameter @objname is ambiguous or the claimed @objtype (COLUMN) is wrong.");
            NonQuery($"ALTER TABLE {Catalog.Q(alias)}.{Catalog.Q(t.Name)} RENAME COLUMN {Catalog.Q(parts[^1])} TO {Catalog.Q(to)}");
        }
        else
        {
            var (alias, t, _) = ResolveTable(null, parts[^1]);
            if (t == null) throw new SqlError(15248, "Either the parameter @objname is ambiguous or the claimed @objtype (OBJECT) is wrong.");
            NonQuery($"ALTER TABLE {Catalog.Q(alias)}.{Catalog.Q(t.Name)} RENAME TO {Catalog.Q(to)}");
        }
        sink.Info(15477, "Caution: Changing any part of an object name could break scripts and stored procedures.");
    }
}
