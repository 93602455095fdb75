using System.Data;
using Microsoft.Data.SqlClient;
using talriNix.Models;

namespace talriNix.Services;

public sealed partial class AccessMigrationService
{
    private static async Task ImportFullJournalAsync(DataTable dt, SqlConnection cn, SqlTransaction tx, AccessFinancialImportResult res, HashSet<string> accounts, Dictionary<string, int> partnerMap)
    {
        string accountCol = FindColumn(dt, "KONTO") ?? throw new InvalidOperationException("GK detalj nema kolonu KONTO.");
        string duCol = FindColumn(dt, "DUGUJE") ?? throw new InvalidOperationException("GK detalj nema DUGUJE.");
        string poCol = FindColumn(dt, "POTRAZUJE") ?? throw new InvalidOperationException("GK detalj nema POTRAZUJE.");
        string? keyCol = FindColumn(dt, "NALOG_ID", "BRNALOGA", "BRNALOG", "NALOGID");
        // The number column prefers BRNALOGA while the key prefers NALOG_ID, so the recorded
        // legacy number can differ from the grouping key.
        string? noCol = FindColumn(dt, "BRNALOGA", "BRNALOG", "NALOG_ID");
        var rows = dt.Rows.Cast<DataRow>().Where(r => r[accountCol] != DBNull.Value && !string.IsNullOrWhiteSpace(r[accountCol]?.ToString())).ToList();
        // Without a key column, every row becomes its own journal, keyed by its position among
        // non-empty rows. Each line must then balance on its own or it is skipped.
        var groups = rows.Select((r, i) => (Row: r, Index: i)).GroupBy(x => keyCol != null ? Cell(x.Row, keyCol) : $"ROW_{x.Index}");

        var glLengths = await LoadTextColumnLengthsAsync(cn, tx, "dbo.GlavnaKnjiga");
        var opisLengths = await LoadTextColumnLengthsAsync(cn, tx, "dbo.OpisNaloga");

        int nextOpisKey;
        // The next BRNAL is read once under UPDLOCK,HOLDLOCK, which holds the range until the
        // transaction ends, and is then numbered locally. Skipped groups consume no number.
        await using (var cmd = new SqlCommand("SELECT ISNULL(MAX(BRNAL),0)+1 FROM dbo.OpisNaloga WITH(UPDLOCK,HOLDLOCK)", cn, tx))
            nextOpisKey = Convert.ToInt32(await cmd.ExecuteScalarAsync());

        foreach (var g in groups)
        {
            var legacyKey = string.IsNullOrWhiteSpace(g.Key) ? $"NALOG-BEZ-KLJUCA-{g.First().Index}" : g.Key;
            await using (var chk = new SqlCommand("SELECT COUNT(*) FROM dbo.talriNix_LegacyJournalMap WHERE LegacyKey=@k AND ImportMode='FULL'", cn, tx))
            {
                chk.Parameters.AddWithValue("@k", legacyKey);
                // Keys already imported in FULL mode are skipped, so a re-run does not post the
                // same journal twice.
                if (Convert.ToInt32(await chk.ExecuteScalarAsync()) > 0) { res.Skipped++; continue; }
            }

            decimal duTotal = 0, poTotal = 0;
            var unknown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var it in g)
            {
                duTotal += DecimalValue(it.Row[duCol]);
                poTotal += DecimalValue(it.Row[poCol]);
                var acc = Cell(it.Row, accountCol);
                if (!accounts.Contains(acc) && !partnerMap.ContainsKey(acc) && !string.IsNullOrWhiteSpace(acc)) unknown.Add(acc);
            }
            if (unknown.Count > 0)
            {
                res.Skipped++;
                res.Warnings.Add($"Nalog {legacyKey} preskočen: nepoznata konta {string.Join(", ", unknown)}.");
                continue;
            }
            // The rounded difference must be within one cent. Unknown accounts are checked first
            // and take precedence in the warning.
            if (Math.Abs(Math.Round(duTotal - poTotal, 2)) > 0.01m)
            {
                res.Skipped++;
                res.Warnings.Add($"Nalog {legacyKey} preskočen: nije u ravnoteži (Duguje={duTotal:N2}, Potražuje={poTotal:N2}, razlika={Math.Round(duTotal - poTotal, 2):N2}).");
                continue;
            }

            var first = g.First().Row;
            var date = DateValue(first, dt, "Datumknjizenja", "DOK_DATUM", "DATUM");
            var opis = Cell(first, dt, "OPIS_KNJIZENJA", "OPIS", "NAPOMENA");
            if (string.IsNullOrWhiteSpace(opis)) opis = "Migrirani nalog " + legacyKey;
            var legacyNo = noCol != null ? Cell(first, noCol) : legacyKey;
            int brnal = nextOpisKey++;
            await InsertJournalHeaderAsync(cn, tx, brnal, date, opis, "MIG", $"Access migracija • legacy nalog {legacyNo} • ključ {legacyKey}", opisLengths, res);

            int line = 0;
            foreach (var it in g)
            {
                var r = it.Row;
                var acc = Cell(r, accountCol);
                var pid = partnerMap.TryGetValue(acc, out var id) ? id : 0;
                var broj = Cell(r, dt, "DOK_BROJ", "BROJDOK");
                var docDate = DateValue(r, dt, "DOK_DATUM", "Datumknjizenja");
                var rowOpis = Cell(r, dt, "OPIS_KNJIZENJA", "OPIS");
                var val = DateValue(r, dt, "VALUTA", "DOK_DATUM", "Datumknjizenja");
                // Every line carries the header date as datnal. The document date and due date
                // come from each row.
                await InsertGkLineAsync(cn, tx, brnal, ++line, date, docDate, acc, pid > 0 ? "K" : "-", pid, DecimalValue(r[duCol]), DecimalValue(r[poCol]), broj, rowOpis, val, glLengths, res);
                res.JournalLinesInserted++;
            }
            await using (var mapCmd = new SqlCommand("INSERT dbo.talriNix_LegacyJournalMap(LegacyKey,LegacyNo,ImportMode,NewBRNAL) VALUES(@k,@n,'FULL',@b)", cn, tx))
            {
                mapCmd.Parameters.AddWithValue("@k", Cut(legacyKey, 100));
                mapCmd.Parameters.AddWithValue("@n", Cut(legacyNo, 80));
                mapCmd.Parameters.AddWithValue("@b", brnal);
                await mapCmd.ExecuteNonQueryAsync();
            }
            res.JournalsInserted++;
        }
    }
}
