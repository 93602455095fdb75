// Stand-in for Microsoft SQL Server (not part of the product): metadata functions (OBJECT_ID, COL_LENGTH,
// OBJECT_NAME, COLUMNPROPERTY, OBJECTPROPERTY, IDENT_CURRENT) answered from the live SQLite schema.
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine;

sealed partial class Session
{
    /// <summary>Splits '[db].[schema].[name]' style names.</summary>
    static List<string> NameParts(string name)
    {
        var parts = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool br = false, dq = false;
        foreach (char ch in name.Trim())
        {
            if (br) { if (ch == ']') br = false; else cur.Append(ch); continue; }
            if (dq) { if (ch == '"') dq = false; else cur.Append(ch); continue; }
            if (ch == '[') br = true;
            else if (ch == '"') dq = true;
            else if (ch == '.') { parts.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(ch);
        }
        parts.Add(cur.ToString());
        return parts.Select(p => p.Trim()).ToList();
    }

    /// <summary>The SQLite schema alias of a database named in an object name, or null when it is not reachable now.</summary>
    string? AliasFor(string? db, bool mayAttach)
    {
        if (string.IsNullOrEmpty(db) || db.Equals(Database, StringComparison.OrdinalIgnoreCase)) return "main";
        if (!engine.TryGetDatabase(db, out var canon)) return null;
        if (canon.Equals(Database, StringComparison.OrdinalIgnoreCase)) return "main";
        if (attached.Contains(canon)) return canon;
        if (!mayAttach || tranCount > 0) throw new SqlError(40000, $"The SQL Server stand-in cannot look into database '{db}' here; refer to it by a constant name outside a transaction.");
        return Attach(canon);
    }

    public int? ObjectIdOf(string name, string? type, bool mayAttach = false)
    {
        var parts = NameParts(name);
        string obj = parts[^1];
        // A temporary-table name (starting with #) always gives null here, even as 'tempdb..#t'.
        // For that name SQL Server returns the temporary table's id.
        if (obj.Length == 0 || obj.StartsWith('#')) return null;
        var alias = AliasFor(parts.Count >= 3 ? parts[^3] : null, mayAttach);
        if (alias == null) return null;
        string q = Catalog.Q(alias);
        string? t = type?.Trim().ToUpperInvariant();
        string? found = null;
        if (Catalog.Scalar(conn, $"SELECT 1 FROM {q}.sqlite_master WHERE type='table' AND name=$n COLLATE NOCASE AND substr(name,1,5) <> '__ss_'", ("$n", obj)) != null) found = "U";
        else if (HasTable(alias, "__ss_objects"))
            found = Catalog.Scalar(conn, $"SELECT type FROM {q}.__ss_objects WHERE name=$n", ("$n", obj)) as string;
        if (found == null && Catalog.Scalar(conn, $"SELECT 1 FROM {q}.sqlite_master WHERE type='index' AND name=$n COLLATE NOCASE", ("$n", obj)) != null)
            found = "UQ";
        if (found == null || t != null && t != found && !(t == "PK" && found == "UQ")) return null;
        return Catalog.ObjectId(obj);
    }

    public string? ObjectNameOf(int id)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT name FROM main.sqlite_master WHERE type='table'" + (HasTable("main", "__ss_objects") ? " UNION ALL SELECT name FROM main.__ss_objects" : "");
        using var r = cmd.ExecuteReader();
        while (r.Read()) if (Catalog.ObjectId(r.GetString(0)) == id) return r.GetString(0);
        return null;
    }

    TableInfo? TableByName(string name, bool mayAttach = false)
    {
        var parts = NameParts(name);
        var alias = AliasFor(parts.Count >= 3 ? parts[^3] : null, mayAttach);
        if (alias == null) return null;
        return CatalogOf(alias == "main" ? Database : alias).Table(conn, alias, parts[^1]);
    }

    TableInfo? TableById(int id)
    {
        var name = ObjectNameOf(id);
        return name == null ? null : TableByName(name);
    }

