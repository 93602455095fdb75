
/*
 * Creates the production tables on demand and reads and writes the item lists that production work
 * draws on. EnsureSchemaAsync builds the recipe, cost, unit, order and settings tables and seeds
 * their first rows. GetRecipesAsync runs it before every read. The material and finished-goods
 * queries first probe which legacy tables and columns exist and shape their SQL to match. Settings
 * that are not passed in are loaded with GetSettingsAsync, and they choose the warehouse and
 * object whose stock and prices are read. The two create/link methods each run in a Serializable
 * transaction on their own connection.
 */
using talriNix.Models;

using Microsoft.Data.SqlClient;

using talriNix.Shared.Security;

using System;

using System.Collections.Generic;

using System.Data;

using System.Data.Common;

using System.Text.Json;

using System.Threading.Tasks;



namespace talriNix.Services

{

 public sealed partial class ProductionService

 {

 public async Task EnsureSchemaAsync()
        {
            // The connection is opened here, and ProductionPostingJournal.EnsureAsync below reuses
            // it once the batch has run.
            await using var cn = CreateConnection();
            await cn.OpenAsync();
            // The batch can run any number of times: each CREATE is guarded by an OBJECT_ID or
            // COL_LENGTH check. Seed inserts for cost kinds and the settings row run only in the
            // same block that creates their table. sifrob is added to Materijal only if that table
            // exists and lacks the column. The last block fills ProizvodnjaJedinica whenever it is
            // empty, copying warehouse and object fields from settings row ID=1. If that row is
            // missing, the SELECT returns nothing and no unit is inserted.
            const string sql = @"
IF OBJECT_ID('dbo.KPOpis','U') IS NULL
BEGIN
    CREATE TABLE dbo.KPOpis(
      SIFROB int NOT NULL PRIMARY KEY,
      NAZIV nvarchar(50) NULL,
      SIFTAR smallint NOT NULL CONSTRAINT DF_KPOpis_SIFTAR DEFAULT(1),
      JMJ char(3) NULL,
      SIFPROIZV int NULL,
      CIJENA float NULL
    );
END;
IF OBJECT_ID('dbo.KPSadrzaj','U') IS NULL
BEGIN
    CREATE TABLE dbo.KPSadrzaj(
      SIFROB int NOT NULL,
      TIPMAT char(1) NOT NULL,
      MATID int NOT NULL,
      KOLICINA float NOT NULL
    );
END;
IF COL_LENGTH('dbo.Materijal','sifrob') IS NULL AND OBJECT_ID('dbo.Materijal','U') IS NOT NULL
    ALTER TABLE dbo.Materijal ADD sifrob int NULL;
IF OBJECT_ID('dbo.talriNix_KPOpisExtra','U') IS NULL
BEGIN
    CREATE TABLE dbo.talriNix_KPOpisExtra(
      SIFROB int NOT NULL PRIMARY KEY,
      Kolicina decimal(19,4) NOT NULL CONSTRAINT DF_talriNix_KPOpisExtra_Kol DEFAULT(1),
      Opis nvarchar(250) NULL
    );
END;
IF OBJECT_ID('dbo.talriNix_KPSadrzajExtra','U') IS NULL
BEGIN
    CREATE TABLE dbo.talriNix_KPSadrzajExtra(
      SIFROB int NOT NULL, TIPMAT char(1) NOT NULL, MATID int NOT NULL,
      Kalo decimal(9,4) NOT NULL CONSTRAINT DF_talriNix_KPSadrzajExtra_Kalo DEFAULT(0),
      CONSTRAINT PK_talriNix_KPSadrzajExtra PRIMARY KEY(SIFROB,TIPMAT,MATID)
    );
END;
IF OBJECT_ID('dbo.ProizvodnjaVrstaTroska') IS NULL
BEGIN
    CREATE TABLE dbo.ProizvodnjaVrstaTroska(
      VrstaID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
      Naziv nvarchar(100) NOT NULL,
      Konto nvarchar(9) NULL,
      Aktivan bit NOT NULL CONSTRAINT DF_ProdVT_Akt DEFAULT(1)
    );
    INSERT dbo.ProizvodnjaVrstaTroska(Naziv,Konto) VALUES
      (N'Rad',N'5200'),(N'Energija',N'5120'),(N'Amortizacija',N'5110'),(N'Ostali troškovi',N'5290');
END;
IF OBJECT_ID('dbo.ProizvodnjaReceptTrosak') IS NULL
BEGIN
    CREATE TABLE dbo.ProizvodnjaReceptTrosak(
      ReceptID int NOT NULL,
      VrstaID int NOT NULL,
      Iznos decimal(19,2) NOT NULL CONSTRAINT DF_ProdRT_Izn DEFAULT(0),
      CONSTRAINT PK_ProizvodnjaReceptTrosak PRIMARY KEY(ReceptID,VrstaID)
    );
END;
IF OBJECT_ID('dbo.ProizvodnjaJedinica') IS NULL
BEGIN
    CREATE TABLE dbo.ProizvodnjaJedinica(
      JedinicaID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
      Sifra nvarchar(20) NOT NULL,
      Naziv nvarchar(100) NOT NULL,
      TipRadneJedinice char(1) NOT NULL CONSTRAINT DF_ProdJed_TRJ DEFAULT('P'),
      SifRadneJedinice int NOT NULL CONSTRAINT DF_ProdJed_SRJ DEFAULT(0),
      TipMagMaterijal char(1) NOT NULL CONSTRAINT DF_ProdJed_TMM DEFAULT('S'),
      MagIDMaterijal int NOT NULL CONSTRAINT DF_ProdJed_MIM DEFAULT(1),
      TipObjGP char(1) NOT NULL CONSTRAINT DF_ProdJed_TOG DEFAULT('G'),
      SifObjGP int NOT NULL CONSTRAINT DF_ProdJed_SOG DEFAULT(1),
      TipDokMatIzlaz tinyint NOT NULL CONSTRAINT DF_ProdJed_TDMI DEFAULT(51),
      TipDokGPUlaz tinyint NOT NULL CONSTRAINT DF_ProdJed_TDGU DEFAULT(1),
      Aktivan bit NOT NULL CONSTRAINT DF_ProdJed_Akt DEFAULT(1)
    );
END;
IF OBJECT_ID('dbo.ProizvodnjaNalog') IS NULL
BEGIN
    CREATE TABLE dbo.ProizvodnjaNalog(
      NalogID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
      BrNalog int NOT NULL,
      JedinicaID int NOT NULL,
      Datum datetime NOT NULL,
      Status nvarchar(20) NOT NULL CONSTRAINT DF_ProdNal_Status DEFAULT('OTVOREN'),
      Napomena nvarchar(500) NULL,
      Knjizeno bit NOT NULL CONSTRAINT DF_ProdNal_Knj DEFAULT(0),
      BrNalGK int NULL, BrDokMat int NULL, BrDokGP int NULL,
      PlanskiTrosak decimal(19,2) NOT NULL CONSTRAINT DF_ProdNal_PT DEFAULT(0),
      StvarniTrosak decimal(19,2) NOT NULL CONSTRAINT DF_ProdNal_ST DEFAULT(0),
      DatumZatvaranja datetime NULL
    );
END;
IF OBJECT_ID('dbo.ProizvodnjaNalogGP') IS NULL
BEGIN
    CREATE TABLE dbo.ProizvodnjaNalogGP(
      NalogID int NOT NULL,Rbr int NOT NULL,ReceptID int NOT NULL,SifRobGP int NOT NULL,NazivGP nvarchar(120) NOT NULL,JMJ nvarchar(10) NOT NULL,
      KolicinaPlanska decimal(19,4) NOT NULL,KolicinaStvarna decimal(19,4) NOT NULL,PlanskaVrijednost decimal(19,2) NOT NULL CONSTRAINT DF_PNGP_PV DEFAULT(0),
      CONSTRAINT PK_ProizvodnjaNalogGP PRIMARY KEY(NalogID,Rbr)
    );
END;
IF OBJECT_ID('dbo.ProizvodnjaNalogMaterijal') IS NULL
BEGIN
    CREATE TABLE dbo.ProizvodnjaNalogMaterijal(
      NalogID int NOT NULL,Rbr int NOT NULL,TipMat char(1) NOT NULL,MatID int NOT NULL,Naziv nvarchar(120) NOT NULL,JMJ nvarchar(10) NOT NULL,
      KolicinaPlanska decimal(19,6) NOT NULL,KolicinaStvarna decimal(19,6) NOT NULL,Cijena decimal(19,4) NOT NULL,
      CONSTRAINT PK_ProizvodnjaNalogMaterijal PRIMARY KEY(NalogID,Rbr)
    );
END;
IF OBJECT_ID('dbo.ProizvodnjaPodesenja') IS NULL
BEGIN
    CREATE TABLE dbo.ProizvodnjaPodesenja(
      ID int NOT NULL CONSTRAINT PK_ProizvodnjaPodesenja PRIMARY KEY,
      TipMagMaterijal char(1) NOT NULL CONSTRAINT DF_ProdPod_TMM DEFAULT('S'),
      MagIDMaterijal int NOT NULL CONSTRAINT DF_ProdPod_MIM DEFAULT(1),
      TipObjGP char(1) NOT NULL CONSTRAINT DF_ProdPod_TOG DEFAULT('G'),
      SifObjGP int NOT NULL CONSTRAINT DF_ProdPod_SOG DEFAULT(1),
      AsortimanGP int NOT NULL CONSTRAINT DF_ProdPod_AGP DEFAULT(0),
      AsortimanMaterijal int NOT NULL CONSTRAINT DF_ProdPod_AM DEFAULT(0),
      KontoMaterijal nvarchar(9) NULL,
      KontoGP nvarchar(9) NULL,
      KontoWIP nvarchar(9) NULL,
      KontoOdstupanje nvarchar(9) NULL
    );
    INSERT dbo.ProizvodnjaPodesenja(ID) VALUES(1);
END;
IF NOT EXISTS(SELECT 1 FROM dbo.ProizvodnjaJedinica)
BEGIN
 INSERT dbo.ProizvodnjaJedinica(Sifra,Naziv,TipMagMaterijal,MagIDMaterijal,TipObjGP,SifObjGP)
 SELECT N'P1',N'Proizvodnja 1',TipMagMaterijal,MagIDMaterijal,TipObjGP,SifObjGP FROM dbo.ProizvodnjaPodesenja WHERE ID=1;
END;";
            // The timeout is raised to 60 seconds because the batch may create many tables in one
            // round trip.
            await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 60 };
            await cmd.ExecuteNonQueryAsync();
            await ProductionPostingJournal.EnsureAsync(cn);
        }

