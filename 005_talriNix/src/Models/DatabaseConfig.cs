/*
 * Holds the connection settings for SQL Server and the Settings database. The defaults are the SQL
 * Server engine, a database named "Settings", empty login fields and a trusted server certificate.
 */
namespace talriNix.Models;

/// <summary>Veza na SQL Server i Settings bazu (registry talriNix\Server).</summary>
public sealed class DatabaseConfig
{
    public DatabaseEngineType EngineType { get; set; } = DatabaseEngineType.SqlServer;
    public string Server { get; set; } = "";
    public string SettingsDatabase { get; set; } = "Settings";
    public bool IntegratedSecurity { get; set; }
    public string SqlUser { get; set; } = "";
    public string SqlPassword { get; set; } = "";
    public bool TrustServerCertificate { get; set; } = true;
}
