/*
 * Keeps the database connection settings, the last used company and the last login name in the
 * current user's registry. Load prefers the snapshot from FinansConnectionRegistry, converted by
 * FromLegacy, and copies it to NewPath through Save when SameConnection finds the stored copy
 * differs; without a snapshot it returns what Read finds under NewPath. Passwords are written as
 * base64 DPAPI blobs for the current Windows user, and reading also accepts values stored as plain
 * text. The last company goes both to a subkey named by a hash of the server and Settings catalog
 * and to the shared UserPath key, and LoadLastDatabase falls back through these and then the
 * legacy snapshot, each only when the server and catalog match. SaveLastCompany and
 * LoadLastDatabase read AppSession.Config, so it must be set first.
 */
using talriNix.Models;
using talriNix.Shared.Inventory;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

namespace talriNix.Services;

public sealed class ConfigurationService
{
    private const string NewPath = @"Software\Ixlevik\talriNix\Server";
    private const string LegacyPath = @"Software\Ixlevik\Finans\Server";
    private const string UserPath = @"Software\Ixlevik\talriNix\Unos";
    /// <summary>
    /// Whenever a legacy snapshot exists it wins over NewPath, and it is written only when it
    /// differs, so an unchanged startup does not rewrite the key.
    /// </summary>
    public DatabaseConfig Load()
    {
        var legacy = ReadLegacy();
        var current = Read(NewPath, false);
        if (legacy != null)
        {
            if (current == null || !SameConnection(current, legacy)) Save(legacy);
            return legacy;
        }
        return current;
    }

    public static DatabaseConfig? ReadLegacy()
    {
        var legacy = FinansConnectionRegistry.Read();
        return legacy is null ? null : FromLegacy(legacy);
    }

    /// <summary>
    /// Any engine text other than "LocalDB" in any case, including null, becomes SqlServer.
    /// </summary>
    public static DatabaseConfig FromLegacy(FinansConnectionSnapshot legacy) => new()
    {
        EngineType = string.Equals(legacy.Engine, "LocalDB", StringComparison.OrdinalIgnoreCase)
            ? DatabaseEngineType.LocalDb
            : DatabaseEngineType.SqlServer,
        Server = legacy.Server,
        SettingsDatabase = legacy.SettingsDatabase,
        IntegratedSecurity = legacy.IntegratedSecurity,
        SqlUser = legacy.SqlUser,
        SqlPassword = legacy.SqlPassword
    };

    /// <summary>
    /// Server and catalog are trimmed and compared ignoring case, so " SRV " matches "srv". User
    /// and password count only when integrated security is off, and the password is compared
    /// exactly, with null treated as empty.
    /// </summary>
    private static bool SameConnection(DatabaseConfig current, DatabaseConfig legacy) =>
        string.Equals(current.Server?.Trim(), legacy.Server?.Trim(), StringComparison.OrdinalIgnoreCase) &&
        string.Equals(current.SettingsDatabase?.Trim(), legacy.SettingsDatabase?.Trim(), StringComparison.OrdinalIgnoreCase) &&
        current.IntegratedSecurity == legacy.IntegratedSecurity &&
        (legacy.IntegratedSecurity ||
         (string.Equals(current.SqlUser?.Trim(), legacy.SqlUser?.Trim(), StringComparison.OrdinalIgnoreCase) &&
          string.Equals(current.SqlPassword ?? "", legacy.SqlPassword ?? "", StringComparison.Ordinal)));

    /// <summary>
    /// Returns null when the key is missing or "Lokacija" is blank, which is how Load tells that
    /// nothing has been saved.
    /// </summary>
    private static DatabaseConfig? Read(string path, bool legacy)
    {
        using var key = Registry.CurrentUser.OpenSubKey(path);
        if (key == null) return null;
        string? load = key.GetValue("Lokacija")?.ToString();
        if (string.IsNullOrWhiteSpace(load)) return null;
        var engine = string.Equals(key.GetValue("TipBaze")?.ToString(), "LocalDB", StringComparison.OrdinalIgnoreCase)
            ? DatabaseEngineType.LocalDb
            : DatabaseEngineType.SqlServer;
        var user = key.GetValue("Korisnik")?.ToString();
        // The first non-blank of "Korisnik", "SqlUser" and "sa" is used.
        if (string.IsNullOrWhiteSpace(user)) user = key.GetValue("SqlUser")?.ToString();
        if (string.IsNullOrWhiteSpace(user)) user = key.GetValue("sa")?.ToString();    // stari legacy kljuc
        user ??= "";
        // Each candidate is decrypted before the blank check, so a blob that decrypts to empty
        // text moves on to the next value name.
        var pwd = UnprotectPassword(key.GetValue("Sifra")?.ToString());
        if (string.IsNullOrWhiteSpace(pwd)) pwd = UnprotectPassword(key.GetValue("SqlPassword")?.ToString());
        if (string.IsNullOrWhiteSpace(pwd)) pwd = UnprotectPassword(key.GetValue("dba05")?.ToString());   // stari legacy kljuc
        pwd ??= "";
        return new()
        {
            EngineType = engine,
            Server = load,
            SettingsDatabase = key.GetValue("SettingsBaza")?.ToString() ?? "Settings",
            IntegratedSecurity = key.GetValue("IntegratedSecurity") != null
                ? Convert.ToInt32(key.GetValue("IntegratedSecurity") ?? 0) == 1
                : legacy ? string.IsNullOrWhiteSpace(user) : true,
            SqlUser = user,
            SqlPassword = pwd
        };
    }
    public void Save(DatabaseConfig cfg)
    {
        // CreateSubKey opens or creates the key, and every value below overwrites what was there.
        using var key = Registry.CurrentUser.CreateSubKey(NewPath)!;
        key.SetValue("TipBaze", cfg.EngineType == DatabaseEngineType.LocalDb ? "LocalDB" : "SqlServer");
        key.SetValue("Lokacija", cfg.Server);
        key.SetValue("SettingsBaza", cfg.SettingsDatabase);
        key.SetValue("IntegratedSecurity", cfg.IntegratedSecurity ? 1 : 0, RegistryValueKind.DWord);
        key.SetValue("Korisnik", cfg.SqlUser ?? "");
        // The password is always written encrypted, so Read decrypts it through UnprotectPassword.
        key.SetValue("Sifra", ProtectPassword(cfg.SqlPassword ?? ""));
    }

