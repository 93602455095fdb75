/*
 * Imports merchandise from legacy retail (MP) and wholesale (VP) spreadsheets into dbo.Robe and
 * per-object stock, all inside one serializable transaction. It reuses the folder analysis to pick
 * the files and their target objects. For each file it resolves the columns, keeps one preferred
 * row per barcode, and then inserts or updates each article by barcode, recording legacy code
 * mappings and stock. A failing row is counted and reported without stopping the import, while any
 * failure outside the row loop rolls back everything. The shared barcode index is loaded once
 * before the loop and updated after each row, so later files see the article codes already
 * written.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using talriNix.Data;
using talriNix.Models;

namespace talriNix.Services;

public sealed partial class AccessMigrationService
{
    /// <summary>
    /// Returns per-file counters and warnings. Nothing is committed unless every file has been
    /// processed without an exception escaping the row loop.
    /// </summary>
    public async Task<AccessArticleImportResult> ImportMerchandiseAsync(string folder)
    {
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);
        if (AppSession.Firma == null) throw new InvalidOperationException("Nije odabrana poslovna baza.");
        var analysis = await AnalyzeFolderAsync(folder);
        // Kinds sort with "MP" before "VP", so retail files run first and create article codes
        // that matching wholesale barcodes then reuse. Within a kind, files run in object-index
        // order.
        var files = analysis.Files.Where(x => x.Kind is "MP" or "VP")
            .OrderBy(x => x.Kind).ThenBy(x => x.ObjectIndex).ToList();
        if (files.Count == 0) throw new InvalidOperationException("Nisu pronađeni MARTIK*.xls ili MATR*.xls fajlovi.");

        var result = new AccessArticleImportResult();
        await using var cn = DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza);
        await cn.OpenAsync();
        // Serializable isolation keeps the existence checks and the code allocation below
        // consistent with the writes for the whole run.
        await using var tx = (SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            await EnsureArticleMigrationSchemaAsync(cn, tx);
            var tariffs = await LoadMigrationTariffsAsync(cn, tx);
            var vatPayer = await talriNix.Shared.Inventory.CompanyInventorySettings.ReadVatPayerAsync(cn, tx);
            // A null value means the company has not chosen its VAT status, and prices cannot be
            // converted without it, so the import stops before any row is read.
            if (vatPayer == null) throw new InvalidOperationException("U talriNix Podešavanja → Robno: zalihe i PDV označi da li je firma u sistemu PDV-a prije uvoza cijena.");
            await EnsureRobaImportDefaultsAsync(cn, tx);
            var defaultCost = await LoadDefaultCostAsync(cn, tx);
            await LoadCanonicalBarcodeIndexAsync(cn, tx);
            int catalogLimit = await LegacyCatalogImportRules.CatalogLengthAsync(cn, tx);
            // Candidate codes for new articles only ever move upward and are checked against
            // dbo.Robe before use, so codes already taken are skipped.
            int nextCode = 1;
            foreach (var file in files)
            {
                // The file's target such as "M/31" gives the object type and id. The kind supplies
                // the default type letter.
                var target = ParseTargetObject(file.TargetObject, file.Kind == "MP" ? 'M' : 'V');
                char articleObjTip = target.Item1;
                int articleObjId = target.Item2;
                await EnsureMigrationObjectAsync(cn, tx, articleObjTip, articleObjId);
                var fr = new AccessArticleImportFileResult
                {
                    FileName = file.FileName, TargetObject = file.TargetObject, Kind = file.Kind
                };
                result.Files.Add(fr);
                DataTable dt;
                // A file that cannot be read is marked and skipped, and the other files still
                // import.
                try { dt = LegacyXlsReader.ReadFirstSheet(file.FullPath); }
                catch (Exception ex)
                { fr.Errors++; fr.Status = "Greška čitanja"; result.Warnings.Add($"{file.FileName}: {ex.Message}"); continue; }

                fr.Total = dt.Rows.Count;
                var cSifra = FindColumn(dt, "SIFRA", "SIFROB", "ID");
                var cBarkod = FindColumn(dt, "BARKOD", "BARCODE", "EAN");
                var cNaziv = FindColumn(dt, "NAZIV", "ARTIKAL", "ROBA");
                var cJmj = FindColumn(dt, "JM", "JMJ", "JMJERE", "JEDINICA");
                var cNc = LegacyInventoryPriceRules.CostColumn(dt, file.Kind == "MP");
                var cQty = FindColumn(dt, "KOLICINA", "KOL", "STANJE", "ZALIHA", "ZALIHAKOL");
                var cSell = LegacyInventoryPriceRules.SaleColumn(dt, file.Kind == "MP");
                // Cost and sale price are both required for a file. Without them every row of the
                // file counts as an error and no row is imported.
                if (cNc == null || cSell == null)
                {
                    fr.Errors = fr.Total; fr.Status = "Nedostaje nabavna/prodajna kolona";
                    result.Warnings.Add(file.FileName + ": MP zahtijeva NC i M_CIJENA; VP zahtijeva NAB_CIJ/ZNAB_CIJ/NC i CIJENA. FC i prodajna cijena se ne koriste kao NC.");
                    continue;
                }
                if (cQty == null) result.Warnings.Add(file.FileName + ": nije pronađena kolona KOLICINA/STANJE/ZALIHA; artikli će se uvesti bez početne zalihe.");
                var cMin = FindColumn(dt, "MIN", "MINIMUM", "MINKOL");
                var cAs = FindColumn(dt, "GRUPA", "PODGRUPA", "ASORTIMAN");
                var cKat = LegacyCatalogImportRules.CatalogColumn(dt);
                var cRate = FindColumn(dt, "POR_PROC", "PDV", "PDVPROC", "PPP", "STOPA", "POREZPROC");
                var cTar = FindColumn(dt, TaxCodeAliases);
                if (cNaziv == null)
                { fr.Errors = fr.Total; fr.Status = "Nema NAZIV"; result.Warnings.Add(file.FileName + ": nema prepoznate kolone NAZIV."); continue; }
                // Rows are grouped by barcode, keeping the preferred row per barcode by quantity.
                // Rows that were not kept are reported here and skipped in the loop below.
                var barcodeSelection = LegacyInventoryPriceRules.SelectPreferredRows(
                    dt, cBarkod, row => DecimalCell(row, cQty));
                ReportBarcodeSelection(result, file.FileName, barcodeSelection, cSifra, cNaziv, cQty);

                foreach (DataRow r in dt.Rows)
                {
                    try
                    {
                        if (barcodeSelection.Skipped.Contains(r))
                        {
                            // Only rows whose barcode conflict could not be settled count as
                            // errors. The other skipped rows are merged into the kept row as
                            // aliases.
                            if (barcodeSelection.Unresolved.Contains(r)) fr.Errors++;
                            fr.Skipped++;
                            continue;
                        }
                        string naziv = Cell(r, cNaziv).Trim();
                        if (string.IsNullOrWhiteSpace(naziv)) { fr.Skipped++; continue; }
                        var rawCatalog = Cell(r, cKat).Trim();
                        var katId = LegacyCatalogImportRules.Fit(rawCatalog, catalogLimit);
                        // Catalog ids longer than the column are shortened to fit. The warning
                        // list is capped at 500 entries here and in the row catch.
                        if (katId != rawCatalog && result.Warnings.Count < 500)
                            result.Warnings.Add($"{file.FileName}: KatID za '{naziv}' skraćen sa {rawCatalog.Length} na {katId.Length} znakova.");
                        string legacyCode = Cell(r, cSifra).Trim();
                        string barkod = NormalizeBarcode(Cell(r, cBarkod));
                        string jmj = Cell(r, cJmj).Trim(); if (string.IsNullOrWhiteSpace(jmj)) jmj = "KOM";
                        decimal nc = DecimalCell(r, cNc);
                        decimal stockQty = DecimalCell(r, cQty);
                        decimal rawSell = DecimalCell(r, cSell);
                        decimal min = DecimalCell(r, cMin);
                        int asort = IntCell(r, cAs);
                        // Non-VAT payers put every article on tariff TN. VAT payers resolve the
                        // tariff from the row's rate or tax-code column.
                        int tariffId = vatPayer == true ? ResolveMigrationTariff(r, cRate, cTar, tariffs) : tariffs.TN;
                        // The selling price depends on the file kind, the VAT status and whether
                        // the tariff is T1, so it is computed after the tariff is known.
                        decimal sellPrice = LegacyInventoryPriceRules.SellingPrice(
                            rawSell, file.Kind == "MP", vatPayer == true, tariffId == tariffs.T1);
                        // The barcode is the key that links warehouses, so a row without one
                        // throws. The row catch turns this into one error and one skip.
                        if (string.IsNullOrWhiteSpace(barkod))
                            throw new InvalidOperationException("Artikal '" + naziv + "': nema barkoda. Red nije uvezen jer se skladišta povezuju barkodom.");
                        int? existingCode = await FindRobaByBarcodeAsync(cn, tx, barkod);
                        int code;
                        if (existingCode != null)
                        {
                            code = existingCode.Value;
                        }
                        else
                        {
                            while (await RobaCodeExistsAsync(cn, tx, nextCode)) nextCode++;
                            code = nextCode++;
                        }
                        // This check is true for a code found by barcode, giving an update, and
                        // false for a freshly allocated code, giving an insert.
                        if (await RobaCodeExistsAsync(cn, tx, code))
                        {
                            // An empty barcode or catalog value, or an assortment of 0, keeps the
                            // stored value instead of blanking it. SYNC=0 flags the row again.
                            await using var upd = new SqlCommand("UPDATE dbo.Robe SET\n" +
                                "BARKOD=CASE WHEN @b='' THEN BARKOD ELSE @b END,\n" +
                                "NAZIV=@n,JMJ=@j,NC=@nc,MINKOL=@min,TARID=@tar,KATID=CASE WHEN @kat='' THEN KATID ELSE @kat END,ASORTIMAN=CASE WHEN @as=0 THEN ASORTIMAN ELSE @as END,SYNC=0\nWHERE SIFROB=@s", cn, tx);
                            AddRobaMigrationParams(upd, code, barkod, naziv, jmj, nc, min, asort, tariffId);
                            upd.Parameters.AddWithValue("@kat", katId);
                            await upd.ExecuteNonQueryAsync();
                            fr.Updated++;
                        }
                        else
                        {
                            // New articles reuse their code as NOVSIF, store an empty catalog as
                            // NULL, and take the company's default cost type and id.
                            await using var ins = new SqlCommand("INSERT dbo.Robe\n(SIFROB,BARKOD,NAZIV,ASORTIMAN,NC,JMJ,MINKOL,NOVSIF,PAK,PROIZVOD,TARID,ZAVTR,TIPTROSKA,TROSAKID,ZAUSTAVI,ESENC,IDESENC,KATID,TIPPROIZV,SIFPROIZV,FIXNAESENC,SYNC)\nVALUES(@s,@b,@n,@as,@nc,@j,@min,@s,1,0,@tar,0,@tt,@ti,0,0,0,NULLIF(@kat,''),'D',1,0,0)", cn, tx);
                            AddRobaMigrationParams(ins, code, barkod, naziv, jmj, nc, min, asort, tariffId);
                            ins.Parameters.AddWithValue("@kat", katId);
                            ins.Parameters.AddWithValue("@tt", defaultCost.Item1);
                            ins.Parameters.AddWithValue("@ti", defaultCost.Item2);
                            await ins.ExecuteNonQueryAsync();
                            fr.Inserted++;
                        }
                        // The index is updated so that later rows and files with the same barcode
                        // resolve to this code.
                        _canonicalBarcodeIndex[barkod] = code;
                        await SaveLegacyItemMapAsync(cn, tx, file.FileName, file.TargetObject, legacyCode, naziv, "ROBA", code);
                        // Legacy codes of the merged duplicate rows are mapped to the same
                        // article, so references to any of them still resolve.
                        foreach (var alias in barcodeSelection.AliasesFor(r))
                            await SaveLegacyItemMapAsync(cn, tx, file.FileName, file.TargetObject, Cell(alias, cSifra),
                                Cell(alias, cNaziv), "ROBA", code);
                        await UpsertRobaStockAsync(cn, tx, articleObjTip, articleObjId, code, stockQty, nc, sellPrice);
                    }
                    catch (Exception ex)
                    {
                        fr.Errors++; fr.Skipped++;
                        if (result.Warnings.Count < 500) result.Warnings.Add(file.FileName + ": " + ex.Message);
                    }
                }
                // Opening stock for the object is rebuilt once per file, after all its stock rows
                // are written.
                await RebuildRobaOpeningAsync(cn, tx, articleObjTip, articleObjId);
                // The status names the columns used for cost and price, so the choice can be
                // checked afterwards.
                fr.Status = (fr.Errors == 0 ? "Uvezeno" : $"Uvezeno uz {fr.Errors} grešaka") + " | NC←" + cNc + "; cijena←" + cSell;
            }
            await EnsureDefaultVozilaForLegacyTypesAsync(cn, tx);
            await tx.CommitAsync();
            return result;
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Runs a parameterised scalar query in the caller's transaction. A null result converts to 0.
    /// </summary>
    private static async Task<int> ScalarIntAsync(SqlConnection cn, SqlTransaction tx, string sql, params (string, object)[] ps)
    {
        await using var cmd = new SqlCommand(sql, cn, tx);
        foreach (var p in ps) cmd.Parameters.AddWithValue(p.Item1, p.Item2);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }
}