 public async Task<List<ProductionMaterialItem>> GetMaterialsAsync(ProductionSettings? settings = null)

 {

 // A caller that already holds settings can pass them in and skip the extra settings query.
 settings ??= await GetSettingsAsync();
        await using var cn = CreateConnection();
        await cn.OpenAsync();
        // A database without the Materijal table yields an empty list rather than a SQL error.
        if (!await TableExistsAsync(cn, "Materijal")) return new List<ProductionMaterialItem>();
        // The sifrob column may be absent in older databases, so the query selects NULL under the
        // same alias in that case.
        bool hasRobaSifra = await ColumnExistsAsync(cn, "Materijal", "sifrob");
        // Only TIP='M' rows are read. Price is the highest per-warehouse CIJENA. If matching rows
        // exist but all their prices are NULL, MAX over ISNULL gives 0 rather than NULL, so the
        // fallback to M.CIJENA applies only when no stock row matches. Stock is the sum of
        // quantities for that warehouse. With rows priced 2.5 and 3.0 holding 10 and 5, CIJENA is
        // 3.0 and STANJE is 15.
        string sql = @"
SELECT M.TIP,M.SIFRA,M.NAZIV,M.JMJ,
       CAST(ISNULL((SELECT MAX(ISNULL(MK2.CIJENA,0)) FROM MaterijalKolicina MK2 WHERE MK2.TIPMAG=@tipmag AND MK2.MAGID=@magid AND MK2.TIPMAT=M.TIP AND MK2.MATID=M.SIFRA),ISNULL(M.CIJENA,0)) AS decimal(19,4)) CIJENA,
       CAST(ISNULL(M.MINKOL,0) AS decimal(19,4)) MINKOL,
       " + (hasRobaSifra ? "M.sifrob" : "NULL") + @" SIFROB,
       CAST(ISNULL((SELECT SUM(ISNULL(MK.KOLICINA,0)) FROM MaterijalKolicina MK
                    WHERE MK.TIPMAG=@tipmag AND MK.MAGID=@magid AND MK.TIPMAT=M.TIP AND MK.MATID=M.SIFRA),0) AS decimal(19,4)) STANJE
FROM Materijal M WHERE M.TIP='M'
ORDER BY M.NAZIV,M.SIFRA;";
        await using var cmd = new SqlCommand(sql, cn);
        // These two values pick the material warehouse that both subqueries read.
        cmd.Parameters.AddWithValue("@tipmag", settings.TipMagMaterijal);
        cmd.Parameters.AddWithValue("@magid", settings.MagIdMaterijal);
        var list = new List<ProductionMaterialItem>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(new ProductionMaterialItem{Tip=Convert.ToString(r["TIP"])?.Trim()??"M",Sifra=Convert.ToInt32(r["SIFRA"]),Naziv=Convert.ToString(r["NAZIV"])?.Trim()??"",Jmj=Convert.ToString(r["JMJ"])?.Trim()??"KOM",Cijena=Convert.ToDecimal(r["CIJENA"]),MinKolicina=Convert.ToDecimal(r["MINKOL"]),SifRob=r["SIFROB"] is not DBNull?Convert.ToInt32(r["SIFROB"]):null,Stanje=Convert.ToDecimal(r["STANJE"])});
        return list;
    }

