/*
 * These classes describe a migration analysis: the files found, the tax-code mappings and any
 * warnings. Each file records its kind, target object, status and the sheet and column details.
 * The per-kind counts are derived from Files on read.
 */
namespace talriNix.Models;

public sealed class AccessMigrationFile
{
    public int ObjectIndex { get; set; }
    public string FileName { get; set; } = "";
    public string FullPath { get; set; } = "";
    public string Kind { get; set; } = "";
    public string TargetObject { get; set; } = "";
    public string Status { get; set; } = "Pronađen";
    public int RowCount { get; set; }
    public string SheetName { get; set; } = "";
    public string Columns { get; set; } = "";
}

public sealed class AccessTaxMapping
{
    public string LegacyCode { get; set; } = "";
    public decimal? LegacyRate { get; set; }
    public string ErpTariff { get; set; } = "";
    public int? ErpTariffId { get; set; }
    public decimal? ErpRate { get; set; }
    public string Status { get; set; } = "Nije mapirano";
}

public sealed class AccessMigrationAnalysis
{
    public List<AccessMigrationFile> Files { get; set; } = [];
    public List<AccessTaxMapping> Taxes { get; set; } = [];
    public List<string> Warnings { get; set; } = [];

    /// <summary>
    /// The kinds are matched by exact, case-sensitive string comparison. A file whose Kind is "mp"
    /// is not counted.
    /// </summary>
    public int MpCount => Files.Count(x => x.Kind == "MP");
    public int VpCount => Files.Count(x => x.Kind == "VP");
    public int ProductionCount => Files.Count(x => x.Kind == "PROIZVODNJA");
}
