/*
 * Stores and loads company print settings in the single-row table dbo.talriNix_FirmaStampa: a top
 * and a bottom letterhead image, each with its layout values, plus customer and supplier payment
 * terms in days. It also loads and saves company details kept in dbo.Podesenja and in the partner
 * row TIP 'F', SIFRA 0 of dbo.Komitenti. Every public load or save first runs EnsureSql, so the
 * table and its row with ID 1 exist before any SELECT or UPDATE. LoadSettingsAsync reads the print
 * row, then the company fields, then fills a blank JIB or PDV number from the partner row.
 * SaveSettingsAsync writes everything in one transaction after checking text lengths against the
 * live column sizes. LoadAsync and SaveAsync touch only the top image.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Data.Common;
using talriNix.Data;

namespace talriNix.Services;
public sealed class CompanyMemorandumService {
    /// <summary>
    /// Null selects the session-based connection in OpenConnection; a non-null value is used as a
    /// literal SqlClient connection string.
    /// </summary>
    private readonly string? connectionString;
    public CompanyMemorandumService(string? connectionString=null){this.connectionString=connectionString;}
    /// <summary>
    /// Returns a new, unopened connection on each call, so every caller opens and disposes its own.
    /// With no connection string, it is built from AppSession.Config and AppSession.Firma.Baza as
    /// they stand at the moment of the call.
    /// </summary>
    private SqlConnection OpenConnection()=>connectionString==null?DbConnectionFactory.Create(AppSession.Config,AppSession.Firma.Baza):new SqlConnection(connectionString);
    /// <summary>
    /// Idempotent batch that can run before every read and write. CHECK(ID=1) allows only one row.
    /// Any column missing from an older table is added, and NOT NULL columns get a DEFAULT so
    /// existing rows receive a value. varbinary columns shorter than max are widened (type 165,
    /// max_length -1 meaning max). A name column holding fewer than 520 bytes, i.e. fewer than 260
    /// nvarchar characters, is widened to 260. Finally row 1 is inserted, so later UPDATE ... WHERE
    /// ID=1 statements always have a target.
    /// </summary>
    private const string EnsureSql=@"
IF OBJECT_ID('dbo.talriNix_FirmaStampa') IS NULL
BEGIN
    CREATE TABLE dbo.talriNix_FirmaStampa(
        ID int NOT NULL PRIMARY KEY CHECK(ID=1),
        Memorandum varbinary(max) NULL,
        MemorandumNaziv nvarchar(260) NULL,
        KoristiMemorandum bit NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_Koristi DEFAULT(1),
        MemorandumVisina int NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_Visina DEFAULT(220),
        MemorandumNacin int NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_Nacin DEFAULT(1),
        MemorandumSirinaPct int NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_Sirina DEFAULT(95),
        MemorandumZadrziProporcije bit NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_Prop DEFAULT(1),
        MemorandumMarginaL int NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_ML DEFAULT(0),
        MemorandumMarginaR int NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_MR DEFAULT(0),
        MemorandumDolje varbinary(max) NULL,
        MemorandumDoljeNaziv nvarchar(260) NULL,
        KoristiMemorandumDolje bit NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_KoristiDolje DEFAULT(0),
        MemorandumDoljeVisina int NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_VisinaDolje DEFAULT(180),
        MemorandumDoljeNacin int NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_NacinDolje DEFAULT(1),
        MemorandumDoljeSirinaPct int NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_SirinaDolje DEFAULT(95),
        MemorandumDoljeZadrziProporcije bit NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_PropDolje DEFAULT(1),
        MemorandumDoljeMarginaL int NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_MLDolje DEFAULT(0),
        MemorandumDoljeMarginaR int NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_MRDolje DEFAULT(0),
        RokKupciDana int NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_RokKupci DEFAULT(30),
        RokDobavljaciDana int NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_RokDob DEFAULT(30)
    );
END;
IF COL_LENGTH('dbo.talriNix_FirmaStampa','Memorandum') IS NULL
    ALTER TABLE dbo.talriNix_FirmaStampa ADD Memorandum varbinary(max) NULL;
IF COL_LENGTH('dbo.talriNix_FirmaStampa','MemorandumNaziv') IS NULL
    ALTER TABLE dbo.talriNix_FirmaStampa ADD MemorandumNaziv nvarchar(260) NULL;
IF COL_LENGTH('dbo.talriNix_FirmaStampa','KoristiMemorandum') IS NULL
    ALTER TABLE dbo.talriNix_FirmaStampa ADD KoristiMemorandum bit NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_Koristi2 DEFAULT(1);
IF COL_LENGTH('dbo.talriNix_FirmaStampa','MemorandumVisina') IS NULL
    ALTER TABLE dbo.talriNix_FirmaStampa ADD MemorandumVisina int NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_Visina2 DEFAULT(220);
IF COL_LENGTH('dbo.talriNix_FirmaStampa','MemorandumNacin') IS NULL
    ALTER TABLE dbo.talriNix_FirmaStampa ADD MemorandumNacin int NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_Nacin2 DEFAULT(1);
IF COL_LENGTH('dbo.talriNix_FirmaStampa','MemorandumSirinaPct') IS NULL
    ALTER TABLE dbo.talriNix_FirmaStampa ADD MemorandumSirinaPct int NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_Sirina2 DEFAULT(95);
IF COL_LENGTH('dbo.talriNix_FirmaStampa','MemorandumZadrziProporcije') IS NULL
    ALTER TABLE dbo.talriNix_FirmaStampa ADD MemorandumZadrziProporcije bit NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_Prop2 DEFAULT(1);
IF COL_LENGTH('dbo.talriNix_FirmaStampa','MemorandumMarginaL') IS NULL
    ALTER TABLE dbo.talriNix_FirmaStampa ADD MemorandumMarginaL int NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_ML2 DEFAULT(0);
IF COL_LENGTH('dbo.talriNix_FirmaStampa','MemorandumMarginaR') IS NULL
    ALTER TABLE dbo.talriNix_FirmaStampa ADD MemorandumMarginaR int NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_MR2 DEFAULT(0);
IF COL_LENGTH('dbo.talriNix_FirmaStampa','MemorandumDolje') IS NULL
    ALTER TABLE dbo.talriNix_FirmaStampa ADD MemorandumDolje varbinary(max) NULL;
IF COL_LENGTH('dbo.talriNix_FirmaStampa','MemorandumDoljeNaziv') IS NULL
    ALTER TABLE dbo.talriNix_FirmaStampa ADD MemorandumDoljeNaziv nvarchar(260) NULL;
IF COL_LENGTH('dbo.talriNix_FirmaStampa','KoristiMemorandumDolje') IS NULL
    ALTER TABLE dbo.talriNix_FirmaStampa ADD KoristiMemorandumDolje bit NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_KoristiDolje2 DEFAULT(0);
IF COL_LENGTH('dbo.talriNix_FirmaStampa','MemorandumDoljeVisina') IS NULL
    ALTER TABLE dbo.talriNix_FirmaStampa ADD MemorandumDoljeVisina int NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_VisinaDolje2 DEFAULT(180);
IF COL_LENGTH('dbo.talriNix_FirmaStampa','MemorandumDoljeNacin') IS NULL
    ALTER TABLE dbo.talriNix_FirmaStampa ADD MemorandumDoljeNacin int NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_NacinDolje2 DEFAULT(1);
IF COL_LENGTH('dbo.talriNix_FirmaStampa','MemorandumDoljeSirinaPct') IS NULL
    ALTER TABLE dbo.talriNix_FirmaStampa ADD MemorandumDoljeSirinaPct int NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_SirinaDolje2 DEFAULT(95);
IF COL_LENGTH('dbo.talriNix_FirmaStampa','MemorandumDoljeZadrziProporcije') IS NULL
    ALTER TABLE dbo.talriNix_FirmaStampa ADD MemorandumDoljeZadrziProporcije bit NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_PropDolje2 DEFAULT(1);
IF COL_LENGTH('dbo.talriNix_FirmaStampa','MemorandumDoljeMarginaL') IS NULL
    ALTER TABLE dbo.talriNix_FirmaStampa ADD MemorandumDoljeMarginaL int NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_MLDolje2 DEFAULT(0);
IF COL_LENGTH('dbo.talriNix_FirmaStampa','MemorandumDoljeMarginaR') IS NULL
    ALTER TABLE dbo.talriNix_FirmaStampa ADD MemorandumDoljeMarginaR int NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_MRDolje2 DEFAULT(0);
IF COL_LENGTH('dbo.talriNix_FirmaStampa','RokKupciDana') IS NULL
    ALTER TABLE dbo.talriNix_FirmaStampa ADD RokKupciDana int NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_RokKupci2 DEFAULT(30);
IF COL_LENGTH('dbo.talriNix_FirmaStampa','RokDobavljaciDana') IS NULL
    ALTER TABLE dbo.talriNix_FirmaStampa ADD RokDobavljaciDana int NOT NULL CONSTRAINT DF_talriNix_FirmaStampa_RokDob2 DEFAULT(30);
IF EXISTS(SELECT 1 FROM sys.columns WHERE object_id=OBJECT_ID('dbo.talriNix_FirmaStampa') AND name='Memorandum' AND system_type_id=165 AND max_length<>-1)
    ALTER TABLE dbo.talriNix_FirmaStampa ALTER COLUMN Memorandum varbinary(max) NULL;
IF EXISTS(SELECT 1 FROM sys.columns WHERE object_id=OBJECT_ID('dbo.talriNix_FirmaStampa') AND name='MemorandumDolje' AND system_type_id=165 AND max_length<>-1)
    ALTER TABLE dbo.talriNix_FirmaStampa ALTER COLUMN MemorandumDolje varbinary(max) NULL;
IF EXISTS(SELECT 1 FROM sys.columns WHERE object_id=OBJECT_ID('dbo.talriNix_FirmaStampa') AND name='MemorandumNaziv' AND max_length<>-1 AND max_length<520)
    ALTER TABLE dbo.talriNix_FirmaStampa ALTER COLUMN MemorandumNaziv nvarchar(260) NULL;
IF EXISTS(SELECT 1 FROM sys.columns WHERE object_id=OBJECT_ID('dbo.talriNix_FirmaStampa') AND name='MemorandumDoljeNaziv' AND max_length<>-1 AND max_length<520)
    ALTER TABLE dbo.talriNix_FirmaStampa ALTER COLUMN MemorandumDoljeNaziv nvarchar(260) NULL;
IF NOT EXISTS(SELECT 1 FROM dbo.talriNix_FirmaStampa WHERE ID=1)
    INSERT dbo.talriNix_FirmaStampa(ID) VALUES(1);";
    /// <summary>
    /// Opens its own short-lived connection, separate from the caller's, and runs the whole schema
    /// batch in one round trip.
    /// </summary>
    public async Task EnsureAsync(){await using var cn=OpenConnection();await cn.OpenAsync();await using var c=new SqlCommand(EnsureSql,cn);await c.ExecuteNonQueryAsync();}
    public async Task<CompanyPrintSettings> LoadSettingsAsync()
    {
        // Runs first so the SELECT below finds row 1. If no row is read, s keeps whatever values a
        // new CompanyPrintSettings starts with.
        await EnsureAsync();
        var s=new CompanyPrintSettings();
        await using var cn=OpenConnection();await cn.OpenAsync();
        // ISNULL turns NULL names into '' so GetString(1) and GetString(10) cannot throw. The
        // bottom image is wrapped as 0x, an empty binary, which the mapping below converts back to
        // null.
        await using(var c=new SqlCommand(@"SELECT Memorandum,ISNULL(MemorandumNaziv,''),KoristiMemorandum,MemorandumVisina,
MemorandumNacin,MemorandumSirinaPct,MemorandumZadrziProporcije,MemorandumMarginaL,MemorandumMarginaR,
ISNULL(MemorandumDolje,0x),ISNULL(MemorandumDoljeNaziv,''),KoristiMemorandumDolje,MemorandumDoljeVisina,
MemorandumDoljeNacin,MemorandumDoljeSirinaPct,MemorandumDoljeZadrziProporcije,MemorandumDoljeMarginaL,MemorandumDoljeMarginaR,
RokKupciDana,RokDobavljaciDana FROM dbo.talriNix_FirmaStampa WHERE ID=1",cn))
        await using(var r=await c.ExecuteReaderAsync())
        if(await r.ReadAsync())
        {
            // Column ordinals follow the SELECT list exactly; adding or reordering a column means
            // renumbering every index here and in LoadSettings.
            s.Memorandum=r.IsDBNull(0)?null:(byte[])r[0];s.MemorandumNaziv=r.GetString(1);s.KoristiMemorandum=!r.IsDBNull(2)&&r.GetBoolean(2);
            // The fallback values 220, 1 and 95 equal the column defaults in EnsureSql, so a NULL
            // reads the same as a freshly created row.
            s.MemorandumVisina=r.IsDBNull(3)?220:r.GetInt32(3);s.MemorandumNacin=r.IsDBNull(4)?1:r.GetInt32(4);s.MemorandumSirinaPct=r.IsDBNull(5)?95:r.GetInt32(5);
            // Keep-proportions treats NULL as true through the short-circuit ||, matching the
            // DEFAULT(1) of that column.
            s.MemorandumZadrziProporcije=r.IsDBNull(6)||r.GetBoolean(6);s.MemorandumMarginaL=r.IsDBNull(7)?0:r.GetInt32(7);s.MemorandumMarginaR=r.IsDBNull(8)?0:r.GetInt32(8);
            // Example: a stored NULL comes back as 0x, a zero-length array, and is turned into
            // null. So the bottom image is either null or non-empty.
            var f=r.IsDBNull(9)?null:(byte[])r[9];s.MemorandumDolje=f!=null&&f.Length>0?f:null;s.MemorandumDoljeNaziv=r.GetString(10);s.KoristiMemorandumDolje=!r.IsDBNull(11)&&r.GetBoolean(11);
            s.MemorandumDoljeVisina=r.IsDBNull(12)?180:r.GetInt32(12);s.MemorandumDoljeNacin=r.IsDBNull(13)?1:r.GetInt32(13);s.MemorandumDoljeSirinaPct=r.IsDBNull(14)?95:r.GetInt32(14);
            s.MemorandumDoljeZadrziProporcije=r.IsDBNull(15)||r.GetBoolean(15);s.MemorandumDoljeMarginaL=r.IsDBNull(16)?0:r.GetInt32(16);s.MemorandumDoljeMarginaR=r.IsDBNull(17)?0:r.GetInt32(17);
            // Payment terms fall back to 30 days, the same as their column defaults.
            s.RokKupciDana=r.IsDBNull(18)?30:r.GetInt32(18);s.RokDobavljaciDana=r.IsDBNull(19)?30:r.GetInt32(19);
        }
        // Company details come from the first row of dbo.Podesenja, FIRMA1 to FIRMA10 in the order
        // assigned here. Any failure, such as a missing table or column, is swallowed so the print
        // settings are still returned. Each reader is disposed at the end of its block, before the
        // connection runs its next command.
        try{await using var c=new SqlCommand("SELECT TOP 1 FIRMA1,FIRMA2,FIRMA3,FIRMA4,FIRMA5,FIRMA6,FIRMA7,FIRMA8,FIRMA9,FIRMA10 FROM dbo.Podesenja",cn);await using var r=await c.ExecuteReaderAsync();if(await r.ReadAsync()){s.Naziv=FieldText(0,r);s.Adresa=FieldText(1,r);s.Mjesto=FieldText(2,r);s.Jib=FieldText(3,r);s.PdvBroj=FieldText(4,r);s.Telefon=FieldText(5,r);s.ZiroRacun=FieldText(6,r);s.Banka=FieldText(7,r);s.Dodatno1=FieldText(8,r);s.Dodatno2=FieldText(9,r);}}catch{}
        // Ako u Podesenjima nedostaje JIB ili PDV broj, dopunjava se iz internog partnera F/0.
        if(string.IsNullOrWhiteSpace(s.PdvBroj)||string.IsNullOrWhiteSpace(s.Jib))
        {
            // Only blank fields are filled. JIB comes from NAZ2. The PDV number comes from NAZ3,
            // or from PDVBROJ when NAZ3 is blank or "0". Example: NAZ3 '0' and PDVBROJ '123' gives
            // '123'; both '0' gives ''. This undoes the "0" that SaveSettingsAsync writes for an
            // empty PDV number.
            try{await using var c=new SqlCommand("SELECT TOP 1 ISNULL(NAZ2,''),ISNULL(NAZ3,''),ISNULL(PDVBROJ,'') FROM dbo.Komitenti WHERE TIP='F' AND SIFRA=0",cn);await using var r=await c.ExecuteReaderAsync();if(await r.ReadAsync()){if(string.IsNullOrWhiteSpace(s.Jib))s.Jib=r.GetString(0).Trim();if(string.IsNullOrWhiteSpace(s.PdvBroj)){var pdv=r.GetString(1).Trim();if(string.IsNullOrWhiteSpace(pdv)||pdv=="0")pdv=r.GetString(2).Trim();s.PdvBroj=pdv=="0"?"":pdv;}}}catch{}
        }
        return s;
    }

    /// <summary>
    /// Synchronous variant that reads only the print row. Company fields are not read from
    /// Podesenja or Komitenti and keep the values of a new CompanyPrintSettings.
    /// </summary>
    public CompanyPrintSettings LoadSettings()
    {
        var s=new CompanyPrintSettings();
        using(var cn=OpenConnection())
        {
            cn.Open();
            // Runs the schema batch on this same connection instead of through EnsureAsync, so
            // only one connection is opened.
            using(var ensure=new SqlCommand(EnsureSql,cn)) ensure.ExecuteNonQuery();
            using(var c=new SqlCommand(@"SELECT Memorandum,ISNULL(MemorandumNaziv,''),KoristiMemorandum,MemorandumVisina,
MemorandumNacin,MemorandumSirinaPct,MemorandumZadrziProporcije,MemorandumMarginaL,MemorandumMarginaR,
ISNULL(MemorandumDolje,0x),ISNULL(MemorandumDoljeNaziv,''),KoristiMemorandumDolje,MemorandumDoljeVisina,
MemorandumDoljeNacin,MemorandumDoljeSirinaPct,MemorandumDoljeZadrziProporcije,MemorandumDoljeMarginaL,MemorandumDoljeMarginaR,
RokKupciDana,RokDobavljaciDana FROM dbo.talriNix_FirmaStampa WHERE ID=1",cn))
            using(var r=c.ExecuteReader())
            if(r.Read())
            {
                // Same ordinal mapping and fallbacks as LoadSettingsAsync; the two must be changed
                // together.
                s.Memorandum=r.IsDBNull(0)?null:(byte[])r[0];s.MemorandumNaziv=r.GetString(1);s.KoristiMemorandum=!r.IsDBNull(2)&&r.GetBoolean(2);
                s.MemorandumVisina=r.IsDBNull(3)?220:r.GetInt32(3);s.MemorandumNacin=r.IsDBNull(4)?1:r.GetInt32(4);s.MemorandumSirinaPct=r.IsDBNull(5)?95:r.GetInt32(5);
                s.MemorandumZadrziProporcije=r.IsDBNull(6)||r.GetBoolean(6);s.MemorandumMarginaL=r.IsDBNull(7)?0:r.GetInt32(7);s.MemorandumMarginaR=r.IsDBNull(8)?0:r.GetInt32(8);
                // As in the async version, an empty bottom image becomes null.
                var f=r.IsDBNull(9)?null:(byte[])r[9];s.MemorandumDolje=f!=null&&f.Length>0?f:null;s.MemorandumDoljeNaziv=r.GetString(10);s.KoristiMemorandumDolje=!r.IsDBNull(11)&&r.GetBoolean(11);
                s.MemorandumDoljeVisina=r.IsDBNull(12)?180:r.GetInt32(12);s.MemorandumDoljeNacin=r.IsDBNull(13)?1:r.GetInt32(13);s.MemorandumDoljeSirinaPct=r.IsDBNull(14)?95:r.GetInt32(14);
                s.MemorandumDoljeZadrziProporcije=r.IsDBNull(15)||r.GetBoolean(15);s.MemorandumDoljeMarginaL=r.IsDBNull(16)?0:r.GetInt32(16);s.MemorandumDoljeMarginaR=r.IsDBNull(17)?0:r.GetInt32(17);
                s.RokKupciDana=r.IsDBNull(18)?30:r.GetInt32(18);s.RokDobavljaciDana=r.IsDBNull(19)?30:r.GetInt32(19);
            }
        }
        return s;
    }

    public async Task SaveSettingsAsync(CompanyPrintSettings s, bool saveCompanyDetails=true)
    {
        await EnsureAsync();
        await using var cn=OpenConnection();await cn.OpenAsync();
        // All updates share this transaction. The catch below rolls back and rethrows, so a
        // failure in the company section also undoes the print-row update.
        await using var tx=(SqlTransaction)await cn.BeginTransactionAsync();
        try
        {
            // Targets only row 1, which EnsureAsync just guaranteed. No INSERT path is needed
            // here.
            await using(var c=new SqlCommand(@"UPDATE dbo.talriNix_FirmaStampa SET
Memorandum=@m,MemorandumNaziv=@n,KoristiMemorandum=@k,MemorandumVisina=@v,
MemorandumNacin=@mn,MemorandumSirinaPct=@ms,MemorandumZadrziProporcije=@mp,MemorandumMarginaL=@ml,MemorandumMarginaR=@mr,
MemorandumDolje=@md,MemorandumDoljeNaziv=@nd,KoristiMemorandumDolje=@kd,MemorandumDoljeVisina=@vd,
MemorandumDoljeNacin=@dn,MemorandumDoljeSirinaPct=@ds,MemorandumDoljeZadrziProporcije=@dp,MemorandumDoljeMarginaL=@dl,MemorandumDoljeMarginaR=@dr,
RokKupciDana=@rk,RokDobavljaciDana=@rd WHERE ID=1",cn,tx))
            {
                // Size -1 sends varbinary(max), so large images are not truncated, and a null
                // image is stored as NULL. Blank names are stored as NULL, which loading turns
                // back into ''.
                c.Parameters.Add("@m",SqlDbType.VarBinary,-1).Value=(object?)s.Memorandum??DBNull.Value;c.Parameters.AddWithValue("@n",string.IsNullOrWhiteSpace(s.MemorandumNaziv)?DBNull.Value:s.MemorandumNaziv);c.Parameters.AddWithValue("@k",s.KoristiMemorandum);
                // Values are clamped rather than rejected. Example: top height 20 is saved as 40
                // and 600 as 500; mode is kept in 0..3 and width in 30..100 percent.
                c.Parameters.AddWithValue("@v",Math.Clamp(s.MemorandumVisina,40,500));c.Parameters.AddWithValue("@mn",Math.Clamp(s.MemorandumNacin,0,3));c.Parameters.AddWithValue("@ms",Math.Clamp(s.MemorandumSirinaPct,30,100));
                // Side margins are clamped to 0..120.
                c.Parameters.AddWithValue("@mp",s.MemorandumZadrziProporcije);c.Parameters.AddWithValue("@ml",Math.Clamp(s.MemorandumMarginaL,0,120));c.Parameters.AddWithValue("@mr",Math.Clamp(s.MemorandumMarginaR,0,120));
                c.Parameters.Add("@md",SqlDbType.VarBinary,-1).Value=(object?)s.MemorandumDolje??DBNull.Value;c.Parameters.AddWithValue("@nd",string.IsNullOrWhiteSpace(s.MemorandumDoljeNaziv)?DBNull.Value:s.MemorandumDoljeNaziv);c.Parameters.AddWithValue("@kd",s.KoristiMemorandumDolje);
                // The bottom height's lower bound is 35, not the 40 used for the top height.
                c.Parameters.AddWithValue("@vd",Math.Clamp(s.MemorandumDoljeVisina,35,500));c.Parameters.AddWithValue("@dn",Math.Clamp(s.MemorandumDoljeNacin,0,3));c.Parameters.AddWithValue("@ds",Math.Clamp(s.MemorandumDoljeSirinaPct,30,100));
                c.Parameters.AddWithValue("@dp",s.MemorandumDoljeZadrziProporcije);c.Parameters.AddWithValue("@dl",Math.Clamp(s.MemorandumDoljeMarginaL,0,120));c.Parameters.AddWithValue("@dr",Math.Clamp(s.MemorandumDoljeMarginaR,0,120));
                // Payment terms are clamped to 0..3650 days; a negative value is stored as 0.
                c.Parameters.AddWithValue("@rk",Math.Clamp(s.RokKupciDana,0,3650));c.Parameters.AddWithValue("@rd",Math.Clamp(s.RokDobavljaciDana,0,3650));
                await c.ExecuteNonQueryAsync();
            }
            // Podaci firme se upisuju u Podesenja i u interni partner F/0.
            if(saveCompanyDetails)
            {
                // Checks every company text against the real column sizes before any company
                // write. If a check throws, the catch rolls back the print-row update as well.
                await ValidateCompanyTextAsync(cn,tx,s);
                // The UPDATE has no WHERE clause and so changes every row of Podesenja, while
                // loading reads only TOP 1.
                await using(var c=new SqlCommand("UPDATE dbo.Podesenja SET FIRMA1=@f1,FIRMA2=@f2,FIRMA3=@f3,FIRMA4=@f4,FIRMA5=@f5,FIRMA6=@f6,FIRMA7=@f7,FIRMA8=@f8,FIRMA9=@f9,FIRMA10=@f10",cn,tx))
                {
                    // Array order equals FIRMA1..FIRMA10 and the order in which LoadSettingsAsync
                    // reads those columns.
                    var f=new[]{s.Naziv,s.Adresa,s.Mjesto,s.Jib,s.PdvBroj,s.Telefon,s.ZiroRacun,s.Banka,s.Dodatno1,s.Dodatno2};
                    // Null fields are written as empty strings, not NULL.
                    for(int i=0;i<10;i++)c.Parameters.AddWithValue("@f"+(i+1),f[i]??"");
                    await c.ExecuteNonQueryAsync();
                }
                // Adds type 'F' to TipKomitenta when that table exists and lacks it, then inserts
                // partner F/0 if absent or updates it otherwise. The field mapping is the same in
                // both branches.
                await using(var c=new SqlCommand(@"
IF OBJECT_ID('dbo.TipKomitenta') IS NOT NULL AND NOT EXISTS(SELECT 1 FROM dbo.TipKomitenta WHERE TIP='F')
    INSERT dbo.TipKomitenta(TIP,OPIS,KOMITENTZAKUF,OBJEKATZAKUF) VALUES('F',N'Analitika za interne Fakture','Y','N');
IF NOT EXISTS(SELECT 1 FROM dbo.Komitenti WHERE TIP='F' AND SIFRA=0)
    INSERT dbo.Komitenti(TIP,SIFRA,NAZ1,NAZ2,NAZ3,NAZ4,POSTA,NAZ5,NAZ6,NAZ7,konto,SIFOPST,PDVBROJ,PDV,SYNC)
    VALUES('F',0,@naziv,@jib,@pdv,@adresa,@mjesto,@telefon,@ziro,@banka,'0',0,@pdvdb,0,0);
ELSE
    UPDATE dbo.Komitenti SET NAZ1=@naziv,NAZ2=@jib,NAZ3=@pdv,NAZ4=@adresa,POSTA=@mjesto,
        NAZ5=@telefon,NAZ6=@ziro,NAZ7=@banka,PDVBROJ=@pdvdb
    WHERE TIP='F' AND SIFRA=0;",cn,tx))
                {
                    c.Parameters.AddWithValue("@naziv",s.Naziv??"");c.Parameters.AddWithValue("@jib",s.Jib??"");c.Parameters.AddWithValue("@pdv",s.PdvBroj??"");
                    // PDVBROJ gets "0" for a blank PDV number and the trimmed value otherwise;
                    // NAZ3 gets the untrimmed value.
                    c.Parameters.AddWithValue("@pdvdb",string.IsNullOrWhiteSpace(s.PdvBroj)?"0":s.PdvBroj.Trim());c.Parameters.AddWithValue("@adresa",s.Adresa??"");
                    c.Parameters.AddWithValue("@mjesto",s.Mjesto??"");c.Parameters.AddWithValue("@telefon",s.Telefon??"");c.Parameters.AddWithValue("@ziro",s.ZiroRacun??"");c.Parameters.AddWithValue("@banka",s.Banka??"");
                    await c.ExecuteNonQueryAsync();
                }
            }
            await tx.CommitAsync();
        }
        catch{await tx.RollbackAsync();throw;}
    }

    /// <summary>
    /// Reads the character limits of the text columns of both tables and checks each value against
    /// the column it will be written to. A column missing from the limits is skipped.
    /// </summary>
    private static async Task ValidateCompanyTextAsync(SqlConnection cn, SqlTransaction tx, CompanyPrintSettings s)
    {
        // Values are paired with FIRMA columns and labels by index, so this array and labels must
        // keep the same order as the Podesenja UPDATE.
        string[] values=CompanyPrintValidation.Values(s,false);
        var settingsLimits=await LoadColumnLimitsAsync("dbo.Podesenja");
        string[] labels={"Naziv","Adresa","Mjesto","JIB","PDV broj","Telefon","Žiro račun","Banka","Dodatno 1","Dodatno 2"};
        for(int i=0;i<10;i++)if(settingsLimits.TryGetValue("FIRMA"+(i+1),out var limit))
            CompanyPrintValidation.Check(labels[i]+" (Podesenja.FIRMA"+(i+1)+")",values[i],limit);

        var partnerLimits=await LoadColumnLimitsAsync("dbo.Komitenti");
        // Each tuple is column, value, label. PDVBROJ is computed the same way as its parameter at
        // save time, so the checked value is the one actually written.
        var partnerMap=new[]{("NAZ1",s.Naziv,"Naziv"),("NAZ2",s.Jib,"JIB"),("NAZ3",s.PdvBroj,"PDV broj"),("NAZ4",s.Adresa,"Adresa"),("POSTA",s.Mjesto,"Mjesto"),("NAZ5",s.Telefon,"Telefon"),("NAZ6",s.ZiroRacun,"Žiro račun"),("NAZ7",s.Banka,"Banka"),("PDVBROJ",string.IsNullOrWhiteSpace(s.PdvBroj)?"0":s.PdvBroj.Trim(),"PDV broj")};
        foreach(var(column,value,label)in partnerMap)if(partnerLimits.TryGetValue(column,out var limit))CompanyPrintValidation.Check(label+" (Komitenti."+column+")",value,limit);

        // Local function that uses the outer cn and tx. Its command must carry tx because the
        // connection has a pending transaction.
        async Task<Dictionary<string,int>> LoadColumnLimitsAsync(string table)
        {
            // max_length is in bytes, so nvarchar and nchar are halved to characters; example:
            // nvarchar(50) has 100 bytes and reports 50. Max-length types report -1. Only
            // character-type columns are listed.
            await using var c=new SqlCommand(@"SELECT name,CASE WHEN max_length<0 THEN -1 WHEN TYPE_NAME(system_type_id) IN ('nvarchar','nchar') THEN max_length/2 ELSE max_length END FROM sys.columns
WHERE object_id=OBJECT_ID(@t) AND TYPE_NAME(system_type_id) IN ('nvarchar','nchar','varchar','char')",cn,tx);
            c.Parameters.AddWithValue("@t",table);
            // Keys ignore case, so lookups such as "FIRMA1" or "POSTA" match however the columns
            // are cased in the database.
            var limits=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
            await using var rd=await c.ExecuteReaderAsync();
            while(await rd.ReadAsync()) limits[rd.GetString(0)]=rd.GetInt32(1);
            return limits;
        }
    }
    /// <summary>
    /// Goes through the full LoadSettingsAsync, including the schema batch and the company lookups,
    /// and returns only the top image and its name.
    /// </summary>
    public async Task<(byte[]? Data,string Name)> LoadAsync(){var s=await LoadSettingsAsync();return(s.Memorandum,s.MemorandumNaziv);}
    /// <summary>
    /// Loads the full settings, replaces only the top image and name, and saves with
    /// saveCompanyDetails false so Podesenja and Komitenti stay untouched. Other print values are
    /// written back as read, after clamping. A null name becomes "", which is stored as NULL.
    /// </summary>
    public async Task SaveAsync(byte[] data,string name){var s=await LoadSettingsAsync();s.Memorandum=data;s.MemorandumNaziv=name??"";await SaveSettingsAsync(s,false);}
    /// <summary>
    /// Returns "" for NULL, otherwise the trimmed string of any column type, so non-text FIRMA
    /// columns also load.
    /// </summary>
    private static string FieldText(int i,SqlDataReader r)=>r.IsDBNull(i)?"":r.GetValue(i)?.ToString()?.Trim()??"";
}
