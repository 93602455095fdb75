/*
 * Holds two SQL Server scripts as string constants. Each step checks first whether its table,
 * column or rows already exist, so the scripts can be run again without error. One script creates
 * a snapshot table with a row per object, document and item. The other creates and seeds the table
 * of dependent cost types.
 */
namespace talriNix.Shared.Inventory;

public static class InventoryBeforePostingSchema{
    /// <summary>
    /// The primary key allows only one row per item in a given document. An existing table is left
    /// as it is.
    /// </summary>
    public const string Sql=
"IF OBJECT_ID('dbo.FinansLagerPrijeDokumenta','U') IS NULL\r\n"+
"CREATE TABLE dbo.FinansLagerPrijeDokumenta(\r\n"+
" ID bigint IDENTITY(1,1) NOT NULL,\r\n"+
" TIPOBJ char(1) NOT NULL,SIFOBJ int NOT NULL,TIPDOK int NOT NULL,BRDOK int NOT NULL,SIFROB int NOT NULL,\r\n"+
" POSTOJAO bit NOT NULL,KOLICINA float NOT NULL,FC float NOT NULL,NC float NOT NULL,CIJENA float NOT NULL,\r\n"+
" CONSTRAINT PK_FinansLagerPrijeDokumenta PRIMARY KEY(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,SIFROB));";
}

/// <summary>
/// KONTO_TROSKA is added outside the CREATE block so that tables created earlier also gain the
/// column.
/// </summary>
public static class ZavisniTroskoviSchema{
    /// <summary>
    /// The eight default rows are inserted only when no TIP=1 row exists. Their SIFTAR is the
    /// lowest tariff code, or NULL if dbo.Tarife is empty. The final INSERT then adds any of codes
    /// 100 to 103 whose code or whose description is not yet used under TIP=1. A renumbered entry
    /// with the same description is therefore not added again.
    /// </summary>
    public const string Sql=
"\r\n"+
"IF OBJECT_ID('dbo.ZavisniTroskovi','U') IS NULL\r\n"+
"BEGIN\r\n"+
" CREATE TABLE dbo.ZavisniTroskovi(\r\n"+
" TIP tinyint NOT NULL,TROSAK smallint NOT NULL,OPIS nvarchar(30) NULL,ZIRO nvarchar(30) NULL,\r\n"+
" PROCENAT tinyint NOT NULL DEFAULT(0),VRIJEDNOST float NOT NULL DEFAULT(0),SIFTAR smallint NULL,\r\n"+
" ULAZNA tinyint NOT NULL DEFAULT(0),SIFROB int NOT NULL DEFAULT(0),SYNC tinyint NOT NULL DEFAULT(0),\r\n"+
" CONSTRAINT PK_ZavisniTroskovi PRIMARY KEY(TIP,TROSAK));\r\n"+
"END;\r\n"+
"IF COL_LENGTH('dbo.ZavisniTroskovi','KONTO_TROSKA') IS NULL\r\n"+
" ALTER TABLE dbo.ZavisniTroskovi ADD KONTO_TROSKA nvarchar(30) NULL;\r\n"+
"-- Početni sadržaj samo ako nema troškova TIP=1. Postojeće šifre/opisi/konta se ne prepisuju.\r\n"+
"IF NOT EXISTS(SELECT 1 FROM dbo.ZavisniTroskovi WHERE TIP=1)\r\n"+
"BEGIN\r\n"+
" DECLARE @tar smallint=(SELECT TOP(1) SIFTAR FROM dbo.Tarife ORDER BY SIFTAR);\r\n"+
" INSERT dbo.ZavisniTroskovi(TIP,TROSAK,OPIS,ZIRO,PROCENAT,VRIJEDNOST,SIFTAR)\r\n"+
" VALUES(1,1,N'Carina','',0,0,@tar),(1,2,N'Ostali troškovi','',0,0,@tar),\r\n"+
" (1,7,N'Trošak KUF','',0,0,@tar),(1,8,N'Trošak KUF TN','',0,0,@tar),\r\n"+
" (1,100,N'Prevoz van BiH','',0,0,@tar),(1,101,N'Prevoz unutar BiH','',0,0,@tar),\r\n"+
" (1,102,N'Špedicija','',0,0,@tar),(1,103,N'Osiguranje','',0,0,@tar);\r\nEND;\r\n"+
"-- Dodaj nedostajuće osnovne vrste bez promjene postojećih šifri ili opisa.\r\n"+
"INSERT dbo.ZavisniTroskovi(TIP,TROSAK,OPIS,ZIRO,PROCENAT,VRIJEDNOST,SIFTAR)\r\n"+
"SELECT 1,d.Sifra,d.Opis,'',0,0,(SELECT TOP(1) SIFTAR FROM dbo.Tarife ORDER BY SIFTAR)\r\n"+
"FROM (VALUES(100,N'Prevoz van BiH'),(101,N'Prevoz unutar BiH'),(102,N'Špedicija'),(103,N'Osiguranje')) d(Sifra,Opis)\r\n"+
"WHERE NOT EXISTS(SELECT 1 FROM dbo.ZavisniTroskovi z WHERE z.TIP=1 AND z.TROSAK=d.Sifra)\r\n"+
"AND NOT EXISTS(SELECT 1 FROM dbo.ZavisniTroskovi z WHERE z.TIP=1 AND z.OPIS=d.Opis);";
}
