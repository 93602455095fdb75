// Stand-in for Microsoft SQL Server (not part of the product): translates T-SQL expressions and queries
// (ScriptDom trees) to SQLite SQL, working out the SQL Server type of every expression on the way so that
// results carry the types SQL Server would report.
using System.Globalization;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine;

readonly record struct Expr(string Sql, SqlType? Type, bool IsNullLiteral = false);

sealed record Col(string Name, SqlType? Type, bool Nullable = true);

/// <summary>A table-like source in a FROM clause: a table, view, derived table, CTE, table variable or APPLY.</summary>
sealed class Source
{
    public required string Alias { get; init; }
    public string? TableName { get; init; }
    public required List<Col> Cols { get; init; }
    public TableInfo? Table { get; init; }
    /// <summary>For CROSS/OUTER APPLY: the correlated query; its columns become scalar subqueries.</summary>
    public string? ApplySql { get; init; }
    public string Emit => Catalog.Q(Alias);
    public bool Matches(string name) => Alias.Equals(name, StringComparison.OrdinalIgnoreCase) || TableName != null && TableName.Equals(name, StringComparison.OrdinalIgnoreCase) && Alias.Equals(TableName, StringComparison.OrdinalIgnoreCase);
}

sealed class Scope
{
    public readonly Scope? Outer;
    public readonly List<Source> Sources = new();
    public readonly Dictionary<string, (string Sql, List<Col> Cols)> Ctes = new(StringComparer.OrdinalIgnoreCase);
    public List<Col>? SelectColumns;
    public Scope(Scope? outer) => Outer = outer;
    public (string Sql, List<Col> Cols)? Cte(string name) => Ctes.TryGetValue(name, out var c) ? c : Outer?.Cte(name);
}

sealed class Query
{
    public required string Sql { get; init; }
    public required List<Col> Columns { get; init; }
    /// <summary>True when the SQL ends in ORDER BY / LIMIT and must be wrapped to be a UNION member.</summary>
    public bool Ordered { get; init; }
}

/// <summary>Raised for T-SQL this stand-in cannot run or that SQL Server itself would reject at compile time.</summary>
sealed class TranslateException(int number, string message) : Exception(message)
{
    public int Number { get; } = number;
}

sealed partial class Translator
{
    readonly Session s;
    /// <summary>Variables the SQL refers to: lower-case T-SQL name -> SQLite parameter name.</summary>
    public readonly Dictionary<string, string> Vars = new();
    int aliasCounter;

    public Translator(Session session) => s = session;

    public static TranslateException Unsupported(TSqlFragment f, string what) =>
        new(40000, $"The SQL Server stand-in cannot run {what} (near line {f.StartLine}): {Text(f)}");

    public static string Text(TSqlFragment f)
    {
        var sb = new StringBuilder();
        for (int i = f.FirstTokenIndex; i <= f.LastTokenIndex && i >= 0 && i < f.ScriptTokenStream.Count; i++) sb.Append(f.ScriptTokenStream[i].Text);
        var t = sb.ToString();
        return t.Length > 200 ? t[..200] + "…" : t;
    }

    public static string Lit(string s) => "'" + s.Replace("'", "''") + "'";

    string NewAlias(string prefix) => $"__{prefix}{++aliasCounter}";

    string Param(string varName)
    {
        var key = varName.ToLowerInvariant();
        if (!Vars.TryGetValue(key, out var p)) Vars[key] = p = "@p" + Vars.Count;
        return p;
    }

