// Stand-in for Microsoft SQL Server (not part of the product): the catalog views the code queries (sys.tables,
// sys.columns, sys.indexes, sys.types, sys.procedures, sys.objects, sys.databases, INFORMATION_SCHEMA.TABLES and
// .COLUMNS), answered from SQLite's live schema and the declared SQL Server types it keeps.
using System.Text;

namespace SqlServerStandIn.Engine;

static class CatalogViews
{
    static readonly SqlType Sys = SqlTypes.SysName, TinyInt = SqlTypes.TinyInt, SmallInt = SqlTypes.SmallInt, Int = SqlType.Int, Bit = SqlType.Bit;
    static readonly SqlType Char2 = new(SqlTypeKind.Char, 2), Desc = SqlType.NVarChar(60), DateTime = SqlType.DateTime;

    const string UserTable = "m.type = 'table' AND substr(m.name, 1, 5) <> '__ss_' AND substr(m.name, 1, 7) <> 'sqlite_'";

    public static (string Sql, List<Col> Cols)? Get(Session s, string? db, string schema, string name)
    {
        string alias = db == null ? "main" : s.Attach(s.Engine.TryGetDatabase(db, out var canon) ? canon : throw new TranslateException(208, $"Invalid object name '{db}.{schema}.{name}'."));
        string a = Catalog.Q(alias);
        bool objects = Catalog.Scalar(s.Connection, $"SELECT 1 FROM {a}.sqlite_master WHERE name = '__ss_objects'") != null;
        bool coltypes = Catalog.Scalar(s.Connection, $"SELECT 1 FROM {a}.sqlite_master WHERE name = '__ss_coltypes'") != null;
        string dbName = db ?? s.Database;
        string decl = coltypes
            ? $"CASE WHEN p.type = 'INTEGER' AND p.pk > 0 THEN ifnull((SELECT ct.type FROM {a}.__ss_coltypes ct WHERE ct.tbl = m.name AND ct.col = p.name), 'int') ELSE p.type END"
            : "CASE WHEN p.type = 'INTEGER' AND p.pk > 0 THEN 'int' ELSE p.type END";
        switch ((schema.ToLowerInvariant(), name.ToLowerInvariant()))
        {
            case ("sys", "tables"):
                // Both dates here are the current time, not the table's creation or last change
                // time as in SQL Server, and every table reports schema_id 1.
                return ($"SELECT m.name AS name, ss_objid(m.name) AS object_id, NULL AS principal_id, 1 AS schema_id, 0 AS parent_object_id, 'U ' AS type, 'USER_TABLE' AS type_desc, ss_now(0) AS create_date, ss_now(0) AS modify_date, 0 AS is_ms_shipped FROM {a}.sqlite_master m WHERE {UserTable}",
                    Cols(("name", Sys), ("object_id", Int), ("principal_id", Int), ("schema_id", Int), ("parent_object_id", Int), ("type", Char2), ("type_desc", Desc), ("create_date", DateTime), ("modify_date", DateTime), ("is_ms_shipped", Bit)));
            case ("sys", "objects"):
            case ("sys", "all_objects"):
            case ("sys", "procedures"):
            case ("sys", "views"):
            case ("sys", "triggers"):
                {
                    var parts = new List<string>();
                    string n = name.ToLowerInvariant();
                    if (n is "objects" or "all_objects")
                        parts.Add($"SELECT m.name, ss_objid(m.name), 1, 0, 'U ', 'USER_TABLE' FROM {a}.sqlite_master m WHERE {UserTable}");
                    if (objects)
                    {
                        string filter = n switch { "procedures" => "o.type = 'P'", "views" => "o.type = 'V'", "triggers" => "o.type = 'TR'", _ => "1" };
                        parts.Add($"SELECT o.name, ss_objid(o.name), 1, CASE WHEN o.parent IS NULL THEN 0 ELSE ss_objid(o.parent) END, substr(o.type || ' ', 1, 2), " +
                            $"CASE o.type WHEN 'P' THEN 'SQL_STORED_PROCEDURE' WHEN 'V' THEN 'VIEW' ELSE 'SQL_TRIGGER' END FROM {a}.__ss_objects o WHERE {filter}");
                    }
                    if (parts.Count == 0) parts.Add("SELECT NULL, NULL, NULL, NULL, NULL, NULL WHERE 0");
                    string union = string.Join(" UNION ALL ", parts);
                    return ($"SELECT column1 AS name, column2 AS object_id, column3 AS schema_id, column4 AS parent_object_id, column4 AS parent_id, column5 AS type, column6 AS type_desc, ss_now(0) AS create_date, ss_now(0) AS modify_date, 0 AS is_ms_shipped, 0 AS is_disabled, NULL AS principal_id FROM (SELECT NULL AS column1, NULL AS column2, NULL AS column3, NULL AS column4, NULL AS column5, NULL AS column6 WHERE 0 UNION ALL {union})",
                        Cols(("name", Sys), ("object_id", Int), ("schema_id", Int), ("parent_object_id", Int), ("parent_id", Int), ("type", Char2), ("type_desc", Desc), ("create_date", DateTime), ("modify_date", DateTime), ("is_ms_shipped", Bit), ("is_disabled", Bit), ("principal_id", Int)));
                }
            case ("sys", "columns"):
            case ("sys", "all_columns"):
                // is_identity is true only for a SQLite INTEGER primary key column, not for an
                // IDENTITY property, and is_computed is always 0, even where SQL Server would
                // report a computed column.
                return ($"SELECT ss_objid(m.name) AS object_id, p.name AS name, p.cid + 1 AS column_id, ss_typeprop({decl}, 'system_type_id') AS system_type_id, ss_typeprop({decl}, 'user_type_id') AS user_type_id, " +
                        $"ss_typeprop({decl}, 'max_length') AS max_length, ss_typeprop({decl}, 'precision') AS precision, ss_typeprop({decl}, 'scale') AS scale, ss_typeprop({decl}, 'collation_name') AS collation_name, " +
                        $"CASE WHEN p.pk > 0 AND p.type = 'INTEGER' THEN 0 ELSE p.\"notnull\" = 0 END AS is_nullable, (p.type = 'INTEGER' AND p.pk > 0) AS is_identity, 0 AS is_computed, 0 AS is_rowguidcol, 0 AS is_ansi_padded, " +
                        $"CASE WHEN p.dflt_value IS NULL THEN 0 ELSE ss_objid(m.name || '.DF.' || p.name) END AS default_object_id, 0 AS is_sparse, 0 AS is_xml_document " +
                        $"FROM {a}.sqlite_master m JOIN pragma_table_xinfo(m.name, {Translator.Lit(alias)}) p WHERE {UserTable}",
                    Cols(("object_id", Int), ("name", Sys), ("column_id", Int), ("system_type_id", TinyInt), ("user_type_id", Int), ("max_length", SmallInt), ("precision", TinyInt), ("scale", TinyInt),
                        ("collation_name", Sys), ("is_nullable", Bit), ("is_identity", Bit), ("is_computed", Bit), ("is_rowguidcol", Bit), ("is_ansi_padded", Bit), ("default_object_id", Int), ("is_sparse", Bit), ("is_xml_document", Bit)));
            case ("sys", "indexes"):
                // Only SQLite's own indexes appear, all as nonclustered; SQL Server also gives
                // each table a row with index_id 0 for a heap or 1 for its clustered index.
                return ($"SELECT ss_objid(m.tbl_name) AS object_id, ss_indexname(m.tbl_name, m.name, il.origin) AS name, il.seq + 2 AS index_id, 2 AS type, 'NONCLUSTERED' AS type_desc, il.\"unique\" AS is_unique, " +
                        $"il.origin = 'pk' AS is_primary_key, il.origin = 'u' AS is_unique_constraint, il.partial AS has_filter, CASE WHEN il.partial THEN ss_filterdef(m.sql) END AS filter_definition, 0 AS is_disabled, 0 AS ignore_dup_key, 1 AS data_space_id " +
                        $"FROM {a}.sqlite_master m JOIN pragma_index_list(m.tbl_name, {Translator.Lit(alias)}) il ON il.name = m.name WHERE m.type = 'index' AND substr(m.tbl_name, 1, 5) <> '__ss_' AND substr(m.tbl_name, 1, 7) <> 'sqlite_'",
                    Cols(("object_id", Int), ("name", Sys), ("index_id", Int), ("type", TinyInt), ("type_desc", Desc), ("is_unique", Bit), ("is_primary_key", Bit), ("is_unique_constraint", Bit), ("has_filter", Bit),
                        ("filter_definition", SqlType.NVarCharMax), ("is_disabled", Bit), ("ignore_dup_key", Bit), ("data_space_id", Int)));
            case ("sys", "types"):
                {
                    var rows = new StringBuilder();
                    // This is a fixed list of built-in types. User-defined types are absent, and
                    // so are built-ins that SQL Server lists, such as sql_variant, hierarchyid,
                    // geometry and geography.
                    foreach (var t in new[] { "image", "text", "uniqueidentifier", "date", "time", "datetime2", "datetimeoffset", "tinyint", "smallint", "int", "smalldatetime", "real", "money", "datetime", "float",
                        "ntext", "bit", "decimal", "numeric", "smallmoney", "bigint", "varbinary", "varchar", "binary", "char", "timestamp", "nvarchar", "nchar", "xml", "sysname" })
                    {
                        if (rows.Length > 0) rows.Append(" UNION ALL ");
                        rows.Append($"SELECT '{t}', ss_typeprop('{t}', 'system_type_id'), ss_typeprop('{t}', 'user_type_id'), ss_typeprop('{t}', 'max_length'), ss_typeprop('{t}', 'precision'), ss_typeprop('{t}', 'scale')");
                    }
                    return ($"SELECT column1 AS name, column2 AS system_type_id, column3 AS user_type_id, 4 AS schema_id, column4 AS max_length, column5 AS precision, column6 AS scale, 1 AS is_nullable, 0 AS is_user_defined, 0 AS is_assembly_type " +
                            $"FROM (SELECT NULL AS column1, NULL AS column2, NULL AS column3, NULL AS column4, NULL AS column5, NULL AS column6 WHERE 0 UNION ALL {rows})",
                        Cols(("name", Sys), ("system_type_id", TinyInt), ("user_type_id", Int), ("schema_id", Int), ("max_length", SmallInt), ("precision", TinyInt), ("scale", TinyInt), ("is_nullable", Bit), ("is_user_defined", Bit), ("is_assembly_type", Bit)));
                }
            case ("sys", "schemas"):
                // Only these three schemas are listed; SQL Server also lists guest and the fixed
                // database role schemas.
                return ("SELECT 'dbo' AS name, 1 AS schema_id, 1 AS principal_id UNION ALL SELECT 'sys', 4, 4 UNION ALL SELECT 'INFORMATION_SCHEMA', 3, 3",
                    Cols(("name", Sys), ("schema_id", Int), ("principal_id", Int)));
            case ("sys", "databases"):
                {
                    var rows = string.Join(" UNION ALL ", s.Engine.ListDatabases().Select(d => $"SELECT {Translator.Lit(d.Name)}, {d.Id}"));
                    // Every database reports ONLINE, the same collation, compatibility level 150
                    // and the current time as create_date, whatever its real state.
                    return ($"SELECT column1 AS name, column2 AS database_id, 0 AS state, 'ONLINE' AS state_desc, 'Croatian_CI_AS' AS collation_name, 150 AS compatibility_level, 0 AS is_read_only, ss_now(0) AS create_date FROM (SELECT NULL AS column1, NULL AS column2 WHERE 0 UNION ALL {rows})",
                        Cols(("name", Sys), ("database_id", Int), ("state", TinyInt), ("state_desc", Desc), ("collation_name", Sys), ("compatibility_level", TinyInt), ("is_read_only", Bit), ("create_date", DateTime)));
                }
            case ("information_schema", "tables"):
                // TABLE_SCHEMA is always dbo here, whatever schema the object was created in.
                return ($"SELECT {Translator.Lit(dbName)} AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, m.name AS TABLE_NAME, 'BASE TABLE' AS TABLE_TYPE FROM {a}.sqlite_master m WHERE {UserTable}" +
                        (objects ? $" UNION ALL SELECT {Translator.Lit(dbName)}, 'dbo', o.name, 'VIEW' FROM {a}.__ss_objects o WHERE o.type = 'V'" : ""),
                    Cols(("TABLE_CATALOG", Sys), ("TABLE_SCHEMA", Sys), ("TABLE_NAME", Sys), ("TABLE_TYPE", new SqlType(SqlTypeKind.VarChar, 10))));
            case ("information_schema", "columns"):
                return ($"SELECT {Translator.Lit(dbName)} AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, m.name AS TABLE_NAME, p.name AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION, p.dflt_value AS COLUMN_DEFAULT, " +
                        $"CASE WHEN p.\"notnull\" = 0 AND NOT (p.type = 'INTEGER' AND p.pk > 0) THEN 'YES' ELSE 'NO' END AS IS_NULLABLE, ss_typeprop({decl}, 'name') AS DATA_TYPE, " +
                        $"ss_typeprop({decl}, 'char_length') AS CHARACTER_MAXIMUM_LENGTH, ss_typeprop({decl}, 'octet_length') AS CHARACTER_OCTET_LENGTH, ss_typeprop({decl}, 'numeric_precision') AS NUMERIC_PRECISION, " +
                        $"ss_typeprop({decl}, 'numeric_scale') AS NUMERIC_SCALE, ss_typeprop({decl}, 'datetime_precision') AS DATETIME_PRECISION, ss_typeprop({decl}, 'collation_name') AS COLLATION_NAME " +
                        $"FROM {a}.sqlite_master m JOIN pragma_table_xinfo(m.name, {Translator.Lit(alias)}) p WHERE {UserTable}",
                    Cols(("TABLE_CATALOG", Sys), ("TABLE_SCHEMA", Sys), ("TABLE_NAME", Sys), ("COLUMN_NAME", Sys), ("ORDINAL_POSITION", Int), ("COLUMN_DEFAULT", SqlType.NVarChar(4000)), ("IS_NULLABLE", new SqlType(SqlTypeKind.VarChar, 3)),
                        ("DATA_TYPE", Sys), ("CHARACTER_MAXIMUM_LENGTH", Int), ("CHARACTER_OCTET_LENGTH", Int), ("NUMERIC_PRECISION", TinyInt), ("NUMERIC_SCALE", Int), ("DATETIME_PRECISION", SmallInt), ("COLLATION_NAME", Sys)));
        }
        return null;
    }

    static List<Col> Cols(params (string Name, SqlType Type)[] cols) => cols.Select(c => new Col(c.Name, c.Type)).ToList();
}
