/*
 * Keeps a stock mode for each object and a company VAT-payer flag in a table of its own, which it
 * creates on request. Every query goes through Cmd, which binds named tuple arguments and sends
 * null as SQL NULL. Reads still work when the table is absent: stock mode then falls back to 2,
 * and the VAT read falls back to other company data. Saves do an update followed by an insert and
 * have no existence check, so EnsureAsync must have created the table before either save runs.
 */
using System.Data.Common;

namespace talriNix.Shared.Inventory;

public static class CompanyInventorySettings
{
    /// <summary>
    /// Running this again does nothing once the table exists. STANJE defaults to 2 and the CHECK
    /// limits it to 0..2. The composite key allows one row per TIPOBJ/SIFOBJ pair.
    /// </summary>
    public const string SchemaSql =
        "IF OBJECT_ID('dbo.talriNix_RobnoPostavke','U') IS NULL\r\n" +
        "CREATE TABLE dbo.talriNix_RobnoPostavke(\r\n" +
        " TIPOBJ char(1) NOT NULL,SIFOBJ int NOT NULL,STANJE tinyint NOT NULL DEFAULT(2),\r\n" +
        " PDVOBVEZNIK bit NULL,CONSTRAINT PK_talriNix_RobnoPostavke PRIMARY KEY(TIPOBJ,SIFOBJ),\r\n" +
        " CONSTRAINT CK_talriNix_RobnoPostavke_Stanje CHECK(STANJE BETWEEN 0 AND 2));";