    // ------------------------------------------------------------------ scalar expressions
    public Expr Scalar(ScalarExpression e, Scope sc)
    {
        // Only collations whose name contains _CI_ are accepted in this stub, and any other
        // COLLATE clause is refused with error 40000, whereas SQL Server also runs case-sensitive,
        // accent-sensitive and binary collations.
        if (e is PrimaryExpression { Collation: { } coll } && !coll.Value.Contains("_CI_", StringComparison.OrdinalIgnoreCase))
            throw Unsupported(e, "the collation " + coll.Value);
        switch (e)
        {
            case ColumnReferenceExpression cr: return Column(cr, sc);
            case IntegerLiteral il:
                return long.TryParse(il.Value, out var lv) && lv is >= int.MinValue and <= int.MaxValue
                    ? new Expr(il.Value, SqlType.Int) : new Expr(il.Value, SqlType.Decimal((byte)Math.Min(38, il.Value.Length), 0));
            case NumericLiteral nl:
                {
                    var v = nl.Value; int dot = v.IndexOf('.');
                    int scale = dot < 0 ? 0 : v.Length - dot - 1, prec = Math.Max(scale, v.Replace(".", "").TrimStart('0').Length);
                    return new Expr(v.StartsWith('.') ? "0" + v : v.EndsWith('.') ? v + "0" : v, SqlType.Decimal((byte)Math.Clamp(prec, 1, 38), (byte)scale));
                }
            case RealLiteral rl: return new Expr(rl.Value, SqlType.Float);
            case MoneyLiteral ml: return new Expr(ml.Value.TrimStart('$', '€', '£'), SqlTypes.Money);
            case StringLiteral sl: return new Expr(Lit(sl.Value), SqlTypes.Literal(sl.Value, sl.IsNational));
            case NullLiteral: return new Expr("NULL", null, true);
            case BinaryLiteral bl: return new Expr("X'" + bl.Value[2..] + (bl.Value.Length % 2 == 1 ? "0" : "") + "'", new SqlType(SqlTypeKind.VarBinary, Math.Max(1, (bl.Value.Length - 2) / 2)));
            case VariableReference vr:
                {
                    var v = s.GetVariable(vr.Name) ?? throw new TranslateException(137, $"Must declare the scalar variable \"{vr.Name}\".");
                    if (v.Table != null) throw new TranslateException(137, $"Must declare the scalar variable \"{vr.Name}\".");
                    return new Expr(Param(vr.Name), v.Type);
                }
            case GlobalVariableExpression g: return Global(g);
            case ParenthesisExpression p: { var x = Scalar(p.Expression, sc); return x with { Sql = "(" + x.Sql + ")" }; }
            case UnaryExpression u:
                {
                    var x = Scalar(u.Expression, sc);
                    return u.UnaryExpressionType switch
                    {
                        UnaryExpressionType.Negative => new Expr("(-" + x.Sql + ")", x.Type ?? SqlType.Int),
                        UnaryExpressionType.Positive => x,
                        _ => new Expr("(~" + x.Sql + ")", x.Type ?? SqlType.Int),
                    };
                }
            case BinaryExpression b: return Binary(b, sc);
            case FunctionCall f: return Function(f, sc);
            case LeftFunctionCall lf: return StringFn("ss_left", lf.Parameters, sc, keepLength: true);
            case RightFunctionCall rf: return StringFn("ss_right", rf.Parameters, sc, keepLength: true);
            case CastCall c: return Cast(c.Parameter, c.DataType, null, false, sc);
            case ConvertCall c: return Cast(c.Parameter, c.DataType, c.Style, false, sc);
            case TryCastCall c: return Cast(c.Parameter, c.DataType, null, true, sc);
            case TryConvertCall c: return Cast(c.Parameter, c.DataType, c.Style, true, sc);
            case CoalesceExpression ce:
                {
                    var xs = ce.Expressions.Select(x => Scalar(x, sc)).ToList();
                    var t = xs.Aggregate((SqlType?)null, (a, x) => SqlTypes.Combine(a, x.Type));
                    return new Expr("coalesce(" + string.Join(", ", xs.Select(x => ConvertTo(x, t))) + ")", t);
                }
            case NullIfExpression ni:
                {
                    var a = Scalar(ni.FirstExpression, sc); var b = Scalar(ni.SecondExpression, sc);
                    return new Expr($"nullif({a.Sql}, {ComparableTo(b, a.Type)}{Collate(a.Type, b.Type)})", a.Type);
                }
            case IIfCall iif:
                {
                    var a = Scalar(iif.ThenExpression, sc); var b = Scalar(iif.ElseExpression, sc);
                    var t = SqlTypes.Combine(a.Type, b.Type);
                    return new Expr($"(CASE WHEN {Bool(iif.Predicate, sc)} THEN {ConvertTo(a, t)} ELSE {ConvertTo(b, t)} END)", t);
                }
            case SearchedCaseExpression sce:
                {
                    var thens = sce.WhenClauses.Select(w => (Bool(w.WhenExpression, sc), Scalar(w.ThenExpression, sc))).ToList();
                    var els = sce.ElseExpression == null ? (Expr?)null : Scalar(sce.ElseExpression, sc);
                    var t = thens.Select(x => x.Item2.Type).Append(els?.Type).Aggregate((SqlType?)null, SqlTypes.Combine);
                    var sb = new StringBuilder("(CASE");
                    foreach (var (w, th) in thens) sb.Append(" WHEN ").Append(w).Append(" THEN ").Append(ConvertTo(th, t));
                    if (els != null) sb.Append(" ELSE ").Append(ConvertTo(els.Value, t));
                    return new Expr(sb.Append(" END)").ToString(), t);
                }
            case SimpleCaseExpression sce:
                {
                    var input = Scalar(sce.InputExpression, sc);
                    var whens = sce.WhenClauses.Select(w => (Scalar(w.WhenExpression, sc), Scalar(w.ThenExpression, sc))).ToList();
                    var els = sce.ElseExpression == null ? (Expr?)null : Scalar(sce.ElseExpression, sc);
                    var t = whens.Select(x => x.Item2.Type).Append(els?.Type).Aggregate((SqlType?)null, SqlTypes.Combine);
                    var sb = new StringBuilder("(CASE ").Append(input.Sql).Append(input.Type.IsString() ? " COLLATE CI" : "");
                    foreach (var (w, th) in whens) sb.Append(" WHEN ").Append(ComparableTo(w, input.Type)).Append(" THEN ").Append(ConvertTo(th, t));
                    if (els != null) sb.Append(" ELSE ").Append(ConvertTo(els.Value, t));
                    return new Expr(sb.Append(" END)").ToString(), t);
                }
            case ScalarSubquery sq:
                {
                    var q = Select(sq.QueryExpression, sc, null);
                    if (q.Columns.Count != 1) throw new TranslateException(116, "Only one expression can be specified in the select list when the subquery is not introduced with EXISTS.");
                    if (SingleRow(sq.QueryExpression)) return new Expr("(" + q.Sql + ")", q.Columns[0].Type);
                    // SQL Server refuses a subquery used as a value that returns more than one row (error 512)
                    string c0 = Catalog.Q(q.Columns[0].Name.Length > 0 ? q.Columns[0].Name : "c0");
                    return new Expr($"(SELECT CASE WHEN count(*) > 1 THEN ss_error(512) ELSE min({c0}) END FROM ({q.Sql}))", q.Columns[0].Type);
                }
            // Every parameterless call other than CURRENT_TIMESTAMP yields the login name in this
            // stub, whereas in SQL Server CURRENT_USER, SESSION_USER and USER give the database
            // user name and only SYSTEM_USER gives the login.
            case ParameterlessCall pc:
                return pc.ParameterlessCallType == ParameterlessCallType.CurrentTimestamp
                    ? new Expr("ss_now(0)", SqlType.DateTime) : new Expr(Lit(s.Login), SqlTypes.SysName);
            case DefaultLiteral: throw new TranslateException(40000, "DEFAULT is not allowed here.");
        }
        throw Unsupported(e, "the expression " + e.GetType().Name);
    }