    /// <summary>Lozinka u registru: DPAPI blob trenutnog Windows korisnika, u base64.</summary>
    internal static string ProtectPassword(string password) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));

    /// <summary>Vrijednost koja nije DPAPI blob (starija, upisana kao obični tekst) vraća se kakva jeste.</summary>
    private static string? UnprotectPassword(string? value)
    {
        // Null and empty text pass through unchanged.
        if (string.IsNullOrEmpty(value)) return value;
        // A base64 format error or a failed decryption, for example on plain text or a blob from
        // another Windows user, returns the input as it is.
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser)); }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return value; }
    }

    private static string CompanyHistoryPath(DatabaseConfig cfg)
    {
        // Trimming and upper-casing make the hash ignore case and outer spaces. The newline keeps
        // "AB" with "C" apart from "A" with "BC".
        var server = (cfg.Server.Trim() + "\n" + cfg.SettingsDatabase.Trim()).ToUpperInvariant();
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(server));
        // SHA-256 gives 32 bytes, so the subkey name is 64 hex characters.
        return @"Software\Ixlevik\talriNix\Unos\ZadnjeFirme\" + Convert.ToHexString(bytes);
    }

    public void SaveLastCompany(Firma firma)
    {
        var cfg = AppSession.Config;
        // The shared key below also stores the server and catalog so that LoadLastDatabase can
        // check which connection its "ZadnjaBaza" belongs to.
        using (var scoped = Registry.CurrentUser.CreateSubKey(CompanyHistoryPath(cfg))!)
        {
            scoped.SetValue("ZadnjaBaza", firma.Baza ?? "");
            scoped.SetValue("Server", cfg.Server);
            scoped.SetValue("SettingsBaza", cfg.SettingsDatabase);
        }
        using var key = Registry.CurrentUser.CreateSubKey(UserPath)!;
        key.SetValue("ZadnjaBaza", firma.Baza ?? "");
        key.SetValue("ZadnjaFirma", firma.Opis ?? "");
        key.SetValue("ZadnjaGodina", firma.BazaGodina, RegistryValueKind.DWord);
        key.SetValue("ZadnjiServer", cfg.Server);
        key.SetValue("ZadnjiSettings", cfg.SettingsDatabase);
    }

    public string LoadLastDatabase()
    {
        var cfg = AppSession.Config;
        using var scoped = Registry.CurrentUser.OpenSubKey(CompanyHistoryPath(cfg));
        var exactLast = scoped?.GetValue("ZadnjaBaza")?.ToString();
        if (!string.IsNullOrWhiteSpace(exactLast)) return exactLast;

        // Compatibility for installations created before server-scoped last-company records.
        // The value is used only when it belongs to the same server and Settings catalog.
        using var key = Registry.CurrentUser.OpenSubKey(UserPath);
        // This comparison ignores case but does not trim, unlike the hashed subkey path.
        if (string.Equals(key?.GetValue("ZadnjiServer")?.ToString(), cfg.Server, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(key?.GetValue("ZadnjiSettings")?.ToString(), cfg.SettingsDatabase, StringComparison.OrdinalIgnoreCase))
            return key?.GetValue("ZadnjaBaza")?.ToString() ?? "";
        // Last fallback: the legacy snapshot's database, used only when its server and catalog
        // match the active config; otherwise empty text.
        var legacy = FinansConnectionRegistry.Read();
        return legacy is not null &&
               string.Equals(legacy.Server, cfg.Server, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(legacy.SettingsDatabase, cfg.SettingsDatabase, StringComparison.OrdinalIgnoreCase)
            ? legacy.Database
            : "";
    }

    public void SaveLastLogin(string userName)
    {
        var name = (userName ?? "").Trim();
        // A blank name is ignored, so the previous login stays stored.
        if (name.Length == 0) return;
        using var key = Registry.CurrentUser.CreateSubKey(UserPath)!;
        key.SetValue("ZadnjiLogin", name, RegistryValueKind.String);
    }

    public string LoadLastLogin()
    {
        using var key = Registry.CurrentUser.OpenSubKey(UserPath);
        var name = key?.GetValue("ZadnjiLogin")?.ToString()?.Trim();
        if (!string.IsNullOrWhiteSpace(name)) return name;
        // Falls back to "ZadnjiLog" under the older Finans key, and to empty text when neither key
        // has a value.
        using var legacy = Registry.CurrentUser.OpenSubKey(@"Software\Ixlevik\Finans\Unos");
        return legacy?.GetValue("ZadnjiLog")?.ToString()?.Trim() ?? "";
    }
}
