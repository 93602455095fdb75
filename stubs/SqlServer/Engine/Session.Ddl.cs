// Stand-in for Microsoft SQL Server (not part of the product): DDL — databases, tables (declared SQL Server
// types kept as SQLite declared types, IDENTITY as INTEGER PRIMARY KEY AUTOINCREMENT), ALTER TABLE (SQLite's
// ADD COLUMN, or a rebuild of the table), indexes, and procedures/triggers/views kept as T-SQL text.
using System.Globalization;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Q = SqlServerStandIn.Engine.Catalog;

namespace SqlServerStandIn.Engine;

sealed partial class Session
{
    /// <summary>CREATE INDEX statements that go with the last TableDdl.</summary>
    List<string> DdlIndexes = new();

    bool Ddl(TSqlStatement st)
    {
        switch (st)
        {
            case CreateDatabaseStatement cd:
                if (tranCount > 0) throw new SqlError(226, "CREATE DATABASE statement not allowed within multi-statement transaction.");
                engine.CreateDatabase(cd.DatabaseName.Value);
                return true;
            case DropDatabaseStatement dd:
                foreach (var d in dd.Databases)
                {
                    if (dd.IsIfExists && !engine.TryGetDatabase(d.Value, out _)) continue;
                    if (d.Value.Equals(Database, StringComparison.OrdinalIgnoreCase)) throw new SqlError(3702, $"Cannot drop database \"{d.Value}\" because it is currently in use.");
                    if (attached.Contains(d.Value)) { NonQuery($"DETACH DATABASE {Q.Q(d.Value)}"); attached.Remove(d.Value); }
                    engine.DropDatabase(d.Value);
                }
                return true;
            case CreateTableStatement ct:
                {
                    if (ct.Definition == null || ct.SelectStatement != null) throw Translator.Unsupported(ct, "CREATE TABLE … AS SELECT");
                    var so = ct.SchemaObjectName;
                    // A table name starting with # is refused here, while SQL Server creates a
                    // temporary table for it.
                    if (so.BaseIdentifier.Value.StartsWith('#')) throw Translator.Unsupported(ct, "temporary tables");
                    string alias = DbAlias(so.DatabaseIdentifier?.Value);
                    var (_, existing, view) = ResolveTable(so.DatabaseIdentifier?.Value, so.BaseIdentifier.Value);
                    if (existing != null || view != null || ObjectExists(alias, so.BaseIdentifier.Value))
                        throw new SqlError(2714, $"There is already an object named '{so.BaseIdentifier.Value}' in the database.");
                    var sql = TableDdl(so.BaseIdentifier.Value, ct.Definition, false, out _, alias);
                    Atomic(() =>
                    {
                        foreach (var pre in ddlPre) NonQuery(pre);
                        NonQuery(sql);
                        foreach (var ix in DdlIndexes) NonQuery(ix);
                    });
                    return true;
                }
            case AlterTableAddTableElementStatement add: AlterAdd(add); return true;
            case AlterTableAlterColumnStatement alt: AlterColumn(alt); return true;
            case AlterTableDropTableElementStatement drop: AlterDrop(drop); return true;
            case AlterTableConstraintModificationStatement:
                // NOCHECK/CHECK CONSTRAINT: SQLite checks foreign keys per connection, not per constraint
                return true;
            // ALTER TABLE … REBUILD and ALTER TABLE … SET are accepted and change nothing in this
            // stub, whereas SQL Server rebuilds the table or changes the option that was set.
            case AlterTableRebuildStatement or AlterTableSetStatement: return true;
            case DropTableStatement dt:
                foreach (var so in dt.Objects)
                {
                    var (alias, t, _) = ResolveTable(so.DatabaseIdentifier?.Value, so.BaseIdentifier.Value);
                    if (t == null)
                    {
                        if (dt.IsIfExists) continue;
                        throw new SqlError(3701, $"Cannot drop the table '{Translator.Name(so)}', because it does not exist or you do not have permission.");
                    }
                    Atomic(() =>
                    {
                        NonQuery($"DROP TABLE {Q.Q(alias)}.{Q.Q(t.Name)}");
                        if (HasTable(alias, "__ss_coltypes")) NonQuery($"DELETE FROM {Q.Q(alias)}.__ss_coltypes WHERE tbl = {Translator.Lit(t.Name)}");
                        if (HasTable(alias, "__ss_objects")) NonQuery($"DELETE FROM {Q.Q(alias)}.__ss_objects WHERE type = 'TR' AND parent = {Translator.Lit(t.Name)}");
                    });
                    InvalidateCatalog(alias);
                }
                return true;
            case TruncateTableStatement tt:
                {
                    var (alias, t, _) = ResolveTable(tt.TableName.DatabaseIdentifier?.Value, tt.TableName.BaseIdentifier.Value);
                    if (t == null) throw new SqlError(4701, $"Cannot find the object \"{Translator.Name(tt.TableName)}\" because it does not exist or you do not have permissions.");
                    Atomic(() =>
                    {
                        // The rows are removed with DELETE, and no check is made for foreign keys
                        // that reference the table, whereas SQL Server refuses TRUNCATE TABLE on a
                        // table that a foreign key references.
                        NonQuery($"DELETE FROM {Q.Q(alias)}.{Q.Q(t.Name)}");
                        if (t.Identity != null)
                        {
                            NonQuery($"DELETE FROM {Q.Q(alias)}.sqlite_sequence WHERE name = {Translator.Lit(t.Name)}");
                            var seed = HasTable(alias, "__ss_coltypes") ? CatalogScalar($"SELECT seed FROM {Q.Q(alias)}.__ss_coltypes WHERE tbl = {Translator.Lit(t.Name)} AND seed IS NOT NULL") : null;
                            if (seed is long sd && sd != 1) NonQuery($"INSERT INTO {Q.Q(alias)}.sqlite_sequence(name, seq) VALUES ({Translator.Lit(t.Name)}, {sd - 1})");
                        }
                    });
                    return true;
                }
            case CreateIndexStatement ci: CreateIndex(ci); return true;
            case DropIndexStatement di:
                foreach (var c in di.DropIndexClauses)
                {
                    string ix; string? db = null;
                    if (c is DropIndexClause dic) { ix = dic.Index.Value; db = dic.Object.DatabaseIdentifier?.Value; }
                    else if (c is BackwardsCompatibleDropIndexClause bc) ix = bc.Index.ChildIdentifier.Value;
                    else throw Translator.Unsupported(c, "this DROP INDEX");
                    string alias = DbAlias(db);
                    if (CatalogScalar($"SELECT 1 FROM {Q.Q(alias)}.sqlite_master WHERE type='index' AND name={Translator.Lit(ix)} COLLATE NOCASE") == null)
                    {
                        if (di.IsIfExists) continue;
                        throw new SqlError(3701, $"Cannot drop the index '{ix}', because it does not exist or you do not have permission.");
                    }
                    NonQuery($"DROP INDEX {Q.Q(alias)}.{Q.Q(ix)}");
                }
                return true;
            case CreateProcedureStatement or AlterProcedureStatement or CreateOrAlterProcedureStatement:
                {
                    var p = (ProcedureStatementBody)st;
                    StoreObject(p.ProcedureReference.Name, "P", null, st, p is CreateProcedureStatement ? 0 : p is AlterProcedureStatement ? 1 : 2);
                    return true;
                }
            case CreateTriggerStatement or AlterTriggerStatement or CreateOrAlterTriggerStatement:
                {
                    var t = (TriggerStatementBody)st;
                    // INSTEAD OF triggers, and DDL or logon triggers on the next line, are refused
                    // in this stub; SQL Server supports both kinds.
                    if (t.TriggerType == TriggerType.InsteadOf) throw Translator.Unsupported(st, "INSTEAD OF triggers");
                    if (t.TriggerObject.TriggerScope != TriggerScope.Normal) throw Translator.Unsupported(st, "DDL/logon triggers");
                    var (_, table, _) = ResolveTable(t.TriggerObject.Name.DatabaseIdentifier?.Value, t.TriggerObject.Name.BaseIdentifier.Value);
                    if (table == null) throw new SqlError(8197, $"The object '{Translator.Name(t.TriggerObject.Name)}' does not exist or is invalid for this operation.");
                    StoreObject(t.Name, "TR", table.Name, st, st is CreateTriggerStatement ? 0 : st is AlterTriggerStatement ? 1 : 2);
                    return true;
                }
            case CreateViewStatement or AlterViewStatement or CreateOrAlterViewStatement:
                {
                    var v = (ViewStatementBody)st;
                    // The view's text is stored without checking that the tables it reads exist,
                    // whereas SQL Server rejects a view whose referenced objects do not exist.
                    StoreObject(v.SchemaObjectName, "V", null, st, st is CreateViewStatement ? 0 : st is AlterViewStatement ? 1 : 2);
                    return true;
                }
            case DropProcedureStatement or DropTriggerStatement or DropViewStatement:
                {
                    var d = (DropObjectsStatement)st;
                    string type = st is DropProcedureStatement ? "P" : st is DropTriggerStatement ? "TR" : "V";
                    foreach (var so in d.Objects)
                    {
                        string alias = DbAlias(so.DatabaseIdentifier?.Value);
                        int n = HasTable(alias, "__ss_objects") ? NonQuery($"DELETE FROM {Q.Q(alias)}.__ss_objects WHERE name = {Translator.Lit(so.BaseIdentifier.Value)} AND type = '{type}'") : 0;
                        if (n == 0 && !d.IsIfExists)
                            throw new SqlError(3701, $"Cannot drop the {(type == "P" ? "procedure" : type == "TR" ? "trigger" : "view")} '{Translator.Name(so)}', because it does not exist or you do not have permission.");
                        InvalidateCatalog(alias);
                    }
                    return true;
                }
        }
        return false;
    }