    static bool SingleRow(QueryExpression qe)
    {
        if (qe is QueryParenthesisExpression p) return SingleRow(p.QueryExpression);
        if (qe is not QuerySpecification qs) return false;
        if (qs.TopRowFilter?.Expression is IntegerLiteral { Value: "1" } || qs.FromClause == null) return true;
        if (qs.GroupByClause != null || qs.SelectElements.Count != 1 || qs.SelectElements[0] is not SelectScalarExpression se) return false;
        var e = se.Expression;
        while (true)
        {
            switch (e)
            {
                case ParenthesisExpression pe: e = pe.Expression; continue;
                case FunctionCall f when f.OverClause == null && f.FunctionName.Value.ToUpperInvariant() is "COUNT" or "COUNT_BIG" or "SUM" or "MAX" or "MIN" or "AVG": return true;
                case FunctionCall f when f.FunctionName.Value.ToUpperInvariant() is "ISNULL" && f.Parameters.Count > 0: e = f.Parameters[0]; continue;
                case CoalesceExpression c when c.Expressions.Count > 0: e = c.Expressions[0]; continue;
                case BinaryExpression b: e = b.FirstExpression; continue;
                case CastCall cc: e = cc.Parameter; continue;
                case ConvertCall cv: e = cv.Parameter; continue;
                default: return false;
            }
        }
    }

