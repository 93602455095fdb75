/*
 * Builds a stock card for one material in one warehouse over a date range, after a view-rights
 * check, and returns it as a table of formatted text. Rows come from card entries joined to their
 * documents and, where present, partners, ordered by date, document type, number and line.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Data.Common;
using talriNix.Models;
using talriNix.Shared.Security;

namespace talriNix.Services;

public sealed partial class MaterialService
{
    public async Task<DataTable> GetCardReportAsync(string tipMag, int magId, int matId, DateTime from, DateTime to)
    {
        await ModuleAccess.DemandAsync("Materijalno", RightAction.View, tipMag, magId);
        var tb = new DataTable();
        // Columns added by name alone are string-typed, so every cell holds preformatted text.
        foreach (var c in new[] { "Datum", "Tip", "Broj", "Opis", "Komitent", "Ulaz", "Izlaz", "Cijena", "Vrijednost" }) tb.Columns.Add(c);
        await using var cn = CreateConnection();
        await cn.OpenAsync();
        // The `< DATEADD(day,1,@do)` bound keeps the whole last day, including rows with a time of
        // day.
        const string sql = "SELECT D.DATUM,K.TIPDOK,K.BRDOK,ISNULL(D.OPIS,''),ISNULL(C.NAZ1,''),K.KOLICINA,K.CIJENA,K.VRIJEDNOST,K.MULT FROM KarticaMaterijala K JOIN DokumentMaterijal D ON D.TIPMAG=K.TIPMAG AND D.MAGID=K.MAGID AND D.TIPDOK=K.TIPDOK AND D.BRDOK=K.BRDOK LEFT JOIN Komitenti C ON C.TIP=D.TIPKOM AND C.SIFRA=D.KOMITID WHERE K.TIPMAG=@tm AND K.MAGID=@mi AND K.TIPMAT='M' AND K.MATID=@m AND D.DATUM>=@od AND D.DATUM<DATEADD(day,1,@do) ORDER BY D.DATUM,K.TIPDOK,K.BRDOK,K.RBR";
        await using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@tm", tipMag); cmd.Parameters.AddWithValue("@mi", magId); cmd.Parameters.AddWithValue("@m", matId);
        cmd.Parameters.AddWithValue("@od", from.Date); cmd.Parameters.AddWithValue("@do", to.Date);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var m = Convert.ToInt32(r[8]);
            // The multiplier sets direction: a quantity of 2.5 with a multiplier of -1 gives -2.5,
            // shown as 2.500 under Izlaz. Zero leaves both columns blank.
            var ulaz = Convert.ToDecimal(r[5]) * m;
            var vrijednost = Convert.ToDecimal(r[7]) * m;
            tb.Rows.Add(Convert.ToDateTime(r[0]).ToString("dd.MM.yyyy"), MaterialDocumentTypes.Name(Convert.ToInt32(r[1])), r[2], r[3], r[4], ulaz > decimal.Zero ? ulaz.ToString("N3") : "", ulaz < decimal.Zero ? Math.Abs(ulaz).ToString("N3") : "", Convert.ToDecimal(r[6]).ToString("N4"), vrijednost.ToString("N2"));
        }
        return tb;
    }
}
