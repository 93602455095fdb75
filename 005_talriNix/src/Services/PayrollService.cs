/*
 * Creates and upgrades the payroll database and binds the selected company to it. EnsureReadyAsync
 * requires the database to exist, while CreateDatabaseAndInitializeAsync first creates it through
 * master. Both then assign FirmaIDf in the settings database, run the schema batches and call
 * EnsureCompanyAsync, returning AppSession.Firma.FirmaIDf.
 */
using talriNix.Data;
using talriNix.Models;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

/// <summary>
/// Platni modul vodi u zasebnoj bazi talriNix_PLATE.
/// talriNix_PLATE se veže preko stabilnog FirmaIDf u centralnoj tablici dbo.Firme.
/// </summary>
public sealed partial class PayrollService
{
    public const string PayrollDatabase = "talriNix_PLATE";

    /// <summary>
    /// Queries master because the payroll database may be missing; DB_ID returns NULL for an
    /// unknown name, which the CASE turns into 0.
    /// </summary>
    public async Task<bool> DatabaseExistsAsync()
    {
        if (AppSession.Config is null) throw new InvalidOperationException("SQL konfiguracija nije učitana.");
        await using SqlConnection master = DbConnectionFactory.Create(AppSession.Config, "master");
        await master.OpenAsync();
        await using SqlCommand cmd = new("SELECT CASE WHEN DB_ID(@db) IS NULL THEN 0 ELSE 1 END", master);
        cmd.Parameters.AddWithValue("@db", PayrollDatabase);
        object? c = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(c) == 1;
    }

    public async Task<int> EnsureReadyAsync()
    {
        if (AppSession.Firma is null) throw new InvalidOperationException("Nije odabrana firma.");
        if (!await DatabaseExistsAsync())
            throw new InvalidOperationException(
                $"Baza {PayrollDatabase} ne postoji. Otvorite modul Plate i izaberite 'Kreiraj bazu'.");

        await EnsureStableCompanyIdAsync();
        await EnsureSchemaAsync();
        await EnsureCompanyAsync();
        return AppSession.Firma.FirmaIDf;
    }

    /// <summary>Stvara bazu ako ne postoji i primjenjuje shemu.</summary>
    public async Task<int> CreateDatabaseAndInitializeAsync()
    {
        if (AppSession.Firma is null) throw new InvalidOperationException("Nije odabrana firma.");
        await EnsureStableCompanyIdAsync();

        await using (SqlConnection master = DbConnectionFactory.Create(AppSession.Config!, "master"))
        {
            await master.OpenAsync();
            // The name is written into the SQL instead of using PayrollDatabase, so both must name
            // the same database.
            await using SqlCommand c = new("IF DB_ID(N'talriNix_PLATE') IS NULL CREATE DATABASE [talriNix_PLATE] COLLATE Croatian_CI_AS;", master);
            await c.ExecuteNonQueryAsync();
        }

        await EnsureSchemaAsync();
        await EnsureCompanyAsync();
        return AppSession.Firma.FirmaIDf;
    }

    /// <summary>
    /// Osigurava stabilan FirmaIDf u centralnoj tablici Firme i veže trenutnu firmu.
    /// Firme s istim BazaPrefix dijele isti FirmaIDf.
    /// </summary>
    private async Task EnsureStableCompanyIdAsync()
    {
        Firma f = AppSession.Firma!;
        await using SqlConnection cn = DbConnectionFactory.Create(AppSession.Config!, AppSession.Config!.SettingsDatabase);
        await cn.OpenAsync();

        // This runs as its own command so the next batch, which names FirmaIDf, compiles.
        await using (SqlCommand alter = new(
            "IF COL_LENGTH('dbo.Firme','FirmaIDf') IS NULL ALTER TABLE dbo.Firme ADD FirmaIDf int NULL;", cn))
            await alter.ExecuteNonQueryAsync();

        // TABLOCKX with HOLDLOCK keeps dbo.Firme locked until COMMIT, so concurrent callers cannot
        // compute the same new id. The id of the prefix row with the smallest BazaGodina is
        // reused; otherwise MAX+1 is taken, e.g. 4 gives 5.
        await using SqlCommand cmd = new(@"
SET XACT_ABORT ON;
BEGIN TRAN;
DECLARE @id int;
SELECT TOP 1 @id=FirmaIDf FROM dbo.Firme WITH (TABLOCKX, HOLDLOCK) WHERE BazaPrefix=@p AND FirmaIDf IS NOT NULL ORDER BY BazaGodina;
IF @id IS NULL BEGIN SELECT @id=ISNULL(MAX(FirmaIDf),0)+1 FROM dbo.Firme; END;
UPDATE dbo.Firme SET FirmaIDf=@id WHERE BazaPrefix=@p AND FirmaIDf IS NULL;
COMMIT;
SELECT @id;", cn);
        cmd.Parameters.AddWithValue("@p", f.BazaPrefix);
        f.FirmaIDf = Convert.ToInt32(await cmd.ExecuteScalarAsync());

    }

    private async Task EnsureSchemaAsync()
    {
        await using SqlConnection cn = DbConnectionFactory.Create(AppSession.Config!, PayrollDatabase);
        await cn.OpenAsync();

        // A failing batch throws and skips the rest.
        foreach (string batch in SchemaBatches())
        {
            await using SqlCommand cmd = new(batch, cn) { CommandTimeout = 60 };
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
