/*
 * Resolves a SQL Server connection string, creates the fixed-asset schema if it is missing,
 * applies column migrations, and offers query, command, insert-with-ID, transaction and settings
 * helpers. The string comes from a session override when one is set, otherwise from registry
 * values under the current user, and it is tested with an immediate open. Construction runs table
 * creation, seed data and migrations in that order, all through the shared static string that
 * GetConnection reads. Each helper opens its own connection and disposes it before returning,
 * except GetConnection, whose caller owns the result. Company details are read from the separate
 * Podesenja table into a plain model.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Win32;
using System.Windows.Forms;

namespace OsnovnaSredstva.Database
{
    /// <summary>
    /// Manager za konekciju sa bazom i CRUD operacije za osnovna sredstva
    /// </summary>
    public class DatabaseManager
    {
        /// <summary>
        /// Static and shared by every instance: set by the constructor or by
        /// SetSessionConnectionString, and read by GetConnection and the ConnectionString property.
        /// </summary>
        private static string _connectionString;
        private static DatabaseManager _instance;
        /// <summary>
        /// Checked only when an instance is constructed; a null or whitespace value means the
        /// registry is read instead.
        /// </summary>
        private static string _sessionConnectionString; // ima prioritet nad Registry postavkama

        /// <summary>
        /// The key is opened under HKEY_CURRENT_USER; the three KEY_ constants name values inside
        /// it.
        /// </summary>
        private const string REG_PATH   = @"Software\Elsoftdoo\Finans\Server";
        private const string KEY_SERVER = "Lokacija";
        private const string KEY_DB     = "Baza";
        private const string KEY_PASS   = "dba05";
        private const string SQL_USER   = "sa";

        public static void SetSessionConnectionString(string connectionString)
        {
            // A whitespace-only string is stored here and in _connectionString, but the next
            // constructor ignores it and falls back to the registry, so the two fields then
            // disagree.
            _sessionConnectionString = connectionString;
            // Odmah resetuj singleton tako da sljedeći pristup koristi novi string
            _connectionString = connectionString;
            _instance = null; // forsiraj re-kreaciju na sljedeći Instance pristup
        }

        public static DatabaseManager Instance
        {
            get
            {
                // Creating the instance is not cheap: the constructor may read the registry, test
                // a connection, create tables and run migrations, and this happens again after
                // every SetSessionConnectionString.
                if (_instance == null)
                    _instance = new DatabaseManager();
                return _instance;
            }
        }

        /// <summary>
        /// _connectionString must be assigned before the two calls below, because both reach the
        /// database through GetConnection, which reads that field.
        /// </summary>
        public DatabaseManager()
        {
            // Koristimo session string ako je postavljen, inače Registry
            _connectionString = !string.IsNullOrWhiteSpace(_sessionConnectionString)
                ? _sessionConnectionString
                : UcitajIzRegistrija();
            // Tables are created before migration because the migration ALTERs those tables and
            // adds a foreign key to OS_Lokacije; failures here show a message box and propagate
            // out of the constructor.
            InicijalizirajTabeleOS();
            // Migration errors are swallowed inside, so this call never stops construction.
            PokrenutiMigraciju();
        }

        // ─── UČITAVANJE KONEKCIJE ────────────────────────────────────────────

        private string UcitajIzRegistrija()
        {
            string server = null;
            string baza   = null;
            string sifra  = null;

            // ── Korak 1: Učitaj iz Registrija ────────────────────────────
            try
            {
                // OpenSubKey returns null rather than throwing when the key does not exist, which
                // is why null is checked explicitly.
                using var key = Registry.CurrentUser.OpenSubKey(REG_PATH);
                if (key == null)
                    throw new Exception(
                        $@"Registry ključ nije pronađen!{'\n'}{'\n'}" +
                        $@"Tražena putanja:{'\n'}" +
                        $@"HKEY_CURRENT_USER\{REG_PATH}{'\n'}{'\n'}" +
                        @"Provjerite da li je Elsoftdoo Finans instaliran.");

                // Values are trimmed, so a value of only spaces counts as missing in the checks
                // below.
                server = key.GetValue(KEY_SERVER)?.ToString()?.Trim();
                baza   = key.GetValue(KEY_DB)?.ToString()?.Trim();
                sifra  = key.GetValue(KEY_PASS)?.ToString()?.Trim();

                // These throws are caught by the catch below, so their messages reach the user
                // through its message box before being rethrown.
                if (string.IsNullOrWhiteSpace(server))
                    throw new Exception("Registry vrijednost 'Lokacija' je prazna ili ne postoji!");
                if (string.IsNullOrWhiteSpace(baza))
                    throw new Exception("Registry vrijednost 'Baza' je prazna ili ne postoji!");
                if (string.IsNullOrWhiteSpace(sifra))
                    throw new Exception("Registry vrijednost 'dba05' je prazna ili ne postoji!");
            }
            catch (Exception ex)
            {
                // Shows the failing registry path plus the specific reason, then rethrows so the
                // constructor, and the Instance access that triggered it, fail.
                System.Windows.Forms.MessageBox.Show(
                    "❌ Greška čitanja Registry konekcije!\n\n" +
                    $@"Putanja: HKEY_CURRENT_USER\{REG_PATH}{'\n'}{'\n'}" +
                    $"{ex.Message}",
                    "Registry greška",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                throw; // PREKINI — ne nastavljaj bez validne konekcije
            }

            // ── Korak 2: Izgradi ADO.NET SQL konekcionalni string ─────────
            string connStr =
                $@"Server={server};" +
                $@"Database={baza};" +
                $@"User Id={SQL_USER};" +
                $@"Password={sifra};" +
                $@"MultipleActiveResultSets=True;" +
                $@"Connect Timeout=30;";

            // ── Korak 3: Testiraj konekciju odmah ────────────────────────
            try
            {
                // The connection is opened only to prove the settings work and is disposed at
                // once; later calls open fresh connections.
                using var testConn = new SqlConnection(connStr);
                testConn.Open();
            }
            catch (SqlException sqlEx)
            {
                // Only SqlException is caught; other failures from building or opening the
                // connection propagate without a message box.
                System.Windows.Forms.MessageBox.Show(
                    "❌ Ne mogu se spojiti na SQL Server!\n\n" +
                    $"Server:   {server}\n" +
                    $"Baza:     {baza}\n" +
                    $"Korisnik: {SQL_USER}\n\n" +
                    $"SQL greška #{sqlEx.Number}:\n{sqlEx.Message}",
                    "Greška konekcije",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                throw; // PREKINI — ne nastavljaj bez validne konekcije
            }

            // The same string, with MARS enabled and a 30-second connect timeout, is what every
            // later GetConnection uses.
            return connStr;
        }

        // ─── INIT TABELE ────────────────────────────────────────────────────

        private void InicijalizirajTabeleOS()
        {
            try
            {
                // One connection serves all the CREATE batches and the seed step, and it is
                // disposed when the method leaves the try block.
                using var conn = GetConnection();

                // Grupe osnovnih sredstava
                Sql(conn, @"
IF NOT EXISTS (SELECT * FROM sys.tables WHERE name='GrupeOS')
CREATE TABLE GrupeOS (
    ID                INT IDENTITY(1,1) PRIMARY KEY,
    Sifra             NVARCHAR(10)  NOT NULL UNIQUE,
    Naziv             NVARCHAR(200) NOT NULL,
    DefaultStopa      DECIMAL(10,4) DEFAULT 0,
    DefaultVijek      INT           DEFAULT 0,
    KontoNabavke      NVARCHAR(20)  DEFAULT '',
    KontoAmortizacije NVARCHAR(20)  DEFAULT '',
    KontoIspravke     NVARCHAR(20)  DEFAULT '',
    Opis              NVARCHAR(500) DEFAULT ''
)");

                // Kategorije
                Sql(conn, @"
IF NOT EXISTS (SELECT * FROM sys.tables WHERE name='KategorijeOS')
CREATE TABLE KategorijeOS (
    ID           INT IDENTITY(1,1) PRIMARY KEY,
    GrupaID      INT           NOT NULL REFERENCES GrupeOS(ID),
    Naziv        NVARCHAR(200) NOT NULL,
    DefaultStopa DECIMAL(10,4) DEFAULT 0
)");

                // Lokacije
                Sql(conn, @"
IF NOT EXISTS (SELECT * FROM sys.tables WHERE name='OS_Lokacije')
CREATE TABLE OS_Lokacije (
    ID     INT IDENTITY(1,1) PRIMARY KEY,
    Naziv  NVARCHAR(200) NOT NULL UNIQUE,
    Adresa NVARCHAR(300) DEFAULT ''
)");

                // Odgovorna lica
                Sql(conn, @"
IF NOT EXISTS (SELECT * FROM sys.tables WHERE name='OS_OdgovornaLica')
CREATE TABLE OS_OdgovornaLica (
    ID         INT IDENTITY(1,1) PRIMARY KEY,
    ImePrezime NVARCHAR(200) NOT NULL,
    Odjel      NVARCHAR(200) DEFAULT '',
    Email      NVARCHAR(200) DEFAULT ''
)");

                // Osnovna sredstva — glavna tabela
                Sql(conn, @"
IF NOT EXISTS (SELECT * FROM sys.tables WHERE name='OsnovnaSredstva')
BEGIN
    CREATE TABLE OsnovnaSredstva (
        ID                       INT IDENTITY(1,1) PRIMARY KEY,
        InvBroj                  NVARCHAR(50)   NOT NULL UNIQUE,
        Naziv                    NVARCHAR(300)  NOT NULL,
        Opis                     NVARCHAR(1000) DEFAULT '',
        GrupaID                  INT  REFERENCES GrupeOS(ID),
        KategorijaID             INT  REFERENCES KategorijeOS(ID),
        DatumNabavke             DATE           NOT NULL,
        DatumAktivacije          DATE           NOT NULL,
        DatumRashoda             DATE           NULL,
        NabavnaVrijednost        DECIMAL(18,2)  NOT NULL DEFAULT 0,
        IspravkaVrijednosti      DECIMAL(18,2)  NOT NULL DEFAULT 0,
        RevalorizacijskaRezerva  DECIMAL(18,2)  NOT NULL DEFAULT 0,
        StopaAmortizacije        DECIMAL(10,4)  NOT NULL DEFAULT 0,
        MetodaAmortizacije       INT            NOT NULL DEFAULT 1,
        VijekTrajanja            INT            NOT NULL DEFAULT 0,
        Status                   INT            NOT NULL DEFAULT 1,
        Lokacija                 NVARCHAR(200)  DEFAULT '',
        OdgovornoLice            NVARCHAR(200)  DEFAULT '',
        Dobavljac                NVARCHAR(300)  DEFAULT '',
        BrojRacuna               NVARCHAR(100)  DEFAULT '',
        NacinNabavke             INT            NOT NULL DEFAULT 1,
        KontoNabavke             NVARCHAR(20)   DEFAULT '',
        KontoAmortizacije        NVARCHAR(20)   DEFAULT '',
        KontoIspravke            NVARCHAR(20)   DEFAULT '',
        Napomena                 NVARCHAR(2000) DEFAULT '',
        DatumUnosa               DATETIME       NOT NULL DEFAULT GETDATE(),
        KorisnikUnosa            NVARCHAR(100)  DEFAULT 'Admin'
    )
    CREATE INDEX IX_OS_InvBroj ON OsnovnaSredstva(InvBroj)
    CREATE INDEX IX_OS_Status  ON OsnovnaSredstva(Status)
    CREATE INDEX IX_OS_Grupa   ON OsnovnaSredstva(GrupaID)
END");

                // Stavke amortizacije
                // GK_BrNal = BRNAL u tabeli OpisNaloga
                Sql(conn, @"
IF NOT EXISTS (SELECT * FROM sys.tables WHERE name='StavkeAmortizacije')
BEGIN
    CREATE TABLE StavkeAmortizacije (
        ID                           INT IDENTITY(1,1) PRIMARY KEY,
        OsnovnoSredstvoID            INT           NOT NULL REFERENCES OsnovnaSredstva(ID),
        Godina                       INT           NOT NULL,
        Mjesec                       INT           NOT NULL,
        IznosAmortizacije            DECIMAL(18,2) NOT NULL DEFAULT 0,
        NabavnaVrijednostNaPocetak   DECIMAL(18,2) NOT NULL DEFAULT 0,
        IspravkaVrijednostiNaPocetak DECIMAL(18,2) NOT NULL DEFAULT 0,
        SadaSnjaVrijednostNaKraj     DECIMAL(18,2) NOT NULL DEFAULT 0,
        DatumKnjizenja               DATETIME      NOT NULL DEFAULT GETDATE(),
        BrojTemeljnice               NVARCHAR(50)  DEFAULT '',
        GK_BrNal                     INT           NULL,   -- veza na OpisNaloga.BRNAL
        Proknjizeno                  BIT           NOT NULL DEFAULT 0,
        KnjizenoUGK                  BIT           NOT NULL DEFAULT 0,
        KontoAmortizacije            NVARCHAR(20)  DEFAULT '',
        KontoIspravke                NVARCHAR(20)  DEFAULT '',
        CONSTRAINT UQ_Amo_Period UNIQUE (OsnovnoSredstvoID, Godina, Mjesec)
    )
    CREATE INDEX IX_Amo_OS     ON StavkeAmortizacije(OsnovnoSredstvoID)
    CREATE INDEX IX_Amo_Period ON StavkeAmortizacije(Godina, Mjesec)
    CREATE INDEX IX_Amo_GK     ON StavkeAmortizacije(GK_BrNal)
END");

                // Stavke revalorizacije
                Sql(conn, @"
IF NOT EXISTS (SELECT * FROM sys.tables WHERE name='StavkeRevalorizacije')
BEGIN
    CREATE TABLE StavkeRevalorizacije (
        ID                        INT IDENTITY(1,1) PRIMARY KEY,
        OsnovnoSredstvoID         INT            NOT NULL REFERENCES OsnovnaSredstva(ID),
        DatumRevalorizacije       DATE           NOT NULL,
        StariIznos                DECIMAL(18,2)  NOT NULL DEFAULT 0,
        KoeficijentRevalorizacije DECIMAL(10,6)  NOT NULL DEFAULT 1,
        NoviIznos                 DECIMAL(18,2)  NOT NULL DEFAULT 0,
        RazlikaRevalorizacije     DECIMAL(18,2)  NOT NULL DEFAULT 0,
        StaraIspravka             DECIMAL(18,2)  NOT NULL DEFAULT 0,
        NovaIspravka              DECIMAL(18,2)  NOT NULL DEFAULT 0,
        BrojTemeljnice            NVARCHAR(50)   DEFAULT '',
        GK_BrNal                  INT            NULL,   -- veza na OpisNaloga.BRNAL
        Proknjizeno               BIT            NOT NULL DEFAULT 0,
        KnjizenoUGK               BIT            NOT NULL DEFAULT 0,
        Napomena                  NVARCHAR(1000) DEFAULT ''
    )
    CREATE INDEX IX_Rev_GK ON StavkeRevalorizacije(GK_BrNal)
END");

                // Rashodi
                Sql(conn, @"
IF NOT EXISTS (SELECT * FROM sys.tables WHERE name='RashodSredstava')
CREATE TABLE RashodSredstava (
    ID                 INT IDENTITY(1,1) PRIMARY KEY,
    OsnovnoSredstvoID  INT           NOT NULL REFERENCES OsnovnaSredstva(ID),
    DatumRashoda       DATE          NOT NULL,
    NacinRashoda       INT           NOT NULL DEFAULT 2,
    ProdajnaCijena     DECIMAL(18,2) DEFAULT 0,
    OstatakVrijednosti DECIMAL(18,2) DEFAULT 0,
    Napomena           NVARCHAR(1000) DEFAULT '',
    GK_BrNal           INT           NULL,
    BrojTemeljnice     NVARCHAR(50)  DEFAULT '',
    Proknjizeno        BIT           NOT NULL DEFAULT 0,
    KnjizenoUGK        BIT           NOT NULL DEFAULT 0
)");

                // Podešavanja
                Sql(conn, @"
IF NOT EXISTS (SELECT * FROM sys.tables WHERE name='OS_Podesavanja')
BEGIN
    CREATE TABLE OS_Podesavanja (
        Kljuc      NVARCHAR(100) PRIMARY KEY,
        Vrijednost NVARCHAR(500)
    )
    INSERT INTO OS_Podesavanja (Kljuc, Vrijednost) VALUES
    (N'NazivKompanije', N''),
    (N'PrefixInv',      N'OS-'),
    (N'Valuta',         N'KM'),
    (N'GK_TipNaloga',   N'AMO'),
    (N'GK_Analitika',   N'0')
END");
                // Runs only after every table exists, because the seed inserts into GrupeOS,
                // KategorijeOS and OS_Lokacije.
                UmetniDefaultGrupe(conn);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Greška inicijalizacije OS tabela:\n" + ex.Message,
                    "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Rethrowing makes the constructor fail, so no instance exists with a partly
                // created schema.
                throw;
            }
        }

        /// <summary>
        /// Uses the caller's open connection and leaves it open; only the command is disposed.
        /// </summary>
        private void Sql(SqlConnection conn, string sql)
        {
            using var c = new SqlCommand(sql, conn);
            c.ExecuteNonQuery();
        }

        private void UmetniDefaultGrupe(SqlConnection conn)
        {
            // COUNT(*) returns an int from SQL Server, so the direct cast matches the scalar type.
            using var check = new SqlCommand("SELECT COUNT(*) FROM GrupeOS", conn);
            // Seeding is skipped whenever at least one group exists, and in that case the
            // categories and locations in the same batch are skipped too.
            if ((int)check.ExecuteScalar() > 0) return;

            // The category rows refer to groups by ID 1 through 8, matching the order in which
            // IDENTITY(1,1) numbers the eight group rows on a fresh table; for example '023'
            // becomes ID 4, so 'PC i laptop' and 'Serveri' attach to it.
            Sql(conn, @"
INSERT INTO GrupeOS (Sifra,Naziv,DefaultStopa,DefaultVijek,KontoNabavke,KontoAmortizacije,KontoIspravke) VALUES
('020',N'Zemljišta',           0,     0,  '020',     '',    ''    ),
('021',N'Građevinski objekti', 2.5,   40, '021',     '540', '0291'),
('022',N'Oprema i postrojenja',20,    5,  '022',     '541', '0292'),
('023',N'Računarska oprema',   33.33, 3,  '022',     '541', '0292'),
('024',N'Transportna sredstva',15.5,  6,  '023',     '542', '0293'),
('025',N'Namještaj i inventar',10,    10, '025',     '543', '0294'),
('026',N'Ostala oprema',       20,    5,  '025',     '543', '0294'),
('029',N'Nematerijalna imovina',20,   5,  '013',     '544', '0139');

INSERT INTO KategorijeOS (GrupaID,Naziv,DefaultStopa) VALUES
(1,N'Građevinska parcela',0),(2,N'Poslovni prostor',2.5),
(2,N'Skladišni prostor',2.5),(3,N'Mašine i postrojenja',20),
(3,N'Uredska oprema',20),(4,N'PC i laptop',33.33),
(4,N'Serveri',25),(5,N'Automobili',15.5),(5,N'Kamioni',10),
(6,N'Stolovi i stolice',10),(7,N'Ostala oprema',20),
(8,N'Softver',20),(8,N'Licence',33.33);

INSERT INTO OS_Lokacije (Naziv) VALUES
(N'Sjedište'),(N'Skladište'),(N'Filijala 1');");
        }

        // ─── RUNTIME MIGRACIJE (za shemu između verzija) ──────────────────

        private void PokrenutiMigraciju()
        {
            // The outer catch swallows any error, so a failed step leaves later steps unrun but
            // never reports to the user.
            try
            {
                // 1. Kolona LokacijaID u OsnovnaSredstva
                try
                {
                    // Step 1 has its own try/catch so that a failure while adding or filling
                    // LokacijaID still lets the column migrations below run.
                    IzvrsiNaredbu(@"IF NOT EXISTS
                        (SELECT 1 FROM sys.columns
                         WHERE object_id=OBJECT_ID('OsnovnaSredstva') AND name='LokacijaID')
                        ALTER TABLE OsnovnaSredstva ADD LokacijaID INT NULL
                        REFERENCES OS_Lokacije(ID)");
                    // Popuni lokacije iz stringova
                    IzvrsiNaredbu(@"INSERT INTO OS_Lokacije(Naziv)
                        SELECT DISTINCT RTRIM(Lokacija) FROM OsnovnaSredstva
                        WHERE RTRIM(ISNULL(Lokacija,'')) <> ''
                        AND RTRIM(Lokacija) NOT IN (SELECT Naziv FROM OS_Lokacije)");
                    // Only rows with no LokacijaID and a non-empty Lokacija are linked, so running
                    // this again on a later startup changes nothing already linked.
                    IzvrsiNaredbu(@"UPDATE os SET os.LokacijaID=lok.ID
                        FROM OsnovnaSredstva os
                        JOIN OS_Lokacije lok ON RTRIM(lok.Naziv)=RTRIM(os.Lokacija)
                        WHERE os.LokacijaID IS NULL AND RTRIM(ISNULL(os.Lokacija,'')) <> ''");
                } catch { }

                // 2. Kolone KnjizenoUGK / GK_BrNal u StavkeAmortizacije
                IzvrsiNaredbu(@"
                    IF NOT EXISTS (
                        SELECT 1 FROM sys.columns
                        WHERE object_id = OBJECT_ID('StavkeAmortizacije')
                          AND name = 'KnjizenoUGK'
                    )
                    ALTER TABLE StavkeAmortizacije ADD KnjizenoUGK BIT NOT NULL DEFAULT 0");

                // Each column check is a separate batch on its own connection, so any of them can
                // be rerun safely; columns already created by the table definition are left alone.
                IzvrsiNaredbu(@"
                    IF NOT EXISTS (
                        SELECT 1 FROM sys.columns
                        WHERE object_id = OBJECT_ID('StavkeAmortizacije')
                          AND name = 'GK_BrNal'
                    )
                    ALTER TABLE StavkeAmortizacije ADD GK_BrNal INT NULL");

                // 3. Kolone KnjizenoUGK / GK_BrNal u StavkeRevalorizacije
                IzvrsiNaredbu(@"
                    IF NOT EXISTS (
                        SELECT 1 FROM sys.columns
                        WHERE object_id = OBJECT_ID('StavkeRevalorizacije')
                          AND name = 'KnjizenoUGK'
                    )
                    ALTER TABLE StavkeRevalorizacije ADD KnjizenoUGK BIT NOT NULL DEFAULT 0");

                IzvrsiNaredbu(@"
                    IF NOT EXISTS (
                        SELECT 1 FROM sys.columns
                        WHERE object_id = OBJECT_ID('StavkeRevalorizacije')
                          AND name = 'GK_BrNal'
                    )
                    ALTER TABLE StavkeRevalorizacije ADD GK_BrNal INT NULL");

                // Unlike the other added columns, this one is nullable with an empty-string
                // default, so existing rows receive NULL when it is added.
                IzvrsiNaredbu(@"
                    IF NOT EXISTS (
                        SELECT 1 FROM sys.columns
                        WHERE object_id = OBJECT_ID('StavkeRevalorizacije')
                          AND name = 'BrojTemeljnice'
                    )
                    ALTER TABLE StavkeRevalorizacije ADD BrojTemeljnice NVARCHAR(50) NULL DEFAULT ''");
            }
            catch (Exception)
            {
                // Migracija se ne prikazuje korisniku
            }
        }

        // ─── JAVNE METODE ────────────────────────────────────────────────────

        public SqlConnection GetConnection()
        {
            // Returns an already opened connection; the caller must dispose it, as every helper
            // here does with using.
            var conn = new SqlConnection(_connectionString);
            conn.Open();
            return conn;
        }

        // Javno dostupan connection string
        public static string ConnectionString => _connectionString;

        /// <summary>
        /// Returns a filled, disconnected DataTable; the connection is closed when the method
        /// returns, so the table stays usable afterwards.
        /// </summary>
        public DataTable IzvrsiUpit(string sql, params SqlParameter[] p)
        {
            var dt = new DataTable();
            using var conn = GetConnection();
            using var da   = new SqlDataAdapter(sql, conn);
            // The null check covers a caller passing null explicitly to the params array; with no
            // arguments p is an empty array.
            if (p != null) da.SelectCommand.Parameters.AddRange(p);
            da.Fill(dt);
            return dt;
        }

        /// <summary>
        /// Returns the rows-affected count reported by ExecuteNonQuery, which is -1 for statements
        /// such as DDL that affect no rows.
        /// </summary>
        public int IzvrsiNaredbu(string sql, params SqlParameter[] p)
        {
            using var conn = GetConnection();
            using var cmd  = new SqlCommand(sql, conn);
            if (p != null) cmd.Parameters.AddRange(p);
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The statement is expected to be a single INSERT into an identity table; for example an
        /// insert into OS_Lokacije that receives ID 12 returns 12.
        /// </summary>
        public long UmetniIVratiID(string sql, SqlParameter[] p = null)
        {
            using var conn = GetConnection();
            // SCOPE_IDENTITY is appended in the same batch so it reports the identity generated by
            // this command's own insert, not by other sessions.
            using var cmd  = new SqlCommand(sql + "; SELECT SCOPE_IDENTITY();", conn);
            if (p != null) cmd.Parameters.AddRange(p);
            var result = cmd.ExecuteScalar();
            // SCOPE_IDENTITY yields NULL when the statement inserted no identity row, and that
            // case returns 0; otherwise its decimal value is converted to long.
            return result != null && result != DBNull.Value
                ? Convert.ToInt64(result) : 0;
        }

        /// <summary>
        /// The callback must use the passed connection and assign the passed transaction to every
        /// command it creates, since SqlClient rejects commands without it while a local
        /// transaction is pending.
        /// </summary>
        public void IzvrsiUTransakciji(Action<SqlConnection, SqlTransaction> akcija)
        {
            using var conn = GetConnection();
            using var trans = conn.BeginTransaction();
            try
            {
                // Commit happens only if the callback returns normally; any exception inside it
                // leads to rollback.
                akcija(conn, trans);
                trans.Commit();
            }
            catch
            {
                // After rollback the original exception is rethrown, so callers see the failure
                // and no partial writes remain.
                trans.Rollback();
                throw;
            }
        }

        // Postavke iz tabele OS_Podesavanja
        public string DobaviPodešavanje(string kljuc)
        {
            // The key is passed as a parameter, so any text can be looked up.
            var dt = IzvrsiUpit(
                "SELECT Vrijednost FROM OS_Podesavanja WHERE Kljuc=@k",
                new[] { new SqlParameter("@k", kljuc) });
            // Both a missing key and a NULL value give an empty string, since DBNull converts to
            // an empty string.
            return dt.Rows.Count > 0 ? dt.Rows[0][0]?.ToString() : "";
        }

        public void SačuvajPodešavanje(string kljuc, string vrijednost)
        {
            // Updates the key if it exists, otherwise inserts it, so a setting is never
            // duplicated; Kljuc is also the primary key.
            IzvrsiNaredbu(@"
                IF EXISTS (SELECT 1 FROM OS_Podesavanja WHERE Kljuc=@k)
                    UPDATE OS_Podesavanja SET Vrijednost=@v WHERE Kljuc=@k
                ELSE
                    INSERT INTO OS_Podesavanja (Kljuc,Vrijednost) VALUES (@k,@v)",
                new[] { new SqlParameter("@k", kljuc), new SqlParameter("@v", vrijednost) });
        }

        /// <summary>
        /// Učitava kompletne podatke firme iz tabele Podesenja
        /// </summary>
        public ObrotiaPodaci DobaviObrotiaPodatke()
        {
            // Starts with defaults (empty texts, current year, KM currency, Ucitano false), which
            // are returned as they are if the query fails or finds no row.
            var rez = new ObrotiaPodaci();
            try
            {
                // ISNULL and RTRIM give every column a non-null, trailing-space-free value, so the
                // conversions below do not meet DBNull.
                var dt = IzvrsiUpit(@"
                    SELECT TOP 1
                        ISNULL(RTRIM(FIRMA1), '')      AS FIRMA1,
                        ISNULL(RTRIM(FIRMA2), '')      AS FIRMA2,
                        ISNULL(RTRIM(FIRMA3), '')      AS FIRMA3,
                        ISNULL(RTRIM(FIRMA4), '')      AS FIRMA4,
                        ISNULL(RTRIM(FIRMA5), '')      AS FIRMA5,
                        ISNULL(RTRIM(FIRMA6), '')      AS FIRMA6,
                        ISNULL(RTRIM(FIRMA7), '')      AS FIRMA7,
                        ISNULL(Godina, YEAR(GETDATE())) AS Godina,
                        ISNULL(RTRIM(KONTOKUP), '')    AS KontoKupaca,
                        ISNULL(RTRIM(KONTODOB), '')    AS KontoDobavljaca,
                        ISNULL(RTRIM(EUR_VALUTA), 'KM') AS Valuta
                    FROM Podesenja");

                // With an empty Podesenja table the defaults stay and Ucitano stays false.
                if (dt.Rows.Count > 0)
                {
                    var r = dt.Rows[0];
                    rez.Naziv           = r["FIRMA1"].ToString();
                    rez.Adresa          = r["FIRMA2"].ToString();
                    rez.Mjesto          = r["FIRMA3"].ToString();
                    rez.PDVBroj         = r["FIRMA4"].ToString();
                    rez.IDBroj          = r["FIRMA5"].ToString();
                    rez.Telefon         = r["FIRMA6"].ToString();
                    rez.Email           = r["FIRMA7"].ToString();
                    // Godina falls back to the server's current year when the column is NULL.
                    rez.Godina          = Convert.ToInt32(r["Godina"]);
                    rez.KontoKupaca     = r["KontoKupaca"].ToString();
                    rez.KontoDobavljaca = r["KontoDobavljaca"].ToString();
                    rez.Valuta          = r["Valuta"].ToString();
                    // Set last, so true means every field above was assigned from the row.
                    rez.Ucitano         = true;
                }
            }
            catch (Exception) { /* Podešenja tabela može biti nedostupna */ }
            // Never throws: any error, such as a missing Podesenja table, is swallowed and the
            // default model is returned.
            return rez;
        }

        /// <summary>
        /// Učitava podatke kompanije iz tabele Podesenja
        /// </summary>
        public (string naziv, string adresa, string pdvBroj, string idBroj) DobaviPodatkeKompanije()
        {
            // Inherits the same fallback: on failure all four values are empty strings.
            var p = DobaviObrotiaPodatke();
            return (p.Naziv, p.Adresa, p.PDVBroj, p.IDBroj);
        }
    }

    /// <summary>Model koji čuva sve podatke o firmi iz Obrotia Podesenja tabele</summary>
    public class ObrotiaPodaci
    {
        /// <summary>
        /// True only after a Podesenja row has been read into the other properties.
        /// </summary>
        public bool   Ucitano          { get; set; }
        public string Naziv            { get; set; } = "";
        public string Adresa           { get; set; } = "";
        public string Mjesto           { get; set; } = "";
        public string PDVBroj          { get; set; } = "";
        public string IDBroj           { get; set; } = "";
        public string Telefon          { get; set; } = "";
        public string Email            { get; set; } = "";
        /// <summary>
        /// Defaults to the year at the moment the object is created, which is also what the
        /// database query falls back to.
        /// </summary>
        public int    Godina           { get; set; } = DateTime.Now.Year;
        public string KontoKupaca      { get; set; } = "";
        public string KontoDobavljaca  { get; set; } = "";
        /// <summary>
        /// Matches the fallback used in the query when EUR_VALUTA is NULL.
        /// </summary>
        public string Valuta           { get; set; } = "KM";
    }
}
