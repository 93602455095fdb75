using Microsoft.Data.SqlClient;

namespace talriNix.Services;

/// <summary>Kretanje robnih zaliha za tok fakture/prenosa: skidanje stanja (RobaKolicina) i dnevnik promjena (dbo.talriNix_ZalihePromjene).</summary>
public sealed class InventoryMovementService : IAsyncDisposable
{
    public sealed record InventoryLine(int SifRob, decimal Kolicina);

    private const string LogSchema = "IF OBJECT_ID('dbo.talriNix_ZalihePromjene','U') IS NULL CREATE TABLE dbo.talriNix_ZalihePromjene(ID int IDENTITY(1,1) PRIMARY KEY,TIPOBJ nvarchar(3) NOT NULL,SIFOBJ int NOT NULL,SIFROB int NOT NULL,Vrsta int NOT NULL,BrNal int NOT NULL,Dokument nvarchar(20) NULL,BrojDok nvarchar(40) NULL,KontoDuguje nvarchar(20) NULL,KontoPotrazuje nvarchar(20) NULL,Kolicina decimal(19,4) NOT NULL,Cijena decimal(19,4) NOT NULL,Vrijednost decimal(19,2) NOT NULL,PdvStopa decimal(9,2) NOT NULL,Pdv decimal(19,2) NOT NULL,Korisnik nvarchar(50) NULL,Napomena nvarchar(200) NULL,Datum datetime NOT NULL DEFAULT(GETDATE()))";

    /// <summary>Sljedeći broj GK naloga.</summary>
    public async Task<int> NextJournalIdAsync(SqlConnection cn, SqlTransaction tx)
    {
        // UPDLOCK with HOLDLOCK keeps the read locked until the transaction ends. This stops two
        // transactions from getting the same number, so the call must share the transaction that
        // writes the journal. An empty table gives 1.
        await using var c = new SqlCommand("SELECT ISNULL(MAX(BRNAL),0)+1 FROM dbo.OpisNaloga WITH(UPDLOCK,HOLDLOCK)", cn, tx);
        return Convert.ToInt32(await c.ExecuteScalarAsync());
    }

    /// <summary>Skida stavke sa stanja objekta (količina × jedinica izdavanja) po nabavnoj cijeni i vraća nabavnu vrijednost.</summary>
    public async Task<decimal> ApplyLinesAsync(SqlConnection cn, SqlTransaction tx, string tip, int site, IEnumerable<InventoryLine> lines, int kind, int unit, DateTime date,
        string document, int journal, string documentNo, string debitAccount, string creditAccount, string notes, string user)
    {
        decimal total = 0;
        foreach (var line in lines)
        {
            // The quantity is scaled by the issue unit. For example, 3 with unit 4 removes 12.
            var qty = line.Kolicina * unit;
            // OUTPUT returns the cost price of the updated row. No matching row gives a null
            // scalar, which throws and ends the loop inside the caller's transaction. This
            // statement does not check stock against any lower bound.
            await using var c = new SqlCommand("UPDATE dbo.RobaKolicina SET KOLICINA=KOLICINA-@q OUTPUT INSERTED.NC WHERE TIPOBJ=@t AND SIFOBJ=@s AND SIFROB=@r", cn, tx);
            c.Parameters.AddWithValue("@q", qty); c.Parameters.AddWithValue("@t", tip); c.Parameters.AddWithValue("@s", site); c.Parameters.AddWithValue("@r", line.SifRob);
            var nc = Convert.ToDecimal(await c.ExecuteScalarAsync() ?? throw new InvalidOperationException($"Artikal {line.SifRob} nema stanje u {tip}/{site}."));
            // Each line is rounded before it is added. For example, 12 × 1.2345 = 14.814 becomes
            // 14.81, and the total is the sum of these rounded values.
            var value = Math.Round(qty * nc, 2);
            total += value;
            // Logged with a negative quantity because this is an issue out of stock.
            await LogAsync(cn, tx, tip, site, line.SifRob, kind, journal, document, documentNo, debitAccount, creditAccount, -qty, nc, value, 0, 0, user, notes);
        }
        return total;
    }