    Expr Global(GlobalVariableExpression g)
    {
        switch (g.Name.ToUpperInvariant())
        {
            case "@@ROWCOUNT": return new Expr(s.RowCount.ToString(CultureInfo.InvariantCulture), SqlType.Int);
            case "@@TRANCOUNT": return new Expr(s.TranCount.ToString(CultureInfo.InvariantCulture), SqlType.Int);
            case "@@IDENTITY": return new Expr(s.LastIdentity?.ToString(CultureInfo.InvariantCulture) ?? "NULL", SqlTypes.Numeric38);
            case "@@ERROR": return new Expr(s.LastError.ToString(CultureInfo.InvariantCulture), SqlType.Int);
            case "@@SPID": return new Expr(s.Spid.ToString(CultureInfo.InvariantCulture), SqlTypes.SmallInt);
            // @@VERSION is a fixed text in this stub, whereas SQL Server reports its own build and
            // the host operating system.
            case "@@VERSION": return new Expr(Lit("Microsoft SQL Server 2019 (RTM) - 15.0.2000.5 (X64) stand-in on SQLite"), SqlType.NVarChar(300));
            case "@@SERVERNAME": return new Expr(Lit(Environment.MachineName), SqlTypes.SysName);
            // @@DATEFIRST is always 7 in this stub, whereas SQL Server reports the value set by
            // SET DATEFIRST or by the session language.
            case "@@DATEFIRST": return new Expr("7", SqlTypes.TinyInt);
            // @@LANGUAGE is always us_english in this stub, whereas SQL Server follows SET
            // LANGUAGE and the login's default language.
            case "@@LANGUAGE": return new Expr("'us_english'", SqlTypes.SysName);
        }
        throw Unsupported(g, "the global variable " + g.Name);
    }

    Expr Binary(BinaryExpression b, Scope sc)
    {
        var x = Scalar(b.FirstExpression, sc); var y = Scalar(b.SecondExpression, sc);
        switch (b.BinaryExpressionType)
        {
            case BinaryExpressionType.BitwiseAnd: return new Expr($"({x.Sql} & {y.Sql})", SqlTypes.Arithmetic('&', x.Type, y.Type));
            case BinaryExpressionType.BitwiseOr: return new Expr($"({x.Sql} | {y.Sql})", SqlTypes.Arithmetic('|', x.Type, y.Type));
            case BinaryExpressionType.BitwiseXor: return new Expr($"(({x.Sql} | {y.Sql}) - ({x.Sql} & {y.Sql}))", SqlTypes.Arithmetic('^', x.Type, y.Type));
        }
        char op = b.BinaryExpressionType switch
        {
            BinaryExpressionType.Add => '+', BinaryExpressionType.Subtract => '-', BinaryExpressionType.Multiply => '*',
            BinaryExpressionType.Divide => '/', _ => '%',
        };
        var t = SqlTypes.Arithmetic(op, x.Type, y.Type);
        if (op == '+' && t.IsString())
            return new Expr($"({ToText(x)} || {ToText(y)})", t);
        if (t.IsDateTime() && op is '+' or '-')
        {
            // datetime +/- number of days
            var (d, n) = x.Type.IsDateTime() ? (x, y) : (y, x);
            if (!n.Type.IsDateTime())
                return new Expr($"ss_dateadd('day', {(op == '-' ? "-" : "")}({n.Sql}), {d.Sql}, {Lit(SqlTypes.ToText(d.Type!))})", d.Type);
            // When both operands are date/time values, this stub throws error 8117 for both + and
            // -. SQL Server, by contrast, accepts + and - between two datetime values.
            throw new TranslateException(8117, "Operand data type datetime is invalid for subtract operator.");
        }
        string xs = x.Type.IsString() ? $"ss_cast({x.Sql}, {Lit(SqlTypes.ToText(t!))}, 0, {Lit(SqlTypes.ToText(x.Type!))})" : x.Sql;
        string ys = y.Type.IsString() ? $"ss_cast({y.Sql}, {Lit(SqlTypes.ToText(t!))}, 0, {Lit(SqlTypes.ToText(y.Type!))})" : y.Sql;
        string sql = op switch
        {
            '/' => t.IsInteger() || t?.Kind == SqlTypeKind.Bit ? $"ss_idiv({xs}, {ys})" : $"ss_div({xs}, {ys})",
            '%' => $"ss_mod({xs}, {ys})",
            _ => $"({xs} {op} {ys})",
        };
        if (t.IsDecimalLike()) sql = $"ss_round({sql}, {SqlTypes.Scale(t!)})";
        return new Expr(sql, t);
    }