 public async Task<List<ProductionGpItem>> GetGpItemsAsync(ProductionSettings? settings = null)

 {

 // The settings supply the object for stock and price and the assortment filter.
 settings ??= await GetSettingsAsync();

 await using var cn = CreateConnection();

 await cn.OpenAsync();

 // Without the Robe table the method returns an empty list.
 if (!await TableExistsAsync(cn,"Robe")) return new List<ProductionGpItem>();

 bool hasAs = await ColumnExistsAsync(cn,"Robe","ASORTIMAN");

 // A price column is looked for only when RobaKolicina exists, because it is read from that table.
 bool hasKol = await TableExistsAsync(cn,"RobaKolicina"); bool hasCij = hasKol && await ColumnExistsAsync(cn,"RobaKolicina","CIJENA");

 // The PROIZVOD filter is added only when that column exists. The assortment filter is added only
 // when the column exists and AsortimanGp is above 0, so 0 means all assortments.
 string where = (await ColumnExistsAsync(cn,"Robe","PROIZVOD")?" AND ISNULL(R.PROIZVOD,0)=1 ":"") + (hasAs && settings.AsortimanGp>0 ? " AND R.ASORTIMAN=@asort " : "");

 // Stock and price fall back to a literal 0 when RobaKolicina or its CIJENA column is missing,
 // which keeps the column list fixed.
 string stanje = hasKol ? "ISNULL((SELECT SUM(ISNULL(K.KOLICINA,0)) FROM RobaKolicina K WHERE K.TIPOBJ=@tip AND K.SIFOBJ=@obj AND K.SIFROB=R.SIFROB),0)" : "0";

 string cijena = hasCij ? "ISNULL((SELECT MAX(ISNULL(K.CIJENA,0)) FROM RobaKolicina K WHERE K.TIPOBJ=@tip AND K.SIFOBJ=@obj AND K.SIFROB=R.SIFROB),0)" : "0";
        // WHERE 1=1 lets each optional filter begin with AND.
        string sql = $@"SELECT R.SIFROB,R.NAZIV,R.JMJ,{(hasAs?"ISNULL(R.ASORTIMAN,0)":"0")} AS ASORTIMAN,
CAST({stanje} AS decimal(19,4)) STANJE,CAST({cijena} AS decimal(19,4)) CIJENA FROM Robe R WHERE 1=1 {where} ORDER BY R.NAZIV,R.SIFROB";

 // @asort is added whenever any filter text exists. SQL Server ignores a parameter the text does
 // not reference, so the PROIZVOD-only case still runs.
 await using var cmd=new SqlCommand(sql,cn); cmd.Parameters.AddWithValue("@tip",settings.TipObjGp); cmd.Parameters.AddWithValue("@obj",settings.SifObjGp); if(where.Length>0) cmd.Parameters.AddWithValue("@asort",settings.AsortimanGp);

 var list=new List<ProductionGpItem>(); await using var r=await cmd.ExecuteReaderAsync();

 while(await r.ReadAsync()) list.Add(new ProductionGpItem{SifRob=Convert.ToInt32(r["SIFROB"]),Naziv=Convert.ToString(r["NAZIV"])?.Trim()??"",Jmj=Convert.ToString(r["JMJ"])?.Trim()??"KOM",Asortiman=Convert.ToInt32(r["ASORTIMAN"]),Stanje=Convert.ToDecimal(r["STANJE"]),Cijena=Convert.ToDecimal(r["CIJENA"])});

 return list; }