    public async Task LogAsync(SqlConnection cn, SqlTransaction tx, string tip, int site, int item, int kind, int journal, string document, string documentNo,
        string debitAccount, string creditAccount, decimal qty, decimal price, decimal value, decimal vatRate, decimal vat, string user, string notes)
    {
        // The schema check is prepended to every insert, so the log table exists on first use.
        // Null text values are stored as empty strings.
        await using var c = new SqlCommand(LogSchema + ";INSERT dbo.talriNix_ZalihePromjene(TIPOBJ,SIFOBJ,SIFROB,Vrsta,BrNal,Dokument,BrojDok,KontoDuguje,KontoPotrazuje,Kolicina,Cijena,Vrijednost,PdvStopa,Pdv,Korisnik,Napomena) VALUES(@t,@s,@r,@k,@j,@d,@b,@dg,@pt,@q,@c,@v,@ps,@p,@u,@n)", cn, tx);
        c.Parameters.AddWithValue("@t", tip ?? ""); c.Parameters.AddWithValue("@s", site); c.Parameters.AddWithValue("@r", item); c.Parameters.AddWithValue("@k", kind);
        c.Parameters.AddWithValue("@j", journal); c.Parameters.AddWithValue("@d", document ?? ""); c.Parameters.AddWithValue("@b", documentNo ?? "");
        c.Parameters.AddWithValue("@dg", debitAccount ?? ""); c.Parameters.AddWithValue("@pt", creditAccount ?? ""); c.Parameters.AddWithValue("@q", qty);
        c.Parameters.AddWithValue("@c", price); c.Parameters.AddWithValue("@v", Math.Round(value, 2)); c.Parameters.AddWithValue("@ps", vatRate); c.Parameters.AddWithValue("@p", Math.Round(vat, 2));
        c.Parameters.AddWithValue("@u", user ?? ""); c.Parameters.AddWithValue("@n", notes ?? "");
        await c.ExecuteNonQueryAsync();
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>Stanje materijala skladišta pri zatvaranju radnog naloga: izdavanje i evidencija manjka.</summary>
public static class SkladistaService
{
    /// <summary>Pomjera količinu materijala (negativna količina je izlaz).</summary>
    public static async Task InventoryOutAsync(SqlConnection cn, SqlTransaction tx, string tip, int mag, int matId, decimal qty, string reference, DateTime date)
    {
        await InventoryIssuePolicy.EnsureSourceAsync(cn, tx, true, tip, mag, matId, 0m);
        // The quantity is added, so a negative value lowers stock. Only TIPMAT 'M' rows are
        // touched, and if no row matches nothing changes and no error is raised.
        await using var c = new SqlCommand("UPDATE dbo.MaterijalKolicina SET KOLICINA=KOLICINA+@q WHERE TIPMAG=@t AND MAGID=@m AND TIPMAT='M' AND MATID=@r", cn, tx);
        c.Parameters.AddWithValue("@q", qty); c.Parameters.AddWithValue("@t", tip); c.Parameters.AddWithValue("@m", mag); c.Parameters.AddWithValue("@r", matId);
        await c.ExecuteNonQueryAsync();
    }

    /// <summary>Bilježi izdavanje veće od stanja u dnevnik promjena zaliha.</summary>
    public static Task ReportShortageAsync(SqlConnection cn, SqlTransaction tx, string tip, int mag, int matId, string naziv, decimal qty, decimal stock, DateTime date, string source)
        => new InventoryMovementService().LogAsync(cn, tx, tip, mag, matId, 0, 0, source, date.ToString("dd.MM.yyyy"), "", "", stock - qty, 0, 0, 0, 0, AppSession.User?.UserName ?? "", $"Manjak: {naziv}, stanje {stock:N3}, izlaz {qty:N3}");
}

/// <summary>Posebni objekti šifarnika skladišta.</summary>
public static class WarehouseCatalogue
{
    /// <summary>MP objekat mješaone materijala (M/0): izdaje se po četiri jedinice sastava.</summary>
    public const int MaterialMixerDestination = 0;
}
