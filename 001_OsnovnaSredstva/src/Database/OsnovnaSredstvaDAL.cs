/*
 * Data access for fixed assets, their monthly depreciation, revaluation and disposal, all run
 * through the shared DatabaseManager instance with parameterised SQL Server queries. Read methods
 * return DataTables or a single DataRow for the forms. Write methods keep
 * OsnovnaSredstva.IspravkaVrijednosti, NabavnaVrijednost and RevalorizacijskaRezerva in step with
 * the rows in StavkeAmortizacije and StavkeRevalorizacije. Posting and revaluation write both
 * tables in one transaction. The delete methods read the item first, undo its effect on the asset,
 * and only then delete the item.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using OsnovnaSredstva.Models;
using System.Linq;

namespace OsnovnaSredstva.Database
{
    /// <summary>
    /// Holds no state of its own beyond the database handle, so one instance can be created per
    /// form or call without coordination.
    /// </summary>
    public class OsnovnaSredstvaDAL
    {
        /// <summary>
        /// Every query and command in the class goes through this single shared DatabaseManager
        /// instance.
        /// </summary>
        private readonly DatabaseManager _db = DatabaseManager.Instance;

        // ════════════════════════════════════════════════════════════════
        // OSNOVNA SREDSTVA - LISTA
        // ════════════════════════════════════════════════════════════════
        public DataTable DobaviSvaSredstva(string filter = "", StatusSredstva? status = null, int? grupaID = null)
        {
            // The list query converts dates with CONVERT style 104, giving dd.mm.yyyy text.
            // SadašnjaVrijednost is the purchase value minus the accumulated correction. WHERE 1=1
            // lets each optional filter below be appended as a plain AND clause.
            string sql = @"
                SELECT
                    os.ID, os.InvBroj, os.Naziv,
                    g.Naziv  AS Grupa,
                    k.Naziv  AS Kategorija,
                    CONVERT(NVARCHAR,os.DatumNabavke,104)    AS DatumNabavke,
                    CONVERT(NVARCHAR,os.DatumAktivacije,104) AS DatumAktivacije,
                    os.NabavnaVrijednost,
                    os.IspravkaVrijednosti,
                    (os.NabavnaVrijednost - os.IspravkaVrijednosti) AS SadašnjaVrijednost,
                    os.StopaAmortizacije,
                    os.VijekTrajanja,
                    os.MetodaAmortizacije,
                    os.Status,
                    os.Lokacija,
                    os.OdgovornoLice,
                    os.Dobavljac,
                    os.BrojRacuna,
                    os.KontoNabavke,
                    os.KontoAmortizacije
                FROM OsnovnaSredstva os
                LEFT JOIN GrupeOS     g ON os.GrupaID     = g.ID
                LEFT JOIN KategorijeOS k ON os.KategorijaID = k.ID
                WHERE 1=1";

            // Collects parameters only for the filters that are actually appended, so the SQL text
            // and the parameter array always match.
            var prms = new List<SqlParameter>();
            // A null, empty or whitespace-only filter adds no text search. Any other value is
            // wrapped in % on both sides, so "laptop" matches any inventory number, name, location
            // or responsible person containing it.
            if (!string.IsNullOrWhiteSpace(filter))
            {
                sql += @" AND (os.InvBroj LIKE @f OR os.Naziv LIKE @f
                            OR os.Lokacija LIKE @f OR os.OdgovornoLice LIKE @f)";
                // One @f parameter serves all four LIKE comparisons above.
                prms.Add(new SqlParameter("@f", $"%{filter}%"));
            }
            if (status.HasValue)
            {
                sql += " AND os.Status = @s";
                // The status enum is stored as its integer value, so the cast must match the
                // numbers kept in the Status column.
                prms.Add(new SqlParameter("@s", (int)status.Value));
            }
            if (grupaID.HasValue)
            {
                sql += " AND os.GrupaID = @g";
                prms.Add(new SqlParameter("@g", grupaID.Value));
            }
            // Ordering by InvBroj sorts as text. With zero-padded numbers such as OS-0009 and
            // OS-0010 this matches numeric order.
            sql += " ORDER BY os.InvBroj";
            return _db.IzvrsiUpit(sql, prms.ToArray());
        }

        /// <summary>
        /// Returns the asset's full row plus group and category names, or null when no asset has
        /// that ID.
        /// </summary>
        public DataRow? DobaviSredstvoPoID(int id)
        {
            // The LEFT JOINs keep assets whose GrupaID or KategorijaID is NULL. Their name columns
            // then come back as NULL.
            var dt = _db.IzvrsiUpit(@"
                SELECT os.*, g.Naziv AS GrupaNaziv, k.Naziv AS KategorijaNaziv
                FROM OsnovnaSredstva os
                LEFT JOIN GrupeOS      g ON os.GrupaID      = g.ID
                LEFT JOIN KategorijeOS k ON os.KategorijaID  = k.ID
                WHERE os.ID = @id",
                new SqlParameter("@id", id));
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        /// <summary>
        /// Builds the next inventory number from the highest numeric suffix already used under the
        /// configured prefix. The prefix falls back to "OS-" only when the setting comes back null.
        /// </summary>
        public string GenerisiInvBroj()
        {
            string prefix = _db.DobaviPodešavanje("PrefixInv") ?? "OS-";
            // REPLACE strips the prefix and TRY_CAST turns whatever is left into an int, or NULL
            // if it is not numeric. With OS-0007, OS-0012 and OS-12A, MAX sees 7 and 12 and
            // returns 12. With no matching rows, ISNULL yields 0.
            var  max  = Convert.ToInt32(
                _db.IzvrsiUpit(@"
                SELECT ISNULL(MAX(TRY_CAST(REPLACE(InvBroj,@p,'') AS INT)),0)
                FROM OsnovnaSredstva
                WHERE InvBroj LIKE @like",
                    new SqlParameter("@p",    prefix),
                    new SqlParameter("@like", prefix + "%")).Rows[0][0]);
            // D4 pads to at least four digits: 12 gives "OS-0013", 0 gives "OS-0001", and 9999
            // gives "OS-10000".
            return prefix + (max + 1).ToString("D4");
        }

        /// <summary>
        /// Inserts a new asset and returns the identity value reported by UmetniIVratiID.
        /// DatumUnosa is set by the server with GETDATE(), not taken from the model.
        /// </summary>
        public long DodajSredstvo(OsnovnoSredstvo os)
        {
            return _db.UmetniIVratiID(@"
                INSERT INTO OsnovnaSredstva
                    (InvBroj,Naziv,Opis,GrupaID,KategorijaID,
                     DatumNabavke,DatumAktivacije,
                     NabavnaVrijednost,IspravkaVrijednosti,RevalorizacijskaRezerva,
                     StopaAmortizacije,MetodaAmortizacije,VijekTrajanja,Status,
                     Lokacija,LokacijaID,OdgovornoLice,Dobavljac,BrojRacuna,NacinNabavke,
                     KontoNabavke,KontoAmortizacije,KontoIspravke,Napomena,
                     DatumUnosa,KorisnikUnosa)
                VALUES
                    (@InvBroj,@Naziv,@Opis,@GrupaID,@KategorijaID,
                     @DatumNabavke,@DatumAktivacije,
                     @NabavnaVrijednost,@IspravkaVrijednosti,@RevalorizacijskaRezerva,
                     @StopaAmortizacije,@MetodaAmortizacije,@VijekTrajanja,@Status,
                     @Lokacija,@LokacijaID,@OdgovornoLice,@Dobavljac,@BrojRacuna,@NacinNabavke,
                     @KontoNabavke,@KontoAmortizacije,@KontoIspravke,@Napomena,
                     GETDATE(),@KorisnikUnosa)",
                MapujParametre(os));
        }

        /// <summary>
        /// Updates all editable columns of the asset identified by os.ID. InvBroj and DatumUnosa
        /// are not in the SET list, so they keep their stored values.
        /// </summary>
        public void AzurirajSredstvo(OsnovnoSredstvo os)
        {
            // Reuses the insert parameter mapping and adds @ID for the WHERE clause.
            var prms = new List<SqlParameter>(MapujParametre(os))
                { new SqlParameter("@ID", os.ID) };

            _db.IzvrsiNaredbu(@"
                UPDATE OsnovnaSredstva SET
                    Naziv=@Naziv, Opis=@Opis,
                    GrupaID=@GrupaID, KategorijaID=@KategorijaID,
                    DatumNabavke=@DatumNabavke, DatumAktivacije=@DatumAktivacije,
                    NabavnaVrijednost=@NabavnaVrijednost,
                    IspravkaVrijednosti=@IspravkaVrijednosti,
                    RevalorizacijskaRezerva=@RevalorizacijskaRezerva,
                    StopaAmortizacije=@StopaAmortizacije,
                    MetodaAmortizacije=@MetodaAmortizacije,
                    VijekTrajanja=@VijekTrajanja, Status=@Status,
                    Lokacija=@Lokacija, LokacijaID=@LokacijaID, OdgovornoLice=@OdgovornoLice,
                    Dobavljac=@Dobavljac, BrojRacuna=@BrojRacuna,
                    NacinNabavke=@NacinNabavke,
                    KontoNabavke=@KontoNabavke,
                    KontoAmortizacije=@KontoAmortizacije,
                    KontoIspravke=@KontoIspravke,
                    Napomena=@Napomena
                WHERE ID=@ID",
                prms.ToArray());
        }

        /// <summary>
        /// Refuses to delete an asset once any of its depreciation items are posted. Otherwise it
        /// removes the unposted items and then the asset.
        /// </summary>
        public void ObrisiSredstvo(int id)
        {
            // Provjeri da li ima proknjiženih amortizacija
            var check = _db.IzvrsiUpit(
                "SELECT COUNT(*) FROM StavkeAmortizacije WHERE OsnovnoSredstvoID=@id AND Proknjizeno=1",
                new SqlParameter("@id", id));
            // COUNT(*) comes back as a SQL int, so the direct (int) unboxing matches the column
            // type.
            if ((int)check.Rows[0][0] > 0)
                throw new Exception("Nije moguće obrisati sredstvo koje ima proknjiženu amortizaciju!");

            // Items are removed before the asset, so no StavkeAmortizacije row is left pointing at
            // a deleted asset ID. The two deletes are separate commands, not one transaction.
            _db.IzvrsiNaredbu(
                "DELETE FROM StavkeAmortizacije WHERE OsnovnoSredstvoID=@id",
                new SqlParameter("@id", id));
            _db.IzvrsiNaredbu(
                "DELETE FROM OsnovnaSredstva WHERE ID=@id",
                new SqlParameter("@id", id));
        }

        /// <summary>
        /// Maps the model to the parameters shared by insert and update. Optional text fields
        /// become empty strings instead of NULL.
        /// </summary>
        private SqlParameter[] MapujParametre(OsnovnoSredstvo os)
        {
            // A GrupaID or KategorijaID of zero or less is sent as DBNull, so "no group chosen" is
            // stored as NULL. A missing LokacijaID becomes NULL as well. Enums are sent as their
            // integer values.
            return new[]
            {
                new SqlParameter("@InvBroj",                os.InvBroj),
                new SqlParameter("@Naziv",                  os.Naziv),
                new SqlParameter("@Opis",                   os.Opis ?? ""),
                new SqlParameter("@GrupaID",                os.GrupaID > 0 ? os.GrupaID : (object)DBNull.Value),
                new SqlParameter("@KategorijaID",           os.KategorijaID > 0 ? os.KategorijaID : (object)DBNull.Value),
                new SqlParameter("@DatumNabavke",           os.DatumNabavke),
                new SqlParameter("@DatumAktivacije",        os.DatumAktivacije),
                new SqlParameter("@NabavnaVrijednost",      os.NabavnaVrijednost),
                new SqlParameter("@IspravkaVrijednosti",    os.IspravkaVrijednosti),
                new SqlParameter("@RevalorizacijskaRezerva",os.RevalorizacijskaRezerva),
                new SqlParameter("@StopaAmortizacije",      os.StopaAmortizacije),
                new SqlParameter("@MetodaAmortizacije",     (int)os.Metoda),
                new SqlParameter("@VijekTrajanja",          os.VijekTrajanja),
                new SqlParameter("@Status",                 (int)os.Status),
                new SqlParameter("@Lokacija",               os.Lokacija ?? ""),
                new SqlParameter("@LokacijaID",             os.LokacijaID.HasValue ? os.LokacijaID.Value : (object)DBNull.Value),
                new SqlParameter("@OdgovornoLice",          os.OdgovornoLice ?? ""),
                new SqlParameter("@Dobavljac",              os.Dobavljac ?? ""),
                new SqlParameter("@BrojRacuna",             os.BrojRacuna ?? ""),
                new SqlParameter("@NacinNabavke",           (int)os.NacinNabavke),
                new SqlParameter("@KontoNabavke",           os.KontoNabavke ?? ""),
                new SqlParameter("@KontoAmortizacije",      os.KontoAmortizacije ?? ""),
                new SqlParameter("@KontoIspravke",          os.KontoIspravke ?? ""),
                new SqlParameter("@Napomena",               os.Napomena ?? ""),
                new SqlParameter("@KorisnikUnosa",          "Admin")
            };
        }

        // ════════════════════════════════════════════════════════════════
        // AMORTIZACIJA
        // ════════════════════════════════════════════════════════════════
        public DataTable DobaviStavkeAmortizacije(
            int? osID = null, int? godina = null, int? mjesec = null)
        {
            // Sigurno provjera kolona — da script nije izvršen ne puca
            bool imaKnjizenoUGK = KolonaPostoji("StavkeAmortizacije", "KnjizenoUGK");
            bool imaGKBrNal     = KolonaPostoji("StavkeAmortizacije", "GK_BrNal");

            // The select list is assembled in pieces so the result always has KnjizenoUGK,
            // KnjizenoUGKInt and GK_BrNal columns. If a column is absent, they come back as 'Ne',
            // 0 and NULL. Proknjizeno is returned both as Da/Ne text and as an int for code
            // checks.
            string sql = @"
                SELECT
                    sa.ID,
                    os.InvBroj,
                    os.Naziv AS NazivSredstva,
                    sa.Godina, sa.Mjesec,
                    sa.IznosAmortizacije,
                    sa.NabavnaVrijednostNaPocetak,
                    sa.IspravkaVrijednostiNaPocetak,
                    sa.SadaSnjaVrijednostNaKraj,
                    CONVERT(NVARCHAR,sa.DatumKnjizenja,104) AS DatumKnjizenja,
                    sa.BrojTemeljnice,
                    CASE sa.Proknjizeno WHEN 1 THEN N'Da' ELSE N'Ne' END AS Proknjizeno,
                    CAST(sa.Proknjizeno AS INT) AS ProknjizenoInt,
                    sa.KontoAmortizacije,
                    sa.KontoIspravke,
                    sa.OsnovnoSredstvoID,"
                    + (imaKnjizenoUGK
                        ? " CASE sa.KnjizenoUGK WHEN 1 THEN N'Da' ELSE N'Ne' END AS KnjizenoUGK, CAST(sa.KnjizenoUGK AS INT) AS KnjizenoUGKInt,"
                        : " N'Ne' AS KnjizenoUGK, 0 AS KnjizenoUGKInt,")
                    + (imaGKBrNal
                        ? " sa.GK_BrNal"
                        : " NULL AS GK_BrNal")
                + @" FROM StavkeAmortizacije sa
                JOIN OsnovnaSredstva os ON sa.OsnovnoSredstvoID = os.ID
                WHERE 1=1";

            // Each filter that is given adds one AND clause and one parameter. With no filters,
            // every item of every asset is returned.
            var p = new List<SqlParameter>();
            if (osID.HasValue)
            {
                sql += " AND sa.OsnovnoSredstvoID=@osID";
                p.Add(new SqlParameter("@osID", osID.Value));
            }
            if (godina.HasValue)
            {
                sql += " AND sa.Godina=@g";
                p.Add(new SqlParameter("@g", godina.Value));
            }
            if (mjesec.HasValue)
            {
                sql += " AND sa.Mjesec=@m";
                p.Add(new SqlParameter("@m", mjesec.Value));
            }
            // Newest period first. Within one month, items are sorted by the asset's inventory
            // number.
            sql += " ORDER BY sa.Godina DESC, sa.Mjesec DESC, os.InvBroj";
            return _db.IzvrsiUpit(sql, p.ToArray());
        }

        /// <summary>Provjeri da li kolona postoji u tabeli (bezbeduno za stariju bazu)</summary>
        private bool KolonaPostoji(string tabela, string kolona)
        {
            try
            {
                // OBJECT_ID resolves the table name in the current database. An unknown table
                // gives NULL, so no rows match and the method returns false.
                var r = _db.IzvrsiUpit(
                    "SELECT 1 FROM sys.columns WHERE object_id=OBJECT_ID(@t) AND name=@c",
                    new SqlParameter("@t", tabela),
                    new SqlParameter("@c", kolona));
                // Any exception from the lookup is swallowed and treated as "column absent".
                return r.Rows.Count > 0;
            }
            catch { return false; }
        }

        /// <summary>Javni wrapper za KolonaPostoji — for use from Forms</summary>
        public bool KolonaPostojiPublic(string tabela, string kolona)
            => KolonaPostoji(tabela, kolona);

        /// <summary>
        /// Builds a preview of the month's depreciation without writing anything. Only assets with
        /// status 1, a positive rate, remaining value above zero and activation on or before the
        /// month's last day are included.
        /// </summary>
        public DataTable IzracunajAmortizacijuZaMjesec(int godina, int mjesec)
        {
            // Izračunava potencijalni iznos amortizacije za sva aktivna sredstva
            // za zadani mjesec — NE knjiži!
            var zadnjiDan = new DateTime(godina, mjesec, DateTime.DaysInMonth(godina, mjesec));
            // Method 1 and any unknown method use purchase value × rate / 100 / 12: 12000 at 20%
            // gives 200.00. Method 2 uses the remaining value instead: (12000 − 3000) × 20 / 100 /
            // 12 gives 150.00. VecIzracunato is 1 only when a posted item already exists for that
            // asset and period.
            return _db.IzvrsiUpit(@"
                SELECT
                    os.ID, os.InvBroj, os.Naziv,
                    os.NabavnaVrijednost,
                    os.IspravkaVrijednosti,
                    (os.NabavnaVrijednost - os.IspravkaVrijednosti) AS TekucaVrijednost,
                    os.StopaAmortizacije,
                    os.MetodaAmortizacije,
                    os.KontoAmortizacije,
                    os.KontoIspravke,
                    -- Izračun mjesečne amortizacije prema metodi
                    CASE os.MetodaAmortizacije
                        WHEN 1 THEN ROUND(os.NabavnaVrijednost          * os.StopaAmortizacije / 100.0 / 12, 2)
                        WHEN 2 THEN ROUND((os.NabavnaVrijednost - os.IspravkaVrijednosti) * os.StopaAmortizacije / 100.0 / 12, 2)
                        ELSE        ROUND(os.NabavnaVrijednost          * os.StopaAmortizacije / 100.0 / 12, 2)
                    END AS MjesecnaAmortizacija,
                    -- Da li je već knjiženo za ovaj period
                    CASE WHEN EXISTS (
                        SELECT 1 FROM StavkeAmortizacije sa2
                        WHERE sa2.OsnovnoSredstvoID = os.ID
                          AND sa2.Godina = @g AND sa2.Mjesec = @m
                          AND sa2.Proknjizeno = 1
                    ) THEN 1 ELSE 0 END AS VecIzracunato
                FROM OsnovnaSredstva os
                WHERE os.Status = 1
                  AND os.StopaAmortizacije > 0
                  AND (os.NabavnaVrijednost - os.IspravkaVrijednosti) > 0
                  AND os.DatumAktivacije <= @zadnjiDan
                ORDER BY os.InvBroj",
                new SqlParameter("@g", godina),
                new SqlParameter("@m", mjesec),
                new SqlParameter("@zadnjiDan", zadnjiDan));
        }

        /// <summary>
        /// Posts one month's depreciation for one asset. It refuses a period that already has a
        /// posted item, then writes the item and raises the asset's correction together.
        /// </summary>
        public void KnjiziAmortizaciju(int osID, int godina, int mjesec,
            decimal iznos, decimal nabavnaVr, decimal ispravkaPocetak,
            string kontoAmo, string kontoIsp, string brTemeljnice)
        {
            // Provjeri da već nije knjiženo
            var check = _db.IzvrsiUpit(
                @"SELECT COUNT(*) FROM StavkeAmortizacije
                  WHERE OsnovnoSredstvoID=@osID AND Godina=@g AND Mjesec=@m AND Proknjizeno=1",
                new SqlParameter("@osID", osID),
                new SqlParameter("@g", godina),
                new SqlParameter("@m", mjesec));
            // This check runs before and outside the transaction below, against posted items only.
            // Unposted items for the same period do not block posting.
            if ((int)check.Rows[0][0] > 0)
                throw new Exception("Amortizacija za ovaj period je već proknjižena!");

            // The end value is derived from the caller's opening figures: 12000 − 3000 − 200 gives
            // 8800. It is not read from the asset row.
            decimal sadVrNaKraj = nabavnaVr - ispravkaPocetak - iznos;

            // Both commands get the same connection and transaction, so the item insert and the
            // correction update are committed or rolled back together.
            _db.IzvrsiUTransakciji((conn, tr) =>
            {
                // Unesi stavku amortizacije
                var cmd = new SqlCommand(@"
                    INSERT INTO StavkeAmortizacije
                        (OsnovnoSredstvoID,Godina,Mjesec,IznosAmortizacije,
                         NabavnaVrijednostNaPocetak,IspravkaVrijednostiNaPocetak,
                         SadaSnjaVrijednostNaKraj,DatumKnjizenja,
                         BrojTemeljnice,Proknjizeno,KontoAmortizacije,KontoIspravke)
                    VALUES
                        (@osID,@g,@m,@iznos,
                         @nabavna,@ispravka,
                         @sadVr,GETDATE(),
                         @br,1,@kontoA,@kontoI)", conn, tr);
                // The item is written with Proknjizeno = 1 and the server's current date as
                // DatumKnjizenja. Null konto values are stored as empty strings.
                cmd.Parameters.AddWithValue("@osID",     osID);
                cmd.Parameters.AddWithValue("@g",        godina);
                cmd.Parameters.AddWithValue("@m",        mjesec);
                cmd.Parameters.AddWithValue("@iznos",    iznos);
                cmd.Parameters.AddWithValue("@nabavna",  nabavnaVr);
                cmd.Parameters.AddWithValue("@ispravka", ispravkaPocetak);
                cmd.Parameters.AddWithValue("@sadVr",    sadVrNaKraj);
                cmd.Parameters.AddWithValue("@br",       brTemeljnice);
                cmd.Parameters.AddWithValue("@kontoA",   kontoAmo ?? "");
                cmd.Parameters.AddWithValue("@kontoI",   kontoIsp ?? "");
                // The accumulated correction is incremented in SQL rather than set from
                // ispravkaPocetak, so it adds to whatever value the row holds at that moment.
                cmd.ExecuteNonQuery();

                // Povećaj ispravku vrijednosti sredstva za iznos amortizacije
                var upd = new SqlCommand(@"
                    UPDATE OsnovnaSredstva
                    SET IspravkaVrijednosti = IspravkaVrijednosti + @iznos
                    WHERE ID = @osID", conn, tr);
                upd.Parameters.AddWithValue("@iznos", iznos);
                upd.Parameters.AddWithValue("@osID", osID);
                upd.ExecuteNonQuery();
            });
        }

        /// <summary>
        /// Revalues an asset by multiplying both its purchase value and its correction by the
        /// coefficient. It records the change and moves the net difference into the revaluation
        /// reserve.
        /// </summary>
        public void KnjiziRevalorizaciju(int osID, DateTime datum,
            decimal koeficijent, decimal staraVr, decimal staraIspravka,
            string napomena, string brTemeljnice)
        {
            // Math.Round with two decimals uses banker's rounding by default, so midpoint values
            // go to the even cent.
            decimal novaVr       = Math.Round(staraVr       * koeficijent, 2);
            decimal novaIspravka = Math.Round(staraIspravka * koeficijent, 2);
            decimal razlikaVr    = novaVr - staraVr;
            // Example: value 10000 and correction 4000 with coefficient 1.1 give 11000 and 4400.
            // The differences are 1000 and 400.
            decimal razlikaIsp   = novaIspravka - staraIspravka;

            // Insert and update share one transaction, so the history row and the asset's new
            // figures stay consistent.
            _db.IzvrsiUTransakciji((conn, tr) =>
            {
                // The row stores both old and new figures. ObrisiRevalorizacija restores the asset
                // from StariIznos and StaraIspravka and recomputes the reserve change from these
                // columns.
                var cmd = new SqlCommand(@"
                    INSERT INTO StavkeRevalorizacije
                        (OsnovnoSredstvoID,DatumRevalorizacije,StariIznos,
                         KoeficijentRevalorizacije,NoviIznos,RazlikaRevalorizacije,
                         StaraIspravka,NovaIspravka,BrojTemeljnice,Proknjizeno,Napomena)
                    VALUES
                        (@osID,@datum,@staraVr,
                         @koef,@novaVr,@razlikaVr,
                         @staraIsp,@novaIsp,@br,1,@napomena)", conn, tr);
                cmd.Parameters.AddWithValue("@osID",    osID);
                cmd.Parameters.AddWithValue("@datum",   datum);
                cmd.Parameters.AddWithValue("@staraVr", staraVr);
                cmd.Parameters.AddWithValue("@koef",    koeficijent);
                cmd.Parameters.AddWithValue("@novaVr",  novaVr);
                cmd.Parameters.AddWithValue("@razlikaVr", razlikaVr);
                cmd.Parameters.AddWithValue("@staraIsp", staraIspravka);
                cmd.Parameters.AddWithValue("@novaIsp",  novaIspravka);
                cmd.Parameters.AddWithValue("@br",       brTemeljnice ?? "");
                cmd.Parameters.AddWithValue("@napomena", napomena ?? "");
                // Together with the update below, this completes one revaluation inside the shared
                // transaction.
                cmd.ExecuteNonQuery();

                // Ažuriraj vrijednosti sredstva i revalorizacijsku rezervu
                var upd = new SqlCommand(@"
                    UPDATE OsnovnaSredstva SET
                        NabavnaVrijednost       = @novaVr,
                        IspravkaVrijednosti     = @novaIsp,
                        RevalorizacijskaRezerva = RevalorizacijskaRezerva + @rezerva
                    WHERE ID = @osID", conn, tr);
                upd.Parameters.AddWithValue("@novaVr", novaVr);
                upd.Parameters.AddWithValue("@novaIsp", novaIspravka);
                // The reserve grows by the net change, razlikaVr − razlikaIsp. In the example that
                // is 1000 − 400 = 600. A coefficient below 1 makes it negative.
                upd.Parameters.AddWithValue("@rezerva", razlikaVr - razlikaIsp);
                upd.Parameters.AddWithValue("@osID", osID);
                upd.ExecuteNonQuery();
            });
        }

        // ════════════════════════════════════════════════════════════════
        // GRUPE I KATEGORIJE
        // ════════════════════════════════════════════════════════════════
        public DataTable DobaviGrupe()
            => _db.IzvrsiUpit("SELECT * FROM GrupeOS ORDER BY Sifra");

        /// <summary>
        /// A grupaID of zero or less returns every category. A positive one limits the result to
        /// that group.
        /// </summary>
        public DataTable DobaviKategorije(int grupaID = 0)
        {
            if (grupaID > 0)
                return _db.IzvrsiUpit(
                    "SELECT * FROM KategorijeOS WHERE GrupaID=@g ORDER BY Naziv",
                    new SqlParameter("@g", grupaID));
            return _db.IzvrsiUpit("SELECT * FROM KategorijeOS ORDER BY Naziv");
        }

        /// <summary>
        /// Only location names are returned, for filling a list.
        /// </summary>
        public DataTable DobaviLokacije()
            => _db.IzvrsiUpit("SELECT Naziv FROM Lokacije ORDER BY Naziv");

        // ════════════════════════════════════════════════════════════════
        // IZVJEŠTAJI
        // ════════════════════════════════════════════════════════════════
        public DataTable IzvjestajiPoGrupama()
        {
            // The status filter sits in the ON clause, not in WHERE, so groups with no active
            // assets still appear. Their count is 0 and ISNULL turns their NULL sums into 0.
            return _db.IzvrsiUpit(@"
                SELECT
                    g.Sifra,
                    g.Naziv AS Grupa,
                    COUNT(os.ID)                                    AS BrojSredstava,
                    ISNULL(SUM(os.NabavnaVrijednost),0)             AS UkupnoNabavna,
                    ISNULL(SUM(os.IspravkaVrijednosti),0)           AS UkupnoIspravka,
                    ISNULL(SUM(os.NabavnaVrijednost
                             - os.IspravkaVrijednosti),0)           AS UkupnoSadašnja
                FROM GrupeOS g
                LEFT JOIN OsnovnaSredstva os
                       ON os.GrupaID = g.ID AND os.Status = 1
                GROUP BY g.ID, g.Sifra, g.Naziv
                ORDER BY g.Sifra");
        }

        /// <summary>
        /// Builds the yearly depreciation schedule from posted items only, not from the stored
        /// IspravkaVrijednosti.
        /// </summary>
        public DataTable IzvjestajiAmortizacijeZaGodinu(int godina)
        {
            // For year 2024 with posted items totalling 2400 before 2024 and 1200 in 2024,
            // IspravkaPocetak is 2400 and AmortizacijaGodine is 1200. SadašnjaVrijednost is the
            // purchase value minus 3600. Items from later years are ignored.
            return _db.IzvrsiUpit(@"
                SELECT
                    os.InvBroj,
                    os.Naziv,
                    g.Naziv AS Grupa,
                    os.NabavnaVrijednost,
                    ISNULL(SUM(CASE WHEN sa.Godina < @g THEN sa.IznosAmortizacije ELSE 0 END),0) AS IspravkaPocetak,
                    ISNULL(SUM(CASE WHEN sa.Godina = @g THEN sa.IznosAmortizacije ELSE 0 END),0) AS AmortizacijaGodine,
                    os.NabavnaVrijednost
                        - ISNULL(SUM(CASE WHEN sa.Godina <= @g THEN sa.IznosAmortizacije ELSE 0 END),0) AS SadašnjaVrijednost
                FROM OsnovnaSredstva os
                LEFT JOIN StavkeAmortizacije sa
                       ON sa.OsnovnoSredstvoID = os.ID AND sa.Proknjizeno = 1
                LEFT JOIN GrupeOS g ON os.GrupaID = g.ID
                WHERE os.Status = 1
                GROUP BY os.ID, os.InvBroj, os.Naziv, g.Naziv, os.NabavnaVrijednost
                ORDER BY os.InvBroj",
                new SqlParameter("@g", godina));
        }

        /// <summary>
        /// Lists every depreciation item of one asset in chronological order, posted or not. The
        /// Status text tells the two apart.
        /// </summary>
        public DataTable KarticaSredstva(int osID)
        {
            // SadVrPocetak is derived from the opening figures saved on each item, so it reflects
            // values at posting time, not the asset's current ones.
            return _db.IzvrsiUpit(@"
                SELECT
                    sa.Godina, sa.Mjesec,
                    CASE sa.Proknjizeno WHEN 1 THEN N'✅ Proknjiženo' ELSE N'⏳ Nije' END AS Status,
                    sa.NabavnaVrijednostNaPocetak,
                    sa.IspravkaVrijednostiNaPocetak,
                    (sa.NabavnaVrijednostNaPocetak - sa.IspravkaVrijednostiNaPocetak) AS SadVrPocetak,
                    sa.IznosAmortizacije,
                    sa.SadaSnjaVrijednostNaKraj,
                    sa.BrojTemeljnice,
                    CONVERT(NVARCHAR,sa.DatumKnjizenja,104) AS DatumKnjizenja
                FROM StavkeAmortizacije sa
                WHERE sa.OsnovnoSredstvoID = @osID
                ORDER BY sa.Godina, sa.Mjesec",
                new SqlParameter("@osID", osID));
        }

        /// <summary>
        /// COUNT over a CASE without ELSE counts only rows where the CASE is not NULL. That gives
        /// separate counts for statuses 1, 2 and 3. The three value sums cover status 1 only.
        /// </summary>
        public DataTable SumarniBilansOS()
        {
            return _db.IzvrsiUpit(@"
                SELECT
                    COUNT(CASE WHEN Status=1 THEN 1 END) AS AktivnaSredstva,
                    COUNT(CASE WHEN Status=2 THEN 1 END) AS ProdanaSredstva,
                    COUNT(CASE WHEN Status=3 THEN 1 END) AS RashodovanaSredstva,
                    ISNULL(SUM(CASE WHEN Status=1 THEN NabavnaVrijednost  ELSE 0 END),0) AS UkupnoNabavna,
                    ISNULL(SUM(CASE WHEN Status=1 THEN IspravkaVrijednosti ELSE 0 END),0) AS UkupnoIspravka,
                    ISNULL(SUM(CASE WHEN Status=1 THEN NabavnaVrijednost-IspravkaVrijednosti ELSE 0 END),0) AS UkupnoSadašnja
                FROM OsnovnaSredstva");
        }

        // ── STORED PROCEDURE SCHEMA ─────────────────────────────────────
        // Pokrenite ovaj script JEDNOM u SSMS-u ili ga pozovite iz aplikacije
        public string GenerirajSPAmortizacijskaKartica() => @"
-- Pokrenite ovaj script jednom u SQL Server Management Studio
-- da kreirate Stored Procedure za brži izvještaj

IF OBJECT_ID('sp_KarticaAmortizacije','P') IS NOT NULL
    DROP PROCEDURE sp_KarticaAmortizacije
GO

CREATE PROCEDURE sp_KarticaAmortizacije
    @Godina INT,
    @GrupaID INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SELECT
        os.InvBroj,
        os.Naziv,
        g.Naziv    AS Grupa,
        os.NabavnaVrijednost,
        ISNULL(SUM(CASE WHEN sa.Godina < @Godina THEN sa.IznosAmortizacije ELSE 0 END),0) AS IspravkaPocetak,
        ISNULL(SUM(CASE WHEN sa.Godina = @Godina THEN sa.IznosAmortizacije ELSE 0 END),0) AS GodisnjaAmortizacija,
        os.NabavnaVrijednost - ISNULL(SUM(CASE WHEN sa.Godina <= @Godina THEN sa.IznosAmortizacije ELSE 0 END),0) AS SadašnjaVrijednostKraj,
        os.StopaAmortizacije,
        os.KontoAmortizacije,
        os.KontoIspravke
    FROM OsnovnaSredstva os
    LEFT JOIN StavkeAmortizacije sa ON sa.OsnovnoSredstvoID=os.ID AND sa.Proknjizeno=1
    LEFT JOIN GrupeOS g ON os.GrupaID=g.ID
    WHERE os.Status=1
      AND (@GrupaID IS NULL OR os.GrupaID=@GrupaID)
    GROUP BY os.ID,os.InvBroj,os.Naziv,g.Naziv,
             os.NabavnaVrijednost,os.StopaAmortizacije,
             os.KontoAmortizacije,os.KontoIspravke
    ORDER BY os.InvBroj
END
GO";

        // ════════════════════════════════════════════════════════════════
        // RASHOD / PRODAJA — red u RashodSredstava koji KnjiziRashodUGK veže za GK nalog
        // ════════════════════════════════════════════════════════════════
        public int KnjiziRashod(int osID, DateTime datum, int nacinRashoda, decimal prodajnaCijena,
            decimal ostatakVrijednosti, string napomena, string brojDok, Func<int, int> knjiziUGK)
        {
            // The disposal row is inserted first so its identity can be passed to knjiziUGK. The
            // long from UmetniIVratiID is cast to int.
            int rashodID = (int)_db.UmetniIVratiID(@"
                INSERT INTO RashodSredstava
                    (OsnovnoSredstvoID,DatumRashoda,NacinRashoda,ProdajnaCijena,OstatakVrijednosti,Napomena,BrojTemeljnice)
                VALUES (@os,@d,@n,@c,@o,@nap,@br)",
                new[] { new SqlParameter("@os", osID), new SqlParameter("@d", datum.Date), new SqlParameter("@n", nacinRashoda),
                        new SqlParameter("@c", prodajnaCijena), new SqlParameter("@o", ostatakVrijednosti),
                        new SqlParameter("@nap", napomena ?? ""), new SqlParameter("@br", brojDok ?? "") });
            // Returns whatever knjiziUGK returns. If the callback throws, the disposal row is
            // deleted and the original exception is rethrown with "throw;", keeping its stack
            // trace.
            try { return knjiziUGK(rashodID); }
            catch
            {
                // This compensating delete is a separate command, not a rollback. The insert and
                // the callback do not share a transaction here.
                _db.IzvrsiNaredbu("DELETE FROM RashodSredstava WHERE ID=@id", new SqlParameter("@id", rashodID));
                throw;
            }
        }

        // ════════════════════════════════════════════════════════════════
        // BRISANJE STAVKI AMORTIZACIJE
        // ════════════════════════════════════════════════════════════════
        public void ObrisiAmortizaciju(int stavkaID)
        {
            // Provjeri da li je stavka već prebačena u GK
            var chk = _db.IzvrsiUpit(
                "SELECT KnjizenoUGK, Proknjizeno, OsnovnoSredstvoID, IznosAmortizacije " +
                "FROM StavkeAmortizacije WHERE ID=@id",
                new SqlParameter("@id", stavkaID));

            // An unknown ID is reported as an exception, not ignored.
            if (chk.Rows.Count == 0)
                throw new Exception("Stavka amortizacije nije pronađena!");

            // Items already transferred to the general ledger cannot be removed here. The ledger
            // entry has to be reversed first.
            if (Convert.ToInt32(chk.Rows[0]["KnjizenoUGK"]) == 1)
                throw new Exception(
                    "Nije moguće brisati stavku prenesenu u GK!\n" +
                    "Stornirajte GK nalog, pa onda obrišite stavku.");

            // Ako je proknjižena — poništi IspravkaVrijednosti u sredstvu
            if (Convert.ToInt32(chk.Rows[0]["Proknjizeno"]) == 1)
            {
                // Only posted items raised the asset's correction in KnjiziAmortizaciju, so only
                // they are subtracted back.
                int  osID   = Convert.ToInt32(chk.Rows[0]["OsnovnoSredstvoID"]);
                decimal ak  = Convert.ToDecimal(chk.Rows[0]["IznosAmortizacije"]);
                // The guard IspravkaVrijednosti >= @iznos keeps the correction from going
                // negative. If the current correction is smaller, the asset is left unchanged and
                // the item below is still deleted.
                _db.IzvrsiNaredbu(@"
                    UPDATE OsnovnaSredstva
                    SET IspravkaVrijednosti = IspravkaVrijednosti - @iznos
                    WHERE ID=@id AND IspravkaVrijednosti >= @iznos",
                    new SqlParameter("@iznos", ak),
                    new SqlParameter("@id",    osID));
            }

            // The item is deleted last, after its amount has been read and applied. This delete is
            // a separate command from the update above.
            _db.IzvrsiNaredbu(
                "DELETE FROM StavkeAmortizacije WHERE ID=@id",
                new SqlParameter("@id", stavkaID));
        }

        /// <summary>
        /// Undoes one revaluation. It restores the asset's purchase value and correction to the
        /// figures saved before it, then removes the history row.
        /// </summary>
        public void ObrisiRevalorizaciju(int revID)
        {
            // Dohvati staru i novu vrijednost prije brisanja
            var chk = _db.IzvrsiUpit(
                "SELECT KnjizenoUGK, OsnovnoSredstvoID, StariIznos, StaraIspravka " +
                "FROM StavkeRevalorizacije WHERE ID=@id",
                new SqlParameter("@id", revID));

            // An unknown ID is reported as an exception. Revaluations already in the general
            // ledger are refused, as with depreciation items.
            if (chk.Rows.Count == 0)
                throw new Exception("Stavka revalorizacije nije pronađena!");

            if (Convert.ToInt32(chk.Rows[0]["KnjizenoUGK"]) == 1)
                throw new Exception(
                    "Nije moguće brisati revalorizaciju koja je u GK!\n" +
                    "Stornirajte GK nalog, pa onda obrišite stavku.");

            // Vrati staru vrijednost u sredstvu
            int osID = Convert.ToInt32(chk.Rows[0]["OsnovnoSredstvoID"]);
            // These are the pre-revaluation figures, written back as absolute values, not as
            // differences.
            decimal stariIznos = Convert.ToDecimal(chk.Rows[0]["StariIznos"]);
            // Setting absolute values means any change made to the asset after this revaluation,
            // such as later depreciation, is overwritten.
            decimal staraIspravka = Convert.ToDecimal(chk.Rows[0]["StaraIspravka"]);
            // The subquery recomputes the same net amount that KnjiziRevalorizaciju added, (Novi −
            // Stari) − (NovaIspravka − StaraIspravka), which is 600 in its example. It reads the
            // history row, so this update must run before the delete below.
            _db.IzvrsiNaredbu(@"
                UPDATE OsnovnaSredstva SET NabavnaVrijednost=@nv, IspravkaVrijednosti=@iv,
                    RevalorizacijskaRezerva = RevalorizacijskaRezerva -
                        (SELECT (r.NoviIznos - r.StariIznos) - (r.NovaIspravka - r.StaraIspravka)
                         FROM StavkeRevalorizacije r WHERE r.ID=@rid)
                WHERE ID=@id",
                new SqlParameter("@nv", stariIznos),
                new SqlParameter("@iv", staraIspravka),
                new SqlParameter("@id", osID),
                new SqlParameter("@rid", revID));

            // Removing the history row last keeps the data the update's subquery depends on.
            _db.IzvrsiNaredbu(
                "DELETE FROM StavkeRevalorizacije WHERE ID=@id",
                new SqlParameter("@id", revID));
        }
    }
}
