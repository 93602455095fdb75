// Stand-in for Microsoft SQL Server (not part of the product): what the engine knows of a database's tables
// and objects. SQLite keeps each column's declared SQL Server type (e.g. "decimal(19,2)"); identity columns are
// SQLite INTEGER PRIMARY KEY AUTOINCREMENT with their SQL Server type in __ss_coltypes; procedures, triggers and
// views keep their T-SQL text in __ss_objects.
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn.Engine;

sealed class ColumnInfo
{
    public required string Name { get; init; }
    public SqlType? Type { get; init; }
    public bool Nullable { get; init; } = true;
    public bool Identity { get; init; }
    public bool PrimaryKey { get; init; }
    public string? Default { get; init; }
    /// <summary>SQLite expression the engine supplies when an INSERT leaves the column out (defaults SQLite cannot keep).</summary>
    public string? EngineDefault { get; set; }
    public int Ordinal { get; init; }
}

sealed class TableInfo
{
    public required string Name { get; init; }
    public required string Database { get; init; }
    public List<ColumnInfo> Columns { get; } = new();
    public ColumnInfo? Identity => Columns.FirstOrDefault(c => c.Identity);
    public ColumnInfo? Find(string name) => Columns.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
}

sealed record ObjectDef(string Name, string Type, string? Parent, string Definition);

/// <summary>Per-database cache of table and object definitions, dropped whenever SQLite's schema version or the
/// engine's own generation changes.</summary>
sealed class DbCatalog
{
    public readonly string Database;
    long schemaVersion = -1;
    readonly Dictionary<string, TableInfo?> tables = new(StringComparer.OrdinalIgnoreCase);
    List<ObjectDef>? objects;
    public DbCatalog(string database) => Database = database;

    public void Invalidate() { lock (this) { tables.Clear(); objects = null; schemaVersion = -1; } }

    void Check(SqliteConnection c, string alias)
    {
        long v = Convert.ToInt64(Catalog.Scalar(c, $"PRAGMA {Catalog.Q(alias)}.schema_version"));
        if (v != schemaVersion) { tables.Clear(); objects = null; schemaVersion = v; }
    }

    public TableInfo? Table(SqliteConnection c, string alias, string name)
    {
        lock (this)
        {
            Check(c, alias);
            if (tables.TryGetValue(name, out var t)) return t;
            t = Load(c, alias, name);
            tables[name] = t;
            return t;
        }
    }

    public List<ObjectDef> Objects(SqliteConnection c, string alias)
    {
        lock (this)
        {
            Check(c, alias);
            if (objects != null) return objects;
            objects = new();
            if (Catalog.Scalar(c, $"SELECT 1 FROM {Catalog.Q(alias)}.sqlite_master WHERE name='__ss_objects'") != null)
            {
                using var cmd = c.CreateCommand();
                cmd.CommandText = $"SELECT name, type, parent, definition FROM {Catalog.Q(alias)}.__ss_objects";
                using var r = cmd.ExecuteReader();
                while (r.Read()) objects.Add(new ObjectDef(r.GetString(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), r.GetString(3)));
            }
            return objects;
        }
    }

    public ObjectDef? Object(SqliteConnection c, string alias, string name, string? type = null) =>
        Objects(c, alias).FirstOrDefault(o => o.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && (type == null || o.Type == type));

    static TableInfo? Load(SqliteConnection c, string alias, string name)
    {
        var realName = Catalog.Scalar(c, $"SELECT name FROM {Catalog.Q(alias)}.sqlite_master WHERE type='table' AND name=$n COLLATE NOCASE", ("$n", name)) as string;
        // Names starting with __ss_ or sqlite_ give null here as if no table existed, unlike SQL
        // Server, where such names are ordinary user tables.
        if (realName == null || realName.StartsWith("__ss_") || realName.StartsWith("sqlite_")) return null;
        var t = new TableInfo { Name = realName, Database = alias };
        var identityTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var engineDefaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (Catalog.Scalar(c, $"SELECT 1 FROM {Catalog.Q(alias)}.sqlite_master WHERE name='__ss_coltypes'") != null)
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = $"SELECT col, type, engine_default FROM {Catalog.Q(alias)}.__ss_coltypes WHERE tbl=$t";
            cmd.Parameters.AddWithValue("$t", realName);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                if (!r.IsDBNull(1)) identityTypes[r.GetString(0)] = r.GetString(1);
                if (!r.IsDBNull(2)) engineDefaults[r.GetString(0)] = r.GetString(2);
            }
        }
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = $"SELECT cid, name, type, \"notnull\", dflt_value, pk FROM pragma_table_xinfo($t, $s)";
            cmd.Parameters.AddWithValue("$t", realName); cmd.Parameters.AddWithValue("$s", alias);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                string col = r.GetString(1), decl = r.IsDBNull(2) ? "" : r.GetString(2);
                bool identity = decl.Equals("INTEGER", StringComparison.Ordinal) && r.GetInt32(5) > 0;
                var type = identity ? SqlTypes.Parse(identityTypes.GetValueOrDefault(col, "int")) : SqlTypes.Parse(decl);
                t.Columns.Add(new ColumnInfo
                {
                    Name = col, Type = type, Nullable = r.GetInt32(3) == 0 && !identity, Identity = identity, PrimaryKey = r.GetInt32(5) > 0,
                    Default = r.IsDBNull(4) ? null : r.GetString(4), Ordinal = r.GetInt32(0) + 1, EngineDefault = engineDefaults.GetValueOrDefault(col),
                });
            }
        }
        return t;
    }
}

/// <summary>SQL text helpers shared by the engine.</summary>
static class Catalog
{
    internal static string Q(string id) => "\"" + id.Replace("\"", "\"\"") + "\"";

    internal static object? Scalar(SqliteConnection c, string sql, params (string, object?)[] ps)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        var o = cmd.ExecuteScalar();
        return o is DBNull ? null : o;
    }

    /// <summary>A stable positive object_id for an object name (tables, views, procedures, triggers).</summary>
    public static int ObjectId(string name)
    {
        uint h = 2166136261;
        foreach (char ch in name.ToUpperInvariant()) { h ^= ch; h *= 16777619; }
        return (int)(h % 1_000_000_000) + 100_000;
    }
}
