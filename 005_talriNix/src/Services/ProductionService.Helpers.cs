using System.Data;
using Microsoft.Data.SqlClient;
using talriNix.Models;
using talriNix.Shared.Security;

namespace talriNix.Services;

/// <summary>Provjere šeme, podešavanja proizvodnje i pomoćni izračuni toka fakture/prenosa.</summary>
public sealed partial class ProductionService
{
    private static Task<bool> TableExistsAsync(SqlConnection cn, string table) => MaterialService.TableExistsAsync(cn, table);
    private static Task<bool> ColumnExistsAsync(SqlConnection cn, string table, string column) => MaterialService.ColumnExistsAsync(cn, table, column);

    /// <summary>
    /// Opens its own connection with no transaction. The reader is fully loaded into the table
    /// before the connection is disposed.
    /// </summary>
    private async Task<DataTable> LoadAsync(string sql)
    {
        await using var cn = CreateConnection(); await cn.OpenAsync();
        await using var cmd = new SqlCommand(sql, cn);
        await using var r = await cmd.ExecuteReaderAsync();
        var table = new DataTable(); table.Load(r); return table;
    }

    /// <summary>
    /// Only the settings row with ID=1 is written. EnsureSchemaAsync runs first so the table
    /// exists. Null account fields are stored as empty strings, not NULL.
    /// </summary>
    public async Task SaveSettingsAsync(ProductionSettings s)
    {
        await ModuleAccess.DemandAsync("Proizvodnja", RightAction.Edit);
        await EnsureSchemaAsync();
        await using var cn = CreateConnection(); await cn.OpenAsync();
        await using var cmd = new SqlCommand("UPDATE dbo.ProizvodnjaPodesenja SET TipMagMaterijal=@tm,MagIDMaterijal=@mm,TipObjGP=@tg,SifObjGP=@sg,AsortimanGP=@ag,AsortimanMaterijal=@am,KontoMaterijal=@km,KontoGP=@kg,KontoWIP=@kw,KontoOdstupanje=@ko WHERE ID=1", cn);
        cmd.Parameters.AddWithValue("@tm", s.TipMagMaterijal); cmd.Parameters.AddWithValue("@mm", s.MagIdMaterijal);
        cmd.Parameters.AddWithValue("@tg", s.TipObjGp); cmd.Parameters.AddWithValue("@sg", s.SifObjGp);
        cmd.Parameters.AddWithValue("@ag", s.AsortimanGp); cmd.Parameters.AddWithValue("@am", s.AsortimanMaterijal);
        cmd.Parameters.AddWithValue("@km", s.KontoMaterijal ?? ""); cmd.Parameters.AddWithValue("@kg", s.KontoGp ?? "");
        cmd.Parameters.AddWithValue("@kw", s.KontoWip ?? ""); cmd.Parameters.AddWithValue("@ko", s.KontoOdstupanje ?? "");
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// With VAT the posted total is the gross sum, otherwise the net base. Example: one line with
    /// Ukupno 117 and Osnovica 100 gives 117 with VAT and 100 without.
    /// </summary>
    private static decimal CalculatePostedTotal(ProductionFlowRequest req, List<ProductionFlowLine> lines)
        => req.Pdv ? lines.Sum(x => x.Ukupno) : lines.Sum(x => x.Osnovica);

    private static decimal CalculatePostedGoodsValue(ProductionFlowRequest req, List<ProductionFlowLine> lines)
        => lines.Sum(x => x.NabavnaVrijednost);

    /// <summary>Konto objekta (Komitenti.KONTO) za analitiku knjiženja; null kad konto nije upisan.</summary>
    private static async Task<string?> ReadAnalyticAccountAsync(SqlConnection cn, SqlTransaction tx, string tip, int sifra)
    {
        await using var cmd = new SqlCommand("SELECT RTRIM(ISNULL(KONTO,'')) FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@s", cn, tx);
        // Only the first character of the trimmed type is matched. Null or blank becomes an empty
        // string. Example: " KUP" is matched as "K".
        cmd.Parameters.AddWithValue("@t", (tip ?? "").Trim().Length > 0 ? tip!.Trim()[..1] : ""); cmd.Parameters.AddWithValue("@s", sifra);
        var konto = (await cmd.ExecuteScalarAsync() as string)?.Trim();
        // An empty KONTO and "0" both mean no account, and both return null.
        return string.IsNullOrEmpty(konto) || konto == "0" ? null : konto;
    }
}

/// <summary>Šifre iz dbo.PodesenjaAutomatskogKnjizenja koje proizvodnja koristi.</summary>
public static class PostingType
{
    public const int ProizvodnjaUToku = 25;
}