    string DbAlias(string? db)
    {
        if (db == null || db.Equals(Database, StringComparison.OrdinalIgnoreCase)) return "main";
        if (!engine.TryGetDatabase(db, out var canon)) throw new SqlError(911, $"Database '{db}' does not exist. Make sure that the name is entered correctly.");
        return Attach(canon);
    }

    void InvalidateCatalog(string alias) => CatalogOf(alias == "main" ? Database : alias).Invalidate();

    bool HasTable(string alias, string name) => CatalogScalar($"SELECT 1 FROM {Q.Q(alias)}.sqlite_master WHERE type='table' AND name='{name}'") != null;

    object? CatalogScalar(string sql) => Catalog.Scalar(conn, sql);

    bool ObjectExists(string alias, string name) =>
        HasTable(alias, "__ss_objects") && CatalogScalar($"SELECT 1 FROM {Q.Q(alias)}.__ss_objects WHERE name = {Translator.Lit(name)}") != null;

    /// <summary>Keeps a procedure/trigger/view's T-SQL text. mode: 0 CREATE, 1 ALTER, 2 CREATE OR ALTER.</summary>
    void StoreObject(SchemaObjectName so, string type, string? parent, TSqlStatement st, int mode)
    {
        string alias = DbAlias(so.DatabaseIdentifier?.Value);
        // Only the database and base name are used and the schema part of the name is never read,
        // so procedures, triggers and views in different schemas share one name space here, unlike
        // SQL Server, where names are unique per schema.
        string name = so.BaseIdentifier.Value;
        string text = batchText.Length >= st.StartOffset + st.FragmentLength ? batchText.Substring(st.StartOffset, st.FragmentLength) : Translator.Text(st);
        NonQuery($"CREATE TABLE IF NOT EXISTS {Q.Q(alias)}.__ss_objects(name TEXT NOT NULL PRIMARY KEY COLLATE NOCASE, type TEXT NOT NULL, parent TEXT COLLATE NOCASE, definition TEXT NOT NULL, create_date TEXT)");
        bool exists = CatalogScalar($"SELECT 1 FROM {Q.Q(alias)}.__ss_objects WHERE name = {Translator.Lit(name)}") != null;
        if (mode == 0 && (exists || ResolveTable(so.DatabaseIdentifier?.Value, name).Table != null))
            throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
        if (mode == 1 && !exists) throw new SqlError(208, $"Invalid object name '{name}'.");
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"INSERT OR REPLACE INTO {Q.Q(alias)}.__ss_objects VALUES ($n, $t, $p, $d, $c)";
        cmd.Parameters.AddWithValue("$n", name); cmd.Parameters.AddWithValue("$t", type);
        cmd.Parameters.AddWithValue("$p", (object?)parent ?? DBNull.Value); cmd.Parameters.AddWithValue("$d", text);
        cmd.Parameters.AddWithValue("$c", DateTime.Now.ToString(SqlTypes.DateFormat, CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
        InvalidateCatalog(alias);
    }

    readonly List<string> ddlPre = new();

    /// <summary>SQLite CREATE TABLE for a T-SQL table definition; fills DdlIndexes and the statements to run first (identity types).</summary>
    string TableDdl(string name, TableDefinition def, bool temp, out TableInfo? info, string alias = "main")
    {
        info = null;
        DdlIndexes = new();
        ddlPre.Clear();
        var tr = new Translator(this);
        var parts = new List<string>();
        var identityCols = def.ColumnDefinitions.Where(c => c.IdentityOptions != null).ToList();
        if (identityCols.Count > 1) throw new SqlError(2744, $"Multiple identity columns specified for table '{name}'. Only one identity column per table is allowed.");
        string? identity = identityCols.FirstOrDefault()?.ColumnIdentifier.Value;
        // the declared primary key, when it is not the identity column, becomes UNIQUE (the identity is SQLite's rowid)
        var tablePk = def.TableConstraints.OfType<UniqueConstraintDefinition>().FirstOrDefault(u => u.IsPrimaryKey);
        var pkCols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (tablePk != null) foreach (var c in tablePk.Columns) pkCols.Add(c.Column.MultiPartIdentifier.Identifiers[^1].Value);
        foreach (var cd in def.ColumnDefinitions)
            if (cd.Constraints.OfType<UniqueConstraintDefinition>().Any(u => u.IsPrimaryKey)) pkCols.Add(cd.ColumnIdentifier.Value);
        foreach (var cd in def.ColumnDefinitions)
            parts.Add(ColumnDdl(cd, name, alias, tr, identity, pkCols, temp, forAdd: false, def));
        foreach (var tc in def.TableConstraints)
        {
            switch (tc)
            {
                case UniqueConstraintDefinition u:
                    {
                        var cols = u.Columns.Select(c => Q.Q(c.Column.MultiPartIdentifier.Identifiers[^1].Value)).ToList();
                        if (u.IsPrimaryKey && identity != null && u.Columns.Count == 1 && u.Columns[0].Column.MultiPartIdentifier.Identifiers[^1].Value.Equals(identity, StringComparison.OrdinalIgnoreCase)) break;
                        string cname = u.ConstraintIdentifier != null ? $"CONSTRAINT {Q.Q(u.ConstraintIdentifier.Value)} " : "";
                        parts.Add($"{cname}{(u.IsPrimaryKey && identity == null ? "PRIMARY KEY" : "UNIQUE")} ({string.Join(", ", cols)})");
                        break;
                    }
                case ForeignKeyConstraintDefinition fk: parts.Add(ForeignKey(fk, alias)); break;
                case CheckConstraintDefinition ck:
                    parts.Add($"{(ck.ConstraintIdentifier != null ? $"CONSTRAINT {Q.Q(ck.ConstraintIdentifier.Value)} " : "")}CHECK ({CheckSql(ck.CheckCondition, name, def, tr)})");
                    break;
                case DefaultConstraintDefinition: throw Translator.Unsupported(tc, "a table-level DEFAULT constraint");
                default: throw Translator.Unsupported(tc, "this table constraint");
            }
        }
        foreach (var ix in def.Indexes)
        {
            var cols = ix.Columns.Select(c => Q.Q(c.Column.MultiPartIdentifier.Identifiers[^1].Value) + (c.SortOrder == SortOrder.Descending ? " DESC" : ""));
            DdlIndexes.Add($"CREATE {(ix.Unique ? "UNIQUE " : "")}INDEX {Q.Q(temp ? "temp" : alias)}.{Q.Q(temp ? name + "_" + ix.Name.Value : ix.Name.Value)} ON {Q.Q(name)} ({string.Join(", ", cols)})");
        }
        return $"CREATE {(temp ? "TEMP " : "")}TABLE {(temp ? "" : Q.Q(alias) + ".")}{Q.Q(name)} (\n  {string.Join(",\n  ", parts)}\n)";
    }

    string CheckSql(BooleanExpression cond, string table, TableDefinition? def, Translator tr)
    {
        var sc = new Scope(null);
        var cols = def != null
            ? def.ColumnDefinitions.Select(c => new Col(c.ColumnIdentifier.Value, c.DataType == null ? null : Translator.DataType(c.DataType))).ToList()
            : ResolveTable(null, table).Table?.Columns.Select(c => new Col(c.Name, c.Type)).ToList() ?? new();
        sc.Sources.Add(new Source { Alias = "__chk", Cols = cols });
        var sql = tr.Bool(cond, sc).Replace("\"__chk\".", "");
        if (tr.Vars.Count > 0) throw Translator.Unsupported(cond, "variables in a CHECK constraint");
        return sql;
    }

    string ForeignKey(ForeignKeyConstraintDefinition fk, string alias, string? column = null)
    {
        var refName = fk.ReferenceTableName;
        if (refName.DatabaseIdentifier != null && !refName.DatabaseIdentifier.Value.Equals(Database, StringComparison.OrdinalIgnoreCase))
            throw Translator.Unsupported(fk, "a foreign key to another database");
        var cols = column != null ? new List<string> { column } : fk.Columns.Select(c => c.Value).ToList();
        var refCols = fk.ReferencedTableColumns.Select(c => c.Value).ToList();
        string Action(DeleteUpdateAction a) => a switch
        {
            DeleteUpdateAction.Cascade => "CASCADE", DeleteUpdateAction.SetNull => "SET NULL", DeleteUpdateAction.SetDefault => "SET DEFAULT", _ => "NO ACTION",
        };
        string cname = fk.ConstraintIdentifier != null ? $"CONSTRAINT {Q.Q(fk.ConstraintIdentifier.Value)} " : "";
        return $"{cname}{(column != null ? "" : $"FOREIGN KEY ({string.Join(", ", cols.Select(Q.Q))}) ")}REFERENCES {Q.Q(refName.BaseIdentifier.Value)}{(refCols.Count > 0 ? $" ({string.Join(", ", refCols.Select(Q.Q))})" : "")} ON DELETE {Action(fk.DeleteAction)} ON UPDATE {Action(fk.UpdateAction)}";
    }

    string ColumnDdl(ColumnDefinition cd, string table, string alias, Translator tr, string? identity, HashSet<string> pkCols, bool temp, bool forAdd, TableDefinition? def = null)
    {
        string col = cd.ColumnIdentifier.Value;
        if (cd.ComputedColumnExpression != null) throw Translator.Unsupported(cd, "computed columns");
        var type = Translator.DataType(cd.DataType);
        if (col.Equals(identity, StringComparison.OrdinalIgnoreCase))
        {
            // Decimal and numeric are accepted whatever their scale, though SQL Server, as the
            // message says, requires a scale of 0.
            if (!type.IsInteger() && type.Kind != SqlTypeKind.Decimal) throw new SqlError(2749, $"Identity column '{col}' must be of data type int, bigint, smallint, tinyint, or decimal or numeric with a scale of 0, and constrained to be nonnullable.");
            if (!temp)
            {
                ddlPre.Add($"CREATE TABLE IF NOT EXISTS {Q.Q(alias)}.__ss_coltypes(tbl TEXT NOT NULL COLLATE NOCASE, col TEXT NOT NULL COLLATE NOCASE, type TEXT, engine_default TEXT, seed INTEGER, PRIMARY KEY(tbl, col))");
                // Only the seed is read: the increment of IDENTITY(seed, increment) is ignored, so
                // values step as SQLite's AUTOINCREMENT does, and a seed that is not a plain
                // integer literal counts as 1; SQL Server uses both arguments as written.
                long seed = cd.IdentityOptions!.IdentitySeed is IntegerLiteral il ? long.Parse(il.Value, CultureInfo.InvariantCulture) : 1;
                ddlPre.Add($"INSERT OR REPLACE INTO {Q.Q(alias)}.__ss_coltypes(tbl, col, type, seed) VALUES ({Translator.Lit(table)}, {Translator.Lit(col)}, {Translator.Lit(SqlTypes.ToText(type))}, {seed})");
                if (seed != 1) DdlIndexes.Add($"INSERT INTO {Q.Q(alias)}.sqlite_sequence(name, seq) VALUES ({Translator.Lit(table)}, {seed - 1})");
            }
            return $"{Q.Q(col)} INTEGER PRIMARY KEY AUTOINCREMENT";
        }
        var sb = new StringBuilder(Q.Q(col)).Append(' ').Append(SqlTypes.ToText(type, forSqlite: true));
        if (type.IsString()) sb.Append(" COLLATE CI");
        bool notNull = cd.Constraints.OfType<NullableConstraintDefinition>().Any(n => !n.Nullable) || pkCols.Contains(col);
        if (notNull) sb.Append(" NOT NULL");
        if (cd.DefaultConstraint != null) sb.Append(" DEFAULT ").Append(DefaultExpr(cd.DefaultConstraint.Expression, type, tr, forAdd));
        foreach (var c in cd.Constraints)
        {
            switch (c)
            {
                case NullableConstraintDefinition: break;
                case UniqueConstraintDefinition u:
                    if (forAdd) throw Translator.Unsupported(u, "ADD of a column with PRIMARY KEY/UNIQUE");
                    sb.Append(u.IsPrimaryKey && identity == null ? " PRIMARY KEY" : " UNIQUE");
                    break;
                case ForeignKeyConstraintDefinition fk: sb.Append(' ').Append(ForeignKey(fk, alias, col)); break;
                case CheckConstraintDefinition ck:
                    sb.Append(" CHECK (").Append(CheckSql(ck.CheckCondition, table, def, tr).Replace("\"__chk\".", "")).Append(')');
                    break;
                case DefaultConstraintDefinition d: sb.Append(" DEFAULT ").Append(DefaultExpr(d.Expression, type, tr, forAdd)); break;
                default: throw Translator.Unsupported(c, "this column constraint");
            }
        }
        return sb.ToString();
    }

    /// <summary>A DEFAULT as SQLite takes it: literals as they are, anything else in parentheses.</summary>
    string DefaultExpr(ScalarExpression e, SqlType type, Translator tr, bool forAdd)
    {
        while (e is ParenthesisExpression p) e = p.Expression;
        var x = tr.Scalar(e, new Scope(null));
        if (tr.Vars.Count > 0) throw Translator.Unsupported(e, "variables in a DEFAULT");
        string sql = tr.ConvertTo(x, type);
        if (!sql.Contains("ss_now", StringComparison.Ordinal) && !sql.Contains("ss_newid", StringComparison.Ordinal) && !sql.Contains("random", StringComparison.Ordinal))
        {
            // a constant: SQLite keeps it as a literal (ADD COLUMN takes only literals)
            var v = Catalog.Scalar(conn, "SELECT " + sql);
            return v switch
            {
                null => "NULL", string str => Translator.Lit(str), double d => d.ToString("R", CultureInfo.InvariantCulture),
                byte[] b => "X'" + Convert.ToHexString(b) + "'", _ => Convert.ToString(v, CultureInfo.InvariantCulture)!,
            };
        }
        if (forAdd) throw new EngineDefaultNeeded(sql);
        return "(" + sql + ")";
    }

    sealed class EngineDefaultNeeded(string sql) : Exception { public string Sql { get; } = sql; }

    // ------------------------------------------------------------------ ALTER TABLE
    void AlterAdd(AlterTableAddTableElementStatement add)
    {
        var so = add.SchemaObjectName;
        var (alias, t, _) = ResolveTable(so.DatabaseIdentifier?.Value, so.BaseIdentifier.Value);
        if (t == null) throw new SqlError(4902, $"Cannot find the object \"{Translator.Name(so)}\" because it does not exist or you do not have permissions.");
        var tr = new Translator(this);
        var def = add.Definition;
        string tsql = $"{Q.Q(alias)}.{Q.Q(t.Name)}";
        Atomic(() =>
        {
            foreach (var cd in def.ColumnDefinitions)
            {
                if (t.Find(cd.ColumnIdentifier.Value) != null)
                    throw new SqlError(2705, $"Column names in each table must be unique. Column name '{cd.ColumnIdentifier.Value}' in table '{t.Name}' is specified more than once.");
                if (cd.IdentityOptions != null || cd.Constraints.OfType<UniqueConstraintDefinition>().Any())
                {
                    RebuildWith(alias, t, add: ColumnDdl(cd, t.Name, alias, tr, cd.IdentityOptions != null ? cd.ColumnIdentifier.Value : null, new(), false, forAdd: false));
                    continue;
                }
                ddlPre.Clear();
                try
                {
                    var colSql = ColumnDdl(cd, t.Name, alias, tr, null, new(), false, forAdd: true);
                    bool notNull = cd.Constraints.OfType<NullableConstraintDefinition>().Any(n => !n.Nullable);
                    bool hasDefault = cd.DefaultConstraint != null || cd.Constraints.OfType<DefaultConstraintDefinition>().Any();
                    if (notNull && !hasDefault)
                    {
                        if (Convert.ToInt64(CatalogScalar($"SELECT count(*) FROM {tsql}")) > 0)
                            throw new SqlError(4901, $"ALTER TABLE only allows columns to be added that can contain nulls, or have a DEFAULT definition specified, or the column being added is an identity or timestamp column, or alternatively if none of the previous conditions are satisfied the table must be empty to allow addition of this column. Column '{cd.ColumnIdentifier.Value}' cannot be added to non-empty table '{t.Name}' because it does not satisfy these conditions.");
                        RebuildWith(alias, t, add: colSql);
                        continue;
                    }
                    NonQuery($"ALTER TABLE {tsql} ADD COLUMN {colSql}");
                }
                catch (EngineDefaultNeeded need)
                {
                    // SQLite's ADD COLUMN takes only constant defaults: existing rows get the value now,
                    // new rows get the expression from the engine (kept in __ss_coltypes.engine_default)
                    var type = Translator.DataType(cd.DataType);
                    bool notNull = cd.Constraints.OfType<NullableConstraintDefinition>().Any(n => !n.Nullable);
                    var now = Catalog.Scalar(conn, "SELECT " + need.Sql);
                    string lit = now switch { null => "NULL", string s => Translator.Lit(s), double d => d.ToString("R", CultureInfo.InvariantCulture), _ => Convert.ToString(now, CultureInfo.InvariantCulture)! };
                    string colSql = $"{Q.Q(cd.ColumnIdentifier.Value)} {SqlTypes.ToText(type, true)}{(type.IsString() ? " COLLATE CI" : "")}{(notNull ? " NOT NULL" : "")} DEFAULT {lit}";
                    NonQuery($"ALTER TABLE {tsql} ADD COLUMN {colSql}");
                    if (!notNull && !(cd.DefaultConstraint?.WithValues ?? false)) NonQuery($"UPDATE {tsql} SET {Q.Q(cd.ColumnIdentifier.Value)} = NULL");
                    NonQuery($"CREATE TABLE IF NOT EXISTS {Q.Q(alias)}.__ss_coltypes(tbl TEXT NOT NULL COLLATE NOCASE, col TEXT NOT NULL COLLATE NOCASE, type TEXT, engine_default TEXT, seed INTEGER, PRIMARY KEY(tbl, col))");
                    NonQuery($"INSERT OR REPLACE INTO {Q.Q(alias)}.__ss_coltypes(tbl, col, type, engine_default) VALUES ({Translator.Lit(t.Name)}, {Translator.Lit(cd.ColumnIdentifier.Value)}, NULL, {Translator.Lit(need.Sql)})");
                    InvalidateCatalog(alias);
                }
                t = ResolveTable(so.DatabaseIdentifier?.Value, so.BaseIdentifier.Value).Table!;
            }
            foreach (var tc in def.TableConstraints)
            {
                switch (tc)
                {
                    case UniqueConstraintDefinition u:
                        {
                            string ix = u.ConstraintIdentifier?.Value ?? $"{(u.IsPrimaryKey ? "PK" : "UQ")}_{t.Name}_{string.Join("_", u.Columns.Select(c => c.Column.MultiPartIdentifier.Identifiers[^1].Value))}";
                            // A PRIMARY KEY added this way becomes only a unique index, so
                            // nullable columns are not refused and SQLite lets several rows hold
                            // NULL, whereas SQL Server requires primary key columns to be NOT NULL
                            // and lets a UNIQUE constraint hold just one NULL.
                            NonQuery($"CREATE UNIQUE INDEX {Q.Q(alias)}.{Q.Q(ix)} ON {Q.Q(t.Name)} ({string.Join(", ", u.Columns.Select(c => Q.Q(c.Column.MultiPartIdentifier.Identifiers[^1].Value)))})");
                            break;
                        }
                    case ForeignKeyConstraintDefinition fk: RebuildWith(alias, t, add: ForeignKey(fk, alias)); break;
                    case CheckConstraintDefinition ck:
                        RebuildWith(alias, t, add: $"{(ck.ConstraintIdentifier != null ? $"CONSTRAINT {Q.Q(ck.ConstraintIdentifier.Value)} " : "")}CHECK ({CheckSql(ck.CheckCondition, t.Name, null, tr)})");
                        break;
                    case DefaultConstraintDefinition dc:
                        {
                            var col = t.Find(dc.Column.Value) ?? throw new TranslateException(207, $"Invalid column name '{dc.Column.Value}'.");
                            var x = tr.Scalar(dc.Expression, new Scope(null));
                            string d = tr.ConvertTo(x, col.Type);
                            RebuildWith(alias, t, change: (col.Name, old => SetDefault(old, d)));
                            break;
                        }
                    default: throw Translator.Unsupported(tc, "this ADD CONSTRAINT");
                }
                t = ResolveTable(so.DatabaseIdentifier?.Value, so.BaseIdentifier.Value).Table!;
            }
        });
        InvalidateCatalog(alias);
    }

    static string SetDefault(string colDef, string expr)
    {
        var parts = SplitTop(colDef, ' ');
        int i = parts.FindIndex(p => p.Equals("DEFAULT", StringComparison.OrdinalIgnoreCase));
        if (i >= 0) parts.RemoveRange(i, 2);
        parts.Add("DEFAULT"); parts.Add("(" + expr + ")");
        return string.Join(" ", parts);
    }

    void AlterColumn(AlterTableAlterColumnStatement alt)
    {
        var so = alt.SchemaObjectName;
        var (alias, t, _) = ResolveTable(so.DatabaseIdentifier?.Value, so.BaseIdentifier.Value);
        if (t == null) throw new SqlError(4902, $"Cannot find the object \"{Translator.Name(so)}\" because it does not exist or you do not have permissions.");
        var col = t.Find(alt.ColumnIdentifier.Value) ?? throw new SqlError(4924, $"ALTER TABLE ALTER COLUMN failed because column '{alt.ColumnIdentifier.Value}' does not exist in table '{t.Name}'.");
        if (alt.DataType == null) throw Translator.Unsupported(alt, "this ALTER COLUMN");
        if (col.Identity) throw Translator.Unsupported(alt, "ALTER COLUMN of an identity column");
        var type = Translator.DataType(alt.DataType);
        bool? nullable = alt.AlterTableAlterColumnOption switch { AlterTableAlterColumnOption.Null => true, AlterTableAlterColumnOption.NotNull => false, _ => null };
        nullable ??= true;
        if (nullable == false && Convert.ToInt64(CatalogScalar($"SELECT count(*) FROM {Q.Q(alias)}.{Q.Q(t.Name)} WHERE {Q.Q(col.Name)} IS NULL")) > 0)
            throw new SqlError(515, $"Cannot insert the value NULL into column '{col.Name}', table '{Database}.dbo.{t.Name}'; column does not allow nulls. UPDATE fails.");
        Atomic(() => RebuildWith(alias, t, change: (col.Name, old =>
        {
            var parts = SplitTop(old, ' ');
            var rest = new List<string>();
            // keep DEFAULT/REFERENCES/CHECK, replace the type, collation and nullability
            for (int i = 2; i < parts.Count; i++)
            {
                var p = parts[i];
                if (p.Equals("COLLATE", StringComparison.OrdinalIgnoreCase)) { i++; continue; }
                if (p.Equals("NOT", StringComparison.OrdinalIgnoreCase) && i + 1 < parts.Count && parts[i + 1].Equals("NULL", StringComparison.OrdinalIgnoreCase)) { i++; continue; }
                if (p.Equals("NULL", StringComparison.OrdinalIgnoreCase)) continue;
                rest.Add(p);
            }
            return $"{parts[0]} {SqlTypes.ToText(type, true)}{(type.IsString() ? " COLLATE CI" : "")}{(nullable == false ? " NOT NULL" : "")} {string.Join(" ", rest)}".TrimEnd();
        }), convert: (col.Name, col.Type, type)));
        InvalidateCatalog(alias);
    }

    void AlterDrop(AlterTableDropTableElementStatement drop)
    {
        var so = drop.SchemaObjectName;
        var (alias, t, _) = ResolveTable(so.DatabaseIdentifier?.Value, so.BaseIdentifier.Value);
        if (t == null) throw new SqlError(4902, $"Cannot find the object \"{Translator.Name(so)}\" because it does not exist or you do not have permissions.");
        foreach (var el in drop.AlterTableDropTableElements)
        {
            if (el.TableElementType == TableElementType.Column)
            {
                if (t.Find(el.Name.Value) == null) { if (el.IsIfExists) continue; throw new SqlError(4924, $"ALTER TABLE DROP COLUMN failed because column '{el.Name.Value}' does not exist in table '{t.Name}'."); }
                NonQuery($"ALTER TABLE {Q.Q(alias)}.{Q.Q(t.Name)} DROP COLUMN {Q.Q(el.Name.Value)}");
            }
            else if (el.TableElementType is TableElementType.Constraint or TableElementType.NotSpecified)
            {
                if (CatalogScalar($"SELECT 1 FROM {Q.Q(alias)}.sqlite_master WHERE type='index' AND name={Translator.Lit(el.Name.Value)} COLLATE NOCASE") != null)
                    NonQuery($"DROP INDEX {Q.Q(alias)}.{Q.Q(el.Name.Value)}");
                else
                {
                    var name = el.Name.Value;
                    bool found = false;
                    Atomic(() => RebuildWith(alias, t, dropConstraint: part =>
                    {
                        bool match = part.StartsWith("CONSTRAINT " + Q.Q(name), StringComparison.OrdinalIgnoreCase);
                        found |= match;
                        return match;
                    }, change: null));
                    if (!found && !el.IsIfExists) throw new SqlError(3728, $"'{name}' is not a constraint.");
                }
            }
            else throw Translator.Unsupported(el, "this ALTER TABLE DROP");
        }
        InvalidateCatalog(alias);
    }

    /// <summary>Rebuilds a table from its SQLite definition with a column definition changed, an element added or a
    /// constraint dropped (what SQLite's ALTER TABLE cannot do in place). Indexes are recreated; rows are kept.</summary>
    void RebuildWith(string alias, TableInfo t, string? add = null, (string Col, Func<string, string> Change)? change = null,
        (string Col, SqlType? From, SqlType To)? convert = null, Func<string, bool>? dropConstraint = null)
    {
        string sql = (string)CatalogScalar($"SELECT sql FROM {Q.Q(alias)}.sqlite_master WHERE type='table' AND name={Translator.Lit(t.Name)}")!;
        int open = sql.IndexOf('('), close = sql.LastIndexOf(')');
        var parts = SplitTop(sql[(open + 1)..close], ',').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        var colNames = t.Columns.Select(c => c.Name).ToList();
        if (change != null)
        {
            int i = parts.FindIndex(p => ColumnOf(p)?.Equals(change.Value.Col, StringComparison.OrdinalIgnoreCase) == true);
            if (i < 0) throw new SqlError(40000, $"The SQL Server stand-in cannot find column '{change.Value.Col}' in the definition of '{t.Name}'.");
            parts[i] = change.Value.Change(parts[i]);
        }
        if (dropConstraint != null) parts.RemoveAll(p => ColumnOf(p) == null && dropConstraint(p));
        if (add != null)
        {
            if (ColumnOf(add) != null) { int firstConstraint = parts.FindIndex(p => ColumnOf(p) == null); parts.Insert(firstConstraint < 0 ? parts.Count : firstConstraint, add); }
            else parts.Add(add);
        }
        string tmp = "__ss_rebuild_" + t.Name;
        var indexes = new List<string>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = $"SELECT sql FROM {Q.Q(alias)}.sqlite_master WHERE type='index' AND tbl_name={Translator.Lit(t.Name)} AND sql IS NOT NULL";
            using var r = cmd.ExecuteReader();
            while (r.Read()) indexes.Add(r.GetString(0));
        }
        NonQuery("PRAGMA defer_foreign_keys = ON");
        NonQuery($"CREATE TABLE {Q.Q(alias)}.{Q.Q(tmp)} (\n  {string.Join(",\n  ", parts)}\n)");
        var select = colNames.Select(c => convert != null && c.Equals(convert.Value.Col, StringComparison.OrdinalIgnoreCase) && convert.Value.From != null
            ? $"ss_cast({Q.Q(c)}, {Translator.Lit(SqlTypes.ToText(convert.Value.To))}, 0, {Translator.Lit(SqlTypes.ToText(convert.Value.From))})" : Q.Q(c));
        NonQuery($"INSERT INTO {Q.Q(alias)}.{Q.Q(tmp)} ({string.Join(", ", colNames.Select(Q.Q))}) SELECT {string.Join(", ", select)} FROM {Q.Q(alias)}.{Q.Q(t.Name)}");
        NonQuery($"DROP TABLE {Q.Q(alias)}.{Q.Q(t.Name)}");
        NonQuery($"ALTER TABLE {Q.Q(alias)}.{Q.Q(tmp)} RENAME TO {Q.Q(t.Name)}");
        foreach (var ix in indexes)
        {
            // index SQL is stored unqualified: CREATE [UNIQUE] INDEX "name" ON "table"(...)
            int on = ix.IndexOf(" INDEX ", StringComparison.OrdinalIgnoreCase) + 7;
            NonQuery(alias == "main" ? ix : ix[..on] + Q.Q(alias) + "." + ix[on..].TrimStart());
        }
        InvalidateCatalog(alias);
    }

    static string? ColumnOf(string part)
    {
        var p = part.TrimStart();
        foreach (var kw in new[] { "CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK" })
            if (p.StartsWith(kw + " ", StringComparison.OrdinalIgnoreCase) || p.StartsWith(kw + "(", StringComparison.OrdinalIgnoreCase)) return null;
        var first = SplitTop(p, ' ')[0];
        return first.Trim('"', '[', ']', '`').Replace("\"\"", "\"");
    }

    /// <summary>Splits SQL text on a separator outside parentheses and quotes.</summary>
    static List<string> SplitTop(string s, char sep)
    {
        var parts = new List<string>();
        int depth = 0, start = 0; char quote = '\0';
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
            if (c is '\'' or '"' or '`') { quote = c; continue; }
            if (c == '[') { quote = ']'; continue; }
            if (c == '(') depth++;
            else if (c == ')') depth--;
            else if (depth == 0 && (c == sep || sep == ' ' && char.IsWhiteSpace(c)))
            {
                if (i > start) parts.Add(s[start..i]);
                start = i + 1;
            }
        }
        if (start < s.Length) parts.Add(s[start..]);
        return sep == ' ' ? parts.Where(p => p.Length > 0).ToList() : parts;
    }