    public int? ColLength(string table, string column, bool mayAttach = false)
    {
        var t = TableByName(table, mayAttach);
        var c = t?.Find(column);
        if (c?.Type == null) return null;
        int n = SqlTypes.MaxLength(c.Type);
        return c.Type.Kind is SqlTypeKind.NText or SqlTypeKind.Text or SqlTypeKind.Image ? 16 : n;
    }

    public object? ColumnProperty(int id, string column, string prop)
    {
        var c = TableById(id)?.Find(column);
        if (c == null) return null;
        // 'IsComputed' is always 0 in this stub, whereas SQL Server returns 1 for a computed
        // column.
        return prop.ToLowerInvariant() switch
        {
            "isidentity" => c.Identity ? 1L : 0L, "allowsnull" => c.Nullable ? 1L : 0L, "iscomputed" => 0L,
            "precision" => c.Type == null ? null : (long)SqlTypes.Precision(c.Type), "scale" => c.Type == null ? null : (long)SqlTypes.Scale(c.Type),
            "columnid" => (long)c.Ordinal, _ => null,
        };
    }

    public object? ObjectProperty(int id, string prop)
    {
        var name = ObjectNameOf(id);
        if (name == null) return null;
        var type = ObjectIdOf(name, "U") != null ? "U" : Catalog.Scalar(conn, "SELECT type FROM main.__ss_objects WHERE name=$n", ("$n", name)) as string;
        return prop.ToLowerInvariant() switch
        {
            "isusertable" or "istable" => type == "U" ? 1L : 0L, "isprocedure" => type == "P" ? 1L : 0L,
            "istrigger" => type == "TR" ? 1L : 0L, "isview" => type == "V" ? 1L : 0L, _ => null,
        };
    }

    public object? IdentCurrent(string table)
    {
        var t = TableByName(table);
        if (t?.Identity == null) return null;
        string q = Catalog.Q(t.Database);
        // When the table has no row in sqlite_sequence the result is 1, whatever seed the column
        // declares. SQL Server returns the identity seed for a table that has never had a row
        // inserted.
        return Catalog.Scalar(conn, $"SELECT seq FROM {q}.sqlite_sequence WHERE name=$n", ("$n", t.Name)) ?? 1L;
    }

    public string ConstraintNameOf(string table, string index, string origin) => ConstraintName(table, index, origin);
}

sealed partial class Translator
{
    /// <summary>SET @v += x and friends, as @v = @v + x (or col = col + x when target is given).</summary>
    public Expr CompoundAssign(string? varName, AssignmentKind kind, Expr x, SqlType? type, Expr? target = null)
    {
        var cur = target ?? new Expr(Param(varName!), type);
        char op = kind switch
        {
            AssignmentKind.AddEquals => '+', AssignmentKind.SubtractEquals => '-', AssignmentKind.MultiplyEquals => '*',
            AssignmentKind.DivideEquals => '/', AssignmentKind.ModEquals => '%', AssignmentKind.BitwiseAndEquals => '&',
            AssignmentKind.BitwiseOrEquals => '|', _ => '^',
        };
        var t = SqlTypes.Arithmetic(op, cur.Type, x.Type);
        if (op == '+' && t.IsString()) return new Expr($"({cur.Sql} || {x.Sql})", t);
        string sql = op switch
        {
            '/' => t.IsInteger() ? $"ss_idiv({cur.Sql}, {x.Sql})" : $"ss_div({cur.Sql}, {x.Sql})",
            '%' => $"ss_mod({cur.Sql}, {x.Sql})",
            '^' => $"(({cur.Sql} | {x.Sql}) - ({cur.Sql} & {x.Sql}))",
            _ => $"({cur.Sql} {op} {x.Sql})",
        };
        if (t.IsDecimalLike()) sql = $"ss_round({sql}, {SqlTypes.Scale(t!)})";
        return new Expr(sql, t);
    }
}
