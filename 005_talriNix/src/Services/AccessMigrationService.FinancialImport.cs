/*
 * Helpers for moving Access financial data into the SQL Server database. They fit partner and
 * journal text to column lengths read from sys.columns at run time, and they insert accounts,
 * journal headers and general-ledger lines. Nearly every method takes the caller's connection and
 * transaction, so all their writes share one unit of work; the parameterless LoadAccountsAsync is
 * the exception and opens its own connection. Descriptive text that is too long is cut and a
 * warning is added to the result. Key fields such as JIB and account numbers are rejected instead
 * of shortened.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using talriNix.Data;
using talriNix.Models;

namespace talriNix.Services
{
    public sealed partial class AccessMigrationService
    {

        /// <summary>
        /// Splits the trimmed full name across NAZ1 and NAZ2. With 60-character limits, a
        /// 75-character name puts the first 60 characters in NAZ1 and the remaining 15, after
        /// TrimStart, in NAZ2. Limits come from LoadTextColumnLengthsAsync, and ColumnMax falls
        /// back to 60 when a column is missing from the map.
        /// </summary>
        private static PartnerDbValues PreparePartnerValues(
            AccessPartnerCandidate p,
            Dictionary<string, int> limits,
            AccessFinancialImportResult res)
        {
            int n1Max = ColumnMax(limits, "NAZ1", 60);
            int n2Max = ColumnMax(limits, "NAZ2", 60);
            string fullName = (p.Name ?? "").Trim();
            string naz1 = fullName.Length <= n1Max ? fullName : fullName.Substring(0, n1Max);
            // The remainder is stripped of leading spaces, so a space at the split point does not
            // start NAZ2.
            string rest = fullName.Length <= n1Max ? "" : fullName.Substring(n1Max).TrimStart();
            string naz2 = FitDescriptive(rest, n2Max, $"Komitent K/{p.FinalCode} / NAZ2", res);
            // This is a separate warning about the whole name, in addition to any NAZ2 truncation
            // warning that FitDescriptive has already added.
            if (fullName.Length > n1Max + n2Max)
                res.Warnings.Add($"Komitent K/{p.FinalCode}: puni naziv ima {fullName.Length} znakova; u NAZ1+NAZ2 može stati {n1Max + n2Max}. Višak je odsječen.");

            // The PDV number goes through Digits before it is fitted, and the result is stored in
            // NAZ3.
            string pdv = FitDescriptive(Digits(p.PdvBroj), ColumnMax(limits, "NAZ3", 60), $"Komitent K/{p.FinalCode} / PDV broj (NAZ3)", res);
            string address = FitDescriptive(p.Address, ColumnMax(limits, "NAZ4", 60), $"Komitent K/{p.FinalCode} / adresa", res);
            string city = FitDescriptive(p.City, ColumnMax(limits, "NAZ5", 60), $"Komitent K/{p.FinalCode} / mjesto", res);
            string phone = FitDescriptive(p.Phone, ColumnMax(limits, "NAZ6", 60), $"Komitent K/{p.FinalCode} / telefon", res);
            string contact = FitDescriptive(p.ContactPerson, ColumnMax(limits, "NAZ7", 60), $"Komitent K/{p.FinalCode} / kontakt", res);
            string email = FitDescriptive(p.Email, ColumnMax(limits, "MAIL", 60), $"Komitent K/{p.FinalCode} / e-mail", res);
            // JIB and both accounts are kept at full length here. ValidatePartnerKeyLengths is the
            // method that checks them against their columns.
            string jib = Digits(p.Jib);
            string buyerAccount = p.BuyerAccount?.Trim() ?? "";
            string supplierAccount = p.SupplierAccount?.Trim() ?? "";

            return new PartnerDbValues(naz1, naz2, pdv, address, city, phone, contact, email, jib, buyerAccount, supplierAccount);
        }

        /// <summary>
        /// Returns false when any key field is longer than its column allows. Each failing field
        /// adds its own warning, so a partner with two overlong keys produces two warnings. Empty
        /// or null values always pass.
        /// </summary>
        private static bool ValidatePartnerKeyLengths(
            AccessPartnerCandidate p,
            Dictionary<string, int> limits,
            AccessFinancialImportResult res)
        {
            bool ok = true;
            // The local function only clears the captured ok flag and does not return early, so
            // all three fields are checked and reported.
            void check(string value, string column, string label, int fallback)
            {
                value = (value ?? "").Trim();
                if (value.Length == 0) return;
                int max = ColumnMax(limits, column, fallback);
                if (value.Length > max)
                {
                    res.Warnings.Add($"Komitent '{p.Name}': {label} '{value}' ima {value.Length} znakova, a {column} dozvoljava {max}. Komitent je preskočen jer se ključno polje ne smije skraćivati.");
                    ok = false;
                }
            }

            // The JIB is checked against PDVBROJ with a fallback of 15. The buyer and supplier
            // accounts are checked against KONTO and PROTUKONTO with a fallback of 9.
            check(Digits(p.Jib), "PDVBROJ", "JIB/ID broj", 15);
            check(p.BuyerAccount, "KONTO", "konto kupca", 9);
            check(p.SupplierAccount, "PROTUKONTO", "konto dobavljača", 9);
            return ok;
        }

        private static void AddPartnerParams(SqlCommand c, PartnerDbValues v, int code)
        {
            c.Parameters.AddWithValue("@s", code);
            c.Parameters.AddWithValue("@n1", v.Naz1);
            c.Parameters.AddWithValue("@n2", v.Naz2);
            c.Parameters.AddWithValue("@pdv", v.Pdv);
            c.Parameters.AddWithValue("@ad", v.Address);
            c.Parameters.AddWithValue("@mj", v.City);
            c.Parameters.AddWithValue("@tel", v.Phone);
            c.Parameters.AddWithValue("@ko", v.Contact);
            c.Parameters.AddWithValue("@mail", v.Email);
            c.Parameters.AddWithValue("@jib", v.Jib);
            c.Parameters.AddWithValue("@bk", v.BuyerAccount);
            c.Parameters.AddWithValue("@sk", v.SupplierAccount);
        }

        /// <summary>
        /// Adds the account to dbo.Konta if it is missing, using the partner name as its
        /// description. A blank account does nothing. An account longer than the konto column only
        /// adds a warning and is not inserted, because it is a key. The column limits are reloaded
        /// on every call.
        /// </summary>
        private static async Task EnsureLegacyAccountAsync(SqlConnection cn, SqlTransaction tx, string account, string name, AccessFinancialImportResult res)
        {
            if (string.IsNullOrWhiteSpace(account)) return;
            var limits = await LoadTextColumnLengthsAsync(cn, tx, "dbo.Konta");
            int accountMax = ColumnMax(limits, "konto", 9);
            int opisMax = ColumnMax(limits, "opis", 30);
            account = account.Trim();
            if (account.Length > accountMax)
            {
                res.Warnings.Add($"Legacy konto '{account}' za komitenta '{name}' ima {account.Length} znakova, a dbo.Konta.konto dozvoljava {accountMax}; konto nije automatski dodano.");
                return;
            }
            string opis = FitDescriptive(name, opisMax, "Legacy konto " + account + " / opis", res);
            // LTRIM and RTRIM on the stored konto let padded char values match the trimmed
            // account. IF NOT EXISTS makes repeated calls for the same account insert only once.
            await using SqlCommand c = new SqlCommand("IF NOT EXISTS(SELECT 1 FROM dbo.Konta WHERE LTRIM(RTRIM(konto))=@k) INSERT dbo.Konta(konto,opis) VALUES(@k,@o)", cn, tx);
            c.Parameters.AddWithValue("@k", account); c.Parameters.AddWithValue("@o", opis); await c.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Maps each char, varchar, nchar and nvarchar column of the table to its maximum length in
        /// characters, with names matched case-insensitively. Columns of other types are absent
        /// from the map, so ColumnMax uses its fallback for them.
        /// </summary>
        private static async Task<Dictionary<string, int>> LoadTextColumnLengthsAsync(SqlConnection cn, SqlTransaction tx, string table)
        {
            var d = new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
            await using var cmd = new SqlCommand("SELECT c.name,t.name,c.max_length FROM sys.columns c JOIN sys.types t ON c.user_type_id=t.user_type_id WHERE c.object_id=OBJECT_ID(@tbl) AND t.name IN ('char','varchar','nchar','nvarchar')", cn, tx);
            cmd.Parameters.AddWithValue("@tbl", table);
            await using var rd = await cmd.ExecuteReaderAsync();
            while (await rd.ReadAsync())
            {
                string col = Convert.ToString(rd[0]) ?? "";
                string typ = Convert.ToString(rd[1]) ?? "";
                int bytes = Convert.ToInt32(rd[2]);
                // max_length is in bytes. An nvarchar(50) reports 100 and becomes 50, while a
                // varchar(50) stays 50. A (max) column reports -1 and becomes int.MaxValue, which
                // FitDescriptive treats as unlimited.
                int chars = bytes < 0 ? int.MaxValue : (typ.Equals("nvarchar", StringComparison.OrdinalIgnoreCase) || typ.Equals("nchar", StringComparison.OrdinalIgnoreCase) ? bytes / 2 : bytes);
                d[col] = chars;
            }
            return d;
        }

        /// <summary>
        /// Uses the fallback when the column is not in the map or its stored limit is zero or
        /// negative. An int.MaxValue limit passes through unchanged.
        /// </summary>
        private static int ColumnMax(Dictionary<string,int> limits, string column, int fallback)
            => limits.TryGetValue(column, out int v) && v > 0 ? v : fallback;

        /// <summary>
        /// Trims the value and turns null into an empty string. The text is returned as is when max
        /// is zero or less, when max is int.MaxValue, or when the text fits. Otherwise it is cut to
        /// max and a warning is added: 45 characters with max 40 keeps the first 40 and logs "sa 45
        /// na 40".
        /// </summary>
        private static string FitDescriptive(string? value, int max, string label, AccessFinancialImportResult res)
        {
            string s = (value ?? "").Trim();
            if (max <= 0 || max == int.MaxValue || s.Length <= max) return s;
            res.Warnings.Add($"{label}: tekst je skraćen sa {s.Length} na {max} znakova.");
            return s.Substring(0, max);
        }

        /// <summary>
        /// Creates the two mapping tables only if they are missing, so repeated calls are harmless.
        /// A legacy account maps once per source. A legacy journal key can be recorded once per
        /// ImportMode. Datum defaults to UTC time.
        /// </summary>
        private static async Task EnsureMigrationSchemaAsync(SqlConnection cn, SqlTransaction tx)
        {
            string sql = @"
IF OBJECT_ID('dbo.talriNix_LegacyPartnerMap','U') IS NULL
CREATE TABLE dbo.talriNix_LegacyPartnerMap(ID int IDENTITY(1,1) PRIMARY KEY,LegacySource nvarchar(40) NOT NULL,LegacyRole nvarchar(20) NOT NULL,LegacyAccount nvarchar(40) NOT NULL,LegacyName nvarchar(160) NULL,KomitentSifra int NOT NULL,Datum datetime2 NOT NULL CONSTRAINT DF_talriNix_LegacyPartnerMap_Datum DEFAULT SYSUTCDATETIME(),CONSTRAINT UQ_talriNix_LegacyPartnerMap UNIQUE(LegacySource,LegacyAccount));
IF OBJECT_ID('dbo.talriNix_LegacyJournalMap','U') IS NULL
CREATE TABLE dbo.talriNix_LegacyJournalMap(ID int IDENTITY(1,1) PRIMARY KEY,LegacyKey nvarchar(100) NOT NULL,LegacyNo nvarchar(80) NULL,ImportMode nvarchar(20) NOT NULL,NewBRNAL int NOT NULL,Datum datetime2 NOT NULL CONSTRAINT DF_talriNix_LegacyJournalMap_Datum DEFAULT SYSUTCDATETIME(),CONSTRAINT UQ_talriNix_LegacyJournalMap UNIQUE(LegacyKey,ImportMode));";
            await using var c = new SqlCommand(sql, cn, tx); await c.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Inserts the technical partner type '-' and the Komitenti row with TIP '-' and SIFRA 0,
        /// each only when its table exists and the row is absent. ImportOpeningBalanceAsync writes
        /// lines without analytics using tip "-" and analytics 0.
        /// </summary>
        private static async Task EnsureGkTechnicalAnalyticsAsync(SqlConnection cn, SqlTransaction tx)
        {
            string sql = @"
IF OBJECT_ID('dbo.TipKomitenta','U') IS NOT NULL
AND NOT EXISTS(SELECT 1 FROM dbo.TipKomitenta WHERE TIP='-')
    INSERT dbo.TipKomitenta(TIP,OPIS,KOMITENTZAKUF,OBJEKATZAKUF) VALUES('-',N'Nepoznat/Gotovinska prodaja','N','N');
IF OBJECT_ID('dbo.Komitenti','U') IS NOT NULL
AND NOT EXISTS(SELECT 1 FROM dbo.Komitenti WHERE TIP='-' AND SIFRA=0)
    INSERT dbo.Komitenti(TIP,SIFRA,NAZ1,KONTO,SIFOPST,PDVBROJ,SYNC) VALUES('-',0,N'Bez analitike','0',0,'0',0);";
            await using var c = new SqlCommand(sql, cn, tx); await c.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns the distinct positive codes from the map that have no TIP 'K' row in Komitenti,
        /// sorted ascending. When there are no positive codes it returns an empty list without
        /// querying.
        /// </summary>
        private static async Task<List<int>> FindMissingMappedKomitentiAsync(SqlConnection cn, SqlTransaction tx, Dictionary<string,int> map)
        {
            var ids = map.Values.Where(x => x > 0).Distinct().ToList();
            if (ids.Count == 0) return new List<int>();
            var existing = new HashSet<int>();
            await using var c = new SqlCommand("SELECT SIFRA FROM dbo.Komitenti WHERE TIP='K'", cn, tx);
            await using (var r = await c.ExecuteReaderAsync()) while (await r.ReadAsync()) existing.Add(Convert.ToInt32(r[0]));
            return ids.Where(x => !existing.Contains(x)).OrderBy(x => x).ToList();
        }
        /// <summary>
        /// Keys are trimmed legacy accounts compared case-insensitively, and blank accounts are
        /// skipped. When two rows trim to the same key, the later row overwrites the earlier one.
        /// </summary>
        private static async Task<Dictionary<string,int>> LoadPartnerMapAsync(SqlConnection cn, SqlTransaction tx)
        {
            var d = new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase); await using var c = new SqlCommand("SELECT LegacyAccount,KomitentSifra FROM dbo.talriNix_LegacyPartnerMap", cn, tx);
            await using var r = await c.ExecuteReaderAsync(); while (await r.ReadAsync()) { string a = (Convert.ToString(r[0]) ?? "").Trim(); if (a != "") d[a] = Convert.ToInt32(r[1]); } return d;
        }
        /// <summary>
        /// Opens its own connection to the current firm's database from AppSession, outside any
        /// transaction. It returns an empty set when no firm is selected.
        /// </summary>
        private static async Task<HashSet<string>> LoadAccountsAsync()
        {
            var h = new HashSet<string>(StringComparer.OrdinalIgnoreCase); if (AppSession.Firma == null) return h;
            await using var cn = DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza); await cn.OpenAsync();
            await using var c = new SqlCommand("SELECT LTRIM(RTRIM(konto)) FROM dbo.Konta", cn); await using var r = await c.ExecuteReaderAsync(); while (await r.ReadAsync()) h.Add(Convert.ToString(r[0]) ?? ""); return h;
        }
        /// <summary>
        /// Reads through the caller's transaction, so accounts inserted earlier in that
        /// transaction, for example by EnsureLegacyAccountAsync, are included.
        /// </summary>
        private static async Task<HashSet<string>> LoadAccountsAsync(SqlConnection cn, SqlTransaction tx)
        {
            var h = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using var c = new SqlCommand("SELECT LTRIM(RTRIM(konto)) FROM dbo.Konta", cn, tx);
            await using var r = await c.ExecuteReaderAsync();
            while (await r.ReadAsync()) h.Add(Convert.ToString(r[0]) ?? "");
            return h;
        }

        /// <summary>
        /// Builds journal 0 from the opening-balance columns. It throws when KONTO or either
        /// balance column is missing. The date is read from the first row through DateValue; an
        /// empty table uses 1 January of the current year.
        /// </summary>
        private static async Task ImportOpeningBalanceAsync(SqlConnection cn, SqlTransaction tx, DataTable dt, Dictionary<string,int> partnerMap, HashSet<string> accounts, AccessFinancialImportResult res)
        {
            string kontoCol = FindColumn(dt, new[] { "KONTO" }) ?? throw new InvalidOperationException("GK detalj nema kolonu KONTO.");
            string dugCol = FindColumn(dt, new[] { "poc_duguje", "POC_DUGUJE" });
            string potCol = FindColumn(dt, new[] { "poc_potrazuje", "POC_POTRAZUJE" });
            if (dugCol == null || potCol == null) throw new InvalidOperationException("Za PS nisu pronađene kolone poc_duguje/poc_potrazuje.");
            DateTime date = dt.Rows.Count > 0 ? DateValue(dt.Rows[0], dt, new[] { "Datumknjizenja", "DOK_DATUM", "DATUM" }) : new DateTime(DateTime.Today.Year,1,1);
            var rows = new List<(string Konto,int Anal,decimal Du,decimal Po)>();
            foreach (DataRow r in dt.Rows)
            {
                string konto = Cell(r, kontoCol); decimal du=DecimalValue(r[dugCol]), po=DecimalValue(r[potCol]);
                // Rows with no account or with both amounts zero are dropped silently and are not
                // counted in Skipped.
                if (string.IsNullOrWhiteSpace(konto) || (du == 0 && po == 0)) continue;
                // A row is kept if its account is in the chart of accounts or is a mapped legacy
                // partner account. Any other row adds a warning and one Skipped.
                if (!accounts.Contains(konto) && !partnerMap.ContainsKey(konto)) { res.Warnings.Add($"PS preskočen red: konto '{konto}' ne postoji u talriNix Kontnom planu."); res.Skipped++; continue; }
                // A partner account carries its mapped code as analytics. A plain chart account
                // gets 0.
                rows.Add((konto, partnerMap.TryGetValue(konto, out int a) ? a : 0, du, po));
            }
            if (rows.Count == 0) { res.Warnings.Add("Početno stanje nije uvezeno: nema ispravnih redova."); res.Skipped++; return; }
            // Balance is checked only on the rows that survived. Each sum is rounded to 2
            // decimals, and a difference of up to 0.01 is accepted: 1500.00 against 1499.99
            // imports, while 1500.00 against 1499.98 rejects the whole opening balance with one
            // Skipped.
            decimal sumD = Math.Round(rows.Sum(x => x.Du),2), sumP = Math.Round(rows.Sum(x => x.Po),2);
            if (Math.Abs(sumD - sumP) > 0.01m)
            {
                res.Warnings.Add($"Početno stanje nije uvezeno jer nakon preskakanja spornih redova nije u ravnoteži. Duguje={sumD:N2}, Potražuje={sumP:N2}.");
                res.Skipped++; return;
            }
            var gkLimits = await LoadTextColumnLengthsAsync(cn, tx, "dbo.GlavnaKnjiga");
            var headerLimits = await LoadTextColumnLengthsAsync(cn, tx, "dbo.OpisNaloga");
            // Journal number 0 holds the opening balance. Its existing lines and header are
            // deleted before new ones are written, so a rerun replaces them instead of
            // duplicating. The header is inserted before the lines.
            await using (var del = new SqlCommand("DELETE FROM dbo.GlavnaKnjiga WHERE brnal=0; DELETE FROM dbo.OpisNaloga WHERE BRNAL=0", cn, tx)) await del.ExecuteNonQueryAsync();
            await InsertJournalHeaderAsync(cn, tx, 0, date, "POČETNO STANJE - MIGRACIJA", "POCET", "Access → talriNix", headerLimits, res);
            int rbr = 0;
            foreach (var x in rows)
            {
                // Line numbers start at 1. The analytics type is "K" for a partner code and "-"
                // otherwise. The posting date, document date and due date are all set to the one
                // opening date.
                await InsertGkLineAsync(cn, tx, 0, ++rbr, date, date, x.Konto, x.Anal > 0 ? "K" : "-", x.Anal, x.Du, x.Po, "POCETNO STANJE", "POČETNO STANJE", date, gkLimits, res);
                res.JournalLinesInserted++;
            }
            // The count is set to 1 rather than incremented, because this import always produces
            // exactly one journal.
            res.JournalsInserted = 1;
            // The PS mapping row is added only once, so a rerun keeps the existing row.
            await using (var del = new SqlCommand("IF NOT EXISTS(SELECT 1 FROM dbo.talriNix_LegacyJournalMap WHERE LegacyKey='PS' AND ImportMode='PS') INSERT dbo.talriNix_LegacyJournalMap(LegacyKey,LegacyNo,ImportMode,NewBRNAL) VALUES('PS','0','PS',0)", cn, tx)) await del.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Writes one ledger line. Every call queries whether dbo.GlavnaKnjiga has a DATDOK column
        /// and builds the INSERT to match. An account or analytics type longer than its column
        /// throws instead of being cut, because both are keys. brojdok, opis and kurs are fitted
        /// with warnings.
        /// </summary>
        private static async Task InsertGkLineAsync(SqlConnection cn, SqlTransaction tx, int br, int rbr, DateTime datNal, DateTime datDok, string konto, string tip, int anal, decimal du, decimal po, string brojDok, string opis, DateTime valuta, Dictionary<string,int> limits, AccessFinancialImportResult res)
        {
            bool hasDatDok;
            await using (var c0 = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.GlavnaKnjiga','DATDOK') IS NULL THEN 0 ELSE 1 END", cn, tx))
                hasDatDok = Convert.ToInt32(await c0.ExecuteScalarAsync()) == 1;
            int kontoMax = ColumnMax(limits, "konto", 9);
            if ((konto ?? "").Trim().Length > kontoMax)
                throw new InvalidOperationException($"GK nalog {br}, red {rbr}: konto '{konto}' je duže od dozvoljenih {kontoMax} znakova.");
            int tipMax = ColumnMax(limits, "TipAnalitike", 1);
            if ((tip ?? "").Length > tipMax)
                throw new InvalidOperationException($"GK nalog {br}, red {rbr}: TipAnalitike '{tip}' je duži od dozvoljenih {tipMax} znakova.");
            string brojDokFit = FitDescriptive(brojDok, ColumnMax(limits, "brojdok", 30), $"GK nalog {br}, red {rbr} / brojdok", res);
            string opisFit = FitDescriptive(opis, ColumnMax(limits, "opis", 40), $"GK nalog {br}, red {rbr} / opis", res);
            // kurs is always an empty string, so FitDescriptive only returns it trimmed.
            string kursFit = FitDescriptive("", ColumnMax(limits, "kurs", 3), $"GK nalog {br}, red {rbr} / kurs", res);
            string sql = hasDatDok ? "INSERT dbo.GlavnaKnjiga(brnal,rbr,datnal,DATDOK,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis,valuta,kurs) VALUES(@b,@r,@dn,@dd,@k,@t,@a,@du,@po,@bd,@o,@v,@kurs)"
                : "INSERT dbo.GlavnaKnjiga(brnal,rbr,datnal,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis,valuta,kurs) VALUES(@b,@r,@dn,@k,@t,@a,@du,@po,@bd,@o,@v,@kurs)";
            await using var c = new SqlCommand(sql, cn, tx);
            c.Parameters.AddWithValue("@b", br); c.Parameters.AddWithValue("@r", rbr); c.Parameters.AddWithValue("@dn", datNal);
            if (hasDatDok) c.Parameters.AddWithValue("@dd", datDok);
            c.Parameters.AddWithValue("@k", konto.Trim()); c.Parameters.AddWithValue("@t", tip); c.Parameters.AddWithValue("@a", anal);
            // Amounts are rounded to 2 decimals using the default Math.Round mode, matching the
            // rounding in the balance check.
            c.Parameters.AddWithValue("@du", Math.Round(du,2)); c.Parameters.AddWithValue("@po", Math.Round(po,2));
            c.Parameters.AddWithValue("@bd", brojDokFit); c.Parameters.AddWithValue("@o", opisFit); c.Parameters.AddWithValue("@v", valuta); c.Parameters.AddWithValue("@kurs", kursFit);
            await c.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Writes the header for journal br. NAPOMENA is included only when the column exists,
        /// which is checked on every call. Description, type and note are fitted with fallbacks of
        /// 120, 20 and 250 characters.
        /// </summary>
        private static async Task InsertJournalHeaderAsync(SqlConnection cn, SqlTransaction tx, int br, DateTime date, string opis, string tip, string napomena, Dictionary<string,int> limits, AccessFinancialImportResult res)
        {
            bool hasNap;
            await using (var q0 = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.OpisNaloga','NAPOMENA') IS NULL THEN 0 ELSE 1 END", cn, tx))
                hasNap = Convert.ToInt32(await q0.ExecuteScalarAsync()) == 1;
            string opisFit = FitDescriptive(opis, ColumnMax(limits, "OPIS", 120), $"Zaglavlje GK naloga {br} / opis", res);
            string tipFit = FitDescriptive(tip, ColumnMax(limits, "TIPNAL", 20), $"Zaglavlje GK naloga {br} / tip", res);
            string napFit = FitDescriptive(napomena, ColumnMax(limits, "NAPOMENA", 250), $"Zaglavlje GK naloga {br} / napomena", res);
            string sql2 = hasNap ? "INSERT dbo.OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL,NAPOMENA) VALUES(@b,@d,@o,@t,@n)" : "INSERT dbo.OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL) VALUES(@b,@d,@o,@t)";
            await using var c = new SqlCommand(sql2, cn, tx); c.Parameters.AddWithValue("@b", br); c.Parameters.AddWithValue("@d", date); c.Parameters.AddWithValue("@o", opisFit); c.Parameters.AddWithValue("@t", tipFit); if (hasNap) c.Parameters.AddWithValue("@n", napFit); await c.ExecuteNonQueryAsync();
        }
    }
}
