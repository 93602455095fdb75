/*
 * Stores and reads the fiscal settings for each object and the fiscal and refund status for each
 * document in SQL Server, and creates its three tables when they are missing. Every public method
 * except the payment-method lookup first runs OsigurajShemuAsync on its own connection, then opens
 * a new connection for its own query. No state is shared between calls beyond the connection
 * string. Settings rows are keyed by object type and code; status and refund rows are also keyed
 * by document type and number. Writes use MERGE, so a single call inserts or updates, and reads
 * return default model objects rather than null when no row exists.
 */
using talriNix.Shared.Fiscal;
using FinansWpf.Models;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Runtime.CompilerServices;
namespace FinansWpf.Data;
/// <summary>
/// Holds only the connection string, and each call opens and disposes its own SqlConnection.
/// </summary>
public sealed class FiskalizacijaRepository{ private readonly string _cs; public FiskalizacijaRepository(string connectionString)=>_cs=connectionString;
 /// <summary>
 /// Each CREATE TABLE runs only when OBJECT_ID finds no user table of that name, so repeated calls
 /// do nothing more, and an existing table is never altered and keeps whatever columns it has. All
 /// three checks go in one batch with a 60-second timeout. Column defaults give a new settings row
 /// SISTEM 'NEMA', AUTOMATSKI 0 and PDVOBVEZNIK 1.
 /// </summary>
 public async Task OsigurajShemuAsync(){ await using var cn=new SqlConnection(_cs); await cn.OpenAsync(); await using var cmd=new SqlCommand(@"
IF OBJECT_ID('dbo.FinansFiskalnaPostavka','U') IS NULL
BEGIN
    CREATE TABLE dbo.FinansFiskalnaPostavka(
        TIPOBJ char(1) NOT NULL,
        SIFOBJ int NOT NULL,
        SISTEM nvarchar(20) NOT NULL CONSTRAINT DF_FFP_SISTEM DEFAULT('NEMA'),
        AUTOMATSKI bit NOT NULL CONSTRAINT DF_FFP_AUTO DEFAULT(0),
        PDVOBVEZNIK bit NOT NULL CONSTRAINT DF_FFP_PDV DEFAULT(1),
        FIRMAJIB nvarchar(30) NULL,
        TRINGURL nvarchar(250) NULL,
        TRINGOPERATOR nvarchar(30) NULL,
        TRINGLOZINKA nvarchar(80) NULL,
        CONFIGNACIN nvarchar(10) NULL,
        CONFIGCOM nvarchar(30) NULL,
        CONFIGFOLDER nvarchar(500) NULL,
        CONFIGGRUPAPUNA nvarchar(20) NULL,
        CONFIGGRUPAOSLOB nvarchar(20) NULL,
        CONFIGGRUPANIJEOBV nvarchar(20) NULL,
        OFSHOST nvarchar(120) NULL,
        OFSPORT nvarchar(20) NULL,
        OFSAPIKLJUC nvarchar(500) NULL,
        OFSLABELAPUNA nvarchar(30) NULL,
        OFSLABELAOSLOB nvarchar(30) NULL,
        OFSLABELANIJEOBV nvarchar(30) NULL,
        LASTEDIT datetime2 NOT NULL CONSTRAINT DF_FFP_EDIT DEFAULT(SYSDATETIME()),
        CONSTRAINT PK_FinansFiskalnaPostavka PRIMARY KEY(TIPOBJ,SIFOBJ)
    );
END;
IF OBJECT_ID('dbo.FinansFiskalniStatus','U') IS NULL
BEGIN
    CREATE TABLE dbo.FinansFiskalniStatus(
        TIPOBJ char(1) NOT NULL,
        SIFOBJ int NOT NULL,
        TIPDOK int NOT NULL,
        BRDOK int NOT NULL,
        SISTEM nvarchar(20) NULL,
        STATUS nvarchar(30) NOT NULL CONSTRAINT DF_FFS_STATUS DEFAULT('NIJE_FISKALIZIRAN'),
        FISKALNIBROJ nvarchar(120) NULL,
        GRESKA nvarchar(1000) NULL,
        DATUMPOKUSAJA datetime2 NULL,
        DATUMUSPJEHA datetime2 NULL,
        CONSTRAINT PK_FinansFiskalniStatus PRIMARY KEY(TIPOBJ,SIFOBJ,TIPDOK,BRDOK)
    );
END;
IF OBJECT_ID('dbo.FinansFiskalniRefund','U') IS NULL
BEGIN
    CREATE TABLE dbo.FinansFiskalniRefund(
        TIPOBJ char(1) NOT NULL,
        SIFOBJ int NOT NULL,
        TIPDOK int NOT NULL,
        BRDOK int NOT NULL,
        SISTEM nvarchar(20) NULL,
        STATUS nvarchar(30) NOT NULL CONSTRAINT DF_FFR_STATUS DEFAULT('NIJE_REFUNDIRAN'),
        ORIGINALNIFISKALNIBROJ nvarchar(120) NULL,
        REFUNDFISKALNIBROJ nvarchar(120) NULL,
        GRESKA nvarchar(1000) NULL,
        DATUMPOKUSAJA datetime2 NULL,
        DATUMUSPJEHA datetime2 NULL,
        CONSTRAINT PK_FinansFiskalniRefund PRIMARY KEY(TIPOBJ,SIFOBJ,TIPDOK,BRDOK)
    );
END;",cn){CommandTimeout=60}; await cmd.ExecuteNonQueryAsync();}
 /// <summary>
 /// Each nullable text column is wrapped in ISNULL(...,'') so GetString never meets DBNull, while
 /// the three NOT NULL columns are read directly; the ordinals below must stay in step with this
 /// SELECT list. With no row for the key, the result carries only TipObj and SifObj plus the
 /// model's own defaults. Text values are trimmed, except TRINGLOZINKA, which is returned as
 /// stored.
 /// </summary>
 public async Task<FiskalnaPostavka> DajPostavkuAsync(string tipObj,int sifObj){await OsigurajShemuAsync(); await using var cn=new SqlConnection(_cs); await cn.OpenAsync(); await using var cmd=new SqlCommand(@"SELECT SISTEM,AUTOMATSKI,PDVOBVEZNIK,ISNULL(FIRMAJIB,''),ISNULL(TRINGURL,''),ISNULL(TRINGOPERATOR,''),ISNULL(TRINGLOZINKA,''),
ISNULL(CONFIGNACIN,''),ISNULL(CONFIGCOM,''),ISNULL(CONFIGFOLDER,''),ISNULL(CONFIGGRUPAPUNA,''),ISNULL(CONFIGGRUPAOSLOB,''),ISNULL(CONFIGGRUPANIJEOBV,''),
ISNULL(OFSHOST,''),ISNULL(OFSPORT,''),ISNULL(OFSAPIKLJUC,''),ISNULL(OFSLABELAPUNA,''),ISNULL(OFSLABELAOSLOB,''),ISNULL(OFSLABELANIJEOBV,'')
FROM FinansFiskalnaPostavka WHERE TIPOBJ=@to AND SIFOBJ=@so",cn); cmd.Parameters.AddWithValue("@to",tipObj); cmd.Parameters.AddWithValue("@so",sifObj); await using var r=await cmd.ExecuteReaderAsync(); if(!await r.ReadAsync())return new FiskalnaPostavka{TipObj=tipObj,SifObj=sifObj}; return new FiskalnaPostavka{TipObj=tipObj,SifObj=sifObj,Sistem=r.GetString(0).Trim(),Automatski=r.GetBoolean(1),PdvObveznik=r.GetBoolean(2),FirmaJib=r.GetString(3).Trim(),TringUrl=r.GetString(4).Trim(),TringOperator=r.GetString(5).Trim(),TringLozinka=r.GetString(6),ConfigNacin=r.GetString(7).Trim(),ConfigComPort=r.GetString(8).Trim(),ConfigFolder=r.GetString(9).Trim(),ConfigGrupaPuna=r.GetString(10).Trim(),ConfigGrupaOslobodjeno=r.GetString(11).Trim(),ConfigGrupaNijeObveznik=r.GetString(12).Trim(),OfsHost=r.GetString(13).Trim(),OfsPort=r.GetString(14).Trim(),OfsApiKljuc=r.GetString(15).Trim(),OfsLabelaPuna=r.GetString(16).Trim(),OfsLabelaOslobodjeno=r.GetString(17).Trim(),OfsLabelaNijeObveznik=r.GetString(18).Trim()};}
 /// <summary>
 /// Upsert keyed on TIPOBJ and SIFOBJ: a match overwrites every setting column and stamps LASTEDIT,
 /// otherwise a row is inserted and LASTEDIT comes from its column default.
 /// </summary>
 public async Task SnimiPostavkuAsync(FiskalnaPostavka p){await OsigurajShemuAsync(); await using var cnx=new SqlConnection(_cs); await cnx.OpenAsync(); await using var cmd=new SqlCommand(@"MERGE FinansFiskalnaPostavka AS T USING (SELECT @to TIPOBJ,@so SIFOBJ) AS S ON T.TIPOBJ=S.TIPOBJ AND T.SIFOBJ=S.SIFOBJ
WHEN MATCHED THEN UPDATE SET SISTEM=@sis,AUTOMATSKI=@auto,PDVOBVEZNIK=@pdv,FIRMAJIB=@jib,TRINGURL=@tu,TRINGOPERATOR=@top,TRINGLOZINKA=@tl,
CONFIGNACIN=@cn,CONFIGCOM=@cc,CONFIGFOLDER=@cf,CONFIGGRUPAPUNA=@cgp,CONFIGGRUPAOSLOB=@cgo,CONFIGGRUPANIJEOBV=@cgn,
OFSHOST=@oh,OFSPORT=@op,OFSAPIKLJUC=@ok,OFSLABELAPUNA=@olp,OFSLABELAOSLOB=@olo,OFSLABELANIJEOBV=@oln,LASTEDIT=SYSDATETIME()
WHEN NOT MATCHED THEN INSERT(TIPOBJ,SIFOBJ,SISTEM,AUTOMATSKI,PDVOBVEZNIK,FIRMAJIB,TRINGURL,TRINGOPERATOR,TRINGLOZINKA,CONFIGNACIN,CONFIGCOM,CONFIGFOLDER,CONFIGGRUPAPUNA,CONFIGGRUPAOSLOB,CONFIGGRUPANIJEOBV,OFSHOST,OFSPORT,OFSAPIKLJUC,OFSLABELAPUNA,OFSLABELAOSLOB,OFSLABELANIJEOBV)
VALUES(@to,@so,@sis,@auto,@pdv,@jib,@tu,@top,@tl,@cn,@cc,@cf,@cgp,@cgo,@cgn,@oh,@op,@ok,@olp,@olo,@oln);",cnx);
// The local addParam sends null as DBNull, so a null property is stored as SQL NULL and read back
// by DajPostavkuAsync as an empty string. For example, FirmaJib null becomes NULL in the table and
// "" after a round trip. AddWithValue infers each SQL type from the value's runtime type.
addParam("@to",p.TipObj);addParam("@so",p.SifObj);addParam("@sis",p.Sistem);addParam("@auto",p.Automatski);addParam("@pdv",p.PdvObveznik);addParam("@jib",p.FirmaJib);addParam("@tu",p.TringUrl);addParam("@top",p.TringOperator);addParam("@tl",p.TringLozinka);addParam("@cn",p.ConfigNacin);addParam("@cc",p.ConfigComPort);addParam("@cf",p.ConfigFolder);addParam("@cgp",p.ConfigGrupaPuna);addParam("@cgo",p.ConfigGrupaOslobodjeno);addParam("@cgn",p.ConfigGrupaNijeObveznik);addParam("@oh",p.OfsHost);addParam("@op",p.OfsPort);addParam("@ok",p.OfsApiKljuc);addParam("@olp",p.OfsLabelaPuna);addParam("@olo",p.OfsLabelaOslobodjeno);addParam("@oln",p.OfsLabelaNijeObveznik); await cmd.ExecuteNonQueryAsync(); void addParam(string n,object? v){cmd.Parameters.AddWithValue(n,v??DBNull.Value);}}
 /// <summary>
 /// When no row exists, returns new() with the model's defaults rather than null. Text columns come
 /// back as '' instead of NULL, and only DATUMUSPJEHA can stay null, meaning no recorded success.
 /// </summary>
 public async Task<FiskalniStatusDokumenta> DajStatusAsync(string tipObj,int sifObj,int tipDok,int brDok){await OsigurajShemuAsync(); await using var cn=new SqlConnection(_cs); await cn.OpenAsync(); await using var c=new SqlCommand("SELECT ISNULL(STATUS,'NIJE_FISKALIZIRAN'),ISNULL(FISKALNIBROJ,''),ISNULL(SISTEM,''),ISNULL(GRESKA,''),DATUMUSPJEHA FROM FinansFiskalniStatus WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",cn); c.Parameters.AddWithValue("@to",tipObj);c.Parameters.AddWithValue("@so",sifObj);c.Parameters.AddWithValue("@td",tipDok);c.Parameters.AddWithValue("@bd",brDok); await using var r=await c.ExecuteReaderAsync(); if(!await r.ReadAsync())return new(); return new FiskalniStatusDokumenta{Status=r.GetString(0),FiskalniBroj=r.GetString(1),Sistem=r.GetString(2),Greska=r.GetString(3),DatumUspjeha=r.IsDBNull(4)?null:r.GetDateTime(4)};}

 /// <summary>
 /// Works like DajStatusAsync but against FinansFiskalniRefund, with the same four-part key; a
 /// missing row yields a default FiskalniRefundRezultat.
 /// </summary>
 public async Task<FiskalniRefundRezultat> DajRefundStatusAsync(string tipObj,int sifObj,int tipDok,int brDok)
 {
     await OsigurajShemuAsync(); await using var cn=new SqlConnection(_cs); await cn.OpenAsync();
     await using var c=new SqlCommand("SELECT ISNULL(STATUS,'NIJE_REFUNDIRAN'),ISNULL(SISTEM,''),ISNULL(ORIGINALNIFISKALNIBROJ,''),ISNULL(REFUNDFISKALNIBROJ,''),ISNULL(GRESKA,''),DATUMUSPJEHA FROM FinansFiskalniRefund WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",cn);
     c.Parameters.AddWithValue("@to",tipObj);c.Parameters.AddWithValue("@so",sifObj);c.Parameters.AddWithValue("@td",tipDok);c.Parameters.AddWithValue("@bd",brDok);
     await using var r=await c.ExecuteReaderAsync();
     if(!await r.ReadAsync())return new();
     // Ordinals 0 to 5 follow the SELECT list, and DatumUspjeha stays null until
     // SnimiRefundStatusAsync records a success.
     return new FiskalniRefundRezultat{Status=r.GetString(0),Sistem=r.GetString(1),OriginalniFiskalniBroj=r.GetString(2),RefundFiskalniBroj=r.GetString(3),Greska=r.GetString(4),DatumUspjeha=r.IsDBNull(5)?null:r.GetDateTime(5)};
 }
 /// <summary>
 /// Records one refund attempt: DATUMPOKUSAJA is set to now on every call, but DATUMUSPJEHA only
 /// when uspjeh is true, and on update a failed attempt keeps the earlier success time. For
 /// example, call 1 with false inserts DATUMUSPJEHA NULL, call 2 with true stamps it, and call 3
 /// with false leaves call 2's time in place.
 /// </summary>
 public async Task SnimiRefundStatusAsync(string tipObj,int sifObj,int tipDok,int brDok,string sistem,string status,string originalniBroj,string refundBroj,string greska,bool uspjeh)
 {
     await OsigurajShemuAsync(); await using var cn=new SqlConnection(_cs); await cn.OpenAsync();
     await using var c=new SqlCommand(@"MERGE dbo.FinansFiskalniRefund AS T
USING(SELECT @to TIPOBJ,@so SIFOBJ,@td TIPDOK,@bd BRDOK) AS S
ON T.TIPOBJ=S.TIPOBJ AND T.SIFOBJ=S.SIFOBJ AND T.TIPDOK=S.TIPDOK AND T.BRDOK=S.BRDOK
WHEN MATCHED THEN UPDATE SET SISTEM=@sis,STATUS=@st,ORIGINALNIFISKALNIBROJ=@orig,REFUNDFISKALNIBROJ=@refund,GRESKA=@g,DATUMPOKUSAJA=SYSDATETIME(),DATUMUSPJEHA=CASE WHEN @ok=1 THEN SYSDATETIME() ELSE DATUMUSPJEHA END
WHEN NOT MATCHED THEN INSERT(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,SISTEM,STATUS,ORIGINALNIFISKALNIBROJ,REFUNDFISKALNIBROJ,GRESKA,DATUMPOKUSAJA,DATUMUSPJEHA)
VALUES(@to,@so,@td,@bd,@sis,@st,@orig,@refund,@g,SYSDATETIME(),CASE WHEN @ok=1 THEN SYSDATETIME() ELSE NULL END);",cn);
     c.Parameters.AddWithValue("@to",tipObj);c.Parameters.AddWithValue("@so",sifObj);c.Parameters.AddWithValue("@td",tipDok);c.Parameters.AddWithValue("@bd",brDok);
     // Null strings become '' rather than NULL. A null status is therefore stored as an empty
     // string instead of the column default 'NIJE_REFUNDIRAN', and a later read returns '' for it.
     c.Parameters.AddWithValue("@sis",sistem??"");c.Parameters.AddWithValue("@st",status??"");c.Parameters.AddWithValue("@orig",originalniBroj??"");c.Parameters.AddWithValue("@refund",refundBroj??"");c.Parameters.AddWithValue("@g",greska??"");c.Parameters.AddWithValue("@ok",uspjeh);
     await c.ExecuteNonQueryAsync();
 }
 /// <summary>
 /// Reads the payment method saved on a document in RobaDokument and its name from NacinUplate; it
 /// skips OsigurajShemuAsync because it touches none of the fiscal tables.
 /// </summary>
 public async Task<(int Id,string Naziv)> DajNacinUplateDokumentaAsync(string tipObj,int sifObj,int tipDok,int brDok)
 {
     await using var cn=new SqlConnection(_cs); await cn.OpenAsync();
     using var cmd=new SqlCommand(@"SELECT D.UPLATA,U.Naziv FROM dbo.RobaDokument D LEFT JOIN dbo.NacinUplate U ON U.UID=D.UPLATA WHERE D.TIPOBJ=@to AND D.SIFOBJ=@so AND D.TIPDOK=@td AND D.BRDOK=@bd",cn);
     cmd.Parameters.AddWithValue("@to",tipObj);cmd.Parameters.AddWithValue("@so",sifObj);cmd.Parameters.AddWithValue("@td",tipDok);cmd.Parameters.AddWithValue("@bd",brDok);
     int id;string name;
     // The LEFT JOIN yields a NULL name when UPLATA matches no NacinUplate row. A missing
     // document, a NULL UPLATA and an unmatched UID therefore all end in the same
     // InvalidOperationException. The reader is disposed at the end of this block, before the
     // connection is used again below.
     await using(var reader=await cmd.ExecuteReaderAsync()){ if(!await reader.ReadAsync()||reader[0] is DBNull||reader[1] is DBNull) throw new InvalidOperationException("Dokument nema ispravan snimljen način plaćanja."); id=Convert.ToInt32(reader[0]);name=Convert.ToString(reader[1])??"";}
     // The still-open connection goes to FiscalPaymentMapping.ResolveAsync with null as its second
     // argument, and the returned Naziv is its result, not the raw NacinUplate name.
     return (id,await FiscalPaymentMapping.ResolveAsync(cn,null,id,name));
 }
}
