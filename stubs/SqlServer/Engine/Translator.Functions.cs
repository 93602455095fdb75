// Stand-in for Microsoft SQL Server (not part of the product): built-in T-SQL functions, translated to SQLite
// built-ins or to the engine's own SQLite functions (Functions.cs), each with its SQL Server result type.
using System.Globalization;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine;

sealed partial class Translator
{
    /// <summary>
    /// Function picks its translation by the upper-cased name. Calls with OVER go to Window. For
    /// aggregates, Window clears OverClause, runs Function again, and splices the OVER text right
    /// after the aggregate's closing parenthesis. Where DB_ID, OBJECT_ID and COL_LENGTH get
    /// constant arguments through Const, they are answered while translating rather than by SQLite
    /// functions.
    /// </summary>
    static readonly HashSet<string> DateParts = new(StringComparer.OrdinalIgnoreCase)
    {
        "year", "yy", "yyyy", "quarter", "qq", "q", "month", "mm", "m", "dayofyear", "dy", "y", "day", "dd", "d", "week", "wk", "ww",
        "weekday", "dw", "w", "hour", "hh", "minute", "mi", "n", "second", "ss", "s", "millisecond", "ms", "microsecond", "mcs", "nanosecond", "ns", "iso_week", "isowk", "isoww",
    };

    string DatePart(ScalarExpression e)
    {
        string? name = e switch
        {
            ColumnReferenceExpression c when c.MultiPartIdentifier?.Count == 1 => c.MultiPartIdentifier.Identifiers[0].Value,
            StringLiteral sl => sl.Value,
            Literal l => l.Value,
            _ => null,
        };
        if (name == null || !DateParts.Contains(name)) throw Unsupported(e, "this date part");
        return Lit(name.ToLowerInvariant());
    }

    static string TypeLit(SqlType? t) => Lit(t == null ? "" : SqlTypes.ToText(t));

