/*
 * Moves production stock from one warehouse object to another inside one serializable SQL
 * transaction. It writes issue and receipt documents, stock cards and quantities, then posts a
 * two-line general-ledger journal for the moved value. TransferProductionStockAsync validates the
 * request, takes a snapshot and applies destination prices before writing any rows. It then takes
 * one of two paths: "GP" lines go through Roba stock tables plus KP documents, and every other
 * source kind goes through material tables. Each line's cost is read from locked source stock and
 * summed into transferValue, which sets both journal sides. Destination price changes, the posting
 * journal and a balance check run last, before commit, and any exception rolls everything back.
 */
using System.Data;
using talriNix.Models;
using talriNix.Shared.Inventory;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

public sealed partial class ProductionService
{
    /// <summary>
    /// Returns the source document number, the destination document number (null when none was
    /// created) and the journal number. It also changes the caller's lines: SifRob may be replaced
    /// for material lines, and Nc is overwritten with the cost read from source stock.
    /// </summary>
    private async Task<ProductionFlowResult> TransferProductionStockAsync(
        ProductionFlowRequest req,
        List<ProductionFlowLine> lines,
        Func<string, bool>? confirmShortage = null)
    {
        // The policy wraps confirmShortage and is consulted once per line with the locked stock
        // quantity and the requested quantity, so shortage handling is decided there rather than
        // in this method.
        InventoryIssuePolicy issuePolicy = new(confirmShortage);
        // The receipt type becomes TIPDOK for destination RobaDokument rows and cards, and is also
        // used in the MAT journal's DODOK text.
        int receiptType = ProductionTransferRules.ReceiptType(req.SourceKind, req.DestinationType);
        // This runs before the request checks and before the transaction opens, so it is not
        // rolled back if the transfer later fails.
        if (receiptType == 7) await TransferDocumentSettings.EnsureAsync(AppSession.Config, AppSession.Firma?.Baza);
        // All request checks run before a connection is opened, so a rejected request touches no
        // data.
        if (string.IsNullOrWhiteSpace(req.DestinationType) || req.DestinationId <= 0)
            throw new InvalidOperationException("Odaberite odredište.");
        // A source and destination are the same only when both type and id match; the same id
        // under a different type is allowed.
        if (req.SourceType == req.DestinationType && req.SourceId == req.DestinationId)
            throw new InvalidOperationException("Izvor i odredište ne mogu biti isto skladište.");
        // Every destination except "S" writes OdredisnaCijena as the selling price on cards and
        // stock, so a null, zero or negative price is rejected here. The later `!.Value` uses
        // depend on this check.
        if (req.DestinationType != "S" && lines.Any(x => x.OdredisnaCijena is null or <= 0))
            throw new InvalidOperationException("Unesi cijenu u odredišnom objektu za svaku stavku prenosa.");
        // Material may only go to "M", "V" or "S" destinations.
        if (req.SourceKind == "MAT" && req.DestinationType is not ("M" or "V" or "S"))
            throw new InvalidOperationException("Materijal možete prenijeti u MP, VP ili drugo materijalno skladište.");

        await using var cn = CreateConnection();
        await cn.OpenAsync();
        // The schema step runs on the open connection before the transaction begins.
        await InventoryItemLinks.EnsureSchemaAsync(cn);
        // Serializable isolation, together with the UPDLOCK,HOLDLOCK reads below, keeps each
        // source stock row locked until commit. Two concurrent transfers therefore cannot both
        // read the same quantity and issue it twice.
        await using var tx = (SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            // The posting-period check is the first step inside the transaction, so a closed
            // period aborts the transfer before anything is written.
            await ProductionPostingJournal.CheckPeriodAsync(cn, tx, req.Datum);
            // A material going to a Roba destination needs a Robe item. Each line's SifRob is
            // replaced with the result before the snapshot is taken.
            if (req.SourceKind == "MAT" && req.DestinationType != "S")
            {
                foreach (var line in lines)
                    line.SifRob = await InventoryItemLinks.EnsureRobaForMaterialAsync(cn, tx, line.Id);
            }

            // The snapshot is taken before any stock changes and is handed to CompleteAsync at the
            // end.
            var snapshot = await SnapshotFlowAsync(cn, tx, req, lines, true);
            // The returned price changes are kept until the journal number exists, then finished
            // with it at the end.
            var destinationChanges = await ApplyDestinationPricesAsync(cn, tx, req, lines);
            // This stays null until one of the journal branches below assigns it.
            int? transferJournal = null;
            // Sum of per-line values, each rounded to 2 decimals before adding. For example, 3.5 ×
            // 2.345 = 8.2075 adds 8.21. Decimal Math.Round uses banker's rounding, so a midpoint
            // such as 0.125 becomes 0.12.
            decimal transferValue = 0m;
            int srcDoc, dstDoc;

            // In the GP path, all headers are created before any line is processed.
            if (req.SourceKind == "GP")
            {
                // The source number comes from the KP sequence and is reused for both the type-55
                // RobaDokument header and the KP header.
                srcDoc = await NextLegacyKpDocAsync(cn, tx, req.SourceType, req.SourceId);
                // An "S" destination gets a material document of type 1. Any other destination
                // gets the next KP number, which is shared by its Roba and KP headers.
                dstDoc = req.DestinationType == "S" ? await NextMaterialDocAsync(cn, tx, "S", req.DestinationId, 1) : await NextLegacyKpDocAsync(cn, tx, req.DestinationType, req.DestinationId);
                await InsertTransferRobaHeader(cn, tx, req.SourceType, req.SourceId, srcDoc, req.DestinationType, req.DestinationId, req.Datum, $"Prenos GP u {req.DestinationType}/{req.DestinationId}", 55);
                if (req.DestinationType == "S")
                    await InsertTransferMaterialHeader(cn, tx, "S", req.DestinationId, 1, dstDoc, req.SourceType, req.SourceId, req.Datum, $"Prijem GP iz {req.SourceType}/{req.SourceId}", req.Napomena);
                else
                    await InsertTransferRobaHeader(cn, tx, req.DestinationType, req.DestinationId, dstDoc, req.SourceType, req.SourceId, req.Datum, $"Prijem GP iz {req.SourceType}/{req.SourceId}", receiptType);
                // The source KP header is always written. The destination KP header is written
                // only for Roba destinations, because "S" has a material document instead.
                await InsertLegacyKpHeaderAsync(cn, tx, req.SourceType, req.SourceId, srcDoc, req.DestinationType, req.DestinationId, req.Datum, $"Prenos GP u {req.DestinationType}/{req.DestinationId}", req.Napomena, false);
                if (req.DestinationType != "S") await InsertLegacyKpHeaderAsync(cn, tx, req.DestinationType, req.DestinationId, dstDoc, req.SourceType, req.SourceId, req.Datum, $"Prijem GP iz {req.SourceType}/{req.SourceId}", req.Napomena, false);
                // Row counters for source and destination cards. Both advance once per line, so
                // row N on each side refers to the same item.
                int rs = 0, rd = 0;
                foreach (var g in lines)
                {
                    // A GP line without a linked Robe item stops the whole transfer.
                    if (g.SifRob is null) throw new InvalidOperationException($"GP {g.Id} - {g.Naziv} nema vezu KPOpis.SIFPROIZV -> Robe.SIFROB.");
                    int robaSif = g.SifRob.Value;
                    // Runs for the source object and item before its stock row is read and locked.
                    await InventoryIssuePolicy.EnsureSourceAsync(cn, tx, false, req.SourceType, req.SourceId, robaSif, g.Nc, "M");
                    decimal stock, nc, fc, pc;
                    // Reads quantity, NC, FC and CIJENA, treating null prices as 0, and locks the
                    // row. If there is no row, the transfer fails with the item's name.
                    using (SqlCommand c = new("SELECT KOLICINA,ISNULL(NC,0),ISNULL(FC,0),ISNULL(CIJENA,0) FROM RobaKolicina WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ=@t AND SIFOBJ=@s AND SIFROB=@r", cn, tx))
                    {
                        c.Parameters.AddWithValue("@t", req.SourceType);
                        c.Parameters.AddWithValue("@s", req.SourceId);
                        c.Parameters.AddWithValue("@r", robaSif);
                        using var rr = await c.ExecuteReaderAsync();
                        if (!await rr.ReadAsync()) throw new InvalidOperationException("Nema lagera za " + g.Naziv);
                        stock = Convert.ToDecimal(rr[0]);
                        nc = Convert.ToDecimal(rr[1]);
                        fc = Convert.ToDecimal(rr[2]);
                        pc = Convert.ToDecimal(rr[3]);
                    }
                    // The locked stock quantity is checked against the requested Kolicina before
                    // anything is written for this line.
                    await issuePolicy.CheckAsync(cn, tx, req.SourceType, req.SourceId, g.Naziv, stock, g.Kolicina);
                    // Counts KPOpis rows for this item where a tariff is missing on either side or
                    // where PPP differs (null counted as 0). Any such row aborts the transfer.
                    using (SqlCommand v = new("SELECT COUNT(*) FROM dbo.KPOpis K\r\nJOIN dbo.Robe R ON R.SIFROB=K.SIFPROIZV\r\nLEFT JOIN dbo.Tarife KT ON KT.SIFTAR=K.SIFTAR LEFT JOIN dbo.Tarife RT ON RT.SIFTAR=R.TARID\r\nWHERE K.SIFPROIZV=@r AND (KT.SIFTAR IS NULL OR RT.SIFTAR IS NULL OR ISNULL(KT.PPP,0)<>ISNULL(RT.PPP,0))", cn, tx))
                    {
                        v.Parameters.AddWithValue("@r", robaSif);
                        if (Convert.ToInt32(await v.ExecuteScalarAsync()) > 0)
                            throw new InvalidOperationException("GP " + g.Naziv + ": tarifa sastavnice i povezanog Robe artikla nisu usklađene. Ispravite šifrarnik prije prenosa.");
                    }
                    await ValidateGpLinkUniqueAsync(cn, tx, g.Id, robaSif);
                    // The line's Nc is replaced with the source stock's NC, so cards, journal
                    // value and caller all use the stock cost, not the requested one.
                    g.Nc = nc;
                    transferValue += Math.Round(g.Kolicina * nc, 2);
                    // ++rs increments before use, so the first source row is 1. Multiplier -1
                    // marks the outgoing type-55 card.
                    await InsertRobaCard(cn, tx, req.SourceType, req.SourceId, srcDoc, ++rs, robaSif, g.Kolicina, fc, nc, pc, -1, 55);
                    ++rd;
                    if (req.DestinationType == "S")
                    {
                        // For "S", the Robe item is mapped to a material id, and that id receives
                        // the card and a weighted stock update at cost nc.
                        int destinationId = await DestinationMaterialAsync(cn, tx, robaSif);
                        await InsertMaterialCard(cn, tx, "S", req.DestinationId, 1, dstDoc, rd, destinationId, g.Kolicina, nc, 1);
                        await UpsertMaterialStockWeighted(cn, tx, "S", req.DestinationId, destinationId, g.Kolicina, nc);
                    }
                    else
                    {
                        // The destination card keeps the source FC and NC and takes
                        // OdredisnaCijena as its price, with multiplier 1 and the receipt type.
                        await InsertRobaCard(cn, tx, req.DestinationType, req.DestinationId, dstDoc, rd, robaSif, g.Kolicina, fc, nc, g.OdredisnaCijena!.Value, 1, receiptType);
                    }
                    // The KP item code and the actual cost are resolved per line. nc is passed in,
                    // and the resulting stvarna is written on both KP lines.
                    int kp = await ResolveKpSifRobAsync(cn, tx, g);
                    decimal stvarna = await LegacyNormativeCostAsync(cn, tx, req.SourceType, req.SourceId, kp, nc);
                    // KP lines reuse the same row numbers as the Roba cards, so both document sets
                    // line up row for row.
                    await InsertLegacyKpLineAsync(cn, tx, req.SourceType, req.SourceId, srcDoc, rs, kp, g.Kolicina, pc, nc, stvarna);
                    if (req.DestinationType != "S")
                        await InsertLegacyKpLineAsync(cn, tx, req.DestinationType, req.DestinationId, dstDoc, rd, kp, g.Kolicina, g.OdredisnaCijena!.Value, nc, stvarna);
                    // Source stock is reduced after the cards are written. For Roba destinations,
                    // the destination is then increased with weighting by cost nc and the
                    // destination price.
                    await UpdateRobaStockOut(cn, tx, req.SourceType, req.SourceId, robaSif, g.Kolicina);
                    if (req.DestinationType != "S")
                        await UpdateRobaStockInWeighted(cn, tx, req.DestinationType, req.DestinationId, robaSif, g.Kolicina, nc, g.OdredisnaCijena!.Value);
                }
            }
            else
            {
                // Every non-GP source uses material document type 51, numbered per source object.
                // The header is inserted here with KNJIZENO already 1, zeroed payment flags, and
                // POZDATUM equal to DATUM.
                srcDoc = await NextMaterialDocAsync(cn, tx, req.SourceType, req.SourceId, 51);
                using (SqlCommand c = new("INSERT DokumentMaterijal(TIPMAG,MAGID,TIPDOK,BRDOK,TIPKOM,KOMITID,DATUM,OPIS,POZNABR,POZDATUM,KNJIZENO,NAPOMENA,TIPPROM,PROMETID,TIPODG,KNJIZENOPLACANJE,BRNALDOK,BRNALPLACANJA,DATUMPLACANJA,PLACENO,PDV,FISKRACUN) VALUES(@t,@s,51,@b,@dk,@di,@d,@o,'',@d,1,@n,NULL,NULL,NULL,0,NULL,NULL,NULL,0,0,0)", cn, tx))
                {
                    c.Parameters.AddWithValue("@t", req.SourceType); c.Parameters.AddWithValue("@s", req.SourceId); c.Parameters.AddWithValue("@b", srcDoc); c.Parameters.AddWithValue("@dk", req.DestinationType); c.Parameters.AddWithValue("@di", req.DestinationId); c.Parameters.AddWithValue("@d", req.Datum); c.Parameters.AddWithValue("@o", $"Prenos materijala u {req.DestinationType}/{req.DestinationId}"); c.Parameters.AddWithValue("@n", req.Napomena ?? "");
                    await c.ExecuteNonQueryAsync();
                }
                // dstDoc 0 means no destination document exists yet; one is created on the first
                // line. With an empty lines list it stays 0, and the result reports no destination
                // number.
                dstDoc = 0; int rd = 0;
                foreach (var p in lines)
                {
                    // Same preparation as the GP path, called with true and the material id.
                    await InventoryIssuePolicy.EnsureSourceAsync(cn, tx, true, req.SourceType, req.SourceId, p.Id, p.Nc, "M");
                    int? sifrob = p.SifRob;
                    decimal stvarna, pc;
                    // Reads the quantity into stvarna and CIJENA into pc for material type 'M',
                    // locking the row until commit.
                    using (SqlCommand c = new("SELECT KOLICINA,ISNULL(CIJENA,0) FROM MaterijalKolicina WITH(UPDLOCK,HOLDLOCK) WHERE TIPMAG=@t AND MAGID=@s AND TIPMAT='M' AND MATID=@r", cn, tx))
                    {
                        c.Parameters.AddWithValue("@t", req.SourceType); c.Parameters.AddWithValue("@s", req.SourceId); c.Parameters.AddWithValue("@r", p.Id);
                        using var rr = await c.ExecuteReaderAsync();
                        if (!await rr.ReadAsync()) throw new InvalidOperationException("Nema lagera za " + p.Naziv);
                        stvarna = Convert.ToDecimal(rr[0]); pc = Convert.ToDecimal(rr[1]);
                    }
                    await issuePolicy.CheckAsync(cn, tx, req.SourceType, req.SourceId, p.Naziv, stvarna, p.Kolicina);
                    // For material, the cost is the stock CIJENA, and it replaces the line's Nc.
                    p.Nc = pc;
                    transferValue += Math.Round(p.Kolicina * pc, 2);
                    // The source card uses multiplier -1, and the same pc serves as both CIJENA
                    // and FC. VRIJEDNOST is rounded exactly as it was added to transferValue.
                    using (SqlCommand c = new("INSERT KarticaMaterijala(TIPMAG,MAGID,TIPDOK,BRDOK,RBR,TIPMAT,MATID,KOLICINA,CIJENA,VRIJEDNOST,MULT,FC) VALUES(@t,@s,51,@b,@rr,'M',@r,@q,@c,@v,-1,@c)", cn, tx))
                    {
                        c.Parameters.AddWithValue("@t", req.SourceType); c.Parameters.AddWithValue("@s", req.SourceId); c.Parameters.AddWithValue("@b", srcDoc); c.Parameters.AddWithValue("@rr", ++rd); c.Parameters.AddWithValue("@r", p.Id); c.Parameters.AddWithValue("@q", p.Kolicina); c.Parameters.AddWithValue("@c", pc); c.Parameters.AddWithValue("@v", Math.Round(p.Kolicina * pc, 2)); await c.ExecuteNonQueryAsync();
                    }
                    // Source stock is reduced by the requested quantity right after the issue
                    // check for this line.
                    using (SqlCommand c = new("UPDATE MaterijalKolicina SET KOLICINA=KOLICINA-@q WHERE TIPMAG=@t AND MAGID=@s AND TIPMAT='M' AND MATID=@r", cn, tx))
                    {
                        c.Parameters.AddWithValue("@q", p.Kolicina); c.Parameters.AddWithValue("@t", req.SourceType); c.Parameters.AddWithValue("@s", req.SourceId); c.Parameters.AddWithValue("@r", p.Id); await c.ExecuteNonQueryAsync();
                    }
                    if (req.DestinationType == "S")
                    {
                        // The destination header is created once, on the first line that reaches
                        // this branch.
                        if (dstDoc == 0)
                        {
                            dstDoc = await NextMaterialDocAsync(cn, tx, req.DestinationType, req.DestinationId, 1);
                            await InsertTransferMaterialHeader(cn, tx, req.DestinationType, req.DestinationId, 1, dstDoc, req.SourceType, req.SourceId, req.Datum, $"Prijem materijala iz {req.SourceType}/{req.SourceId}", req.Napomena);
                        }
                        // The destination card row number equals the source card row number rd.
                        await InsertMaterialCard(cn, tx, req.DestinationType, req.DestinationId, 1, dstDoc, rd, p.Id, p.Kolicina, pc, 1);
                        await UpsertMaterialStockWeighted(cn, tx, req.DestinationType, req.DestinationId, p.Id, p.Kolicina, pc);
                    }
                    else
                    {
                        // The link is checked only here, after source rows for this line were
                        // written; the exception rolls those back.
                        if (sifrob is null) throw new InvalidOperationException($"Materijal {p.Id} nema vezu Materijal.sifrob pa se ne može prenijeti u robno {req.DestinationType}.");
                        if (dstDoc == 0)
                        {
                            // The number is taken from RobaDokument for this destination and
                            // receipt type.
                            dstDoc = await NextDocAsync(cn, tx, "RobaDokument", "TIPOBJ", req.DestinationType, "SIFOBJ", req.DestinationId, receiptType);
                            await InsertTransferRobaHeader(cn, tx, req.DestinationType, req.DestinationId, dstDoc, req.SourceType, req.SourceId, req.Datum, $"Prijem materijala iz {req.SourceType}/{req.SourceId}", receiptType);
                        }
                        // Material cost pc fills both FC and NC on the Roba card, and
                        // OdredisnaCijena is the selling price.
                        await InsertRobaCard(cn, tx, req.DestinationType, req.DestinationId, dstDoc, rd, sifrob.Value, p.Kolicina, pc, pc, p.OdredisnaCijena!.Value, 1, receiptType);
                        await UpdateRobaStockInWeighted(cn, tx, req.DestinationType, req.DestinationId, sifrob.Value, p.Kolicina, pc, p.OdredisnaCijena.Value);
                    }
                }
            }

            // GP journal of type GPPR. Its two analytic lines carry transferValue as debit and
            // credit, so they balance.
            if (req.SourceKind == "GP")
            {
                string sourceAccount = await MaterialAccountingService.WarehouseAccountAsync(cn, tx, req.SourceType, req.SourceId);
                string destinationAccount = await MaterialAccountingService.WarehouseAccountAsync(cn, tx, req.DestinationType, req.DestinationId);
                transferJournal = await NextGkAsync(cn, tx);
                using (SqlCommand glc = new("INSERT OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL,ODDOK,DODOK,NAPOMENA,SYNC) VALUES(@b,@d,@o,'GPPR',@od,@do,@n,0)", cn, tx))
                {
                    glc.Parameters.AddWithValue("@b", transferJournal.Value);
                    glc.Parameters.AddWithValue("@d", req.Datum.Date);
                    // The header texts pass through DbText with lengths 80, 20 and 500.
                    glc.Parameters.AddWithValue("@o", DbText($"Prenos GP {req.SourceType}/{req.SourceId} -> {req.DestinationType}/{req.DestinationId}", 80));
                    glc.Parameters.AddWithValue("@od", DbText($"{req.SourceType}{req.SourceId}/GP-{srcDoc}", 20));
                    glc.Parameters.AddWithValue("@do", DbText($"{req.DestinationType}{req.DestinationId}/GP-{dstDoc}", 20));
                    glc.Parameters.AddWithValue("@n", DbText(req.Napomena, 500));
                    await glc.ExecuteNonQueryAsync();
                }
                await InsertGkAnalyticAsync(cn, tx, transferJournal.Value, 1, req.Datum.Date, destinationAccount, req.DestinationType, req.DestinationId, transferValue, 0, $"GPPR-{srcDoc}", "Prijem GP internim prenosom");
                await InsertGkAnalyticAsync(cn, tx, transferJournal.Value, 2, req.Datum.Date, sourceAccount, req.SourceType, req.SourceId, 0, transferValue, $"GPPR-{srcDoc}", "Izlaz GP internim prenosom");
                // An "S" destination document only receives the journal number here; KNJIZENO is
                // not set.
                if (req.DestinationType == "S")
                    using (SqlCommand markGp = new("UPDATE DokumentMaterijal SET BRNALDOK=@g WHERE TIPMAG='S' AND MAGID=@s AND TIPDOK=1 AND BRDOK=@b", cn, tx))
                    {
                        markGp.Parameters.AddWithValue("@g", transferJournal.Value);
                        markGp.Parameters.AddWithValue("@s", req.DestinationId);
                        markGp.Parameters.AddWithValue("@b", dstDoc);
                        await markGp.ExecuteNonQueryAsync();
                    }
                // Pairs the source (type 55) with the destination (receipt type) and skips "S",
                // which has no RobaDokument or KP document.
                foreach (var d in new[] { (req.SourceType, req.SourceId, srcDoc, 55), (req.DestinationType, req.DestinationId, dstDoc, receiptType) }.Where(x => x.Item1 != "S"))
                {
                    using (SqlCommand markGp = new("UPDATE RobaDokument SET KNJIZENO=1,BRNALDOK=@g WHERE TIPOBJ=@t AND SIFOBJ=@s AND TIPDOK=@td AND BRDOK=@b", cn, tx))
                    {
                        markGp.Parameters.AddWithValue("@g", transferJournal.Value);
                        markGp.Parameters.AddWithValue("@t", d.Item1);
                        markGp.Parameters.AddWithValue("@s", d.Item2);
                        markGp.Parameters.AddWithValue("@b", d.Item3);
                        markGp.Parameters.AddWithValue("@td", d.Item4);
                        await markGp.ExecuteNonQueryAsync();
                    }
                    // The KP header is matched by object and number only, without a document type.
                    using (SqlCommand markGp = new("UPDATE KPDokument SET KNJIZENO=1,BRNALDOK=@g WHERE TIPMAG=@t AND MAGID=@s AND BRDOK=@b", cn, tx))
                    {
                        markGp.Parameters.AddWithValue("@g", transferJournal.Value);
                        markGp.Parameters.AddWithValue("@t", d.Item1);
                        markGp.Parameters.AddWithValue("@s", d.Item2);
                        markGp.Parameters.AddWithValue("@b", d.Item3);
                        await markGp.ExecuteNonQueryAsync();
                    }
                }
            }
            else if (req.SourceKind == "MAT")
            {
                string destinationAccount = await MaterialAccountingService.WarehouseAccountAsync(cn, tx, req.SourceType, req.SourceId);
                string sourceAccount = await MaterialAccountingService.WarehouseAccountAsync(cn, tx, req.DestinationType, req.DestinationId);
                // MAT journal of type MATPR, created even when no destination document exists.
                transferJournal = await NextGkAsync(cn, tx);
                using (SqlCommand glc = new("INSERT OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL,ODDOK,DODOK,NAPOMENA,SYNC) VALUES(@b,@d,@o,'MATPR',@od,@do,@n,0)", cn, tx))
                {
                    glc.Parameters.AddWithValue("@b", transferJournal.Value);
                    glc.Parameters.AddWithValue("@d", req.Datum.Date);
                    glc.Parameters.AddWithValue("@o", $"Prenos materijala {req.SourceType}/{req.SourceId} -> {req.DestinationType}/{req.DestinationId}");
                    glc.Parameters.AddWithValue("@od", $"{req.SourceType}{req.SourceId}/51-{srcDoc}");
                    // DODOK stays empty when no destination document was created.
                    glc.Parameters.AddWithValue("@do", dstDoc == 0 ? "" : $"{req.DestinationType}{req.DestinationId}/{receiptType}-{dstDoc}");
                    glc.Parameters.AddWithValue("@n", req.Napomena ?? "");
                    await glc.ExecuteNonQueryAsync();
                }
                await InsertGkAnalyticAsync(cn, tx, transferJournal.Value, 1, req.Datum.Date, sourceAccount, req.DestinationType, req.DestinationId, transferValue, 0, $"PR-{srcDoc}", "Prijem internog prenosa");
                await InsertGkAnalyticAsync(cn, tx, transferJournal.Value, 2, req.Datum.Date, destinationAccount, "S", req.SourceId, 0, transferValue, $"PR-{srcDoc}", "Izlaz internog prenosa");
                // The source type-51 document is marked posted with the journal number.
                using (SqlCommand markDoc = new("UPDATE DokumentMaterijal SET KNJIZENO=1,BRNALDOK=@g WHERE TIPMAG=@t AND MAGID=@s AND TIPDOK=51 AND BRDOK=@b", cn, tx))
                {
                    markDoc.Parameters.AddWithValue("@g", transferJournal.Value);
                    markDoc.Parameters.AddWithValue("@t", req.SourceType);
                    markDoc.Parameters.AddWithValue("@s", req.SourceId);
                    markDoc.Parameters.AddWithValue("@b", srcDoc);
                    await markDoc.ExecuteNonQueryAsync();
                }
                // The destination document is marked only if one was created. Its table depends on
                // whether the destination is "S" or a Roba object.
                if (req.DestinationType == "S" && dstDoc > 0)
                {
                    using SqlCommand markDoc = new("UPDATE DokumentMaterijal SET KNJIZENO=1,BRNALDOK=@g WHERE TIPMAG=@t AND MAGID=@s AND TIPDOK=1 AND BRDOK=@b", cn, tx);
                    markDoc.Parameters.AddWithValue("@g", transferJournal.Value);
                    markDoc.Parameters.AddWithValue("@t", req.DestinationType);
                    markDoc.Parameters.AddWithValue("@s", req.DestinationId);
                    markDoc.Parameters.AddWithValue("@b", dstDoc);
                    markDoc.Parameters.AddWithValue("@td", receiptType);
                    await markDoc.ExecuteNonQueryAsync();
                }
                else if (req.DestinationType is "M" or "V" && dstDoc > 0)
                {
                    using SqlCommand markDoc = new("UPDATE RobaDokument SET KNJIZENO=1,BRNALDOK=@g WHERE TIPOBJ=@t AND SIFOBJ=@s AND TIPDOK=@td AND BRDOK=@b", cn, tx);
                    markDoc.Parameters.AddWithValue("@g", transferJournal.Value);
                    markDoc.Parameters.AddWithValue("@t", req.DestinationType);
                    markDoc.Parameters.AddWithValue("@s", req.DestinationId);
                    markDoc.Parameters.AddWithValue("@b", dstDoc);
                    markDoc.Parameters.AddWithValue("@td", receiptType);
                    await markDoc.ExecuteNonQueryAsync();
                }
            }

            // Needs a journal number, and runs only after all stock and journal rows exist.
            await FinishDestinationPricesAsync(cn, tx, req, destinationChanges, transferJournal!.Value);
            // The label is SourceKind plus "PR", for example "GPPR" or "MATPR", matching the
            // TIPNAL written above.
            await ProductionPostingJournal.CompleteAsync(cn, tx, snapshot, req.SourceKind + "PR", null, req.Datum, transferJournal.Value);
            // A failed balance check throws before commit, so the catch below rolls back the whole
            // transfer.
            await JournalBalanceGuard.AssertBalancedAsync(cn, tx, transferJournal.Value);
            await tx.CommitAsync();
            // A dstDoc of 0 is reported as null, meaning no destination document was created.
            return new ProductionFlowResult { Action = req.Action, DocumentNumber = srcDoc, DestinationDocumentNumber = dstDoc == 0 ? null : dstDoc, JournalNumber = transferJournal };
        }
        catch
        {
            // The rollback undoes every row from this call, and the rethrow keeps the original
            // exception for the caller.
            await tx.RollbackAsync();
            throw;
        }
    }
}
