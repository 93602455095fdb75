/*
 * Turns a one-time module token into a user session: the token's SHA-256 hash is looked up among
 * unrevoked, unexpired, unconsumed Robno rows in the settings database named by the bootstrap
 * registry values. The matching row supplies the user fields and a connection profile whose empty
 * values fall back to the bootstrap ones. The session is then checked against this machine's name
 * and the user's rights. Its profile is applied, and its main connection must open the expected
 * database. Only after all of that is the row marked consumed, so a failing check leaves the token
 * usable until it expires.
 */
using System;
using System.Data;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace FinansWpf.Services;

/// <summary>Validates and consumes the one-time talriNix session token.</summary>
public sealed class ErpModuleSessionService
{
    public async Task<(bool ok, string error, ErpModuleSession? session)> ValidateAsync(string token)
    {
        // Blank or whitespace tokens are rejected before any registry or database access.
        if (string.IsNullOrWhiteSpace(token)) return (false, "Nedostaje talriNix session token.", null);
        var boot = RegistrySettings.LoadBootstrap();
        // Only the 32-byte hash is sent to the server, where it is matched against the
        // VarBinary(32) TokenHash column.
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(token));
        await using var conn = new SqlConnection(boot.SettingsConnectionString);
        await conn.OpenAsync();
        await using (var cmd = new SqlCommand(@"
SELECT TOP 1 SessionID,UserID,UserName,Ime,Prezime,Admin,FirmaIDf,Baza,BazaGodina,
       Veleprodaja,Maloprodaja,FiskalnaKasa,MachineName,
       SqlServer,SettingsBaza,SqlUser,SqlPassword,IntegratedSecurity
FROM dbo.talriNix_ModuleSessions
WHERE TokenHash=@h AND ModuleName=N'Robno' AND Revoked=0
  AND ExpiresAtUtc>=SYSUTCDATETIME() AND ConsumedAtUtc IS NULL;", conn))
        {
            cmd.Parameters.Add("@h", SqlDbType.VarBinary, 32).Value = hash;
            await using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return (false, "Sesija nije važeća, već je iskorištena ili je istekla. Pokrenite Robno iz glavnog talriNix programa.", null);
            var sid = Convert.ToInt64(r["SessionID"]);
            var machine = Convert.ToString(r["MachineName"]) ?? "";
            var s = new ErpModuleSession
            {
                UserID = Convert.ToInt32(r["UserID"]),
                UserName = Convert.ToString(r["UserName"]) ?? "",
                Ime = Convert.ToString(r["Ime"]) ?? "",
                Prezime = Convert.ToString(r["Prezime"]) ?? "",
                Admin = Convert.ToBoolean(r["Admin"]),
                FirmaIDf = Convert.ToInt32(r["FirmaIDf"]),
                Baza = Convert.ToString(r["Baza"]) ?? "",
                BazaGodina = Convert.ToInt32(r["BazaGodina"]),
                Veleprodaja = Convert.ToInt32(r["Veleprodaja"]),
                Maloprodaja = Convert.ToInt32(r["Maloprodaja"]),
                FiskalnaKasa = Convert.ToInt32(r["FiskalnaKasa"])
            };
            // Blank or whitespace SqlServer, SettingsBaza and SqlUser fall back to the bootstrap
            // values. A NULL SqlPassword is not a string, so it falls back too, while a NULL
            // IntegratedSecurity reads as false.
            var rs = new RegistrySettings
            {
                Server = Convert.ToString(r["SqlServer"])?.Trim() is { Length: > 0 } serv ? serv : boot.Server,
                SettingsDatabase = Convert.ToString(r["SettingsBaza"])?.Trim() is { Length: > 0 } sb ? sb : boot.SettingsDatabase,
                Database = s.Baza,
                User = Convert.ToString(r["SqlUser"])?.Trim() is { Length: > 0 } su ? su : boot.User,
                Password = r["SqlPassword"] is string pw ? pw : boot.Password,
                IntegratedSecurity = r["IntegratedSecurity"] != DBNull.Value && Convert.ToBoolean(r["IntegratedSecurity"])
            };
            // The reader must be closed before the UPDATE reuses conn, since SqlClient allows one
            // open reader per connection by default.
            await r.CloseAsync();
            if (!machine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                return (false, "Ova sesija je kreirana na drugom računaru.", null);
            if (!s.CanMP && !s.CanVP) return (false, "Korisnik nema pravo pristupa ni maloprodaji ni veleprodaji.", null);
            // The profile is applied before the database check, and the failure returns after this
            // point do not undo it.
            RegistrySettings.UseSessionSnapshot(rs);
            await using (var check = new SqlConnection(rs.MainConnectionString))
            {
                await check.OpenAsync();
                await using var dbCmd = new SqlCommand("SELECT DB_NAME()", check);
                var db = Convert.ToString(await dbCmd.ExecuteScalarAsync()) ?? "";
                if (!db.Equals(s.Baza, StringComparison.OrdinalIgnoreCase))
                    return (false, $"Robno nije otvorilo bazu iz talriNix sesije. Očekivano: {s.Baza}, otvoreno: {db}.", null);
            }
            await using (var used = new SqlCommand(@"UPDATE dbo.talriNix_ModuleSessions SET ConsumedAtUtc=SYSUTCDATETIME() WHERE SessionID=@id AND ConsumedAtUtc IS NULL", conn))
            {
                used.Parameters.AddWithValue("@id", sid);
                // ConsumedAtUtc IS NULL in the WHERE clause makes consuming one-shot: if another
                // launch consumed the row after the SELECT, zero rows change and this call fails.
                if (await used.ExecuteNonQueryAsync() != 1) return (false, "Sesija je već iskorištena. Ponovo otvorite Robno iz talriNix-a.", null);
            }
            return (true, "", s);
        }
    }
}