    /// <summary>The expression as text (for string concatenation with +).</summary>
    string ToText(Expr x) => x.Type == null || x.Type.IsString() ? x.Sql : $"ss_cast({x.Sql}, 'nvarchar(4000)', 0, {Lit(SqlTypes.ToText(x.Type))})";

    /// <summary>x converted to type t where SQL Server would convert implicitly (storage form differs).</summary>
    public string ConvertTo(Expr x, SqlType? t)
    {
        if (t == null || x.Type == null || x.IsNullLiteral) return x.Sql;
        var f = x.Type;
        if (f.Kind == t.Kind && (f.Kind != SqlTypeKind.Decimal || f.Scale <= t.Scale)) return x.Sql;
        if (f.IsString() && t.IsString()) return t.Length > 0 && (f.Length < 0 || f.Length > t.Length) && t.Kind is SqlTypeKind.VarChar or SqlTypeKind.NVarChar or SqlTypeKind.Char or SqlTypeKind.NChar ? x.Sql : x.Sql;
        if (f.IsInteger() && (t.IsInteger() || t.Kind is SqlTypeKind.Float or SqlTypeKind.Real)) return x.Sql;
        if (f.IsInteger() && t.Kind == SqlTypeKind.Decimal && SqlTypes.AsDecimal(f).p - 0 <= t.Precision - t.Scale) return x.Sql;
        if (f.Kind == SqlTypeKind.Bit && t.IsInteger()) return x.Sql;
        if (f.IsDateTime() && t.IsDateTime() && f.Kind != SqlTypeKind.Time && t.Kind is SqlTypeKind.DateTime2 or SqlTypeKind.DateTime) return x.Sql;
        if (f.IsDecimalLike() && t.Kind is SqlTypeKind.Float or SqlTypeKind.Real) return x.Sql;
        return $"ss_cast({x.Sql}, {Lit(SqlTypes.ToText(t))}, 0, {Lit(SqlTypes.ToText(f))})";
    }

    /// <summary>The other side of a comparison with an expression of type t, converted as SQL Server would.</summary>
    string ComparableTo(Expr x, SqlType? t)
    {
        if (t == null || x.Type == null) return x.Sql;
        if (t.IsDateTime() && x.Type.IsString())
        {
            if (x.Sql.StartsWith('\'') && x.Sql.EndsWith('\'') && x.Sql.IndexOf('\'', 1) == x.Sql.Length - 1)
            {
                try { return Lit((string)SqlTypes.Convert_(x.Sql[1..^1], x.Type, t.Kind == SqlTypeKind.Date ? SqlTypes.DateTime2 : t)!); }
                catch (SqlEngineException e) { throw new TranslateException(e.Number, e.Message); }
            }
            return $"ss_cast({x.Sql}, {Lit(SqlTypes.ToText(t.Kind == SqlTypeKind.Date ? SqlTypes.DateTime2 : t))}, 0, {Lit(SqlTypes.ToText(x.Type))})";
        }
        if ((t.IsNumeric() && x.Type.IsString()) || (t.Kind == SqlTypeKind.UniqueIdentifier && x.Type.IsString()))
            return $"ss_cast({x.Sql}, {Lit(SqlTypes.ToText(t.Kind == SqlTypeKind.Bit ? SqlType.Int : t.IsExactNumeric() && !t.IsInteger() ? SqlType.Decimal(38, 10) : t))}, 0, {Lit(SqlTypes.ToText(x.Type))})";
        return x.Sql;
    }

