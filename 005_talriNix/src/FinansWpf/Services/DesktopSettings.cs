/*
 * Works out which SQL Server and databases the accounting screens connect to, and turns that
 * choice into connection strings. Load checks four sources in a fixed order and returns the first
 * that applies: the firm and config of the logged-in session, then a snapshot stored through
 * UseSessionSnapshot, then the central FinansConnectionRegistry record, and last the current
 * user's registry key with built-in defaults. MainConnectionString and SettingsConnectionString
 * both go through Build. They differ only in the catalog they pass to it.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace FinansWpf.Services;

/// <summary>
/// Računovodstvena konekcija. Kada je korisnik prijavljen, ima prednost konfiguracija sesije;
/// centralna i registry konfiguracija su fallback.
/// </summary>
public sealed class RegistrySettings
{
    /// <summary>
    /// This is static, so one snapshot is shared by every caller in the process. It is consulted
    /// only when AppSession has no firm, and it then takes priority over the central and registry
    /// sources.
    /// </summary>
    private static RegistrySettings? _sessionOverride;
    public static void UseSessionSnapshot(RegistrySettings settings) => _sessionOverride = settings;
    public string Server { get; init; } = "localhost";
    public string Database { get; init; } = "Finans";
    public string SettingsDatabase { get; init; } = "Settings";
    public bool IntegratedSecurity { get; init; }
    public string User { get; init; } = "sa";
    public string Password { get; init; } = "<sql-password>";

    public static RegistrySettings Load()
    {
        // A firm in the session wins even over a stored snapshot. Server and credentials come from
        // the session config, while the database name comes from the firm.
        var ses = talriNix.Services.AppSession.Firma;
        if (ses is not null)
        {
            var cfg = talriNix.Services.AppSession.Config;
            return new RegistrySettings
            {
                Server = cfg.Server,
                Database = ses.Baza,
                SettingsDatabase = cfg.SettingsDatabase,
                IntegratedSecurity = cfg.IntegratedSecurity,
                User = cfg.SqlUser,
                Password = cfg.SqlPassword
            };
        }
        if (_sessionOverride is not null) return _sessionOverride;
        var central = talriNix.Shared.Inventory.FinansConnectionRegistry.Read();
        // Only a blank central Database falls back to "Finans". Every other central field is
        // copied exactly as it is.
        if (central is not null)
            return new RegistrySettings
            {
                Server = central.Server,
                Database = string.IsNullOrWhiteSpace(central.Database) ? "Finans" : central.Database,
                SettingsDatabase = central.SettingsDatabase,
                IntegratedSecurity = central.IntegratedSecurity,
                User = central.SqlUser,
                Password = central.SqlPassword
            };
        // If the subkey is missing, key is null and the null-conditional calls make Get and GetInt
        // return their fallbacks.
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Elsoftdoo\Finans\Server");
        string Get(string name, string fallback)
        {
            // A value that is missing, blank or only whitespace after trimming returns the
            // fallback. For example, a Lokacija of "  " gives "localhost".
            var value = Convert.ToString(key?.GetValue(name, fallback))?.Trim();
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }
        // A value that is not an integer falls back. For example, "1" parses to 1 and turns
        // IntegratedSecurity on, while "yes" gives 0 and leaves it off.
        int GetInt(string name, int fallback) =>
            int.TryParse(Convert.ToString(key?.GetValue(name, fallback)), out var v) ? v : fallback;
        var user = Get("SqlUser", Get("sa", "sa"));
        var pass = Get("SqlPassword", Get("<sql-password>", "<sql-password>"));
        return new RegistrySettings
        {
            Server = Get("Lokacija", "localhost"),
            Database = Get("Baza", "Finans"),
            SettingsDatabase = Get("SettingsBaza", "Settings"),
            IntegratedSecurity = GetInt("IntegratedSecurity", 0) != 0,
            User = user,
            Password = pass
        };
    }

    public string MainConnectionString => Build(Database);
    public string SettingsConnectionString => Build(SettingsDatabase);

    private string Build(string database)
    {
        // Encryption is mandatory, but the server certificate is not validated. MARS lets one
        // connection hold several open readers, and the connect timeout is 30 seconds.
        var b = new SqlConnectionStringBuilder
        {
            DataSource = Server,
            InitialCatalog = database,
            TrustServerCertificate = true,
            Encrypt = SqlConnectionEncryptOption.Mandatory,
            MultipleActiveResultSets = true,
            ConnectTimeout = 30
        };
        // With integrated security the stored User and Password are left out of the connection
        // string entirely.
        if (IntegratedSecurity)
            b.IntegratedSecurity = true;
        else
        {
            b.UserID = User;
            b.Password = Password;
        }
        return b.ConnectionString;
    }
}
