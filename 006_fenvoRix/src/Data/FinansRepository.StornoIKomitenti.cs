/*
 * Checks whether a posted goods document may be un-posted, creates a reversing (storno) document
 * for a posted one, and reads and saves customer records and company header lines.
 * ValidirajRasknjizavanjeAsync only throws, and it stops at the first blocker it finds. It checks
 * in this order: the document's entry in the TKM register, then its linked transfer receipt's
 * entry, then later or same-day postings per article, then posted price levelings, and for
 * relocations, dependent material documents. StornirajDokumentAsync refuses a second storno of the
 * same source, saves a copy with negated quantities and posts it with the source passed along.
 * Each customer method opens its own connection; only SnimiKomitentaAsync uses a transaction, so
 * the record and its mail are written together.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using talriNix.Shared.Invoices;
using System.Data;
using FinansWpf.Models;

namespace FinansWpf.Data
{
    public sealed partial class FinansRepository
    {
        /// <summary>
        /// Returns normally when un-posting may proceed and otherwise throws
        /// InvalidOperationException naming the blocking document; the checks only read data.
        /// </summary>
        public async Task ValidirajRasknjizavanjeAsync(RobniDokument d)
        {
            await FinansWpf.Services.UserAccess.DemandAsync(_cs, d.TipObj, d.SifObj, talriNix.Shared.Security.RightAction.Delete);
            await EnsureInventorySnapshotsAsync();
            if (d?.TipDok == 7) throw new InvalidOperationException("Tip 7 je povezani materijalni prijem. Rasknjižite izvorni prenos u materijalnom, zajedno s prijemom.");
            if (d is null) throw new ArgumentNullException(nameof(d));
            if (!d.Knjizeno) throw new InvalidOperationException("Rasknjižiti se može samo knjižen dokument.");
            // Documents on the pro-forma card skip every further check; as StornirajDokumentAsync
            // states, such documents have no goods effect.
            if (KoristiPredracunskuKarticu(d.TipDok)) return;
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();
            // The OBJECT_ID guard makes the count 0 when the register table does not exist, so the
            // check then passes; the year is taken from the document date.
            await using var tkm = new SqlCommand(
@"IF OBJECT_ID('dbo.FinansTKMEvidencija','U') IS NOT NULL
SELECT COUNT(*) FROM dbo.FinansTKMEvidencija
WHERE TIPOBJ=@to AND SIFOBJ=@so AND GODINA=@g AND TIPDOK=@td AND BRDOK=@bd AND STATUS='KNJIZENO'
ELSE SELECT 0", cn);
            tkm.Parameters.AddWithValue("@to", d.TipObj);
            tkm.Parameters.AddWithValue("@so", d.SifObj);
            tkm.Parameters.AddWithValue("@g", d.Datum.Year);
            tkm.Parameters.AddWithValue("@td", d.TipDok);
            tkm.Parameters.AddWithValue("@bd", d.BrDok);
            if (Convert.ToInt32(await tkm.ExecuteScalarAsync()) > 0)
                throw new InvalidOperationException("Dokument je već upisan u numerisanu TKM evidenciju. Prvo u TKM evidenciji storniraj odgovarajući red uz očuvanje broja i historije, pa ponovi rasknjižavanje dokumenta.");
            // When there is a linked receipt, it gets the same register check and is then
            // validated in the loop alongside d, since both are un-posted together.
            var par = await DajPovezaniPrijemPrenosaAsync(d);
            if (par != null)
            await using (var tkmPar = new SqlCommand(
@"IF OBJECT_ID('dbo.FinansTKMEvidencija','U') IS NOT NULL
SELECT COUNT(*) FROM dbo.FinansTKMEvidencija
WHERE TIPOBJ=@to AND SIFOBJ=@so AND GODINA=@g AND TIPDOK=@td AND BRDOK=@bd AND STATUS='KNJIZENO'
ELSE SELECT 0", cn))
            {
                tkmPar.Parameters.AddWithValue("@to", par.TipObj);
                tkmPar.Parameters.AddWithValue("@so", par.SifObj);
                tkmPar.Parameters.AddWithValue("@g", par.Datum.Year);
                tkmPar.Parameters.AddWithValue("@td", par.TipDok);
                tkmPar.Parameters.AddWithValue("@bd", par.BrDok);
                if (Convert.ToInt32(await tkmPar.ExecuteScalarAsync()) > 0)
                    throw new InvalidOperationException("Automatski prijem prenosa je već upisan u numerisanu TKM evidenciju. Prenos se ne može klasično rasknjižiti; koristi STORNO.");
            }
            var dokumenti = new List<RobniDokument> { d };
            if (par != null) dokumenti.Add(par);

            // Built in the same form as key below: object "M", 3, type 2, number 15 gives
            // "M3/2-15". It stays empty when there is no pair, so the query's @pkey='' test
            // switches the exclusion off.
            string parKey=par==null?"" : $"{par.TipObj}{par.SifObj}/{par.TipDok}-{par.BrDok}";
            foreach(var x in dokumenti) {
                string key=$"{x.TipObj}{x.SifObj}/{x.TipDok}-{x.BrDok}";
                // Looks for the earliest other posted document in the same object that shares an
                // article with x and is dated on or after x. A later date always blocks. On the
                // same date it blocks when either document lacks a stock snapshot row for that
                // article, or when the other document's snapshot row has a higher ID than x's. x
                // itself and its paired document are excluded.
                await using var q=new SqlCommand(
@"SELECT TOP 1 D.TIPOBJ,D.SIFOBJ,D.TIPDOK,D.BRDOK,D.DATUM,K.SIFROB
FROM RobaDokument D
JOIN RobaKartica K ON K.TIPOBJ=D.TIPOBJ AND K.SIFOBJ=D.SIFOBJ AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK
WHERE D.TIPOBJ=@to AND D.SIFOBJ=@so AND ISNULL(D.KNJIZENO,0)=1
  AND K.SIFROB IN (SELECT SIFROB FROM RobaKartica WHERE TIPOBJ=@xto AND SIFOBJ=@xso AND TIPDOK=@xtd AND BRDOK=@xbd)
  AND D.DATUM>=@datum
  AND (D.DATUM>@datum
       OR NOT EXISTS(SELECT 1 FROM dbo.FinansLagerPrijeDokumenta S WHERE S.TIPOBJ=@xto AND S.SIFOBJ=@xso AND S.TIPDOK=@xtd AND S.BRDOK=@xbd AND S.SIFROB=K.SIFROB)
       OR NOT EXISTS(SELECT 1 FROM dbo.FinansLagerPrijeDokumenta N WHERE N.TIPOBJ=D.TIPOBJ AND N.SIFOBJ=D.SIFOBJ AND N.TIPDOK=D.TIPDOK AND N.BRDOK=D.BRDOK AND N.SIFROB=K.SIFROB)
       OR EXISTS(SELECT 1 FROM dbo.FinansLagerPrijeDokumenta N JOIN dbo.FinansLagerPrijeDokumenta S ON S.TIPOBJ=N.TIPOBJ AND S.SIFOBJ=N.SIFOBJ AND S.SIFROB=N.SIFROB
          WHERE N.TIPOBJ=D.TIPOBJ AND N.SIFOBJ=D.SIFOBJ AND N.TIPDOK=D.TIPDOK AND N.BRDOK=D.BRDOK AND S.TIPDOK=@xtd AND S.BRDOK=@xbd AND N.ID>S.ID))
  AND NOT (D.TIPOBJ=@xto AND D.SIFOBJ=@xso AND D.TIPDOK=@xtd AND D.BRDOK=@xbd)
  AND (@pkey='' OR CONCAT(RTRIM(D.TIPOBJ),D.SIFOBJ,'/',D.TIPDOK,'-',D.BRDOK)<>@pkey)
ORDER BY D.DATUM,D.TIPDOK,D.BRDOK",cn);
                // @to/@so and @xto/@xso carry the same values; the date is truncated so the
                // same-day test compares whole days.
                q.Parameters.AddWithValue("@to",x.TipObj);q.Parameters.AddWithValue("@so",x.SifObj);
                q.Parameters.AddWithValue("@xto",x.TipObj);q.Parameters.AddWithValue("@xso",x.SifObj);
                q.Parameters.AddWithValue("@xtd",x.TipDok);q.Parameters.AddWithValue("@xbd",x.BrDok);
                q.Parameters.AddWithValue("@datum",x.Datum.Date);q.Parameters.AddWithValue("@pkey",parKey);
                // Only the first row matters; the message names the article and the blocking
                // document in the same object/type-number form used for keys.
                await using (var r=await q.ExecuteReaderAsync())
                    if(await r.ReadAsync())throw new InvalidOperationException($"Rasknjižavanje je blokirano: artikal {Convert.ToInt32(r.GetValue(5))} ima drugi knjižen promet {r.GetString(0).Trim()}{Convert.ToInt32(r.GetValue(1))}/{Convert.ToInt32(r.GetValue(2))}-{Convert.ToInt32(r.GetValue(3))} na datum {Convert.ToDateTime(r.GetValue(4)):dd.MM.yyyy}. Prvo rasknjiži kasnije/zavisne dokumente.");
                // Finds posted price levelings in the same object, dated on or after x, that touch
                // any of x's articles.
                await using var n = new SqlCommand(
@"SELECT TOP 1 N.TIPDOK,N.BRDOK,N.DATUM,K.SIFROB
FROM RobaNivelacijaDokument N JOIN RobaNivelacijaKartica K
 ON K.TIPOBJ=N.TIPOBJ AND K.SIFOBJ=N.SIFOBJ AND K.TIPDOK=N.TIPDOK AND K.BRDOK=N.BRDOK
WHERE N.TIPOBJ=@to AND N.SIFOBJ=@so AND ISNULL(N.KNJIZENO,0)=1 AND N.DATUM>=@datum
  AND K.SIFROB IN (SELECT SIFROB FROM RobaKartica WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd)
  AND ISNULL(N.POZIV,'')<>@poz
ORDER BY N.DATUM,N.TIPDOK,N.BRDOK", cn);
                n.Parameters.AddWithValue("@to", x.TipObj);
                n.Parameters.AddWithValue("@so", x.SifObj);
                n.Parameters.AddWithValue("@td", x.TipDok);
                n.Parameters.AddWithValue("@bd", x.BrDok);
                n.Parameters.AddWithValue("@datum", x.Datum.Date);
                // Levelings whose POZIV equals this document's key are excluded, so a leveling
                // tied to the document itself does not block it; ISNULL makes a missing POZIV
                // compare as empty.
                n.Parameters.AddWithValue("@poz", key);
                await using var nr = await n.ExecuteReaderAsync();
                if (await nr.ReadAsync())
                    throw new InvalidOperationException($"Rasknjižavanje je blokirano: artikal {Convert.ToInt32(nr.GetValue(3))} ima knjiženu nivelaciju {Convert.ToInt32(nr.GetValue(0))}-{Convert.ToInt32(nr.GetValue(1))} od {Convert.ToDateTime(nr.GetValue(2)):dd.MM.yyyy}. Prvo riješi tu nivelaciju.");
            }
            // A relocation (type 55, per NazivTipa) to a counterparty of type "S", compared
            // case-insensitively, also has a material side, and KomitId serves as the MAGID of
            // warehouse type 'S'.
            if (d.TipDok == 55 && string.Equals(d.TipKom, "S", StringComparison.OrdinalIgnoreCase))
            {
                string veza = $"{d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}";
                await using var n = new SqlCommand(
@"SELECT TOP 1 D.TIPDOK,D.BRDOK,D.DATUM,K.MATID
FROM DokumentMaterijal D JOIN KarticaMaterijala K
 ON K.TIPMAG=D.TIPMAG AND K.MAGID=D.MAGID AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK
WHERE D.TIPMAG='S' AND D.MAGID=@mag AND ISNULL(D.KNJIZENO,0)=1 AND D.DATUM>=@datum
  AND K.MATID IN (SELECT KM.MATID FROM KarticaMaterijala KM JOIN DokumentMaterijal DM
      ON DM.TIPMAG=KM.TIPMAG AND DM.MAGID=KM.MAGID AND DM.TIPDOK=KM.TIPDOK AND DM.BRDOK=KM.BRDOK
      WHERE DM.TIPMAG='S' AND DM.MAGID=@mag AND DM.TIPDOK=1 AND DM.POZNABR=@veza)
  AND NOT (D.TIPDOK=1 AND D.POZNABR=@veza)
ORDER BY D.DATUM,D.TIPDOK,D.BRDOK", cn);
                // The query collects the materials of the type 1 material document whose POZNABR
                // holds this document's key. It blocks on any other posted document in that
                // warehouse, dated on or after this one, that uses one of those materials; the
                // linked type 1 document itself is excluded.
                n.Parameters.AddWithValue("@mag", d.KomitId);
                n.Parameters.AddWithValue("@datum", d.Datum.Date);
                n.Parameters.AddWithValue("@veza", veza);
                await using var nr = await n.ExecuteReaderAsync();
                if (await nr.ReadAsync())
                    throw new InvalidOperationException($"Rasknjižavanje relokacije je blokirano: materijal {Convert.ToInt32(nr.GetValue(3))} ima kasniji/zavisni dokument S{d.KomitId}/{Convert.ToInt32(nr.GetValue(0))}-{Convert.ToInt32(nr.GetValue(1))} od {Convert.ToDateTime(nr.GetValue(2)):dd.MM.yyyy}.");
            }
        }

        /// <summary>
        /// Requires the Post right and a posted, non-pro-forma source; returns the new storno
        /// document after it has been saved and posted.
        /// </summary>
        public async Task<RobniDokument> StornirajDokumentAsync(RobniDokument izvor, DateTime datumStorna)
        {
            await FinansWpf.Services.UserAccess.DemandAsync(_cs, izvor.TipObj, izvor.SifObj, talriNix.Shared.Security.RightAction.Post);
            if(!izvor.Knjizeno)throw new InvalidOperationException("Stornirati se može samo knjižen dokument.");
            if(KoristiPredracunskuKarticu(izvor.TipDok)) throw new InvalidOperationException("Predračunski dokument nema robni efekat; njega nije potrebno stornirati.");
            // The time of day is dropped, so the storno and all its dates fall on a whole day.
            datumStorna=datumStorna.Date;
            string oznaka=$"{izvor.TipObj}{izvor.SifObj}/{izvor.TipDok}-{izvor.BrDok}";
            await new AutomatikaRepository(_cs).EnsureSchemaAsync();
            // The duplicate check uses a separate connection that is closed before saving starts;
            // any STORNO link from this source in VezeDokumenata makes it fail.
            await using(var cn0=new SqlConnection(_cs)){
                await cn0.OpenAsync();
                await using var ck=new SqlCommand(@"SELECT COUNT(*) FROM dbo.VezeDokumenata
WHERE IZVOR_TIPOBJ=@to AND IZVOR_SIFOBJ=@so AND IZVOR_TIPDOK=@td AND IZVOR_BRDOK=@bd AND VRSTAVEZE='STORNO'",cn0);
                ck.Parameters.AddWithValue("@to",izvor.TipObj);ck.Parameters.AddWithValue("@so",izvor.SifObj);ck.Parameters.AddWithValue("@td",izvor.TipDok);ck.Parameters.AddWithValue("@bd",izvor.BrDok);
                if(Convert.ToInt32(await ck.ExecuteScalarAsync())>0)throw new InvalidOperationException("Dokument je već storniran.");
            }
            // The storno keeps the source's object, type, counterparty and payment data and gets a
            // fresh number in the same sequence. It records the source key in BrDop and in the
            // descriptions, and starts unposted so KnjiziDokumentAsync can post it.
            var s=new RobniDokument{TipObj=izvor.TipObj,SifObj=izvor.SifObj,TipDok=izvor.TipDok,BrDok=await DajNoviDokumentAsync(izvor.TipObj,izvor.SifObj,izvor.TipDok),Datum=datumStorna,TipKom=izvor.TipKom,KomitId=izvor.KomitId,VoziloId=izvor.VoziloId,BrDop=oznaka,BrFak=izvor.BrFak,FakDat=datumStorna,DopDat=datumStorna,Opis="STORNO DOKUMENTA "+oznaka,Napomena="Automatski storno dokumenta "+oznaka,Placeno=izvor.Placeno,UplataId=izvor.UplataId,Pdv=izvor.Pdv,Knjizeno=false};
            // Each item is copied with its quantity negated and its prices unchanged, e.g. 5
            // pieces become -5.
            foreach(var x in izvor.Stavke)s.Stavke.Add(new RobnaStavka{Rbr=x.Rbr,SifRob=x.SifRob,BarKod=x.BarKod,NazivRobe=x.NazivRobe,Jmj=x.Jmj,Kolicina=-x.Kolicina,Fc=x.Fc,ZavisniTrosak=x.ZavisniTrosak,Nc=x.Nc,Ruc=x.Ruc,Cijena=x.Cijena,DuzCijena=x.DuzCijena,Rabat=x.Rabat,PdvProc=x.PdvProc});
            // Used-vehicle data is taken from the source in memory, or loaded for it when absent.
            s.PolovnoVozilo=izvor.PolovnoVozilo??await new PolovnaVozilaRepository(_cs).LoadAsync(izvor);
            // The second argument is -1 for types above 50 and 1 otherwise, e.g. type 52 gives -1
            // and type 1 gives 1.
            await SnimiDokumentAsync(s,s.TipDok>50?-1:1);
            // The source is passed as the third argument, so posting receives the document being
            // reversed.
            await KnjiziDokumentAsync(s,null,izvor);
            return s;
        }
        /// <summary>
        /// Maps type codes to display names; 101 and 103 share a name, and any unlisted code falls
        /// back to "Dokument" plus the number, e.g. 7 gives "Dokument 7".
        /// </summary>
        private static string NazivTipa(int tipDok)=>tipDok switch{
            0=>"Početno stanje",1=>"Kalkulacija",2=>"Ulaz/prenos",3=>"Povrat od kupca",4=>"Višak",5=>"Ulaz iz proizvodnje",6=>"Ulaz iz objekta",
            21=>"Predkalkulacija",
            51=>"Maloprodajna kalkulacija iz VP u MP / povrat u VP",52=>"Otpis",53=>"Povrat dobavljaču",54=>"Prenos isti tip",55=>"Relokacija",56=>"Povrat u proizvodnju",
            101=>"Račun / otpremnica",102=>"Predračun",103=>"Račun / otpremnica",110=>"Interni račun",111=>"Interna faktura",122=>"Ponuda",132=>"Narudžba",_=>$"Dokument {tipDok}"};

        // --------------------------------------------------------- KOMITENTI
        public async Task<List<Komitent>> DajSveKomitenteAsync()
        {
            // Columns are read into properties by position: NAZ3, NAZ4, NAZ5 and PDVBROJ go to
            // PdvBroj, Adresa, Mjesto and IdBroj, matching the parameters SnimiKomitentaAsync
            // sends back.
            var lista=new List<Komitent>();
            await using var cn=new SqlConnection(_cs); await cn.OpenAsync();
            // ISNULL turns missing texts into empty strings and missing codes into 0, so GetString
            // never meets DBNull; a missing PDV defaults to 1, which is read as true.
            await using var c=new SqlCommand("SELECT TIP,SIFRA,ISNULL(NAZ1,''),ISNULL(NAZ2,''),ISNULL(NAZ3,''),ISNULL(NAZ4,''),ISNULL(POSTA,''),ISNULL(NAZ5,''),ISNULL(PDVBROJ,''),ISNULL(NAZ6,''),ISNULL(NAZ7,''),ISNULL(KONTO,''),ISNULL(PROTUKONTO,''),ISNULL(SIFOPST,0),ISNULL(PDV,1) FROM Komitenti ORDER BY TIP,SIFRA",cn);
            await using var r=await c.ExecuteReaderAsync();
            while(await r.ReadAsync())lista.Add(new Komitent{Tip=r.GetString(0).Trim(),Sifra=Convert.ToInt32(r.GetValue(1)),Naziv=r.GetString(2).Trim(),Naziv2=r.GetString(3).Trim(),PdvBroj=r.GetString(4).Trim(),Adresa=r.GetString(5).Trim(),Posta=r.GetString(6).Trim(),Mjesto=r.GetString(7).Trim(),IdBroj=r.GetString(8).Trim(),Naziv6=r.GetString(9).Trim(),Naziv7=r.GetString(10).Trim(),Konto=r.GetString(11).Trim(),ProtuKonto=r.GetString(12).Trim(),SifOpst=Convert.ToInt32(r.GetValue(13)),Pdv=Convert.ToInt32(r.GetValue(14))!=0});
            return lista;
        }
        /// <summary>
        /// Returns one above the highest code for the type, or 1 when the type has none; nothing is
        /// reserved or inserted.
        /// </summary>
        public async Task<int> DajNovuSifruKomitentaAsync(string tip)
        {
            await using var cn=new SqlConnection(_cs); await cn.OpenAsync();
            await using var c=new SqlCommand("SELECT ISNULL(MAX(SIFRA),0)+1 FROM Komitenti WHERE TIP=@t",cn);
            c.Parameters.AddWithValue("@t",tip);
            return Convert.ToInt32(await c.ExecuteScalarAsync());
        }
        /// <summary>
        /// The novi flag goes both to the rights check and, as 1 or 0, to the stored procedure.
        /// </summary>
        public async Task SnimiKomitentaAsync(Komitent k, bool novi)
        {
            await FinansWpf.Services.UserAccess.DemandMasterAsync(_cs, novi);
            await using var cn=new SqlConnection(_cs); await cn.OpenAsync();
            // CustomerContact.EnsureAsync runs on the connection before the transaction begins.
            await CustomerContact.EnsureAsync(cn);
            // Disposing the transaction without reaching the commit below rolls it back, so if the
            // procedure or the mail save fails, neither is written.
            var tr=await cn.BeginTransactionAsync(); await using var mailTransaction=(SqlTransaction)tr;
            await using var c=new SqlCommand("UpdateKomitent",cn,mailTransaction){CommandType=System.Data.CommandType.StoredProcedure};
            c.Parameters.AddWithValue("@tipK",k.Tip); c.Parameters.AddWithValue("@sifK",k.Sifra);
            c.Parameters.AddWithValue("@n1",k.Naziv??""); c.Parameters.AddWithValue("@n2",k.Naziv2??"");
            c.Parameters.AddWithValue("@n3",k.PdvBroj??""); c.Parameters.AddWithValue("@n4",k.Adresa??"");
            c.Parameters.AddWithValue("@n5",k.Mjesto??""); c.Parameters.AddWithValue("@n6",k.Naziv6??"");
            c.Parameters.AddWithValue("@n7",k.Naziv7??""); c.Parameters.AddWithValue("@posta",k.Posta??"");
            // An empty ID number is sent as "0" rather than an empty string, while blank accounts
            // below are sent as NULL.
            c.Parameters.AddWithValue("@pdvBroj",string.IsNullOrWhiteSpace(k.IdBroj)?"0":k.IdBroj);
            c.Parameters.AddWithValue("@konto", string.IsNullOrWhiteSpace(k.Konto)?(object)System.DBNull.Value:k.Konto);
            c.Parameters.AddWithValue("@kontoPot", string.IsNullOrWhiteSpace(k.ProtuKonto)?(object)System.DBNull.Value:k.ProtuKonto);
            c.Parameters.AddWithValue("@opst",k.SifOpst); c.Parameters.AddWithValue("@novi",novi?1:0);
            c.Parameters.AddWithValue("@pdv",k.Pdv?1:0);
            await c.ExecuteNonQueryAsync();
            // A null Mail skips the contact save; otherwise it runs inside the same transaction as
            // the procedure.
            if (k.Mail != null) await CustomerContact.SaveAsync(cn,mailTransaction,k.Tip,k.Sifra,k.Mail);
            await mailTransaction.CommitAsync();
        }
        /// <summary>
        /// Returns the company header lines from the first Podesenja row.
        /// </summary>
        public async Task<List<string>> DajFirmaLinijeAsync()
        {
            var lista=new List<string>();
            await using var cn=new SqlConnection(_cs); await cn.OpenAsync();
            await using var cmd=new SqlCommand("SELECT TOP 1 FIRMA1,FIRMA2,FIRMA3,FIRMA4,FIRMA5,FIRMA6,FIRMA7,FIRMA8,FIRMA9,FIRMA10 FROM Podesenja",cn);
            await using var r=await cmd.ExecuteReaderAsync();
            // Null and blank FIRMA columns are skipped and the rest are trimmed, kept in column
            // order; an empty table yields an empty list.
            if(await r.ReadAsync())for(int i=0;i<10;i++)if(!r.IsDBNull(i)&&!string.IsNullOrWhiteSpace(Convert.ToString(r.GetValue(i))))lista.Add(Convert.ToString(r.GetValue(i)).Trim());
            return lista;
        }
    }
}
