/*
 * Provides analysis and import entry points for migrating legacy Access exports saved as .xls
 * files. Recognize classifies files by name pattern, and the Analyze methods read them without
 * touching the database, apart from tariff and partner lookups. Each import method opens a
 * connection to the selected company database, does all its writes in one transaction, and rolls
 * back on any exception. Partner import assigns K-komitent codes and stores a
 * legacy-account-to-komitent map. General-ledger import refuses to run until that map exists and
 * points at existing komitenti. The barcode index field is state shared with the merchandise
 * import.
 */
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using talriNix.Models;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

public sealed partial class AccessMigrationService
{
    /// <summary>
    /// Maps normalized barcodes to article codes. It stays null until the merchandise import loads
    /// it.
    /// </summary>
    private Dictionary<string, int>? _canonicalBarcodeIndex;

    /// <summary>
    /// Files are visited in name order and unrecognised names are ignored. A file that cannot be
    /// read records the error in its status instead of throwing. Tax pairs are collected across all
    /// files before tariffs are mapped and required files are validated.
    /// </summary>
    public async Task<AccessMigrationAnalysis> AnalyzeFolderAsync(string folder)
    {
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);
        var a = new AccessMigrationAnalysis();
        foreach (var file in Directory.EnumerateFiles(folder, "*.xls", SearchOption.TopDirectoryOnly).OrderBy(Path.GetFileName))
        {
            var rec = Recognize(file);
            if (rec == null) continue;
            try
            {
                var dt = LegacyXlsReader.ReadFirstSheet(file);
                rec.RowCount = dt.Rows.Count;
                rec.SheetName = dt.TableName;
                rec.Columns = string.Join(", ", dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName));
                rec.Status = "OK";
                // For stock files the status reports which cost and sale columns would be used, or
                // NEDOSTAJE when one is missing.
                if (rec.Kind is "MP" or "VP" or "PROIZVODNJA")
                {
                    var costColumn = LegacyInventoryPriceRules.CostColumn(dt, rec.Kind == "MP");
                    var saleColumn = LegacyInventoryPriceRules.SaleColumn(dt, rec.Kind == "MP");
                    rec.Status = $"NC ← {costColumn ?? "NEDOSTAJE"}; prodajna ← {saleColumn ?? "NEDOSTAJE"}";
                }
                CollectTaxes(dt, a.Taxes);
            }
            catch (Exception ex) { rec.Status = "Greška: " + ex.Message; }
            a.Files.Add(rec);
        }
        NumberTargets(a.Files);
        await MapTariffsAsync(a.Taxes);
        ValidateRequired(a);
        return a;
    }

    /// <summary>
    /// Builds the partner list, the legacy account map and the journal analysis. Missing source
    /// files only add warnings.
    /// </summary>
    public async Task<AccessFinancialMigrationAnalysis> AnalyzeFinancialAsync(string folder)
    {
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);
        var result = new AccessFinancialMigrationAnalysis();
        // Each lookup returns the first file of that kind. Enumeration order is not defined by the
        // file system, so two files of the same kind make the choice arbitrary.
        var kontniPath = FindLegacyFile(folder, "KONTNIPLAN");
        var buyerPath = FindLegacyFile(folder, "KUPCI");
        var supplierPath = FindLegacyFile(folder, "DOBAVLJACI");
        var glPath = FindLegacyFile(folder, "GK_NALOG");
        var gkPath = FindLegacyFile(folder, "GK_DETALJ");
        if (kontniPath is null) result.Warnings.Add("Nije pronađen KontniPlan.xls (kompletan kontni plan).");
        if (buyerPath is null) result.Warnings.Add("Nije pronađen KontniPlan_Kupci.xls.");
        if (supplierPath is null) result.Warnings.Add("Nije pronađen KontniPlan_Dobavljaci.xls.");
        if (glPath is null) result.Warnings.Add("Nije pronađen GlavnaKnjiga_Nalog.xls.");
        if (gkPath is null) result.Warnings.Add("Nije pronađen GlavnaKnjiga_Detalj.xls.");

        DataTable? legacyKontni = null;
        if (kontniPath != null)
        {
            legacyKontni = LegacyXlsReader.ReadFirstSheet(kontniPath);
            result.KontniPlanRows = legacyKontni.Rows.Count;
        }
        if (glPath != null)
        {
            var gl = LegacyXlsReader.ReadFirstSheet(glPath);
            result.GkHeaderRows = gl.Rows.Count;
        }

        var raw = new List<RawPartner>();
        if (buyerPath != null)
        {
            var dt = LegacyXlsReader.ReadFirstSheet(buyerPath);
            result.BuyerRows = dt.Rows.Count;
            raw.AddRange(ReadPartners(dt, "KUPCI", "KUPAC"));
        }
        if (supplierPath != null)
        {
            var dt = LegacyXlsReader.ReadFirstSheet(supplierPath);
            result.SupplierRows = dt.Rows.Count;
            raw.AddRange(ReadPartners(dt, "DOBAVLJACI", "DOBAVLJAC"));
        }

        // Codes of existing komitenti are reserved, so new partners only receive free numbers.
        var existing = await LoadExistingPartnersAsync();
        var candidates = MergePartners(raw, result.Warnings);
        var used = existing.Select(x => x.Code).ToHashSet();
        var next = 1;
        // New codes are handed out in name order. Example: with existing codes {1,2,4}, new
        // partners A, B and C get 3, 5 and 6.
        foreach (var item in candidates.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // && binds tighter than ||, so a partner matches an existing one by JIB digits when it
            // has a JIB, or else by normalized name.
            var match = existing.FirstOrDefault(x =>
                !string.IsNullOrWhiteSpace(item.Jib) && Digits(x.Jib) == Digits(item.Jib) ||
                NormalizeName(x.Name) == NormalizeName(item.Name));
            if (match != null)
            {
                item.ExistingCode = match.Code;
                item.ProposedCode = match.Code;
                item.Status = "Postoji u talriNix-u";
                continue;
            }
            while (used.Contains(next)) next++;
            item.ProposedCode = next;
            used.Add(next);
            next++;
            item.Status = "Novi K-komitent";
        }
        result.Partners = candidates.OrderBy(x => x.FinalCode).ToList();

        // ToDictionary throws on a repeated key, so each prepared partner's normalized name must
        // be unique.
        var byName = result.Partners.ToDictionary(x => NormalizeName(x.Name), x => x, StringComparer.OrdinalIgnoreCase);
        foreach (var source in raw)
        {
            // A legacy row is matched by normalized name first and by JIB digits only when the
            // name is not found.
            if (!byName.TryGetValue(NormalizeName(source.Name), out var final) && !string.IsNullOrWhiteSpace(source.Jib))
                final = result.Partners.FirstOrDefault(x => Digits(x.Jib) == Digits(source.Jib));
            // Rows without a legacy account have nothing to map and are left out of the partner
            // map.
            if (final is null || string.IsNullOrWhiteSpace(source.Account)) continue; 
            result.PartnerMap.Add(new AccessLegacyPartnerMapRow
            {
                LegacySource = source.Source,
                LegacyRole = source.Role,
                LegacyAccount = source.Account.Trim(),
                LegacyName = source.Name,
                KomitentCode = final.FinalCode,
                KomitentName = final.Name
            });
        }

        if (gkPath != null)
        {
            var dt = LegacyXlsReader.ReadFirstSheet(gkPath);
            result.GkRows = dt.Rows.Count;
            // Without a chart of accounts the set is empty, so journal analysis has no accounts to
            // check against.
            var accounts = legacyKontni == null
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : ExtractAccounts(legacyKontni);
            result.Journals = await AnalyzeGkRowsAsync(dt, result.PartnerMap, result.Warnings, accounts);
        }
        if (result.Partners.Count == 0) result.Warnings.Add("Nijedan komitent nije pripremljen za migraciju.");
        if (result.UnbalancedJournals > 0)
            result.Warnings.Add($"GK sadrži {result.UnbalancedJournals} naloga koji nisu u ravnoteži. Ispravni nalozi će se uvesti, a sporni će biti preskočeni i navedeni u izvještaju.");
        if (result.MissingAccountLines > 0)
            result.Warnings.Add($"GK sadrži {result.MissingAccountLines} stavki sa nepoznatim kontom. Nalozi koji sadrže takve stavke biće preskočeni, a ostali će se uvesti.");
        return result;
    }

    /// <summary>
    /// Re-runs the analysis so the import uses the current files. Contact schema setup happens
    /// before the transaction starts.
    /// </summary>
    public async Task<AccessFinancialImportResult> ImportPartnersAsync(string folder)
    {
        var analysis = await AnalyzeFinancialAsync(folder);
        if (analysis.Partners.Count == 0) throw new InvalidOperationException("Nema pripremljenih komitenata za uvoz.");
        if (AppSession.Firma == null) throw new InvalidOperationException("Nije odabrana poslovna baza.");
        var res = new AccessFinancialImportResult();
        await using var cn = talriNix.Data.DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza);
        await cn.OpenAsync();
        await talriNix.Shared.Invoices.CustomerContact.EnsureAsync(cn);
        await using var tx = await cn.BeginTransactionAsync();
        try
        {
            await EnsureMigrationSchemaAsync(cn, (SqlTransaction)tx);
            var komitentLimits = await LoadTextColumnLengthsAsync(cn, (SqlTransaction)tx, "dbo.Komitenti");
            foreach (var p in analysis.Partners)
            {
                var code = p.FinalCode;
                // Partners whose key fields exceed the dbo.Komitenti column lengths are skipped
                // instead of being truncated.
                if (!ValidatePartnerKeyLengths(p, komitentLimits, res))
                {
                    res.Skipped++;
                    continue;
                }
                var values = PreparePartnerValues(p, komitentLimits, res);
                // The code decides between update and insert, within type K only.
                if (await ScalarIntAsync(cn, (SqlTransaction)tx, "SELECT COUNT(*) FROM dbo.Komitenti WHERE TIP='K' AND SIFRA=@s",("@s",code)) > 0)
                {
                    // Each empty incoming value keeps the stored field, so partial legacy data
                    // never erases existing details.
                    await using var u = new SqlCommand("UPDATE dbo.Komitenti SET\r\nNAZ1=CASE WHEN @n1='' THEN NAZ1 ELSE @n1 END,\r\nNAZ2=CASE WHEN @n2='' THEN NAZ2 ELSE @n2 END,\r\nNAZ3=CASE WHEN @pdv='' THEN NAZ3 ELSE @pdv END,\r\nNAZ4=CASE WHEN @ad='' THEN NAZ4 ELSE @ad END,\r\nNAZ5=CASE WHEN @mj='' THEN NAZ5 ELSE @mj END,\r\nNAZ6=CASE WHEN @tel='' THEN NAZ6 ELSE @tel END,\r\nNAZ7=CASE WHEN @ko='' THEN NAZ7 ELSE @ko END,\r\nMAIL=CASE WHEN @mail='' THEN MAIL ELSE @mail END,\r\nPDVBROJ=CASE WHEN @jib='' THEN PDVBROJ ELSE @jib END,\r\nKONTO=CASE WHEN @bk='' THEN KONTO ELSE @bk END,\r\nPROTUKONTO=CASE WHEN @sk='' THEN PROTUKONTO ELSE @sk END,\r\nSYNC=0 WHERE TIP='K' AND SIFRA=@s", cn, (SqlTransaction)tx);
                    AddPartnerParams(u, values, code);
                    await u.ExecuteNonQueryAsync(); res.PartnersUpdated++;
                }
                else
                {
                    // The PDV flag is 1 exactly when a VAT number (@pdv) is present.
                    await using var u = new SqlCommand("INSERT dbo.Komitenti(TIP,SIFRA,NAZ1,NAZ2,NAZ3,NAZ4,POSTA,NAZ5,NAZ6,NAZ7,MAIL,KONTO,PROTUKONTO,SIFOPST,PDVBROJ,PDV,SYNC)\r\nVALUES('K',@s,@n1,@n2,@pdv,@ad,'',@mj,@tel,@ko,@mail,@bk,@sk,0,@jib,CASE WHEN @pdv='' THEN 0 ELSE 1 END,0)", cn, (SqlTransaction)tx);
                    AddPartnerParams(u, values, code);
                    await u.ExecuteNonQueryAsync(); res.PartnersInserted++;
                }
                await EnsureDefaultVoziloAsync(cn, (SqlTransaction)tx, "K", code);
                await EnsureLegacyAccountAsync(cn, (SqlTransaction)tx, p.BuyerAccount, p.Name, res);
                await EnsureLegacyAccountAsync(cn, (SqlTransaction)tx, p.SupplierAccount, p.Name, res);
            }
            // MERGE keys on legacy source and account, so re-running the import updates map rows
            // instead of duplicating them. The legacy name is cut to 160 characters.
            foreach (var m in analysis.PartnerMap)
            {
                await using var u = new SqlCommand("MERGE dbo.talriNix_LegacyPartnerMap AS T\r\nUSING(SELECT @src LegacySource,@acc LegacyAccount) S ON T.LegacySource=S.LegacySource AND T.LegacyAccount=S.LegacyAccount\r\nWHEN MATCHED THEN UPDATE SET LegacyRole=@role,LegacyName=@name,KomitentSifra=@k,Datum=SYSUTCDATETIME()\r\nWHEN NOT MATCHED THEN INSERT(LegacySource,LegacyRole,LegacyAccount,LegacyName,KomitentSifra) VALUES(@src,@role,@acc,@name,@k);", cn, (SqlTransaction)tx);
                u.Parameters.AddWithValue("@src", m.LegacySource); u.Parameters.AddWithValue("@role", m.LegacyRole); u.Parameters.AddWithValue("@acc", m.LegacyAccount); u.Parameters.AddWithValue("@name", Cut(m.LegacyName, 160)); u.Parameters.AddWithValue("@k", m.KomitentCode);
                await u.ExecuteNonQueryAsync(); res.PartnerMapsWritten++;
            }
            await EnsureDefaultVozilaForLegacyTypesAsync(cn, (SqlTransaction)tx);
            await tx.CommitAsync();
            return res;
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Imports only the chart of accounts, in its own transaction.
    /// </summary>
    public async Task<AccessFinancialImportResult> ImportKontniPlanAsync(string folder)
    {
        if (AppSession.Firma == null) throw new InvalidOperationException("Nije odabrana poslovna baza.");
        var path = FindLegacyFile(folder, "KONTNIPLAN") ?? throw new InvalidOperationException("Nije pronađen KontniPlan.xls.");
        var dt = LegacyXlsReader.ReadFirstSheet(path);
        var res = new AccessFinancialImportResult();
        await using var cn = talriNix.Data.DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza);
        await cn.OpenAsync();
        await using var tx = await cn.BeginTransactionAsync();
        try
        {
            await ImportKontniPlanTableAsync(cn, (SqlTransaction)tx, dt, res);
            await tx.CommitAsync();
            return res;
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    public async Task<AccessFinancialImportResult> ImportGeneralLedgerAsync(string folder, AccessGkImportMode mode)
    {
        if (AppSession.Firma == null) throw new InvalidOperationException("Nije odabrana poslovna baza.");
        // Re-analyze the source files before changing target tables.
        await AnalyzeFinancialAsync(folder);
        // Detail rows are the default source for both modes.
        var path = FindLegacyFile(folder, "GK_DETALJ") ?? throw new InvalidOperationException("Nije pronađen GlavnaKnjiga_Detalj.xls.");
        var dt = LegacyXlsReader.ReadFirstSheet(path);
        // In opening-balance mode the chart replaces the detail rows, but only if it has both
        // opening debit and credit columns.
        if (mode == AccessGkImportMode.OpeningBalance)
        {
            var kontni = FindLegacyFile(folder, "KONTNIPLAN");
            if (kontni != null)
            {
                var kp = LegacyXlsReader.ReadFirstSheet(kontni);
                if (FindColumn(kp, "poc_duguje", "POC_DUGUJE") != null && FindColumn(kp, "poc_potrazuje", "POC_POTRAZUJE") != null)
                    dt = kp;
            }
        }
        var res = new AccessFinancialImportResult();
        await using var cn = talriNix.Data.DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza);
        await cn.OpenAsync();
        await using var tx = await cn.BeginTransactionAsync();
        try
        {
            await EnsureMigrationSchemaAsync(cn, (SqlTransaction)tx);
            await EnsureGkTechnicalAnalyticsAsync(cn, (SqlTransaction)tx);
            // Legacy GK rows can reference any key in the full legacy chart of accounts.
            // The standard talriNix seed does not contain all of those rows, so load the
            // complete legacy chart first and insert only codes that do not already exist.
            var kontni = FindLegacyFile(folder, "KONTNIPLAN");
            if (kontni != null)
            {
                var kp = LegacyXlsReader.ReadFirstSheet(kontni);
                await ImportKontniPlanTableAsync(cn, (SqlTransaction)tx, kp, res);
            }
            var partnerMap = await LoadPartnerMapAsync(cn, (SqlTransaction)tx);
            // The ledger cannot link partner lines without the map, so the import stops before
            // writing journals.
            if (partnerMap.Count == 0)
                throw new InvalidOperationException("Prvo uvezite komitente i mapu starih konta.");
            // Example: with 25 missing codes the message lists 20 of them followed by " ... (+5)".
            var missingPartners = await FindMissingMappedKomitentiAsync(cn, (SqlTransaction)tx, partnerMap);
            if (missingPartners.Count > 0)
                throw new InvalidOperationException(
                    "Mapa starih konta pokazuje na K-komitente koji ne postoje u dbo.Komitenti: " +
                    string.Join(", ", missingPartners.Take(20)) +
                    (missingPartners.Count > 20 ? $" ... (+{missingPartners.Count - 20})" : "") +
                    ". Ponovo pokrenite UVEZI KOMITENTE + MAPU ili Provjeri/ažuriraj bazu.");
            // Existing accounts are read after the chart import above, so newly added legacy codes
            // count as valid.
            var validAccounts = await LoadAccountsAsync(cn, (SqlTransaction)tx);
            if (mode == AccessGkImportMode.OpeningBalance)
                await ImportOpeningBalanceAsync(cn, (SqlTransaction)tx, dt, partnerMap, validAccounts, res);
            else
                await ImportFullJournalAsync(dt, cn, (SqlTransaction)tx, res, validAccounts, partnerMap);
            await tx.CommitAsync();
            return res;
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Classifies a file by its upper-cased base name. It returns null for names it does not know,
    /// and stock files also get their object index.
    /// </summary>
    private static AccessMigrationFile? Recognize(string path)
    {
        var n = Path.GetFileNameWithoutExtension(path).Trim().ToUpperInvariant();
        var r = new AccessMigrationFile { FileName = Path.GetFileName(path), FullPath = path };
        Match m;
        // MARTIK.xls → M/1; MARTIK30.xls → M/31; MARTIK_PRO3.xls → M/4.
        if ((m = Regex.Match(n, "^MARTIK(?:_PRO)?(?<n>\\d*)$", RegexOptions.IgnoreCase)).Success)
        { r.Kind = "MP"; r.ObjectIndex = ParseSuffix(m.Groups["n"].Value); return r; }
        if ((m = Regex.Match(n, "^MATR_PRO(?<n>\\d*)$", RegexOptions.IgnoreCase)).Success)
        { r.Kind = "PROIZVODNJA"; r.ObjectIndex = ParseSuffix(m.Groups["n"].Value); return r; }
        if ((m = Regex.Match(n, "^MATR(?<n>\\d*)$", RegexOptions.IgnoreCase)).Success)
        { r.Kind = "VP"; r.ObjectIndex = ParseSuffix(m.Groups["n"].Value); return r; }
        // MATR_VP, MATRVP, MATR_XP and MATRXP variants are also treated as wholesale.
        if ((m = Regex.Match(n, "^MATR_?(?:VP|XP)(?<n>\\d*)$", RegexOptions.IgnoreCase)).Success)
        { r.Kind = "VP"; r.ObjectIndex = ParseSuffix(m.Groups["n"].Value); return r; }
        if (n.StartsWith("SASTAVNIC")) { r.Kind="NORMATIVI"; return r; }
        if (n.Contains("KONTNIPLAN_KUPCI")) { r.Kind="KUPCI"; return r; }
        if (n.Contains("KONTNIPLAN_DOBAVLJACI")) { r.Kind="DOBAVLJACI"; return r; }
        if (n.Equals("KONTNIPLAN", StringComparison.OrdinalIgnoreCase)) { r.Kind="KONTNIPLAN"; return r; }
        if (n.Contains("GLAVNAKNJIGA_NALOG")) { r.Kind="GK_NALOG"; return r; }
        if (n.Contains("GLAVNAKNJIGA_DETALJ")) { r.Kind="GK_DETALJ"; return r; }
        return null;
    }

    private static string? FindLegacyFile(string folder, string kind) =>
        Directory.EnumerateFiles(folder, "*.xls", SearchOption.TopDirectoryOnly)
            .FirstOrDefault(x => Recognize(x)?.Kind == kind);

    /// <summary>
    /// Turns a numeric suffix into an object index. Example: "" → 1, "30" → 31, "0" → 1, so MARTIK
    /// and MARTIK0 share M/1. A number too large for int also gives 1.
    /// </summary>
    private static int ParseSuffix(string s) => string.IsNullOrWhiteSpace(s) ? 1 : (int.TryParse(s, out var n) ? n + 1 : 1);

    private static void NumberTargets(List<AccessMigrationFile> files)
    {
        // Migration objects are numbered from the file names, independently from existing database rows.
        foreach (var f in files)
        {
            // Math.Max keeps the object number at 1 or more. Production files target two objects,
            // S and G, with the same number.
            if (f.Kind == "MP") f.TargetObject = $"M/{Math.Max(1, f.ObjectIndex)}";
            else if (f.Kind == "VP") f.TargetObject = $"V/{Math.Max(1, f.ObjectIndex)}";
            else if (f.Kind == "PROIZVODNJA") f.TargetObject = $"S/{Math.Max(1, f.ObjectIndex)} + G/{Math.Max(1, f.ObjectIndex)}";
            else f.TargetObject = "—";
        }
    }

    // Keep the established legacy Access header names first, then accept common
    // synonyms.
    private static string? FindColumn(DataTable dt, IEnumerable<string> aliases) =>
        LegacyInventoryPriceRules.FindPreferredColumn(dt, aliases);

    /// <summary>
    /// Lets callers pass aliases inline. The preferred-column rule decides which alias wins.
    /// </summary>
    private static string? FindColumn(DataTable dt, params string[] aliases) =>
        FindColumn(dt, (IEnumerable<string>)aliases);

    /// <summary>
    /// Adds each distinct pair of tax code and rate once. Codes compare case-insensitively, and an
    /// unparsable rate counts as no rate.
    /// </summary>
    private static void CollectTaxes(DataTable dt, List<AccessTaxMapping> result)
    {
        var codeColumn = FindColumn(dt, TaxCodeAliases);
        var rateColumn = FindColumn(dt, TaxRateAliases);
        if (codeColumn is null && rateColumn is null) return;
        foreach (DataRow row in dt.Rows)
        {
            var code = codeColumn == null ? "" : Cell(row, codeColumn);
            decimal? rate = null;
            if (rateColumn != null && TryDecimal(row[rateColumn], out var value)) rate = value;
            // A row with neither a code nor a rate carries no tax information and is ignored.
            if (string.IsNullOrWhiteSpace(code) && rate == null) continue;
            if (!result.Any(x => x.LegacyCode.Equals(code, StringComparison.OrdinalIgnoreCase) && x.LegacyRate == rate))
                result.Add(new AccessTaxMapping { LegacyCode = code, LegacyRate = rate });
        }
    }

    /// <summary>
    /// Keeps only letters and digits, in upper case. Example: "ab-12 c" → "AB12C".
    /// </summary>
    private static string Normalize(string? s)
    {
        var chars = (s ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray();
        return new string(chars);
    }

    /// <summary>
    /// Removes legal-form suffixes, turns every other character into a separator, and joins the
    /// words with single spaces. Example: "Alfa d.o.o." → "ALFA D.O.O." → "ALFA".
    /// </summary>
    private static string NormalizeName(string? s)
    {
        var x = (s ?? "").ToUpperInvariant()
            .Replace("D.O.O.", " ").Replace("D.O.O", " ").Replace("DOO", " ")
            .Replace("D.D.", " ").Replace("D.D", " ");
        return string.Join(" ", Regex.Replace(x, "[^A-Z0-9ČĆŽŠĐ]+", " ").Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Keeps digits only, so JIBs written with spaces or dashes still compare equal.
    /// </summary>
    private static string Digits(string? s) => new(((s ?? "")).Where(char.IsDigit).ToArray());

    /// <summary>
    /// A missing column yields an empty string, so callers can use optional columns without null
    /// checks.
    /// </summary>
    private static string Cell(DataRow r, string? col) => col == null ? "" : (Convert.ToString(r[col])?.Trim() ?? "");

    /// <summary>
    /// Resolves the column by alias for each call, so it suits occasional lookups rather than row
    /// loops.
    /// </summary>
    private static string Cell(DataRow r, DataTable t, params string[] aliases) => Cell(r, FindColumn(t, aliases));
    

    /// <summary>
    /// Truncates to at most n characters and returns "" for null or empty input. Example:
    /// Cut("ABCDEF", 4) → "ABCD".
    /// </summary>
    private static string Cut(string s, int n) => string.IsNullOrEmpty(s) ? "" : (s.Length <= n ? s : s[..n]);

}