 /// <summary>
 /// Creates a finished-goods row in Robe and, if a price is given, stores it as a selling price.
 /// The caller needs Edit rights on the Materijalno module.
 /// </summary>
 public async Task<ProductionGpItem> CreateGpItemAsync(string naziv,string jmj,string barkod,int asortiman,decimal cijena)
        {
            await ModuleAccess.DemandAsync("Materijalno", RightAction.Edit);
            if (cijena < 0) throw new InvalidOperationException("Prodajna cijena ne može biti negativna.");
            naziv=(naziv??"").Trim(); if(naziv.Length==0) throw new InvalidOperationException("Naziv GP je obavezan.");
            // A blank unit becomes KOM. A null barcode becomes empty, and an empty barcode is
            // replaced by the new code further down.
            jmj=string.IsNullOrWhiteSpace(jmj)?"KOM":jmj.Trim(); barkod=(barkod??"").Trim();
            // EnsureGpPriceSchemaAsync runs before the transaction begins, on the same connection.
            await using var cn=CreateConnection(); await cn.OpenAsync(); await EnsureGpPriceSchemaAsync(cn);
            await using var tx=(SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable);
            try{
            // UPDLOCK and HOLDLOCK under Serializable keep the read range locked until commit, so
            // concurrent creators wait instead of computing the same next code. An empty table
            // gives 0+1, so the first code is 1.
            await using var cmd=new SqlCommand("SELECT ISNULL(MAX(SIFROB),0)+1 FROM Robe WITH(UPDLOCK,HOLDLOCK)",cn,tx);
            // Values are cut to fit the target lengths. A 60-character name keeps its first 50
            // characters, and an empty barcode with code 1043 becomes "1043".
            int sif=Convert.ToInt32(await cmd.ExecuteScalarAsync()); if(barkod.Length==0) barkod=sif.ToString(); if(barkod.Length>15) barkod=barkod[..15]; if(naziv.Length>50) naziv=naziv[..50]; if(jmj.Length>5) jmj=jmj[..5];
            // The lowest SIFTAR in Tarife becomes the new item's tariff. If no tariff row exists,
            // creation stops before the insert.
            cmd.CommandText="SELECT TOP 1 SIFTAR FROM dbo.Tarife ORDER BY SIFTAR"; var tarObj=await cmd.ExecuteScalarAsync(); if(tarObj==null||tarObj is DBNull) throw new InvalidOperationException("Prvo unesite tarifu za novi GP."); int tariff=Convert.ToInt32(tarObj);
            const string i=@"INSERT Robe(SIFROB,BARKOD,NAZIV,ASORTIMAN,NC,JMJ,MINKOL,NOVSIF,PAK,PROIZVOD,TARID,ZAVTR,TIPTROSKA,TROSAKID,ZAUSTAVI,ESENC,IDESENC,KATID,TIPPROIZV,SIFPROIZV,FIXNAESENC,SYNC)
VALUES(@s,@b,@n,@a,@nc,@j,0,0,1,1,@tar,0,0,0,0,NULL,NULL,NULL,'D',1,0,0)";
            cmd.CommandText=i; cmd.Parameters.AddWithValue("@s",sif);cmd.Parameters.AddWithValue("@b",barkod);cmd.Parameters.AddWithValue("@n",naziv);cmd.Parameters.AddWithValue("@a",asortiman);cmd.Parameters.AddWithValue("@tar",tariff);cmd.Parameters.AddWithValue("@nc",0m);cmd.Parameters.AddWithValue("@j",jmj);await cmd.ExecuteNonQueryAsync();
            // A price of 0 writes no price row. The returned item carries the price in
            // ProdajnaBezPdv and 0 in Cijena.
            if(cijena>0) await WriteGpPriceAsync(cn,tx,sif,cijena,0m);
            await tx.CommitAsync(); return new ProductionGpItem{SifRob=sif,Naziv=naziv,Jmj=jmj,Asortiman=asortiman,Cijena=0m,ProdajnaBezPdv=cijena,Stanje=0m};
            }
            catch{ await tx.RollbackAsync(); throw; }
        }

