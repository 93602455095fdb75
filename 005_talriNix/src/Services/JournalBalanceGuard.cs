/*
 * Runs checks for general-ledger posting on the caller's connection and transaction, so any
 * exception leaves rollback to the caller. EnsureAsync requires the analytic partner row to exist
 * and first seeds the placeholder '-'/0 row if it is missing. AssertBalancedAsync requires the
 * journal entry to have rows and equal rounded debit and credit totals.
 */
using Microsoft.Data.SqlClient;
using System.Data.Common;

namespace talriNix.Services;

internal static class JournalAnalyticsService
{
    internal static async Task EnsureAsync(SqlConnection cn, SqlTransaction tx, string tip, int sifra)
    {
        if (tip == "-" && sifra == 0)
        {
            // UPDLOCK with HOLDLOCK makes the existence check and insert atomic within the
            // transaction, so concurrent postings cannot both insert the placeholder.
            using var seed = new SqlCommand(@"
IF NOT EXISTS(SELECT 1 FROM dbo.Komitenti WITH (UPDLOCK,HOLDLOCK) WHERE TIP='-' AND SIFRA=0)
    INSERT dbo.Komitenti(TIP,SIFRA,NAZ1,KONTO,SIFOPST,PDVBROJ,SYNC)
    VALUES('-',0,N'Bez analitike','0',0,'0',0);", cn, tx);
            await seed.ExecuteNonQueryAsync();
        }
        // HOLDLOCK keeps the checked row locked until the transaction ends, so it cannot vanish
        // before commit.
        using var check = new SqlCommand("SELECT COUNT(*) FROM dbo.Komitenti WITH (HOLDLOCK) WHERE TIP=@t AND SIFRA=@s", cn, tx);
        check.Parameters.AddWithValue("@t", tip);
        check.Parameters.AddWithValue("@s", sifra);
        if (Convert.ToInt32(await check.ExecuteScalarAsync()) == 0)
            throw new InvalidOperationException($"GK analitika {tip}/{sifra} ne postoji u poslovnoj bazi {cn.Database}. Provjerite komitenta/skladište na dokumentu.");
    }
}

public static class JournalBalanceGuard
{
 public static async Task AssertBalancedAsync(SqlConnection cn,SqlTransaction tx,int brNal)
 {using var c=new SqlCommand("SELECT ISNULL(SUM(ROUND(ISNULL(duguje,0),2)),0), ISNULL(SUM(ROUND(ISNULL(potrazuje,0),2)),0), COUNT(*) FROM GlavnaKnjiga WHERE brnal=@b",cn,tx);c.Parameters.AddWithValue("@b",brNal);using var r=await c.ExecuteReaderAsync();await r.ReadAsync();
  var debit=Convert.ToDecimal(r[0]);var credit=Convert.ToDecimal(r[1]);if(Convert.ToInt32(r[2])==0)throw new InvalidOperationException($"GK nalog {brNal} nema nijednu stavku.");
  if(debit!=credit)throw new InvalidOperationException($"GK nalog {brNal} nije u ravnoteži: duguje {debit:N2}, potražuje {credit:N2}, razlika {Math.Abs(debit-credit):N2} KM. Knjiženje je poništeno.");}
}