    void CreateIndex(CreateIndexStatement ci)
    {
        var so = ci.OnName;
        var (alias, t, _) = ResolveTable(so.DatabaseIdentifier?.Value, so.BaseIdentifier.Value);
        if (t == null) throw new SqlError(1088, $"Cannot find the object \"{Translator.Name(so)}\" because it does not exist or you do not have permissions.");
        // The name is looked up across the whole database, so an index name already used on
        // another table also raises 1913 here, whereas SQL Server scopes index names to their
        // table.
        if (CatalogScalar($"SELECT 1 FROM {Q.Q(alias)}.sqlite_master WHERE type='index' AND name={Translator.Lit(ci.Name.Value)} COLLATE NOCASE") != null)
            throw new SqlError(1913, $"The operation failed because an index or statistics with name '{ci.Name.Value}' already exists on table '{t.Name}'.");
        var cols = new List<string>();
        foreach (var c in ci.Columns)
        {
            var name = c.Column.MultiPartIdentifier.Identifiers[^1].Value;
            var col = t.Find(name) ?? throw new SqlError(1911, $"Column name '{name}' does not exist in the target table or view.");
            cols.Add(Q.Q(col.Name) + (c.SortOrder == SortOrder.Descending ? " DESC" : ""));
        }
        string where = "";
        if (ci.FilterPredicate != null)
        {
            var tr = new Translator(this);
            var sc = new Scope(null);
            sc.Sources.Add(new Source { Alias = "__ix", Cols = t.Columns.Select(c => new Col(c.Name, c.Type)).ToList() });
            where = " WHERE " + tr.Bool(ci.FilterPredicate, sc).Replace("\"__ix\".", "");
        }
        // The INCLUDE columns and the CLUSTERED/NONCLUSTERED choice are never read, so the index
        // holds only its key columns, unlike SQL Server.
        NonQuery($"CREATE {(ci.Unique ? "UNIQUE " : "")}INDEX {Q.Q(alias)}.{Q.Q(ci.Name.Value)} ON {Q.Q(t.Name)} ({string.Join(", ", cols)}){where}");
    }

