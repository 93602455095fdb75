// Stand-in for Microsoft SQL Server (not part of the product): the two statements SqlBulkCopy sends
// before its BULKLOAD message — the metadata query (@@TRANCOUNT, FMTONLY column list, sp_tablecollations_100)
// and INSERT BULK — answered here with the engine's own description of the table.
using System.Text.RegularExpressions;

namespace SqlServerStandIn.Tds;

public static partial class BulkCopySupport
{
    [GeneratedRegex(@"sp_tablecollations_\d+\s+N'(?<t>(?:[^']|'')*)'", RegexOptions.IgnoreCase)]
    private static partial Regex TableCollations();

    [GeneratedRegex(@"^\s*insert\s+bulk\s+(?<t>(?:\[(?:[^\]]|\]\])*\]|""[^""]*""|[^\s(\[""])+)", RegexOptions.IgnoreCase)]
    private static partial Regex InsertBulk();

    public static bool IsMetadataQuery(string sql, out string table)
    {
        table = "";
        if (sql.IndexOf("FMTONLY", StringComparison.OrdinalIgnoreCase) < 0) return false;
        var m = TableCollations().Match(sql);
        if (!m.Success) return false;
        table = m.Groups["t"].Value.Replace("''", "'");
        return true;
    }

    /// <summary>The table name as the client wrote it after INSERT BULK (a T-SQL multi-part name, e.g. dbo.[Konta]).</summary>
    public static bool IsInsertBulk(string sql, out string table)
    {
        var m = InsertBulk().Match(sql);
        table = m.Success ? m.Groups["t"].Value : "";
        return m.Success;
    }

    /// <summary>Three result sets, as SqlBulkCopy reads them: @@TRANCOUNT; the table's columns without rows;
    /// per column its id, name, TDS collation and collation name.</summary>
    public static void AnswerMetadataQuery(ISqlSession s, string table, TokenWriter tw, CancellationToken cancel)
    {
        tw.ResultSet([new ResultColumn("", SqlType.Int, false)], [[s.TransactionId != 0 ? 1 : 0]]);
        var capture = new CaptureSink(tw);
        try { s.ExecuteBatch($"SELECT * FROM {table} WHERE 1 = 0", [], capture, cancel); }
        catch (SqlEngineException e) { tw.WriteError(e.Number, e.Message); return; }
        if (capture.Columns == null) { if (!tw.HadError) tw.WriteError(208, $"Invalid object name '{table}'."); return; }
        tw.ResultSet(capture.Columns, []);
        var binary5 = new SqlType(SqlTypeKind.Binary, 5);
        var sysname = SqlType.NVarChar(128);
        var rows = new List<object?[]>();
        for (int c = 0; c < capture.Columns.Count; c++)
        {
            bool text = capture.Columns[c].Type.Kind is SqlTypeKind.Char or SqlTypeKind.VarChar or SqlTypeKind.NChar
                or SqlTypeKind.NVarChar or SqlTypeKind.Text or SqlTypeKind.NText;
            rows.Add([c + 1, capture.Columns[c].Name, text ? TdsTypes.DefaultCollation : null, text ? TdsTypes.DefaultCollationName : null]);
        }
        tw.ResultSet([new ResultColumn("colid", SqlType.Int, false), new ResultColumn("name", sysname, false),
            new ResultColumn("tds_collation_100", binary5), new ResultColumn("collation_name", sysname)], rows);
    }

    /// <summary>Keeps the first result set's columns; errors go on to the real response.</summary>
    sealed class CaptureSink(TokenWriter errors) : IResultSink
    {
        public IReadOnlyList<ResultColumn>? Columns;
        public void ResultSet(IReadOnlyList<ResultColumn> columns, IReadOnlyList<object?[]> rows) => Columns ??= columns;
        public void StatementDone(long? rowCount) { }
        public void Error(int number, string message, byte severity = 16, byte state = 1, int line = 1) => errors.WriteError(number, message, severity, state, line);
        public void Info(int number, string message) { }
        public void ReturnStatus(int value) { }
        public void DatabaseChanged(string oldName, string newName) { }
        public void TransactionBegan(long id) { }
        public void TransactionEnded(long id, bool committed) { }
    }
}
