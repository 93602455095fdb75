/*
 * Provides account lookup and create, read, update and delete operations for expense types in
 * dbo.talriNix_Troskovi of the selected company database. Each public method opens and disposes
 * its own connection through Open, so no connection is shared between calls. The expense methods
 * first run ExpenseTableExistsAsync, which calls the extension schema setup that creates and seeds
 * the table. SaveExpenseAsync inserts or updates depending on the item's Id, and writes a new
 * identity back into the item.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Windows;
using talriNix.Models;

namespace talriNix.Services;

public sealed class ExpenseLookupService
{
    /// <summary>
    /// Returns an unopened connection, so callers must call OpenAsync. Throws when no company is
    /// selected.
    /// </summary>
    private SqlConnection Open()
    {
        if (AppSession.Firma is null) throw new InvalidOperationException("Nije odabrana poslovna baza.");
        return talriNix.Data.DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza);
    }

    /// <summary>
    /// A null or blank term becomes empty, and an empty term matches every account. Matches are
    /// ranked: account-number prefix first, then description prefix, then any other substring, and
    /// each group is sorted by account. Example: for the term "12", konto 1200 sorts before konto
    /// 3120.
    /// </summary>
    public async Task<List<AccountLookupItem>> SearchAccountsAsync(string term, int top = 100)
    {
        await using var cn = Open();
        await cn.OpenAsync();
        var q = (term ?? "").Trim();
        await using var cmd = new SqlCommand("""
SELECT TOP (@top) RTRIM(konto) KONTO, ISNULL(opis,'') OPIS
FROM Konta
WHERE @q='' OR RTRIM(konto) LIKE @like OR ISNULL(opis,'') LIKE @like
ORDER BY CASE WHEN RTRIM(konto) LIKE @prefix THEN 0 WHEN ISNULL(opis,'') LIKE @prefix THEN 1 ELSE 2 END,
         RTRIM(konto)
""", cn);
        // Clamps the row limit to the range 1–500; for example, 0 becomes 1 and 1000 becomes 500.
        cmd.Parameters.Add("@top", SqlDbType.Int).Value = Math.Max(1, Math.Min(top, 500));
        cmd.Parameters.Add("@q", SqlDbType.NVarChar, 100).Value = q;
        cmd.Parameters.Add("@like", SqlDbType.NVarChar, 110).Value = "%" + q + "%";
        cmd.Parameters.Add("@prefix", SqlDbType.NVarChar, 110).Value = q + "%";
        var list = new List<AccountLookupItem>();
        await using var rd = await cmd.ExecuteReaderAsync();
        while (await rd.ReadAsync())
            list.Add(new AccountLookupItem { Konto = Convert.ToString(rd["KONTO"])?.Trim() ?? "", Opis = Convert.ToString(rd["OPIS"]) ?? "" });
        return list;
    }

    /// <summary>
    /// Always returns true once the schema call completes. A schema failure surfaces as the
    /// exception thrown by the schema service, not as false.
    /// </summary>
    public async Task<bool> ExpenseTableExistsAsync()
    {
        await TalriNixExtensionSchemaService.EnsureForCurrentCompanyAsync();
        return true;
    }

    /// <summary>
    /// With activeOnly false, inactive rows are included. A NULL AKTIVAN counts as active. The term
    /// is matched as a substring of code, name or account.
    /// </summary>
    public async Task<List<ExpenseTypeItem>> GetExpensesAsync(bool activeOnly = true, string? term = null)
    {
        if (!await ExpenseTableExistsAsync()) return new();
        await using var cn = Open();
        await cn.OpenAsync();
        var q = (term ?? "").Trim();
        await using var cmd = new SqlCommand("""
SELECT ID,ISNULL(SIFRA,'') SIFRA,ISNULL(NAZIV,'') NAZIV,ISNULL(KONTO,'') KONTO,ISNULL(AKTIVAN,1) AKTIVAN
FROM dbo.talriNix_Troskovi
WHERE (@activeOnly=0 OR ISNULL(AKTIVAN,1)=1)
  AND (@q='' OR ISNULL(SIFRA,'') LIKE @like OR ISNULL(NAZIV,'') LIKE @like OR ISNULL(KONTO,'') LIKE @like)
ORDER BY NAZIV,SIFRA
""", cn);
        cmd.Parameters.Add("@activeOnly", SqlDbType.Bit).Value = activeOnly;
        cmd.Parameters.Add("@q", SqlDbType.NVarChar, 100).Value = q;
        cmd.Parameters.Add("@like", SqlDbType.NVarChar, 110).Value = "%" + q + "%";
        var list = new List<ExpenseTypeItem>();
        await using var rd = await cmd.ExecuteReaderAsync();
        while (await rd.ReadAsync()) list.Add(new ExpenseTypeItem { Id = Convert.ToInt32(rd["ID"]), Sifra = Convert.ToString(rd["SIFRA"]) ?? "", Naziv = Convert.ToString(rd["NAZIV"]) ?? "", Konto = Convert.ToString(rd["KONTO"])?.Trim() ?? "", Aktivan = Convert.ToBoolean(rd["AKTIVAN"]) });
        return list;
    }

    public async Task SaveExpenseAsync(ExpenseTypeItem x)
    {
        await ExpenseTableExistsAsync();
        // Code and name must be non-blank, and whitespace-only values count as blank. Both checks
        // run before any connection is opened.
        if (string.IsNullOrWhiteSpace(x.Sifra)) throw new InvalidOperationException("Unesite šifru troška.");
        if (string.IsNullOrWhiteSpace(x.Naziv)) throw new InvalidOperationException("Unesite naziv troška.");
        await using var cn = Open();
        await cn.OpenAsync();
        // An Id of 0 or less marks a new row. The identity returned by SCOPE_IDENTITY is stored
        // back in x.Id, so saving the same object again updates it instead of inserting a
        // duplicate.
        if (x.Id <= 0)
        {
            // The unique index on SIFRA makes an insert with an existing code fail with a
            // SqlException.
            await using var ins = new SqlCommand("INSERT INTO dbo.talriNix_Troskovi(SIFRA,NAZIV,KONTO,AKTIVAN) VALUES(@s,@n,@k,@a); SELECT CAST(SCOPE_IDENTITY() AS int);", cn);
            Add(ins, x);
            x.Id = Convert.ToInt32(await ins.ExecuteScalarAsync());
            return;
        }
        // If the Id no longer exists, the update affects zero rows and no error is raised.
        await using var upd = new SqlCommand("UPDATE dbo.talriNix_Troskovi SET SIFRA=@s,NAZIV=@n,KONTO=@k,AKTIVAN=@a WHERE ID=@id", cn);
        Add(upd, x); upd.Parameters.Add("@id", SqlDbType.Int).Value = x.Id;
        await upd.ExecuteNonQueryAsync();
    }

    public async Task DeleteExpenseAsync(int id)
    {
        if (!await ExpenseTableExistsAsync()) return;
        await using var cn = Open();
        await cn.OpenAsync();
        // Deleting an id that does not exist affects nothing and does not throw.
        await using var cmd = new SqlCommand("DELETE FROM dbo.talriNix_Troskovi WHERE ID=@id", cn);
        cmd.Parameters.Add("@id", SqlDbType.Int).Value = id;
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Shared by insert and update. Values are trimmed and a null becomes an empty string, so a
    /// missing account is stored as an empty value rather than NULL.
    /// </summary>
    private static void Add(SqlCommand cmd, ExpenseTypeItem x)
    {
        cmd.Parameters.Add("@s", SqlDbType.NVarChar, 20).Value = (x.Sifra ?? "").Trim();
        cmd.Parameters.Add("@n", SqlDbType.NVarChar, 100).Value = (x.Naziv ?? "").Trim();
        cmd.Parameters.Add("@k", SqlDbType.Char, 9).Value = (x.Konto ?? "").Trim();
        cmd.Parameters.Add("@a", SqlDbType.Bit).Value = x.Aktivan;
    }
}
