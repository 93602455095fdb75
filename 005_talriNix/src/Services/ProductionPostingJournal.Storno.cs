/*
 * Reverses a posted production operation inside the caller's connection and transaction, working
 * from the rows captured in `op` at posting time. It first reserves a new general-ledger journal
 * number. It then re-inserts copies of the stored documents and their card rows under fresh
 * document numbers, with quantities and values negated. Next it restores each stock leg, posts a
 * negated ledger journal, and adds a value-adjustment document and ledger lines where the retail
 * valuation no longer nets to zero. It finishes with negated VAT-book rows and the order state.
 * The `numbers` map links the stages: documents fill it, and cards, KP documents and VAT rows read
 * from it, so the document loop must run first.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

public static partial class ProductionPostingJournal
{
    public static async Task<string> StornoAsync(SqlConnection cn, SqlTransaction tx, Operation op, DateTime date, string reason, string fiscal)
    {
        // The journal number is the larger of the journal sequence and the highest number already
        // used by production postings plus one. UPDLOCK with HOLDLOCK keeps the scanned range
        // locked until the transaction ends, so a concurrent storno waits instead of reading the
        // same maximum.
        var newGk = await NextNumberAsync(cn, tx, "OpisNaloga", "BRNAL");
        await using (var command = new SqlCommand("SELECT ISNULL(MAX(BrNalGK),0)+1 FROM dbo.talriNix_ProizvodnjaKnjizenje WITH(UPDLOCK,HOLDLOCK)", cn, tx))
            newGk = Math.Max(newGk, Convert.ToInt32(await command.ExecuteScalarAsync()));
        // Maps DocumentKey(table, original row) to the reversal's new BRDOK, so later rows that
        // reference an original document can find its copy.
        var numbers = new Dictionary<string, int>();
        var noChange = new Dictionary<string, bool>();
        foreach (var leg in op.Legs)
        {
            // Captured before any reversal row is written, so it compares the leg's posted After
            // state with the stock as found when the storno starts.
            noChange[leg.After.Key] = Equal(leg.After, await CurrentAsync(cn, tx, leg.After));
        }
        foreach (var stored in op.Tables.Where(x => x.Name is "RobaDokument" or "DokumentMaterijal" or "RobaNivelacijaDokument"))
        {
            foreach (var stockRow in stored.Rows)
            {
                var r = Copy(stockRow);
                var isMaterial = stored.Name == "DokumentMaterijal";
                var tk = isMaterial ? "TIPMAG" : "TIPOBJ";
                var sk = isMaterial ? "MAGID" : "SIFOBJ";
                // Numbers are sequenced per location, kind and document type; material documents
                // key the location by TIPMAG/MAGID, the others by TIPOBJ/SIFOBJ.
                var nextNo = await NextNumberAsync(cn, tx, stored.Name, "BRDOK", $"{tk}=@t AND {sk}=@s AND TIPDOK=@d", ("@t", S(r, tk)), ("@s", (int)N(r, sk)), ("@d", (int)N(r, "TIPDOK")));
                // When the operation also holds a KP document, the goods document takes the larger
                // of both sequences, so the KP copy can reuse the same number later without
                // clashing.
                if (!isMaterial && stored.Name == "RobaDokument" && op.Tables.Any(x => x.Name == "KPDokument")) nextNo = Math.Max(nextNo, await NextNumberAsync(cn, tx, "KPDokument", "BRDOK", "TIPMAG=@t AND MAGID=@s", ("@t", S(r, tk)), ("@s", (int)N(r, sk))));
                numbers[DocumentKey(stored.Name, stockRow)] = nextNo;
                r["BRDOK"] = J(nextNo);
                r["DATUM"] = J(date.Date);
                r["KNJIZENO"] = J(1);
                if (stored.Name == "RobaNivelacijaDokument")
                {
                    // Level-adjustment copies carry no journal number and point back to the new
                    // journal through POZIV instead.
                    r["BRNALDOK"] = J(null);
                    r["POZIV"] = J($"STORNO-GK-{newGk}");
                    r["DATUMPOZIVA"] = J(date.Date);
                }
                else
                {
                r["BRNALDOK"] = J(newGk);
                    // OPIS names the original document, built from the unmodified stockRow; for
                    // example type "M", site 3, type 101, number 45 gives "STORNO M3/101-45".
                    r["OPIS"] = J($"STORNO {S(stockRow, tk)}{N(stockRow, sk):0}/{N(stockRow, "TIPDOK"):0}-{N(stockRow, "BRDOK"):0}");
                // Payment and fiscal flags are reset so the reversal starts unpaid and
                // unfiscalised; optional fiscal columns are touched only where the stored row has
                // them.
                r["PLACENO"] = J(0); r["KNJIZENOPLACANJE"] = J(0); r["BRNALPLACANJA"] = J(null); r["FISKRACUN"] = J(0);
                if (r.ContainsKey("FISKAL")) r["FISKAL"] = J(0);
                if (r.ContainsKey("FISKALNI_BROJ")) r["FISKALNI_BROJ"] = J(null);
                if (r.ContainsKey("FISKALNI_STATUS")) r["FISKALNI_STATUS"] = J(null);
                if (r.ContainsKey("FISKALNI_DATUM")) r["FISKALNI_DATUM"] = J(null);
                    foreach (var key in new[] { "FAKDAT", "DOPDAT", "POZDATUM" })
                        if (r.ContainsKey(key)) r[key] = J(date.Date);
                }
                if (stored.Name != "RobaNivelacijaDokument")
                {
                    var note = $"{S(r, "OPIS")}; {reason}" + (fiscal.Length > 0 ? $"; fiskalna reklamacija {fiscal}" : "");
                    // Capped at 160 characters, so a long reason may be cut off.
                    r["NAPOMENA"] = J(note.Length > 160 ? note[..160] : note);
                    // Uses the new number, in the same TYPE SITE/101-NUMBER form that the VAT-book
                    // loop below searches for.
                    var invoiceReference = $"{S(r, tk)}{N(r, sk):0}/{N(r, "TIPDOK"):0}-{nextNo}";
                    if (N(r, "TIPDOK") == 101)
                    {
                        if (r.ContainsKey("BRFAK")) r["BRFAK"] = J(invoiceReference);
                        if (r.ContainsKey("POZNABR")) r["POZNABR"] = J(invoiceReference);
                    }
                }
                await InsertAsync(cn, tx, stored.Name, r);
                // Level-adjustment documents are inserted but not linked to the operation.
                if (stored.Name != "RobaNivelacijaDokument") await LinkAsync(cn, tx, op.Id, stored.Name, r);
            }
        }
        foreach (var stored in op.Tables.Where(x => x.Name == "KPDokument"))
        {
            foreach (var stockRow in stored.Rows)
            {
                var r = Copy(stockRow);
                // Finds the goods document whose original number and location match this KP row.
                // First throws if there is no goods-document table, and Single throws unless
                // exactly one row matches.
                var source = op.Tables.First(x => x.Name == "RobaDokument").Rows.Single(x => N(x, "BRDOK") == N(r, "BRDOK") && S(x, "TIPOBJ") == S(r, "TIPMAG") && N(x, "SIFOBJ") == N(r, "MAGID"));
                var reversalNo = numbers[DocumentKey("RobaDokument", source)];
                numbers[DocumentKey("KPDokument", stockRow)] = reversalNo;
                r["BRDOK"] = J(reversalNo);
                r["BRNALDOK"] = J(newGk);
                r["DATUM"] = J(date.Date);
                r["POZDATUM"] = J(date.Date);
                r["OPIS"] = J("STORNO GP " + N(stockRow, "BRDOK"));
                r["NAPOMENA"] = J("STORNO GP " + N(stockRow, "BRDOK") + "; " + reason);
                r["FISKAL"] = J(0); r["FISKRACUN"] = J(0); r["PLACENO"] = J(0); r["BRNALPLACANJA"] = J(null); r["KNJIZENOPLACANJE"] = J(0);
                await InsertAsync(cn, tx, stored.Name, r);
                await LinkAsync(cn, tx, op.Id, stored.Name, r);
            }
        }
        foreach (var stored in op.Tables.Where(x => x.Name is "RobaKartica" or "KarticaMaterijala" or "KPDokumentKartica" or "RobaNivelacijaKartica" or "talriNix_MaterijalFakturaStavke" or "talriNix_MaterijalDokMeta"))
        {
            foreach (var stockRow in stored.Rows)
            {
                var row = Copy(stockRow);
                // Each card table maps to its parent document table; the three material tables all
                // fall to DokumentMaterijal. A card whose parent was not copied makes the
                // dictionary lookup throw.
                var doc = stored.Name switch { "RobaKartica" => "RobaDokument", "KPDokumentKartica" => "KPDokument", "RobaNivelacijaKartica" => "RobaNivelacijaDokument", _ => "DokumentMaterijal" };
                row["BRDOK"] = J(numbers[DocumentKey(doc, stockRow)]);
                if (row.ContainsKey("KOLICINA")) row["KOLICINA"] = J(-N(stockRow, "KOLICINA"));
                if (row.ContainsKey("Kolicina")) row["Kolicina"] = J(-N(stockRow, "Kolicina"));
                if (row.ContainsKey("VRIJEDNOST")) row["VRIJEDNOST"] = J(-N(stockRow, "VRIJEDNOST"));
                // A blank or whitespace fiscal reference clears both fiscal fields rather than
                // storing an empty value.
                if (stored.Name == "talriNix_MaterijalDokMeta") { row["FiskalniBroj"] = J(string.IsNullOrWhiteSpace(fiscal) ? null : fiscal); row["FiskalniDatum"] = J(string.IsNullOrWhiteSpace(fiscal) ? null : date.Date); }
                await InsertAsync(cn, tx, stored.Name, row);
            }
        }

        var net = new List<(Stock sample, decimal nc, decimal vatOut)>();
        foreach (var leg in op.Legs)
        {
            var current = await CurrentAsync(cn, tx, leg.After);
            // Retail value of the stock before restoring, used to measure how much the restore
            // changes the sales value.
            var originalMovementValue = current.Qty * current.Price;
            // When stock is exactly as posted and the operation is not legacy, the Before snapshot
            // is restored directly; a leg that did not exist before goes back to zero quantity and
            // keeps its current costs.
            if (noChange[leg.After.Key] && !op.Legacy)
            {
                current.Qty = leg.Before.Exists ? leg.Before.Qty : 0;
                if (leg.Before.Exists)
                {
                    current.Nc = leg.Before.Nc; current.Fc = leg.Before.Fc;
                }
            }
            else
            {
                // Otherwise stock has moved since posting, so the leg's quantity and value are
                // removed and the cost is recomputed by ProductionCostMath.ReversalNc.
                var finalNc = ProductionCostMath.ReversalNc(current.Qty, current.Nc, -leg.Quantity, -leg.Value);
                current.Qty -= leg.Quantity; current.Nc = finalNc; current.Fc = finalNc;
            }
            // The sales price is reset only when stock is unchanged, in the legacy case too.
            if (noChange[leg.After.Key]) current.Price = leg.Before.Exists ? leg.Before.Price : current.Price;
            // Only non-material M and V locations carry retail value; the exception propagates to
            // the caller, who holds the transaction.
            if (current.Kind != "MAT" && current.Tip is "M" or "V")
            {
                var rate = await VatRateAsync(cn, tx, current);
                if (rate != leg.VatRate) throw new InvalidOperationException("PDV tarifa artikla je promijenjena nakon knjiženja. Prvo uskladi povezane dokumente/tarifu.");
                var salesDelta = current.Qty * current.Price - originalMovementValue;
                // Splits the gross delta at the article's rate; with rate 17 and delta 117, nonVat
                // is 100. An M location records 117 with 17 output VAT, a V location records 100
                // with none.
                var nonVat = salesDelta * 100m / (100m + rate);
                net.Add((current, current.Tip == "M" ? salesDelta : nonVat, current.Tip == "M" ? salesDelta - nonVat : 0));
            }
            await RestoreAsync(cn, tx, current);
        }

        var header = Copy(op.Tables.Single(x => x.Name == "OpisNaloga").Rows.Single());
        header["BRNAL"] = J(newGk); header["DATUM"] = J(date.Date); header["OPIS"] = J("STORNO GK " + op.Journal); header["TIPNAL"] = J("PRST");
        await InsertAsync(cn, tx, "OpisNaloga", header);
        foreach (var row in op.Tables.Single(x => x.Name == "GlavnaKnjiga").Rows)
        {
            var copy = Copy(row); copy["BRNAL"] = J(newGk); copy["DATNAL"] = J(date.Date); copy["duguje"] = J(-N(row, "duguje")); copy["potrazuje"] = J(-N(row, "potrazuje"));
            await InsertAsync(cn, tx, "GlavnaKnjiga", copy);
        }
        // Highest original line number, or 0 if there are none; the adjustment lines appended
        // below continue from it.
        var nextRow = op.Tables.Single(x => x.Name == "GlavnaKnjiga").Rows.Select(x => (int)N(x, "rbr")).DefaultIfEmpty(0).Max();

        foreach (var group in net.GroupBy(x => (x.sample.Tip, x.sample.Site)))
        {
            var sample = group.First();
            var stockAccount = await MaterialAccountingService.WarehouseAccountAsync(cn, tx, sample.sample.Tip, sample.sample.Site);
            // The original journal must contain lines for this location's warehouse account and
            // site analytics, or the storno stops.
            var stockRows = op.Tables.Single(x => x.Name == "GlavnaKnjiga").Rows.Where(x => Equal(x, stockAccount, sample.sample.Site.ToString(CultureInfo.InvariantCulture))).ToList();
            if (stockRows.Count == 0) throw new InvalidOperationException("Konto/analitika odredišne zalihe ne odgovara izvornom knjiženju. Provjeri podešenja i izvorni GK nalog prije storna.");
            var stockEffect = stockRows.Sum(x => N(x, "duguje") - N(x, "potrazuje"));
            // Only M locations have a VAT account; for V the VAT lookup uses an empty account.
            var vatAccount = sample.sample.Tip == "M" ? await AccountAsync(cn, tx, 6) : "";
            var vatEffect = op.Tables.Single(x => x.Name == "GlavnaKnjiga").Rows.Where(x => Equal(x, vatAccount, "02")).Sum(x => N(x, "potrazuje") - N(x, "duguje"));
            // Compares the summed restore deltas with what the negated original journal already
            // moved, and yields the amounts still to post.
            var (adjustedNc, adjustedVatOut) = ProductionCostMath.ValuationAdjustment(group.Sum(x => x.nc), group.Sum(x => x.vatOut), stockEffect, vatEffect);
            var adjustment = (sample: sample.sample, adjustedNc, adjustedVatOut);
            if (adjustment.adjustedNc != 0 || adjustment.adjustedVatOut != 0)
            {
                var no = await NextNumberAsync(cn, tx, "RobaNivelacijaDokument", "BRDOK", "TIPOBJ=@t AND SIFOBJ=@s AND TIPDOK=30", ("@t", adjustment.sample.Tip), ("@s", adjustment.sample.Site));
                var headerRow = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase)
                {
                    ["TIPOBJ"] = J(adjustment.sample.Tip), ["SIFOBJ"] = J(adjustment.sample.Site), ["TIPDOK"] = J(30), ["BRDOK"] = J(no), ["DATUM"] = J(date.Date),
                    ["OPIS"] = J("Usklađenje vrijednosti uz storno"), ["POZIV"] = J($"STORNO-GK-{newGk}"), ["DATUMPOZIVA"] = J(date.Date), ["KNJIZENO"] = J(1), ["KNJIZENO2"] = J(1),
                    ["BRNALDOK"] = J(null), ["BRNALDOK2"] = J(null), ["NAPOMENA"] = J("Stara cijena izvedena iz knjigovodstvene vrijednosti poslije storna; postojeća prodajna cijena se ne mijenja."), ["SYNC"] = J(0)
                };
                await InsertAsync(cn, tx, "RobaNivelacijaDokument", headerRow);
                var items = group.ToList(); var allocated = 0m;
                var itemNo = 0;
                // Each item takes its rounded share; the last item takes whatever remains, so the
                // lines sum exactly to adjustedNc. Items with a zero share write no line and do
                // not advance RBR.
                for (var i = 0; i < items.Count; i++)
                {
                    var item = items[i].sample;
                    var rate = await VatRateAsync(cn, tx, item);
                    var retail = RetailMovement(op, item);
                    var ncPart = item.Tip == "M" ? retail : retail * 100m / (100m + rate);
                    var diff = i == items.Count - 1 ? adjustment.adjustedNc - allocated : Math.Round(items[i].nc + ncPart, 2);
                    allocated += diff;
                    if (diff == 0) continue;
                    if (item.Qty <= 0) throw new InvalidOperationException("Storno zahtijeva usklađenje vrijednosti, ali nema preostale količine. Prvo poništi zavisne izlaze.");
                    // V amounts are converted to gross for the price change. With diff 10, rate
                    // 17, Qty 5 and Price 20, salesAmount is 11.70, so the old price SCIJENA is
                    // 17.66 and the new price NCIJENA stays 20.
                    var salesAmount = item.Tip == "M" ? diff : diff * (100m + rate) / 100m;
                    var lineValues = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["TIPOBJ"] = J(item.Tip), ["SIFOBJ"] = J(item.Site), ["TIPDOK"] = J(30), ["BRDOK"] = J(no), ["RBR"] = J(++itemNo), ["SIFROB"] = J(item.Item), ["KOLICINA"] = J(item.Qty),
                        ["NC"] = J(item.Nc), ["SCIJENA"] = J(item.Price - salesAmount / item.Qty), ["NCIJENA"] = J(item.Price)
                    };
                    await InsertAsync(cn, tx, "RobaNivelacijaKartica", lineValues);
                }
                // Debits the warehouse account by the net adjustment. The margin and VAT credits
                // below are written only when non-zero, and together they balance this debit.
                await GkLineAsync(cn, tx, newGk, ++nextRow, date, adjustment.sample, stockAccount, adjustment.adjustedNc, 0m, "Usklađenje prodajne vrijednosti storna");
                if (adjustment.adjustedNc - adjustment.adjustedVatOut != 0)
                    await GkLineAsync(cn, tx, newGk, ++nextRow, date, adjustment.sample, await AccountAsync(cn, tx, 5), 0m, adjustment.adjustedNc - adjustment.adjustedVatOut, "RUC usklađenja storna");
                if (adjustment.adjustedVatOut != 0)
                    await GkLineAsync(cn, tx, newGk, ++nextRow, date, adjustment.sample, await AccountAsync(cn, tx, 6), 0m, adjustment.adjustedVatOut, "Ukalkulisani PDV usklađenja storna");
            }
        }

        // Single requires exactly one VAT-book table in the operation, even if it has no rows.
        var period = op.Tables.Single(x => x.Name == "KufKifKartica");
        foreach (var row in period.Rows)
        {
            var copy = Copy(row);
            var dateValue = date.Date;
            var month = dateValue.Month;
            var type = S(copy, "TIPOBJ");
            var site = (int)N(copy, "SIFOBJ");
            // The reversal is booked in the storno month, so that month's output-VAT header must
            // exist before numbering its rows.
            await MaterialAccountingService.EnsureVatHeaderAsync(cn, tx, "I", type, site, month, date);
            copy["DIO"] = J(month);
            // RBR is sequenced per book 'I', location and month.
            copy["RBR"] = J(await NextNumberAsync(cn, tx, "KufKifKartica", "RBR", "TIP='I' AND TIPOBJ=@t AND SIFOBJ=@s AND DIO=@d", ("@t", type), ("@s", site), ("@d", month)));
            copy["DATFAK"] = J(dateValue.Date);
            if (copy.ContainsKey("DATUM")) copy["DATUM"] = J(dateValue.Date);

            // Falls back to "ST " plus the original reference unless it matches a copied sale
            // document of type 101, in which case the new number is substituted.
            var invoiceReference = $"ST {S(row, "BRFAK")}";
            foreach (var saved in op.Tables.Where(x => x.Name is "RobaDokument" or "DokumentMaterijal"))
            foreach (var source in saved.Rows.Where(x => N(x, "TIPDOK") == 101))
            {
                var isMaterialSale = saved.Name == "DokumentMaterijal";
                var sourceType = S(source, isMaterialSale ? "TIPMAG" : "TIPOBJ");
                var sourceSite = (int)N(source, isMaterialSale ? "MAGID" : "SIFOBJ");
                if (S(row, "BRFAK") == $"{sourceType}{sourceSite}/101-{N(source, "BRDOK"):0}") invoiceReference = $"{sourceType}{sourceSite}/101-{numbers[DocumentKey(saved.Name, source)]}";
            }
            // Truncated to 40 characters.
            copy["BRFAK"] = J(invoiceReference.Length > 40 ? invoiceReference[..40] : invoiceReference);
            // Amounts are negated only when the column exists and is not null, so nulls stay null.
            foreach (var key in new[] { "OSNOVICA", "PDV", "IZNOSSAPDV", "PDVZAODBITI", "PDVNEODBITI", "RABAT" })
                if (copy.ContainsKey(key) && copy[key].ValueKind != JsonValueKind.Null) copy[key] = J(-N(row, key));
            await InsertAsync(cn, tx, "KufKifKartica", copy);
        }

        if (op.OrderId != null) await OrderStateAsync(cn, tx, op.OrderId.Value, "STORNIRAN", true);
        return $"Storno je knjižen na {date:dd.MM.yyyy}. Novi GK nalog: {newGk}. Originalni dokumenti ostaju sačuvani.";
    }
}
