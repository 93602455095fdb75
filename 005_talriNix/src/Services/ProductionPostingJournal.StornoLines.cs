using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

/// <summary>Pomoćni članovi storna proizvodnje (StornoAsync): ključ dokumenta, konto automatike i GK stavka usklađenja.</summary>
public static partial class ProductionPostingJournal
{
    /// <summary>Dokument kojem red pripada; KPDokument i njegove kartice se vežu bez TIPDOK.</summary>
    private static string DocumentKey(string table, Dictionary<string, JsonElement> row)
    {
        // KPDokument uses the warehouse fields and a fixed type of 0, so KP card rows match
        // regardless of their TIPDOK. Example key: "RobaDokument/A/3/20/45".
        var material = table is "DokumentMaterijal" or "KPDokument";
        var type = table == "KPDokument" ? 0 : N(row, "TIPDOK");
        return $"{table}/{S(row, material ? "TIPMAG" : "TIPOBJ")}/{N(row, material ? "MAGID" : "SIFOBJ"):0}/{type:0}/{N(row, "BRDOK"):0}";
    }

    /// <summary>
    /// account is trimmed because ledger accounts are written padded to 9 characters.
    /// </summary>
    private static bool Equal(Dictionary<string, JsonElement> row, string account, string analytic)
        => S(row, "konto") == account.Trim() && S(row, "analitika") == analytic;

    private static async Task<string> AccountAsync(SqlConnection cn, SqlTransaction tx, int sifra)
    {
        await using var c = new SqlCommand("SELECT TOP 1 RTRIM(konto) FROM dbo.PodesenjaAutomatskogKnjizenja WHERE sifra=@s", cn, tx);
        c.Parameters.AddWithValue("@s", sifra);
        var konto = (await c.ExecuteScalarAsync() as string)?.Trim() ?? "";
        // A missing, blank or "0" setting throws instead of posting to an empty account.
        return konto.Length == 0 || konto == "0"
            ? throw new InvalidOperationException($"Nije podešeno konto automatskog knjiženja (šifra {sifra}).")
            : konto;
    }

    private static Task GkLineAsync(SqlConnection cn, SqlTransaction tx, int journal, int rbr, DateTime date, Stock stock, string account, decimal debit, decimal credit, string text)
        => InsertAsync(cn, tx, "GlavnaKnjiga", new(StringComparer.OrdinalIgnoreCase)
        {
            ["brnal"] = J(journal), ["rbr"] = J(rbr), ["datnal"] = J(date.Date), ["konto"] = J(account.PadRight(9)),
            ["TipAnalitike"] = J(stock.Tip), ["analitika"] = J(stock.Site), ["duguje"] = J(debit), ["potrazuje"] = J(credit),
            ["brojdok"] = J("ST-GK-" + journal), ["opis"] = J(text), ["valuta"] = J(date.Date)
        });
}
