/*
 * Resolves SQL Server settings for the business and settings databases and turns them into
 * connection strings. Load returns a session snapshot if one was registered, and otherwise reads
 * the stored settings, while LoadBootstrap checks environment variables first. Stored settings
 * come from FinansConnectionRegistry.Read, and when that returns null, from values under a
 * current-user registry key, each with a default. Instances are immutable, and both connection
 * strings are built with the same options.
 */
using talriNix.Shared.Inventory;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace FinansWpf.Services;

/// <summary>Postavke SQL konekcije za glavnu i settings bazu.</summary>
public sealed class RegistrySettings
{
    /// <summary>
    /// Process-wide; once set, every Load returns this same instance and the registry is no longer
    /// read.
    /// </summary>
    private static RegistrySettings? _sessionOverride;

    public  static void UseSessionSnapshot(RegistrySettings settings) => _sessionOverride = settings;
    public Boolean IntegratedSecurity { get; init; }

    public static RegistrySettings Load() => _sessionOverride ?? LoadFromRegistry();

    /// <summary>Bootstrap prvo čita varijable okruženja, a zatim registar.</summary>
    public static RegistrySettings LoadBootstrap()
    {
        var server = ReadEnv("TALRINIX_SQL_SERVER");
        var settingsDb = ReadEnv("TALRINIX_SETTINGS_DB");
        var businessDb = ReadEnv("TALRINIX_BUSINESS_DB");
        var user = ReadEnv("TALRINIX_SQL_USER");
        var password = ReadEnv("TALRINIX_SQL_PASSWORD");
        var integrated = ReadEnv("TALRINIX_INTEGRATED_SECURITY");
        // Environment values win only when both server and settings database are non-blank;
        // otherwise the registry is read, bypassing any session snapshot. Integrated security is
        // on for "1" or "true" in any case.
        if (!string.IsNullOrWhiteSpace(server) && !string.IsNullOrWhiteSpace(settingsDb))
            return new()
            {
                Server = server,
                SettingsDatabase = settingsDb,
                Database = string.IsNullOrWhiteSpace(businessDb) ? "Finans" : businessDb,
                IntegratedSecurity = integrated == "1" || (integrated?.Equals("true", StringComparison.OrdinalIgnoreCase) ?? false),
                User = string.IsNullOrWhiteSpace(user) ? "sa" : user,
                Password = password ?? ""
            };
        return LoadFromRegistry();
    }

    private static RegistrySettings LoadFromRegistry()
    {
        var raw = FinansConnectionRegistry.Read();
        if (raw is not null)
            return new()
            {
                Server = raw.Server,
                Database = string.IsNullOrWhiteSpace(raw.Database) ? "Finans" : raw.Database,
                SettingsDatabase = raw.SettingsDatabase,
                IntegratedSecurity = raw.IntegratedSecurity,
                User = raw.SqlUser,
                Password = raw.SqlPassword
            };
        // If the key is missing, every value falls back to its default.
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Elsoftdoo\Finans\Server");
        static string Get(RegistryKey? key, string name, string fallback)
        {
            var value = Convert.ToString(key?.GetValue(name, fallback))?.Trim();
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }
        static int GetInt(RegistryKey? key, string name, int fallback)
            => int.TryParse(Convert.ToString(key?.GetValue(name, fallback)), out int value) ? value : fallback;
        // Each login value falls back to a second value name and then to the default.
        var user = Get(key, "SqlUser", Get(key, "sa", "sa"));
        var password = Get(key, "SqlPassword", Get(key, "dba05", ""));
        return new()
        {
            Server = Get(key, "Lokacija", "localhost"),
            Database = Get(key, "Baza", "Finans"),
            SettingsDatabase = Get(key, "SettingsBaza", "Settings"),
            IntegratedSecurity = GetInt(key, "IntegratedSecurity", 0) != 0,
            User = user,
            Password = password
        };
    }

    public String MainConnectionString => Build(Database);
    public String SettingsConnectionString => Build(SettingsDatabase);

    private String Build(String database)
    {
        // Encryption is mandatory and the server certificate is validated, so the server needs a
        // certificate the client accepts.
        var raw = new SqlConnectionStringBuilder
        {
            DataSource = Server,
            InitialCatalog = database,
            TrustServerCertificate = false,
            Encrypt = SqlConnectionEncryptOption.Mandatory,
            MultipleActiveResultSets = true,
            ConnectTimeout = 30
        };
        // With integrated security, no user or password goes into the string.
        if (IntegratedSecurity) raw.IntegratedSecurity = true; else { raw.UserID = User; raw.Password = Password; }
        return raw.ConnectionString;
    }

    public String Server { get; init; } = "localhost";
    public String Database { get; init; } = "Finans";
    public String SettingsDatabase { get; init; } = "Settings";
    public String User { get; init; } = "sa";
    public String Password { get; init; } = "";

    /// <summary>
    /// Null when the variable is unset; otherwise trimmed.
    /// </summary>
    internal static String? ReadEnv(String name) => Environment.GetEnvironmentVariable(name)?.Trim();
}