    static string Collate(SqlType? a, SqlType? b) => a.IsString() && (b == null || b.IsString()) || b.IsString() && a == null ? " COLLATE CI" : "";

    Expr Column(ColumnReferenceExpression cr, Scope sc)
    {
        if (cr.ColumnType != ColumnType.Regular || cr.MultiPartIdentifier == null)
        {
            if (cr.ColumnType is ColumnType.IdentityCol && sc.Sources.FirstOrDefault(x => x.Table?.Identity != null) is { } src)
                return new Expr(src.Emit + "." + Catalog.Q(src.Table!.Identity!.Name), src.Table.Identity.Type);
            throw Unsupported(cr, "this column reference");
        }
        var ids = cr.MultiPartIdentifier.Identifiers.Select(i => i.Value).ToList();
        string col = ids[^1];
        string? qualifier = ids.Count >= 2 ? ids[^2] : null;
        for (var scope = sc; scope != null; scope = scope.Outer)
        {
            var found = ResolveIn(scope, qualifier, col);
            if (found != null) return found.Value;
        }
        if (qualifier == null && sc.SelectColumns != null)
        {
            var alias = sc.SelectColumns.FirstOrDefault(c => c.Name.Equals(col, StringComparison.OrdinalIgnoreCase));
            if (alias != null) return new Expr(Catalog.Q(alias.Name), alias.Type);
        }
        if (qualifier != null && !AnySource(sc, qualifier))
            throw new TranslateException(4104, $"The multi-part identifier \"{string.Join(".", ids)}\" could not be bound.");
        throw new TranslateException(207, $"Invalid column name '{col}'.");
    }

    static bool AnySource(Scope? sc, string q)
    {
        for (; sc != null; sc = sc.Outer) if (sc.Sources.Any(x => x.Matches(q))) return true;
        return false;
    }

    Expr? ResolveIn(Scope scope, string? qualifier, string col)
    {
        foreach (var src in scope.Sources)
        {
            if (qualifier != null && !src.Matches(qualifier)) continue;
            var c = src.Cols.FirstOrDefault(x => x.Name.Equals(col, StringComparison.OrdinalIgnoreCase));
            if (c == null)
            {
                if (qualifier != null) throw new TranslateException(207, $"Invalid column name '{col}'.");
                continue;
            }
            // For APPLY, each column is read from only the first row of the applied query in this
            // stub. SQL Server's CROSS and OUTER APPLY instead give one output row for each row
            // the applied query returns.
            if (src.ApplySql != null) return new Expr($"(SELECT {Catalog.Q(c.Name)} FROM ({src.ApplySql}) LIMIT 1)", c.Type);
            return new Expr(src.Emit + "." + Catalog.Q(c.Name), c.Type);
        }
        return null;
    }

    Expr Cast(ScalarExpression p, DataTypeReference dt, ScalarExpression? style, bool tryCast, Scope sc)
    {
        var x = Scalar(p, sc);
        var t = DataType(dt, forCast: true);
        int st = 0;
        if (style != null)
        {
            // This stub only takes a CONVERT style written as an integer literal and refuses any
            // other style, whereas SQL Server accepts an integer expression such as a variable.
            if (style is IntegerLiteral sl) st = int.Parse(sl.Value, CultureInfo.InvariantCulture);
            else throw Unsupported(style, "a CONVERT style that is not a number");
        }
        if (x.IsNullLiteral) return new Expr("NULL", t);
        if (x.Type != null && x.Type.Equals(t) && st == 0 && !tryCast) return new Expr(x.Sql, t);
        return new Expr($"{(tryCast ? "ss_trycast" : "ss_cast")}({x.Sql}, {Lit(SqlTypes.ToText(t))}, {st}, {Lit(x.Type == null ? "" : SqlTypes.ToText(x.Type))})", t);
    }

