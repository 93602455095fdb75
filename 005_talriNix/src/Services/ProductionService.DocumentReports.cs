/*
 * Builds three report tables by opening a fresh connection from CreateConnection, running a
 * parameterized query and copying each row into a DataTable whose columns are created as strings
 * in a fixed order. All three filter with DATUM >= from.Date and DATUM < to.Date plus one day, so
 * the whole last day counts: from 3 Mar 14:00 to 5 Mar gives rows from 3 Mar 00:00 up to just
 * before 6 Mar 00:00.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

public sealed partial class ProductionService
{
    public async Task<DataTable> GetProductionOrdersAsync(string tip, int magId, DateTime from, DateTime to)
    {
        var dt = new DataTable();
        foreach (var c in "Tip dok.|Broj|Datum|Opis|Knjiženo|GK nalog|Kontrola".Split('|')) dt.Columns.Add(c);
        await using var con = CreateConnection();
        await con.OpenAsync();
        // Rows are copied by position, so the first four selected columns must stay in the same
        // order as the first four table columns.
        const string q = "SELECT TIPDOK,BRDOK,DATUM,ISNULL(OPIS,'') OPIS,KNJIZENO,BRNALDOK FROM DokumentMaterijal WHERE TIPMAG=@t AND MAGID=@m AND DATUM>=@od AND DATUM<DATEADD(day,1,@do) ORDER BY DATUM,TIPDOK,BRDOK";
        await using var cmd = new SqlCommand(q, con);
        cmd.Parameters.AddWithValue("@t", tip); cmd.Parameters.AddWithValue("@m", magId); cmd.Parameters.AddWithValue("@od", from.Date); cmd.Parameters.AddWithValue("@do", to.Date);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var knjizeno = Convert.ToInt32(r["KNJIZENO"]);
            var gkNalog = r["BRNALDOK"] == DBNull.Value ? "" : r["BRNALDOK"].ToString();
            // Posting is checked first and the GL order second: KNJIZENO 1 with BRNALDOK NULL or
            // blank gives "NEMA GK NALOGA", KNJIZENO 0 gives "NIJE KNJIŽENO" whatever the order
            // number.
            var kontrola = knjizeno == 0 ? "NIJE KNJIŽENO" : string.IsNullOrWhiteSpace(gkNalog) ? "NEMA GK NALOGA" : "OK";
            dt.Rows.Add(r[0], r[1], r[2], r[3], knjizeno == 1 ? "DA" : "NE", gkNalog, kontrola);
        }
        return dt;
    }

    public async Task<DataTable> GetInvoiceIncomeAsync(string tip, int magId, DateTime from, DateTime to)
    {
        var dt = new DataTable();
        foreach (var c in "Broj dok.|Datum|Komitent|Opis|Vrijednost".Split('|')) dt.Columns.Add(c);
        await using var con = CreateConnection();
        await con.OpenAsync();
        // Only TIPDOK 101 documents are listed. The LEFT JOIN keeps a document with no card rows,
        // and ISNULL then makes its value 0. Otherwise the value is the sum of VRIJEDNOST*MULT, so
        // rows of 100 with MULT 1 and 20 with MULT -1 give 80.
        const string q = "SELECT D.BRDOK,D.DATUM,ISNULL(C.NAZ1,'') KOMITENT,ISNULL(D.OPIS,'') OPIS,ISNULL(SUM(K.VRIJEDNOST*K.MULT),0) VRIJEDNOST FROM DokumentMaterijal D LEFT JOIN KarticaMaterijala K ON K.TIPMAG=D.TIPMAG AND K.MAGID=D.MAGID AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK LEFT JOIN Komitenti C ON C.TIP=D.TIPKOM AND C.SIFRA=D.KOMITID WHERE D.TIPMAG=@t AND D.MAGID=@m AND D.TIPDOK=101 AND D.DATUM>=@od AND D.DATUM<DATEADD(day,1,@do) GROUP BY D.BRDOK,D.DATUM,C.NAZ1,D.OPIS ORDER BY D.DATUM,D.BRDOK";
        await using var cmd = new SqlCommand(q, con);
        cmd.Parameters.AddWithValue("@t", tip); cmd.Parameters.AddWithValue("@m", magId); cmd.Parameters.AddWithValue("@od", from.Date); cmd.Parameters.AddWithValue("@do", to.Date);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) dt.Rows.Add(r[0], r[1], r[2], r[3], r[4]);
        return dt;
    }

    public async Task<DataTable> GetProductionIssueAsync(DateTime from, DateTime to, int? unitId)
    {
        var dt = new DataTable();
        foreach (var c in "Datum|Dok|Šifra|Artikl|Količina|Bruto|Neto|Sirovina|Knjiženo|GK".Split('|')) dt.Columns.Add(c);
        await using var con = CreateConnection();
        await con.OpenAsync();
        // Knjiženo is DA if any card row of the document has GK_KNJIZENO=1. GK is one non-empty
        // BRNALDOK chosen by TOP(1) without ORDER BY. Missing batch_record rows give quantities of
        // 0.
        const string q = @"SELECT H.DATUM,H.BRDOKPRO,H.SIFRART,H.NAZART,H.KOLIC,
ISNULL(B.KOLIC_BRUTO,0),ISNULL(B.KOLIC_NETO,0),ISNULL(H.OPIS,''),
CASE WHEN EXISTS(SELECT 1 FROM KarticaMaterijala K WHERE K.TIPMAG=H.TIPMAG AND K.MAGID=H.MAGID AND K.TIPDOK=H.TIPDOK AND K.BRDOK=H.BRDOKPRO AND K.GK_KNJIZENO=1) THEN 'DA' ELSE 'NE' END,
(SELECT TOP(1) BRNALDOK FROM KarticaMaterijala K WHERE K.TIPMAG=H.TIPMAG AND K.MAGID=H.MAGID AND K.TIPDOK=H.TIPDOK AND K.BRDOK=H.BRDOKPRO AND ISNULL(K.BRNALDOK,'')<>'')
FROM DokumentMaterijalPRO H LEFT JOIN batch_record B ON B.PRO_ID=H.PRO_ID
WHERE (@u IS NULL OR H.MAGID=@u) AND H.DATUM>=@od AND H.DATUM<DATEADD(day,1,@do) ORDER BY H.DATUM,H.BRDOKPRO";
        await using var cmd = new SqlCommand(q, con);
        // A null unitId is sent as DBNull, so @u IS NULL holds and documents from every MAGID are
        // included.
        cmd.Parameters.AddWithValue("@u", unitId.HasValue ? unitId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@od", from.Date); cmd.Parameters.AddWithValue("@do", to.Date);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) dt.Rows.Add(r[0], r[1], r[2], r[3], r[4], r[5], r[6], r[7], r[8], r[9] == DBNull.Value ? "" : r[9]);
        return dt;
    }
}
