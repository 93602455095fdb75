/*
 * Builds two warehouse report tables from SQL Server: a per-material ledger with a running
 * balance, and a per-document list of stock changes with summed signed values. Each method opens
 * its own connection through CreateConnection, filters by warehouse type, warehouse id and a date
 * range that includes both end days, and copies rows in date order into a DataTable whose columns
 * are created by name only.
 */
using System;
using System.Windows;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using System.Data;
using talriNix.Models;

namespace talriNix.Services;

public sealed partial class ProductionService
{
    /// <summary>
    /// Each row's movement is KOLICINA times MULT, so its sign picks the column: quantity 5 with
    /// MULT -1 gives -5, shown as Izlaz 5 with Ulaz 0. The balance starts at zero, so it sums only
    /// movements inside the range.
    /// </summary>
    public async Task<DataTable> GetKarticaMaterijalaAsync(string tip, int magId, int matId, DateTime from, DateTime to)
    {
        var dt = new DataTable();
        foreach (var c in new[] { "Datum", "Tip dok.", "Broj", "Opis", "Ulaz", "Izlaz", "Stanje", "Cijena", "Vrijednost" }) dt.Columns.Add(c);
        await using var cn = CreateConnection();
        await cn.OpenAsync();
        // The upper bound adds one day to @do with a strict less-than, so rows on the last day at
        // any time of day are included.
        const string sql = @"SELECT D.DATUM,K.TIPDOK,K.BRDOK,ISNULL(D.OPIS,'') OPIS,K.KOLICINA,K.MULT,K.CIJENA,K.VRIJEDNOST
FROM KarticaMaterijala K LEFT JOIN DokumentMaterijal D ON D.TIPMAG=K.TIPMAG AND D.MAGID=K.MAGID AND D.TIPDOK=K.TIPDOK AND D.BRDOK=K.BRDOK
WHERE K.TIPMAG=@t AND K.MAGID=@m AND K.TIPMAT='M' AND K.MATID=@id AND D.DATUM>=@od AND D.DATUM<DATEADD(day,1,@do)
ORDER BY D.DATUM,K.TIPDOK,K.BRDOK,K.RBR";
        await using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@t", tip); cmd.Parameters.AddWithValue("@m", magId); cmd.Parameters.AddWithValue("@id", matId); cmd.Parameters.AddWithValue("@od", from.Date); cmd.Parameters.AddWithValue("@do", to.Date);
        decimal stanje = 0;
        await using var rd = await cmd.ExecuteReaderAsync();
        while (await rd.ReadAsync())
        {
            var qty = Convert.ToDecimal(rd["KOLICINA"]); var mult = Convert.ToDecimal(rd["MULT"]); var line = qty * mult; stanje += line;
            // VRIJEDNOST is multiplied by MULT so the value carries the same sign as the quantity
            // movement.
            dt.Rows.Add(Convert.ToDateTime(rd["DATUM"]), rd["TIPDOK"], rd["BRDOK"], rd["OPIS"], line > 0 ? line : 0m, line < 0 ? -line : 0m, stanje, Convert.ToDecimal(rd["CIJENA"]), Convert.ToDecimal(rd["VRIJEDNOST"]) * mult);
        }
        return dt;
    }

    public async Task<DataTable> GetPromjeneMaterijalaAsync(string tip, int magId, DateTime from, DateTime to)
    {
        var dt = new DataTable();
        foreach (var c in new[] { "Tip dok.", "Broj dok.", "Datum", "Komitent", "Opis", "Vrijednost" }) dt.Columns.Add(c);
        await using var cn = CreateConnection();
        await cn.OpenAsync();
        // The LEFT JOIN keeps documents that have no ledger lines, and ISNULL turns their empty
        // sum into 0. Grouping by the document columns yields one row per document.
        const string sql = @"SELECT D.TIPDOK,D.BRDOK,D.DATUM,ISNULL(KO.NAZ1,'') KOMITENT,ISNULL(D.OPIS,'') OPIS,
ISNULL(SUM(K.VRIJEDNOST*K.MULT),0) VRIJEDNOST FROM DokumentMaterijal D LEFT JOIN KarticaMaterijala K ON K.TIPMAG=D.TIPMAG AND K.MAGID=D.MAGID AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK LEFT JOIN Komitenti KO ON KO.TIP=D.TIPKOM AND KO.SIFRA=D.KOMITID
WHERE D.TIPMAG=@t AND D.MAGID=@m AND D.DATUM>=@od AND D.DATUM<DATEADD(day,1,@do) GROUP BY D.TIPDOK,D.BRDOK,D.DATUM,KO.NAZ1,D.OPIS ORDER BY D.DATUM,D.TIPDOK,D.BRDOK";
        await using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@t", tip); cmd.Parameters.AddWithValue("@m", magId); cmd.Parameters.AddWithValue("@od", from.Date); cmd.Parameters.AddWithValue("@do", to.Date);
        await using var rd = await cmd.ExecuteReaderAsync();
        while (await rd.ReadAsync()) dt.Rows.Add(rd[0], rd[1], rd[2], rd[3], rd[4], rd[5]);
        return dt;
    }
}
