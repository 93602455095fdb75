/*
 * Imports production materials and finished goods (GP) from the legacy spreadsheets that
 * AnalyzeFolderAsync classifies as "PROIZVODNJA", all inside one serializable transaction on the
 * selected company database. Each row goes one of two ways, decided by ResolveProductionMatFlag.
 * Materials are written to dbo.Materijal along with their stock and sale price. GP rows are
 * matched by barcode in dbo.Robe. Legacy codes are saved through SaveLegacyItemMapAsync, and after
 * each file the opening balance is rebuilt for the production object it touched. A failure outside
 * the per-row handling rolls back every file.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using talriNix.Data;
using talriNix.Models;
using talriNix.Shared.Inventory;

namespace talriNix.Services;

public sealed partial class AccessMigrationService
{
    /// <summary>
    /// Needs an existing folder and a selected company. A bad row becomes an error count and a
    /// warning instead of an exception. A file with missing price or NAZIV columns is reported and
    /// skipped, and the other files still run.
    /// </summary>
    public async Task<AccessArticleImportResult> ImportProductionItemsAsync(string folder)
    {
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);
        if (AppSession.Firma == null) throw new InvalidOperationException("Nije odabrana poslovna baza.");

        // Only files whose Kind is "PROIZVODNJA" are processed, in ObjectIndex order, so lower
        // object numbers are imported first.
        var files = (await AnalyzeFolderAsync(folder)).Files
            .Where(x => x.Kind == "PROIZVODNJA")
            .OrderBy(x => x.ObjectIndex)
            .ToList();
        if (files.Count == 0) throw new InvalidOperationException("Nisu pronađeni MATR_PRO*.xls fajlovi.");

        var result = new AccessArticleImportResult();
        await using var cn = DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza);
        await cn.OpenAsync();
        // Serializable isolation keeps the rows read by the MAX query and the code-existence
        // probes stable until commit, and the code allocation below depends on that.
        await using var tx = (SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            // These setup steps run before any row. Schema and defaults must exist before the
            // tariffs, default cost and barcode index are read.
            await EnsureArticleMigrationSchemaAsync(cn, tx);
            var tariffs = await LoadMigrationTariffsAsync(cn, tx);
            var vatPayer = await CompanyInventorySettings.ReadVatPayerAsync(cn, tx);
            // A null VAT flag stops the whole import, because every selling price below depends on
            // it.
            if (!vatPayer.HasValue)
                throw new InvalidOperationException("U talriNix Podešavanja → Robno: zalihe i PDV označi da li je firma u sistemu PDV-a prije uvoza cijena.");
            await EnsureRobaImportDefaultsAsync(cn, tx);
            var defaultCost = await LoadDefaultCostAsync(cn, tx);
            // Fills the shared _canonicalBarcodeIndex, which each imported GP row later updates.
            await LoadCanonicalBarcodeIndexAsync(cn, tx);
            var katLimit = await LegacyCatalogImportRules.CatalogLengthAsync(cn, tx);
            // The counters live outside the file loop, so allocation carries on across files. Roba
            // codes are probed upward from 1 and fill gaps. Material codes start above the current
            // maximum: with MAX(SIFRA)=40, nextMat starts at 41.
            var nextRoba = 1;
            var nextMat = await ScalarIntAsync(cn, tx, "SELECT ISNULL(MAX(SIFRA),0)+1 FROM dbo.Materijal WHERE TIP='M'");
            foreach (var f in files)
            {
                // An ObjectIndex of 0 or less is treated as object 1.
                var objId = Math.Max(1, f.ObjectIndex);
                // These flags make sure the opening-balance steps after the row loop run only for
                // the tables this file actually wrote to.
                var touchedMaterial = false;
                var touchedGp = false;
                var fr = new AccessArticleImportFileResult { FileName = f.FileName, TargetObject = f.TargetObject, Kind = f.Kind };
                result.Files.Add(fr);
                var dt = LegacyXlsReader.ReadFirstSheet(f.FullPath);
                fr.Total = dt.Rows.Count;
                var cSifra = FindColumn(dt, "SIFRA", "SIFROB", "MATID");
                var cBarkod = FindColumn(dt, "BARKOD", "BARCODE", "EAN");
                var cNaziv = FindColumn(dt, "NAZIV");
                var cJmj = FindColumn(dt, "JMJERE", "JMJ", "JM");
                var cNc = LegacyInventoryPriceRules.CostColumn(dt, false);
                var cQty = FindColumn(dt, "KOLICINA", "KOL", "STANJE", "ZALIHA", "ZALIHAKOL");
                var cStockPrice = LegacyInventoryPriceRules.SaleColumn(dt, false);
                // Both a cost column and a sale column are required. Without them every row is
                // counted as an error and the file is skipped.
                if (cNc == null || cStockPrice == null)
                {
                    fr.Errors = fr.Total;
                    fr.Status = "Nedostaje NAB_CIJ/ZNAB_CIJ/NC ili CIJENA";
                    result.Warnings.Add($"{f.FileName}: bez odvojene nabavne i prodajne kolone uvoz nije izvršen.");
                    continue;
                }
                if (cQty == null) result.Warnings.Add($"{f.FileName}: nije pronađena kolona KOLICINA/STANJE/ZALIHA; materijal/GP će se uvesti bez početne zalihe.");
                var cMin = FindColumn(dt, "MINIMUM", "MINKOL", "MIN");
                var cAs = FindColumn(dt, "PODGRUPA", "GRUPA", "ASORTIMAN");
                var cMkar = FindColumn(dt, "MKAR");
                var cMatFlag = FindColumn(dt, "MAT");
                var cKat = LegacyCatalogImportRules.CatalogColumn(dt);
                var cRate = FindColumn(dt, "POR_PROC", "PDV", "PDVPROC", "PPP", "STOPA", "POREZPROC");
                var cTar = FindColumn(dt, TaxCodeAliases);
                if (cNaziv == null) { fr.Errors = fr.Total; fr.Status = "Nema NAZIV"; continue; }
                // Uses the barcode column, quantity and MATERIJAL/GP kind to choose which rows are
                // imported. Rows it does not keep end up in Skipped, and Unresolved ones also
                // count as errors. A kept row can carry alias rows whose codes are mapped to the
                // same target.
                var selection = LegacyInventoryPriceRules.SelectPreferredRows(
                    dt,
                    cBarkod,
                    row => DecimalCell(row, cQty),
                    row => ResolveProductionMatFlag(row, cMkar, cMatFlag) ? "MATERIJAL" : "GP");
                ReportBarcodeSelection(result, f.FileName, selection, cSifra, cNaziv, cQty);
                foreach (DataRow r in dt.Rows)
                {
                    try
                    {
                        if (selection.Skipped.Contains(r))
                        {
                            if (selection.Unresolved.Contains(r)) fr.Errors++;
                            fr.Skipped++;
                            continue;
                        }
                        var naziv = Cell(r, cNaziv).Trim();
                        if (string.IsNullOrWhiteSpace(naziv)) { fr.Skipped++; continue; }
                        var katRaw = Cell(r, cKat).Trim();
                        // KatID is cut to the database catalog length. Like every warning here,
                        // the truncation warning is only added while fewer than 500 warnings
                        // exist.
                        var katId = LegacyCatalogImportRules.Fit(katRaw, katLimit);
                        if (katId != katRaw && result.Warnings.Count < 500)
                            result.Warnings.Add($"{f.FileName}: KatID za '{naziv}' skraćen sa {katRaw.Length} na {katId.Length} znakova.");
                        var legacyCode = Cell(r, cSifra).Trim();
                        // A blank unit of measure becomes "KOM".
                        var jmj = Cell(r, cJmj); if (string.IsNullOrWhiteSpace(jmj)) jmj = "KOM";
                        var nc = DecimalCell(r, cNc);
                        var min = DecimalCell(r, cMin);
                        var asort = IntCell(r, cAs);
                        var stockQty = DecimalCell(r, cQty);
                        var stockPrice = DecimalCell(r, cStockPrice);
                        // Legacy prices are treated as excluding VAT. A company outside VAT always
                        // gets tariffs.TN. SellingPrice is also told whether the chosen tariff is
                        // T1.
                        const bool legacyPricesIncludeVat = false;
                        var tariffId = vatPayer == true
                            ? ResolveMigrationTariff(r, cRate, cTar, tariffs)
                            : tariffs.TN;
                        stockPrice = LegacyInventoryPriceRules.SellingPrice(
                            stockPrice,
                            legacyPricesIncludeVat,
                            vatPayer == true,
                            tariffId == tariffs.T1);
                        var isMatFlag = ResolveProductionMatFlag(r, cMkar, cMatFlag);
                        // Materials go to object type 'S' and GP to 'G'. productionTarget (for
                        // example "S/3") scopes the legacy map lookups and saves.
                        var objTip = isMatFlag ? 'S' : 'G';
                        var productionTarget = $"{objTip}/{objId}";
                        int? target;
                        if (isMatFlag)
                        {
                            // A material target is searched in this order: an existing legacy map
                            // entry, then a material with the same name, then the legacy code
                            // itself if it is a positive unused number. Only after that is a fresh
                            // code probed from nextMat.
                            target = await FindLegacyItemMapAsync(cn, tx, f.FileName, productionTarget, legacyCode, "MATERIJAL");
                            target ??= await FindMaterialByNameAsync(cn, tx, naziv);
                            if (target == null && int.TryParse(legacyCode, out var legacyId) && legacyId > 0 && !await MaterialCodeExistsAsync(cn, tx, legacyId))
                                target = legacyId;
                            // Takes the first nextMat value not already used. Example: with 41
                            // taken and 42 free, target becomes 42 and nextMat ends at 43.
                            while (target == null)
                            {
                                if (!await MaterialCodeExistsAsync(cn, tx, nextMat)) { target = nextMat++; break; }
                                nextMat++;
                            }
                            // A target found by map or name already exists and is updated. A newly
                            // allocated code does not exist yet and is inserted.
                            if (await MaterialCodeExistsAsync(cn, tx, target.Value))
                            {
                                // CIJENA and FC are both set to the imported cost.
                                await using var updateMaterial = new SqlCommand("UPDATE dbo.Materijal SET NAZIV=@n,JMJ=@j,CIJENA=@c,FC=@c,MINKOL=@min,ASORTIMAN=@as,SIFTAR=@tar WHERE TIP='M' AND SIFRA=@s", cn, tx);
                                AddMaterialMigrationParams(updateMaterial, target.Value, naziv, jmj, nc, min, asort, tariffId);
                                await updateMaterial.ExecuteNonQueryAsync();
                                fr.Updated++;
                            }
                            else
                            {
                                // KOLICINA starts at 0 here, and the actual quantity goes through
                                // UpsertMaterialStockAsync below.
                                await using var insertMaterial = new SqlCommand("INSERT dbo.Materijal(TIP,SIFRA,NAZIV,JMJ,CIJENA,FC,MINKOL,KOLICINA,ASORTIMAN,SIFTAR) VALUES('M',@s,@n,@j,@c,@c,@min,0,@as,@tar)", cn, tx);
                                AddMaterialMigrationParams(insertMaterial, target.Value, naziv, jmj, nc, min, asort, tariffId);
                                await insertMaterial.ExecuteNonQueryAsync();
                                fr.Inserted++;
                            }
                            // The primary row and every alias row are mapped to the same material
                            // code, so a rerun resolves any of them to this target.
                            await SaveLegacyItemMapAsync(cn, tx, f.FileName, productionTarget, legacyCode, naziv, "MATERIJAL", target.Value);
                            foreach (var row in selection.AliasesFor(r))
                                await SaveLegacyItemMapAsync(cn, tx, f.FileName, productionTarget, Cell(row, cSifra), Cell(row, cNaziv), "MATERIJAL", target.Value);
                            await EnsureMigrationObjectAsync(cn, tx, objTip, objId);
                            await UpsertMaterialStockAsync(cn, tx, objTip, objId, target.Value, stockQty, nc);
                            await UpsertImportedMaterialSalePriceAsync(cn, tx, target.Value, stockPrice);
                            touchedMaterial = true;
                            // Material rows stop here and never reach the GP path below.
                            continue;
                        }
                        var barkod = NormalizeBarcode(Cell(r, cBarkod));
                        // A GP row without a barcode throws. The row catch turns that into an
                        // error and a skip, without aborting the file.
                        if (string.IsNullOrWhiteSpace(barkod)) throw new InvalidOperationException($"GP '{naziv}': nema barkoda. Red nije uvezen.");
                        // GP rows are matched only by normalized barcode. If nothing matches, the
                        // next free SIFROB from nextRoba is used.
                        target = await FindRobaByBarcodeAsync(cn, tx, barkod);
                        while (target == null)
                        {
                            if (!await RobaCodeExistsAsync(cn, tx, nextRoba)) { target = nextRoba++; break; }
                            nextRoba++;
                        }
                        if (await RobaCodeExistsAsync(cn, tx, target.Value))
                        {
                            // The update keeps the stored barcode, KATID and ASORTIMAN when the
                            // incoming value is empty or 0. It marks the item as a product
                            // (PROIZVOD=1, TIPPROIZV='D'), gives SIFPROIZV the value 1 only when
                            // it is 0, and resets SYNC to 0.
                            await using var updateRoba = new SqlCommand("UPDATE dbo.Robe SET BARKOD=CASE WHEN @b='' THEN BARKOD ELSE @b END,NAZIV=@n,JMJ=@j,NC=@nc,MINKOL=@min,TARID=@tar,KATID=CASE WHEN @kat='' THEN KATID ELSE @kat END,ASORTIMAN=CASE WHEN @as=0 THEN ASORTIMAN ELSE @as END,PROIZVOD=1,TIPPROIZV='D',SIFPROIZV=CASE WHEN SIFPROIZV=0 THEN 1 ELSE SIFPROIZV END,SYNC=0 WHERE SIFROB=@s", cn, tx);
                            AddRobaMigrationParams(updateRoba, target.Value, barkod, naziv, jmj, nc, min, asort, tariffId);
                            updateRoba.Parameters.AddWithValue("@kat", katId);
                            await updateRoba.ExecuteNonQueryAsync();
                            fr.Updated++;
                        }
                        else
                        {
                            // NOVSIF copies the new SIFROB, an empty KatID is stored as NULL, and
                            // the cost type and id come from LoadDefaultCostAsync.
                            await using var insertRoba = new SqlCommand(@"INSERT dbo.Robe(SIFROB,BARKOD,NAZIV,ASORTIMAN,NC,JMJ,MINKOL,NOVSIF,PAK,PROIZVOD,TARID,ZAVTR,TIPTROSKA,TROSAKID,ZAUSTAVI,ESENC,IDESENC,KATID,TIPPROIZV,SIFPROIZV,FIXNAESENC,SYNC)
VALUES(@s,@b,@n,@as,@nc,@j,@min,@s,1,1,@tar,0,@tt,@ti,0,0,0,NULLIF(@kat,''),'D',1,0,0)", cn, tx);
                            AddRobaMigrationParams(insertRoba, target.Value, barkod, naziv, jmj, nc, min, asort, tariffId);
                            insertRoba.Parameters.AddWithValue("@kat", katId);
                            insertRoba.Parameters.AddWithValue("@tt", defaultCost.Item1);
                            insertRoba.Parameters.AddWithValue("@ti", defaultCost.Item2);
                            await insertRoba.ExecuteNonQueryAsync();
                            fr.Inserted++;
                        }
                        // The shared barcode index is updated to point at this target, inserted or
                        // updated.
                        _canonicalBarcodeIndex[barkod] = target.Value;
                        await SaveLegacyItemMapAsync(cn, tx, f.FileName, productionTarget, legacyCode, naziv, "GP", target.Value);
                        foreach (var row in selection.AliasesFor(r))
                            await SaveLegacyItemMapAsync(cn, tx, f.FileName, productionTarget, Cell(row, cSifra), Cell(row, cNaziv), "GP", target.Value);
                        await EnsureMigrationObjectAsync(cn, tx, objTip, objId);
                        // GP stock also stores the VAT-adjusted selling price, while material
                        // stock stores only quantity and cost.
                        await UpsertRobaStockAsync(cn, tx, objTip, objId, target.Value, stockQty, nc, stockPrice);
                        touchedGp = true;
                    }
                    catch (Exception ex)
                    {
                        // A failed row counts both as an error and as skipped, and its message
                        // becomes a warning while the warnings are under the cap.
                        fr.Errors++;
                        fr.Skipped++;
                        if (result.Warnings.Count < 500) result.Warnings.Add($"{f.FileName}: {ex.Message}");
                    }
                }
                // Opening balances are written once per file, after all its rows, and only for the
                // object types that file touched.
                if (touchedMaterial) await WriteMaterialOpeningBalanceAsync('S', objId, cn, tx);
                if (touchedGp) await RebuildRobaOpeningAsync(cn, tx, 'G', objId);
                fr.Status = fr.Errors == 0
                    ? "Uvezeno + početno stanje"
                    : $"Uvezeno uz {fr.Errors} grešaka + početno stanje";
            }
            // Runs once, after all files, just before the single commit.
            await EnsureDefaultVozilaForLegacyTypesAsync(cn, tx);
            await tx.CommitAsync();
            return result;
        }
        catch
        {
            // Anything that escapes the per-row catch (setup, opening balances, commit) rolls back
            // every file in this run and is rethrown.
            await tx.RollbackAsync();
            throw;
        }
    }
}
