/*
 * Builds a date-ordered history of one goods document and creates new unbooked copies of a
 * document. DajIstorijuDokumentaAsync opens one connection and runs six queries in turn: the
 * document itself, price-change documents that refer to it, storno documents found by their
 * description text, explicit links, audit rows and fiscal refund rows. The last three only run if
 * their table exists. KopirajKaoNoviAsync and KreirajRadnuIspravkuNakonStornaAsync both take a
 * fresh number from DajNoviDokumentAsync, copy the header and items, and save through
 * SnimiDokumentAsync. The correction method also copies calculation costs and writes two link rows
 * in one transaction.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using FinansWpf.Models;

namespace FinansWpf.Data;

public sealed partial class FinansRepository
{
    /// <summary>
    /// Reads every source on the one open connection, one reader at a time, because each reader is
    /// disposed before the next command runs. Rows from all sources go into one list that is sorted
    /// only at the end.
    /// </summary>
    public async Task<List<FinansWpf.Models.DokumentIstorijaRed>> DajIstorijuDokumentaAsync(string tipObj, int sifObj, int tipDok, int brDok)
    {
        var rez = new List<FinansWpf.Models.DokumentIstorijaRed>();
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        // The label is the text form of the key. For example, tipObj "M", sifObj 3, tipDok 1 and
        // brDok 17 give "M3/1-17". The same label is matched against POZIV and searched for inside
        // storno descriptions.
        string oznaka = $"{tipObj}{sifObj}/{tipDok}-{brDok}";

        // At most one row is read here. If the document is not found, no ORIGINAL row is added and
        // the other sources are still queried. KNJIZENO defaults to 0, so a NULL shows as RADNI.
        await using (var c = new SqlCommand("SELECT DATUM,ISNULL(OPIS,''),ISNULL(KNJIZENO,0),ISNULL(LASTEDIT,0) FROM RobaDokument WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd", cn))
        {
            c.Parameters.AddWithValue("@to", tipObj); c.Parameters.AddWithValue("@so", sifObj); c.Parameters.AddWithValue("@td", tipDok); c.Parameters.AddWithValue("@bd", brDok);
            await using var r = await c.ExecuteReaderAsync();
            if (await r.ReadAsync()) rez.Add(new FinansWpf.Models.DokumentIstorijaRed { Datum = r.GetDateTime(0), Dogadjaj = "ORIGINAL", Dokument = oznaka, Opis = Convert.ToString(r.GetValue(1)) ?? "", Status = Convert.ToInt32(r.GetValue(2)) != 0 ? "KNJIŽEN" : "RADNI", TipObj = tipObj, SifObj = sifObj, TipDok = tipDok, BrDok = brDok });
        }

        // Finds price-change documents whose POZIV column equals this document's label.
        await using (var c = new SqlCommand("SELECT DATUM,TIPDOK,BRDOK,ISNULL(OPIS,''),ISNULL(KNJIZENO,0) FROM RobaNivelacijaDokument WHERE TIPOBJ=@to AND SIFOBJ=@so AND POZIV=@poz ORDER BY DATUM,BRDOK", cn))
        {
            c.Parameters.AddWithValue("@to", tipObj); c.Parameters.AddWithValue("@so", sifObj); c.Parameters.AddWithValue("@poz", oznaka);
            await using var r = await c.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                int td = Convert.ToInt32(r.GetValue(1)); int bd = Convert.ToInt32(r.GetValue(2));
                // Document type 31 is labelled as a rebate or price change, and every other type
                // as a levelling.
                rez.Add(new FinansWpf.Models.DokumentIstorijaRed { Datum = r.GetDateTime(0), Dogadjaj = td == 31 ? "Rabat / promjena cijene" : "Nivelacija", Dokument = $"{tipObj}{sifObj}/{td}-{bd}", Opis = Convert.ToString(r.GetValue(3)) ?? "", Status = Convert.ToInt32(r.GetValue(4)) != 0 ? "KNJIŽEN" : "RADNI", TipObj = tipObj, SifObj = sifObj, TipDok = td, BrDok = bd });
            }
        }

        // A space is appended to OPIS so the "[^0-9]" part of the pattern can match when the label
        // ends the description. "STORNO DOKUMENTA M3/1-17" becomes "...M3/1-17 " and matches,
        // while "...M3/1-170 " does not, because '0' follows the label.
        await using (var c = new SqlCommand("SELECT DATUM,TIPDOK,BRDOK,ISNULL(OPIS,''),ISNULL(KNJIZENO,0) FROM RobaDokument WHERE TIPOBJ=@to AND SIFOBJ=@so AND OPIS+' ' LIKE @st ORDER BY DATUM,BRDOK", cn))
        {
            // The leading '%' lets the storno phrase appear anywhere in the description.
            c.Parameters.AddWithValue("@to", tipObj); c.Parameters.AddWithValue("@so", sifObj); c.Parameters.AddWithValue("@st", "%STORNO DOKUMENTA " + oznaka + "[^0-9]%");
            await using var r = await c.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                int td = Convert.ToInt32(r.GetValue(1)); int bd = Convert.ToInt32(r.GetValue(2));
                rez.Add(new FinansWpf.Models.DokumentIstorijaRed { Datum = r.GetDateTime(0), Dogadjaj = "STORNO", Dokument = $"{tipObj}{sifObj}/{td}-{bd}", Opis = Convert.ToString(r.GetValue(3)) ?? "", Status = Convert.ToInt32(r.GetValue(4)) != 0 ? "KNJIŽEN" : "RADNI", TipObj = tipObj, SifObj = sifObj, TipDok = td, BrDok = bd });
            }
        }

        // Eksplicitne veze dokumenata (u oba smjera).
        await using (var c = new SqlCommand(@"IF OBJECT_ID('dbo.VezeDokumenata','U') IS NOT NULL
SELECT V.DATUMKREIRANJA,V.VRSTAVEZE,V.IZVOR_TIPOBJ,V.IZVOR_SIFOBJ,V.IZVOR_TIPDOK,V.IZVOR_BRDOK,V.CILJ_TIPOBJ,V.CILJ_SIFOBJ,V.CILJ_TIPDOK,V.CILJ_BRDOK
FROM dbo.VezeDokumenata V
WHERE (V.IZVOR_TIPOBJ=@to AND V.IZVOR_SIFOBJ=@so AND V.IZVOR_TIPDOK=@td AND V.IZVOR_BRDOK=@bd)
   OR (V.CILJ_TIPOBJ=@to AND V.CILJ_SIFOBJ=@so AND V.CILJ_TIPDOK=@td AND V.CILJ_BRDOK=@bd)
ORDER BY V.DATUMKREIRANJA", cn))
        {
            c.Parameters.AddWithValue("@to", tipObj);
            c.Parameters.AddWithValue("@so", sifObj);
            c.Parameters.AddWithValue("@td", tipDok);
            c.Parameters.AddWithValue("@bd", brDok);
            // When the table is missing, the IF skips the SELECT and the reader yields no rows.
            await using var r = await c.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Object types are trimmed so the match against tipObj below is not broken by
                // trailing padding.
                string izvorTipObj = r.GetString(2).Trim();
                int izvorSifObj = r.GetInt32(3);
                int izvorTipDok = r.GetInt32(4);
                int izvorBrDok = r.GetInt32(5);
                string cilTipObj = r.GetString(6).Trim();
                int cilSifObj = r.GetInt32(7);
                int cilTipDok = r.GetInt32(8);
                int cilBrDok = r.GetInt32(9);
                string izvor = $"{izvorTipObj}{izvorSifObj}/{izvorTipDok}-{izvorBrDok}";
                string cilj = $"{cilTipObj}{cilSifObj}/{cilTipDok}-{cilBrDok}";
                // A link can be found from either end. The row's key fields are set to the
                // opposite document, so the source's key is used when the current document is the
                // target. The Dokument text always reads source → target.
                bool tekuciJeIzvor = izvorTipObj == tipObj && izvorSifObj == sifObj && izvorTipDok == tipDok && izvorBrDok == brDok;
                rez.Add(new FinansWpf.Models.DokumentIstorijaRed
                {
                    Datum = r.GetDateTime(0),
                    Dogadjaj = r.GetString(1),
                    Dokument = $"{izvor} → {cilj}",
                    Opis = "Eksplicitna veza dokumenata",
                    Status = "VEZA",
                    TipObj = tekuciJeIzvor ? cilTipObj : izvorTipObj,
                    SifObj = tekuciJeIzvor ? cilSifObj : izvorSifObj,
                    TipDok = tekuciJeIzvor ? cilTipDok : izvorTipDok,
                    BrDok = tekuciJeIzvor ? cilBrDok : izvorBrDok
                });
            }
        }

        // Audit zapisi: datum je u UTC, detalj, greška i korisnik idu u opis.
        await using (var c = new SqlCommand(@"IF OBJECT_ID('dbo.FinansDokumentAudit','U') IS NOT NULL
SELECT DATUM,DOGADJAJ,STATUS,ISNULL(KORISNIK,''),ISNULL(DETALJ,''),ISNULL(GRESKA,'')
FROM dbo.FinansDokumentAudit
WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd
ORDER BY DATUM,ID", cn))
        {
            c.Parameters.AddWithValue("@to", tipObj); c.Parameters.AddWithValue("@so", sifObj); c.Parameters.AddWithValue("@td", tipDok); c.Parameters.AddWithValue("@bd", brDok);
            await using var r = await c.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Detail and error are joined, and an empty one is dropped. With det "A", gr "B"
                // and user "x", the result is "A | B | Korisnik: x". With only a user, it is
                // "Korisnik: x".
                string det = Convert.ToString(r.GetValue(4)) ?? "", gr = Convert.ToString(r.GetValue(5)) ?? "";
                string user = Convert.ToString(r.GetValue(3)) ?? "";
                string opis = string.IsNullOrWhiteSpace(det) ? gr : (string.IsNullOrWhiteSpace(gr) ? det : det + " | " + gr);
                if (!string.IsNullOrWhiteSpace(user)) opis = (string.IsNullOrWhiteSpace(opis) ? "" : opis + " | ") + "Korisnik: " + user;
                // Audit dates are marked as UTC and converted to local time, so they sort
                // correctly against the local dates from the other sources.
                rez.Add(new FinansWpf.Models.DokumentIstorijaRed { Datum = DateTime.SpecifyKind(r.GetDateTime(0), DateTimeKind.Utc).ToLocalTime(), Dogadjaj = "AUDIT " + r.GetString(1), Dokument = oznaka, Opis = opis, Status = r.GetString(2), TipObj = tipObj, SifObj = sifObj, TipDok = tipDok, BrDok = brDok });
            }
        }

        // The date is the success time, falling back to the attempt time.
        await using (var c = new SqlCommand(@"IF OBJECT_ID('dbo.FinansFiskalniRefund','U') IS NOT NULL
SELECT ISNULL(DATUMUSPJEHA,DATUMPOKUSAJA),ISNULL(SISTEM,''),ISNULL(ORIGINALNIFISKALNIBROJ,''),ISNULL(REFUNDFISKALNIBROJ,''),ISNULL(STATUS,''),ISNULL(GRESKA,'')
FROM dbo.FinansFiskalniRefund
WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd", cn))
        {
            c.Parameters.AddWithValue("@to", tipObj);
            c.Parameters.AddWithValue("@so", sifObj);
            c.Parameters.AddWithValue("@td", tipDok);
            c.Parameters.AddWithValue("@bd", brDok);
            await using var r = await c.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                string sistem = Convert.ToString(r.GetValue(1)) ?? "";
                string fOriginal = Convert.ToString(r.GetValue(2)) ?? "";
                string fRefund = Convert.ToString(r.GetValue(3)) ?? "";
                string greska = Convert.ToString(r.GetValue(5)) ?? "";
                // If both dates are NULL, the current time is used. These rows set no key fields,
                // so they keep the model's defaults. Without a refund number, the row shows this
                // document's label.
                rez.Add(new FinansWpf.Models.DokumentIstorijaRed
                {
                    Datum = r.IsDBNull(0) ? DateTime.Now : r.GetDateTime(0),
                    Dogadjaj = "FISKALNI REFUND",
                    Dokument = string.IsNullOrWhiteSpace(fRefund) ? oznaka : $"{fOriginal} → {fRefund}",
                    Opis = string.IsNullOrWhiteSpace(greska) ? $"Sistem: {sistem}" : $"Sistem: {sistem} | {greska}",
                    Status = Convert.ToString(r.GetValue(4)) ?? ""
                });
            }
        }

        // LINQ OrderBy is stable, so rows with equal dates keep their query order, with the
        // original first.
        return rez.OrderBy(x => x.Datum).ToList();
    }

    /// <summary>
    /// The access check for the Create right runs before a number is drawn or anything is saved.
    /// The copy gets today's dates, an empty invoice number, fiscal receipt 0, unbooked status and
    /// a description naming the source.
    /// </summary>
    public async Task<RobniDokument> KopirajKaoNoviAsync(RobniDokument izvor)
    {
        await FinansWpf.Services.UserAccess.DemandAsync(_cs, izvor.TipObj, izvor.SifObj, talriNix.Shared.Security.RightAction.Create);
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
            UplataId = izvor.UplataId,
            RokPl = izvor.RokPl,
            Napomena = izvor.Napomena,
            Pdv = izvor.Pdv,
            FiskRacun = 0,
            SifRabat = izvor.SifRabat,
            Knjizeno = false
        };
        // Each item is rebuilt as a new object, so the copy shares no item instances with the
        // source.
        foreach (var s in izvor.Stavke)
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

        // The second argument is -1 for document types above 50 and 1 otherwise. For example, type
        // 51 gives -1 and type 21 gives 1.
        await SnimiDokumentAsync(
            novi,
            novi.TipDok > 50 ? -1 : 1,
            false);
        return novi;
    }

    /// <summary>
    /// Both documents must be non-null and booked. Any failed check throws before a number is
    /// drawn.
    /// </summary>
    public async Task<RobniDokument> KreirajRadnuIspravkuNakonStornaAsync(RobniDokument izvor, RobniDokument storno, DateTime datumIspravke)
    {
        if (izvor is null) throw new ArgumentNullException(nameof(izvor));
        if (storno is null) throw new ArgumentNullException(nameof(storno));
        if (!izvor.Knjizeno) throw new InvalidOperationException("Ispravka nakon storna može se kreirati samo iz knjiženog originala.");
        if (!storno.Knjizeno) throw new InvalidOperationException("Storno prvo mora biti knjižen.");
        // The time part is dropped, so only the calendar day is stored.
        datumIspravke = datumIspravke.Date;
        string oznaka = $"{izvor.TipObj}{izvor.SifObj}/{izvor.TipDok}-{izvor.BrDok}";
        var automatika = new AutomatikaRepository(_cs);
        // This runs before the duplicate check, which queries VezeDokumenata without the existence
        // test used by the history reads.
        await automatika.EnsureSchemaAsync();

        await using (var cn0 = new SqlConnection(_cs))
        {
            await cn0.OpenAsync();
            // Only one ISPRAVKA link per original is allowed, so a second correction attempt
            // throws and saves nothing. This check uses its own connection, which closes before
            // the new document is numbered.
            await using var ck = new SqlCommand("SELECT COUNT(*) FROM dbo.VezeDokumenata\r\nWHERE IZVOR_TIPOBJ=@to AND IZVOR_SIFOBJ=@so AND IZVOR_TIPDOK=@td AND IZVOR_BRDOK=@bd AND VRSTAVEZE='ISPRAVKA'", cn0);
            ck.Parameters.AddWithValue("@to", izvor.TipObj);
            ck.Parameters.AddWithValue("@so", izvor.SifObj);
            ck.Parameters.AddWithValue("@td", izvor.TipDok);
            ck.Parameters.AddWithValue("@bd", izvor.BrDok);
            if (Convert.ToInt32(await ck.ExecuteScalarAsync()) > 0)
                throw new InvalidOperationException("Za ovaj original već postoji radna/ispravljena kopija. Otvori postojeću ISPRAVKU iz istorije dokumenta.");
        }

        // Unlike a plain copy, this keeps the original's invoice number, dates and description.
        // The note gets a prefix: a note "X" on "M3/1-17" becomes "ISPRAVKA NAKON STORNA originala
        // M3/1-17. X".
        var novi = new RobniDokument
        {
            TipObj = izvor.TipObj,
            SifObj = izvor.SifObj,
            TipDok = izvor.TipDok,
            BrDok = await DajNoviDokumentAsync(izvor.TipObj, izvor.SifObj, izvor.TipDok),
            Datum = datumIspravke,
            TipKom = izvor.TipKom,
            KomitId = izvor.KomitId,
            VoziloId = izvor.VoziloId,
            BrDop = izvor.BrDop,
            BrFak = izvor.BrFak,
            FakDat = izvor.FakDat,
            DopDat = izvor.DopDat,
            Opis = izvor.Opis,
            Placeno = false,
            UplataId = izvor.UplataId,
            RokPl = izvor.RokPl,
            Napomena = string.IsNullOrWhiteSpace(izvor.Napomena)
                ? "ISPRAVKA NAKON STORNA originala " + oznaka
                : "ISPRAVKA NAKON STORNA originala " + oznaka + ". " + izvor.Napomena,
            Pdv = izvor.Pdv,
            FiskRacun = 0,
            SifRabat = izvor.SifRabat,
            Knjizeno = false
        };
        foreach (var s in izvor.Stavke)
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

        // The same sign rule as in KopirajKaoNoviAsync applies here. The document is saved on its
        // own, before the costs and links are written.
        await SnimiDokumentAsync(
            novi,
            novi.TipDok > 50 ? -1 : 1,
            false);

        // Calculation costs are copied only for document types 1 and 21, and only when the
        // original has at least one cost.
        if (novi.TipDok == 1 || novi.TipDok == 21)
        {
            var trosRepo = new KalkulacijaTroskoviRepository(_cs);
            var originalniTroskovi = await trosRepo.UcitajAsync(izvor);
            if (originalniTroskovi.Count > 0)
            {
                // Costs are rebuilt field by field and saved against the new document, not against
                // the original.
                var kopijaTroskova = originalniTroskovi.Select(x => new KalkulacijaTrosak
                {
                    Vrsta = x.Vrsta,
                    Iznos = x.Iznos,
                    Raspodjela = x.Raspodjela,
                    Napomena = x.Napomena,
                    DokumentVrsta = x.DokumentVrsta,
                    BrojDokumenta = x.BrojDokumenta,
                    DatumDokumenta = x.DatumDokumenta,
                    TipKom = x.TipKom,
                    SifKom = x.SifKom,
                    JciOsnovica = x.JciOsnovica,
                    Pdv = x.Pdv,
                    UkljucenUJci = x.UkljucenUJci,
                    UlaziUNc = x.UlaziUNc,
                    PosebanKuf = x.PosebanKuf,
                    PdvOdbitakProc = x.PdvOdbitakProc,
                    KontoTroska = x.KontoTroska
                }).ToList();
                await trosRepo.SnimiAsync(novi, kopijaTroskova);
            }
        }

        await using (var cn = new SqlConnection(_cs))
        {
            await cn.OpenAsync();
            // Both link rows commit together or not at all. The new document and its costs were
            // saved earlier and stay saved if this block fails and the exception is rethrown.
            await using var tr = (SqlTransaction)await cn.BeginTransactionAsync();
            try
            {
                // The ISPRAVKA link runs from the original to the new document, and the duplicate
                // check above counts it. The NAKON_STORNA link runs from the storno to the new
                // document.
                await InsertVezaInterno(cn, tr, izvor, "ISPRAVKA");
                await InsertVezaInterno(cn, tr, storno, "NAKON_STORNA");
                await tr.CommitAsync();
            }
            catch
            {
                await tr.RollbackAsync();
                throw;
            }
        }

        return novi;

        // The source key comes from od through AddKey, and the target key always comes from the
        // captured novi.
        async Task InsertVezaInterno(SqlConnection cn, SqlTransaction tr, RobniDokument od, string vrsta)
        {
            await using var c = new SqlCommand("INSERT dbo.VezeDokumenata(IZVOR_TIPOBJ,IZVOR_SIFOBJ,IZVOR_TIPDOK,IZVOR_BRDOK,CILJ_TIPOBJ,CILJ_SIFOBJ,CILJ_TIPDOK,CILJ_BRDOK,VRSTAVEZE)\r\nVALUES(@to,@so,@td,@bd,@co,@cs,@ct,@cb,@v)", cn, tr);
            AddKey(c, od);
            c.Parameters.AddWithValue("@co", novi.TipObj); c.Parameters.AddWithValue("@cs", novi.SifObj);
            c.Parameters.AddWithValue("@ct", novi.TipDok); c.Parameters.AddWithValue("@cb", novi.BrDok);
            c.Parameters.AddWithValue("@v", vrsta);
            await c.ExecuteNonQueryAsync();
        }
    }
}
