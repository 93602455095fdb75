using System.Data;
using System.IO;
using talriNix.Models;

namespace talriNix.Services;

/// <summary>
/// The file DataImportWindow imports, as a table whose first non-empty row is the header: .xls through LegacyXlsReader,
/// .xlsx and .csv through the readers of PayrollWorkerImportService. Both read the first sheet, so it is the only one offered.
/// </summary>
public static class TabularImportReader
{
    /// <summary>
    /// The sheet argument is not read. The result always lists exactly one sheet, named after the
    /// table.
    /// </summary>
    public static TabularImportData Read(string path, string? sheet = null)
    {
        // A missing file fails here, with its path, before either reader opens it.
        if (!File.Exists(path)) throw new FileNotFoundException("Fajl za uvoz nije pronađen.", path);
        var table = Path.GetExtension(path).Equals(".xls", StringComparison.OrdinalIgnoreCase)
            ? LegacyXlsReader.ReadFirstSheet(path)
            : ToTable(PayrollWorkerImportService.ReadTable(path), Path.GetFileNameWithoutExtension(path));
        return new TabularImportData { Table = table, SheetNames = [table.TableName], ActiveSheet = table.TableName };
    }

    static DataTable ToTable(List<string[]> rows, string name)
    {
        var table = new DataTable(name);
        // Leading blank rows are dropped so the first non-empty row becomes the header. With no
        // such row the table has no columns.
        var data = rows.SkipWhile(r => r.All(string.IsNullOrWhiteSpace)).ToList();
        if (data.Count == 0) return table;
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Width is the longest row, so no value from a ragged row is lost. A blank header becomes
        // "F" plus the 1-based column number, e.g. "F3".
        int width = data.Max(r => r.Length);
        for (int c = 0; c < width; c++)
        {
            var header = c < data[0].Length && !string.IsNullOrWhiteSpace(data[0][c]) ? data[0][c].Trim() : "F" + (c + 1);
            var column = header;
            // Duplicate headers get suffixes from _2, compared case-insensitively:
            // "Ime","ime","Ime" become "Ime","ime_2","Ime_3".
            for (int i = 2; !used.Add(column); i++) column = header + "_" + i;
            table.Columns.Add(column, typeof(string));
        }
        // Blank rows inside the data are skipped and short rows are padded with "".
        foreach (var r in data.Skip(1).Where(r => !r.All(string.IsNullOrWhiteSpace)))
            table.Rows.Add(Enumerable.Range(0, width).Select(c => (object)(c < r.Length ? r[c] : "")).ToArray());
        return table;
    }
}
