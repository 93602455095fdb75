/*
 * Reads and maintains goods documents and their partners (komitenti) in SQL Server, with every
 * method opening its own connection from the stored connection string and disposing it before
 * returning. Documents are always addressed by the four-part key TIPOBJ, SIFOBJ, TIPDOK and BRDOK,
 * which the numbering, navigation, list and history methods all share. The list and history
 * queries identify a storno by searching OPIS text for the tag "STORNO DOKUMENTA " plus the
 * cancelled document's key. Apart from the connection string, no state is shared, so the methods
 * can be called in any order.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using FinansWpf.Models;
using FinansWpf.Services;
using talriNix.Shared.Security;

namespace FinansWpf.Data;

public sealed partial class FinansRepository
{
    /// <summary>
    /// Connection string used to build a fresh SqlConnection in every method; no connection is kept
    /// open between calls.
    /// </summary>
    private readonly string _cs;
    public FinansRepository(string connectionString) { _cs = connectionString; }

    public async Task<bool> TestConnectionAsync()
    {
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var cmd = new SqlCommand("SELECT 1", cn);
        var x = await cmd.ExecuteScalarAsync();
        // Returns true only when the server answers the probe with 1. A failure to open the
        // connection surfaces as an exception from OpenAsync, not as false.
        return Convert.ToInt32(x) == 1;
    }

    public async Task<int> OsigurajOsnovnaVozilaZaSveAsync()
    {
        // Dopunjava se samo ono što nedostaje: osnovno vozilo (SIFRA=0).
        // Postojeća vozila se ne diraju.
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        // Returns 0 without inserting if either table is missing. Otherwise it adds a placeholder
        // vehicle SIFRA=0 for each partner of type K, M, V, S or G with SIFRA >= 0 that has none
        // yet. @@ROWCOUNT is read directly after the INSERT, so the result is the number of rows
        // inserted. A second run returns 0 because NOT EXISTS then filters out every partner.
        await using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.Komitenti','U') IS NULL OR OBJECT_ID('dbo.KomitentiVozila','U') IS NULL
BEGIN
    SELECT 0;
    RETURN;
END;

INSERT INTO dbo.KomitentiVozila(TIPKOM,SIFKOM,SIFRA,TIP,REGOZNAKA,MARKA,OPIS,SYNC)
SELECT K.TIP,K.SIFRA,0,'-',N'NEPOZNATO',N'',N'',0
FROM dbo.Komitenti K
WHERE K.TIP IN ('K','M','V','S','G')
  AND K.SIFRA >= 0
  AND EXISTS (SELECT 1 FROM dbo.Komitenti KP WHERE KP.TIP=K.TIP AND KP.SIFRA=K.SIFRA)
  AND NOT EXISTS (
      SELECT 1
      FROM dbo.KomitentiVozila KV
      WHERE KV.TIPKOM=K.TIP AND KV.SIFKOM=K.SIFRA AND KV.SIFRA=0
  );
SELECT @@ROWCOUNT;", cn);
        var x = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(x);
    }

    public async Task<int> DajNoviDokumentAsync(string tipObj, int sifObj, int tipDok)
    {
        // Type 0 always gets number 1, and no query is run.
        if (tipDok == 0) return 1;
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        // The next number is the highest existing one plus 1, so gaps are not reused. With no
        // documents ISNULL gives 0+1=1; with numbers 1, 2 and 7 it gives 8.
        await using var cmd = new SqlCommand("SELECT ISNULL(MAX(BRDOK),0)+1 FROM RobaDokument WHERE TIPOBJ=@tipObj AND SIFOBJ=@sifObj AND TIPDOK=@tipDok", cn);
        cmd.Parameters.AddWithValue("@tipObj", tipObj);
        cmd.Parameters.AddWithValue("@sifObj", sifObj);
        cmd.Parameters.AddWithValue("@tipDok", tipDok);
        var x = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(x);
    }


    /// <summary>
    /// Number of the closest earlier document of the same object and type, or null when brDok is
    /// the first.
    /// </summary>
    public async Task<int?> DajPrethodniBrojAsync(string tipObj, int sifObj, int tipDok, int brDok)
        => await DajBrojAsync("SELECT MAX(BRDOK) FROM RobaDokument WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK<@bd", tipObj, sifObj, tipDok, brDok);

    /// <summary>
    /// Number of the closest later document of the same object and type, or null when brDok is the
    /// last.
    /// </summary>
    public async Task<int?> DajSljedeciBrojAsync(string tipObj, int sifObj, int tipDok, int brDok)
        => await DajBrojAsync("SELECT MIN(BRDOK) FROM RobaDokument WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK>@bd", tipObj, sifObj, tipDok, brDok);

    private async Task<int?> DajBrojAsync(string sql, string tipObj, int sifObj, int tipDok, int brDok)
    {
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var c = new SqlCommand(sql, cn);
        c.Parameters.AddWithValue("@to", tipObj);
        c.Parameters.AddWithValue("@so", sifObj);
        c.Parameters.AddWithValue("@td", tipDok);
        c.Parameters.AddWithValue("@bd", brDok);
        var x = await c.ExecuteScalarAsync();
        return x == null || x == DBNull.Value ? null : Convert.ToInt32(x);
    }

    public async Task<List<Komitent>> DajKomitenteAsync(string tipKom, string tipObj, int sifObj, int tipDok)
    {
        var result = new List<Komitent>();
        // "-" means no partner type, so an empty list is returned without a query.
        if (tipKom == "-") return result;

        string sql;
        // Types 6 and 54 exclude the partner whose SIFRA equals sifObj. When the object is not "M"
        // and the type is above 100, SIFRA 0 is excluded. All other cases return every partner of
        // the type.
        if (tipDok is 6 or 54)
            sql = "SELECT TIP,SIFRA,ISNULL(NAZ1,''),ISNULL(PDVBROJ,''),ISNULL(NAZ3,''),ISNULL(NAZ4,''),ISNULL(NAZ5,'') FROM Komitenti WHERE TIP=@tip AND SIFRA<>@sifObj ORDER BY SIFRA";
        else if (tipObj != "M" && tipDok > 100)
            sql = "SELECT TIP,SIFRA,ISNULL(NAZ1,''),ISNULL(PDVBROJ,''),ISNULL(NAZ3,''),ISNULL(NAZ4,''),ISNULL(NAZ5,'') FROM Komitenti WHERE TIP=@tip AND SIFRA<>0 ORDER BY SIFRA";
        else
            sql = "SELECT TIP,SIFRA,ISNULL(NAZ1,''),ISNULL(PDVBROJ,''),ISNULL(NAZ3,''),ISNULL(NAZ4,''),ISNULL(NAZ5,'') FROM Komitenti WHERE TIP=@tip ORDER BY SIFRA";

        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@tip", tipKom);
        // Always added; the SqlClient accepts parameters that the chosen SQL does not reference.
        cmd.Parameters.AddWithValue("@sifObj", sifObj);
        await using var rd = await cmd.ExecuteReaderAsync();
        while (await rd.ReadAsync())
        {
            // Ordinals follow the SELECT order: IdBroj takes PDVBROJ, PdvBroj takes NAZ3, Adresa
            // takes NAZ4 and Mjesto takes NAZ5. ISNULL in the SQL makes GetString safe for these
            // columns.
            result.Add(new Komitent
            {
                Tip = rd.GetString(0).Trim(),
                Sifra = rd.GetInt32(1),
                Naziv = rd.GetString(2).Trim(),
                IdBroj = rd.GetString(3).Trim(),
                PdvBroj = rd.GetString(4).Trim(),
                Adresa = rd.GetString(5).Trim(),
                Mjesto = rd.GetString(6).Trim()
            });
        }
        return result;
    }


    public async Task<List<Komitent>> DajTrazeneKomitenteAsync(string tipKom, string upit, int max = 100)
    {
        var result = new List<Komitent>();
        // A blank or "-" partner type gives an empty list without a query.
        if (string.IsNullOrWhiteSpace(tipKom) || tipKom == "-") return result;
        upit = (upit ?? "").Trim();
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        // An empty search text matches every partner of the type, ranked 3 and ordered by SIFRA.
        // Otherwise a row matches when SIFRA as text starts with the text or any of the five text
        // columns contains it. Rank 0 goes to an exact SIFRA, PDVBROJ or NAZ3 match, rank 1 to
        // NAZ1 starting with the text, and rank 2 to the rest. For "12", SIFRA 12 ranks 0 and
        // SIFRA 125 ranks 2 unless its NAZ1 starts with "12".
        await using var cmd = new SqlCommand(@"SELECT TOP (@max) TIP,SIFRA,ISNULL(NAZ1,''),ISNULL(PDVBROJ,''),ISNULL(NAZ3,''),ISNULL(NAZ4,''),ISNULL(NAZ5,''),ISNULL(KONTO,''),ISNULL(PROTUKONTO,'') FROM Komitenti WHERE TIP=@tip AND (@qExact='' OR CONVERT(varchar(20),SIFRA) LIKE @qStart OR ISNULL(NAZ1,'') LIKE @qAny OR ISNULL(PDVBROJ,'') LIKE @qAny OR ISNULL(NAZ3,'') LIKE @qAny OR ISNULL(NAZ4,'') LIKE @qAny OR ISNULL(NAZ5,'') LIKE @qAny) ORDER BY CASE WHEN @qExact='' THEN 3 WHEN CONVERT(varchar(20),SIFRA)=@qExact THEN 0 WHEN ISNULL(PDVBROJ,'')=@qExact OR ISNULL(NAZ3,'')=@qExact THEN 0 WHEN ISNULL(NAZ1,'') LIKE @qStart THEN 1 ELSE 2 END, SIFRA, NAZ1", cn);
        // Caps the result at max rows after ranking, so the best matches are the ones kept.
        cmd.Parameters.AddWithValue("@max", max);
        cmd.Parameters.AddWithValue("@tip", tipKom);
        cmd.Parameters.AddWithValue("@qExact", upit);
        cmd.Parameters.AddWithValue("@qStart", upit + "%");
        cmd.Parameters.AddWithValue("@qAny", "%" + upit + "%");
        await using var rd = await cmd.ExecuteReaderAsync();
        while (await rd.ReadAsync())
        {
            result.Add(new Komitent
            {
                Tip = rd.GetString(0).Trim(),
                Sifra = rd.GetInt32(1),
                Naziv = rd.GetString(2).Trim(),
                IdBroj = rd.GetString(3).Trim(),
                PdvBroj = rd.GetString(4).Trim(),
                Adresa = rd.GetString(5).Trim(),
                Mjesto = rd.GetString(6).Trim(),
                Konto = rd.GetString(7).Trim(),
                ProtuKonto = rd.GetString(8).Trim()
            });
        }
        return result;
    }




    public async Task<List<Roba>> DajBrzuPretraguRobeAsync(string tipObj, int sifObj, int proizvod, string upit, int max = 30)
    {
        upit = (upit ?? "").Trim();
        // An empty or whitespace-only text returns an empty list without a query.
        if (upit.Length < 1) return new List<Roba>();
        // The trimmed text is passed in two argument positions. The max limit is applied in memory
        // after DajTrazeneRobeAsync returns its list.
        return (await DajTrazeneRobeAsync(tipObj, sifObj, proizvod, -1, upit, "", upit)).Take(max).ToList();
    }

    public async Task<List<DokumentListaRed>> DajListuDokumenataAsync(string tipObj, int sifObj, DateTime od, DateTime doDatuma, int? tipDok = null, string? tipKom = null, int? komitId = null, int status = 0, string? broj = null)
    {
        // The View check for this object is awaited before any connection is opened.
        await UserAccess.DemandAsync(_cs, tipObj, sifObj, RightAction.View);
        var list = new List<DokumentListaRed>();
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        // IZNOS is the sum of KOLICINA*CIJENA. Types 21, 102 and 132 always take it from
        // RobaKarticaPredracuna, booked documents take it from RobaKartica, and other documents
        // use the predračun sum if one exists, falling back to RobaKartica. STORNIRAN is 1 when a
        // booked document of the same object has OPIS containing the tag followed by a non-digit.
        // The appended '|' supplies that non-digit when the tag ends OPIS, and [^0-9] stops the
        // text for document 123 from marking document 12. The end date is exclusive of the next
        // day, so documents from any time on doDatuma are included. Status 1 keeps unbooked
        // documents, 2 keeps booked ones, 0 keeps both, and broj matches number prefixes.
        await using var c = new SqlCommand(@"SELECT D.TIPOBJ,D.SIFOBJ,D.TIPDOK,D.BRDOK,D.DATUM,ISNULL(D.TIPKOM,''),ISNULL(D.KOMITID,0),
ISNULL(KO.NAZ1,''),ISNULL(D.KNJIZENO,0),
CASE 
 WHEN D.TIPDOK IN (21,102,132) THEN ISNULL(P.IZNOS,0)
 WHEN ISNULL(D.KNJIZENO,0)<>0 THEN ISNULL(R.IZNOS,0)
 WHEN P.IZNOS IS NOT NULL THEN P.IZNOS
 ELSE ISNULL(R.IZNOS,0) -- legacy: ranije snimljen neknjižen dokument može još biti u RobaKartica
END AS IZNOS,
CASE WHEN EXISTS (SELECT 1 FROM RobaDokument S WHERE S.TIPOBJ=D.TIPOBJ AND S.SIFOBJ=D.SIFOBJ AND ISNULL(S.KNJIZENO,0)=1 AND ISNULL(S.OPIS,'')+'|' LIKE '%STORNO DOKUMENTA '+D.TIPOBJ+CONVERT(varchar(12),D.SIFOBJ)+'/'+CONVERT(varchar(12),D.TIPDOK)+'-'+CONVERT(varchar(20),D.BRDOK)+'[^0-9]%') THEN 1 ELSE 0 END AS STORNIRAN
FROM RobaDokument D
LEFT JOIN Komitenti KO ON KO.TIP=D.TIPKOM AND KO.SIFRA=D.KOMITID
LEFT JOIN (SELECT TIPOBJ,SIFOBJ,TIPDOK,BRDOK,SUM(KOLICINA*CIJENA) IZNOS FROM RobaKartica GROUP BY TIPOBJ,SIFOBJ,TIPDOK,BRDOK) R
 ON R.TIPOBJ=D.TIPOBJ AND R.SIFOBJ=D.SIFOBJ AND R.TIPDOK=D.TIPDOK AND R.BRDOK=D.BRDOK
LEFT JOIN (SELECT TIPOBJ,SIFOBJ,TIPDOK,BRDOK,SUM(KOLICINA*CIJENA) IZNOS FROM RobaKarticaPredracuna GROUP BY TIPOBJ,SIFOBJ,TIPDOK,BRDOK) P
 ON P.TIPOBJ=D.TIPOBJ AND P.SIFOBJ=D.SIFOBJ AND P.TIPDOK=D.TIPDOK AND P.BRDOK=D.BRDOK
WHERE D.TIPOBJ=@to AND D.SIFOBJ=@so AND D.DATUM>=@od AND D.DATUM<DATEADD(day,1,@do)
 AND (@td IS NULL OR D.TIPDOK=@td)
 AND (@tk IS NULL OR D.TIPKOM=@tk)
 AND (@kom IS NULL OR D.KOMITID=@kom)
 AND (@status=0 OR (@status=1 AND ISNULL(D.KNJIZENO,0)=0) OR (@status=2 AND ISNULL(D.KNJIZENO,0)<>0))
 AND (@broj='' OR CONVERT(varchar(20),D.BRDOK) LIKE @broj+'%')
ORDER BY D.DATUM DESC,D.TIPDOK,D.BRDOK DESC", cn);
        c.Parameters.AddWithValue("@to", tipObj);
        c.Parameters.AddWithValue("@so", sifObj);
        c.Parameters.AddWithValue("@od", od.Date);
        c.Parameters.AddWithValue("@do", doDatuma.Date);
        // Null filters become DBNull so that the "@x IS NULL" branches in the WHERE clause switch
        // them off.
        c.Parameters.AddWithValue("@td", (object?)tipDok ?? DBNull.Value);
        c.Parameters.AddWithValue("@tk", (object?)tipKom ?? DBNull.Value);
        c.Parameters.AddWithValue("@kom", (object?)komitId ?? DBNull.Value);
        c.Parameters.AddWithValue("@status", status);
        c.Parameters.AddWithValue("@broj", (broj ?? "").Trim());
        await using var r = await c.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            int td = Convert.ToInt32(r.GetValue(2));
            list.Add(new DokumentListaRed
            {
                TipObj = Convert.ToString(r.GetValue(0))?.Trim() ?? tipObj,
                SifObj = Convert.ToInt32(r.GetValue(1)),
                TipDok = td,
                BrDok = Convert.ToInt32(r.GetValue(3)),
                Datum = r.IsDBNull(4) ? DateTime.Today : r.GetDateTime(4),
                TipKom = Convert.ToString(r.GetValue(5))?.Trim() ?? "",
                KomitId = Convert.ToInt32(r.GetValue(6)),
                Komitent = Convert.ToString(r.GetValue(7))?.Trim() ?? "",
                Knjizeno = Convert.ToInt32(r.GetValue(8)) != 0,
                Iznos = Convert.ToDouble(r.GetValue(9)),
                Storniran = Convert.ToInt32(r.GetValue(10)) != 0,
                NazivDokumenta = NazivTipa(td)
            });
        }
        return list;
    }

    public async Task<List<DokumentIstorijaRed>> DajIstorijuDokumentaAsync(string tipObj, int sifObj, int tipDok, int brDok)
    {
        var list = new List<DokumentIstorijaRed>();
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        // History tag in the same form the storno text uses. Object "M", SIFOBJ 3, type 21 and
        // number 15 give "M3/21-15".
        string oznaka = $"{tipObj}{sifObj}/{tipDok}-{brDok}";
        // The document's own row, at most one, because the full key is given.
        await using (var c = new SqlCommand("SELECT DATUM,ISNULL(OPIS,''),ISNULL(KNJIZENO,0),ISNULL(LASTEDIT,0) FROM RobaDokument WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd", cn))
        {
            c.Parameters.AddWithValue("@to", tipObj); c.Parameters.AddWithValue("@so", sifObj); c.Parameters.AddWithValue("@td", tipDok); c.Parameters.AddWithValue("@bd", brDok);
            await using var r = await c.ExecuteReaderAsync();
            if (await r.ReadAsync()) list.Add(new DokumentIstorijaRed { Datum = r.GetDateTime(0), Dogadjaj = "Dokument", Dokument = oznaka, Opis = Convert.ToString(r.GetValue(1)) ?? "", Status = Convert.ToInt32(r.GetValue(2)) != 0 ? "KNJIŽEN" : "RADNI" });
        }
        // Nivelacija documents that point to this document through POZIV. Type 31 is labelled as a
        // rabat or price change.
        await using (var c = new SqlCommand("SELECT DATUM,TIPDOK,BRDOK,ISNULL(OPIS,''),ISNULL(KNJIZENO,0) FROM RobaNivelacijaDokument WHERE TIPOBJ=@to AND SIFOBJ=@so AND POZIV=@poz ORDER BY DATUM,BRDOK", cn))
        {
            c.Parameters.AddWithValue("@to", tipObj); c.Parameters.AddWithValue("@so", sifObj); c.Parameters.AddWithValue("@poz", oznaka);
            await using var r = await c.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(new DokumentIstorijaRed { Datum=r.GetDateTime(0), Dogadjaj=Convert.ToInt32(r.GetValue(1))==31?"Rabat / promjena cijene":"Nivelacija", Dokument=$"{tipObj}{sifObj}/{Convert.ToInt32(r.GetValue(1))}-{Convert.ToInt32(r.GetValue(2))}", Opis=Convert.ToString(r.GetValue(3))??"", Status=Convert.ToInt32(r.GetValue(4))!=0?"KNJIŽEN":"RADNI"});
        }
        // Storno documents for this document, matched with the same '|' and non-digit pattern as
        // the list query but without requiring KNJIZENO.
        await using (var c = new SqlCommand("SELECT DATUM,TIPDOK,BRDOK,ISNULL(OPIS,''),ISNULL(KNJIZENO,0) FROM RobaDokument WHERE TIPOBJ=@to AND SIFOBJ=@so AND OPIS+'|' LIKE @st ORDER BY DATUM,BRDOK", cn))
        {
            c.Parameters.AddWithValue("@to", tipObj); c.Parameters.AddWithValue("@so", sifObj); c.Parameters.AddWithValue("@st", "%STORNO DOKUMENTA " + oznaka + "[^0-9]%");
            await using var r = await c.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(new DokumentIstorijaRed { Datum=r.GetDateTime(0), Dogadjaj="STORNO", Dokument=$"{tipObj}{sifObj}/{Convert.ToInt32(r.GetValue(1))}-{Convert.ToInt32(r.GetValue(2))}", Opis=Convert.ToString(r.GetValue(3))??"", Status=Convert.ToInt32(r.GetValue(4))!=0?"KNJIŽEN":"RADNI"});
        }
        // The links table is optional. When it is missing the SELECT is skipped, the reader has no
        // rows, and nothing is added.
        await using (var c = new SqlCommand("IF OBJECT_ID('dbo.VezeDokumenata','U') IS NOT NULL\r\nSELECT V.DATUMKREIRANJA,V.VRSTAVEZE,V.IZVOR_TIPOBJ,V.IZVOR_SIFOBJ,V.IZVOR_TIPDOK,V.IZVOR_BRDOK,V.CILJ_TIPOBJ,V.CILJ_SIFOBJ,V.CILJ_TIPDOK,V.CILJ_BRDOK\r\nFROM dbo.VezeDokumenata V\r\nWHERE (V.IZVOR_TIPOBJ=@to AND V.IZVOR_SIFOBJ=@so AND V.IZVOR_TIPDOK=@td AND V.IZVOR_BRDOK=@bd)\r\n   OR (V.CILJ_TIPOBJ=@to AND V.CILJ_SIFOBJ=@so AND V.CILJ_TIPDOK=@td AND V.CILJ_BRDOK=@bd)\r\nORDER BY V.DATUMKREIRANJA", cn))
        {
            c.Parameters.AddWithValue("@to", tipObj); c.Parameters.AddWithValue("@so", sifObj); c.Parameters.AddWithValue("@td", tipDok); c.Parameters.AddWithValue("@bd", brDok);
            await using var r = await c.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                string izvor = $"{r.GetString(2).Trim()}{r.GetInt32(3)}/{r.GetInt32(4)}-{r.GetInt32(5)}";
                string cilj = $"{r.GetString(6).Trim()}{r.GetInt32(7)}/{r.GetInt32(8)}-{r.GetInt32(9)}";
                // Links where this document is either the source or the target are shown as
                // "source → target".
                list.Add(new DokumentIstorijaRed { Datum=r.GetDateTime(0), Dogadjaj=r.GetString(1), Dokument=izvor+" → "+cilj, Opis="Eksplicitna veza dokumenata", Status="VEZA"});
            }
        }
        // OrderBy is stable, so entries with equal dates keep the order in which they were
        // collected: document, nivelacije, storno entries, then links.
        return list.OrderBy(x=>x.Datum).ToList();
    }
}