    /// <summary>
    /// The command is created on cn and enlisted in tx, where a null tx means no transaction. Each
    /// (name, value) tuple becomes one parameter, and a null value is bound as DBNull.Value. The
    /// caller owns and disposes the command.
    /// </summary>
    private static DbCommand Cmd(DbConnection cn, DbTransaction? tx, string sql, params (string, object?)[] args)
    {
        var c = cn.CreateCommand();
        c.Transaction = tx;
        c.CommandText = sql;
        foreach (var (name, value) in args)
        {
            var p = c.CreateParameter();
            p.ParameterName = name;
            p.Value = value ?? DBNull.Value;
            c.Parameters.Add(p);
        }
        return c;
    }
    public static async Task EnsureAsync(DbConnection cn, DbTransaction? tx = null)
    {
        await using var c = Cmd(cn, tx, SchemaSql);
        await c.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns 2 when the table is missing, when no row matches, or when STANJE is NULL. This
    /// matches the column default, so an object that was never saved behaves like a newly inserted
    /// row.
    /// </summary>
    public static async Task<int> ReadStockModeAsync(DbConnection cn, DbTransaction? tx, string tip, int obj)
    {
        await using var exists = Cmd(cn, tx, "SELECT CASE WHEN OBJECT_ID('dbo.talriNix_RobnoPostavke','U') IS NULL THEN 0 ELSE 1 END");
        if (Convert.ToInt32(await exists.ExecuteScalarAsync()) == 0) return 2;
        await using var c = Cmd(cn, tx, "SELECT STANJE FROM dbo.talriNix_RobnoPostavke WHERE TIPOBJ=@t AND SIFOBJ=@s", ("@t", tip), ("@s", obj));
        var value = await c.ExecuteScalarAsync();
        return value == null || value is DBNull ? 2 : Convert.ToInt32(value);
    }

    /// <summary>
    /// Checks three sources in order and the first one that answers wins. A saved flag in row
    /// ('F',0) can return true or false. The two fallbacks can only return true: they do so when
    /// the stored tax number has exactly 12 digits once non-digits are removed, e.g.
    /// "123-456-789-012" gives 12 digits and so true. Returns null when nothing decides.
    /// </summary>
    public static async Task<bool?> ReadVatPayerAsync(DbConnection cn, DbTransaction? tx = null)
    {
        {
            await using var exists = Cmd(cn, tx, "SELECT CASE WHEN OBJECT_ID('dbo.talriNix_RobnoPostavke','U') IS NULL THEN 0 ELSE 1 END");
            if (Convert.ToInt32(await exists.ExecuteScalarAsync()) != 0)
            {
                // Ako je korisnik već ručno sačuvao status, taj eksplicitni izbor ima prednost nad sistem šifarnikom.
                await using var command = Cmd(cn, tx, "SELECT PDVOBVEZNIK FROM dbo.talriNix_RobnoPostavke WHERE TIPOBJ='F' AND SIFOBJ=0");
                var value = await command.ExecuteScalarAsync();
                if (value != null && value is not DBNull) return Convert.ToBoolean(value);
            }
        }
        {
            // COL_LENGTH returns NULL when either the table or the column is missing, and both
            // cases skip this source.
            await using var exists = Cmd(cn, tx, "SELECT CASE WHEN COL_LENGTH('dbo.Podesenja','FIRMA5') IS NULL THEN 0 ELSE 1 END");
            if (Convert.ToInt32(await exists.ExecuteScalarAsync()) != 0)
            {
                await using var command = Cmd(cn, tx, "SELECT TOP 1 FIRMA5 FROM dbo.Podesenja");
                var vatNumber = await command.ExecuteScalarAsync();
                // A null or DBNull value converts to an empty string, so it yields no digits and
                // the method moves on to the next source.
                var digits = new string(Convert.ToString(vatNumber) is { } text ? text.Where(char.IsDigit).ToArray() : []);
                if (digits.Length == 12) return true;
            }
        }
        {
            await using var exists = Cmd(cn, tx, "SELECT CASE WHEN OBJECT_ID('dbo.Komitenti','U') IS NULL THEN 0 ELSE 1 END");
            if (Convert.ToInt32(await exists.ExecuteScalarAsync()) != 0)
            {
                await using var command = Cmd(cn, tx, "SELECT TOP 1 NAZ3 FROM dbo.Komitenti WHERE TIP='F' AND SIFRA=0");
                var vatNumber = await command.ExecuteScalarAsync();
                var digits = new string(Convert.ToString(vatNumber) is { } text ? text.Where(char.IsDigit).ToArray() : []);
                if (digits.Length == 12) return true;
            }
        }
        return null;
    }

    /// <summary>
    /// Modes outside 0..2 are rejected before the database is touched, mirroring the CHECK
    /// constraint. The lock hints on the UPDATE serialize competing writers on the key range, so
    /// the insert in the same transaction does not race another writer.
    /// </summary>
    public static async Task SaveStockModeAsync(DbConnection cn, DbTransaction? tx, string tip, int obj, int mode)
    {
        if (mode is < 0 or > 2) throw new ArgumentOutOfRangeException(nameof(mode));
        await using var c = Cmd(cn, tx,
            "UPDATE dbo.talriNix_RobnoPostavke WITH(UPDLOCK,SERIALIZABLE) SET STANJE=@m WHERE TIPOBJ=@t AND SIFOBJ=@s;\r\n" +
            "IF @@ROWCOUNT=0 INSERT dbo.talriNix_RobnoPostavke(TIPOBJ,SIFOBJ,STANJE) VALUES(@t,@s,@m);",
            ("@m", mode), ("@t", tip), ("@s", obj));
        await c.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The flag lives on the fixed row ('F',0). A newly inserted row gets STANJE 2, which satisfies
    /// NOT NULL; an existing row keeps its stock mode.
    /// </summary>
    public static async Task SaveVatPayerAsync(DbConnection cn, DbTransaction? tx, bool value)
    {
        await using var c = Cmd(cn, tx,
            "UPDATE dbo.talriNix_RobnoPostavke WITH(UPDLOCK,SERIALIZABLE) SET PDVOBVEZNIK=@v WHERE TIPOBJ='F' AND SIFOBJ=0;\r\n" +
            "IF @@ROWCOUNT=0 INSERT dbo.talriNix_RobnoPostavke(TIPOBJ,SIFOBJ,STANJE,PDVOBVEZNIK) VALUES('F',0,2,@v);",
            ("@v", value));
        await c.ExecuteNonQueryAsync();
    }
}

/// <summary>
/// Connection description with init-only properties. Strings default to empty, except
/// SettingsDatabase ("Settings") and Engine ("SqlServer").
/// </summary>
public sealed class FinansConnectionSnapshot
{
    public string Server { get; init; } = "";
    public string Database { get; init; } = "";
    public string SettingsDatabase { get; init; } = "Settings";
    public bool IntegratedSecurity { get; init; }
    public string SqlUser { get; init; } = "";
    public string SqlPassword { get; init; } = "";
    public string Engine { get; init; } = "SqlServer";
    public string Source { get; init; } = "";
}
