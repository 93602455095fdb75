/*
 * Turns a DatabaseConfig and a database name into a SQL Server connection string, and wraps that
 * string in a new, unopened SqlConnection for callers that want the object directly; the caller
 * owns and disposes it.
 */
using talriNix.Models;
using Microsoft.Data.SqlClient;

namespace talriNix.Data;

public static class DbConnectionFactory
{
    public static string Build(DatabaseConfig cfg, string database)
    {
        var b = new SqlConnectionStringBuilder
        {
            DataSource = cfg.Server,
            InitialCatalog = database,
            Encrypt = false,
            TrustServerCertificate = cfg.TrustServerCertificate,
            ConnectTimeout = 8,
            MultipleActiveResultSets = true
        };

        // Integrated security and SQL login are exclusive: the user and password from the config
        // are set only when IntegratedSecurity is false.
        if (cfg.IntegratedSecurity)
        {
            b.IntegratedSecurity = true;
        }
        else
        {
            b.UserID = cfg.SqlUser;
            b.Password = cfg.SqlPassword;
        }

        return b.ConnectionString;
    }

    public static SqlConnection Create(DatabaseConfig cfg, string database) =>
        new(Build(cfg, database));
}