    string ConstraintName(string table, string autoindex, string origin)
    {
        // the CONSTRAINT name written in the table's definition, when there is one
        try
        {
            var sql = CatalogScalar($"SELECT sql FROM main.sqlite_master WHERE type='table' AND name={Translator.Lit(table)}") as string ?? "";
            var cols = Catalog.Scalar(conn, $"SELECT group_concat(name, ',') FROM pragma_index_info({Translator.Lit(autoindex)})") as string ?? "";
            int open = sql.IndexOf('('), close = sql.LastIndexOf(')');
            foreach (var part in SplitTop(sql[(open + 1)..close], ','))
            {
                var p = part.Trim();
                if (!p.StartsWith("CONSTRAINT ", StringComparison.OrdinalIgnoreCase)) continue;
                var words = SplitTop(p, ' ');
                bool isPk = words.Count > 2 && words[2].Equals("PRIMARY", StringComparison.OrdinalIgnoreCase);
                var inner = p[(p.IndexOf('(') + 1)..p.LastIndexOf(')')].Replace("\"", "").Replace(" ", "");
                if ((isPk || origin == "u") && inner.Equals(cols, StringComparison.OrdinalIgnoreCase)) return words[1].Trim('"');
            }
        }
        catch (Microsoft.Data.Sqlite.SqliteException) { }
        // These fallback names differ from SQL Server, which gives unnamed constraints
        // system-generated names of its own.
        return origin == "pk" ? "PK_" + table : "UQ_" + table;
    }
}
