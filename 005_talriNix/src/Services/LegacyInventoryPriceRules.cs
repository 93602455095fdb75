using System.Data;
using System.Globalization;

namespace talriNix.Services;

/// <summary>
/// Rules shared by the migration of legacy MARTIK/MATR/MATR_PRO exports (AccessMigrationService) and the goods import
/// (DataImportService): which column holds the cost and the selling price, the selling price with VAT, and which of
/// several rows with one barcode is taken.
/// MP (MARTIK): NC is the cost, M_CIJENA the price with VAT. VP and production (MATR, MATR_PRO): NAB_CIJ/ZNAB_CIJ/NC is
/// the cost, CIJENA the net price, to which VAT is added only for a VAT payer and a taxed (T1) article.
/// </summary>
public static class LegacyInventoryPriceRules
{
    /// <summary>
    /// The only VAT rate used when adding VAT to net prices.
    /// </summary>
    const decimal VatRate = 0.17m;

    public static string? CostColumn(DataTable dt, bool retail) =>
        retail ? FindPreferredColumn(dt, "NC") : FindPreferredColumn(dt, "NAB_CIJ", "ZNAB_CIJ", "NC");

    public static string? SaleColumn(DataTable dt, bool retail) =>
        retail ? FindPreferredColumn(dt, "M_CIJENA") : FindPreferredColumn(dt, "CIJENA");

    /// <summary>
    /// VAT is added only to a net price of a taxed article sold by a VAT payer. For example, 10.00
    /// becomes 11.70. Away-from-zero rounding turns 0.585 (from 0.50) into 0.59 rather than 0.58.
    /// </summary>
    public static decimal SellingPrice(decimal raw, bool includesVat, bool vatPayer, bool isT1) =>
        includesVat || !vatPayer || !isT1 ? raw : Math.Round(raw * (1 + VatRate), 2, MidpointRounding.AwayFromZero);

    /// <summary>The barcode without the quotes and apostrophes an export or Excel puts around it.</summary>
    public static string NormalizeBarcode(string? s) => (s ?? "").Replace("\"", "").Replace("'", "").Trim();

    public static string? FindPreferredColumn(DataTable dt, params string[] aliases) => FindPreferredColumn(dt, (IEnumerable<string>)aliases);

    /// <summary>The first alias, in the order given, that names a column (case, spaces and underscores aside).</summary>
    public static string? FindPreferredColumn(DataTable dt, IEnumerable<string> aliases)
    {
        // Aliases form the outer loop, so alias order beats column order. With both NC and NAB_CIJ
        // present, non-retail picks NAB_CIJ.
        foreach (var alias in aliases)
            foreach (DataColumn c in dt.Columns)
                if (Key(c.ColumnName) == Key(alias)) return c.ColumnName;
        return null;
    }

    /// <summary>
    /// Invariant culture is tried first, where "1.5" gives 1.5. Then bs-BA is tried, so "1.234,5"
    /// gives 1234.5. Text that parses in neither becomes 0.
    /// </summary>
    public static decimal ReadQuantity(object? value) => value switch
    {
        null or DBNull => 0,
        double d => (decimal)d,
        decimal m => m,
        int i => i,
        long l => l,
        _ => decimal.TryParse(Convert.ToString(value)?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
             || decimal.TryParse(Convert.ToString(value)?.Trim(), NumberStyles.Any, CultureInfo.GetCultureInfo("bs-BA"), out x) ? x : 0
    };

    /// <summary>Index of the articles by barcode; where two articles share one, the lower code owns it.</summary>
    public static void AddBarcodeOwner(Dictionary<string, int> index, string? barcode, int sifra)
    {
        var b = NormalizeBarcode(barcode);
        if (b.Length == 0) return;
        // The lower code wins whatever the call order. For example, adding 7 and then 3 for one
        // barcode leaves 3.
        index[b] = index.TryGetValue(b, out var owner) ? Math.Min(owner, sifra) : sifra;
    }

    /// <summary>
    /// Rows that share a barcode (within one group, e.g. material or finished good) are a conflict. The one row with stock
    /// is preferred and the rows without stock are skipped as its aliases; if several rows or none have stock, the
    /// conflict is unresolved and all its rows are skipped.
    /// </summary>
    public static BarcodeSelection SelectPreferredRows(DataTable dt, string? barcodeCol, Func<DataRow, decimal> qty, Func<DataRow, string>? group = null)
    {
        var selection = new BarcodeSelection();
        if (barcodeCol == null) return selection;
        // Barcodes are grouped case-insensitively and per group, so the same barcode in two
        // different groups is not a conflict. Blank barcodes never conflict.
        var groups = dt.Rows.Cast<DataRow>()
            .Select(r => (Row: r, Barcode: NormalizeBarcode(Convert.ToString(r[barcodeCol]))))
            .Where(x => x.Barcode.Length > 0)
            .GroupBy(x => (x.Barcode.ToUpperInvariant(), group?.Invoke(x.Row) ?? ""));
        foreach (var g in groups.Where(g => g.Count() > 1))
        {
            var rows = g.Select(x => x.Row).ToList();
            // Any non-zero quantity counts as stock, including a negative one.
            var withStock = rows.Where(r => qty(r) != 0).ToList();
            var conflict = new BarcodeConflict { Barcode = g.First().Barcode, Rows = rows, PreferredRow = withStock.Count == 1 ? withStock[0] : null };
            selection.Conflicts.Add(conflict);
            foreach (var r in rows.Where(r => r != conflict.PreferredRow))
            {
                selection.Skipped.Add(r);
                if (conflict.PreferredRow == null) selection.Unresolved.Add(r);
            }
        }
        return selection;
    }

    /// <summary>
    /// Drops everything but letters and digits and then uppercases. For example, "Nab_Cij" and "NAB
    /// CIJ" both become "NABCIJ".
    /// </summary>
    static string Key(string s) => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    public sealed class BarcodeConflict
    {
        public string Barcode { get; set; } = "";
        public List<DataRow> Rows { get; set; } = [];
        public DataRow? PreferredRow { get; set; }
    }

    public sealed class BarcodeSelection
    {
        public List<BarcodeConflict> Conflicts { get; } = [];
        public HashSet<DataRow> Skipped { get; } = [];
        public HashSet<DataRow> Unresolved { get; } = [];

        /// <summary>The skipped rows whose barcode the given preferred row carries: their legacy codes map to its article.</summary>
        public IEnumerable<DataRow> AliasesFor(DataRow row) =>
            Conflicts.Where(c => c.PreferredRow == row).SelectMany(c => c.Rows.Where(r => r != row));
    }
}
