// Stand-in for Microsoft SQL Server (not part of the product): the T-SQL engine over a data folder that holds
// one SQLite file per database (master.db keeps the list of databases). Sessions run the T-SQL this code base
// sends by translating it to SQLite; see Session.cs and Translator.cs.
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>
/// Database names map to ids in memory, loaded at construction from master's __ss_databases table.
/// CreateDatabase and DropDatabase change the table and the map together under dbLock. A drop also
/// deletes the file with its -wal and -shm companions and removes the cached catalog.
/// </summary>
public sealed class SqliteEngine : ISqlEngine
{
    readonly string dataFolder;
    readonly object dbLock = new();
    readonly Dictionary<string, (int Id, string Name)> databases = new(StringComparer.OrdinalIgnoreCase);
    internal readonly ConcurrentDictionary<string, Engine.DbCatalog> Catalogs = new(StringComparer.OrdinalIgnoreCase);
    long nextTransactionId;
    internal static readonly CompareInfo Compare = GetCompareInfo();

    public SqliteEngine(string dataFolder)
    {
        this.dataFolder = Path.GetFullPath(dataFolder);
        Directory.CreateDirectory(this.dataFolder);
        using var c = OpenFile(FilePath("master"));
        Exec(c, "PRAGMA journal_mode=WAL");
        Exec(c, "CREATE TABLE IF NOT EXISTS __ss_databases(database_id INTEGER PRIMARY KEY, name TEXT NOT NULL UNIQUE COLLATE NOCASE, create_date TEXT)");
        Exec(c, "INSERT OR IGNORE INTO __ss_databases VALUES (1,'master',NULL),(2,'tempdb',NULL),(3,'model',NULL),(4,'msdb',NULL)");
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT database_id, name FROM __ss_databases";
        using var r = cmd.ExecuteReader();
        while (r.Read()) databases[r.GetString(1)] = (r.GetInt32(0), r.GetString(1));
    }

    static CompareInfo GetCompareInfo()
    {
        try { return CultureInfo.GetCultureInfo("hr-HR").CompareInfo; } catch (CultureNotFoundException) { return CultureInfo.InvariantCulture.CompareInfo; }
    }

    /// <summary>Croatian_CI_AS: case-insensitive, accent-sensitive, trailing spaces ignored.</summary>
    internal static int CompareCi(string? a, string? b) =>
        Compare.Compare((a ?? "").TrimEnd(' '), (b ?? "").TrimEnd(' '), CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth);

    public ISqlSession OpenSession(string database)
    {
        if (string.IsNullOrEmpty(database)) database = "master";
        if (!TryGetDatabase(database, out var name) || !File.Exists(FilePath(name)))
            throw new SqlEngineException(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.");
        return new Engine.Session(this, name);
    }

    internal string FilePath(string database) => Path.Combine(dataFolder, database.ToLowerInvariant() + ".db");

    internal bool TryGetDatabase(string name, out string canonical)
    {
        lock (dbLock)
        {
            // tempdb, model and msdb (ids 2 to 4) are listed but give false here, so OpenSession
            // rejects them with error 4060, whereas SQL Server lets a login open them.
            if (databases.TryGetValue(name, out var d) && (d.Id == 1 || d.Id > 4)) { canonical = d.Name; return true; }
            canonical = name; return false;
        }
    }

    internal int? DatabaseId(string name) { lock (dbLock) return databases.TryGetValue(name, out var d) ? d.Id : null; }

    internal string? DatabaseName(int id) { lock (dbLock) return databases.Values.Where(d => d.Id == id).Select(d => d.Name).FirstOrDefault(); }

    internal List<(int Id, string Name)> ListDatabases() { lock (dbLock) return databases.Values.OrderBy(d => d.Id).ToList(); }

    internal void CreateDatabase(string name)
    {
        lock (dbLock)
        {
            if (databases.ContainsKey(name))
                throw new SqlEngineException(1801, $"Database '{name}' already exists. Choose a different database name.");
            using (var c = OpenFile(FilePath(name))) Exec(c, "PRAGMA journal_mode=WAL");
            using var m = OpenFile(FilePath("master"));
            int id = Math.Max(5, databases.Values.Max(d => d.Id) + 1);
            using var cmd = m.CreateCommand();
            cmd.CommandText = "INSERT INTO __ss_databases VALUES ($id, $n, $d)";
            cmd.Parameters.AddWithValue("$id", id); cmd.Parameters.AddWithValue("$n", name);
            cmd.Parameters.AddWithValue("$d", DateTime.Now.ToString(Engine.SqlTypes.DateFormat, CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
            databases[name] = (id, name);
        }
    }

    internal void DropDatabase(string name)
    {
        lock (dbLock)
        {
            if (!databases.TryGetValue(name, out var d) || d.Id <= 4)
                throw new SqlEngineException(3701, $"Cannot drop the database '{name}', because it does not exist or you do not have permission.");
            using (var m = OpenFile(FilePath("master"))) { using var cmd = m.CreateCommand(); cmd.CommandText = $"DELETE FROM __ss_databases WHERE database_id={d.Id}"; cmd.ExecuteNonQuery(); }
            databases.Remove(name);
            SqliteConnection.ClearAllPools();
            foreach (var suffix in new[] { "", "-wal", "-shm" }) File.Delete(FilePath(name) + suffix);
            Catalogs.TryRemove(d.Name, out _);
        }
    }

    internal long NewTransactionId() => Interlocked.Increment(ref nextTransactionId);

    /// <summary>Opens a SQLite file with the collation the stand-in relies on (functions are added by the session).</summary>
    internal static SqliteConnection OpenFile(string path)
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false, DefaultTimeout = 25 }.ToString());
        c.Open();
        c.CreateCollation("CI", (a, b) => CompareCi(a, b));
        Exec(c, "PRAGMA busy_timeout=25000; PRAGMA foreign_keys=ON;");
        return c;
    }

    internal static void Exec(SqliteConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
