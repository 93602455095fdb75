/*
 * Stores and reloads the cost lines of a goods document's calculation in one SQL Server table,
 * keyed by the document's TipObj, SifObj, TipDok and BrDok. Both public methods first call
 * OsigurajTabeluAsync, which creates the table or adds any missing columns, so either can run
 * against an older database. Loading maps each row to a KalkulacijaTrosak, filling defaults for
 * NULL columns. Saving replaces the document's whole set of lines inside one transaction: it
 * deletes the old rows, then inserts the new ones.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using System.Linq;
using FinansWpf.Models;
namespace FinansWpf.Data
{
    public sealed class KalkulacijaTroskoviRepository
    {
        /// <summary>
        /// Connection string; each call opens and disposes its own connection from it.
        /// </summary>
        private readonly string _cs;
        public KalkulacijaTroskoviRepository(string cs) => _cs = cs;

        /// <summary>
        /// Idempotent schema step that runs on every load and save. The CREATE TABLE branch runs
        /// only when the table is absent, and each COL_LENGTH check adds one column only if it is
        /// missing. NOT NULL columns added later carry defaults so existing rows stay valid. The
        /// final UPDATE rewrites a blank or 'D' TIPKOM to 'K'. When called from SnimiAsync the
        /// transaction must be passed, because SqlClient rejects a command without it while the
        /// connection has a pending transaction.
        /// </summary>
        private async Task OsigurajTabeluAsync(SqlConnection cn, SqlTransaction? tr = null)
        {
            await using var c=new SqlCommand(@"
IF OBJECT_ID('dbo.RobniDokumentTrosakKalkulacije','U') IS NULL
BEGIN
    CREATE TABLE dbo.RobniDokumentTrosakKalkulacije(
        ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
        TIPOBJ varchar(2) NOT NULL,
        SIFOBJ int NOT NULL,
        TIPDOK int NOT NULL,
        BRDOK int NOT NULL,
        VRSTA nvarchar(80) NOT NULL,
        IZNOS decimal(18,2) NOT NULL,
        RASPODJELA nvarchar(40) NOT NULL,
        NAPOMENA nvarchar(250) NULL,
        DOKVRSTA varchar(12) NOT NULL CONSTRAINT DF_RDTK_DOKVRSTA DEFAULT('FAKTURA'),
        BROJDOK nvarchar(60) NULL, DATDOK date NULL, TIPKOM varchar(2) NULL, SIFKOM int NULL,
        JCIOSNOVICA decimal(18,2) NOT NULL CONSTRAINT DF_RDTK_JCIOSN DEFAULT(0),
        PDV decimal(18,2) NOT NULL CONSTRAINT DF_RDTK_PDV DEFAULT(0),
        UKLJUCEN_U_JCI bit NOT NULL CONSTRAINT DF_RDTK_UJCI DEFAULT(0),
        ULAZI_U_NC bit NOT NULL CONSTRAINT DF_RDTK_UNC DEFAULT(1),
        POSEBAN_KUF bit NOT NULL CONSTRAINT DF_RDTK_PKUF DEFAULT(0),
        PDV_ODBITAK_PROC decimal(9,4) NOT NULL CONSTRAINT DF_RDTK_PDVOD DEFAULT(100),
        KONTO_TROSKA nvarchar(30) NULL
    );
    CREATE INDEX IX_RobniDokumentTrosakKalkulacije_Dok
      ON dbo.RobniDokumentTrosakKalkulacije(TIPOBJ,SIFOBJ,TIPDOK,BRDOK);
END
IF COL_LENGTH('dbo.RobniDokumentTrosakKalkulacije','DOKVRSTA') IS NULL ALTER TABLE dbo.RobniDokumentTrosakKalkulacije ADD DOKVRSTA varchar(12) NOT NULL CONSTRAINT DF_RDTK_DOKVRSTA2 DEFAULT('FAKTURA');
IF COL_LENGTH('dbo.RobniDokumentTrosakKalkulacije','BROJDOK') IS NULL ALTER TABLE dbo.RobniDokumentTrosakKalkulacije ADD BROJDOK nvarchar(60) NULL;
IF COL_LENGTH('dbo.RobniDokumentTrosakKalkulacije','DATDOK') IS NULL ALTER TABLE dbo.RobniDokumentTrosakKalkulacije ADD DATDOK date NULL;
IF COL_LENGTH('dbo.RobniDokumentTrosakKalkulacije','TIPKOM') IS NULL ALTER TABLE dbo.RobniDokumentTrosakKalkulacije ADD TIPKOM varchar(2) NULL;
IF COL_LENGTH('dbo.RobniDokumentTrosakKalkulacije','SIFKOM') IS NULL ALTER TABLE dbo.RobniDokumentTrosakKalkulacije ADD SIFKOM int NULL;
IF COL_LENGTH('dbo.RobniDokumentTrosakKalkulacije','JCIOSNOVICA') IS NULL ALTER TABLE dbo.RobniDokumentTrosakKalkulacije ADD JCIOSNOVICA decimal(18,2) NOT NULL CONSTRAINT DF_RDTK_JCIOSN2 DEFAULT(0);
IF COL_LENGTH('dbo.RobniDokumentTrosakKalkulacije','PDV') IS NULL ALTER TABLE dbo.RobniDokumentTrosakKalkulacije ADD PDV decimal(18,2) NOT NULL CONSTRAINT DF_RDTK_PDV2 DEFAULT(0);
IF COL_LENGTH('dbo.RobniDokumentTrosakKalkulacije','UKLJUCEN_U_JCI') IS NULL ALTER TABLE dbo.RobniDokumentTrosakKalkulacije ADD UKLJUCEN_U_JCI bit NOT NULL CONSTRAINT DF_RDTK_UJCI2 DEFAULT(0);
IF COL_LENGTH('dbo.RobniDokumentTrosakKalkulacije','ULAZI_U_NC') IS NULL ALTER TABLE dbo.RobniDokumentTrosakKalkulacije ADD ULAZI_U_NC bit NOT NULL CONSTRAINT DF_RDTK_UNC2 DEFAULT(1);
IF COL_LENGTH('dbo.RobniDokumentTrosakKalkulacije','POSEBAN_KUF') IS NULL ALTER TABLE dbo.RobniDokumentTrosakKalkulacije ADD POSEBAN_KUF bit NOT NULL CONSTRAINT DF_RDTK_PKUF2 DEFAULT(0);
IF COL_LENGTH('dbo.RobniDokumentTrosakKalkulacije','PDV_ODBITAK_PROC') IS NULL ALTER TABLE dbo.RobniDokumentTrosakKalkulacije ADD PDV_ODBITAK_PROC decimal(9,4) NOT NULL CONSTRAINT DF_RDTK_PDVOD2 DEFAULT(100);
IF COL_LENGTH('dbo.RobniDokumentTrosakKalkulacije','KONTO_TROSKA') IS NULL ALTER TABLE dbo.RobniDokumentTrosakKalkulacije ADD KONTO_TROSKA nvarchar(30) NULL;
-- V3.10: Komitenti koriste tip K i za kupce i za dobavljače. Ispravi samo stare pomoćne redove sa nepostojećim D.
UPDATE dbo.RobniDokumentTrosakKalkulacije SET TIPKOM='K' WHERE ISNULL(TIPKOM,'') IN ('','D');",cn,tr);
            await c.ExecuteNonQueryAsync();
        }
        public async Task<List<KalkulacijaTrosak>> UcitajAsync(Models.RobniDokument d)
        {
            // A BrDok of zero or less returns an empty list without opening a connection.
            var l=new List<KalkulacijaTrosak>(); if(d.BrDok<=0)return l;
            await using var cn=new SqlConnection(_cs);await cn.OpenAsync();await OsigurajTabeluAsync(cn);
            // Money and percent columns are converted to float because the reader below calls
            // GetDouble, which does not accept a decimal column. The ISNULL defaults match the
            // column defaults, so NULL never reaches the typed getters. A NULL DATDOK becomes the
            // server's current date. TIPKOM gets the same blank or 'D' to 'K' mapping as the save
            // path. The reader indices below depend on this column order.
            await using var c=new SqlCommand(@"SELECT ID,VRSTA,CONVERT(float,IZNOS),RASPODJELA,ISNULL(NAPOMENA,''),
ISNULL(DOKVRSTA,'FAKTURA'),ISNULL(BROJDOK,''),ISNULL(DATDOK,GETDATE()),CASE WHEN ISNULL(TIPKOM,'') IN ('','D') THEN 'K' ELSE TIPKOM END,ISNULL(SIFKOM,0),
CONVERT(float,ISNULL(JCIOSNOVICA,0)),CONVERT(float,ISNULL(PDV,0)),ISNULL(UKLJUCEN_U_JCI,0),ISNULL(ULAZI_U_NC,1),ISNULL(POSEBAN_KUF,0),
CONVERT(float,ISNULL(PDV_ODBITAK_PROC,100)),ISNULL(KONTO_TROSKA,'')
FROM dbo.RobniDokumentTrosakKalkulacije
WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd ORDER BY ID",cn);
            c.Parameters.AddWithValue("@to",d.TipObj);c.Parameters.AddWithValue("@so",d.SifObj);
            c.Parameters.AddWithValue("@td",d.TipDok);c.Parameters.AddWithValue("@bd",d.BrDok);
            await using var r=await c.ExecuteReaderAsync();
            while(await r.ReadAsync())l.Add(new KalkulacijaTrosak{Id=r.GetInt32(0),Vrsta=r.GetString(1),Iznos=r.GetDouble(2),Raspodjela=r.GetString(3),Napomena=r.GetString(4),DokumentVrsta=r.GetString(5),BrojDokumenta=r.GetString(6),DatumDokumenta=r.GetDateTime(7),TipKom=r.GetString(8),SifKom=r.GetInt32(9),JciOsnovica=r.GetDouble(10),Pdv=r.GetDouble(11),UkljucenUJci=r.GetBoolean(12),UlaziUNc=r.GetBoolean(13),PosebanKuf=r.GetBoolean(14),PdvOdbitakProc=r.GetDouble(15),KontoTroska=r.GetString(16)});
            return l;
        }
        public async Task SnimiAsync(Models.RobniDokument d,IEnumerable<KalkulacijaTrosak>troskovi)
        {
            // The access check runs before any connection or transaction is opened, so a refused
            // user changes nothing.
            await FinansWpf.Services.UserAccess.DemandAsync(_cs,d.TipObj,d.SifObj,talriNix.Shared.Security.RightAction.Create);
            await using var cn=new SqlConnection(_cs);
            await cn.OpenAsync();
            // The delete and every insert share this transaction, so a failure part way leaves the
            // previously saved lines in place.
            await using var tr=(SqlTransaction)await cn.BeginTransactionAsync();
            try
            {
                await OsigurajTabeluAsync(cn,tr);
                // The save is a full replace, so rows get new IDENTITY values on every save and
                // old Id values do not survive.
                await using var del=new SqlCommand(@"DELETE dbo.RobniDokumentTrosakKalkulacije WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",cn,tr);
                del.Parameters.AddWithValue("@to",d.TipObj);del.Parameters.AddWithValue("@so",d.SifObj);
                del.Parameters.AddWithValue("@td",d.TipDok);del.Parameters.AddWithValue("@bd",d.BrDok);
                await del.ExecuteNonQueryAsync();
                // A line is kept if any one of Iznos, Pdv or JciOsnovica is positive. For example,
                // Iznos 0 with Pdv 17.5 is stored, but a line with all three at zero or below is
                // dropped.
                foreach(var k in troskovi.Where(x=>x.Iznos>0 || x.Pdv>0 || x.JciOsnovica>0))
                {
                    await using var ins=new SqlCommand(@"INSERT dbo.RobniDokumentTrosakKalkulacije(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,VRSTA,IZNOS,RASPODJELA,NAPOMENA,DOKVRSTA,BROJDOK,DATDOK,TIPKOM,SIFKOM,JCIOSNOVICA,PDV,UKLJUCEN_U_JCI,ULAZI_U_NC,POSEBAN_KUF,PDV_ODBITAK_PROC,KONTO_TROSKA) VALUES(@to,@so,@td,@bd,@v,@i,@r,@n,@dv,@br,@dat,@tk,@sk,@jo,@pdv,@uj,@un,@pk,@po,@kt)",cn,tr);
                    ins.Parameters.AddWithValue("@to",d.TipObj);ins.Parameters.AddWithValue("@so",d.SifObj);
                    ins.Parameters.AddWithValue("@td",d.TipDok);ins.Parameters.AddWithValue("@bd",d.BrDok);
                    // Values are rounded to two places to match decimal(18,2). Math.Round rounds
                    // midpoints to even by default, so 2.125 becomes 2.12.
                    ins.Parameters.AddWithValue("@v",k.Vrsta);ins.Parameters.AddWithValue("@i",Math.Round(k.Iznos,2));
                    ins.Parameters.AddWithValue("@r",k.Raspodjela);ins.Parameters.AddWithValue("@n",k.Napomena??"");
                    ins.Parameters.AddWithValue("@dv",string.IsNullOrWhiteSpace(k.DokumentVrsta)?"FAKTURA":k.DokumentVrsta);
                    // An unset DatumDokumenta (DateTime default) falls back to the document's own
                    // Datum.
                    ins.Parameters.AddWithValue("@br",k.BrojDokumenta??"");ins.Parameters.AddWithValue("@dat",k.DatumDokumenta==default?d.Datum:k.DatumDokumenta);
                    // A blank or 'D' TipKom is written as 'K', matching the mapping in the schema
                    // step and in the load query.
                    ins.Parameters.AddWithValue("@tk",string.IsNullOrWhiteSpace(k.TipKom)||k.TipKom=="D"?"K":k.TipKom);ins.Parameters.AddWithValue("@sk",k.SifKom);
                    ins.Parameters.AddWithValue("@jo",Math.Round(k.JciOsnovica,2));ins.Parameters.AddWithValue("@pdv",Math.Round(k.Pdv,2));
                    ins.Parameters.AddWithValue("@uj",k.UkljucenUJci);ins.Parameters.AddWithValue("@un",k.UlaziUNc);
                    // PdvOdbitakProc is clamped to the 0 to 100 range, so 120 is stored as 100 and
                    // -5 as 0.
                    ins.Parameters.AddWithValue("@pk",k.PosebanKuf);ins.Parameters.AddWithValue("@po",Math.Clamp(k.PdvOdbitakProc,0d,100d));ins.Parameters.AddWithValue("@kt",k.KontoTroska??"");
                    await ins.ExecuteNonQueryAsync();
                }
                // Commit happens only after every line has been inserted. Any exception in the
                // delete, the inserts or the schema step rolls back and is rethrown to the caller.
                await tr.CommitAsync();
            }
            catch{await tr.RollbackAsync();throw;}
        }
    }
}