 /// <summary>
 /// Makes sure a material of type M has a linked Robe row and returns that row as a finished-goods
 /// item.
 /// </summary>
 public async Task<ProductionGpItem> EnsureMaterialRobaLinkAsync(ProductionMaterialItem m)
        {
            if(m.Tip!="M") throw new InvalidOperationException("Automatska veza podržava materijal tipa M.");
            await using var cn=CreateConnection(); await cn.OpenAsync();
            // The link schema is ensured before the transaction opens.
            await talriNix.Shared.Inventory.InventoryItemLinks.EnsureSchemaAsync(cn);
            await using var tx=(SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable);
            try{
            // EnsureRobaForMaterialAsync returns the Robe code linked to the material, and it runs
            // inside this transaction.
            int sif=await talriNix.Shared.Inventory.InventoryItemLinks.EnsureRobaForMaterialAsync(cn,tx,m.Sifra);
            const string gpSql=@"SELECT NAZIV,JMJ,ISNULL(ASORTIMAN,0),ISNULL(NC,0) FROM dbo.Robe WHERE SIFROB=@s";
            await using var gp=new SqlCommand(gpSql,cn,tx); gp.Parameters.AddWithValue("@s",sif);
            // Cijena is filled from the row's NC, with NULL columns read as 0.
            ProductionGpItem result; await using(var rd=await gp.ExecuteReaderAsync()){ await rd.ReadAsync(); result=new ProductionGpItem{SifRob=sif,Naziv=Convert.ToString(rd[0])??"",Jmj=Convert.ToString(rd[1])??"",Asortiman=Convert.ToInt32(rd[2]),Cijena=Convert.ToDecimal(rd[3])}; }
            // m.SifRob is set only after the commit succeeds, so on failure the caller's item
            // stays as it was.
            await tx.CommitAsync(); m.SifRob=sif; return result;
            }catch{ await tx.RollbackAsync(); throw; }
        }

