/*
 * Creates copies and reversals of goods documents and reads and writes partners, company header
 * lines and articles against SQL Server through the partial class's connection string _cs. Copying
 * and reversing both take a number from DajNoviDokumentAsync, build a new RobniDokument from the
 * source and hand it to SnimiDokumentAsync; only the reversal is then posted with
 * KnjiziDokumentAsync. The methods that query directly each open their own SqlConnection. Partner
 * reads and the partner save share a column mapping in which NAZ3, NAZ4, NAZ5 and PDVBROJ hold
 * PdvBroj, Adresa, Mjesto and IdBroj. Several methods first check user rights through UserAccess,
 * so a refused right stops the method before any database work.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using FinansWpf.Models;

namespace FinansWpf.Data;

public sealed partial class FinansRepository
{
    /// <summary>
    /// Makes an unposted copy of a document under a fresh number in the same object and type, after
    /// demanding the Copy right on the source object.
    /// </summary>
    public async Task<RobniDokument> KopirajKaoNoviAsync(RobniDokument izvor)
    {
        await FinansWpf.Services.UserAccess.DemandAsync(_cs, izvor.TipObj, izvor.SifObj,
            talriNix.Shared.Security.RightAction.Copy);

        // Dates become today, and the invoice number, the paid flag and the fiscal receipt number
        // are reset, so the copy starts as a new unpaid, unposted document. Opis records the
        // source as object type, object code, document type and number, for example "KOPIJA
        // DOKUMENTA P1/1-15".
        var novi = new RobniDokument
        {
            TipObj = izvor.TipObj,
            SifObj = izvor.SifObj,
            TipDok = izvor.TipDok,
            BrDok = await DajNoviDokumentAsync(izvor.TipObj, izvor.SifObj, izvor.TipDok),
            Datum = DateTime.Today,
            TipKom = izvor.TipKom,
            KomitId = izvor.KomitId,
            VoziloId = izvor.VoziloId,
            BrDop = izvor.BrDop,
            BrFak = "",
            FakDat = DateTime.Today,
            DopDat = DateTime.Today,
            Opis = $"KOPIJA DOKUMENTA {izvor.TipObj}{izvor.SifObj}/{izvor.TipDok}-{izvor.BrDok}",
            Placeno = false,
            RokPl = izvor.RokPl,
            Napomena = izvor.Napomena,
            Pdv = izvor.Pdv,
            FiskRacun = 0,
            SifRabat = izvor.SifRabat,
            Knjizeno = false
        };

        // Each item is rebuilt field by field into a new RobnaStavka, so later edits to the copy's
        // items do not change the source's item objects.
        foreach (var s in izvor.Stavke)
        {
            novi.Stavke.Add(new RobnaStavka
            {
                Rbr = s.Rbr,
                SifRob = s.SifRob,
                BarKod = s.BarKod,
                NazivRobe = s.NazivRobe,
                Jmj = s.Jmj,
                Kolicina = s.Kolicina,
                Fc = s.Fc,
                ZavisniTrosak = s.ZavisniTrosak,
                Nc = s.Nc,
                Ruc = s.Ruc,
                Cijena = s.Cijena,
                DuzCijena = s.DuzCijena,
                Rabat = s.Rabat,
                PdvProc = s.PdvProc
            });
        }

        // The second argument is -1 for document types above 50 and 1 otherwise; for example
        // TipDok 52 passes -1 and TipDok 1 passes 1. The copy is saved but not posted.
        await SnimiDokumentAsync(novi, novi.TipDok > 50 ? -1 : 1);
        return novi;
    }

    /// <summary>
    /// Reverses a posted document by creating and posting a new document of the same type whose
    /// items carry negated quantities. It demands the Delete right on the source object.
    /// </summary>
    public async Task<RobniDokument> StornirajDokumentAsync(RobniDokument izvor)
    {
        await FinansWpf.Services.UserAccess.DemandAsync(_cs, izvor.TipObj, izvor.SifObj,
            talriNix.Shared.Security.RightAction.Delete);

        // Only a posted source can be reversed, and a document type that
        // KoristiPredracunskuKarticu selects is rejected before any query runs.
        if (!izvor.Knjizeno)
            throw new InvalidOperationException("Stornirati se može samo knjižen dokument.");

        if (KoristiPredracunskuKarticu(izvor.TipDok))
            throw new InvalidOperationException(
                "Predračunski dokument nema robni efekat; njega nije potrebno stornirati.");

        // oznaka identifies the source, for example "P1/1-15", and is written into the reversal's
        // BrDop, Opis and Napomena.
        string oznaka = $"{izvor.TipObj}{izvor.SifObj}/{izvor.TipDok}-{izvor.BrDok}";
        // Looks for an existing posted document in the same object whose OPIS ends with "STORNO
        // DOKUMENTA " plus oznaka. Because the reversal is posted at the end of this method, a
        // second reversal of the same source is refused here. Copies do not match, since their
        // OPIS starts with "KOPIJA".
        await using (var cn0 = new SqlConnection(_cs))
        {
            await cn0.OpenAsync();
            await using var ck = new SqlCommand(
                "SELECT COUNT(*) FROM RobaDokument WHERE TIPOBJ=@to AND SIFOBJ=@so " +
                "AND OPIS LIKE @op AND ISNULL(KNJIZENO,0)=1", cn0);
            ck.Parameters.AddWithValue("@to", izvor.TipObj);
            ck.Parameters.AddWithValue("@so", izvor.SifObj);
            ck.Parameters.AddWithValue("@op", "%STORNO DOKUMENTA " + oznaka);
            if (Convert.ToInt32(await ck.ExecuteScalarAsync()) > 0)
                throw new InvalidOperationException("Dokument je već storniran.");
        }

        // Unlike the copy, the reversal keeps the source's invoice number and takes no vehicle,
        // payment term, discount code or fiscal receipt from the source.
        var st = new RobniDokument
        {
            TipObj = izvor.TipObj,
            SifObj = izvor.SifObj,
            TipDok = izvor.TipDok,
            BrDok = await DajNoviDokumentAsync(izvor.TipObj, izvor.SifObj, izvor.TipDok),
            Datum = DateTime.Today,
            TipKom = izvor.TipKom,
            KomitId = izvor.KomitId,
            BrDop = oznaka,
            BrFak = izvor.BrFak,
            FakDat = DateTime.Today,
            DopDat = DateTime.Today,
            Opis = "STORNO DOKUMENTA " + oznaka,
            Napomena = "Automatski storno dokumenta " + oznaka,
            Pdv = izvor.Pdv,
            Knjizeno = false
        };
        // Prices, discount and VAT rate are kept as in the source and only the quantity flips
        // sign, for example 5 becomes -5 and -2 becomes 2.
        foreach (var s in izvor.Stavke)
        {
            st.Stavke.Add(new RobnaStavka
            {
                Rbr = s.Rbr, SifRob = s.SifRob, BarKod = s.BarKod,
                NazivRobe = s.NazivRobe, Jmj = s.Jmj,
                Kolicina = -s.Kolicina,
                Fc = s.Fc, ZavisniTrosak = s.ZavisniTrosak, Nc = s.Nc, Ruc = s.Ruc,
                Cijena = s.Cijena, DuzCijena = s.DuzCijena, Rabat = s.Rabat,
                PdvProc = s.PdvProc
            });
        }
        // The reversal is saved unposted with the same sign rule as the copy and then posted.
        // Posting is what lets the duplicate check above find it next time.
        await SnimiDokumentAsync(st, st.TipDok > 50 ? -1 : 1);
        await KnjiziDokumentAsync(st);
        return st;
    }

    /// <summary>
    /// Maps a document type code to a display label. Codes 101 and 103 share one label, and any
    /// unlisted code falls back to a generic text, for example 7 gives "Dokument 7".
    /// </summary>
    private static string NazivTipa(int tipDok) => tipDok switch
    {
        0 => "Početno stanje",
        1 => "Kalkulacija",
        2 => "Ulaz/prenos",
        3 => "Povrat od kupca",
        4 => "Višak",
        5 => "Ulaz iz proizvodnje",
        6 => "Ulaz iz objekta",
        21 => "Predkalkulacija",
        51 => "Prenos",
        52 => "Otpis",
        53 => "Povrat dobavljaču",
        54 => "Prenos isti tip",
        55 => "Relokacija",
        56 => "Povrat u proizvodnju",
        101 => "Račun / otpremnica",
        102 => "Predračun",
        103 => "Račun / otpremnica",
        110 => "Interni račun",
        111 => "Interna faktura",
        122 => "Ponuda",
        132 => "Narudžba",
        _ => $"Dokument {tipDok}"
    };
    /// <summary>
    /// Reads every partner ordered by type and code. ISNULL turns missing text into empty strings
    /// and a missing PDV into 1, so such a partner comes back with Pdv true.
    /// </summary>
    public async Task<List<Komitent>> DajSveKomitenteAsync()
    {
        var lista = new List<Komitent>();

        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var cmd = new SqlCommand(
            "SELECT TIP,SIFRA,ISNULL(NAZ1,''),ISNULL(NAZ2,''),ISNULL(NAZ3,''),ISNULL(NAZ4,'')," +
            "ISNULL(POSTA,''),ISNULL(NAZ5,''),ISNULL(PDVBROJ,''),ISNULL(NAZ6,''),ISNULL(NAZ7,'')," +
            "ISNULL(KONTO,''),ISNULL(PROTUKONTO,''),ISNULL(SIFOPST,0),ISNULL(PDV,1) FROM Komitenti ORDER BY TIP,SIFRA", cn);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // Columns are read by position, so the order here must match the SELECT list. The
            // third and fourth Naz columns go to PdvBroj and Adresa, NAZ5 goes to Mjesto and
            // PDVBROJ goes to IdBroj, which is the same mapping SnimiKomitentaAsync writes back.
            lista.Add(new Komitent
            {
                Tip = r.GetString(0).Trim(),
                Sifra = Convert.ToInt32(r.GetValue(1)),
                Naziv = r.GetString(2).Trim(),
                Naziv2 = r.GetString(3).Trim(),
                PdvBroj = r.GetString(4).Trim(),
                Adresa = r.GetString(5).Trim(),
                Posta = r.GetString(6).Trim(),
                Mjesto = r.GetString(7).Trim(),
                IdBroj = r.GetString(8).Trim(),
                Naziv6 = r.GetString(9).Trim(),
                Naziv7 = r.GetString(10).Trim(),
                Konto = r.GetString(11).Trim(),
                ProtuKonto = r.GetString(12).Trim(),
                SifOpst = Convert.ToInt32(r.GetValue(13)),
                Pdv = Convert.ToInt32(r.GetValue(14)) != 0
            });
        }
        return lista;
    }

    /// <summary>Nova šifra komitenta po tipu (max+1, ne sekvenca).</summary>
    public async Task<int> DajNovuSifruKomitentaAsync(string tip)
    {
        // Returns one above the highest code of the given type, or 1 when the type has no
        // partners; codes 1, 2 and 7 give 8.
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var cmd = new SqlCommand(
            "SELECT ISNULL(MAX(SIFRA),0)+1 FROM Komitenti WHERE TIP=@t", cn);
        cmd.Parameters.AddWithValue("@t", tip);
        var o = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(o);
    }

    /// <summary>Snima komitenta kroz proceduru UpdateKomitent.</summary>
    public async Task SnimiKomitentaAsync(Komitent k, bool novi)
    {
        // Demands the master-data right for a new or existing partner. The contact table is
        // prepared by EnsureAsync before the transaction begins.
        await FinansWpf.Services.UserAccess.DemandMasterAsync(_cs, novi);
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await talriNix.Shared.Invoices.CustomerContact.EnsureAsync(cn);
        await using SqlTransaction mailTransaction = (SqlTransaction)await cn.BeginTransactionAsync();
        // The UpdateKomitent call and the optional mail save share one transaction, so both are
        // committed together. A null Mail skips the contact save entirely.
        await using (var cmd = new SqlCommand("UpdateKomitent", cn, mailTransaction)
        { CommandType = CommandType.StoredProcedure })
        {
            cmd.Parameters.AddWithValue("@tipK", k.Tip);
            cmd.Parameters.AddWithValue("@sifK", k.Sifra);
            cmd.Parameters.AddWithValue("@n1", k.Naziv ?? "");
            cmd.Parameters.AddWithValue("@n2", k.Naziv2 ?? "");
            cmd.Parameters.AddWithValue("@n3", k.PdvBroj ?? "");
            cmd.Parameters.AddWithValue("@n4", k.Adresa ?? "");
            cmd.Parameters.AddWithValue("@n5", k.Mjesto ?? "");
            cmd.Parameters.AddWithValue("@n6", k.Naziv6 ?? "");
            cmd.Parameters.AddWithValue("@n7", k.Naziv7 ?? "");
            cmd.Parameters.AddWithValue("@posta", k.Posta ?? "");
            // A blank IdBroj is sent as "0", and a blank account or counter-account is sent as
            // database NULL rather than an empty string.
            cmd.Parameters.AddWithValue("@pdvBroj", string.IsNullOrWhiteSpace(k.IdBroj) ? "0" : k.IdBroj);
            cmd.Parameters.AddWithValue("@konto", (!string.IsNullOrWhiteSpace(k.Konto)) ? k.Konto : DBNull.Value);
            cmd.Parameters.AddWithValue("@kontoPot", (!string.IsNullOrWhiteSpace(k.ProtuKonto)) ? k.ProtuKonto : DBNull.Value);
            cmd.Parameters.AddWithValue("@opst", k.SifOpst);
            cmd.Parameters.AddWithValue("@novi", novi ? 1 : 0);
            cmd.Parameters.AddWithValue("@pdv", k.Pdv ? 1 : 0);
            await cmd.ExecuteNonQueryAsync();
            if (k.Mail != null)
                await talriNix.Shared.Invoices.CustomerContact.SaveAsync(cn, mailTransaction, k.Tip, k.Sifra, k.Mail);
            // The default vehicle insert that follows runs after the commit and outside that
            // transaction.
            await mailTransaction.CommitAsync();

            // Podrazumijevano vozilo komitentu (SIFRA=0 "NEPOZNATO").
            await using var cmdVoz = new SqlCommand(
                "IF OBJECT_ID('dbo.KomitentiVozila','U') IS NOT NULL\r\n" +
                "AND NOT EXISTS(SELECT 1 FROM dbo.KomitentiVozila WHERE TIPKOM=@t AND SIFKOM=@k AND SIFRA=0)\r\n" +
                "INSERT dbo.KomitentiVozila(TIPKOM,SIFKOM,SIFRA,TIP,REGOZNAKA,MARKA,OPIS,SYNC)\r\n" +
                "VALUES(@t,@k,0,'-',N'NEPOZNATO',N'',N'',0);", cn);
            // The insert runs only when the KomitentiVozila table exists and the partner has no
            // vehicle with code 0 yet, so repeated saves add at most one default row.
            cmdVoz.Parameters.AddWithValue("@t", k.Tip);
            cmdVoz.Parameters.AddWithValue("@k", k.Sifra);
            await cmdVoz.ExecuteNonQueryAsync();
        }
    }

    /// <summary>Firma linije iz Podesenja.FIRMA1..10.</summary>
    public async Task<System.Collections.Generic.List<string>> DajFirmaLinijeAsync()
    {
        // Reads the first settings row and keeps only non-null, non-blank lines, trimmed and in
        // column order. FIRMA1 "A", FIRMA2 NULL and FIRMA3 " B " give ["A","B"]. The list is empty
        // when there is no row.
        var lista = new System.Collections.Generic.List<string>();
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var cmd = new SqlCommand("SELECT TOP 1 FIRMA1,FIRMA2,FIRMA3,FIRMA4,FIRMA5,FIRMA6,FIRMA7,FIRMA8,FIRMA9,FIRMA10 FROM Podesenja", cn);
        await using var r = await cmd.ExecuteReaderAsync();
        if (await r.ReadAsync())
            for (int i = 0; i < 10; i++)
                if (!r.IsDBNull(i) && !string.IsNullOrWhiteSpace(Convert.ToString(r.GetValue(i))))
                    lista.Add(Convert.ToString(r.GetValue(i))!.Trim());
        return lista;
    }

    /// <summary>Dohvata jednog komitenta po ključu. Null ako nema.</summary>
    public async Task<Komitent?> DajKomitentaDetaljnoAsync(string tip, int sifra)
    {
        // Returns null without touching the database for a code of zero or less, a blank type, or
        // the type "-".
        if (sifra <= 0 || string.IsNullOrWhiteSpace(tip) || tip == "-") return null;
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var cmd = new SqlCommand(
            "SELECT TOP 1 TIP,SIFRA,ISNULL(NAZ1,''),ISNULL(NAZ2,''),ISNULL(NAZ3,''),ISNULL(NAZ4,'')," +
            "ISNULL(POSTA,''),ISNULL(NAZ5,''),ISNULL(PDVBROJ,''),ISNULL(NAZ6,''),ISNULL(NAZ7,'')," +
            "ISNULL(KONTO,''),ISNULL(PROTUKONTO,''),ISNULL(SIFOPST,0),ISNULL(PDV,1) FROM Komitenti WHERE TIP=@tip AND SIFRA=@sifra", cn);
        cmd.Parameters.AddWithValue("@tip", tip);
        cmd.Parameters.AddWithValue("@sifra", sifra);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        // Uses the same column-to-property mapping as DajSveKomitenteAsync, but reads SIFRA with
        // GetInt32, so the column must come back as an int.
        return new Komitent
        {
            Tip = r.GetString(0).Trim(), Sifra = r.GetInt32(1),
            Naziv = r.GetString(2).Trim(), Naziv2 = r.GetString(3).Trim(), PdvBroj = r.GetString(4).Trim(),
            Adresa = r.GetString(5).Trim(), Posta = r.GetString(6).Trim(), Mjesto = r.GetString(7).Trim(), IdBroj = r.GetString(8).Trim(),
            Naziv6 = r.GetString(9).Trim(), Naziv7 = r.GetString(10).Trim(),
            Konto = r.GetString(11).Trim(), ProtuKonto = r.GetString(12).Trim(),
            SifOpst = Convert.ToInt32(r.GetValue(13)), Pdv = Convert.ToInt32(r.GetValue(14)) != 0
        };
    }

    /// <summary>Artikal sa tarifom i stanjem u objektu.</summary>
    public async Task<Roba?> DajRobuDetaljnoAsync(string tipObj, int sifObj, int sifRob)
    {
        // Demands the Read right on the object, then reads the article with its tariff rate and
        // its stock row in that object.
        await FinansWpf.Services.UserAccess.DemandAsync(_cs, tipObj, sifObj,
            talriNix.Shared.Security.RightAction.Read);
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        // Both joins are LEFT JOINs, so an article with no tariff or no stock row in this object
        // is still returned, with its rate, quantity and prices read as 0. Null means the article
        // itself does not exist.
        string sql =
            "SELECT TOP 1 R.SIFROB,ISNULL(R.BARKOD,''),ISNULL(R.NAZIV,''),ISNULL(R.JMJ,''),ISNULL(R.ASORTIMAN,0),ISNULL(R.PROIZVOD,0)," +
            "ISNULL(T.PPP,0),ISNULL(K.KOLICINA,0),ISNULL(K.FC,0),ISNULL(K.NC,0),ISNULL(K.CIJENA,0)\r\n" +
            "FROM Robe R LEFT JOIN Tarife T ON R.TARID=T.SIFTAR LEFT JOIN RobaKolicina K " +
            "ON K.SIFROB=R.SIFROB AND K.TIPOBJ=@to AND K.SIFOBJ=@so WHERE R.SIFROB=@sr";
        await using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@to", tipObj);
        cmd.Parameters.AddWithValue("@so", sifObj);
        cmd.Parameters.AddWithValue("@sr", sifRob);
        await using var rd = await cmd.ExecuteReaderAsync();
        if (!await rd.ReadAsync()) return null;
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
    /// Lists articles for an object through the DajSifreRoba procedure after demanding the Read
    /// right. proizvod and asortiman default to 2 and -1 and are passed unchanged.
    /// </summary>
    public async Task<List<Roba>> DajRobuAsync(string tipObj, int sifObj, int proizvod = 2, int asortiman = -1)
    {
        await FinansWpf.Services.UserAccess.DemandAsync(_cs, tipObj, sifObj,
            talriNix.Shared.Security.RightAction.Read);
        var result = new List<Roba>();

        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var cmd = new SqlCommand("DajSifreRoba", cn)
        {
            CommandType = CommandType.StoredProcedure
        };
        cmd.Parameters.AddWithValue("@tipObj", tipObj);
        cmd.Parameters.AddWithValue("@objekatID", sifObj);
        cmd.Parameters.AddWithValue("@proizvod", proizvod);
        cmd.Parameters.AddWithValue("@asortiman", asortiman);

        // Kolone iz DajSifreRoba čitamo po imenu.
        await using var rd = await cmd.ExecuteReaderAsync();
        // Builds a name-to-ordinal lookup once for the result set, ignoring case. A column the
        // procedure does not return makes the first lookup throw KeyNotFoundException.
        var ord = Enumerable.Range(0, rd.FieldCount)
                            .ToDictionary(i => rd.GetName(i), i => i, StringComparer.OrdinalIgnoreCase);

        // Tekst and Broj map NULL to "" and 0. Cijeli has no NULL check, so SIFROB must never be
        // NULL in the procedure's result.
        string Tekst(string kol) => rd.IsDBNull(ord[kol]) ? "" : Convert.ToString(rd.GetValue(ord[kol]))!.Trim();
        double Broj(string kol) => rd.IsDBNull(ord[kol]) ? 0 : Convert.ToDouble(rd.GetValue(ord[kol]));
        int Cijeli(string kol) => Convert.ToInt32(rd.GetValue(ord[kol]));

        while (await rd.ReadAsync())
        {
            result.Add(new Roba
            {
                SifRob = Cijeli("SIFROB"),
                BarKod = Tekst("BARKOD"),
                Naziv = Tekst("NAZIV"),
                Jmj = Tekst("JMJ"),
                Tarifa = Tekst("TAR"),
                PdvProc = Broj("PPP"),
                Kolicina = Broj("KOLICINA"),
                Fc = Broj("FC"),
                Nc = Broj("NC"),
                Cijena = Broj("CIJENA")
            });
        }

        return result;
    }
}
