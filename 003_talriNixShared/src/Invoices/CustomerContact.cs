/*
 * Validates, stores and reads a customer e-mail address in an optional MAIL column of
 * dbo.Komitenti. Validate normalizes the input and runs again inside SaveAsync. EnsureAsync
 * creates the column when it is absent, and ReadAsync copes with a database that lacks the column
 * by returning an empty string.
 */
using System;
using System.Data.Common;
using System.Net.Mail;
using System.Threading.Tasks;

namespace talriNix.Shared.Invoices;

public static class CustomerContact
{
    public static string Validate(string? mail)
    {
        var v = (mail ?? "").Trim();
        // An empty string is a valid result and is saved as such, which clears the stored address.
        if (v == "") return "";
        if (v.Length > 254 || v.Contains('\r') || v.Contains('\n') || !MailAddress.TryCreate(v, out var a) || !a.Address.Equals(v, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Unesite jednu ispravnu e-mail adresu kupca ili ostavite polje prazno.");
        return a.Address;
    }

    public static async Task EnsureAsync(DbConnection cn)
    {
        await using var c = InvoiceDb.Cmd(cn, null, "IF COL_LENGTH('dbo.Komitenti','MAIL') IS NULL ALTER TABLE dbo.Komitenti ADD MAIL nvarchar(254) NULL;");
        await c.ExecuteNonQueryAsync();
    }

    public static async Task<string> ReadAsync(DbConnection cn, string type, int id, DbTransaction? tx = null)
    {
        await using var exists = InvoiceDb.Cmd(cn, tx, "SELECT COL_LENGTH('dbo.Komitenti','MAIL')");
        var column = await exists.ExecuteScalarAsync();
        // A missing column reads as no address, so reading works even where EnsureAsync never ran.
        if (column is null || column is DBNull) return "";
        await using var c = InvoiceDb.Cmd(cn, tx, "SELECT MAIL FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@id", ("@t", type), ("@id", id));
        var value = await c.ExecuteScalarAsync();
        return Convert.ToString(value)?.Trim() ?? "";
    }

    public static async Task SaveAsync(DbConnection cn, DbTransaction tx, string type, int id, string mail)
    {
        mail = Validate(mail);
        // Do not persist a truncated mailbox. The column length is read in
        // characters for both varchar and nvarchar columns.
        await using var size = InvoiceDb.Cmd(cn, tx, "SELECT CASE WHEN TYPE_NAME(system_type_id) IN ('nvarchar','nchar') THEN max_length/2 ELSE max_length END FROM sys.columns WHERE object_id=OBJECT_ID('dbo.Komitenti') AND name='MAIL'");
        // The limit is in characters, not bytes: nvarchar(254) has max_length 508, giving 254. For
        // nvarchar(max), max_length is -1, the limit works out to 0 and the check is skipped.
        var limit = Convert.ToInt32(await size.ExecuteScalarAsync());
        if (limit > 0 && mail.Length > limit)
            throw new InvalidOperationException($"Polje Komitenti.MAIL u ovoj bazi prima najviše {limit} znakova. Adresa nije skraćena niti sačuvana.");
        await using var c = InvoiceDb.Cmd(cn, tx, "UPDATE dbo.Komitenti SET MAIL=@mail WHERE TIP=@t AND SIFRA=@id", ("@mail", mail), ("@t", type), ("@id", id));
        // Exactly one row must change. Zero rows means the TIP/SIFRA pair does not exist, and the
        // caller's transaction is left for the caller to roll back.
        if (await c.ExecuteNonQueryAsync() != 1) throw new InvalidOperationException("Kupac nije pronađen za upis e-mail adrese.");
    }
}
