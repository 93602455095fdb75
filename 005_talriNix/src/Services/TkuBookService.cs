using Microsoft.Data.SqlClient;
using talriNix.Data;
using talriNix.Models;

namespace talriNix.Services;

/// <summary>Trgovačka knjiga za trgovačke usluge (obrazac TKU): izlazni računi usluga (104) i njihovi storno računi (3) u periodu.</summary>
public sealed class TkuBookService
{
    public async Task<List<TkuBookRow>> LoadAsync(DateTime from, DateTime to)
    {
        if (AppSession.Firma is null) throw new InvalidOperationException("Nije odabrana poslovna baza.");
        await using var cn = DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza);
        await cn.OpenAsync();
        // IZNOS sums the card lines, each IZNOS*MULT rounded to 2 decimals before summing; a
        // document without lines gives 0. TIPDOK DESC puts 104 before 3 on the same day.
        await using var cmd = new SqlCommand("""
SELECT d.DATUM,d.BRDOK,ISNULL(k.NAZ1,'') PARTNER,ISNULL(d.OPIS,'') OPIS,
       ISNULL((SELECT SUM(ROUND(c.IZNOS*c.MULT,2)) FROM BlagajnaKartica c
               WHERE c.TIPBLAG=d.TIPBLAG AND c.BLAGID=d.BLAGID AND c.TIPDOK=d.TIPDOK AND c.BRDOK=d.BRDOK),0) IZNOS,
       ISNULL(d.KNJIZENO,0) KNJIZENO,d.BRNAL
FROM BlagajnaDokument d
LEFT JOIN Komitenti k ON k.TIP=d.TIPKOM AND k.SIFRA=d.KOMITID
WHERE d.TIPBLAG='F' AND d.BLAGID=0 AND d.TIPDOK IN (104,3) AND d.DATUM>=@od AND d.DATUM<DATEADD(day,1,@do)
ORDER BY d.DATUM,d.TIPDOK DESC,d.BRDOK
""", cn);
        // Dates are cut to midnight and the query uses < DATEADD(day,1,@do), so the whole last day
        // is included even when DATUM carries a time.
        cmd.Parameters.AddWithValue("@od", from.Date);
        cmd.Parameters.AddWithValue("@do", to.Date);
        var rows = new List<TkuBookRow>();
        await using var rd = await cmd.ExecuteReaderAsync();
        // RedniBroj is 1-based and follows the query order.
        while (await rd.ReadAsync())
            rows.Add(new TkuBookRow
            {
                RedniBroj = rows.Count + 1,
                Datum = Convert.ToDateTime(rd["DATUM"]),
                BrojDokumenta = Convert.ToInt32(rd["BRDOK"]),
                Partner = rd["PARTNER"].ToString() ?? "",
                Opis = rd["OPIS"].ToString() ?? "",
                IznosNaknade = Convert.ToDecimal(rd["IZNOS"]),
                Knjizeno = Convert.ToInt32(rd["KNJIZENO"]) != 0,
                BrojNaloga = rd["BRNAL"] == DBNull.Value ? null : Convert.ToInt32(rd["BRNAL"])
            });
        return rows;
    }
}
