/*
 * Builds T-SQL expressions for a line's gross, VAT and net over a table alias, with the same
 * rounding steps as RacunObracun.Red, so query totals match the totals computed in code.
 */
namespace FinansWpf.Services;

/// <summary>DECIMAL-safe SQL izrazi koji repliciraju RacunObracun.Red nad aliasom.</summary>
public static class RacunSqlObracun
{
    public static string UnitPrice(string alias)
    {
        // The alias is pasted into the SQL text, so only letters and digits are accepted.
        if (alias.Length == 0 || !alias.All(char.IsLetterOrDigit)) throw new ArgumentException("Neispravan SQL alias.", nameof(alias));
        string price = $"CAST(ISNULL({alias}.CIJENA,0) AS decimal(19,10))";
        string gross = $"CAST(ISNULL({alias}.DUZCIJENA,0) AS decimal(19,10))";
        string rabat = $"CAST(ISNULL({alias}.RABAT,0) AS decimal(9,6))";
        string factor = $"CAST((1-{rabat}/100) AS decimal(12,10))";
        string discountedPrice = $"CASE WHEN {rabat}>0 AND {gross}>{price} AND ABS({gross}*{factor}-{price})<0.00001 THEN {price} ELSE {price}*{factor} END";
        // The discount applies only to TIPDOK 3, 101, 102 and 103; other types use CIJENA as
        // stored.
        return $"CAST((CASE WHEN {alias}.TIPDOK IN (3,101,102,103) THEN {discountedPrice} ELSE {price} END) AS decimal(19,10))";
    }

    public static string Gross(string alias) => $"ROUND(CAST({alias}.KOLICINA AS decimal(18,6))*{UnitPrice(alias)},2)";
    /// <summary>
    /// The rate text is inserted as given, so it may be a column or an expression.
    /// </summary>
    public static string Vat(string alias, string rate) { var net = $"(CAST({alias}.KOLICINA AS decimal(18,6))*{UnitPrice(alias)})"; return $"ROUND({net}-{net}/(1+CAST(({rate}) AS decimal(9,6))/100),2)"; }
    public static string Net(string alias, string rate) => $"({Gross(alias)}-{Vat(alias, rate)})";
}
