using System.Data;

namespace talriNix.Models;

/// <summary>One kind of import that DataImportWindow offers (DataImportService.Targets): the fields it maps from the file's columns.</summary>
public sealed class DataImportTarget
{
    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public List<DataImportField> Fields { get; set; } = [];
}

/// <summary>
/// One field of an import target; Aliases are other column headers that can stand for this field.
/// </summary>
public sealed class DataImportField
{
    public string Name { get; set; } = "";
    public string Label { get; set; } = "";
    public bool Required { get; set; }
    public string[] Aliases { get; set; } = [];
}

/// <summary>The check of one row of the file; RowNumber counts the header as row 1.</summary>
public sealed class DataImportValidation
{
    public int RowNumber { get; set; }
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>
/// Counts for one import run; Summary puts them into the single line of text shown to the user.
/// </summary>
public sealed class DataImportResult
{
    public int Total { get; set; }
    public int Inserted { get; set; }
    public int Updated { get; set; }
    public int Skipped { get; set; }
    public int Errors { get; set; }
    /// <summary>
    /// Get-only, so callers add messages to this list but cannot swap it for another.
    /// </summary>
    public List<string> Messages { get; } = [];
    public string Summary => $"Redova: {Total} • dodano {Inserted} • izmijenjeno {Updated} • preskočeno {Skipped} • greške {Errors}.";
}

/// <summary>The table TabularImportReader read from an .xlsx, .xls or .csv file, and the sheet it came from.</summary>
public sealed class TabularImportData
{
    public DataTable Table { get; set; } = new();
    public List<string> SheetNames { get; set; } = [];
    public string ActiveSheet { get; set; } = "";
}
