/*
 * Finds or creates supplier records and turns an AI-read expense result into posting lines,
 * working against the company database selected in AppSession. Open throws when no company is
 * selected, so every database method here needs one set first. FindSupplierAsync matches an
 * existing supplier by digit-only numbers or by name, and CreateSupplierAsync inserts a new one
 * inside a transaction. PrepareLinesAsync maps each AI item to a known expense type and its
 * account, with a single fallback line for the invoice total.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using talriNix.Data;
using talriNix.Shared.AI;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

public sealed class AiExpenseService
{
    private SqlConnection Open()
    {
        if (AppSession.Firma == null) throw new InvalidOperationException("Nije odabrana poslovna baza.");
        return DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza);
    }

    public async Task<int> FindSupplierAsync(AiDobavljac d)
    {
        if (d == null) return 0;
        await using var cn = Open(); await cn.OpenAsync();
        string j = Digits(d.Idb), p = Digits(d.Pdv), n = (d.Naziv ?? "").Trim();
        await using var cmd = new SqlCommand(@"
SELECT TOP 1 SIFRA FROM dbo.Komitenti WHERE TIP='K' AND (
 (@j<>'' AND REPLACE(REPLACE(ISNULL(PDVBROJ,''),'-',''),' ','')=@j) OR
 (@p<>'' AND REPLACE(REPLACE(ISNULL(NAZ3,''),'-',''),' ','')=@p) OR
 (@n<>'' AND UPPER(LTRIM(RTRIM(ISNULL(NAZ1,''))))=UPPER(@n)))
ORDER BY CASE WHEN @j<>'' AND REPLACE(REPLACE(ISNULL(PDVBROJ,''),'-',''),' ','')=@j THEN 0
              WHEN @p<>'' AND REPLACE(REPLACE(ISNULL(NAZ3,''),'-',''),' ','')=@p THEN 1 ELSE 2 END,SIFRA", cn);
        cmd.Parameters.Add("@j", SqlDbType.VarChar, 20).Value = j;
        cmd.Parameters.Add("@p", SqlDbType.VarChar, 20).Value = p;
        cmd.Parameters.Add("@n", SqlDbType.NVarChar, 60).Value = n;
        var o = await cmd.ExecuteScalarAsync();
        return o == null || o is DBNull ? 0 : Convert.ToInt32(o);
    }

    public async Task<int> CreateSupplierAsync(AiDobavljac d)
    {
        await using var cn = Open(); await cn.OpenAsync();
        await talriNix.Shared.Invoices.CustomerContact.EnsureAsync(cn);
        // Any failure after this point rolls the transaction back and rethrows, so no partial
        // supplier or vehicle row is kept.
        await using var tx = (SqlTransaction)await cn.BeginTransactionAsync();
        try
        {
            // UPDLOCK and HOLDLOCK keep the read range locked until commit, so two concurrent
            // creations cannot take the same next SIFRA. With no 'K' rows the result is 1.
            await using var max = new SqlCommand("SELECT ISNULL(MAX(SIFRA),0)+1 FROM dbo.Komitenti WITH(UPDLOCK,HOLDLOCK) WHERE TIP='K'", cn, tx);
            int id = Convert.ToInt32(await max.ExecuteScalarAsync());
            await using var cmd = new SqlCommand(@"INSERT dbo.Komitenti(TIP,SIFRA,NAZ1,NAZ3,NAZ4,POSTA,NAZ5,NAZ6,NAZ7,MAIL,konto,SIFOPST,PDVBROJ,PROTUKONTO,PDV,SYNC)
VALUES('K',@id,@n,@pdv,@adr,'','','','','','2110',0,@jib,'4320',@obv,0)", cn, tx);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@n", Cut(d.Naziv, 60));
            cmd.Parameters.AddWithValue("@pdv", Cut(d.Pdv, 60));
            cmd.Parameters.AddWithValue("@adr", Cut(d.Adresa, 60));
            // A blank Idb is stored as "0". Any Pdv value sets the PDV flag to 1, otherwise 0.
            cmd.Parameters.AddWithValue("@jib", string.IsNullOrWhiteSpace(d.Idb) ? "0" : Cut(d.Idb, 15));
            cmd.Parameters.AddWithValue("@obv", string.IsNullOrWhiteSpace(d.Pdv) ? 0 : 1);
            await cmd.ExecuteNonQueryAsync();
            // If the KomitentiVozila table exists, the new supplier gets a placeholder vehicle row
            // with SIFRA 0. The NOT EXISTS guard prevents a duplicate.
            if (await TableExistsAsync(cn, tx, "KomitentiVozila"))
            {
                await using var v = new SqlCommand("IF NOT EXISTS(SELECT 1 FROM dbo.KomitentiVozila WHERE TIPKOM='K' AND SIFKOM=@id AND SIFRA=0) INSERT dbo.KomitentiVozila(TIPKOM,SIFKOM,SIFRA,TIP,REGOZNAKA,SYNC) VALUES('K',@id,0,'-',N'NEPOZNATO',0)", cn, tx);
                v.Parameters.AddWithValue("@id", id); await v.ExecuteNonQueryAsync();
            }
            await tx.CommitAsync(); return id;
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    public async Task<List<Models.AiExpenseLine>> PrepareLinesAsync(AiTroskovRezultat ai)
    {
        await TalriNixExtensionSchemaService.EnsureForCurrentCompanyAsync();
        var types = await new ExpenseLookupService().GetExpensesAsync(true, null);
        var list = new List<Models.AiExpenseLine>();
        foreach (var s in ai.Stavke)
        {
            // A missing category becomes "OSTALO".
            string key = (s.Kategorija ?? "OSTALO").Trim();
            string opis = (s.Opis ?? "").Trim();
            // Tries four matches in turn: code equals category, name equals category, description
            // contains a type name, description contains a type code. The first hit in lookup
            // order wins.
            var match = types.FirstOrDefault(x => x.Sifra.Equals(key, StringComparison.OrdinalIgnoreCase))
                ?? types.FirstOrDefault(x => x.Naziv.Equals(key, StringComparison.OrdinalIgnoreCase))
                ?? types.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Naziv) && opis.Contains(x.Naziv, StringComparison.OrdinalIgnoreCase))
                ?? types.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Sifra) && opis.Contains(x.Sifra, StringComparison.OrdinalIgnoreCase));
            // A blank description falls back to the category. The amount is rounded to 2 decimals.
            // KontoAutomatski is true only when a matched type has a non-blank account.
            list.Add(new Models.AiExpenseLine
            {
                Opis = string.IsNullOrWhiteSpace(opis) ? key : opis,
                Kategorija = key,
                Iznos = Math.Round(s.IznosSaPdv, 2),
                PdvStopa = s.PdvStopa,
                Konto = match?.Konto?.Trim() ?? "",
                KontoAutomatski = match != null && !string.IsNullOrWhiteSpace(match.Konto)
            });
        }
        // With no items but a positive invoice total, one line carries the whole total at rate 17
        // with no account.
        if (list.Count == 0 && ai.Faktura != null && ai.Faktura.UkupnoSaPdv > 0)
        {
            list.Add(new Models.AiExpenseLine { Opis = "Trošak po računu " + ai.Faktura.Broj, Kategorija = "OSTALO", Iznos = ai.Faktura.UkupnoSaPdv, PdvStopa = 17, Konto = "", KontoAutomatski = false });
        }
        return list;
    }

    private static async Task<bool> TableExistsAsync(SqlConnection cn, SqlTransaction tx, string table)
    {
        // OBJECT_ID with type 'U' finds only user tables. The command is passed the open
        // transaction so it can run on this connection.
        await using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", cn, tx);
        cmd.Parameters.AddWithValue("@t", "dbo." + table);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 1;
    }
    /// <summary>
    /// Keeps only digit characters, and null gives "".
    /// </summary>
    private static string Digits(string? s) => new string((s ?? "").Where(char.IsDigit).ToArray());
    /// <summary>
    /// Trims first, then truncates to n characters, and null gives "".
    /// </summary>
    private static string Cut(string? s, int n) { s = (s ?? "").Trim(); return s.Length <= n ? s : s[..n]; }
}
