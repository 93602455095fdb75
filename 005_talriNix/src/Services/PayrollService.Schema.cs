/*
 * Supplies the payroll database schema as an ordered sequence of T-SQL batches that can be rerun
 * safely against a new or an existing database. Tables are created only when OBJECT_ID finds none,
 * and columns are added only when COL_LENGTH finds none, so a fresh database and an older one end
 * up with the same columns. Later batches depend on earlier ones: the backfill batch reads a
 * column the second batch may have just added, and the seed batch fills tables created in the
 * fifth. No FOREIGN KEY constraints are declared, so the database does not check id columns such
 * as RadnikID or ObracunStavkaID.
 */
using System.Collections.Generic;

namespace talriNix.Services
{
    public sealed partial class PayrollService
    {
        /// <summary>
        /// Returns the batches lazily through yield, so each string is produced only when the
        /// caller's loop asks for the next one, and EnsureSchemaAsync runs them in this order on
        /// one connection. The split into separate strings matters because SQL Server compiles a
        /// whole batch before running it. A statement naming a column that an ALTER earlier in the
        /// same batch adds would fail to compile on a database lacking that column. Such statements
        /// therefore sit in a later batch or inside EXEC.
        /// </summary>
        private static IEnumerable<string> SchemaBatches()
        {
            // Creates dbo.PlateFirma, dbo.PlateEntitet, dbo.PlateDoprinosi and dbo.PlatePorezi.
            // PlateFirma.FirmaID has no IDENTITY, so whoever inserts a row must supply its key,
            // unlike the IDENTITY keys of the other three tables. JIB, Adresa and SifraDjelatnosti
            // appear both in CREATE TABLE and in ALTERs: on a new table the COL_LENGTH checks find
            // them and skip, while an older table gains them. MinuliRadStopaGodisnje and
            // MinuliRadAutomatski exist only through ALTER. Because they are NOT NULL, each
            // carries a named default, which SQL Server also writes into rows already in the
            // table.
            yield return @"
IF OBJECT_ID('dbo.PlateFirma') IS NULL CREATE TABLE dbo.PlateFirma(
 FirmaID int NOT NULL PRIMARY KEY, Naziv nvarchar(120) NOT NULL, BazaPrefix nvarchar(40) NULL,
 EntitetID int NOT NULL DEFAULT 1, JIB nvarchar(20) NULL, Adresa nvarchar(200) NULL, SifraDjelatnosti nvarchar(20) NULL, DatumKreiranja datetime NOT NULL DEFAULT GETDATE());
IF COL_LENGTH('dbo.PlateFirma','JIB') IS NULL ALTER TABLE dbo.PlateFirma ADD JIB nvarchar(20) NULL;
IF COL_LENGTH('dbo.PlateFirma','Adresa') IS NULL ALTER TABLE dbo.PlateFirma ADD Adresa nvarchar(200) NULL;
IF COL_LENGTH('dbo.PlateFirma','SifraDjelatnosti') IS NULL ALTER TABLE dbo.PlateFirma ADD SifraDjelatnosti nvarchar(20) NULL;
IF COL_LENGTH('dbo.PlateFirma','MinuliRadStopaGodisnje') IS NULL ALTER TABLE dbo.PlateFirma ADD MinuliRadStopaGodisnje decimal(7,3) NOT NULL CONSTRAINT DF_PlateFirma_MinuliStopa DEFAULT 0.4;
IF COL_LENGTH('dbo.PlateFirma','MinuliRadAutomatski') IS NULL ALTER TABLE dbo.PlateFirma ADD MinuliRadAutomatski bit NOT NULL CONSTRAINT DF_PlateFirma_MinuliAuto DEFAULT 1;
IF OBJECT_ID('dbo.PlateEntitet') IS NULL CREATE TABLE dbo.PlateEntitet(
 ID int IDENTITY(1,1) PRIMARY KEY, Naziv nvarchar(80) NOT NULL, Oznaka nvarchar(10) NOT NULL,
 MinuliRadStopaGodisnje decimal(7,3) NOT NULL DEFAULT 0.4);
IF OBJECT_ID('dbo.PlateDoprinosi') IS NULL CREATE TABLE dbo.PlateDoprinosi(
 ID int IDENTITY(1,1) PRIMARY KEY, EntitetID int NOT NULL, Naziv nvarchar(100) NOT NULL,
 Procenat decimal(8,3) NOT NULL, Tip nvarchar(20) NOT NULL, AktivnaOd date NOT NULL, AktivnaDo date NULL);
IF OBJECT_ID('dbo.PlatePorezi') IS NULL CREATE TABLE dbo.PlatePorezi(
 ID int IDENTITY(1,1) PRIMARY KEY, EntitetID int NOT NULL, Naziv nvarchar(100) NOT NULL,
 Procenat decimal(8,3) NOT NULL, AktivnaOd date NOT NULL, AktivnaDo date NULL);";
            // Creates dbo.PlateRadnici, dbo.PlateUgovori and dbo.PlatePorezneKartice, then brings
            // older copies up to date. Every NOT NULL column added by ALTER gets a DF_ constraint
            // with an explicit name, so existing rows receive the default and the constraint name
            // is fixed rather than system generated. Entitet on PlateRadnici is text defaulting to
            // 'FBiH', whereas PlateFirma.EntitetID is an int. RacunajMinuliAutomatski defaults to
            // 0 per row, while PlateFirma.MinuliRadAutomatski defaults to 1.
            // DatumPocetkaMinulogRada is added here as nullable and is filled only by the next
            // batch.
            yield return @"
IF OBJECT_ID('dbo.PlateRadnici') IS NULL CREATE TABLE dbo.PlateRadnici(
 ID int IDENTITY(1,1) PRIMARY KEY, FirmaID int NOT NULL, Ime nvarchar(50) NOT NULL, Prezime nvarchar(50) NOT NULL,
 JMBG nvarchar(20) NULL, DatumZaposlenja date NOT NULL, DatumPrestanka date NULL, Adresa nvarchar(120) NULL,
 Grad nvarchar(60) NULL, Opcina nvarchar(60) NULL, SifraOpcine nvarchar(10) NULL, Kanton nvarchar(60) NULL, Entitet nvarchar(10) NOT NULL DEFAULT 'FBiH',
 Banka nvarchar(100) NULL, BrojRacuna nvarchar(40) NULL, MinuliRad decimal(8,3) NOT NULL DEFAULT 0,
 NormaRadniSati int NOT NULL DEFAULT 174, LicniOdbitak decimal(19,2) NOT NULL DEFAULT 300,
 OsnovnaPlata decimal(19,2) NOT NULL DEFAULT 0, Aktivan bit NOT NULL DEFAULT 1, VrstaIsplate nvarchar(10) NOT NULL DEFAULT '1', RadniSatiUT decimal(10,2) NOT NULL DEFAULT 0, StepenUvecanja int NOT NULL DEFAULT 0, SifraRadnogMjestaUT nvarchar(30) NULL, DoprinosiPIOMIOzaUT decimal(19,2) NOT NULL DEFAULT 0, BeneficiraniStaz bit NOT NULL DEFAULT 0, DatumKreiranja datetime NOT NULL DEFAULT GETDATE());
IF COL_LENGTH('dbo.PlateRadnici','SifraOpcine') IS NULL ALTER TABLE dbo.PlateRadnici ADD SifraOpcine nvarchar(10) NULL;
IF COL_LENGTH('dbo.PlateRadnici','VrstaIsplate') IS NULL ALTER TABLE dbo.PlateRadnici ADD VrstaIsplate nvarchar(10) NOT NULL CONSTRAINT DF_PlateRad_VrstaIsplate DEFAULT '1';
IF COL_LENGTH('dbo.PlateRadnici','RadniSatiUT') IS NULL ALTER TABLE dbo.PlateRadnici ADD RadniSatiUT decimal(10,2) NOT NULL CONSTRAINT DF_PlateRad_RadniSatiUT DEFAULT 0;
IF COL_LENGTH('dbo.PlateRadnici','StepenUvecanja') IS NULL ALTER TABLE dbo.PlateRadnici ADD StepenUvecanja int NOT NULL CONSTRAINT DF_PlateRad_StepenUT DEFAULT 0;
IF COL_LENGTH('dbo.PlateRadnici','SifraRadnogMjestaUT') IS NULL ALTER TABLE dbo.PlateRadnici ADD SifraRadnogMjestaUT nvarchar(30) NULL;
IF COL_LENGTH('dbo.PlateRadnici','DoprinosiPIOMIOzaUT') IS NULL ALTER TABLE dbo.PlateRadnici ADD DoprinosiPIOMIOzaUT decimal(19,2) NOT NULL CONSTRAINT DF_PlateRad_DopUT DEFAULT 0;
IF COL_LENGTH('dbo.PlateRadnici','BeneficiraniStaz') IS NULL ALTER TABLE dbo.PlateRadnici ADD BeneficiraniStaz bit NOT NULL CONSTRAINT DF_PlateRad_Benef DEFAULT 0;
IF COL_LENGTH('dbo.PlateRadnici','RacunajMinuliAutomatski') IS NULL ALTER TABLE dbo.PlateRadnici ADD RacunajMinuliAutomatski bit NOT NULL CONSTRAINT DF_PlateRad_AutoMinuli DEFAULT 0;
IF COL_LENGTH('dbo.PlateRadnici','DatumPocetkaMinulogRada') IS NULL ALTER TABLE dbo.PlateRadnici ADD DatumPocetkaMinulogRada date NULL;
IF COL_LENGTH('dbo.PlateRadnici','DjevojackoPrezime') IS NULL ALTER TABLE dbo.PlateRadnici ADD DjevojackoPrezime nvarchar(60) NULL;
IF COL_LENGTH('dbo.PlateRadnici','DatumRodjenja') IS NULL ALTER TABLE dbo.PlateRadnici ADD DatumRodjenja date NULL;
IF COL_LENGTH('dbo.PlateRadnici','Spol') IS NULL ALTER TABLE dbo.PlateRadnici ADD Spol nchar(1) NULL;
IF COL_LENGTH('dbo.PlateRadnici','Email') IS NULL ALTER TABLE dbo.PlateRadnici ADD Email nvarchar(120) NULL;
IF COL_LENGTH('dbo.PlateRadnici','KontaktAdresa') IS NULL ALTER TABLE dbo.PlateRadnici ADD KontaktAdresa nvarchar(160) NULL;
IF COL_LENGTH('dbo.PlateRadnici','PostanskiBroj') IS NULL ALTER TABLE dbo.PlateRadnici ADD PostanskiBroj nvarchar(10) NULL;
IF COL_LENGTH('dbo.PlateRadnici','StrucnaSprema') IS NULL ALTER TABLE dbo.PlateRadnici ADD StrucnaSprema nvarchar(20) NULL;
IF COL_LENGTH('dbo.PlateRadnici','DnevnoRadnoSati') IS NULL ALTER TABLE dbo.PlateRadnici ADD DnevnoRadnoSati int NOT NULL CONSTRAINT DF_PlateRad_DnevnoSati DEFAULT 8;
IF COL_LENGTH('dbo.PlateRadnici','DnevnoRadnoMinuta') IS NULL ALTER TABLE dbo.PlateRadnici ADD DnevnoRadnoMinuta int NOT NULL CONSTRAINT DF_PlateRad_DnevnoMin DEFAULT 0;
IF COL_LENGTH('dbo.PlateRadnici','OsnovaOsiguranja') IS NULL ALTER TABLE dbo.PlateRadnici ADD OsnovaOsiguranja nvarchar(30) NULL;
IF COL_LENGTH('dbo.PlateRadnici','Zanimanje') IS NULL ALTER TABLE dbo.PlateRadnici ADD Zanimanje nvarchar(120) NULL;
IF COL_LENGTH('dbo.PlateRadnici','StrucnaSpremaRM') IS NULL ALTER TABLE dbo.PlateRadnici ADD StrucnaSpremaRM nvarchar(20) NULL;
IF COL_LENGTH('dbo.PlateRadnici','OsnovUplateDoprinosa') IS NULL ALTER TABLE dbo.PlateRadnici ADD OsnovUplateDoprinosa nvarchar(30) NULL;
IF COL_LENGTH('dbo.PlateRadnici','RanijiStazGodina') IS NULL ALTER TABLE dbo.PlateRadnici ADD RanijiStazGodina int NOT NULL CONSTRAINT DF_PlateRad_RSG DEFAULT 0;
IF COL_LENGTH('dbo.PlateRadnici','RanijiStazMjeseci') IS NULL ALTER TABLE dbo.PlateRadnici ADD RanijiStazMjeseci int NOT NULL CONSTRAINT DF_PlateRad_RSM DEFAULT 0;
IF COL_LENGTH('dbo.PlateRadnici','RanijiStazDana') IS NULL ALTER TABLE dbo.PlateRadnici ADD RanijiStazDana int NOT NULL CONSTRAINT DF_PlateRad_RSD DEFAULT 0;
IF OBJECT_ID('dbo.PlateUgovori') IS NULL CREATE TABLE dbo.PlateUgovori(
 ID int IDENTITY(1,1) PRIMARY KEY, RadnikID int NOT NULL, TipUgovora nvarchar(30) NOT NULL DEFAULT 'Neodređeno',
 TipObracuna nvarchar(20) NOT NULL DEFAULT 'Mjesecni', PlataBruto decimal(19,2) NOT NULL DEFAULT 0,
 NacinUnosaPlate nvarchar(10) NOT NULL DEFAULT 'Bruto', CiljnaNetoPlata decimal(19,2) NULL,
 SatnicaBruto decimal(19,4) NULL, DnevnicaBruto decimal(19,2) NULL, BrojSati int NOT NULL DEFAULT 174,
 BrojDana decimal(10,2) NOT NULL DEFAULT 22, MinuliRadProcenat decimal(8,3) NULL,
 DatumOd date NOT NULL, DatumDo date NULL, Napomena nvarchar(300) NULL);
IF OBJECT_ID('dbo.PlatePorezneKartice') IS NULL CREATE TABLE dbo.PlatePorezneKartice(
 ID int IDENTITY(1,1) PRIMARY KEY, RadnikID int NOT NULL, OsnovniOdbitak decimal(19,2) NOT NULL DEFAULT 3600,
 Faktor decimal(8,4) NOT NULL DEFAULT 1, BrojDjece int NOT NULL DEFAULT 0, FaktorDjeca decimal(8,4) NOT NULL DEFAULT 0,
 BrojUzdrzavanih int NOT NULL DEFAULT 0, FaktorUzdrzavani decimal(8,4) NOT NULL DEFAULT 0, DatumOd date NOT NULL, DatumDo date NULL, Napomena nvarchar(300) NULL);
IF COL_LENGTH('dbo.PlateUgovori','RadnoMjesto') IS NULL ALTER TABLE dbo.PlateUgovori ADD RadnoMjesto nvarchar(120) NULL;
IF COL_LENGTH('dbo.PlateUgovori','Napomena') IS NULL ALTER TABLE dbo.PlateUgovori ADD Napomena nvarchar(300) NULL;
IF COL_LENGTH('dbo.PlatePorezneKartice','BrojDjece') IS NULL ALTER TABLE dbo.PlatePorezneKartice ADD BrojDjece int NOT NULL CONSTRAINT DF_PlatePK_BrojDjece DEFAULT 0;
IF COL_LENGTH('dbo.PlatePorezneKartice','BrojUzdrzavanih') IS NULL ALTER TABLE dbo.PlatePorezneKartice ADD BrojUzdrzavanih int NOT NULL CONSTRAINT DF_PlatePK_BrojUzdr DEFAULT 0;";
            // Kept as its own batch so it compiles only after the previous batch has added
            // DatumPocetkaMinulogRada. It copies DatumZaposlenja into every row whose start date
            // is still NULL and leaves rows already set alone, so a rerun changes only rows that
            // hold NULL at that time. Example: a row with DatumZaposlenja set and
            // DatumPocetkaMinulogRada NULL ends with both dates equal.
            yield return @"
UPDATE dbo.PlateRadnici SET DatumPocetkaMinulogRada=DatumZaposlenja WHERE DatumPocetkaMinulogRada IS NULL;";
            // Creates dbo.PlateObracuni and dbo.PlateObracunStavke. UQ_PlateObracun allows one
            // PlateObracuni row per FirmaID, Godina and Mjesec, so inserting a second row for the
            // same company and month fails with a constraint error. The columns from TipObracuna
            // to DodaciUkupno are in the CREATE for new tables and are added by ALTER for older
            // ones. The final UPDATE is wrapped in EXEC so its column names resolve only when it
            // runs, after the ALTERs. It copies SatiRad into RedovniSati, e.g. SatiRad 160 with
            // RedovniSati 0 becomes RedovniSati 160, and every run repeats this for any row still
            // matching.
            yield return @"
IF OBJECT_ID('dbo.PlateObracuni') IS NULL CREATE TABLE dbo.PlateObracuni(
 ID int IDENTITY(1,1) PRIMARY KEY, FirmaID int NOT NULL, Godina int NOT NULL, Mjesec int NOT NULL,
 DatumObracuna datetime NOT NULL DEFAULT GETDATE(), DatumIsplate date NULL, Status nvarchar(20) NOT NULL DEFAULT 'Radna',
 FondSatiMjeseca int NOT NULL DEFAULT 174, DatumZakljucavanja datetime NULL, BrNal int NULL, BazaKnjizenja nvarchar(128) NULL,
 CONSTRAINT UQ_PlateObracun UNIQUE(FirmaID,Godina,Mjesec));
IF COL_LENGTH('dbo.PlateObracuni','DatumIsplate') IS NULL ALTER TABLE dbo.PlateObracuni ADD DatumIsplate date NULL;
IF OBJECT_ID('dbo.PlateObracunStavke') IS NULL CREATE TABLE dbo.PlateObracunStavke(
 ID int IDENTITY(1,1) PRIMARY KEY, ObracunID int NOT NULL, RadnikID int NOT NULL, TipObracuna nvarchar(20) NOT NULL DEFAULT 'Mjesecni', SatnicaBruto decimal(19,4) NULL,
 RedovniSati decimal(10,2) NOT NULL DEFAULT 0, PrekovremeniSati decimal(10,2) NOT NULL DEFAULT 0, NocniSati decimal(10,2) NOT NULL DEFAULT 0, PraznikSati decimal(10,2) NOT NULL DEFAULT 0, GodisnjiSati decimal(10,2) NOT NULL DEFAULT 0, BolovanjePoslSati decimal(10,2) NOT NULL DEFAULT 0, DodaciUkupno decimal(19,2) NOT NULL DEFAULT 0, SatiRad decimal(10,2) NOT NULL DEFAULT 0,
 BrutoPlataBaza decimal(19,2) NOT NULL DEFAULT 0, MinuliRadProc decimal(8,3) NOT NULL DEFAULT 0,
 MinuliRadIznos decimal(19,2) NOT NULL DEFAULT 0, Bruto decimal(19,2) NOT NULL DEFAULT 0,
 PIOradnik decimal(19,2) NOT NULL DEFAULT 0, ZdravstvoRadnik decimal(19,2) NOT NULL DEFAULT 0,
 NezaposlenostRadnik decimal(19,2) NOT NULL DEFAULT 0, DoprinosiRadnik decimal(19,2) NOT NULL DEFAULT 0,
 LicniOdbitak decimal(19,2) NOT NULL DEFAULT 0, PoreznaOsnovica decimal(19,2) NOT NULL DEFAULT 0,
 Porez decimal(19,2) NOT NULL DEFAULT 0, Neto decimal(19,2) NOT NULL DEFAULT 0,
 PIOPoslodavac decimal(19,2) NOT NULL DEFAULT 0, ZdravstvoPoslodavac decimal(19,2) NOT NULL DEFAULT 0,
 NezaposlenostPoslodavac decimal(19,2) NOT NULL DEFAULT 0, DoprinosiPoslodavac decimal(19,2) NOT NULL DEFAULT 0,
 UkupniTrosak decimal(19,2) NOT NULL DEFAULT 0);
IF COL_LENGTH('dbo.PlateObracunStavke','TipObracuna') IS NULL ALTER TABLE dbo.PlateObracunStavke ADD TipObracuna nvarchar(20) NOT NULL CONSTRAINT DF_POS_Tip DEFAULT 'Mjesecni';
IF COL_LENGTH('dbo.PlateObracunStavke','SatnicaBruto') IS NULL ALTER TABLE dbo.PlateObracunStavke ADD SatnicaBruto decimal(19,4) NULL;
IF COL_LENGTH('dbo.PlateObracunStavke','RedovniSati') IS NULL ALTER TABLE dbo.PlateObracunStavke ADD RedovniSati decimal(10,2) NOT NULL CONSTRAINT DF_POS_Red DEFAULT 0;
IF COL_LENGTH('dbo.PlateObracunStavke','PrekovremeniSati') IS NULL ALTER TABLE dbo.PlateObracunStavke ADD PrekovremeniSati decimal(10,2) NOT NULL CONSTRAINT DF_POS_Pre DEFAULT 0;
IF COL_LENGTH('dbo.PlateObracunStavke','NocniSati') IS NULL ALTER TABLE dbo.PlateObracunStavke ADD NocniSati decimal(10,2) NOT NULL CONSTRAINT DF_POS_Noc DEFAULT 0;
IF COL_LENGTH('dbo.PlateObracunStavke','PraznikSati') IS NULL ALTER TABLE dbo.PlateObracunStavke ADD PraznikSati decimal(10,2) NOT NULL CONSTRAINT DF_POS_Pra DEFAULT 0;
IF COL_LENGTH('dbo.PlateObracunStavke','GodisnjiSati') IS NULL ALTER TABLE dbo.PlateObracunStavke ADD GodisnjiSati decimal(10,2) NOT NULL CONSTRAINT DF_POS_God DEFAULT 0;
IF COL_LENGTH('dbo.PlateObracunStavke','BolovanjePoslSati') IS NULL ALTER TABLE dbo.PlateObracunStavke ADD BolovanjePoslSati decimal(10,2) NOT NULL CONSTRAINT DF_POS_Bol DEFAULT 0;
IF COL_LENGTH('dbo.PlateObracunStavke','DodaciUkupno') IS NULL ALTER TABLE dbo.PlateObracunStavke ADD DodaciUkupno decimal(19,2) NOT NULL CONSTRAINT DF_POS_Dod DEFAULT 0;
IF COL_LENGTH('dbo.PlateObracunStavke','RedovniSati') IS NOT NULL AND COL_LENGTH('dbo.PlateObracunStavke','SatiRad') IS NOT NULL EXEC(N'UPDATE dbo.PlateObracunStavke SET RedovniSati=SatiRad WHERE RedovniSati=0 AND SatiRad<>0');";
            // Creates the tables from dbo.PlateVrstePrihoda to dbo.PlateObracunObustave.
            // PlateObracunStavkePrihodi and PlateObracunObustave point back to a
            // PlateObracunStavke row through ObracunStavkaID. PlateKontaGK has no surrogate key,
            // and its primary key (FirmaID,Vrsta) allows one KontoMD/KontoPOT pair per company and
            // Vrsta. The PlateVirmani ALTER adds AutorID and Razina in one statement, both
            // defaulting to 0, when AutorID is missing. This batch must run before the seed batch,
            // which inserts into PlateVrstePrihoda and PlateObustavVrste and leaves Koeficijent,
            // Teret and the other added flags to their defaults.
            yield return @"
IF OBJECT_ID('dbo.PlateVrstePrihoda') IS NULL CREATE TABLE dbo.PlateVrstePrihoda(
 ID int IDENTITY(1,1) PRIMARY KEY, EntitetID int NOT NULL DEFAULT 0, Naziv nvarchar(100) NOT NULL,
 Oporezivo bit NOT NULL DEFAULT 1, UlaziUBruto bit NOT NULL DEFAULT 1, Aktivan bit NOT NULL DEFAULT 1);
IF COL_LENGTH('dbo.PlateVrstePrihoda','Sifra') IS NULL ALTER TABLE dbo.PlateVrstePrihoda ADD Sifra nvarchar(20) NULL;
IF COL_LENGTH('dbo.PlateVrstePrihoda','Koeficijent') IS NULL ALTER TABLE dbo.PlateVrstePrihoda ADD Koeficijent decimal(8,3) NOT NULL CONSTRAINT DF_PlateVP_Koef DEFAULT 1;
IF COL_LENGTH('dbo.PlateVrstePrihoda','Teret') IS NULL ALTER TABLE dbo.PlateVrstePrihoda ADD Teret nchar(1) NOT NULL CONSTRAINT DF_PlateVP_Teret DEFAULT 'F';
IF COL_LENGTH('dbo.PlateVrstePrihoda','UlaziUOsnovicuDoprinosa') IS NULL ALTER TABLE dbo.PlateVrstePrihoda ADD UlaziUOsnovicuDoprinosa bit NOT NULL CONSTRAINT DF_PlateVP_Dopr DEFAULT 1;
IF COL_LENGTH('dbo.PlateVrstePrihoda','UlaziUMinuliRad') IS NULL ALTER TABLE dbo.PlateVrstePrihoda ADD UlaziUMinuliRad bit NOT NULL CONSTRAINT DF_PlateVP_Minuli DEFAULT 1;
IF COL_LENGTH('dbo.PlateVrstePrihoda','UlaziUFondSati') IS NULL ALTER TABLE dbo.PlateVrstePrihoda ADD UlaziUFondSati bit NOT NULL CONSTRAINT DF_PlateVP_Fond DEFAULT 1;
IF OBJECT_ID('dbo.PlateObracunStavkePrihodi') IS NULL CREATE TABLE dbo.PlateObracunStavkePrihodi(
 ID int IDENTITY(1,1) PRIMARY KEY, ObracunStavkaID int NOT NULL, VrstaPrihodaID int NOT NULL, Iznos decimal(19,2) NOT NULL DEFAULT 0, Opis nvarchar(200) NULL);
IF COL_LENGTH('dbo.PlateObracunStavkePrihodi','Opis') IS NULL ALTER TABLE dbo.PlateObracunStavkePrihodi ADD Opis nvarchar(200) NULL;
IF OBJECT_ID('dbo.PlateKontaGK') IS NULL CREATE TABLE dbo.PlateKontaGK(
 FirmaID int NOT NULL, Vrsta nvarchar(50) NOT NULL, KontoMD nvarchar(9) NOT NULL, KontoPOT nvarchar(9) NOT NULL,
 CONSTRAINT PK_PlateKontaGK PRIMARY KEY(FirmaID,Vrsta));
IF OBJECT_ID('dbo.PlateVirmani') IS NULL CREATE TABLE dbo.PlateVirmani(
 ID int IDENTITY(1,1) PRIMARY KEY, FirmaID int NOT NULL, ObracunID int NOT NULL, TipUplate nvarchar(30) NOT NULL,
 RedBr int NOT NULL, Platilac nvarchar(120) NULL, BrojRacunaPlatilac nvarchar(40) NULL, Primatelj nvarchar(120) NULL, BrojRacunaPrimatelj nvarchar(40) NULL, SvrhaDoznake nvarchar(200) NULL,
 PozivNaBroj nvarchar(80) NULL, Iznos decimal(19,2) NOT NULL DEFAULT 0, DatumUplate date NULL, Status nvarchar(20) NOT NULL DEFAULT 'Nova', Napomena nvarchar(300) NULL);
IF COL_LENGTH('dbo.PlateVirmani','Platilac') IS NULL ALTER TABLE dbo.PlateVirmani ADD Platilac nvarchar(120) NULL;
IF COL_LENGTH('dbo.PlateVirmani','BrojRacunaPlatilac') IS NULL ALTER TABLE dbo.PlateVirmani ADD BrojRacunaPlatilac nvarchar(40) NULL;
IF COL_LENGTH('dbo.PlateVirmani','Napomena') IS NULL ALTER TABLE dbo.PlateVirmani ADD Napomena nvarchar(300) NULL;
IF COL_LENGTH('dbo.PlateVirmani','AutorID') IS NULL ALTER TABLE dbo.PlateVirmani ADD AutorID int NOT NULL CONSTRAINT DF_PlateVir_Autor DEFAULT 0, Razina int NOT NULL CONSTRAINT DF_PlateVir_Razina DEFAULT 0;
IF OBJECT_ID('dbo.PlateVirmanPrimatelji') IS NULL CREATE TABLE dbo.PlateVirmanPrimatelji(
 ID int IDENTITY(1,1) PRIMARY KEY, FirmaID int NOT NULL, OpcijaNaziv nvarchar(100) NULL, TipDoprinosa nvarchar(30) NOT NULL,
 Naziv nvarchar(150) NULL, BrojRacuna nvarchar(40) NULL, SifraPrihoda nvarchar(30) NULL, BudzetskaOrg nvarchar(40) NULL,
 PozivNaBroj nvarchar(80) NULL, VrstaUplate nvarchar(20) NULL, Aktivan bit NOT NULL DEFAULT 1);
IF OBJECT_ID('dbo.PlateObustavVrste') IS NULL CREATE TABLE dbo.PlateObustavVrste(
 ID int IDENTITY(1,1) PRIMARY KEY, Naziv nvarchar(100) NOT NULL, Sifra nvarchar(30) NULL, KontoPOT nvarchar(9) NULL,
 Prioritet int NOT NULL DEFAULT 100, MaxProcenatNeto decimal(8,2) NULL, Aktivan bit NOT NULL DEFAULT 1);
IF OBJECT_ID('dbo.PlateRadnikObustave') IS NULL CREATE TABLE dbo.PlateRadnikObustave(
 ID int IDENTITY(1,1) PRIMARY KEY, FirmaID int NOT NULL, RadnikID int NOT NULL, VrstaID int NULL, Naziv nvarchar(120) NOT NULL,
 Iznos decimal(19,2) NOT NULL DEFAULT 0, Primatelj nvarchar(120) NULL, BrojRacuna nvarchar(40) NULL,
 DatumOd date NOT NULL, DatumDo date NULL, Napomena nvarchar(300) NULL, Aktivan bit NOT NULL DEFAULT 1);
IF OBJECT_ID('dbo.PlateObracunObustave') IS NULL CREATE TABLE dbo.PlateObracunObustave(
 ID int IDENTITY(1,1) PRIMARY KEY, ObracunStavkaID int NOT NULL, VrstaID int NULL, Naziv nvarchar(120) NOT NULL,
 Iznos decimal(19,2) NOT NULL DEFAULT 0, Primatelj nvarchar(120) NULL, BrojRacuna nvarchar(40) NULL, Napomena nvarchar(300) NULL);";
            // Seeds reference data. The first block runs only while dbo.PlateEntitet is empty. It
            // inserts the three entities, reads the FBiH row's ID into @f, and attaches all six
            // contribution rates and the single tax rate to that entity alone, so RS and BD get no
            // rates here. Because of that one guard, a database whose entity table already has
            // rows receives none of those rates and none of the first six income kinds. Later
            // income kinds are guarded one by one on Naziv, so renaming such a row makes the next
            // run insert it again. Deduction kinds are seeded only while PlateObustavVrste is
            // empty.
            yield return @"
IF NOT EXISTS(SELECT 1 FROM dbo.PlateEntitet) BEGIN
 INSERT dbo.PlateEntitet(Naziv,Oznaka,MinuliRadStopaGodisnje) VALUES
 (N'Federacija BiH','FBiH',0.4),(N'Republika Srpska','RS',0.3),(N'Brčko Distrikt','BD',0.4);
 DECLARE @f int=(SELECT ID FROM dbo.PlateEntitet WHERE Oznaka='FBiH');
 INSERT dbo.PlateDoprinosi(EntitetID,Naziv,Procenat,Tip,AktivnaOd) VALUES
 (@f,N'PIO/MIO radnik',17,'Radnik','2024-01-01'),(@f,N'Zdravstvo radnik',12.5,'Radnik','2024-01-01'),(@f,N'Nezaposlenost radnik',1.5,'Radnik','2024-01-01'),
 (@f,N'PIO/MIO poslodavac',6,'Poslodavac','2024-01-01'),(@f,N'Zdravstvo poslodavac',4,'Poslodavac','2024-01-01'),(@f,N'Nezaposlenost poslodavac',0.5,'Poslodavac','2024-01-01');
 INSERT dbo.PlatePorezi(EntitetID,Naziv,Procenat,AktivnaOd) VALUES(@f,N'Porez na dohodak FBiH',10,'2024-01-01');
 INSERT dbo.PlateVrstePrihoda(EntitetID,Naziv,Oporezivo,UlaziUBruto) VALUES
 (0,N'Topli obrok',0,0),(0,N'Prevoz na posao',0,0),(0,N'Regres',0,0),(0,N'Stimulacija / bonus',1,1),(0,N'Prekovremeni rad',1,1),(0,N'Noćni rad',1,1);
END;
IF NOT EXISTS(SELECT 1 FROM dbo.PlateVrstePrihoda WHERE Naziv=N'Rad na praznik') INSERT dbo.PlateVrstePrihoda(EntitetID,Naziv,Oporezivo,UlaziUBruto,Aktivan) VALUES(0,N'Rad na praznik',1,1,1);
IF NOT EXISTS(SELECT 1 FROM dbo.PlateVrstePrihoda WHERE Naziv=N'Bolovanje (posl.)') INSERT dbo.PlateVrstePrihoda(EntitetID,Naziv,Oporezivo,UlaziUBruto,Aktivan) VALUES(0,N'Bolovanje (posl.)',1,1,1);
IF NOT EXISTS(SELECT 1 FROM dbo.PlateVrstePrihoda WHERE Naziv=N'Bolovanje (fond)') INSERT dbo.PlateVrstePrihoda(EntitetID,Naziv,Oporezivo,UlaziUBruto,Aktivan) VALUES(0,N'Bolovanje (fond)',1,0,1);
IF NOT EXISTS(SELECT 1 FROM dbo.PlateVrstePrihoda WHERE Naziv=N'Godišnji odmor') INSERT dbo.PlateVrstePrihoda(EntitetID,Naziv,Oporezivo,UlaziUBruto,Aktivan) VALUES(0,N'Godišnji odmor',1,1,1);
IF NOT EXISTS(SELECT 1 FROM dbo.PlateVrstePrihoda WHERE Naziv=N'Plaćeno odsustvo') INSERT dbo.PlateVrstePrihoda(EntitetID,Naziv,Oporezivo,UlaziUBruto,Aktivan) VALUES(0,N'Plaćeno odsustvo',1,1,1);
IF NOT EXISTS(SELECT 1 FROM dbo.PlateVrstePrihoda WHERE Naziv=N'Jubilarna nagrada') INSERT dbo.PlateVrstePrihoda(EntitetID,Naziv,Oporezivo,UlaziUBruto,Aktivan) VALUES(0,N'Jubilarna nagrada',0,0,1);
IF NOT EXISTS(SELECT 1 FROM dbo.PlateVrstePrihoda WHERE Naziv=N'Otpremnina') INSERT dbo.PlateVrstePrihoda(EntitetID,Naziv,Oporezivo,UlaziUBruto,Aktivan) VALUES(0,N'Otpremnina',0,0,1);
IF NOT EXISTS(SELECT 1 FROM dbo.PlateVrstePrihoda WHERE Naziv=N'Neto dodatak') INSERT dbo.PlateVrstePrihoda(EntitetID,Naziv,Oporezivo,UlaziUBruto,Aktivan) VALUES(0,N'Neto dodatak',0,0,1);
IF NOT EXISTS(SELECT 1 FROM dbo.PlateObustavVrste) BEGIN
 INSERT dbo.PlateObustavVrste(Naziv,Sifra,KontoPOT,Prioritet,MaxProcenatNeto,Aktivan) VALUES
 (N'Alimentacija','ALIM','4551',1,50,1),(N'Ovrha / izvršenje','OVR','4552',2,50,1),(N'Administrativna zabrana','AZ','4553',3,50,1),
 (N'Kredit','KREDIT','4554',10,50,1),(N'Sindikat','SIND','4555',20,50,1),(N'Ostalo','OST','4559',100,50,1);
END;
";
        }
    }
}
