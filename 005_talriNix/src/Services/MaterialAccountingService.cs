/*
 * Posts material warehouse documents to the general ledger. It loads the document header and its
 * lines, picks debit and credit accounts by document type, checks that the entries balance, and
 * writes a journal. For receipts (1) and supplier returns (52) it also writes KUF (input VAT book)
 * rows and then marks the document as posted. Accounts come from three places: the automatic
 * posting settings table keyed by a numeric code, the partner's PROTUKONTO, and the warehouse's
 * own Komitenti row. Preview and posting share the same loading and building steps, but only
 * posting runs them inside one serializable transaction, which is rolled back on any exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using talriNix.Models;

namespace talriNix.Services
{
    /// <summary>
    /// Automatic accounting for the material module. Warehouse accounts come from the Komitenti
    /// row with TIP = S/V/M/G and SIFRA = warehouse ID, falling back to the automatic posting settings.
    /// </summary>
    public sealed class MaterialAccountingService
    {
        /// <summary>
        /// Keys into the sifra column of PodesenjaAutomatskogKnjizenja, read through Auto from the
        /// dictionary built by LoadAutoAsync. EnsureSchemaAsync seeds codes 40, 41 and 42 when they
        /// are absent, so import postings can resolve them on existing databases.
        /// </summary>
        private const int PRETPOREZ = 21;
        private const int OBAVEZE_DOBAVLJACI = 4;
        private const int INO_DOBAVLJACI = 44;
        private const int TROSKOVI = 18;
        private const int UVOZNI_PRETPOREZ = 40;
        private const int OBAVEZA_CARINA = 41;
        private const int OBAVEZA_UVOZNI_PDV = 42;

        /// <summary>
        /// Name of the selected firm's business database. It throws when no firm is selected, so
        /// every connection attempt fails before reaching the server.
        /// </summary>
        private string Db
        {
            get
            {
                string d = AppSession.Firma?.Baza;
                if (d == null) throw new InvalidOperationException("Nije odabrana poslovna baza.");
                return d;
            }
        }

        /// <summary>
        /// Each call returns a new, unopened connection that the caller opens and disposes.
        /// </summary>
        private SqlConnection CreateConnection()
            => talriNix.Data.DbConnectionFactory.Create(AppSession.Config, Db);

        /// <summary>
        /// Every statement is guarded by an existence check, so repeated calls add only what is
        /// missing. It runs on its own connection without a transaction, which means it cannot be
        /// part of the posting transaction.
        /// </summary>
        public async Task EnsureSchemaAsync()
        {
            await using var cn = CreateConnection();
            await cn.OpenAsync();
            // These ALTERs run as separate batches before the backfill below. SQL Server fails to
            // compile a batch that references a column not yet present on an existing table, so
            // merging them would break the UPDATE.
            string[] foundation =
            {
                @"IF OBJECT_ID('dbo.DokumentMaterijal','U') IS NOT NULL AND COL_LENGTH('dbo.DokumentMaterijal','DATDOK') IS NULL ALTER TABLE dbo.DokumentMaterijal ADD DATDOK smalldatetime NULL",
                @"IF OBJECT_ID('dbo.DokumentMaterijal','U') IS NOT NULL AND COL_LENGTH('dbo.DokumentMaterijal','DATPRIJEMA') IS NULL ALTER TABLE dbo.DokumentMaterijal ADD DATPRIJEMA smalldatetime NULL",
                @"IF OBJECT_ID('dbo.DokumentMaterijal','U') IS NOT NULL AND COL_LENGTH('dbo.DokumentMaterijal','ROKPL') IS NULL ALTER TABLE dbo.DokumentMaterijal ADD ROKPL int NULL",
                @"IF OBJECT_ID('dbo.GlavnaKnjiga','U') IS NOT NULL AND COL_LENGTH('dbo.GlavnaKnjiga','DATDOK') IS NULL ALTER TABLE dbo.GlavnaKnjiga ADD DATDOK smalldatetime NULL"
            };
            foreach (var stmt in foundation)
                await using (var c = new SqlCommand(stmt, cn)) await c.ExecuteNonQueryAsync();
            // The backfill is skipped on databases without DokumentMaterijal, because the UPDATE
            // would fail there.
            if (await TableExistsAsync(cn, "DokumentMaterijal"))
            {
                // Fills only missing values. Both dates fall back to DATUM, and ROKPL becomes the
                // day difference to POZDATUM, or 0 without one; a POZDATUM 30 days after DATUM
                // gives ROKPL 30. Inside one SET, ISNULL(DATDOK,DATUM) reads the row's old value,
                // so a null DATDOK still yields DATUM.
                const string normalize = @"UPDATE dbo.DokumentMaterijal
SET DATDOK=ISNULL(DATDOK,DATUM),
    DATPRIJEMA=ISNULL(DATPRIJEMA,DATUM),
    ROKPL=ISNULL(ROKPL,CASE WHEN POZDATUM IS NULL THEN 0 ELSE DATEDIFF(day,ISNULL(DATDOK,DATUM),POZDATUM) END)
WHERE DATDOK IS NULL OR DATPRIJEMA IS NULL OR ROKPL IS NULL";
                await using (var c = new SqlCommand(normalize, cn)) await c.ExecuteNonQueryAsync();
            }
            // One script seeds the import accounts and settings codes 40–42, creates the import,
            // cost, distribution, selling price, document meta and invoice line tables, adds
            // columns introduced later, and seeds the KUF/KIF type mappings that
            // ResolveVatTypeAsync requires. Account descriptions are cut to 30 characters with
            // LEFT.
            const string sql = @"
-- Uvozni/JCI konti moraju postojati i na postojećim bazama prije prvog knjiženja uvoza.
IF OBJECT_ID('dbo.Konta','U') IS NOT NULL
BEGIN
  IF NOT EXISTS(SELECT 1 FROM dbo.Konta WHERE RTRIM(konto)='2710') INSERT dbo.Konta(konto,opis) VALUES('2710',LEFT(N'PDV plaćen pri uvozu zaliha',30));
  IF NOT EXISTS(SELECT 1 FROM dbo.Konta WHERE RTRIM(konto)='4822') INSERT dbo.Konta(konto,opis) VALUES('4822',LEFT(N'Obaveze za carine i dažbine',30));
  IF NOT EXISTS(SELECT 1 FROM dbo.Konta WHERE RTRIM(konto)='4840') INSERT dbo.Konta(konto,opis) VALUES('4840',LEFT(N'Obaveze za PDV pri uvozu',30));
END;
IF OBJECT_ID('dbo.PodesenjaAutomatskogKnjizenja','U') IS NOT NULL
BEGIN
  IF NOT EXISTS(SELECT 1 FROM dbo.PodesenjaAutomatskogKnjizenja WHERE sifra=40) INSERT dbo.PodesenjaAutomatskogKnjizenja(sifra,konto,opis) VALUES(40,'2710',N'Uvozni pretporez / PDV po JCI');
  IF NOT EXISTS(SELECT 1 FROM dbo.PodesenjaAutomatskogKnjizenja WHERE sifra=41) INSERT dbo.PodesenjaAutomatskogKnjizenja(sifra,konto,opis) VALUES(41,'4822',N'Obaveza za carinu i carinske dažbine');
  IF NOT EXISTS(SELECT 1 FROM dbo.PodesenjaAutomatskogKnjizenja WHERE sifra=42) INSERT dbo.PodesenjaAutomatskogKnjizenja(sifra,konto,opis) VALUES(42,'4840',N'Obaveza za PDV koji se plaća pri uvozu');
END;
IF OBJECT_ID('dbo.talriNix_MaterijalUvoz','U') IS NULL
BEGIN
  CREATE TABLE dbo.talriNix_MaterijalUvoz(
    TIPMAG char(1) NOT NULL, MAGID int NOT NULL, TIPDOK tinyint NOT NULL, BRDOK int NOT NULL,
    FakturnaVrijednost decimal(19,2) NOT NULL CONSTRAINT DF_talriNix_UvozFak DEFAULT(0),
    ZavisniTroskovi decimal(19,2) NOT NULL CONSTRAINT DF_talriNix_UvozTros DEFAULT(0),
    Raspodjela nvarchar(20) NOT NULL CONSTRAINT DF_talriNix_UvozRasp DEFAULT('VRIJEDNOST'),
    DatumKreiranja datetime NOT NULL CONSTRAINT DF_talriNix_UvozDat DEFAULT(GETDATE()),
    CONSTRAINT PK_talriNix_MaterijalUvoz PRIMARY KEY(TIPMAG,MAGID,TIPDOK,BRDOK)
  );
END;
IF OBJECT_ID('dbo.talriNix_MaterijalUvozTrosak','U') IS NULL
BEGIN
  CREATE TABLE dbo.talriNix_MaterijalUvozTrosak(
    TIPMAG char(1) NOT NULL, MAGID int NOT NULL, TIPDOK tinyint NOT NULL, BRDOK int NOT NULL, RBR int NOT NULL,
    Vrsta nvarchar(30) NOT NULL, BrojDok nvarchar(40) NULL, Datum date NOT NULL,
    TIPKOM char(1) NOT NULL CONSTRAINT DF_talriNix_UvozTK DEFAULT('K'), SIFKOM int NOT NULL CONSTRAINT DF_talriNix_UvozSK DEFAULT(0),
    Osnovica decimal(19,2) NOT NULL CONSTRAINT DF_talriNix_UvozOsn DEFAULT(0), PDV decimal(19,2) NOT NULL CONSTRAINT DF_talriNix_UvozPdv DEFAULT(0),
    UlaziUNabavnu bit NOT NULL CONSTRAINT DF_talriNix_UvozNC DEFAULT(1),
    CONSTRAINT PK_talriNix_MaterijalUvozTrosak PRIMARY KEY(TIPMAG,MAGID,TIPDOK,BRDOK,RBR)
  );
END;
IF COL_LENGTH('dbo.talriNix_MaterijalUvoz','VezaPoziv') IS NULL ALTER TABLE dbo.talriNix_MaterijalUvoz ADD VezaPoziv nvarchar(80) NULL;
IF COL_LENGTH('dbo.talriNix_MaterijalUvozTrosak','VezaPoziv') IS NULL ALTER TABLE dbo.talriNix_MaterijalUvozTrosak ADD VezaPoziv nvarchar(80) NULL;
IF COL_LENGTH('dbo.talriNix_MaterijalUvozTrosak','FinTipObj') IS NULL ALTER TABLE dbo.talriNix_MaterijalUvozTrosak ADD FinTipObj char(1) NULL;
IF COL_LENGTH('dbo.talriNix_MaterijalUvozTrosak','FinTipDok') IS NULL ALTER TABLE dbo.talriNix_MaterijalUvozTrosak ADD FinTipDok int NULL;
IF COL_LENGTH('dbo.talriNix_MaterijalUvozTrosak','FinBrDok') IS NULL ALTER TABLE dbo.talriNix_MaterijalUvozTrosak ADD FinBrDok int NULL;
IF COL_LENGTH('dbo.talriNix_MaterijalUvozTrosak','FinKonto') IS NULL ALTER TABLE dbo.talriNix_MaterijalUvozTrosak ADD FinKonto nvarchar(20) NULL;
IF OBJECT_ID('dbo.talriNix_MaterijalUvozRaspodjela','U') IS NULL
BEGIN
  CREATE TABLE dbo.talriNix_MaterijalUvozRaspodjela(
    TIPMAG char(1) NOT NULL, MAGID int NOT NULL, TIPDOK tinyint NOT NULL, BRDOK int NOT NULL, RBR int NOT NULL,
    MATID int NOT NULL, FakturnaVrijednost decimal(19,2) NOT NULL, DodijeljenTrosak decimal(19,2) NOT NULL,
    KonacnaVrijednost decimal(19,2) NOT NULL, KonacnaNC decimal(19,4) NOT NULL,
    CONSTRAINT PK_talriNix_MaterijalUvozRaspodjela PRIMARY KEY(TIPMAG,MAGID,TIPDOK,BRDOK,RBR)
  );
END;
IF OBJECT_ID('dbo.talriNix_MaterijalProdajnaCijena','U') IS NULL
BEGIN
  CREATE TABLE dbo.talriNix_MaterijalProdajnaCijena(
    TIP char(1) NOT NULL, MATID int NOT NULL, CijenaSaPDV decimal(19,4) NOT NULL CONSTRAINT DF_talriNix_MatProdCij DEFAULT(0),
    DatumIzmjene datetime NOT NULL CONSTRAINT DF_talriNix_MatProdDat DEFAULT(GETDATE()),
    CONSTRAINT PK_talriNix_MaterijalProdajnaCijena PRIMARY KEY(TIP,MATID)
  );
END;
IF OBJECT_ID('dbo.talriNix_MaterijalDokMeta','U') IS NULL
BEGIN
  CREATE TABLE dbo.talriNix_MaterijalDokMeta(
    TIPMAG char(1) NOT NULL, MAGID int NOT NULL, TIPDOK tinyint NOT NULL, BRDOK int NOT NULL,
    IznosKorekcije decimal(19,2) NULL,
    CONSTRAINT PK_talriNix_MaterijalDokMeta PRIMARY KEY(TIPMAG,MAGID,TIPDOK,BRDOK)
  );
END;
IF COL_LENGTH('dbo.talriNix_MaterijalDokMeta','NacinPlacanja') IS NULL ALTER TABLE dbo.talriNix_MaterijalDokMeta ADD NacinPlacanja nvarchar(30) NULL;
IF COL_LENGTH('dbo.talriNix_MaterijalDokMeta','RokPlacanja') IS NULL ALTER TABLE dbo.talriNix_MaterijalDokMeta ADD RokPlacanja int NULL;
IF COL_LENGTH('dbo.talriNix_MaterijalDokMeta','FiskalniBroj') IS NULL ALTER TABLE dbo.talriNix_MaterijalDokMeta ADD FiskalniBroj nvarchar(80) NULL;
IF COL_LENGTH('dbo.talriNix_MaterijalDokMeta','FiskalniDatum') IS NULL ALTER TABLE dbo.talriNix_MaterijalDokMeta ADD FiskalniDatum datetime NULL;
IF OBJECT_ID('dbo.talriNix_MaterijalFakturaStavke','U') IS NULL
BEGIN
  CREATE TABLE dbo.talriNix_MaterijalFakturaStavke(
    TIPMAG char(1) NOT NULL, MAGID int NOT NULL, TIPDOK tinyint NOT NULL, BRDOK int NOT NULL, RBR int NOT NULL,
    MATID int NOT NULL, Kolicina decimal(19,4) NOT NULL, NabavnaCijena decimal(19,4) NOT NULL,
    ProdajnaCijenaSaPDV decimal(19,4) NOT NULL, PDVStopa decimal(9,4) NOT NULL CONSTRAINT DF_talriNix_MatFakPdv DEFAULT(0),
    CONSTRAINT PK_talriNix_MaterijalFakturaStavke PRIMARY KEY(TIPMAG,MAGID,TIPDOK,BRDOK,RBR)
  );
END;
IF OBJECT_ID('dbo.KufKifTipUlaznogDokumenta','U') IS NOT NULL
BEGIN
  IF NOT EXISTS(SELECT 1 FROM dbo.KufKifTipUlaznogDokumenta WHERE TIP='U' AND TIPOBJ='S' AND TIPULAZ=1)
    INSERT dbo.KufKifTipUlaznogDokumenta(TIP,TIPOBJ,TIPKUFKIF,TIPULAZ,OPIS) VALUES('U','S','O',1,'Ulaz materijala od dobavljača');
  IF NOT EXISTS(SELECT 1 FROM dbo.KufKifTipUlaznogDokumenta WHERE TIP='U' AND TIPOBJ='S' AND TIPULAZ=52)
    INSERT dbo.KufKifTipUlaznogDokumenta(TIP,TIPOBJ,TIPKUFKIF,TIPULAZ,OPIS) VALUES('U','S','O',52,'Povrat materijala dobavljaču');
  IF NOT EXISTS(SELECT 1 FROM dbo.KufKifTipUlaznogDokumenta WHERE TIP='I' AND TIPOBJ='S' AND TIPULAZ=101)
    INSERT dbo.KufKifTipUlaznogDokumenta(TIP,TIPOBJ,TIPKUFKIF,TIPULAZ,OPIS) VALUES('I','S','G',101,'Gotovinska prodaja materijala');
  IF NOT EXISTS(SELECT 1 FROM dbo.KufKifTipUlaznogDokumenta WHERE TIP='I' AND TIPOBJ='S' AND TIPULAZ=10101)
    INSERT dbo.KufKifTipUlaznogDokumenta(TIP,TIPOBJ,TIPKUFKIF,TIPULAZ,OPIS) VALUES('I','S','R',10101,'Prodaja materijala pravnim/fizičkim licima');
  IF NOT EXISTS(SELECT 1 FROM dbo.KufKifTipUlaznogDokumenta WHERE TIP='I' AND TIPOBJ='G' AND TIPULAZ=101)
    INSERT dbo.KufKifTipUlaznogDokumenta(TIP,TIPOBJ,TIPKUFKIF,TIPULAZ,OPIS) VALUES('I','G','G',101,'Gotovinska prodaja gotovih proizvoda');
  IF NOT EXISTS(SELECT 1 FROM dbo.KufKifTipUlaznogDokumenta WHERE TIP='I' AND TIPOBJ='G' AND TIPULAZ=10101)
    INSERT dbo.KufKifTipUlaznogDokumenta(TIP,TIPOBJ,TIPKUFKIF,TIPULAZ,OPIS) VALUES('I','G','R',10101,'Prodaja gotovih proizvoda pravnim/fizičkim licima');
END;";
            // The script runs as one batch on the same connection after the backfill.
            await using var cmd = new SqlCommand(sql, cn);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Passes the name with the dbo prefix to OBJECT_ID. The 'U' type matches only user tables,
        /// so a view with the same name reports false.
        /// </summary>
        private static async Task<bool> TableExistsAsync(SqlConnection cn, string table)
        {
            await using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", cn);
            cmd.Parameters.AddWithValue("@t", "dbo." + table);
            return Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 1;
        }

        /// <summary>
        /// Returns the trimmed account for one settings code. When there is no row or the account
        /// is NULL, it returns an empty string, which Req later rejects as not configured.
        /// </summary>
        private static async Task<string> AutoAccountAsync(SqlConnection cn, int id)
        {
            await using var cmd = new SqlCommand("SELECT TOP 1 RTRIM(konto) FROM dbo.PodesenjaAutomatskogKnjizenja WHERE sifra=@s", cn);
            cmd.Parameters.AddWithValue("@s", id);
            return (await cmd.ExecuteScalarAsync() as string)?.Trim() ?? "";
        }

        /// <summary>
        /// Maps four settings codes onto the settings fields. Code 38 fills the opening, surplus
        /// and correction accounts, and code 22 fills both the production return and the issue
        /// account. KontoZalihe is always empty because the stock account is resolved per warehouse
        /// by WarehouseAccountAsync.
        /// </summary>
        public async Task<MaterialAccountingSettings> GetSettingsAsync()
        {
            await EnsureSchemaAsync();
            await using var cn = CreateConnection();
            await cn.OpenAsync();
            var a20 = await AutoAccountAsync(cn, 20);
            var a22 = await AutoAccountAsync(cn, 22);
            var oth = await AutoAccountAsync(cn, 39);
            var a38 = await AutoAccountAsync(cn, 38);
            return new MaterialAccountingSettings
            {
                KontoZalihe = "", KontoPocetno = a38, KontoPovratProizvodnje = a22,
                KontoVisak = a38, KontoIspravka = a38, KontoIzlaz = a22,
                KontoOtpis = oth, KontoTrosakProdaje = a20
            };
        }

        /// <summary>
        /// Always throws. The accounts are edited in the automatic posting settings and in
        /// Komitenti.KONTO, not through this object.
        /// </summary>
        public Task SaveSettingsAsync(MaterialAccountingSettings s)
            => throw new InvalidOperationException("Konta materijalnog se podešavaju u postojećim Podešenjima automatskog knjiženja. Konto skladišta se upisuje u Komitenti.KONTO za TIP='S'.");

        /// <summary>
        /// Upserts the value correction amount for a document on the caller's connection and
        /// transaction, so it commits or rolls back together with the document. Case 4 of
        /// BuildAsync reads it through CorrectionAsync: a positive amount raises stock value and a
        /// negative one lowers it. When the meta table is missing, the statement does nothing.
        /// </summary>
        public async Task SaveCorrectionMetaAsync(SqlConnection cn, SqlTransaction tx, string tipMag, int magId, int tipDok, int brDok, decimal amount)
        {
            const string sql = @"IF OBJECT_ID('dbo.talriNix_MaterijalDokMeta','U') IS NOT NULL
MERGE dbo.talriNix_MaterijalDokMeta AS T USING(SELECT @tm TIPMAG,@mi MAGID,@td TIPDOK,@bd BRDOK) S ON T.TIPMAG=S.TIPMAG AND T.MAGID=S.MAGID AND T.TIPDOK=S.TIPDOK AND T.BRDOK=S.BRDOK
WHEN MATCHED THEN UPDATE SET IznosKorekcije=@x WHEN NOT MATCHED THEN INSERT(TIPMAG,MAGID,TIPDOK,BRDOK,IznosKorekcije) VALUES(@tm,@mi,@td,@bd,@x);";
            await using var cmd = new SqlCommand(sql, cn, tx);
            cmd.Parameters.AddWithValue("@tm", tipMag); cmd.Parameters.AddWithValue("@mi", magId); cmd.Parameters.AddWithValue("@td", tipDok);
            cmd.Parameters.AddWithValue("@bd", brDok); cmd.Parameters.AddWithValue("@x", amount); await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Builds the same entries as PostAsync, but without a transaction or row locks, so a later
        /// post can differ if the data changes in between. It does not check whether the document
        /// is already posted. Misconfigured accounts raise the same exceptions as posting.
        /// </summary>
        public async Task<PostingPreview> PreviewAsync(MaterialDocumentRow d)
        {
            await EnsureSchemaAsync();
            await using var cn = CreateConnection();
            await cn.OpenAsync();
            var src = await LoadAsync(cn, null, d, true, false);
            var settings = await LoadSettingsAsync(cn, null); var auto = await LoadAutoAsync(cn, null);
            var entries = await BuildAsync(cn, null, src, settings, auto);
            // JournalNumber is the document's existing BRNALDOK, which is null until the document
            // is posted.
            return new PostingPreview
            {
                JournalNumber = src.BrNal,
                JournalType = JournalType(d.TipDok),
                JournalDescription = $"{MaterialDocumentTypes.Name(d.TipDok)} {d.BrDok} - {d.Opis}",
                VatBook = d.TipDok == 1 || d.TipDok == 52 ? "KUF" : "",
                Entries = entries
            };
        }

        /// <summary>
        /// Returns the new journal number. Every step shares one transaction, so a failure anywhere
        /// leaves no journal, KUF row or posted flag behind.
        /// </summary>
        public async Task<int> PostAsync(MaterialDocumentRow d)
        {
            // The permission check runs before any database work, including schema setup.
            await ModuleAccess.DemandAsync("Materijalno", talriNix.Shared.Security.RightAction.Post, d.TipMag, d.MagId);
            await EnsureSchemaAsync();
            await using var cn = CreateConnection();
            await cn.OpenAsync();
            // Serializable isolation keeps the UPDLOCK/HOLDLOCK locks on the document row, the
            // journal number and the KUF sequence until commit. A second concurrent post of the
            // same document waits and then sees Posted.
            await using var tx = (SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable);
            try
            {
                var src = await LoadAsync(cn, tx, d, true, true);
                // Rejects re-posting; the message includes the existing journal number.
                if (src.Posted) throw new InvalidOperationException($"Dokument je već knjižen. GK nalog: {src.BrNal}.");
                // Types 81 and 101 are posted by their own processes. BuildAsync also throws for
                // them, but this check gives a message specific to direct posting.
                if (d.TipDok is 81 or 101) throw new InvalidOperationException("Ovaj dokument se knjiži u transakciji radnog naloga / fakture i ne smije se knjižiti drugi put.");
                var settings = await LoadSettingsAsync(cn, tx); var auto = await LoadAutoAsync(cn, tx);
                var entries = await BuildAsync(cn, tx, src, settings, auto);
                // Each entry was already rounded to 2 decimals in G. Comparing rounded sums
                // therefore catches builds that leave one side unmatched, and an empty list is
                // rejected as well.
                var d1 = entries.Sum(x => x.Duguje); var c1 = entries.Sum(x => x.Potrazuje);
                if (entries.Count == 0 || Math.Round(d1, 2) != Math.Round(c1, 2)) throw new InvalidOperationException($"GK nalog nije izbalansiran. D {d1:N2}, P {c1:N2}.");
                // MAX+1 under a lock that is held until commit, so two concurrent posts cannot
                // take the same number.
                var br = await NextJournalAsync(cn, tx);
                await InsertJournalAsync(cn, tx, br, src, entries);
                // Only receipts and supplier returns go to the KUF. Other types post to the ledger
                // alone.
                if (d.TipDok == 1 || d.TipDok == 52) await WriteKufAsync(cn, tx, src);
                // The KNJIZENO=0 condition makes this update claim the document. Anything other
                // than exactly one affected row aborts the whole transaction.
                await using var cmd = new SqlCommand("UPDATE dbo.DokumentMaterijal SET KNJIZENO=1,BRNALDOK=@g WHERE TIPMAG=@tm AND MAGID=@mi AND TIPDOK=@td AND BRDOK=@bd AND ISNULL(KNJIZENO,0)=0", cn, tx);
                cmd.Parameters.AddWithValue("@g", br); cmd.Parameters.AddWithValue("@tm", d.TipMag); cmd.Parameters.AddWithValue("@mi", d.MagId);
                cmd.Parameters.AddWithValue("@td", d.TipDok); cmd.Parameters.AddWithValue("@bd", d.BrDok);
                if (await cmd.ExecuteNonQueryAsync() != 1) throw new InvalidOperationException("Dokument nije označen kao knjižen."); await tx.CommitAsync(); return br;
            }
            catch { await tx.RollbackAsync(); throw; }
        }

        /// <summary>
        /// Returns false without querying for types other than 1 and 52, for partners not of type
        /// K, and for a missing partner id. The invoice number falls back to TipMag, MagId, TipDok
        /// and BrDok in the form used by WriteKufAsync and is cut to 40 characters. The match uses
        /// only partner and number, across all objects and periods.
        /// </summary>
        public async Task<bool> HasKufAsync(MaterialDocumentRow d)
        {
            if ((d.TipDok != 1 && d.TipDok != 52) || !string.Equals(d.TipKom, "K", StringComparison.OrdinalIgnoreCase) || d.KomitId <= 0) return false;
            await using var cn = CreateConnection(); await cn.OpenAsync();
            var brFak = string.IsNullOrWhiteSpace(d.PozivNaBroj) ? $"{d.TipMag}{d.MagId}/{d.TipDok}-{d.BrDok}" : d.PozivNaBroj.Trim();
            if (brFak.Length > 40) brFak = brFak[..40];
            await using var cmd = new SqlCommand(@"SELECT COUNT(*) FROM dbo.KufKifKartica
WHERE TIP='U' AND TIPKOM='K' AND SIFKOM=@k AND BRFAK=@bf", cn);
            cmd.Parameters.AddWithValue("@k", d.KomitId); cmd.Parameters.AddWithValue("@bf", brFak);
            return Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0;
        }

        /// <summary>
        /// One loaded document with its lines and the totals derived from them, shared by
        /// BuildAsync and WriteKufAsync.
        /// </summary>
        sealed class Src
        {
            public MaterialDocumentRow D = new();
            public List<MaterialDocumentLine> Lines = new();
            public bool Pdv { get; set; }
            public int? BrNal { get; set; }
            public bool Posted { get; set; }
            /// <summary>
            /// Sum of line values. With no lines it is 0, and G then skips every entry, so
            /// PostAsync rejects the empty journal.
            /// </summary>
            public decimal Base => Lines.Sum(x => x.Vrijednost);
            /// <summary>
            /// 17 percent of Base, rounded to 2 decimals, only when the document's PDV flag is set.
            /// For example, Base 250.55 gives 42.5935, rounded to 42.59, and Gross 293.14.
            /// </summary>
            public decimal Vat => Pdv ? Math.Round(Base * .17m, 2) : 0m;
            public decimal Gross => Base + Vat;
        }

        /// <summary>
        /// Loads the header, and the lines when requested. The lock hint applies only to the
        /// DokumentMaterijal row and matters only inside PostAsync's transaction. A missing
        /// document throws.
        /// </summary>
        static async Task<Src> LoadAsync(SqlConnection cn, SqlTransaction? tx, MaterialDocumentRow key, bool lines, bool lockRow)
        {
            var hint = lockRow ? " WITH(UPDLOCK,HOLDLOCK)" : "";
            var s = new Src();
            // Column positions must match the indexes read below. The ISNULL fallbacks make every
            // date column non-null, and ROKPL defaults to 0.
            await using (var cmd = new SqlCommand(@"SELECT D.TIPMAG,D.MAGID,D.TIPDOK,D.BRDOK,D.DATUM,ISNULL(D.DATDOK,D.DATUM) DATDOK,ISNULL(D.DATPRIJEMA,D.DATUM) DATPRIJEMA,ISNULL(D.ROKPL,0) ROKPL,ISNULL(D.POZDATUM,D.DATUM) DATVAL,D.TIPKOM,D.KOMITID,ISNULL(K.NAZ1,''),ISNULL(D.OPIS,''),ISNULL(D.POZNABR,''),ISNULL(D.KNJIZENO,0),ISNULL(D.PDV,0),D.BRNALDOK FROM dbo.DokumentMaterijal D" + hint + @" LEFT JOIN dbo.Komitenti K ON K.TIP=D.TIPKOM AND K.SIFRA=D.KOMITID WHERE D.TIPMAG=@tm AND D.MAGID=@mi AND D.TIPDOK=@td AND D.BRDOK=@bd", cn, tx))
            {
                cmd.Parameters.AddWithValue("@tm", key.TipMag); cmd.Parameters.AddWithValue("@mi", key.MagId);
                cmd.Parameters.AddWithValue("@td", key.TipDok); cmd.Parameters.AddWithValue("@bd", key.BrDok);
                await using var r = await cmd.ExecuteReaderAsync();
                if (!await r.ReadAsync()) throw new InvalidOperationException("Materijalni dokument nije pronađen.");
                s.D = new MaterialDocumentRow
                {
                    TipMag = S(r, 0), MagId = I(r, 1), TipDok = I(r, 2), BrDok = I(r, 3),
                    Datum = Convert.ToDateTime(r[4]),
                    DatumDokumenta = Convert.ToDateTime(r[5]),
                    DatumPrijema = Convert.ToDateTime(r[6]),
                    RokPlacanja = I(r, 7),
                    DatumValute = Convert.ToDateTime(r[8]),
                    TipKom = S(r, 9), KomitId = I(r, 10), Komitent = S(r, 11), Opis = S(r, 12), PozivNaBroj = S(r, 13),
                    Knjizeno = I(r, 14) != 0, Pdv = I(r, 15) != 0, BrNalDok = r[16] == DBNull.Value ? null : I(r, 16)
                };
                // Copies the posted flag, journal number and VAT flag from the header for the
                // checks and totals in Src.
                s.Posted = s.D.Knjizeno; s.BrNal = s.D.BrNalDok; s.Pdv = s.D.Pdv;
            }
            if (lines)
            {
                // Lines are read in RBR order. A line whose material is missing keeps empty name
                // and unit from the LEFT JOIN.
                await using var cmd = new SqlCommand(@"SELECT K.RBR,K.TIPMAT,K.MATID,ISNULL(M.NAZIV,''),ISNULL(M.JMJ,''),K.KOLICINA,K.CIJENA,K.MULT FROM dbo.KarticaMaterijala K LEFT JOIN dbo.Materijal M ON M.TIP=K.TIPMAT AND M.SIFRA=K.MATID WHERE K.TIPMAG=@tm AND K.MAGID=@mi AND K.TIPDOK=@td AND K.BRDOK=@bd ORDER BY K.RBR", cn, tx);
                cmd.Parameters.AddWithValue("@tm", key.TipMag); cmd.Parameters.AddWithValue("@mi", key.MagId);
                cmd.Parameters.AddWithValue("@td", key.TipDok); cmd.Parameters.AddWithValue("@bd", key.BrDok);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync()) s.Lines.Add(new MaterialDocumentLine { Rbr=I(r,0), TipMat=S(r,1), MatId=I(r,2), Naziv=S(r,3), Jmj=S(r,4), Kolicina=Convert.ToDecimal(r[5]), Cijena=Convert.ToDecimal(r[6]), Mult=I(r,7) });
            }
            return s;
        }

        /// <summary>
        /// Same code-to-field mapping as GetSettingsAsync, but run inside the caller's transaction
        /// and without schema setup.
        /// </summary>
        static async Task<MaterialAccountingSettings> LoadSettingsAsync(SqlConnection cn, SqlTransaction? tx)
        {
            async Task<string> ac(int id) { await using var c=new SqlCommand("SELECT TOP 1 RTRIM(konto) FROM dbo.PodesenjaAutomatskogKnjizenja WHERE sifra=@s",cn,tx); c.Parameters.AddWithValue("@s",id); return (await c.ExecuteScalarAsync() as string)?.Trim() ?? ""; }
            var a20=await ac(20);var a22=await ac(22);var oth=await ac(39);var a38=await ac(38);
            return new MaterialAccountingSettings { KontoZalihe="", KontoPocetno=a38, KontoPovratProizvodnje=a22, KontoVisak=a38, KontoIspravka=a38, KontoIzlaz=a22, KontoOtpis=oth, KontoTrosakProdaje=a20 };
        }

        /// <summary>
        /// Reads every settings code into a dictionary. A NULL account becomes an empty string
        /// through S, and a repeated sifra keeps the last row read.
        /// </summary>
        static async Task<Dictionary<int,string>> LoadAutoAsync(SqlConnection cn, SqlTransaction? tx)
        {
            var d=new Dictionary<int,string>();
            await using var c=new SqlCommand("SELECT sifra,RTRIM(konto) FROM dbo.PodesenjaAutomatskogKnjizenja",cn,tx);
            await using var r=await c.ExecuteReaderAsync(); while(await r.ReadAsync()) d[I(r,0)]=S(r,1); return d;
        }
        /// <summary>
        /// Rejects a blank account or "0" with a message naming the missing account, and otherwise
        /// returns it trimmed.
        /// </summary>
        static string Req(string k,string name){ if(string.IsNullOrWhiteSpace(k)||k.Trim()=="0") throw new InvalidOperationException("Nije podešeno konto: "+name+". Provjerite Podešenja automatskog knjiženja."); return k.Trim(); }
        /// <summary>
        /// A code missing from the dictionary and a code with a blank account give different
        /// messages; the latter goes through Req.
        /// </summary>
        static string Auto(Dictionary<int,string> d,int id,string name){ if(!d.TryGetValue(id,out var k)) throw new InvalidOperationException($"Nije podešeno konto automatike: {name} (šifra {id}).");return Req(k,name); }

        /// <summary>
        /// First tries Komitenti.KONTO for TIP equal to the first character of the warehouse type
        /// (default "S") and SIFRA equal to the warehouse id. A blank or "0" falls back to a
        /// settings code chosen by type: G gives 26, S gives 20, V gives 16 and M gives 1. Any
        /// other type throws, and so does a fallback account that is also blank or "0".
        /// </summary>
        internal static async Task<string> WarehouseAccountAsync(SqlConnection cn, SqlTransaction? tx, string tip, int id)
        {
            await using var cmd = new SqlCommand("SELECT ISNULL(KONTO,'') FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@s", cn, tx);
            cmd.Parameters.AddWithValue("@t", string.IsNullOrWhiteSpace(tip) ? "S" : tip[..1]); cmd.Parameters.AddWithValue("@s", id);
            var k=((await cmd.ExecuteScalarAsync())as string)?.Trim()??""; if(!string.IsNullOrWhiteSpace(k)&&k!="0")return k; int sifra=tip.Trim() switch{"G"=>26,"S"=>20,"V"=>16,"M"=>1,_=>throw new InvalidOperationException($"Nije definisano konto skladišta {tip}/{id}.")};
            await using var auto=new SqlCommand("SELECT RTRIM(konto) FROM dbo.PodesenjaAutomatskogKnjizenja WHERE sifra=@s",cn,tx);auto.Parameters.AddWithValue("@s",sifra);k=((await auto.ExecuteScalarAsync())as string)?.Trim()??"";
            if(string.IsNullOrWhiteSpace(k)||k=="0")throw new InvalidOperationException($"Skladište {tip}/{id} nema konto, a nije podešeno ni automatsko knjiženje (šifra {sifra}).");return k;
        }

        /// <summary>
        /// Returns null when the document has no import header, which BuildAsync and WriteKufAsync
        /// treat as an ordinary receipt.
        /// </summary>
        internal static async Task<MaterialImportInfo?> LoadImportAsync(SqlConnection cn, SqlTransaction? tx, MaterialDocumentRow d)
        {
            await using var h = new SqlCommand("SELECT FakturnaVrijednost,Raspodjela FROM dbo.talriNix_MaterijalUvoz WHERE TIPMAG=@tm AND MAGID=@mi AND TIPDOK=@td AND BRDOK=@bd", cn, tx);
            h.Parameters.AddWithValue("@tm",d.TipMag);h.Parameters.AddWithValue("@mi",d.MagId);h.Parameters.AddWithValue("@td",d.TipDok);h.Parameters.AddWithValue("@bd",d.BrDok);
            await using var r=await h.ExecuteReaderAsync(); if(!await r.ReadAsync())return null;
            // The first reader is closed before the cost query runs. A single connection can hold
            // only one open reader unless multiple active result sets are enabled.
            var info=new MaterialImportInfo{FakturnaVrijednost=Convert.ToDecimal(r[0]),Raspodjela=S(r,1)}; await r.CloseAsync();
            await using var c=new SqlCommand("SELECT RBR,Vrsta,ISNULL(BrojDok,''),Datum,TIPKOM,SIFKOM,Osnovica,PDV,UlaziUNabavnu,ISNULL(FinTipObj,''),ISNULL(FinTipDok,0),ISNULL(FinBrDok,0),ISNULL(FinKonto,'') FROM dbo.talriNix_MaterijalUvozTrosak WHERE TIPMAG=@tm AND MAGID=@mi AND TIPDOK=@td AND BRDOK=@bd ORDER BY RBR", cn, tx);
            c.Parameters.AddWithValue("@tm",d.TipMag);c.Parameters.AddWithValue("@mi",d.MagId);c.Parameters.AddWithValue("@td",d.TipDok);c.Parameters.AddWithValue("@bd",d.BrDok);
            await using var rr=await c.ExecuteReaderAsync();
            while(await rr.ReadAsync()) info.Troskovi.Add(new MaterialImportCostLine{Rbr=I(rr,0),Vrsta=S(rr,1),BrojDok=S(rr,2),Datum=Convert.ToDateTime(rr[3]),TipKom=S(rr,4),KomitId=I(rr,5),Osnovica=Convert.ToDecimal(rr[6]),Pdv=Convert.ToDecimal(rr[7]),UlaziUNabavnu=Convert.ToBoolean(rr[8]),FinObjectType=S(rr,9),FinTypeId=I(rr,10),FinNumber=I(rr,11),FinAccount=S(rr,12)});
            return info;
        }

        /// <summary>
        /// Returns the entries for one document without writing anything. Both PreviewAsync and
        /// PostAsync call it, so every rule enforced here applies to preview as well.
        /// </summary>
        static async Task<List<PostingEntry>> BuildAsync(SqlConnection cn, SqlTransaction? tx, Src s, MaterialAccountingSettings set, Dictionary<int,string> auto)
        {
            var x=new List<PostingEntry>();int rr=0;
            // The reference on each entry is the trimmed PozivNaBroj, or the document key prefixed
            // with "S".
            string br=string.IsNullOrWhiteSpace(s.D.PozivNaBroj)?$"S{s.D.MagId}/{s.D.TipDok}-{s.D.BrDok}":s.D.PozivNaBroj.Trim();
            var dat=s.D.Datum;var datDok=s.D.DatumDokumenta==default?dat:s.D.DatumDokumenta;
            // The due date falls back to document date plus RokPlacanja days, with negative terms
            // treated as 0. LoadAsync already supplies DATVAL, so the fallback applies only to a
            // default value.
            var val=s.D.DatumValute==default?datDok.AddDays(Math.Max(0,s.D.RokPlacanja)):s.D.DatumValute;
            var b=s.Base;
            // Adds one entry. A negative amount moves to the opposite side, and entries under
            // 0.005 in total are dropped. Both sides are rounded to 2 decimals with banker's
            // rounding: a debit of -12.345 becomes a credit of 12.34. The description doubles as
            // the account name in Req's error.
            void G(string k,string ta,int an,decimal du,decimal po,string op)
            {
                if(du<0){po+= -du;du=0;}if(po<0){du+= -po;po=0;}
                if(Math.Abs(du)+Math.Abs(po)<.005m)return;
                x.Add(new PostingEntry{Rbr=++rr,Konto=Req(k,op),TipAnalitike=ta,Analitika=an,Duguje=Math.Round(du,2),Potrazuje=Math.Round(po,2),BrojDok=br,Opis=op,Datum=dat,DocumentDate=datDok,Valuta=val});
            }
            // The stock account is resolved before the type switch. A warehouse without an account
            // therefore fails even for types that would later throw for other reasons.
            var stockAccount=await WarehouseAccountAsync(cn,tx,s.D.TipMag,s.D.MagId); var stock=Req(stockAccount,$"Konto materijalnog skladišta {s.D.TipMag}/{s.D.MagId}"); var stockAn=s.D.MagId;
            switch(s.D.TipDok)
            {
                // Opening balance: debit stock and credit the opening counter-account, both for
                // Base.
                case 0: G(stock,"S",stockAn,b,0,"Početno stanje materijala");G(set.KontoPocetno,"-",0,0,b,"Protukonto početnog stanja");break;
                case 1:
                    // A receipt must have a supplier of partner type K with a positive id, because
                    // WriteKufAsync books it to that partner.
                    if(s.D.TipKom!="K"||s.D.KomitId<=0)throw new InvalidOperationException("Ulaz materijala za KUF mora imati dobavljača tip K.");
                    var import=await LoadImportAsync(cn,tx,s.D);
                    if(import==null){
                        // Domestic receipt: debit stock with Base and input VAT with Vat, and
                        // credit the supplier with Gross. Base 1000 with VAT gives 1000 + 170
                        // against 1170.
                        G(stock,"S",stockAn,b,0,"Zalihe materijala");if(s.Vat!=0)G(Auto(auto,PRETPOREZ,"Pretporez"),"-",0,s.Vat,0,"Pretporez");
                        var ap=await PartnerAccountAsync(cn,tx,s.D.TipKom,s.D.KomitId);
                        // The partner's PROTUKONTO wins. Without one, location code 3 selects the
                        // INO_DOBAVLJACI code and anything else selects OBAVEZE_DOBAVLJACI.
                        var acc=string.IsNullOrWhiteSpace(ap.Konto)?Auto(auto,ap.Country==3?INO_DOBAVLJACI:OBAVEZE_DOBAVLJACI,ap.Country==3?"Obaveze prema INO dobavljaču":"Obaveze prema dobavljaču"):ap.Konto;
                        G(acc,"K",s.D.KomitId,0,s.Gross,"Dobavljač");
                    }
                    else{
                        // Stock is debited with the invoice value plus the base of every cost
                        // marked as capitalized. Invoice 5000, customs 400 capitalized and freight
                        // 300 not capitalized give a stock debit of 5400.
                        var nc=Math.Round(import.FakturnaVrijednost+import.Troskovi.Where(t=>t.UlaziUNabavnu).Sum(t=>t.Osnovica),2);G(stock,"S",stockAn,nc,0,"Uvoz - zalihe materijala");
                        var ap=await PartnerAccountAsync(cn,tx,s.D.TipKom,s.D.KomitId);var acc=string.IsNullOrWhiteSpace(ap.Konto)?Auto(auto,ap.Country==3?INO_DOBAVLJACI:OBAVEZE_DOBAVLJACI,ap.Country==3?"Obaveze prema INO dobavljaču":"Obaveze prema dobavljaču"):ap.Konto;
                        // The foreign supplier is credited only with the invoice value. Import VAT
                        // arrives through the cost lines.
                        G(acc,"K",s.D.KomitId,0,import.FakturnaVrijednost,"Uvoz - strani dobavljač");
                        foreach(var t in import.Troskovi){
                            // Costs linked to a financial document must already be posted there.
                            // Only a capitalized base is credited back to that document's account,
                            // moving it into stock; their VAT is not touched here.
                            if(t.IsFinancialLinked){
                                if(!await IsLinkedFinancialPostedAsync(cn,tx,t))throw new InvalidOperationException("Povezani račun troška "+t.FinDokDisplay+" još nije knjižen. Prvo ga knjižite u Finansijskim dokumentima, pa zatim uvoznu primku.");
                                if(t.UlaziUNabavnu&&Math.Abs(t.Osnovica)>=.005m)G(Req(t.FinAccount,"konto povezanog troška "+t.FinDokDisplay),"-",0,0,t.Osnovica,"Kapitalizacija: "+t.Vrsta);
                                continue;
                            }
                            // Cost type is recognised by case-insensitive substrings of Vrsta:
                            // "JCI" or "CARIN" marks customs, and "UVOZNI PDV" marks import VAT.
                            bool customsLike=t.Vrsta.Contains("JCI",StringComparison.OrdinalIgnoreCase)||t.Vrsta.Contains("CARIN",StringComparison.OrdinalIgnoreCase);
                            bool vatLike=t.Vrsta.Contains("UVOZNI PDV",StringComparison.OrdinalIgnoreCase);
                            if(customsLike||vatLike){
                                if(Math.Abs(t.Osnovica)>=.005m){
                                    // A non-capitalized customs base goes to expenses, while a
                                    // capitalized one is already inside the stock debit. Either
                                    // way the customs liability is credited, with the cost partner
                                    // as analytics.
                                    if(!t.UlaziUNabavnu)G(Auto(auto,TROSKOVI,"Troškovi"),"-",0,t.Osnovica,0,t.Vrsta);
                                    G(Auto(auto,OBAVEZA_CARINA,"Obaveza za carinu"),t.TipKom,t.KomitId,0,t.Osnovica,t.Vrsta+" - carina/davanje");
                                }
                                // Import VAT is debited to the import input VAT code and credited
                                // to the import VAT liability code.
                                if(Math.Abs(t.Pdv)>=.005m){G(Auto(auto,UVOZNI_PRETPOREZ,"Uvozni pretporez / PDV po JCI"),"-",0,t.Pdv,0,t.Vrsta+" - uvozni PDV");G(Auto(auto,OBAVEZA_UVOZNI_PDV,"Obaveza za PDV pri uvozu"),t.TipKom,t.KomitId,0,t.Pdv,t.Vrsta+" - obaveza PDV");}
                                continue;
                            }
                            // Any other cost needs a partner. A non-capitalized base goes to
                            // expenses and its VAT to ordinary input VAT.
                            if(t.KomitId<=0)throw new InvalidOperationException("Trošak uvoza '"+t.Vrsta+"' nema komitenta.");if(!t.UlaziUNabavnu&&Math.Abs(t.Osnovica)>=.005m)G(Auto(auto,TROSKOVI,"Troškovi"),"-",0,t.Osnovica,0,t.Vrsta);
                            if(Math.Abs(t.Pdv)>=.005m)G(Auto(auto,PRETPOREZ,"Pretporez"),"-",0,t.Pdv,0,t.Vrsta+" - PDV");
                            var tp=await PartnerAccountAsync(cn,tx,t.TipKom,t.KomitId);var tacc=string.IsNullOrWhiteSpace(tp.Konto)?Auto(auto,tp.Country==3?INO_DOBAVLJACI:OBAVEZE_DOBAVLJACI,tp.Country==3?"Obaveze prema INO dobavljaču":"Obaveze prema dobavljaču"):tp.Konto;
                            // The cost partner is credited with the line's Ukupno, using the same
                            // PROTUKONTO or location rule as the supplier.
                            G(tacc,t.TipKom,t.KomitId,0,t.Ukupno,t.Vrsta);
                        }
                    }break;
                // Return from production: debit stock and credit the production account.
                case 2:G(stock,"S",stockAn,b,0,"Povrat materijala");G(set.KontoPovratProizvodnje,"-",0,0,b,"Proizvodnja / WIP");break;
                // Surplus: debit stock and credit the surplus account.
                case 3:G(stock,"S",stockAn,b,0,"Višak materijala");G(set.KontoVisak,"-",0,0,b,"Višak / odstupanje");break;
                case 4:
                    // The amount comes from the meta row saved by SaveCorrectionMetaAsync; Base is
                    // not used for this type.
                    var corr=await CorrectionAsync(cn,tx,s.D);
                    // A missing or zero amount cannot be posted.
                    if(Math.Abs(corr)<.005m)throw new InvalidOperationException("Za ovaj stari dokument ispravke vrijednosti nema sačuvanog iznosa korekcije. Novi dokumenti ga čuvaju automatski.");
                    // The sign picks the direction: +250 debits stock and credits the correction
                    // account, while -250 debits the correction account 250 and credits stock 250.
                    if(corr>0){G(stock,"S",stockAn,corr,0,"Povećanje vrijednosti zalihe");G(set.KontoIspravka,"-",0,0,corr,"Ispravka vrijednosti");}
                    else{G(set.KontoIspravka,"-",0,-corr,0,"Ispravka vrijednosti");G(stock,"S",stockAn,0,-corr,"Smanjenje vrijednosti zalihe");}
                    break;
                // Issue: debit the production account for partner types R or P, otherwise the
                // issue account, and credit stock. Both fields come from code 22 in
                // LoadSettingsAsync, so only the description differs.
                case 51:G(s.D.TipKom is "R" or "P" ? set.KontoPovratProizvodnje : set.KontoIzlaz,"-",0,b,0,s.D.TipKom is "R" or "P" ? "Materijal u proizvodnju" : "Izlaz materijala");G(stock,"S",stockAn,0,b,"Zalihe materijala");break;
                // Supplier return mirrors a domestic receipt: debit the supplier with Gross,
                // credit stock with Base, and reverse input VAT with Vat. Import data is not
                // considered for this type.
                case 52:if(s.D.TipKom!="K"||s.D.KomitId<=0)throw new InvalidOperationException("Povrat dobavljaču mora imati dobavljača tip K.");
                    var rp=await PartnerAccountAsync(cn,tx,s.D.TipKom,s.D.KomitId);var racc=string.IsNullOrWhiteSpace(rp.Konto)?Auto(auto,rp.Country==3?INO_DOBAVLJACI:OBAVEZE_DOBAVLJACI,rp.Country==3?"Obaveze prema INO dobavljaču":"Obaveze prema dobavljaču"):rp.Konto;
                    G(racc,"K",s.D.KomitId,s.Gross,0,"Povrat dobavljaču");G(stock,"S",stockAn,0,b,"Zalihe materijala");if(s.Vat!=0)G(Auto(auto,PRETPOREZ,"Pretporez"),"-",0,0,s.Vat,"Storno pretporeza");break;
                // Write-off or shortage: debit the write-off account and credit stock.
                case 53:G(set.KontoOtpis,"-",0,b,0,"Otpis / manjak materijala");G(stock,"S",stockAn,0,b,"Zalihe materijala");break;
                case 81:throw new InvalidOperationException("Autogenerirani izlaz RN se knjiži pri zatvaranju proizvodnje.");
                case 101:throw new InvalidOperationException("Faktura materijala se knjiži zajedno sa GK + KIF u trenutku kreiranja fakture.");
                default:throw new InvalidOperationException("Za ovaj tip materijalnog dokumenta nije definisano knjiženje.");
            }
            return x;
        }

        /// <summary>
        /// Looks up the linked document in BlagajnaDokument with BLAGID 0 and the first character
        /// of FinObjectType, defaulting to "F". A missing row counts as not posted.
        /// </summary>
        static async Task<bool> IsLinkedFinancialPostedAsync(SqlConnection cn,SqlTransaction? tx,MaterialImportCostLine t)
        {
            if(!t.IsFinancialLinked)return false;
            await using var cmd=new SqlCommand("SELECT ISNULL(KNJIZENO,0) FROM dbo.BlagajnaDokument WHERE TIPBLAG=@o AND BLAGID=0 AND TIPDOK=@td AND BRDOK=@bd",cn,tx);
            cmd.Parameters.AddWithValue("@o",string.IsNullOrWhiteSpace(t.FinObjectType)?"F":t.FinObjectType[..1]);cmd.Parameters.AddWithValue("@td",t.FinTypeId);cmd.Parameters.AddWithValue("@bd",t.FinNumber);
            var o=await cmd.ExecuteScalarAsync();return o!=null&&o!=DBNull.Value&&Convert.ToInt32(o)!=0;
        }

        /// <summary>
        /// Returns the partner's counter-account and location code. A missing partner gives ("",
        /// -1), and a missing municipality gives location -1 through the LEFT JOIN, so the account
        /// falls back to the domestic supplier code.
        /// </summary>
        static async Task<(string Konto,int Country)> PartnerAccountAsync(SqlConnection cn, SqlTransaction? tx, string tip, int id)
        {
            await using var c=new SqlCommand("SELECT ISNULL(K.PROTUKONTO,''),ISNULL(CONVERT(int,O.LOKACIJA),-1) FROM dbo.Komitenti K LEFT JOIN dbo.Opstine O ON O.SIFRA=K.SIFOPST WHERE K.TIP=@t AND K.SIFRA=@s",cn,tx);
            c.Parameters.AddWithValue("@t",tip);c.Parameters.AddWithValue("@s",id);await using var r=await c.ExecuteReaderAsync();
            if(!await r.ReadAsync())return("",-1);return((r[0]?.ToString()??"").Trim(),Convert.ToInt32(r[1]));
        }

        /// <summary>
        /// A missing meta row or a NULL amount both give 0, which case 4 rejects.
        /// </summary>
        static async Task<decimal> CorrectionAsync(SqlConnection cn, SqlTransaction? tx, MaterialDocumentRow d)
        {
            await using var c=new SqlCommand("SELECT IznosKorekcije FROM dbo.talriNix_MaterijalDokMeta WHERE TIPMAG=@t AND MAGID=@m AND TIPDOK=@d AND BRDOK=@b",cn,tx);
            c.Parameters.AddWithValue("@t",d.TipMag);c.Parameters.AddWithValue("@m",d.MagId);c.Parameters.AddWithValue("@d",d.TipDok);c.Parameters.AddWithValue("@b",d.BrDok);
            var o=await c.ExecuteScalarAsync();return o==null||o==DBNull.Value?0:Convert.ToDecimal(o);
        }

        /// <summary>
        /// Writes KUF rows inside the posting transaction. The row type comes from the KUF/KIF
        /// mapping for TIP 'U', warehouse type and document type, and a missing mapping throws. The
        /// period (DIO) is the month of the receipt date, and its header is ensured first.
        /// </summary>
        static async Task WriteKufAsync(SqlConnection cn, SqlTransaction tx, Src s)
        {
            var tf = await ResolveVatTypeAsync(cn,tx,"U",s.D.TipMag,s.D.TipDok);
            var datFak=s.D.DatumDokumenta==default?s.D.Datum:s.D.DatumDokumenta;
            var datPrijema=s.D.DatumPrijema==default?s.D.Datum:s.D.DatumPrijema;
            var dio=datPrijema.Month;var obj=s.D.TipMag;var so=s.D.MagId;
            await EnsureVatHeaderAsync(cn,tx,"U",obj,so,dio,datPrijema);
            var import=await LoadImportAsync(cn,tx,s.D);
            // Writes one KUF row. A blank number falls back to the document key, and the number is
            // cut to 40 characters. The same partner and number may not appear twice in any
            // period. RBR is the next value within object and month, under a lock held until
            // commit, and all VAT is recorded as deductible.
            async Task U(string tipKom,int sifKom,string broj,DateTime datumFakture,decimal osnovica,decimal pdv)
            {
                if(sifKom<=0)throw new InvalidOperationException("KUF dokument '"+broj+"' nema komitenta.");
                broj=Trim40(string.IsNullOrWhiteSpace(broj)?$"{obj}{so}/{s.D.TipDok}-{s.D.BrDok}":broj);
                await using(var chk=new SqlCommand(@"SELECT COUNT(*) FROM dbo.KufKifKartica WHERE TIP='U' AND TIPKOM=@tk AND SIFKOM=@sk AND BRFAK=@bf",cn,tx))
                {
                    chk.Parameters.AddWithValue("@tk",tipKom);chk.Parameters.AddWithValue("@sk",sifKom);chk.Parameters.AddWithValue("@bf",broj);
                    if(Convert.ToInt32(await chk.ExecuteScalarAsync())>0)throw new InvalidOperationException("KUF već sadrži dokument '"+broj+"' za ovog komitenta.");
                }
                int rbr;
                await using(var chk=new SqlCommand("SELECT ISNULL(MAX(RBR),0)+1 FROM dbo.KufKifKartica WITH(UPDLOCK,HOLDLOCK) WHERE TIP='U' AND TIPOBJ=@o AND SIFOBJ=@s AND DIO=@d",cn,tx))
                {
                  chk.Parameters.AddWithValue("@o",obj);chk.Parameters.AddWithValue("@s",so);chk.Parameters.AddWithValue("@d",dio);rbr=Convert.ToInt32(await chk.ExecuteScalarAsync());
                }
                await using var ins=new SqlCommand("InsertKufRow",cn,tx){CommandType=CommandType.StoredProcedure};
                ins.Parameters.AddWithValue("@tipObj",obj);ins.Parameters.AddWithValue("@sifObj",so);ins.Parameters.AddWithValue("@dio",dio);ins.Parameters.AddWithValue("@rbr",rbr);
                ins.Parameters.AddWithValue("@tipFak",tf);ins.Parameters.AddWithValue("@brFak",broj);ins.Parameters.AddWithValue("@tipKom",tipKom);ins.Parameters.AddWithValue("@sifKom",sifKom);
                ins.Parameters.AddWithValue("@datFak",datumFakture);ins.Parameters.AddWithValue("@osnovica",osnovica);ins.Parameters.AddWithValue("@pdv",pdv);ins.Parameters.AddWithValue("@iznosSaPDV",osnovica+pdv);ins.Parameters.AddWithValue("@zaOdbiti",pdv);ins.Parameters.AddWithValue("@zaNeodbiti",0m);ins.Parameters.AddWithValue("@datum",datPrijema);
                await ins.ExecuteNonQueryAsync();
            }
            if(import==null)
            {
                // A supplier return is written with negative amounts: Base 1000 and VAT 170 become
                // -1000 and -170.
                var sign=s.D.TipDok==52?-1m:1m;string br=string.IsNullOrWhiteSpace(s.D.PozivNaBroj)?$"{obj}{so}/{s.D.TipDok}-{s.D.BrDok}":s.D.PozivNaBroj;
                await U(s.D.TipKom,s.D.KomitId,br,datFak,sign*s.Base,sign*s.Vat);
            }
            else
            {
                // An import gives one row for the supplier with the invoice value and zero VAT,
                // plus one row per cost with that cost's partner, number, date, base and VAT.
                // Costs linked to financial documents are skipped.
                await U(s.D.TipKom,s.D.KomitId,s.D.PozivNaBroj,datFak,import.FakturnaVrijednost,0);
                foreach(var t in import.Troskovi) if(!t.IsFinancialLinked)await U(t.TipKom,t.KomitId,t.BrojDok,t.Datum,t.Osnovica,t.Pdv);
            }
        }

        /// <summary>
        /// Returns the trimmed TIPKUFKIF code and throws when the mapping row is missing or blank.
        /// </summary>
        internal static async Task<string> ResolveVatTypeAsync(SqlConnection cn, SqlTransaction tx, string tip, string tipObj, int tipDok)
        {
            await using var c=new SqlCommand("SELECT TOP 1 TIPKUFKIF FROM dbo.KufKifTipUlaznogDokumenta WHERE TIP=@t AND TIPOBJ=@o AND TIPULAZ=@d",cn,tx);
            c.Parameters.AddWithValue("@t",tip);c.Parameters.AddWithValue("@o",tipObj);c.Parameters.AddWithValue("@d",tipDok);
            var v=((await c.ExecuteScalarAsync())?.ToString()??"").Trim();if(string.IsNullOrWhiteSpace(v))throw new InvalidOperationException($"Nije definisano KUF/KIF mapiranje: TIP={tip}, TIPOBJ={tipObj}, TIPULAZ={tipDok}. Provjerite KufKifTipUlaznogDokumenta.");return v;
        }
        /// <summary>
        /// Calls the stored procedure with kreirajNovi 0 and a description of "KUF" or "KIF"
        /// followed by the month and year of the date.
        /// </summary>
        internal static async Task EnsureVatHeaderAsync(SqlConnection cn, SqlTransaction tx, string tip, string obj, int so, int dio, DateTime date)
        {
            await using var c=new SqlCommand("UpdateKifKufDokument",cn,tx){CommandType=CommandType.StoredProcedure};
            c.Parameters.AddWithValue("@tipFak",tip);c.Parameters.AddWithValue("@tipObj",obj);c.Parameters.AddWithValue("@sifObj",so);
            c.Parameters.AddWithValue("@dio",dio);c.Parameters.AddWithValue("@opis",$"{(tip=="U"?"KUF":"KIF")} {date:MM/yyyy}");c.Parameters.AddWithValue("@kreirajNovi",0);
            c.Parameters.Add("@noviBroj",SqlDbType.Int).Direction=ParameterDirection.Output;await c.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Next journal number across all journals. An empty table gives 1.
        /// </summary>
        static async Task<int> NextJournalAsync(SqlConnection cn, SqlTransaction tx)
        {
            await using var c=new SqlCommand("SELECT ISNULL(MAX(BRNAL),0)+1 FROM dbo.OpisNaloga WITH(UPDLOCK,HOLDLOCK)",cn,tx);return Convert.ToInt32(await c.ExecuteScalarAsync());
        }

        /// <summary>
        /// Writes the journal header with type MAT and a description cut to 80 characters. Each
        /// distinct analytics pair is ensured before the lines are inserted.
        /// </summary>
        static async Task InsertJournalAsync(SqlConnection cn, SqlTransaction tx, int br, Src s, List<PostingEntry> e)
        {
            var opis=$"{MaterialDocumentTypes.Name(s.D.TipDok)} {s.D.BrDok}";
            await using(var c=new SqlCommand(@"INSERT dbo.OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL,SYNC) VALUES(@b,@d,@o,'MAT',0)",cn,tx))
            {c.Parameters.AddWithValue("@b",br);c.Parameters.AddWithValue("@d",s.D.Datum);c.Parameters.AddWithValue("@o",opis.Length>80?opis[..80]:opis);await c.ExecuteNonQueryAsync();}
            foreach(var a in e.Select(x=>(x.TipAnalitike,x.Analitika)).Distinct())await JournalAnalyticsService.EnsureAsync(cn,tx,a.TipAnalitike,a.Analitika);
            // The account is right-padded to 9 characters. Blank analytics types become "-", and
            // the reference and description are cut to 30 and 40 characters.
            foreach(var t in e)await using(var c=new SqlCommand("INSERT dbo.GlavnaKnjiga(brnal,rbr,datnal,DATDOK,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis,valuta) VALUES(@b,@r,@d,@dd,@k,@t,@a,@du,@po,@bd,@o,@v)",cn,tx))
            {c.Parameters.AddWithValue("@b",br);c.Parameters.AddWithValue("@r",t.Rbr);c.Parameters.AddWithValue("@d",t.Datum);c.Parameters.AddWithValue("@dd",t.DocumentDate);c.Parameters.AddWithValue("@k",t.Konto.PadRight(9));c.Parameters.AddWithValue("@t",string.IsNullOrWhiteSpace(t.TipAnalitike)?"-":t.TipAnalitike[..1]);c.Parameters.AddWithValue("@a",t.Analitika);c.Parameters.AddWithValue("@du",t.Duguje);c.Parameters.AddWithValue("@po",t.Potrazuje);c.Parameters.AddWithValue("@bd",t.BrojDok.Length>30?t.BrojDok[..30]:t.BrojDok);c.Parameters.AddWithValue("@o",t.Opis.Length>40?t.Opis[..40]:t.Opis);c.Parameters.AddWithValue("@v",t.Valuta);await c.ExecuteNonQueryAsync();}
        }

        /// <summary>
        /// Label shown in previews. Types without a label, including 81 and 101, get "MAT".
        /// </summary>
        static string JournalType(int td) => td switch{0=>"MATPS",1=>"MATUL",2=>"MATPV",3=>"MATVIS",4=>"MATIV",51=>"MATIZ",52=>"MATPD",53=>"MATOTP",_=>"MAT"};
        static string S(SqlDataReader r,int i)=>(r[i]?.ToString()??"").Trim(); static int I(SqlDataReader r,int i)=>r[i]==DBNull.Value?0:Convert.ToInt32(r[i]); static object N(string s)=>string.IsNullOrWhiteSpace(s)?DBNull.Value:s.Trim();
        /// <summary>
        /// Keeps at most the first 40 characters.
        /// </summary>
        static string Trim40(string s)=>s.Length>40?s[..40]:s;
    }
}
