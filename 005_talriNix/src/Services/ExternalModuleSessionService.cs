/*
 * Creates short-lived session tokens for external modules. CreateAsync needs a selected Firma and
 * a logged-in User in AppSession, then makes a random URL-safe token. It stores only the token's
 * SHA-256 hash, together with a snapshot of the user's identity and module flags, the Firma
 * database and year, and connection settings. On one open connection it first runs
 * EnsureSchemaAsync to create or extend the table, then inserts the row, then runs CleanupAsync to
 * purge old rows. The plain token goes back to the caller and is never written to the table.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;
using talriNix.Data;

namespace talriNix.Services;

public sealed class ExternalModuleSessionService
{
    private const string TableName = "dbo.talriNix_ModuleSessions";

    /// <summary>
    /// The lifetime defaults to five minutes when null. The call throws InvalidOperationException
    /// before any database work if the session lacks a Firma or User.
    /// </summary>
    public async Task<string> CreateAsync(string moduleName, TimeSpan? lifetime = null)
    {
        if (AppSession.Firma is null) throw new InvalidOperationException("Nije odabrana firma.");
        if (AppSession.User is null) throw new InvalidOperationException("Nije prijavljen korisnik.");

        // 32 random bytes encode to 44 Base64 characters, one of them '=' padding. Trimming leaves
        // 43 characters, and swapping '+' and '/' for '-' and '_' makes the token URL-safe.
        var tokenBytes = RandomNumberGenerator.GetBytes(32);
        var token = Convert.ToBase64String(tokenBytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The hash is taken over the UTF-8 bytes of the final URL-safe text, not over the raw
        // random bytes. Any later lookup must hash the token string the same way to find the row.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(token));
        // Expiry uses this machine's UTC clock, while CreatedAtUtc in the insert comes from the
        // server's SYSUTCDATETIME().
        var expires = DateTime.UtcNow.Add(lifetime ?? TimeSpan.FromMinutes(5));

        await using var cn = DbConnectionFactory.Create(AppSession.Config, AppSession.Config.SettingsDatabase);
        await cn.OpenAsync();
        // The schema check runs on every call before the insert, so the insert can rely on every
        // column it names.
        await EnsureSchemaAsync(cn);

        await using var cmd = new SqlCommand(@"
INSERT INTO dbo.talriNix_ModuleSessions
(TokenHash,ModuleName,UserID,UserName,Ime,Prezime,Admin,FirmaIDf,Baza,BazaGodina,
 GlavnaKnjiga,Blagajna,Inventar,Veleprodaja,Maloprodaja,Materijalno,Fakture,Plate,KifKuf,FiskalnaKasa,
 SqlServer,SettingsBaza,SqlUser,SqlPassword,IntegratedSecurity,MachineName,CreatedAtUtc,ExpiresAtUtc,ConsumedAtUtc,Revoked)
VALUES
(@h,@m,@uid,@un,@ime,@prez,@adm,@fid,@baza,@god,
 @gk,@bl,@inv,@vp,@mp,@mat,@fak,@pl,@kk,@fk,
 @srv,@sdb,@sqlu,@sqlp,@isec,@mach,SYSUTCDATETIME(),@exp,NULL,0);", cn);
        // The explicit VarBinary length of 32 matches the TokenHash column and the SHA-256 output
        // size. The unique index on TokenHash makes a duplicate hash fail the insert.
        cmd.Parameters.Add("@h", System.Data.SqlDbType.VarBinary, 32).Value = hash;
        cmd.Parameters.AddWithValue("@m", moduleName);
        cmd.Parameters.AddWithValue("@uid", AppSession.User.ID);
        cmd.Parameters.AddWithValue("@un", AppSession.User.UserName ?? "");
        cmd.Parameters.AddWithValue("@ime", AppSession.User.Ime ?? "");
        cmd.Parameters.AddWithValue("@prez", AppSession.User.Prezime ?? "");
        cmd.Parameters.AddWithValue("@adm", AppSession.User.Admin);
        cmd.Parameters.AddWithValue("@fid", AppSession.Firma.FirmaIDf);
        cmd.Parameters.AddWithValue("@baza", AppSession.Firma.Baza ?? "");
        cmd.Parameters.AddWithValue("@god", AppSession.Firma.BazaGodina);
        cmd.Parameters.AddWithValue("@gk", AppSession.User.GlavnaKnjiga);
        cmd.Parameters.AddWithValue("@bl", AppSession.User.Blagajna);
        cmd.Parameters.AddWithValue("@inv", AppSession.User.Inventar);
        cmd.Parameters.AddWithValue("@vp", AppSession.User.Veleprodaja);
        cmd.Parameters.AddWithValue("@mp", AppSession.User.Maloprodaja);
        cmd.Parameters.AddWithValue("@mat", AppSession.User.Materijalno);
        cmd.Parameters.AddWithValue("@fak", AppSession.User.Fakture);
        cmd.Parameters.AddWithValue("@pl", AppSession.User.Plate);
        cmd.Parameters.AddWithValue("@kk", AppSession.User.KifKuf);
        cmd.Parameters.AddWithValue("@fk", AppSession.User.FiskalnaKasa);
        cmd.Parameters.AddWithValue("@srv", AppSession.Config.Server ?? "");
        // Falls back to "Settings" when no settings database is configured.
        cmd.Parameters.AddWithValue("@sdb", AppSession.Config.SettingsDatabase ?? "Settings");
        // Under integrated security the SQL user is stored as an empty string instead of the
        // configured name.
        cmd.Parameters.AddWithValue("@sqlu", AppSession.Config.IntegratedSecurity ? "" : (AppSession.Config.SqlUser ?? ""));
        cmd.Parameters.AddWithValue("@sqlp", DBNull.Value);
        cmd.Parameters.AddWithValue("@isec", AppSession.Config.IntegratedSecurity);
        cmd.Parameters.AddWithValue("@mach", Environment.MachineName);
        cmd.Parameters.AddWithValue("@exp", expires);
        await cmd.ExecuteNonQueryAsync();
        // Cleanup runs only after a successful insert, because a failed insert throws first.
        await CleanupAsync(cn);
        return token;
    }

    /// <summary>
    /// The batch is idempotent. It creates the table and its unique TokenHash index and
    /// ExpiresAtUtc index only when the table is absent. Each later ALTER adds one column only if
    /// COL_LENGTH reports it missing, so older tables gain the columns the insert needs.
    /// </summary>
    private static async Task EnsureSchemaAsync(SqlConnection cn)
    {
        await using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.talriNix_ModuleSessions','U') IS NULL
BEGIN
    CREATE TABLE dbo.talriNix_ModuleSessions(
        SessionID bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_talriNix_ModuleSessions PRIMARY KEY,
        TokenHash varbinary(32) NOT NULL,
        ModuleName nvarchar(50) NOT NULL,
        UserID int NOT NULL,
        UserName nvarchar(100) NOT NULL,
        Ime nvarchar(100) NULL,
        Prezime nvarchar(100) NULL,
        Admin bit NOT NULL CONSTRAINT DF_talriNix_ModuleSessions_Admin DEFAULT(0),
        FirmaIDf int NOT NULL CONSTRAINT DF_talriNix_ModuleSessions_FirmaIDf DEFAULT(0),
        Baza nvarchar(128) NOT NULL,
        BazaGodina int NOT NULL,
        GlavnaKnjiga int NOT NULL DEFAULT(0),
        Blagajna int NOT NULL DEFAULT(0),
        Inventar int NOT NULL DEFAULT(0),
        Veleprodaja int NOT NULL DEFAULT(0),
        Maloprodaja int NOT NULL DEFAULT(0),
        Materijalno int NOT NULL DEFAULT(0),
        Fakture int NOT NULL DEFAULT(0),
        Plate int NOT NULL DEFAULT(0),
        KifKuf int NOT NULL DEFAULT(0),
        FiskalnaKasa int NOT NULL DEFAULT(0),
        SqlServer nvarchar(256) NULL,
        SettingsBaza nvarchar(128) NULL,
        SqlUser nvarchar(128) NULL,
        SqlPassword nvarchar(512) NULL,
        IntegratedSecurity bit NOT NULL DEFAULT(0),
        MachineName nvarchar(128) NOT NULL,
        CreatedAtUtc datetime2(0) NOT NULL,
        ExpiresAtUtc datetime2(0) NOT NULL,
        ConsumedAtUtc datetime2(0) NULL,
        Revoked bit NOT NULL DEFAULT(0)
    );
    CREATE UNIQUE INDEX UX_talriNix_ModuleSessions_TokenHash ON dbo.talriNix_ModuleSessions(TokenHash);
    CREATE INDEX IX_talriNix_ModuleSessions_Expiry ON dbo.talriNix_ModuleSessions(ExpiresAtUtc);
END;
IF COL_LENGTH('dbo.talriNix_ModuleSessions','Plate') IS NULL ALTER TABLE dbo.talriNix_ModuleSessions ADD Plate int NOT NULL CONSTRAINT DF_talriNix_ModuleSessions_Plate DEFAULT(0);
IF COL_LENGTH('dbo.talriNix_ModuleSessions','SqlServer') IS NULL ALTER TABLE dbo.talriNix_ModuleSessions ADD SqlServer nvarchar(256) NULL;
IF COL_LENGTH('dbo.talriNix_ModuleSessions','SettingsBaza') IS NULL ALTER TABLE dbo.talriNix_ModuleSessions ADD SettingsBaza nvarchar(128) NULL;
IF COL_LENGTH('dbo.talriNix_ModuleSessions','SqlUser') IS NULL ALTER TABLE dbo.talriNix_ModuleSessions ADD SqlUser nvarchar(128) NULL;
IF COL_LENGTH('dbo.talriNix_ModuleSessions','SqlPassword') IS NULL ALTER TABLE dbo.talriNix_ModuleSessions ADD SqlPassword nvarchar(512) NULL;
IF COL_LENGTH('dbo.talriNix_ModuleSessions','IntegratedSecurity') IS NULL ALTER TABLE dbo.talriNix_ModuleSessions ADD IntegratedSecurity bit NOT NULL CONSTRAINT DF_talriNix_ModuleSessions_IntegratedSecurity DEFAULT(0);", cn);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Deletes rows that expired more than two days ago, or were consumed more than two days ago.
    /// For example, a row that expired at 10:00 on one day survives until 10:00 two days later. A
    /// just-inserted row with a positive lifetime matches neither condition.
    /// </summary>
    private static async Task CleanupAsync(SqlConnection cn)
    {
        await using var cmd = new SqlCommand("DELETE FROM dbo.talriNix_ModuleSessions WHERE ExpiresAtUtc < DATEADD(day,-2,SYSUTCDATETIME()) OR (ConsumedAtUtc IS NOT NULL AND ConsumedAtUtc < DATEADD(day,-2,SYSUTCDATETIME()));", cn);
        await cmd.ExecuteNonQueryAsync();
    }
}
