/*
 * Reads a customer's general-ledger balance and shows it as a notice in a WPF flow document.
 * ReadConfiguredAsync is the gated entry point: it filters out customers that have no individual
 * balance and honours the ShowCustomerBalance option before calling ReadAsync. ReadAsync resolves
 * the ledger account and sums the postings. The resulting CustomerBalance record carries the
 * rounded amount and the message that AddToDocument writes. AddToDocument repeats the same
 * customer guard, so a null or collective customer adds nothing.
 */
using System;
using System.Data.Common;
using System.Threading.Tasks;

namespace talriNix.Shared.Invoices;

public sealed record CustomerBalance(string Account, string Type, int Id, DateTime Date, decimal Amount)
{
    /// <summary>
    /// Rounds to two decimals, with halves going away from zero: 12.345 becomes 12.35 and -12.345
    /// becomes -12.35. Message tests this rounded value, so a remainder below half a cent counts as
    /// settled.
    /// </summary>
    public decimal RoundedAmount => Math.Round(Amount, 2, MidpointRounding.AwayFromZero);
    public string Message => RoundedAmount == 0M ? "Hvala na urednom izmirivanju obaveza." : RoundedAmount > 0 ? $"Dugovanje prema GK: {RoundedAmount:N2} KM" : $"Pretplata prema GK: {Math.Abs(RoundedAmount):N2} KM";
}

public static class CustomerBalances
{
    public static async Task<CustomerBalance?> ReadConfiguredAsync(DbConnection cn, string? type, int id, DateTime date, DbTransaction? tx = null)
    {
        // Returns null instead of throwing for the collective customer (id 0 or below) and for
        // empty, "-" or "0" types, so callers can pass the customer of any document.
        if (id <= 0 || string.IsNullOrWhiteSpace(type) || type is "-" or "0") return null;
        var options = await InvoiceDb.LoadOptionsAsync(cn, tx);
        return options.ShowCustomerBalance ? await ReadAsync(cn, type, id, date, options.FallbackCustomerAccount, tx) : null;
    }

    public static async Task<CustomerBalance> ReadAsync(DbConnection cn, string type, int id, DateTime date, string fallback = "", DbTransaction? tx = null)
    {
        // Unlike ReadConfiguredAsync, a direct call for the collective customer is an error, not a
        // silent null.
        if (id <= 0) throw new InvalidOperationException("Zbirni kupac K/0 nema pojedinačno stanje kupca.");
        // Location becomes -1 when the customer has no municipality row, which sends the setting
        // lookup below to the non-3 branch.
        await using var c = InvoiceDb.Cmd(cn, tx, "SELECT ISNULL(K.KONTO,''),ISNULL(CONVERT(int,O.LOKACIJA),-1) FROM dbo.Komitenti K LEFT JOIN dbo.Opstine O ON O.SIFRA=K.SIFOPST WHERE K.TIP=@t AND K.SIFRA=@id", ("@t", type), ("@id", id));
        await using var r = await c.ExecuteReaderAsync();
        if (!await r.ReadAsync()) throw new InvalidOperationException("Kupac nije pronađen za stanje GK.");
        string account = r.GetString(0).Trim(); int location = Convert.ToInt32(r.GetValue(1));
        // The reader is closed here so that the following commands can run on the same connection
        // and transaction.
        await r.DisposeAsync();
        // The account is chosen in order: the customer's own, then the caller's fallback, then the
        // automatic-posting setting row chosen by location (43 when it is 3, otherwise 15).
        if (string.IsNullOrWhiteSpace(account) || account == "0") account = fallback.Trim();
        if (string.IsNullOrWhiteSpace(account) || account == "0")
        {
            await using var d = InvoiceDb.Cmd(cn, tx, "SELECT RTRIM(konto) FROM dbo.PodesenjaAutomatskogKnjizenja WHERE sifra=@id", ("@id", location == 3 ? 43 : 15));
            account = Convert.ToString(await d.ExecuteScalarAsync())?.Trim() ?? "";
        }
        // A customer with no account fails instead of returning a zero balance.
        if (string.IsNullOrWhiteSpace(account) || account == "0") throw new InvalidOperationException("Kupac nema određeno konto. Stanje nije prikazano; nije pretpostavljeno da je dug nula.");
        // Computes debit minus credit, so a positive result means the customer owes. The bound is
        // midnight after the given date, so a date of 14:30 still takes every posting from that
        // whole day and nothing later.
        await using var sum = InvoiceDb.Cmd(cn, tx, "SELECT ISNULL(SUM(CONVERT(decimal(28,4),ISNULL(duguje,0))-CONVERT(decimal(28,4),ISNULL(potrazuje,0))),0) FROM dbo.GlavnaKnjiga WHERE konto=@k AND TipAnalitike=@t AND analitika=@id AND datnal<@end", ("@k", account), ("@t", type), ("@id", id), ("@end", date.Date.AddDays(1)));
        sum.Parameters["@k"].DbType = System.Data.DbType.AnsiString; sum.Parameters["@k"].Size = 9;
        sum.Parameters["@t"].DbType = System.Data.DbType.AnsiString; sum.Parameters["@t"].Size = 1;
        return new(account, type, id, date.Date, Convert.ToDecimal(await sum.ExecuteScalarAsync()));
    }

    public static void AddToDocument(System.Windows.Documents.FlowDocument doc, CustomerBalance? balance)
    {
        if (balance is null || balance.Id <= 0 || string.IsNullOrWhiteSpace(balance.Type) || balance.Type is "-" or "0") return;
        var p = new System.Windows.Documents.Paragraph { Margin = new(0, 12, 0, 8), Padding = new(8), BorderBrush = System.Windows.Media.Brushes.LightGray, BorderThickness = new(.7), FontSize = 9 };
        p.Inlines.Add(new System.Windows.Documents.Bold(new System.Windows.Documents.Run(balance.Message)));
        p.Inlines.Add(new System.Windows.Documents.Run($"\nStanje GK na {balance.Date:dd.MM.yyyy} • konto {balance.Account} • komitent {balance.Type}/{balance.Id}\nObuhvaćene su proknjižene stavke; neknjiženi račun nije dodat u saldo."));
        doc.Blocks.Add(p);
    }
}