    public static SqlType DataType(DataTypeReference dt, bool forCast = false)
    {
        string name; var args = new List<int>();
        if (dt is SqlDataTypeReference sd)
        {
            name = sd.SqlDataTypeOption.ToString();
            foreach (var a in sd.Parameters) args.Add(a is MaxLiteral || a.Value.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(a.Value, CultureInfo.InvariantCulture));
        }
        else if (dt is UserDataTypeReference ud)
        {
            name = ud.Name.BaseIdentifier.Value;
            foreach (var a in ud.Parameters) args.Add(a is MaxLiteral || a.Value.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(a.Value, CultureInfo.InvariantCulture));
        }
        else throw Unsupported(dt, "the data type");
        if (name.Equals("Numeric", StringComparison.OrdinalIgnoreCase)) name = "decimal";
        if (forCast && args.Count == 0 && name.ToLowerInvariant() is "varchar" or "nvarchar" or "char" or "nchar" or "varbinary" or "binary") args.Add(30);
        return SqlTypes.FromName(name, args.Count > 0 ? args[0] : null, args.Count > 1 ? args[1] : null)
            ?? throw new TranslateException(2715, $"Column, parameter, or variable: Cannot find data type {name}.");
    }

    Expr StringFn(string fn, IList<ScalarExpression> ps, Scope sc, bool keepLength)
    {
        var xs = ps.Select(p => Scalar(p, sc)).ToList();
        var t = xs[0].Type;
        var rt = t.IsString() ? new SqlType(t!.IsUnicode() ? SqlTypeKind.NVarChar : SqlTypeKind.VarChar, keepLength || t.Length < 0 ? t.Length : t.IsUnicode() ? 4000 : 8000) : new SqlType(SqlTypeKind.VarChar, 8000);
        return new Expr($"{fn}({string.Join(", ", xs.Select(x => x.Sql))})", rt);
    }

