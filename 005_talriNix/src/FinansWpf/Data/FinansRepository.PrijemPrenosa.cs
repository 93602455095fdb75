/*
 * Moves stock between objects inside a caller's transaction, creates price nivelation documents,
 * and converts a saved pro-forma (TIPDOK 102) into an invoice (101). When a transfer is posted,
 * KreirajIProknjiziPrijemPrenosaAsync writes a receiving document in the target object and its
 * lines, adjusts RobaKolicina per article, and records a nivelation when the stored price changes.
 * Its POZIV value has the same form as the one ObrisiAutomatskuNivelacijuAsync later searches for
 * under TIPDOK 30 or 31. Document numbers come from MAX(BRDOK)+1 read under UPDLOCK,HOLDLOCK, so
 * concurrent writers of the same key wait until the transaction ends instead of picking the same
 * number.
 */
using Microsoft.Data.SqlClient;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Data;
using FinansWpf.Models;
using System;
using System.Text.RegularExpressions;
using System.Windows;

namespace FinansWpf.Data
{
    public sealed partial class FinansRepository
    {
        /// <summary>
        /// Runs on the caller's connection and transaction and never commits or rolls back itself,
        /// so every insert and stock change here stands or falls with the caller. The target object
        /// is the source's counterpart (TipKom/KomitId), and the returned value is the new
        /// receiving document's BRDOK.
        /// </summary>
        private static async System.Threading.Tasks.Task<int> KreirajIProknjiziPrijemPrenosaAsync(SqlConnection cn, SqlTransaction tr, RobniDokument izvor)
        {
            // Source type 55 whose counterpart kind is "S" is handed off whole to the material
            // receipt path, and its result is returned unchanged.
            if (izvor.TipDok==55 && izvor.TipKom=="S"){ return await KreirajIProknjiziMaterijalniPrijemAsync(cn,tr,izvor); }
            // Postojeći prijem se prepoznaje preko BRDOP='<TIPOBJ><SIFOBJ>/<TIPDOK>-<broj>' izvornog dokumenta.
            string odrTip = izvor.TipKom;
            int odrSif = izvor.KomitId;
            // The receiving document type is derived from the source type by UlazniTipZaPrenos,
            // and that type drives the duplicate check, the numbering and every row written below.
            int ulazTip = UlazniTipZaPrenos(izvor.TipDok);
            // Example: TipObj "P", SifObj 3, TipDok 50, BrDok 12 give "P350/50-12"? No:
            // interpolation gives "P3/50-12", which is later stored in BRDOP, BRFAK, OPIS and
            // NAPOMENA.
            string veza = $"{izvor.TipObj}{izvor.SifObj}/{izvor.TipDok}-{izvor.BrDok}";

            // The lock hints keep the checked key range locked until the transaction ends, so a
            // second posting of the same transfer waits here and then finds this receipt instead
            // of inserting a duplicate.
            using (var ck = new SqlCommand(@"SELECT TOP 1 BRDOK FROM RobaDokument WITH (UPDLOCK,HOLDLOCK)
WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOP=@veza", cn, tr))
            {
                ck.Parameters.AddWithValue("@to", odrTip);
                ck.Parameters.AddWithValue("@so", odrSif);
                ck.Parameters.AddWithValue("@td", ulazTip);
                ck.Parameters.AddWithValue("@veza", veza);
                object d = await ck.ExecuteScalarAsync();
                // Any non-null BRDOK means the transfer was already received, and throwing makes
                // the caller's transaction abandon the whole posting.
                if (d != null && !(d is DBNull))
                    throw new InvalidOperationException(
                        $"Za ovaj prenos već postoji prijemni dokument {odrTip}{odrSif}/{ulazTip}-{Convert.ToInt32(d)}. Knjiženje je zaustavljeno da se ne napravi dupli ulaz.");
            }

            int br;
            // With no existing receipts of this type in the target object ISNULL yields 0, so the
            // first number is 1; with a maximum of 41 the next is 42.
            using (var ck = new SqlCommand(@"SELECT ISNULL(MAX(BRDOK),0)+1 FROM RobaDokument WITH (UPDLOCK,HOLDLOCK)
WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td", cn, tr))
            {
                ck.Parameters.AddWithValue("@to", odrTip);
                ck.Parameters.AddWithValue("@so", odrSif);
                ck.Parameters.AddWithValue("@td", ulazTip);
                object g = await ck.ExecuteScalarAsync();
                br = Convert.ToInt32(g);
            }

            // Veza se upisuje i u BRFAK i u BRDOP. Oba polja sadrže isti text: izvorni objekat/TipDok-BrDok.
            using (var ck = new SqlCommand(@"INSERT INTO RobaDokument
(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,DATUM,TIPKOM,KOMITID,VOZILOID,BRDOP,BRFAK,FAKDAT,DOPDAT,BROJNIV,KNJIZENO,OPIS,PLACENO,ROKPL,NAPOMENA,PDV,FISKRACUN,SIFRABAT,LASTEDIT,SYNC)
VALUES(@to,@so,@td,@bd,@dat,@tk,@kom,0,@veza,@brf,@dat,@dat,-1,1,@opis,0,0,@nap,@pdv,0,0,0,0)", cn, tr))
            {
                ck.Parameters.AddWithValue("@to", odrTip); ck.Parameters.AddWithValue("@so", odrSif);
                ck.Parameters.AddWithValue("@td", ulazTip); ck.Parameters.AddWithValue("@bd", br);
                ck.Parameters.AddWithValue("@dat", izvor.Datum);
                // TIPKOM and KOMITID of the receipt point back at the source object, mirroring how
                // the source names the target as its counterpart.
                ck.Parameters.AddWithValue("@tk", izvor.TipObj); ck.Parameters.AddWithValue("@kom", izvor.SifObj);
                ck.Parameters.AddWithValue("@veza", veza); ck.Parameters.AddWithValue("@brf", veza);
                ck.Parameters.AddWithValue("@opis", "AUTOMATSKI PRIJEM PRENOSA " + veza);
                ck.Parameters.AddWithValue("@nap", "Automatski kreirano knjiženjem prenosa " + veza);
                // The boolean VAT flag is stored as 1 or 0.
                ck.Parameters.AddWithValue("@pdv", izvor.Pdv ? 1 : 0);
                await ck.ExecuteNonQueryAsync();
            }

            // rbr numbers the receipt lines from 1; nivBr stays 0 until the first price change
            // creates a nivelation header, and nivRbr numbers that header's lines.
            int rbr = 0, nivBr = 0, nivRbr = 0;
            foreach (var s in izvor.Stavke)
            {
                using (var ck = new SqlCommand(@"INSERT INTO RobaKartica
(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,KOLICINA,FC,NC,CIJENA,DUZCIJENA,MULT,RABAT)
VALUES(@to,@so,@td,@bd,@rbr,@sr,@kol,@fc,@nc,@cij,@duz,1,0)", cn, tr))
                {
                    ck.Parameters.AddWithValue("@to", odrTip); ck.Parameters.AddWithValue("@so", odrSif);
                    ck.Parameters.AddWithValue("@td", ulazTip); ck.Parameters.AddWithValue("@bd", br);
                    // Pre-increment makes the first line RBR 1, in the order of izvor.Stavke.
                    ck.Parameters.AddWithValue("@rbr", ++rbr);
                    ck.Parameters.AddWithValue("@sr", s.SifRob); ck.Parameters.AddWithValue("@kol", s.Kolicina);
                    ck.Parameters.AddWithValue("@fc", s.Fc); ck.Parameters.AddWithValue("@nc", s.Nc);
                    // A retail price of zero or below falls back to the line price, so DUZCIJENA
                    // is always filled.
                    ck.Parameters.AddWithValue("@cij", s.Cijena); ck.Parameters.AddWithValue("@duz", s.DuzCijena>0?s.DuzCijena:s.Cijena);
                    await ck.ExecuteNonQueryAsync();
                }

                // Za svaki prijem se ponovo provjerava postojeće stanje odredišta i zaključava red po artiklu.
                // Ovo štiti od paralelnog ulaza/storna i onemogućava negativno skladište pri stornu.
                double staraKol = 0, staraCij = 0; bool ima = false;
                // Reads the current stock and price of this article in the target object; a
                // missing row leaves ima false and both values 0.
                using (var ck = new SqlCommand(@"SELECT ISNULL(KOLICINA,0),ISNULL(CIJENA,0) FROM RobaKolicina WITH (UPDLOCK,HOLDLOCK)
WHERE TIPOBJ=@to AND SIFOBJ=@so AND SIFROB=@sr", cn, tr))
                {
                    ck.Parameters.AddWithValue("@to", odrTip); ck.Parameters.AddWithValue("@so", odrSif);
                    ck.Parameters.AddWithValue("@sr", s.SifRob);
                    using (var rr = await ck.ExecuteReaderAsync())
                        if (await rr.ReadAsync()) { ima = true; staraKol=Convert.ToDouble(rr.GetValue(0)); staraCij=Convert.ToDouble(rr.GetValue(1)); }
                }
                // Rounded to three decimals so float noise does not trip the negative-stock check;
                // example 5.000 held and -7.000 arriving gives -2.000.
                double j = Math.Round(staraKol+s.Kolicina,3);
                // Only a negative line (a reversal) can fail here, and only when stock would drop
                // below -0.0005; with no stock row at all, any negative line fails because
                // staraKol is 0.
                if (s.Kolicina<-0.0005 && j<-0.0005) throw new InvalidOperationException($"Storno prenosa nije moguć: odredišni objekat {odrTip}{odrSif} nema dovoljno artikla {s.SifRob}. Stanje {staraKol:N3}, potrebno {Math.Abs(s.Kolicina):N3}.");
                // The existing row gets the new quantity and is overwritten with the incoming
                // prices, which is why the old price was read first for the nivelation below.
                if (ima)
                    using (var ck = new SqlCommand(@"UPDATE RobaKolicina SET KOLICINA=@kol,FC=@fc,NC=@nc,CIJENA=@cij
WHERE TIPOBJ=@to AND SIFOBJ=@so AND SIFROB=@sr", cn, tr))
                    { ck.Parameters.AddWithValue("@to", odrTip); ck.Parameters.AddWithValue("@so", odrSif);
                      ck.Parameters.AddWithValue("@sr", s.SifRob); ck.Parameters.AddWithValue("@kol", j);
                      ck.Parameters.AddWithValue("@fc", s.Fc); ck.Parameters.AddWithValue("@nc", s.Nc); ck.Parameters.AddWithValue("@cij", s.Cijena);
                      await ck.ExecuteNonQueryAsync(); }
                else
                    using (var ck = new SqlCommand(@"INSERT INTO RobaKolicina(TIPOBJ,SIFOBJ,SIFROB,KOLICINA,FC,NC,CIJENA)
VALUES(@to,@so,@sr,@kol,@fc,@nc,@cij)", cn, tr))
                    { ck.Parameters.AddWithValue("@to", odrTip); ck.Parameters.AddWithValue("@so", odrSif);
                      ck.Parameters.AddWithValue("@sr", s.SifRob); ck.Parameters.AddWithValue("@kol", j);
                      ck.Parameters.AddWithValue("@fc", s.Fc); ck.Parameters.AddWithValue("@nc", s.Nc); ck.Parameters.AddWithValue("@cij", s.Cijena);
                      await ck.ExecuteNonQueryAsync(); }

                // A source whose OPIS starts with "STORNO DOKUMENTA " is treated as a reversal,
                // and reversals never create a nivelation.
                bool stornoPrenosa = (izvor.Opis ?? "").StartsWith("STORNO DOKUMENTA ", StringComparison.OrdinalIgnoreCase);
                // A nivelation line is written only when stock already existed, held more than
                // 0.0008 units and its price differs from the incoming one by more than 0.00008.
                if (!stornoPrenosa && ima && staraKol>0.0008 && Math.Abs(staraCij-s.Cijena)>0.00008)
                {
                    // The header is created once per call, on the first article that needs it, and
                    // every later price change in the same receipt is added under it.
                    if (nivBr==0)
                    {
                        using (var ck = new SqlCommand(@"SELECT ISNULL(MAX(BRDOK),0)+1 FROM RobaNivelacijaDokument WITH (UPDLOCK,HOLDLOCK)
WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=30", cn, tr))
                        { ck.Parameters.AddWithValue("@to",odrTip); ck.Parameters.AddWithValue("@so",odrSif);
                          object g = await ck.ExecuteScalarAsync(); nivBr = Convert.ToInt32(g); }
                        using (var ck = new SqlCommand(@"INSERT INTO RobaNivelacijaDokument(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,DATUM,OPIS,POZIV,DATUMPOZIVA,KNJIZENO,SYNC)
VALUES(@to,@so,30,@bn,@dat,@op,@poz,@dat,1,0)", cn, tr))
                        { ck.Parameters.AddWithValue("@to",odrTip); ck.Parameters.AddWithValue("@so",odrSif);
                          ck.Parameters.AddWithValue("@bn",nivBr); ck.Parameters.AddWithValue("@dat",izvor.Datum);
                          ck.Parameters.AddWithValue("@op","AUTOMATSKA NIVELACIJA CIJENE PRI PRIJEMU PRENOSA");
                          // POZIV holds the receipt key in the form "<target type><target
                          // code>/<receipt type>-<receipt number>", linking the nivelation to this
                          // receipt.
                          ck.Parameters.AddWithValue("@poz",$"{odrTip}{odrSif}/{ulazTip}-{br}");
                          await ck.ExecuteNonQueryAsync(); }
                    }
                    using (var ck = new SqlCommand(@"INSERT INTO RobaNivelacijaKartica(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,KOLICINA,NC,SCIJENA,NCIJENA)
VALUES(@to,@so,30,@bn,@rbr,@sr,@kol,@nc,@st,@nov)", cn, tr))
                    { ck.Parameters.AddWithValue("@to",odrTip); ck.Parameters.AddWithValue("@so",odrSif);
                      ck.Parameters.AddWithValue("@bn",nivBr); ck.Parameters.AddWithValue("@rbr",++nivRbr);
                      // The quantity revalued is the stock held before this receipt, priced from
                      // staraCij to the new s.Cijena.
                      ck.Parameters.AddWithValue("@sr",s.SifRob); ck.Parameters.AddWithValue("@kol",staraKol);
                      ck.Parameters.AddWithValue("@nc",s.Nc); ck.Parameters.AddWithValue("@st",staraCij);
                      ck.Parameters.AddWithValue("@nov",s.Cijena); await ck.ExecuteNonQueryAsync(); }
                }
            }
            // Returns the receipt number only; the nivelation number, if any, is not returned.
            return br;
        }

        /// <summary>
        /// Same numbering and header insert as the inline nivelation above, but for any nivelation
        /// type and with the caller's OPIS and POZIV; the object key comes from the document
        /// through AddKeyObj, and the new BRDOK is returned for DodajNivelacijaStavkuAsync.
        /// </summary>
        private static async System.Threading.Tasks.Task<int> KreirajNivelacijaZaglavljeAsync(SqlConnection cn,SqlTransaction tr,RobniDokument d,int tipNiv,string poziv,string opis)
        {
            int broj;using(var cb=new SqlCommand(@"SELECT ISNULL(MAX(BRDOK),0)+1 FROM RobaNivelacijaDokument WITH (UPDLOCK,HOLDLOCK)
WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@tn",cn,tr)){AddKeyObj(cb,d);cb.Parameters.AddWithValue("@tn",tipNiv);broj=Convert.ToInt32(await cb.ExecuteScalarAsync());}
            using(var cb=new SqlCommand(@"INSERT INTO RobaNivelacijaDokument
(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,DATUM,OPIS,POZIV,DATUMPOZIVA,KNJIZENO,SYNC)
VALUES(@to,@so,@tn,@bn,@dat,@op,@poz,@dat,1,0)",cn,tr)){AddKeyObj(cb,d);cb.Parameters.AddWithValue("@tn",tipNiv);cb.Parameters.AddWithValue("@bn",broj);cb.Parameters.AddWithValue("@dat",d.Datum);cb.Parameters.AddWithValue("@op",opis);cb.Parameters.AddWithValue("@poz",poziv);await cb.ExecuteNonQueryAsync();}
            return broj;
        }
        /// <summary>
        /// Writes one nivelation line under a header created by KreirajNivelacijaZaglavljeAsync;
        /// the caller supplies the line number, quantity and both prices, nothing is computed here.
        /// </summary>
        private static async System.Threading.Tasks.Task DodajNivelacijaStavkuAsync(SqlConnection cn,SqlTransaction tr,RobniDokument d,int tipNiv,int brojNiv,int rbr,RobnaStavka s,double kolicina,double nc,double staraCijena,double novaCijena)
        {
            using(var cs=new SqlCommand(@"INSERT INTO RobaNivelacijaKartica
(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,KOLICINA,NC,SCIJENA,NCIJENA)
VALUES(@to,@so,@tn,@bn,@rbr,@sif,@kol,@nc,@stara,@nova)",cn,tr)){AddKeyObj(cs,d);cs.Parameters.AddWithValue("@tn",tipNiv);cs.Parameters.AddWithValue("@bn",brojNiv);cs.Parameters.AddWithValue("@rbr",rbr);cs.Parameters.AddWithValue("@sif",s.SifRob);cs.Parameters.AddWithValue("@kol",kolicina);cs.Parameters.AddWithValue("@nc",nc);cs.Parameters.AddWithValue("@stara",staraCijena);cs.Parameters.AddWithValue("@nova",novaCijena);await cs.ExecuteNonQueryAsync();}
        }
        /// <summary>
        /// Removes every nivelation of type 30 or 31 in the document's object whose POZIV equals
        /// the given text, lines first and then the header; with no match nothing is deleted.
        /// </summary>
        private static async System.Threading.Tasks.Task ObrisiAutomatskuNivelacijuAsync(SqlConnection cn,SqlTransaction tr,RobniDokument d,string poziv)
        {
            // Keys are collected first and the reader closed before any DELETE runs, because the
            // same connection cannot run another command while a reader is open on it.
            var brojevi=new System.Collections.Generic.List<(int Tip,int Broj)>();
            using(var c=new SqlCommand(@"SELECT TIPDOK,BRDOK FROM RobaNivelacijaDokument
WHERE TIPOBJ=@to AND SIFOBJ=@so AND POZIV=@poz AND TIPDOK IN (30,31)",cn,tr)){AddKeyObj(c,d);c.Parameters.AddWithValue("@poz",poziv);using(var r=await c.ExecuteReaderAsync())while(await r.ReadAsync())brojevi.Add((Convert.ToInt32(r.GetValue(0)),Convert.ToInt32(r.GetValue(1))));}
            foreach(var x in brojevi)
            {
                using(var c=new SqlCommand("DELETE FROM RobaNivelacijaKartica WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@tn AND BRDOK=@bn",cn,tr)){AddKeyObj(c,d);c.Parameters.AddWithValue("@tn",x.Tip);c.Parameters.AddWithValue("@bn",x.Broj);await c.ExecuteNonQueryAsync();}
                using(var c=new SqlCommand("DELETE FROM RobaNivelacijaDokument WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@tn AND BRDOK=@bn",cn,tr)){AddKeyObj(c,d);c.Parameters.AddWithValue("@tn",x.Tip);c.Parameters.AddWithValue("@bn",x.Broj);await c.ExecuteNonQueryAsync();}
            }
        }



        // Konverzija predračuna (TIPDOK 102) u račun (101) pravi se kao SQL snapshot predračuna
        // u slobodnom broju računa.
        public async System.Threading.Tasks.Task<RobniDokument> PretvoriPredracunURacunAsync(RobniDokument izvor)
        {
            // Only pro-formas can be converted, and only after saving, since BrDok 0 or below
            // means no row exists yet.
            if(izvor.TipDok!=102) throw new InvalidOperationException("Pretvoriti u račun može se samo TIP 102 — predračun.");
            if(izvor.BrDok<=0) throw new InvalidOperationException("Predračun prvo mora biti snimljen.");
            // Awaited before the connection below is opened, so it runs outside this method's
            // transaction.
            await new AutomatikaRepository(_cs).EnsureSchemaAsync();

            using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();
            // Every read and insert below shares this transaction, so the invoice header, its
            // lines and the link row are all committed together or all rolled back.
            using var tr = (SqlTransaction)await cn.BeginTransactionAsync();
            try
            {
                // Repeated conversions of one pro-forma are caught through the PREDRACUN_RACUN
                // link in VezeDokumenata rather than through BRDOP.
                using(var c0=new SqlCommand(@"SELECT TOP 1 CILJ_BRDOK FROM dbo.VezeDokumenata
WHERE IZVOR_TIPOBJ=@to AND IZVOR_SIFOBJ=@so AND IZVOR_TIPDOK=102 AND IZVOR_BRDOK=@bd
  AND CILJ_TIPOBJ=@to AND CILJ_SIFOBJ=@so AND CILJ_TIPDOK=101 AND VRSTAVEZE='PREDRACUN_RACUN'",cn,tr))
                {
                    c0.Parameters.AddWithValue("@to",izvor.TipObj);c0.Parameters.AddWithValue("@so",izvor.SifObj);c0.Parameters.AddWithValue("@bd",izvor.BrDok);
                    object old=await c0.ExecuteScalarAsync();
                    // An existing link returns the already created invoice and commits without
                    // writing anything, so calling this twice yields the same invoice number.
                    if(old!=null && old!=DBNull.Value)
                    {
                        await tr.CommitAsync();
                        return new RobniDokument{TipObj=izvor.TipObj,SifObj=izvor.SifObj,TipDok=101,BrDok=Convert.ToInt32(old)};
                    }
                }

                int noviBroj;
                // Example: invoices 1 to 7 in this object make the new invoice number 8.
                using(var c0=new SqlCommand(@"SELECT ISNULL(MAX(BRDOK),0)+1 FROM RobaDokument WITH(UPDLOCK,HOLDLOCK)
WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=101",cn,tr))
                {
                    c0.Parameters.AddWithValue("@to",izvor.TipObj);c0.Parameters.AddWithValue("@so",izvor.SifObj);
                    noviBroj=Convert.ToInt32(await c0.ExecuteScalarAsync());
                }

                string veza=$"{izvor.TipObj}{izvor.SifObj}/102-{izvor.BrDok}";
                // Copies the pro-forma header as invoice number @novi dated now, with BRDOP set to
                // the link text, KNJIZENO 0 and PLACENO 0, and OPIS extended by the origin, or
                // replaced by it when empty.
                using(var c0=new SqlCommand(@"INSERT INTO RobaDokument
(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,DATUM,TIPKOM,KOMITID,VOZILOID,BRDOP,BRFAK,FAKDAT,DOPDAT,BROJNIV,KNJIZENO,OPIS,PLACENO,ROKPL,NAPOMENA,PDV,FISKRACUN,SIFRABAT,LASTEDIT,SYNC)
SELECT TIPOBJ,SIFOBJ,101,@novi,GETDATE(),TIPKOM,KOMITID,VOZILOID,@veza,BRFAK,GETDATE(),GETDATE(),-1,0,
       CASE WHEN ISNULL(OPIS,'')='' THEN @opis ELSE OPIS+' | '+@opis END,0,ROKPL,NAPOMENA,PDV,0,SIFRABAT,0,0
FROM RobaDokument WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=102 AND BRDOK=@bd",cn,tr))
                {
                    c0.Parameters.AddWithValue("@novi",noviBroj);c0.Parameters.AddWithValue("@veza",veza);
                    c0.Parameters.AddWithValue("@opis","Kreiran iz predračuna "+veza);
                    c0.Parameters.AddWithValue("@to",izvor.TipObj);c0.Parameters.AddWithValue("@so",izvor.SifObj);c0.Parameters.AddWithValue("@bd",izvor.BrDok);
                    // Exactly one header must be copied; zero rows means the pro-forma is absent
                    // and the catch rolls everything back.
                    if(await c0.ExecuteNonQueryAsync()!=1) throw new InvalidOperationException("Predračun nije pronađen u bazi.");
                }

                // Lines are taken from RobaKarticaPredracuna with the same RBR, quantities, prices
                // and discount.
                using(var c0=new SqlCommand(@"INSERT INTO RobaKartica(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,KOLICINA,FC,NC,CIJENA,DUZCIJENA,MULT,RABAT)
SELECT TIPOBJ,SIFOBJ,101,@novi,RBR,SIFROB,KOLICINA,FC,NC,CIJENA,DUZCIJENA,-1,RABAT
FROM RobaKarticaPredracuna WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=102 AND BRDOK=@bd ORDER BY RBR",cn,tr))
                {
                    c0.Parameters.AddWithValue("@novi",noviBroj);c0.Parameters.AddWithValue("@to",izvor.TipObj);
                    c0.Parameters.AddWithValue("@so",izvor.SifObj);c0.Parameters.AddWithValue("@bd",izvor.BrDok);
                    // A pro-forma without lines aborts the conversion, so the invoice header
                    // inserted above is rolled back.
                    if(await c0.ExecuteNonQueryAsync()<=0) throw new InvalidOperationException("Predračun nema stavki za prijenos u račun.");
                }
                // The link row is what makes the check at the start find this invoice on a later
                // call.
                using(var c0=new SqlCommand(@"INSERT INTO dbo.VezeDokumenata
(IZVOR_TIPOBJ,IZVOR_SIFOBJ,IZVOR_TIPDOK,IZVOR_BRDOK,CILJ_TIPOBJ,CILJ_SIFOBJ,CILJ_TIPDOK,CILJ_BRDOK,VRSTAVEZE)
VALUES(@to,@so,102,@bd,@to,@so,101,@novi,'PREDRACUN_RACUN')",cn,tr))
                {
                    c0.Parameters.AddWithValue("@to",izvor.TipObj);c0.Parameters.AddWithValue("@so",izvor.SifObj);
                    c0.Parameters.AddWithValue("@bd",izvor.BrDok);c0.Parameters.AddWithValue("@novi",noviBroj);
                    await c0.ExecuteNonQueryAsync();
                }
                await tr.CommitAsync();
                return new RobniDokument{TipObj=izvor.TipObj,SifObj=izvor.SifObj,TipDok=101,BrDok=noviBroj};
            }
            catch { await tr.RollbackAsync(); throw; }
        }
        /// <summary>
        /// Returns true when at least one row in the named table matches the document's four-part
        /// key, which AddKey binds.
        /// </summary>
        private static async System.Threading.Tasks.Task<bool> ImaStavkiAsync(SqlConnection cn, string tabela, RobniDokument d)
        {
            // The table name is spliced into the SQL text, so only one identifier or a
            // schema-qualified pair made of letters, digits and underscores, not starting with a
            // digit, is accepted; anything else, including null, throws.
            if (tabela == null || !Regex.IsMatch(tabela, @"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)?$")) throw new ArgumentException("Neispravan naziv tabele.", nameof(tabela));
            // The command is given no transaction, so it runs only on the connection passed in.
            using var c = new SqlCommand("SELECT CASE WHEN EXISTS(SELECT 1 FROM " + tabela + " WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd) THEN 1 ELSE 0 END", cn); AddKey(c,d); object o=await c.ExecuteScalarAsync(); return Convert.ToInt32(o)!=0;
        }
    }
}
