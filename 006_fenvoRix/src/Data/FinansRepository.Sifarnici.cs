/*
 * Reads and writes lookup data for finance and goods documents in SQL Server: partners, goods with
 * per-object stock and prices, accounts, assortments, municipalities, and production documents
 * with their items fetched through stored procedures. Each public method opens its own
 * SqlConnection from _cs, runs one or two parameterized commands, maps the rows into model
 * objects, trims text and turns NULLs into empty strings or zeros, then disposes everything. The
 * goods reads and the assortment save first await a UserAccess demand before any connection is
 * opened. Calls share no state beyond the connection string.
 */
using System.Data;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using talriNix.Shared.Security;
using FinansWpf.Models;
using FinansWpf.Services;
using Microsoft.Data.SqlClient;

namespace FinansWpf.Data;
public sealed partial class FinansRepository
{
    /// <summary>
    /// Returns null without touching the database when sifra is not positive or tip is blank or
    /// "-". ISNULL on every selected column keeps GetString from meeting DBNull; a missing PDV flag
    /// reads as 1, so Pdv comes back true, and a missing SIFOPST becomes 0. Readers use fixed
    /// ordinals, so the SELECT column order and the initializer must change together.
    /// </summary>
    public async Task<Komitent?> DajKomitentaDetaljnoAsync(string tip,int sifra){if(sifra<=0||string.IsNullOrWhiteSpace(tip)||tip=="-")return null;await using var cn=new SqlConnection(_cs);await cn.OpenAsync();await using var cmd=new SqlCommand(@"SELECT TOP 1 TIP,SIFRA,ISNULL(NAZ1,''),ISNULL(NAZ2,''),ISNULL(NAZ3,''),ISNULL(NAZ4,''),ISNULL(POSTA,''),ISNULL(NAZ5,''),ISNULL(PDVBROJ,''),ISNULL(NAZ6,''),ISNULL(NAZ7,''),ISNULL(KONTO,''),ISNULL(PROTUKONTO,''),ISNULL(SIFOPST,0),ISNULL(PDV,1) FROM Komitenti WHERE TIP=@tip AND SIFRA=@sifra",cn);cmd.Parameters.AddWithValue("@tip",tip);cmd.Parameters.AddWithValue("@sifra",sifra);await using var r=await cmd.ExecuteReaderAsync();if(!await r.ReadAsync())return null;return new Komitent{Tip=r.GetString(0).Trim(),Sifra=r.GetInt32(1),Naziv=r.GetString(2).Trim(),Naziv2=r.GetString(3).Trim(),PdvBroj=r.GetString(4).Trim(),Adresa=r.GetString(5).Trim(),Posta=r.GetString(6).Trim(),Mjesto=r.GetString(7).Trim(),IdBroj=r.GetString(8).Trim(),Naziv6=r.GetString(9).Trim(),Naziv7=r.GetString(10).Trim(),Konto=r.GetString(11).Trim(),ProtuKonto=r.GetString(12).Trim(),SifOpst=Convert.ToInt32(r.GetValue(13)),Pdv=Convert.ToInt32(r.GetValue(14))!=0};}
    /// <summary>
    /// Picks the register by object type: "M" reads TKM_BROJ from the TKM register, and any other
    /// type reads TK_BROJ from the TKV register. Only these fixed literals are spliced into the
    /// SQL; all values are parameters. When the table does not exist, the IF produces no result
    /// set, so ExecuteScalar yields null and the method returns null, as it does for a missing row,
    /// a NULL number or a non-positive brDok. Only the year of datum is matched.
    /// </summary>
    public async Task<int?> DajBrojTkAsync(string tipObj, int sifObj, int tipDok, int brDok, DateTime datum){if(brDok<=0)return null;var (evidencija,broj)=tipObj=="M"?("dbo.FinansTKMEvidencija","TKM_BROJ"):("dbo.FinansTKVEvidencija","TK_BROJ");await using var cn=new SqlConnection(_cs);await cn.OpenAsync();await using var cmd=new SqlCommand($"IF OBJECT_ID('{evidencija}','U') IS NOT NULL SELECT {broj} FROM {evidencija} WHERE TIPOBJ=@to AND SIFOBJ=@so AND GODINA=@g AND TIPDOK=@td AND BRDOK=@bd",cn);cmd.Parameters.AddWithValue("@to",tipObj);cmd.Parameters.AddWithValue("@so",sifObj);cmd.Parameters.AddWithValue("@g",datum.Year);cmd.Parameters.AddWithValue("@td",tipDok);cmd.Parameters.AddWithValue("@bd",brDok);var o=await cmd.ExecuteScalarAsync();return o==null||o is DBNull?null:Convert.ToInt32(o);}
    public async Task<Roba?> DajRobuDetaljnoAsync(string tipObj, int sifObj, int sifRob)
    {
        await UserAccess.DemandAsync(_cs, tipObj, sifObj, RightAction.View);
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        // The LEFT JOINs still return an item that has no tariff or no stock row for this object;
        // those columns fall back to 0. NC prefers the object's stock price, then the item's own
        // NC, then 0. The method returns null only when SIFROB is not in Robe.
        await using var cmd = new SqlCommand(@"SELECT TOP 1 R.SIFROB,ISNULL(R.BARKOD,''),ISNULL(R.NAZIV,''),ISNULL(R.JMJ,''),ISNULL(R.ASORTIMAN,0),ISNULL(R.PROIZVOD,0),ISNULL(T.PPP,0),ISNULL(K.KOLICINA,0),ISNULL(K.FC,0),COALESCE(K.NC,R.NC,0),ISNULL(K.CIJENA,0)
FROM Robe R LEFT JOIN Tarife T ON R.TARID=T.SIFTAR LEFT JOIN RobaKolicina K ON K.SIFROB=R.SIFROB AND K.TIPOBJ=@to AND K.SIFOBJ=@so WHERE R.SIFROB=@sr", cn);
        cmd.Parameters.AddWithValue("@to", tipObj);
        cmd.Parameters.AddWithValue("@so", sifObj);
        cmd.Parameters.AddWithValue("@sr", sifRob);
        await using var rd = await cmd.ExecuteReaderAsync();
        if (!await rd.ReadAsync())
        {
            return null;
        }

        return new Roba
        {
            SifRob = Convert.ToInt32(rd.GetValue(0)),
            BarKod = Convert.ToString(rd.GetValue(1))?.Trim() ?? "",
            Naziv = Convert.ToString(rd.GetValue(2))?.Trim() ?? "",
            Jmj = Convert.ToString(rd.GetValue(3))?.Trim() ?? "",
            Asortiman = Convert.ToInt32(rd.GetValue(4)),
            Proizvod = Convert.ToInt32(rd.GetValue(5)),
            PdvProc = Convert.ToDouble(rd.GetValue(6)),
            Kolicina = Convert.ToDouble(rd.GetValue(7)),
            Fc = Convert.ToDouble(rd.GetValue(8)),
            Nc = Convert.ToDouble(rd.GetValue(9)),
            Cijena = Convert.ToDouble(rd.GetValue(10))
        };
    }

    /// <summary>
    /// proizvod values above 1 (the default 2) and negative asortiman values (the default -1)
    /// switch their filters off inside the SQL. For example, proizvod=1 with asortiman=-1 returns
    /// only items whose PROIZVOD is 1, in every assortment. Unlike the detail read, NC here does
    /// not fall back to the item master and is 0 without a stock row for the object.
    /// </summary>
    public async Task<List<Roba>> DajRobuAsync(string tipObj, int sifObj, int proizvod = 2, int asortiman = -1)
    {
        await UserAccess.DemandAsync(_cs, tipObj, sifObj, RightAction.View);
        var result = new List<Roba>();
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var cmd = new SqlCommand(@"
SELECT R.SIFROB,ISNULL(R.BARKOD,'') BARKOD,ISNULL(R.NAZIV,'') NAZIV,ISNULL(R.JMJ,'') JMJ,
       ISNULL(T.TAR,'') TAR,ISNULL(T.PPP,0) PPP,ISNULL(K.KOLICINA,0) KOLICINA,ISNULL(K.FC,0) FC,
       ISNULL(K.NC,0) NC,ISNULL(K.CIJENA,0) CIJENA,ISNULL(R.ASORTIMAN,0) ASORTIMAN,
       ISNULL(R.PROIZVOD,0) PROIZVOD,ISNULL(R.KATID,'') KATID,ISNULL(R.ZAUSTAVI,0) ZAUSTAVI
FROM dbo.Robe R
LEFT JOIN dbo.Tarife T ON T.SIFTAR=R.TARID
LEFT JOIN dbo.RobaKolicina K ON K.SIFROB=R.SIFROB AND K.TIPOBJ=@tipObj AND K.SIFOBJ=@sifObj
WHERE (@proizvod>1 OR ISNULL(R.PROIZVOD,0)=@proizvod)
  AND (@asortiman<0 OR ISNULL(R.ASORTIMAN,0)=@asortiman)
ORDER BY R.SIFROB", cn);
        cmd.Parameters.AddWithValue("@tipObj", tipObj);
        cmd.Parameters.AddWithValue("@sifObj", sifObj);
        cmd.Parameters.AddWithValue("@proizvod", proizvod);
        cmd.Parameters.AddWithValue("@asortiman", asortiman);
        await using var rd = await cmd.ExecuteReaderAsync();
        while (await rd.ReadAsync())
        {
            // Columns are read by the aliases given in the SELECT, so renaming an alias breaks
            // this mapping. Zaustavi is true for any nonzero value.
            result.Add(new Roba
            {
                SifRob = Convert.ToInt32(rd["SIFROB"]),
                BarKod = Convert.ToString(rd["BARKOD"])?.Trim() ?? "",
                Naziv = Convert.ToString(rd["NAZIV"])?.Trim() ?? "",
                Jmj = Convert.ToString(rd["JMJ"])?.Trim() ?? "",
                Tarifa = Convert.ToString(rd["TAR"])?.Trim() ?? "",
                PdvProc = Convert.ToDouble(rd["PPP"]),
                Kolicina = Convert.ToDouble(rd["KOLICINA"]),
                Fc = Convert.ToDouble(rd["FC"]),
                Nc = Convert.ToDouble(rd["NC"]),
                Cijena = Convert.ToDouble(rd["CIJENA"]),
                Asortiman = Convert.ToInt32(rd["ASORTIMAN"]),
                Proizvod = Convert.ToInt32(rd["PROIZVOD"]),
                KatId = Convert.ToString(rd["KATID"])?.Trim() ?? "",
                Zaustavi = Convert.ToInt32(rd["ZAUSTAVI"]) != 0
            });
        }
        return result;
    }

    public async Task<List<(string Konto,string Opis)>> DajTrazenaKontaAsync(string traz, int max=200)
    {
        traz=(traz??"").Trim();
        var ret=new List<(string,string)>();
        await using var cn=new SqlConnection(_cs);await cn.OpenAsync();
        await using var c=new SqlCommand(@"SELECT TOP (@max) RTRIM(konto),ISNULL(opis,'') FROM dbo.Konta
WHERE @q='' OR RTRIM(konto) LIKE @like OR ISNULL(opis,'') LIKE @like ORDER BY RTRIM(konto)",cn);
        c.Parameters.AddWithValue("@max",max); c.Parameters.AddWithValue("@q",traz); c.Parameters.AddWithValue("@like","%"+traz+"%");
        await using var r=await c.ExecuteReaderAsync(); while(await r.ReadAsync())ret.Add((Convert.ToString(r.GetValue(0))?.Trim()??"",Convert.ToString(r.GetValue(1))?.Trim()??""));
        return ret;
    }

    public async Task<CijenaOdredistaInfo> DajCijenuOdredistaAsync(string tipObj, int sifObj, int sifRob, int asortiman)
    {
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        double cijena = 0, nc = 0, fc = 0;
        bool postoji = false;
        // Both commands run one after the other on one connection. The first reader is disposed
        // when its using block ends, before the second command executes. If no stock row exists,
        // postoji stays false and all three prices stay 0.
        await using (var c = new SqlCommand(@"SELECT TOP 1 ISNULL(CIJENA,0),ISNULL(NC,0),ISNULL(FC,0)
FROM RobaKolicina WHERE TIPOBJ=@to AND SIFOBJ=@so AND SIFROB=@sr", cn))
        {
            c.Parameters.AddWithValue("@to", tipObj);
            c.Parameters.AddWithValue("@so", sifObj);
            c.Parameters.AddWithValue("@sr", sifRob);
            await using var r = await c.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                postoji = true;
                cijena = Convert.ToDouble(r.GetValue(0));
                nc = Convert.ToDouble(r.GetValue(1));
                fc = Convert.ToDouble(r.GetValue(2));
            }
        }

        double minMarza = 0;
        bool imaMinMarzu = false;
        // COL_LENGTH checks whether Asortimani has a MINMARZ column. Without it, the batch returns
        // the row (false, 0). With it but with no matching assortment, no row comes back and
        // imaMinMarzu stays false. A matching row with a NULL margin gives true with a margin of
        // 0.
        await using (var c = new SqlCommand(@"IF COL_LENGTH('dbo.Asortimani','MINMARZ') IS NOT NULL
BEGIN
    SELECT CAST(1 AS bit), ISNULL(CAST(MINMARZ AS float),0) FROM Asortimani WHERE SIFASORT=@a
END
ELSE
BEGIN
    SELECT CAST(0 AS bit), CAST(0 AS float)
END", cn))
        {
            c.Parameters.AddWithValue("@a", asortiman);
            await using var r = await c.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                imaMinMarzu = Convert.ToBoolean(r.GetValue(0));
                minMarza = Convert.ToDouble(r.GetValue(1));
            }
        }
        return new CijenaOdredistaInfo(postoji, cijena, nc, fc, minMarza, imaMinMarzu);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so there are three accepted cases, each needing KomitId
    /// &gt; 0: types 51 or 54 with partner type M or V, type 55 with S, and type 56 with G.
    /// </summary>
    private static bool JeParniPrenos(RobniDokument d)=>d.TipDok is 51 or 54&&d.KomitId>0&&d.TipKom is "M"or"V"||d.TipDok==55&&d.KomitId>0&&d.TipKom=="S"||d.TipDok==56&&d.KomitId>0&&d.TipKom=="G";
    /// <summary>
    /// Maps 55 to 1 and 54 to 6; every other value, including 51 and 56, maps to 2.
    /// </summary>
    private static int UlazniTipZaPrenos(int izlazniTip)=>izlazniTip==55?1:izlazniTip==54?6:2;

    public async Task<List<ProizvodniDokumentInfo>> DajProizvodneDokumenteAsync(int proizvodniObjekat, string odredisniTip, int odredisniObjekat)
    {
        var list = new List<ProizvodniDokumentInfo>();
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        // The source object type is fixed to "S". A NULL KNJIZENO is treated as not posted.
        await using var cmd = new SqlCommand("DajRobneDokumenteZaPrenosPRO", cn) { CommandType = CommandType.StoredProcedure };
        cmd.Parameters.AddWithValue("@tipIzvor", "S");
        cmd.Parameters.AddWithValue("@objIzvor", proizvodniObjekat);
        cmd.Parameters.AddWithValue("@tipKomit", odredisniTip);
        cmd.Parameters.AddWithValue("@komit", odredisniObjekat);
        await using var rd = await cmd.ExecuteReaderAsync();
        while (await rd.ReadAsync())
            list.Add(new ProizvodniDokumentInfo
            {
                BrDok = Convert.ToInt32(rd["BRDOK"]),
                Naziv = Convert.ToString(rd["NAZIV"])?.Trim() ?? "",
                TipMag = Convert.ToString(rd["TIPMAG"])?.Trim() ?? "S",
                MagId = Convert.ToInt32(rd["MAGID"]),
                KomitId = Convert.ToInt32(rd["KOMITID"]),
                Datum = Convert.ToDateTime(rd["DATUM"]),
                Knjizeno = rd["KNJIZENO"] != DBNull.Value && Convert.ToBoolean(rd["KNJIZENO"])
            });
        return list;
    }

    public async Task<List<RobnaStavka>> DajStavkeProizvodnogDokumentaAsync(int proizvodniObjekat, int brDok)
    {
        var list = new List<RobnaStavka>();
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        // Reads items of document type 5 in an "S" object.
        await using var cmd = new SqlCommand("DajKarticuRobnogDokumentaPRO", cn) { CommandType = CommandType.StoredProcedure };
        cmd.Parameters.AddWithValue("@tipObj", "S");
        cmd.Parameters.AddWithValue("@sifObj", proizvodniObjekat);
        cmd.Parameters.AddWithValue("@tipDok", 5);
        cmd.Parameters.AddWithValue("@brdok", brDok);
        await using var rd = await cmd.ExecuteReaderAsync();
        // Builds a case-insensitive map from column name to ordinal, so the helpers below return
        // null, 0 or "" when a column is absent or NULL instead of failing. Duplicate column names
        // in the result would make ToDictionary throw.
        var ord = Enumerable.Range(0, rd.FieldCount).ToDictionary(i => rd.GetName(i), i => i, StringComparer.OrdinalIgnoreCase);
        int? CijeliBroj(string n) => ord.TryGetValue(n, out var i) && !rd.IsDBNull(i) ? Convert.ToInt32(rd.GetValue(i)) : null;
        double Broj(string n) => ord.TryGetValue(n, out var i) && !rd.IsDBNull(i) ? Convert.ToDouble(rd.GetValue(i)) : 0;
        string Tekst(string n) => ord.TryGetValue(n, out var i) && !rd.IsDBNull(i) ? Convert.ToString(rd.GetValue(i))?.Trim() ?? "" : "";
        while (await rd.ReadAsync())
        {
            // The price falls back to DUZCIJENA when CIJENA1 is zero or negative. For example,
            // CIJENA1=0 and DUZCIJENA=12.5 set both Cijena and DuzCijena to 12.5. Rbr numbers the
            // items 1, 2, 3… in reader order, whatever numbering the procedure returns.
            var c = Broj("CIJENA1"); if (c <= 0) c = Broj("DUZCIJENA");
            list.Add(new RobnaStavka { Rbr = list.Count + 1, SifRob = CijeliBroj("SIFROB") ?? 0, BarKod = Tekst("BARKOD"), NazivRobe = Tekst("NAZIVROBE"), Jmj = Tekst("JMJ"), Kolicina = Broj("KOLICINA"), Fc = Broj("FC"), Nc = Broj("NC"), Cijena = c, DuzCijena = c, PdvProc = Broj("PPP"), Ruc = Broj("RUC") });
        }
        return list;
    }

    public async Task<List<Asortiman>> DajAsortimaneAsync()
    {
        var list = new List<Asortiman>(); await using var cn = new SqlConnection(_cs); await cn.OpenAsync();
        await using var c = new SqlCommand(@"SELECT SIFASORT,ISNULL(NAZIV,''),ISNULL(MINMARZ,0),ISNULL(BEZKOL,0) FROM Asortimani ORDER BY SIFASORT", cn);
        await using var r = await c.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(new Asortiman { SifAsort = Convert.ToInt32(r.GetValue(0)), Naziv = Convert.ToString(r.GetValue(1))?.Trim() ?? "", MinMarza = Convert.ToDouble(r.GetValue(2)), BezKontroleKolicine = Convert.ToBoolean(r.GetValue(3)) });
        return list;
    }

    public async Task<int> DajNovuSifruAsortimanaAsync()
    {
        await using var cn = new SqlConnection(_cs); await cn.OpenAsync();
        // The next code is the highest existing code plus one; an empty table gives 1. The code is
        // only read here, not reserved.
        await using var c = new SqlCommand("SELECT ISNULL(MAX(SIFASORT),0)+1 FROM Asortimani", cn);
        return Convert.ToInt32(await c.ExecuteScalarAsync());
    }

    public async Task SnimiAsortimanAsync(Asortiman a, bool novi)
    {
        // The novi flag is passed to the access check, so creating and editing master data can
        // require different rights.
        await UserAccess.DemandMasterAsync(_cs, novi);
        // Accepts codes from 0 to 32767 and names from 1 to 50 characters that are not just
        // whitespace. It rejects NaN, infinite and negative margins before any connection is
        // opened.
        if (a.SifAsort < 0 || a.SifAsort > 32767 || string.IsNullOrWhiteSpace(a.Naziv) || a.Naziv.Length > 50 || !double.IsFinite(a.MinMarza) || a.MinMarza < 0)
            throw new InvalidOperationException("Provjeri šifru asortimana, naziv (do 50 znakova) i nenegativnu minimalnu maržu.");
        await using var cn = new SqlConnection(_cs); await cn.OpenAsync();
        // An update also resets SYNC to 0; an insert leaves SYNC to the table. An update for a
        // code that does not exist changes no rows, and the affected-row count is ignored.
        var sql = novi
            ? "INSERT INTO Asortimani(SIFASORT,NAZIV,MINMARZ,BEZKOL) VALUES(@s,@n,@m,@b)"
            : "UPDATE Asortimani SET NAZIV=@n,MINMARZ=@m,BEZKOL=@b,SYNC=0 WHERE SIFASORT=@s";
        await using var c = new SqlCommand(sql, cn);
        c.Parameters.AddWithValue("@s", a.SifAsort);
        c.Parameters.AddWithValue("@n", a.Naziv);
        c.Parameters.AddWithValue("@m", a.MinMarza);
        // The flag is stored as 1 or 0.
        c.Parameters.AddWithValue("@b", a.BezKontroleKolicine ? 1 : 0);
        await c.ExecuteNonQueryAsync();
    }

    public async Task<List<Opstina>> DajOpstineAsync()
    {
        var list = new List<Opstina>(); await using var cn = new SqlConnection(_cs); await cn.OpenAsync();
        // Sorted by name, then by code to break ties between equal names; a NULL LOKACIJA becomes
        // 0.
        await using var c = new SqlCommand("SELECT SIFRA,ISNULL(NAZIV,''),ISNULL(LOKACIJA,0) FROM Opstine ORDER BY NAZIV,SIFRA", cn);
        await using var r = await c.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(new Opstina { Sifra = Convert.ToInt32(r.GetValue(0)), Naziv = Convert.ToString(r.GetValue(1))?.Trim() ?? "", Lokacija = Convert.ToInt32(r.GetValue(2)) });
        return list;
    }
    /// <summary>
    /// Uses the same MAX+1 rule as assortment codes, giving 1 for an empty table.
    /// </summary>
    public async Task<int> DajNovuSifruOpstineAsync(){await using var cn=new SqlConnection(_cs);await cn.OpenAsync();await using var c=new SqlCommand("SELECT ISNULL(MAX(SIFRA),0)+1 FROM Opstine",cn);return Convert.ToInt32(await c.ExecuteScalarAsync());}
}
