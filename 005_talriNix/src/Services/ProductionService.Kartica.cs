/*
 * Builds two read-only reports from SQL Server as DataTables: a stock card for one item with a
 * running balance, and a list of material documents for one warehouse with summed values. Each
 * method opens its own connection from CreateConnection, runs parameterized queries and copies
 * reader rows into a table. Both date filters include every moment of the `to` day.
 */
using talriNix.Data;
using System;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

public sealed partial class ProductionService
{
    // ===========================================
    // Kartica - operativna kartica po proizvodu
    // ===========================================
    public async Task<DataTable> GetKarticaAsync(string tip, int sifObj, int sifRob, DateTime from, DateTime to)
    {
        // Columns are added without a type, so they default to string and each value is stored as
        // text.
        var dt = new DataTable();
        foreach (var col in new[] { "Datum", "Tip dok.", "Broj", "Opis", "Ulaz", "Izlaz", "Stanje", "NC", "Cijena" })
            dt.Columns.Add(col);

        await using var cn = CreateConnection();
        await cn.OpenAsync();

        // Resi sifru proizvoda preko KPOpis ako za robnu sifru postoji pozitivna sifra proizvoda
        int actualSifProiz = sifRob;
        await using (var rCmd = new SqlCommand(
            "SELECT SIFPROIZV FROM KPOpis WHERE SIFROB=@kp", cn))
        {
            rCmd.Parameters.AddWithValue("@kp", sifRob);
            var r = await rCmd.ExecuteScalarAsync();
            // Only a non-null, positive SIFPROIZV replaces the item code. No row, a null, zero or
            // a negative value keeps sifRob. If several rows match, ExecuteScalar uses the first.
            if (r != null && r != DBNull.Value && Convert.ToInt32(r) > 0) actualSifProiz = Convert.ToInt32(r);
        }

        // Skup dokumenata za navedeni objekt koji se odnose na nas proizvod
        var sql = "SELECT D.DATUM,K.TIPDOK,K.BRDOK,ISNULL(D.OPIS,'') OPIS,K.KOLICINA,K.MULT,K.NC,K.CIJENA " +
                  "FROM RobaKartica K LEFT JOIN RobaDokument D ON D.TIPOBJ=K.TIPOBJ AND D.SIFOBJ=K.SIFOBJ AND D.TIPDOK=K.TIPDOK AND D.BRDOK=K.BRDOK " +
                  "WHERE K.TIPOBJ=@t AND K.SIFOBJ=@s AND K.SIFROB=@r AND D.DATUM>=@od AND D.DATUM<DATEADD(day,1,@do) " +
                  "ORDER BY D.DATUM,K.TIPDOK,K.BRDOK,K.RBR";
        await using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@t", tip);
        cmd.Parameters.AddWithValue("@s", sifObj);
        // The resolved code, not the original sifRob, filters SIFROB on the card.
        cmd.Parameters.AddWithValue("@r", actualSifProiz);
        cmd.Parameters.AddWithValue("@od", from.Date);
        // With DATEADD on the server the end bound becomes midnight after `to`, so a `to` of the
        // 10th admits rows up to the end of the 10th.
        cmd.Parameters.AddWithValue("@do", to.Date);

        // The balance starts at zero, so it sums only movements inside the range, not the stock
        // held before `from`.
        decimal stanje = 0;
        await using var rd = await cmd.ExecuteReaderAsync();
        while (await rd.ReadAsync())
        {
            decimal qty = Convert.ToDecimal(rd["KOLICINA"]);
            decimal mult = Convert.ToDecimal(rd["MULT"]);
            // For example, KOLICINA 5 with MULT -1 gives -5, written as Izlaz 5 and Ulaz 0, and
            // the balance drops by 5.
            decimal delta = qty * mult;       // + za ulaz, - za izlaz
            stanje += delta;
            dt.Rows.Add(
                rd["DATUM"], rd["TIPDOK"], rd["BRDOK"], rd["OPIS"],
                delta > 0 ? delta : 0,
                delta < 0 ? -delta : 0,
                stanje,
                rd["NC"], rd["CIJENA"]);
        }
        return dt;
    }

    // ===========================================
    // Dokumenti materijala (po TIPMAG, MAGID)
    // ===========================================
    public async Task<DataTable> GetDokumentiMaterijalaAsync(string tip, int magId, DateTime from, DateTime to)
    {
        var dt = new DataTable();
        foreach (var col in new[] { "Tip", "Šifra", "Komitent", "Broj dok.", "Datum", "Tip dok.", "Opis", "Vrijednost" })
            dt.Columns.Add(col);

        await using var cn = CreateConnection();
        await cn.OpenAsync();
        // The LEFT JOIN with ISNULL(SUM, 0) keeps documents that have no card lines, showing them
        // with value 0.
        var sql = "SELECT D.TIPKOM,D.KOMITID,ISNULL(C.NAZ1,'') KOMITENT,D.BRDOK,D.DATUM,D.TIPDOK,ISNULL(D.OPIS,'') OPIS,ISNULL(SUM(K.VRIJEDNOST*K.MULT),0) VRIJEDNOST " +
                  "FROM DokumentMaterijal D LEFT JOIN KarticaMaterijala K ON K.TIPMAG=D.TIPMAG AND K.MAGID=D.MAGID AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK " +
                  "LEFT JOIN Komitenti C ON C.TIP=D.TIPKOM AND C.SIFRA=D.KOMITID " +
                  "WHERE D.TIPMAG=@t AND D.MAGID=@m AND D.DATUM>=@od AND D.DATUM<DATEADD(day,1,@do) " +
                  "GROUP BY D.TIPKOM,D.KOMITID,C.NAZ1,D.BRDOK,D.DATUM,D.TIPDOK,D.OPIS ORDER BY C.NAZ1,D.DATUM,D.BRDOK";
        await using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@t", tip);
        cmd.Parameters.AddWithValue("@m", magId);
        cmd.Parameters.AddWithValue("@od", from.Date);
        cmd.Parameters.AddWithValue("@do", to.Date);

        await using var rd = await cmd.ExecuteReaderAsync();
        while (await rd.ReadAsync()) dt.Rows.Add(rd[0], rd[1], rd[2], rd[3], rd[4], rd[5], rd[6], rd[7]);
        return dt;
    }
}