    Expr Function(FunctionCall f, Scope sc)
    {
        if (f.CallTarget != null) throw Unsupported(f, "a call of a user-defined or schema-qualified function");
        if (f.WithinGroupClause != null) throw Unsupported(f, "WITHIN GROUP");
        string name = f.FunctionName.Value.ToUpperInvariant();
        var ps = f.Parameters;
        Expr P(int i) => Scalar(ps[i], sc);
        string Args() => string.Join(", ", ps.Select(p => Scalar(p, sc).Sql));
        if (f.OverClause != null) return Window(f, name, sc);

        switch (name)
        {
            // ---- null / conditional
            case "ISNULL":
                {
                    var a = P(0); var b = P(1);
                    var t = a.IsNullLiteral ? b.Type ?? SqlType.Int : a.Type;
                    return new Expr($"ifnull({a.Sql}, {ConvertTo(b, t)})", t);
                }
            // ---- aggregates
            case "COUNT":
            case "COUNT_BIG":
                {
                    var t = name == "COUNT" ? SqlType.Int : SqlType.BigInt;
                    string distinct = f.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "";
                    if (ps.Count == 1 && ps[0] is ColumnReferenceExpression { ColumnType: ColumnType.Wildcard }) return new Expr("count(*)", t);
                    var x = P(0);
                    return new Expr($"count({distinct}{x.Sql}{(distinct.Length > 0 && x.Type.IsString() ? " COLLATE CI" : "")})", t);
                }
            case "SUM":
            case "AVG":
                {
                    var x = P(0);
                    string distinct = f.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "";
                    var t = name == "SUM" ? SqlTypes.SumType(x.Type) : SqlTypes.AvgType(x.Type);
                    string sql = name == "SUM" ? $"sum({distinct}{x.Sql})" : t.IsInteger() ? $"CAST(avg({distinct}{x.Sql}) AS INTEGER)" : $"avg({distinct}{x.Sql})";
                    if (t.IsDecimalLike()) sql = $"ss_round({sql}, {SqlTypes.Scale(t!)})";
                    return new Expr(sql, t);
                }
            case "MIN":
            case "MAX":
                {
                    var x = P(0);
                    return new Expr($"{name.ToLowerInvariant()}({x.Sql}{(x.Type.IsString() ? " COLLATE CI" : "")})", x.Type);
                }
            case "STRING_AGG":
                {
                    var x = P(0);
                    return new Expr($"group_concat({ToText(x)}, {P(1).Sql})", new SqlType(x.Type.IsUnicode() ? SqlTypeKind.NVarChar : SqlTypeKind.VarChar, -1));
                }
            // STDEV and VAR throw here, whereas SQL Server computes them.
            case "STDEV": case "VAR": throw Unsupported(f, "the aggregate " + name);

            // ---- date and time
            case "GETDATE": return new Expr("ss_now(0)", SqlType.DateTime);
            case "GETUTCDATE": return new Expr("ss_now(3)", SqlType.DateTime);
            case "SYSDATETIME": return new Expr("ss_now(1)", SqlTypes.DateTime2);
            case "SYSUTCDATETIME": return new Expr("ss_now(2)", SqlTypes.DateTime2);
            case "SYSDATETIMEOFFSET": return new Expr("ss_now(4)", new SqlType(SqlTypeKind.DateTimeOffset, 0, 0, 7));
            case "DATEADD":
                {
                    var d = P(2);
                    var t = d.Type.IsDateTime() ? d.Type : SqlType.DateTime;
                    return new Expr($"ss_dateadd({DatePart(ps[0])}, {P(1).Sql}, {d.Sql}, {TypeLit(t)})", t);
                }
            case "DATEDIFF":
            case "DATEDIFF_BIG":
                return new Expr($"ss_datediff({DatePart(ps[0])}, {P(1).Sql}, {P(2).Sql})", name == "DATEDIFF" ? SqlType.Int : SqlType.BigInt);
            case "DATEPART": return new Expr($"ss_datepart({DatePart(ps[0])}, {P(1).Sql})", SqlType.Int);
            case "DATENAME": return new Expr($"ss_datename({DatePart(ps[0])}, {P(1).Sql})", SqlType.NVarChar(30));
            case "YEAR": case "MONTH": case "DAY": return new Expr($"ss_datepart('{name.ToLowerInvariant()}', {P(0).Sql})", SqlType.Int);
            case "DATEFROMPARTS": return new Expr($"ss_datefromparts({Args()})", SqlTypes.Date);
            case "EOMONTH": return new Expr($"ss_eomonth({Args()})", SqlTypes.Date);
            case "ISDATE": return new Expr($"ss_isdate({P(0).Sql})", SqlType.Int);

            // ---- strings
            case "LTRIM": case "RTRIM": case "TRIM":
                {
                    if (ps.Count > 1 || f.TrimOptions != null) throw Unsupported(f, name + " with characters or options");
                    var x = P(0);
                    var t = x.Type.IsString() ? new SqlType(x.Type!.IsUnicode() ? SqlTypeKind.NVarChar : SqlTypeKind.VarChar, x.Type.Length) : new SqlType(SqlTypeKind.VarChar, 8000);
                    return new Expr($"{name.ToLowerInvariant()}({ToText(x)}, ' ')", t);
                }
            case "LEFT": return StringFn("ss_left", ps, sc, true);
            case "RIGHT": return StringFn("ss_right", ps, sc, true);
            case "SUBSTRING": return StringFn("ss_substring", ps, sc, true);
            case "UPPER": return StringFn("ss_upper", ps, sc, true);
            case "LOWER": return StringFn("ss_lower", ps, sc, true);
            case "REVERSE": return StringFn("ss_reverse", ps, sc, true);
            case "REPLACE": return StringFn("ss_replace", ps, sc, false);
            case "STUFF": return StringFn("ss_stuff", ps, sc, false);
            case "REPLICATE": return StringFn("ss_replicate", ps, sc, false);
            case "SPACE": return new Expr($"ss_replicate(' ', {P(0).Sql})", new SqlType(SqlTypeKind.VarChar, 8000));
            case "CHAR": return new Expr($"char({P(0).Sql})", new SqlType(SqlTypeKind.Char, 1));
            case "NCHAR": return new Expr($"char({P(0).Sql})", new SqlType(SqlTypeKind.NChar, 1));
            // ASCII and UNICODE both give the Unicode code point here; in SQL Server, ASCII of a
            // non-ASCII character gives its code in the collation's code page.
            case "ASCII": case "UNICODE": return new Expr($"unicode({P(0).Sql})", SqlType.Int);
            case "CONCAT":
                {
                    var xs = ps.Select(p => Scalar(p, sc)).ToList();
                    bool uni = xs.Any(x => x.Type.IsUnicode());
                    int len = xs.Sum(x => x.Type == null ? 0 : x.Type.IsString() || x.Type.IsBinary() ? (x.Type.Length < 0 ? 100000 : x.Type.Length) : 30);
                    return new Expr($"({string.Join(" || ", xs.Select(x => $"ifnull({ToText(x)}, '')"))})", new SqlType(uni ? SqlTypeKind.NVarChar : SqlTypeKind.VarChar, len > (uni ? 4000 : 8000) ? -1 : Math.Max(1, len)));
                }
            case "CONCAT_WS":
                {
                    var xs = ps.Select(p => Scalar(p, sc)).ToList();
                    return new Expr($"ss_concat_ws({string.Join(", ", xs.Select(ToText))})", new SqlType(xs.Any(x => x.Type.IsUnicode()) ? SqlTypeKind.NVarChar : SqlTypeKind.VarChar, -1));
                }
            case "LEN": return new Expr($"ss_len({ToText(P(0))})", SqlType.Int);
            case "DATALENGTH": { var x = P(0); return new Expr($"ss_datalength({x.Sql}, {(x.Type.IsUnicode() ? 1 : 0)})", SqlType.Int); }
            case "CHARINDEX": return new Expr($"ss_charindex({Args()})", SqlType.Int);
            case "PATINDEX": return new Expr($"ss_patindex({Args()})", SqlType.Int);
            case "STR": return new Expr($"ss_str({Args()})", new SqlType(SqlTypeKind.VarChar, 10));
            case "FORMAT":
                {
                    var x = P(0);
                    return new Expr($"ss_format({x.Sql}, {P(1).Sql}, {(ps.Count > 2 ? P(2).Sql : "NULL")}, {TypeLit(x.Type)})", SqlType.NVarChar(4000));
                }
            // Only the first argument is used: the optional quote character is ignored and
            // brackets are always used, unlike SQL Server. Input over 128 characters is not turned
            // into NULL here.
            case "QUOTENAME": return new Expr($"('[' || replace({P(0).Sql}, ']', ']]') || ']')", SqlTypes.SysName);

            // ---- numbers
            case "ROUND":
                {
                    var x = P(0);
                    var t = x.Type ?? SqlType.Float;
                    if (t.IsString()) t = SqlType.Float;
                    return new Expr($"ss_round({x.Sql}, {P(1).Sql}{(ps.Count > 2 ? ", " + P(2).Sql : "")})", t);
                }
            case "ABS": { var x = P(0); return new Expr($"abs({x.Sql})", x.Type ?? SqlType.Int); }
            case "SIGN": { var x = P(0); return new Expr($"sign({x.Sql})", x.Type ?? SqlType.Int); }
            case "FLOOR": case "CEILING":
                {
                    var x = P(0);
                    var t = x.Type?.Kind == SqlTypeKind.Decimal ? SqlType.Decimal(x.Type.Precision, 0) : x.Type ?? SqlType.Float;
                    return new Expr($"ss_{name.ToLowerInvariant()}({x.Sql})", t);
                }
            case "SQRT": case "EXP": case "LOG": case "LOG10": case "SIN": case "COS": case "TAN": case "ATAN": case "ASIN": case "ACOS":
                return new Expr($"ss_math('{name.ToLowerInvariant()}', {Args()})", SqlType.Float);
            case "POWER": { var x = P(0); return new Expr($"ss_math('power', {x.Sql}, {P(1).Sql})", x.Type.IsInteger() ? x.Type : x.Type?.Kind == SqlTypeKind.Decimal ? SqlType.Decimal(38, x.Type.Scale) : SqlType.Float); }
            case "PI": return new Expr("3.141592653589793", SqlType.Float);
            // Any seed argument is ignored, so RAND(seed) does not repeat its value as it does in
            // SQL Server.
            case "RAND": return new Expr("((random() & 9007199254740991) / 9007199254740992.0)", SqlType.Float);
            case "ISNUMERIC": return new Expr($"ss_isnumeric({P(0).Sql})", SqlType.Int);
            case "NEWID": return new Expr("ss_newid()", SqlTypes.Guid);
            // CHECKSUM and BINARY_CHECKSUM share one function here, whereas in SQL Server
            // BINARY_CHECKSUM tells apart strings that differ only in case.
            case "CHECKSUM": case "BINARY_CHECKSUM": return new Expr($"ss_checksum({Args()})", SqlType.Int);

            // ---- metadata and session
            case "DB_NAME":
                return ps.Count == 0 ? new Expr(Lit(s.Database), SqlType.NVarChar(128)) : new Expr($"ss_dbname({P(0).Sql})", SqlType.NVarChar(128));
            case "DB_ID":
                if (ps.Count == 0) return new Expr(s.Engine.DatabaseId(s.Database)!.Value.ToString(CultureInfo.InvariantCulture), SqlTypes.SmallInt);
                if (Const(ps[0], out var dbn)) return new Expr(dbn == null ? "NULL" : s.Engine.DatabaseId(dbn)?.ToString(CultureInfo.InvariantCulture) ?? "NULL", SqlTypes.SmallInt);
                return new Expr($"ss_dbid({P(0).Sql})", SqlTypes.SmallInt);
            case "OBJECT_ID":
                if (Const(ps[0], out var on) && (ps.Count == 1 || Const(ps[1], out _)))
                {
                    string? ot = null; if (ps.Count > 1) Const(ps[1], out ot);
                    return new Expr(on == null ? "NULL" : s.ObjectIdOf(on, ot, mayAttach: true)?.ToString(CultureInfo.InvariantCulture) ?? "NULL", SqlType.Int);
                }
                return new Expr($"ss_objectid({P(0).Sql}, {(ps.Count > 1 ? P(1).Sql : "NULL")})", SqlType.Int);
            // Only the object id is passed; the optional database id that SQL Server accepts is
            // ignored.
            case "OBJECT_NAME": return new Expr($"ss_objectname({P(0).Sql})", SqlTypes.SysName);
            case "COL_LENGTH":
                if (Const(ps[0], out var ct) && Const(ps[1], out var cc))
                    return new Expr(ct == null || cc == null ? "NULL" : s.ColLength(ct, cc, mayAttach: true)?.ToString(CultureInfo.InvariantCulture) ?? "NULL", SqlTypes.SmallInt);
                return new Expr($"ss_collength({P(0).Sql}, {P(1).Sql})", SqlTypes.SmallInt);
            case "COLUMNPROPERTY": return new Expr($"ss_columnproperty({Args()})", SqlType.Int);
            case "OBJECTPROPERTY": return new Expr($"ss_objectproperty({Args()})", SqlType.Int);
            case "INDEXPROPERTY": throw Unsupported(f, name);
            case "TYPE_NAME": return new Expr($"ss_typename({P(0).Sql})", SqlTypes.SysName);
            case "TYPE_ID": return new Expr($"ss_typeid({P(0).Sql})", SqlType.Int);
            // Only dbo (1) and sys (4) are known here; other schemas give NULL, unlike SQL Server.
            case "SCHEMA_ID": return new Expr(ps.Count == 0 ? "1" : $"(CASE WHEN {P(0).Sql} = 'dbo' COLLATE CI THEN 1 WHEN {P(0).Sql} = 'sys' COLLATE CI THEN 4 END)", SqlType.Int);
            case "SCHEMA_NAME": return new Expr(ps.Count == 0 ? "'dbo'" : $"(CASE {P(0).Sql} WHEN 1 THEN 'dbo' WHEN 4 THEN 'sys' END)", SqlTypes.SysName);
            case "SCOPE_IDENTITY": return new Expr(s.ScopeIdentity?.ToString(CultureInfo.InvariantCulture) ?? "NULL", SqlTypes.Numeric38);
            case "IDENT_CURRENT": return new Expr($"ss_identcurrent({P(0).Sql})", SqlTypes.Numeric38);
            case "ORIGINAL_LOGIN": case "SUSER_SNAME": case "SUSER_NAME": case "USER_NAME": case "CURRENT_USER": case "SYSTEM_USER": case "SESSION_USER":
                // USER_NAME always gives dbo here and ignores any user id argument, which in SQL
                // Server selects that user's name.
                return new Expr(Lit(name is "USER_NAME" ? "dbo" : s.Login), SqlTypes.SysName);
            case "HOST_NAME": return new Expr(Lit(s.HostName), SqlType.NVarChar(128));
            case "APP_NAME": return new Expr(Lit(s.AppName), SqlType.NVarChar(128));
            // Only 0 or 1 is returned here; SQL Server also returns -1 for a transaction that
            // cannot be committed.
            case "XACT_STATE": return new Expr(s.TranCount > 0 ? "1" : "0", SqlTypes.SmallInt);
            case "ERROR_MESSAGE": return new Expr(s.CurrentError == null ? "NULL" : Lit(s.CurrentError.Message), SqlType.NVarChar(4000));
            case "ERROR_NUMBER": return new Expr(s.CurrentError?.Number.ToString(CultureInfo.InvariantCulture) ?? "NULL", SqlType.Int);
            case "ERROR_SEVERITY": return new Expr(s.CurrentError?.Severity.ToString(CultureInfo.InvariantCulture) ?? "NULL", SqlType.Int);
            case "ERROR_STATE": return new Expr(s.CurrentError?.State.ToString(CultureInfo.InvariantCulture) ?? "NULL", SqlType.Int);
            case "ERROR_LINE": return new Expr(s.CurrentError?.Line.ToString(CultureInfo.InvariantCulture) ?? "NULL", SqlType.Int);
            case "ERROR_PROCEDURE": return new Expr(s.CurrentError?.Procedure == null ? "NULL" : Lit(s.CurrentError.Procedure), SqlType.NVarChar(128));
            case "SERVERPROPERTY": return new Expr($"ss_serverproperty({P(0).Sql})", new SqlType(SqlTypeKind.NVarChar, 128));
            case "DATABASEPROPERTYEX": return new Expr($"ss_databaseproperty({Args()})", new SqlType(SqlTypeKind.NVarChar, 128));
            // Always 1 here, whatever the arguments, whereas SQL Server checks the actual
            // permission.
            case "HAS_PERMS_BY_NAME": return new Expr("1", SqlType.Int);
            // Always 1 here, whereas SQL Server checks actual role membership.
            case "IS_MEMBER": case "IS_SRVROLEMEMBER": return new Expr("1", SqlType.Int);
            case "CHOOSE":
                {
                    var xs = ps.Skip(1).Select(p => Scalar(p, sc)).ToList();
                    var t = xs.Aggregate((SqlType?)null, (a, x) => SqlTypes.Combine(a, x.Type));
                    var sb = new StringBuilder($"(CASE {P(0).Sql}");
                    for (int i = 0; i < xs.Count; i++) sb.Append($" WHEN {i + 1} THEN {ConvertTo(xs[i], t)}");
                    return new Expr(sb.Append(" END)").ToString(), t);
                }
            case "GREATEST": case "LEAST":
                {
                    var xs = ps.Select(p => Scalar(p, sc)).ToList();
                    var t = xs.Aggregate((SqlType?)null, (a, x) => SqlTypes.Combine(a, x.Type));
                    return new Expr($"{(name == "GREATEST" ? "max" : "min")}({string.Join(", ", xs.Select(x => ConvertTo(x, t)))})", t);
                }
        }
        throw Unsupported(f, "the function " + name);
    }

