/*
 * Stores and checks SQL Server rows for dependent-cost kinds (TIP=1 in dbo.ZavisniTroskovi) and
 * for goods documents, and each method opens its own connection from the shared connection string.
 * The upsert first brings the table to the expected shape and base rows outside any transaction.
 * It then checks the account, picks or reuses a code and writes one row inside a serializable
 * transaction, which it either commits or rolls back before rethrowing.
 */
using System.Data;
using System.Windows;
using Microsoft.Data.SqlClient;
using FinansWpf.Models;

namespace FinansWpf.Data;

public sealed partial class FinansRepository
{
    /// <summary>
    /// Connection string each method uses to open a fresh SqlConnection; no connection is kept
    /// between calls.
    /// </summary>
    private readonly string _cs;

    /// <summary>
    /// Returns the code written: a new code when sifra is null (insert), otherwise the given code
    /// (update of OPIS and KONTO_TROSKA only).
    /// </summary>
    public async Task<int> UpsertZavisniTrosakAsync(int? sifra, string opis, string konto)
    {
        // Trimming comes before the checks, so a description of only spaces fails as empty. An
        // empty account passes, skips the chart lookup and is stored as an empty string.
        opis = opis.Trim(); konto = konto.Trim();
        if (opis.Length == 0 || opis.Length > 30 || konto.Length > 30) throw new ArgumentException("Naziv je obavezan, najviše 30 znakova. Konto: najviše 30 znakova.");
        await using var c = new SqlConnection(_cs); await c.OpenAsync();
        // Upravljanje šemom se radi prije transakcije, da kasnija pisanja ne zaraze tu transakciju. Na postojećoj tabeli ova naredba ne mijenja nijednu šifru, opis ni konto.
        await using (var setup = new SqlCommand(@"
IF OBJECT_ID('dbo.ZavisniTroskovi','U') IS NULL
BEGIN
 CREATE TABLE dbo.ZavisniTroskovi(
 TIP tinyint NOT NULL,TROSAK smallint NOT NULL,OPIS nvarchar(30) NULL,ZIRO nvarchar(30) NULL,
 PROCENAT tinyint NOT NULL DEFAULT(0),VRIJEDNOST float NOT NULL DEFAULT(0),SIFTAR smallint NULL,
 ULAZNA tinyint NOT NULL DEFAULT(0),SIFROB int NOT NULL DEFAULT(0),SYNC tinyint NOT NULL DEFAULT(0),
 CONSTRAINT PK_ZavisniTroskovi PRIMARY KEY(TIP,TROSAK));
END;
IF COL_LENGTH('dbo.ZavisniTroskovi','KONTO_TROSKA') IS NULL
 ALTER TABLE dbo.ZavisniTroskovi ADD KONTO_TROSKA nvarchar(30) NULL;
-- Početni sadržaj samo ako nema troškova TIP=1. Postojeće šifre/opisi/konta se ne prepisuju.
IF NOT EXISTS(SELECT 1 FROM dbo.ZavisniTroskovi WHERE TIP=1)
BEGIN
 DECLARE @tar smallint=(SELECT TOP(1) SIFTAR FROM dbo.Tarife ORDER BY SIFTAR);
 INSERT dbo.ZavisniTroskovi(TIP,TROSAK,OPIS,ZIRO,PROCENAT,VRIJEDNOST,SIFTAR)
 VALUES(1,1,N'Carina','',0,0,@tar),(1,2,N'Ostali troškovi','',0,0,@tar),
 (1,7,N'Trošak KUF','',0,0,@tar),(1,8,N'Trošak KUF TN','',0,0,@tar),
 (1,100,N'Prevoz van BiH','',0,0,@tar),(1,101,N'Prevoz unutar BiH','',0,0,@tar),
 (1,102,N'Špedicija','',0,0,@tar),(1,103,N'Osiguranje','',0,0,@tar);
END;
-- Dodaj nedostajuće osnovne vrste bez promjene postojećih šifri ili opisa.
INSERT dbo.ZavisniTroskovi(TIP,TROSAK,OPIS,ZIRO,PROCENAT,VRIJEDNOST,SIFTAR)
SELECT 1,d.Sifra,d.Opis,'',0,0,(SELECT TOP(1) SIFTAR FROM dbo.Tarife ORDER BY SIFTAR)
FROM (VALUES(100,N'Prevoz van BiH'),(101,N'Prevoz unutar BiH'),(102,N'Špedicija'),(103,N'Osiguranje')) d(Sifra,Opis)
WHERE NOT EXISTS(SELECT 1 FROM dbo.ZavisniTroskovi z WHERE z.TIP=1 AND z.TROSAK=d.Sifra)
AND NOT EXISTS(SELECT 1 FROM dbo.ZavisniTroskovi z WHERE z.TIP=1 AND z.OPIS=d.Opis);", c)) await setup.ExecuteNonQueryAsync();
        // SERIALIZABLE blokira paralelni izbor iste slobodne šifre.
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            if (konto.Length > 0)
            {
                // The lookup uses the transaction, so the account is checked against the same
                // state the write sees.
                await using var check = new SqlCommand("SELECT COUNT(*) FROM dbo.Konta WHERE KONTO=@k", c, tx);
                check.Parameters.AddWithValue("@k", konto);
                if (Convert.ToInt32(await check.ExecuteScalarAsync()) == 0) throw new InvalidOperationException("Konto ne postoji u kontnom planu.");
            }
            int s = sifra ?? 0;
            if (!sifra.HasValue)
            {
                // UPDLOCK with HOLDLOCK keeps the TIP=1 rows locked until commit, so two callers
                // cannot read the same maximum. For example, codes 1, 2, 7, 8 and 100 to 103 give
                // 104 as the next code, and no TIP=1 rows give 1.
                await using var seq = new SqlCommand("SELECT ISNULL(MAX(CONVERT(int,TROSAK)),0)+1 FROM dbo.ZavisniTroskovi WITH(UPDLOCK,HOLDLOCK) WHERE TIP=1", c, tx);
                // TROSAK is smallint, so a maximum of 32767 yields 32768 and no code is left.
                s = Convert.ToInt32(await seq.ExecuteScalarAsync()); if (s > 32767) throw new InvalidOperationException("Nema slobodne šifre troška.");
            }
            string sql = !sifra.HasValue ?
                "INSERT dbo.ZavisniTroskovi(TIP,TROSAK,OPIS,ZIRO,PROCENAT,VRIJEDNOST,SIFTAR,ULAZNA,SIFROB,SYNC,KONTO_TROSKA) VALUES(1,@s,@o,'',0,0,(SELECT TOP(1) SIFTAR FROM dbo.Tarife ORDER BY SIFTAR),0,0,0,@k)" :
                "UPDATE dbo.ZavisniTroskovi SET OPIS=@o,KONTO_TROSKA=@k WHERE TIP=1 AND TROSAK=@s";
            await using var cmd = new SqlCommand(sql, c, tx);
            cmd.Parameters.AddWithValue("@s", s); cmd.Parameters.AddWithValue("@o", opis); cmd.Parameters.AddWithValue("@k", konto);
            // Updating a code that was deleted meanwhile touches zero rows, and this check turns
            // that into an error and a rollback.
            if (await cmd.ExecuteNonQueryAsync() != 1) throw new InvalidOperationException("Trošak više ne postoji. Osvježi šifrarnik.");
            await tx.CommitAsync(); return s;
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Returns true only if dbo.Dokumenta has a row with the same kind, number and year. It reads
    /// outside any transaction.
    /// </summary>
    public async Task<bool> PostojiRobniDokumentaAsync(RobniDokument d)
    {
        await using var c = new SqlConnection(_cs);
        await c.OpenAsync();
        await using var da = new SqlCommand("SELECT TOP(1) 1 FROM dbo.Dokumenta WHERE SIFVRS=@S AND BRDOK=@B AND GOD=@G", c);
        da.Parameters.AddWithValue("@S", d.Tip);
        da.Parameters.AddWithValue("@B", d.Broj);
        da.Parameters.AddWithValue("@G", d.Godina);
        await using var rd = await da.ExecuteReaderAsync();
        return await rd.ReadAsync();
    }
}
