/*
 * Checks a user's password against the settings database's Korisnici table and lets a user who has
 * no PasswordV2 hash get a first one. LoginAsync reads the row by UserName and builds the session
 * before looking at the hash. With no hash it answers PASSWORD_V2_NOT_SET together with that user,
 * so the caller has the ID that SetInitialPasswordV2Async needs.
 */
using Microsoft.Data.SqlClient;
using talriNix.Data;
using talriNix.Models;

namespace talriNix.Services;

/// <summary>Prijava na Settings.dbo.Korisnici (PasswordV2).</summary>
public sealed class LoginService
{
    public async Task<(bool Success, string Message, UserSession? User)> LoginAsync(DatabaseConfig cfg, string userName, string password)
    {
        await using var cn = DbConnectionFactory.Create(cfg, cfg.SettingsDatabase);
        await cn.OpenAsync();
        await using var cmd = new SqlCommand("SELECT KorisnikID,UserName,Ime,Prezime,Admin,PasswordV2 FROM dbo.Korisnici WHERE UserName=@u", cn);
        cmd.Parameters.AddWithValue("@u", userName ?? "");
        await using var rd = await cmd.ExecuteReaderAsync();
        // An unknown name and a wrong password give the same message.
        if (!await rd.ReadAsync()) return (false, "Pogrešan korisnik ili lozinka.", null);
        var user = new UserSession
        {
            ID = Convert.ToInt32(rd["KorisnikID"]),
            UserName = rd["UserName"].ToString() ?? "",
            Ime = rd["Ime"]?.ToString() ?? "",
            Prezime = rd["Prezime"]?.ToString() ?? "",
            Admin = Convert.ToInt32(rd["Admin"]) != 0
        };
        var hash = rd["PasswordV2"]?.ToString();
        if (string.IsNullOrWhiteSpace(hash)) return (false, "PASSWORD_V2_NOT_SET", user);
        return PasswordHasher.Verify(password ?? "", hash)
            ? (true, "", user)
            : (false, "Pogrešan korisnik ili lozinka.", null);
    }

    public async Task SetInitialPasswordV2Async(DatabaseConfig cfg, int userId, string password)
    {
        await using var cn = DbConnectionFactory.Create(cfg, cfg.SettingsDatabase);
        await cn.OpenAsync();
        // The ISNULL condition lets this succeed only while no hash is stored. If the hash is
        // already set, or the ID does not exist, no row is affected and the method throws.
        await using var cmd = new SqlCommand("UPDATE dbo.Korisnici SET PasswordV2=@p, Changed=1 WHERE KorisnikID=@id AND ISNULL(PasswordV2,'')=''", cn);
        cmd.Parameters.AddWithValue("@p", PasswordHasher.Hash(password));
        cmd.Parameters.AddWithValue("@id", userId);
        if (await cmd.ExecuteNonQueryAsync() != 1)
            throw new InvalidOperationException("talriNix lozinka je već postavljena za ovog korisnika.");
    }
}