    // ------------------------------------------------------------------ boolean expressions
    public string Bool(BooleanExpression e, Scope sc)
    {
        switch (e)
        {
            case BooleanBinaryExpression b:
                return $"({Bool(b.FirstExpression, sc)} {(b.BinaryExpressionType == BooleanBinaryExpressionType.And ? "AND" : "OR")} {Bool(b.SecondExpression, sc)})";
            case BooleanNotExpression n: return $"(NOT {Bool(n.Expression, sc)})";
            case BooleanParenthesisExpression p: return "(" + Bool(p.Expression, sc) + ")";
            case BooleanIsNullExpression isn: return $"({Scalar(isn.Expression, sc).Sql} IS {(isn.IsNot ? "NOT " : "")}NULL)";
            case BooleanComparisonExpression c:
                {
                    var a = Scalar(c.FirstExpression, sc); var b = Scalar(c.SecondExpression, sc);
                    string op = c.ComparisonType switch
                    {
                        BooleanComparisonType.Equals => "=", BooleanComparisonType.GreaterThan => ">", BooleanComparisonType.LessThan => "<",
                        BooleanComparisonType.GreaterThanOrEqualTo => ">=", BooleanComparisonType.LessThanOrEqualTo => "<=",
                        BooleanComparisonType.NotEqualToBrackets or BooleanComparisonType.NotEqualToExclamation => "<>",
                        BooleanComparisonType.NotLessThan => ">=", BooleanComparisonType.NotGreaterThan => "<=",
                        _ => throw Unsupported(c, "the comparison " + c.ComparisonType),
                    };
                    return Compare(a, op, b);
                }
            case BooleanTernaryExpression t:
                {
                    var a = Scalar(t.FirstExpression, sc); var lo = Scalar(t.SecondExpression, sc); var hi = Scalar(t.ThirdExpression, sc);
                    var bt = SqlTypes.Combine(lo.Type, hi.Type);
                    string not = t.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween ? "NOT " : "";
                    if (a.Type.IsDateTime() || bt.IsDateTime() || a.Type.IsNumeric() && bt.IsString() || a.Type.IsString() && bt.IsNumeric())
                    {
                        var at = a.Type.IsDateTime() || a.Type.IsNumeric() ? a.Type : bt;
                        return $"({ComparableTo(a, at)} {not}BETWEEN {ComparableTo(lo, at)} AND {ComparableTo(hi, at)})";
                    }
                    return $"({a.Sql}{Collate(a.Type, bt)} {not}BETWEEN {lo.Sql} AND {hi.Sql})";
                }
            case InPredicate ip:
                {
                    var a = Scalar(ip.Expression, sc);
                    string not = ip.NotDefined ? "NOT " : "";
                    if (ip.Subquery != null)
                    {
                        var q = Select(ip.Subquery.QueryExpression, sc, null);
                        return $"({a.Sql}{Collate(a.Type, q.Columns[0].Type)} {not}IN ({q.Sql}))";
                    }
                    var vals = ip.Values.Select(v => Scalar(v, sc)).ToList();
                    var vt = vals.Aggregate((SqlType?)null, (acc, v) => SqlTypes.Combine(acc, v.Type));
                    return $"({a.Sql}{Collate(a.Type, vt)} {not}IN ({string.Join(", ", vals.Select(v => ComparableTo(v, a.Type)))}))";
                }
            case LikePredicate lp:
                {
                    var a = Scalar(lp.FirstExpression, sc); var b = Scalar(lp.SecondExpression, sc);
                    string esc = lp.EscapeExpression != null ? " ESCAPE " + Scalar(lp.EscapeExpression, sc).Sql : "";
                    return $"({ToText(a)} {(lp.NotDefined ? "NOT " : "")}LIKE {ToText(b)}{esc})";
                }
            case ExistsPredicate ex:
                {
                    var q = Select(ex.Subquery.QueryExpression, sc, null, exists: true);
                    return $"(EXISTS ({q.Sql}))";
                }
            case SubqueryComparisonPredicate scp:
                {
                    var a = Scalar(scp.Expression, sc);
                    var q = Select(scp.Subquery.QueryExpression, sc, null);
                    string op = scp.ComparisonType switch
                    {
                        BooleanComparisonType.Equals => "=", BooleanComparisonType.GreaterThan => ">", BooleanComparisonType.LessThan => "<",
                        BooleanComparisonType.GreaterThanOrEqualTo => ">=", BooleanComparisonType.LessThanOrEqualTo => "<=", _ => "<>",
                    };
                    var inner = new Expr(Catalog.Q(q.Columns[0].Name.Length > 0 ? q.Columns[0].Name : "c0"), q.Columns[0].Type);
                    string cond = Compare(a, op, inner);
                    return scp.SubqueryComparisonPredicateType == SubqueryComparisonPredicateType.All
                        ? $"(NOT EXISTS (SELECT 1 FROM ({q.Sql}) WHERE NOT ({cond})))"
                        : $"(EXISTS (SELECT 1 FROM ({q.Sql}) WHERE {cond}))";
                }
        }
        throw Unsupported(e, "the condition " + e.GetType().Name);
    }

    string Compare(Expr a, string op, Expr b)
    {
        if (a.Type.IsDateTime() && !b.Type.IsDateTime()) return $"({a.Sql} {op} {ComparableTo(b, a.Type)})";
        if (b.Type.IsDateTime() && !a.Type.IsDateTime()) return $"({ComparableTo(a, b.Type)} {op} {b.Sql})";
        if (a.Type.IsDateTime() && b.Type.IsDateTime() && (a.Type!.Kind == SqlTypeKind.Time) != (b.Type!.Kind == SqlTypeKind.Time))
            throw new TranslateException(402, "The data types time and datetime are incompatible in the comparison operator.");
        if (a.Type.IsNumeric() && b.Type.IsString()) return $"({a.Sql} {op} {ComparableTo(b, a.Type)})";
        if (b.Type.IsNumeric() && a.Type.IsString()) return $"({ComparableTo(a, b.Type)} {op} {b.Sql})";
        if (a.Type?.Kind == SqlTypeKind.UniqueIdentifier && b.Type.IsString()) return $"({a.Sql} {op} {ComparableTo(b, a.Type)})";
        if (b.Type?.Kind == SqlTypeKind.UniqueIdentifier && a.Type.IsString()) return $"({ComparableTo(a, b.Type)} {op} {b.Sql})";
        return $"({a.Sql} {op} {b.Sql}{Collate(a.Type, b.Type)})";
    }
}
