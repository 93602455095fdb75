/*
 * Builds the list of finished-goods (GP) lines for a production screen, with stock for one object
 * and optional preselection from an existing order. One connection serves two reads: the order's
 * GP rows are loaded into a map first, then every KPOpis row is read with its tax rate and stock.
 * Each row gets a gross price from its own columns. The lines are then passed through
 * FillGpSalesPricesAsync, and any positive net sales price found there replaces that gross price.
 */
using talriNix.Models;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

/// <summary>
/// Proizvodnja: gotov proizvod (GP) i reprodukcijski materijal.
/// </summary>
public sealed partial class ProductionService
{
    /// <summary>
    /// Čita GP artikle iz KPOpis sa zalihom za zadani tip+sif_obj.
    /// Ako je dan nalog, artikli iz ProizvodnjaNalogGP su označeni kao odabrani s količinom iz naloga.
    /// </summary>
    public async Task<List<ProductionFlowLine>> GetGpStockLinesAsync(
        string tip, int sifObj, int? orderId = null)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync();

        // Ako je dan orderId, učitavamo stavke ProizvodnjaNalogGP za taj nalog u dictionary
        Dictionary<int, decimal> gpFromOrder = [];
        // With no order the map stays empty, so every line gets quantity 0 and is unselected.
        // Duplicate SifRobGP rows keep the last quantity read.
        if (orderId is not null)
        {
            await using var one = new SqlCommand(
                "SELECT SifRobGP,KolicinaStvarna FROM ProizvodnjaNalogGP WHERE NalogID=@id",
                connection);
            one.Parameters.AddWithValue("@id", orderId.Value);
            // This reader is disposed when the if block ends, before the second command runs on
            // the same connection.
            await using var r = await one.ExecuteReaderAsync();
            while (await r.ReadAsync())
                gpFromOrder[Convert.ToInt32(r[0])] = Convert.ToDecimal(r[1]);
        }

        // Every KPOpis row is returned, because all joins are LEFT. Stock is matched on SIFPROIZV
        // for the given object, and a row without stock gets 0.
        const string getList = """
SELECT K.SIFROB KPSIFRA,ISNULL(K.NAZIV,'') NAZIV,ISNULL(K.JMJ,'KOM') JMJ,
       K.SIFPROIZV ROBASIFRA,ISNULL(K.CIJENA,0) CIJENABEZPDV,ISNULL(T.PPP,0) PDV,
       ISNULL(RK.KOLICINA,0) STANJE,ISNULL(RK.NC,0) NC,ISNULL(RK.CIJENA,0) ROBACIJENA
FROM KPOpis K
LEFT JOIN Tarife T ON T.SIFTAR=K.SIFTAR
LEFT JOIN Robe R ON R.SIFROB=K.SIFPROIZV
LEFT JOIN RobaKolicina RK ON RK.TIPOBJ=@tip AND RK.SIFOBJ=@obj AND RK.SIFROB=K.SIFPROIZV
ORDER BY K.NAZIV,K.SIFROB
""";
        var items = new List<ProductionFlowLine>();
        await using var cmd = new SqlCommand(getList, connection);
        cmd.Parameters.AddWithValue("@tip", tip);
        cmd.Parameters.AddWithValue("@obj", sifObj);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            int kpSif = Convert.ToInt32(reader["KPSIFRA"]);
            // Null when the row has no SIFPROIZV. Such lines skip the sales-price step below.
            int? robaSif = reader["ROBASIFRA"] != DBNull.Value ? Convert.ToInt32(reader["ROBASIFRA"]) : null;
            decimal kol = Convert.ToDecimal(reader["STANJE"]);
            decimal nc = Convert.ToDecimal(reader["NC"]);
            decimal robaCijBez = Convert.ToDecimal(reader["CIJENABEZPDV"]);
            decimal pdv = Convert.ToDecimal(reader["PDV"]);
            decimal robaCij = Convert.ToDecimal(reader["ROBACIJENA"]);
            // Net price plus VAT, e.g. 10 at 25 gives 10*125/100 = 12.5. Otherwise ROBACIJENA is
            // used if positive, else 0.
            decimal priceSP = robaCijBez > 0 ? Math.Round(robaCijBez * (100 + pdv) / 100, 4)
                : (robaCij > 0 ? robaCij : 0);
            // The order quantity is capped at stock, so an order of 8 against stock 5 gives 5.
            // Odabrano stays true even when the cap gives 0.
            decimal kolIzNaloga = gpFromOrder.TryGetValue(kpSif, out decimal ob) ? Math.Min(ob, kol) : 0;
            items.Add(new ProductionFlowLine
            {
                SourceKind = "GP",
                Id = kpSif,
                KpSifRob = kpSif,
                SifRob = robaSif,
                Naziv = reader["NAZIV"]?.ToString()?.Trim() ?? "",
                Jmj = reader["JMJ"]?.ToString()?.Trim() ?? "KOM",
                Stanje = kol,
                Kolicina = kolIzNaloga,
                Nc = nc,
                CijenaSaPdv = priceSP,
                PdvStopa = pdv,
                Odabrano = gpFromOrder.ContainsKey(kpSif)
            });
        }

        // Popunimo CijenaSaPdv za GP iz prodajne cijene bez PDV-a.
        var gpSifRobs = items.Where(x => x.SifRob is > 0)
            .Select(x => new ProductionGpItem { SifRob = x.Id, Cijena = x.Nc }).ToList();
        // The items carry the KPOpis code as SifRob and Nc as Cijena. ProdajnaBezPdv is read from
        // them after this call.
        await FillGpSalesPricesAsync(gpSifRobs);
        // Duplicate codes keep the first entry's price.
        var priceMap = gpSifRobs
            .GroupBy(x => x.SifRob).ToDictionary(x => x.Key, x => x.First().ProdajnaBezPdv);
        foreach (var it in items)
            if (it.SifRob is > 0 && priceMap.TryGetValue(it.Id, out decimal prodajnaBezPdv) && prodajnaBezPdv > 0)
                it.CijenaSaPdv = GpPriceMath.Gross(prodajnaBezPdv, it.PdvStopa);

        return items;
    }
}
