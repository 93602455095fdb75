/*
 * Keeps the automatic-posting settings table, which maps a numbered code (sifra) to a ledger
 * account (konto) and a description, in the database of the company selected in AppSession. A
 * built-in list of 44 defaults drives the three public methods. EnsureDefaultsAsync seeds missing
 * codes from it. LoadAsync adds a blank row for any code still missing. SaveAsync uses it to
 * decide which codes may stay empty. Each method opens its own connection, the two writers put all
 * their statements in one transaction so a failing row leaves the table unchanged, and an account
 * is written only if dbo.Konta holds it.
 */
using talriNix.Data;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

public sealed class AutoPostingSettingsService
{
    /// <summary>
    /// Every public method gets its connection here, so none of them can run before a company is
    /// chosen in the session.
    /// </summary>
    private SqlConnection CreateConnection()
    {
        if (AppSession.Firma == null) throw new InvalidOperationException("Nije odabrana poslovna baza.");
        return DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza);
    }

    /// <summary>
    /// Codes run from 1 to 44 in ascending order, each listed once, while several codes share an
    /// account (4700 serves 11, 12, 17 and 24). Codes 43 and 44 have an empty account, which marks
    /// them as optional in SaveAsync and keeps them out of seeding.
    /// </summary>
    private static readonly (int Sifra, string Konto, string Opis)[] Defaults =
    {
        (1,  "1330", "Roba u prodavnici"),
        (2,  "2700", "Pretporez po ulaznom računu (UL-DUG1)"),
        (3,  "5",    "Protukonto za pretporez po ulaznom računu (UL-POT1)"),
        (4,  "4320", "Obaveze prema dobavljaču (opciono)"),
        (5,  "1371", "Razlika u cijeni (RUC) u prodavnici"),
        (6,  "1380", "Ukalkulisani PDV"),
        (7,  "4928", "Zavisni troškovi po ulaznoj fakturi"),
        (8,  "2051", "Prelazna blagajna"),
        (9,  "6010", "Prihodi od prodaje na malo"),
        (10, "6012", "Prihodi od prodaje na veliko"),
        (11, "4700", "Obaveze za PDV po prodaji na malo"),
        (12, "4700", "Obaveze za PDV po prodaji na veliko"),
        (13, "5010", "Nabavna vrijednost prodate robe"),
        (14, "1309", "Nabavna vrijednost robe u prodavnici (za prenose)"),
        (15, "2110", "Obaveze kupaca- kupci (opciono)"),
        (16, "1340", "Roba u veleprodaji"),
        (17, "4700", "Realizovani PDV"),
        (18, "5",    "Troškovi"),
        (19, "5",    "Troškovi (PDV INT FAK)"),
        (20, "1010", "Troškovi za nabavku materijala"),
        (21, "2700", "Pretporez za nabavku materijala"),
        (22, "5110", "Materijal u proizvodnji"),
        (23, "6110", "Prihodi od prodaje usluga/proizvoda"),
        (24, "4700", "Obaveze za PDV po prodaji proizvoda/usluga"),
        (25, "110",  "Proizvodnja u toku"),
        (26, "120",  "Gotovi proizvodi"),
        (27, "121",  "Proizvodi u prodaji (prodavnici)"),
        (28, "122",  "RUC od proizvoda"),
        (29, "5961", "Troškovi proizvodnje"),
        (30, "2",    "Primljenim avansima od kupca"),
        (31, "5",    "PDV po primljenim avansima"),
        (32, "5011", "Trošak robe"),
        (33, "6120", "Prihodi od usluga"),
        (34, "110",  "Nedovršena proizvodnja"),
        (35, "5950", "Proizvodnja u toku"),
        (36, "5960", "Smanj. proizvodnja u toku"),
        (37, "5950", "Povećanje zalihe GP"),
        (38, "341000","Dobit tekuće godine"),
        (39, "511300","Troškovi otpisa materijala"),
        (40, "2710",  "Uvozni pretporez / PDV po JCI"),
        (41, "4822",  "Obaveza za carinu i carinske dažbine"),
        (42, "4840",  "Obaveza za PDV koji se plaća pri uvozu"),
        (43, "", "Potraživanja od INO kupaca"),
        (44, "", "Obaveze prema INO dobavljačima")
    };

    /// <summary>
    /// Seeding only adds rows and never overwrites one, so calling it again changes nothing for
    /// codes already stored.
    /// </summary>
    public async Task EnsureDefaultsAsync()
    {
        await using var cn = CreateConnection();
        await cn.OpenAsync();
        await using var tx = (SqlTransaction)await cn.BeginTransactionAsync();
        try
        {
            // Popuni samo šifre koje u bazi ne postoje. Postojeća ručna konta ostaju netaknuta.
            foreach (var d in Defaults)
            {
                // A code that already has a row is skipped even if its stored account differs from
                // the default.
                await using var missing = new SqlCommand("SELECT COUNT(*) FROM dbo.PodesenjaAutomatskogKnjizenja WHERE sifra=@s", cn, tx);
                missing.Parameters.AddWithValue("@s", d.Sifra);
                if (Convert.ToInt32(await missing.ExecuteScalarAsync()) > 0)
                    continue;

                var konto = (d.Konto ?? "").Trim();
                // Reached for codes 43 and 44, whose default account is empty, so they are never
                // seeded.
                if (string.IsNullOrWhiteSpace(konto))
                    continue;

                // A default is inserted only if the chart of accounts holds it. For example, code
                // 3 with "5" is added only if dbo.Konta has konto '5' once trailing blanks are
                // trimmed. Otherwise the code stays absent and LoadAsync shows it blank.
                await using var chk = new SqlCommand("SELECT COUNT(*) FROM dbo.Konta WHERE RTRIM(konto)=@k", cn, tx);
                chk.Parameters.AddWithValue("@k", konto);
                if (Convert.ToInt32(await chk.ExecuteScalarAsync()) == 0)
                    continue;

                await using var ins = new SqlCommand("""
                INSERT dbo.PodesenjaAutomatskogKnjizenja(sifra,konto,opis)
                VALUES(@s,@k,@o);
                """, cn, tx);
                ins.Parameters.AddWithValue("@s", d.Sifra);
                ins.Parameters.AddWithValue("@k", konto);
                ins.Parameters.AddWithValue("@o", d.Opis);
                await ins.ExecuteNonQueryAsync();
            }

            await tx.CommitAsync();
        }
        catch
        {
            // Undoes every insert made so far in this call, then rethrows the original error.
            await tx.RollbackAsync();
            throw;
        }
    }

    public async Task<List<AutoPostingSettingRow>> LoadAsync()
    {
        await using var cn = CreateConnection();
        await cn.OpenAsync();
        var rows = new List<AutoPostingSettingRow>();

        // The LEFT JOIN keeps settings whose account is missing from dbo.Konta; for those,
        // KontoOpis comes back as an empty string.
        await using var cmd = new SqlCommand("""
        SELECT P.sifra,RTRIM(P.konto) konto,ISNULL(P.opis,'') opis,ISNULL(K.opis,'') KontoOpis
        FROM dbo.PodesenjaAutomatskogKnjizenja P
        LEFT JOIN dbo.Konta K ON RTRIM(K.konto)=RTRIM(P.konto)
        ORDER BY P.sifra
        """, cn);

        await using (var rd = await cmd.ExecuteReaderAsync())
        {
            while (await rd.ReadAsync())
                rows.Add(new AutoPostingSettingRow
                {
                    Sifra = Convert.ToInt32(rd["sifra"]),
                    Konto = rd["konto"]?.ToString()?.Trim() ?? "",
                    Opis = rd["opis"]?.ToString() ?? "",
                    KontoOpis = rd["KontoOpis"]?.ToString() ?? ""
                });
        }

        // Codes with no stored row get an empty account and their default description. The final
        // sort slots them among the stored rows by code.
        foreach (var d in Defaults)
            if (!rows.Any(x => x.Sifra == d.Sifra))
                rows.Add(new AutoPostingSettingRow { Sifra = d.Sifra, Konto = "", Opis = d.Opis, KontoOpis = "" });

        return rows.OrderBy(x => x.Sifra).ToList();
    }

    /// <summary>
    /// Validation and writing happen row by row inside one transaction, so the first invalid row
    /// rolls back the rows already written in this call.
    /// </summary>
    public async Task SaveAsync(IEnumerable<AutoPostingSettingRow> rows)
    {
        await using var cn = CreateConnection();
        await cn.OpenAsync();
        await using var tx = (SqlTransaction)await cn.BeginTransactionAsync();
        try
        {
            foreach (var r in rows)
            {
                var konto = (r.Konto ?? "").Trim();
                // Šifre bez default konta (43, 44) su opcione, kao u DatabaseUpdateService; prazne se ne snimaju.
                if (string.IsNullOrWhiteSpace(konto) && Defaults.Any(d => d.Sifra == r.Sifra && d.Konto == ""))
                    continue;
                // An empty account on any code other than 43 or 44 aborts the save. This includes
                // blank rows that LoadAsync added for unseeded codes.
                if (string.IsNullOrWhiteSpace(konto))
                    throw new InvalidOperationException($"Šifra {r.Sifra}: konto nije uneseno.");

                // This is the same trimmed-match check used in seeding, but here an unknown
                // account is an error instead of a skip.
                await using var chk = new SqlCommand("SELECT COUNT(*) FROM dbo.Konta WHERE RTRIM(konto)=@k", cn, tx);
                chk.Parameters.AddWithValue("@k", konto);
                if (Convert.ToInt32(await chk.ExecuteScalarAsync()) == 0)
                    throw new InvalidOperationException($"Konto '{konto}' za šifru {r.Sifra} ne postoji u kontnom planu.");

                // Updates the code's row if it exists and inserts it otherwise, so saving the full
                // list from LoadAsync creates rows for codes that were never seeded.
                await using var cmd = new SqlCommand("""
                IF EXISTS(SELECT 1 FROM dbo.PodesenjaAutomatskogKnjizenja WHERE sifra=@s)
                    UPDATE dbo.PodesenjaAutomatskogKnjizenja SET konto=@k, opis=@o WHERE sifra=@s;
                ELSE
                    INSERT dbo.PodesenjaAutomatskogKnjizenja(sifra,konto,opis) VALUES(@s,@k,@o);
                """, cn, tx);

                cmd.Parameters.AddWithValue("@s", r.Sifra);
                cmd.Parameters.AddWithValue("@k", konto);
                cmd.Parameters.AddWithValue("@o", (r.Opis ?? "").Trim());
                await cmd.ExecuteNonQueryAsync();
            }

            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }
}
