SCRIPT
1
-- Objekti baze Settings koje program koristi, a ne kreira sam (Firme, Korisnici, Verzija, Napomene i
-- talriNix_ModuleSessions kreira kod). DatabaseInstallerService.CreateSettingsAsync izvršava skriptu u novoj bazi.

-- Tipovi dokumenata po vrsti prometa (ROBNOMP, ROBNOVP, NIVELACMP, NIVELACVP, POPISMP, POPISVP).
CREATE TABLE dbo.Dokumenta(
 TIPPROMETA nvarchar(20) NOT NULL, TIPDOKU int NOT NULL, KRATAKOPIS nvarchar(20) NULL, OPIS nvarchar(100) NULL,
 CONSTRAINT PK_Dokumenta PRIMARY KEY(TIPPROMETA,TIPDOKU));
GO
-- Kolone tabela (gridova) po korisniku.
CREATE TABLE dbo.GridSettings(
 UserName nvarchar(50) NOT NULL, GridID int NOT NULL, COLPOSITION int NOT NULL, NAME nvarchar(100) NOT NULL,
 ALIGNMENT int NOT NULL DEFAULT(0), COLSIZE float NOT NULL DEFAULT(80), FORMAT nvarchar(30) NULL,
 DBNAME nvarchar(100) NULL, DBTYPE int NOT NULL DEFAULT(0),
 CONSTRAINT PK_GridSettings PRIMARY KEY(UserName,GridID,COLPOSITION));
GO
CREATE PROCEDURE dbo.GetGridSettings @user nvarchar(50), @id int
AS
BEGIN
 SET NOCOUNT ON;
 SELECT COLPOSITION, NAME, ALIGNMENT, COLSIZE, ISNULL(FORMAT,'') FORMAT, ISNULL(DBNAME,'') DBNAME, DBTYPE
 FROM dbo.GridSettings WHERE UserName=@user AND GridID=@id
 ORDER BY COLPOSITION;
END
GO
