using Microsoft.Data.SqlClient;
using talriNix.Models;

namespace talriNix.Services;

/// <summary>Fiskalni dokument nakon snimljenog dokumenta: upisuje ga u red za fiskalni uređaj (dbo.talriNix_FiskalniRed) u istoj transakciji.</summary>
public sealed class FiscalizationService : IAsyncDisposable
{
    /// <summary>Oznake dokumenta za fiskalni red: račun (1) sa stavkama (2).</summary>
    public const int InvoiceBits = 1 | 2;

    /// <summary>
    /// Runs inside the caller's transaction, so the queue row rolls back together with the
    /// document. A zero or negative total is queued only when confirm returns true, and a null
    /// confirm skips it. The table is created on first use.
    /// </summary>
    public async Task<FiscalDocument> CreateAfterDocumentAsync(SqlConnection cn, SqlTransaction tx, string kind, int documentId, string user, int bits, decimal total, Func<string, bool>? confirm)
    {
        if (total <= 0 && confirm?.Invoke($"{kind} {documentId} ima iznos {total:N2}. Upisati fiskalni dokument?") != true)
            return new FiscalDocument { InfoText = $"{kind} {documentId}: bez fiskalnog dokumenta." };
        await using var c = new SqlCommand("""
IF OBJECT_ID('dbo.talriNix_FiskalniRed','U') IS NULL CREATE TABLE dbo.talriNix_FiskalniRed(ID int IDENTITY(1,1) PRIMARY KEY,Vrsta nvarchar(20) NOT NULL,DokumentID int NOT NULL,Oznake int NOT NULL,Iznos decimal(19,2) NOT NULL,Korisnik nvarchar(50) NULL,Kreirano datetime NOT NULL DEFAULT(GETDATE()),Fiskalizovano datetime NULL);
INSERT dbo.talriNix_FiskalniRed(Vrsta,DokumentID,Oznake,Iznos,Korisnik) OUTPUT INSERTED.ID VALUES(@k,@d,@b,@i,@u);
""", cn, tx);
        c.Parameters.AddWithValue("@k", kind); c.Parameters.AddWithValue("@d", documentId); c.Parameters.AddWithValue("@b", bits);
        // Rounded to 2 decimals to match the decimal(19,2) column. A null user is stored as an
        // empty string.
        c.Parameters.AddWithValue("@i", Math.Round(total, 2)); c.Parameters.AddWithValue("@u", user ?? "");
        var id = Convert.ToInt32(await c.ExecuteScalarAsync());
        return new FiscalDocument { InfoText = $"{kind} {documentId}: fiskalni dokument {id} ({total:N2} KM) čeka fiskalni uređaj." };
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