        public async Task<List<ProductionRecipe>> GetRecipesAsync()
        {
            // The schema check runs on every call, on its own connection, so the joined tables
            // exist before the read.
            await EnsureSchemaAsync();
            await using var cn = CreateConnection(); await cn.OpenAsync();
            var list=new List<ProductionRecipe>();
            // The left joins keep recipes that lack an extra row or tariff, using quantity 1,
            // empty description and PDV 0. The barcode comes from the Robe row named by SIFPROIZV.
            const string sql=@"SELECT K.SIFROB,K.NAZIV,K.JMJ,K.SIFPROIZV,ISNULL(K.CIJENA,0),ISNULL(K.SIFTAR,1),
                         ISNULL(E.Kolicina,1) Kolicina,ISNULL(E.Opis,'') Opis,ISNULL(T.PPP,0) PDV,ISNULL(R.BARKOD,'') Barkod
                  FROM KPOpis K LEFT JOIN talriNix_KPOpisExtra E ON E.SIFROB=K.SIFROB
                  LEFT JOIN TARIFE T ON T.SIFTAR=K.SIFTAR
                  LEFT JOIN Robe R ON R.SIFROB=K.SIFPROIZV
                  ORDER BY K.SIFROB";
            await using var cmd=new SqlCommand(sql,cn);
            await using var r=await cmd.ExecuteReaderAsync();
            while(await r.ReadAsync()) list.Add(new ProductionRecipe{ReceptId=Convert.ToInt32(r[0]),SifRobGp=Convert.ToInt32(r[0]),NazivGp=r[1]?.ToString()?.Trim()??"",Jmj=r[2]?.ToString()?.Trim()??"KOM",SifProizv=r[3]==DBNull.Value?null:Convert.ToInt32(r[3]),Cijena=Convert.ToDecimal(r[4]),SifTar=Convert.ToInt32(r[5]),Kolicina=Convert.ToDecimal(r[6]),Opis=r[7]?.ToString()?.Trim()??"",PdvStopa=Convert.ToDecimal(r[8]),Barkod=r[9]?.ToString()?.Trim()??"",Aktivan=true});
            // The reader is closed first because the child loads below reuse this connection.
            // Without MARS, a SqlConnection cannot run another command while a reader is open.
            await r.DisposeAsync();
            // Children are loaded one recipe at a time, with one call per recipe.
            foreach(var x in list) await LoadLegacyRecipeChildrenAsync(cn,x);
            return list;
        }
 }

}
