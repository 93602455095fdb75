/*
 * Checks whether SQL Server connections can be opened and reports the outcome as text for the UI.
 * ProbeAsync does the real work: it opens a connection through DbConnectionFactory and turns
 * either success or any exception into a ConnectionProbe. The two boolean helpers probe the
 * settings database or master and keep only the Ok flag.
 */
using System.Diagnostics;
using talriNix.Data;
using talriNix.Models;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

/// <summary>Konekcija sa SQL Serverom; ne pravi pozadinske baze.</summary>
public static class DatabaseService
{
    public sealed record ConnectionProbe(bool Ok, string Message);

    /// <summary>Tačan ispis SQL / mreže za UI (administratorska podrška).</summary>
    public static async Task<ConnectionProbe> ProbeAsync(DatabaseConfig cfg, string database)
    {
        try
        {
            // await using disposes the connection on both the success and exception paths, so a
            // probe never leaves a connection open.
            await using var cn = DbConnectionFactory.Create(cfg, database);
            await cn.OpenAsync();
            return new ConnectionProbe(true, $"Povezano: {cfg.Server} / {database}");
        }
        catch (Exception ex)
        {
            // A SqlException keeps its server error number in the text, while other exceptions
            // show their type name instead.
            var detail = ex is SqlException sx
                ? $"SQL {sx.Number}: {sx.Message}"
                : $"{ex.GetType().Name}: {ex.Message}";
            // Any occurrence of the configured password in the error text is replaced with a
            // placeholder. The empty check is needed because string.Replace throws when the search
            // string is empty.
            if (!string.IsNullOrEmpty(cfg.SqlPassword))
                detail = detail.Replace(cfg.SqlPassword, "[skriveno]", StringComparison.Ordinal);
            return new ConnectionProbe(false, $"Server: {cfg.Server}\nBaza: {database}\n{detail}");
        }
    }

    public static async Task<bool> CanOpenSettingsAsync(DatabaseConfig cfg)
    {
        var p = await ProbeAsync(cfg, cfg.SettingsDatabase);
        return p.Ok;
    }

    public static async Task<bool> TestServerAsync(DatabaseConfig cfg)
    {
        // Probing master tests only whether the server is reachable, whether or not any
        // application database exists.
        var p = await ProbeAsync(cfg, "master");
        return p.Ok;
    }

    public static bool TryCreateLocalDbInstance()
    {
        try
        {
            var psi = new ProcessStartInfo("sqllocaldb", "create MSSQLLocalDB")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            };
            using var p = Process.Start(psi);
            // Waits at most 10000 ms. The method returns true whenever the process could be
            // started, and false only when starting it throws.
            p?.WaitForExit(10000);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