    /// <summary>A string literal or a variable's current value (metadata functions are answered while translating).</summary>
    bool Const(ScalarExpression e, out string? value)
    {
        value = null;
        while (e is ParenthesisExpression p) e = p.Expression;
        switch (e)
        {
            case StringLiteral sl: value = sl.Value; return true;
            case NullLiteral: return true;
            case VariableReference vr when s.GetVariable(vr.Name) is { Table: null } v:
                value = v.Value == null ? null : SqlTypes.ToText(v.Value, v.Type); return true;
        }
        return false;
    }

    Expr Window(FunctionCall f, string name, Scope sc)
    {
        var over = f.OverClause;
        var sb = new StringBuilder(" OVER (");
        if (over.Partitions.Count > 0) sb.Append("PARTITION BY ").Append(string.Join(", ", over.Partitions.Select(p => Scalar(p, sc).Sql)));
        if (over.OrderByClause != null) sb.Append(over.Partitions.Count > 0 ? " " : "").Append(OrderBy(over.OrderByClause, sc));
        if (over.WindowFrameClause is { } wf)
        {
            sb.Append(wf.WindowFrameType == WindowFrameType.Rows ? " ROWS " : " RANGE ");
            string Delim(WindowDelimiter d) => d.WindowDelimiterType switch
            {
                WindowDelimiterType.UnboundedPreceding => "UNBOUNDED PRECEDING", WindowDelimiterType.UnboundedFollowing => "UNBOUNDED FOLLOWING",
                WindowDelimiterType.CurrentRow => "CURRENT ROW", WindowDelimiterType.ValuePreceding => Scalar(d.OffsetValue, sc).Sql + " PRECEDING",
                _ => Scalar(d.OffsetValue, sc).Sql + " FOLLOWING",
            };
            sb.Append(wf.Bottom == null ? Delim(wf.Top) : $"BETWEEN {Delim(wf.Top)} AND {Delim(wf.Bottom)}");
        }
        string ov = sb.Append(')').ToString();
        switch (name)
        {
            case "ROW_NUMBER": case "RANK": case "DENSE_RANK": return new Expr(name.ToLowerInvariant() + "()" + ov, SqlType.BigInt);
            case "NTILE": return new Expr($"ntile({Scalar(f.Parameters[0], sc).Sql}){ov}", SqlType.BigInt);
            case "LAG": case "LEAD": case "FIRST_VALUE": case "LAST_VALUE":
                {
                    var x = Scalar(f.Parameters[0], sc);
                    return new Expr($"{name.ToLowerInvariant()}({string.Join(", ", f.Parameters.Select(p => Scalar(p, sc).Sql))}){ov}", x.Type);
                }
            case "COUNT": case "COUNT_BIG": case "SUM": case "AVG": case "MIN": case "MAX":
                {
                    var saved = f.OverClause; f.OverClause = null;
                    try
                    {
                        var agg = Function(f, sc);
                        // put OVER right after the aggregate call (inside any rounding wrapper)
                        string sql = agg.Sql;
                        int at = sql.IndexOf(name == "COUNT_BIG" ? "count(" : name.ToLowerInvariant() + "(", StringComparison.Ordinal);
                        int depth = 0, end = -1;
                        for (int i = sql.IndexOf('(', at); i < sql.Length; i++)
                        {
                            if (sql[i] == '(') depth++;
                            else if (sql[i] == ')' && --depth == 0) { end = i; break; }
                        }
                        return agg with { Sql = sql[..(end + 1)] + ov + sql[(end + 1)..] };
                    }
                    finally { f.OverClause = saved; }
                }
        }
        throw Unsupported(f, "the window function " + name);
    }
}
