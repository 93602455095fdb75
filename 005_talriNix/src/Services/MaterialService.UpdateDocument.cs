/*
 * Rewrites an existing, unposted material document in one serializable transaction. Access and
 * editability are checked first, and import cost allocation is worked out in memory before the
 * database is touched. The old card lines are read and their stock effect is reversed, and then
 * they are deleted together with any import records. After that the header is updated, the new
 * lines are inserted with their stock effect applied, and import receipts also get a summary row,
 * cost rows and per-line allocation rows. Any failure after the transaction starts rolls back
 * everything and rethrows the exception.
 */
using System.Data;
using talriNix.Models;
using talriNix.Shared.Security;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

public sealed partial class MaterialService
{
    /// <summary>
    /// Returns the unchanged document number from key. The confirmShortage callback is handed to
    /// the issue policy, which uses it during the per-line stock check of issue documents.
    /// </summary>
    public async Task<int> UpdateDocumentAsync(MaterialDocumentRow key, MaterialDocumentDraft d, Func<string, bool>? confirmShortage = null)
    {
        // The module right is demanded for this warehouse before any schema work or validation
        // runs.
        await ModuleAccess.DemandAsync("Materijalno", RightAction.Edit, key.TipMag, key.MagId);
        InventoryIssuePolicy issuePolicy = new(confirmShortage);
        await new MaterialAccountingService().EnsureSchemaAsync();
        // This test uses the caller's snapshot of the row, so a document posted since then is
        // caught again by the locked read inside the transaction.
        if(key.Knjizeno)
            throw new InvalidOperationException("Knjiženi dokument se ne može direktno mijenjati. Koristite STORNO.");
        if(MaterialDocumentTypes.IsReadonly(key.TipDok) || key.IsInvoice || key.IsTransfer)
            throw new InvalidOperationException("Ovaj dokument se ne mijenja kroz opšti materijalni unos.");
        if(key.TipDok == 4)
            throw new InvalidOperationException("Ispravka vrijednosti se ne mijenja direktno; obrišite/ne knjižite staru i napravite novu ispravku.");
        if(d.TipDok != key.TipDok)
            throw new InvalidOperationException("Vrsta postojećeg dokumenta se ne može mijenjati.");
        if(d.Lines.Count == 0)
            throw new InvalidOperationException("Dokument mora imati barem jednu stavku.");
        if(d.IsImport && string.IsNullOrWhiteSpace(d.PozivNaBroj))
            throw new InvalidOperationException("Uvozna primka mora imati Poziv na broj.");

        // Each line value is rounded to 2 decimals, and the total is the sum of these rounded
        // values, so the allocation shares add up against the same figures.
        List<decimal> invoiceValues = d.Lines.Select(x => Math.Round(x.Kolicina * x.Cijena, 2)).ToList();
        decimal invoiceTotal = invoiceValues.Sum();
        decimal[] allocatedCosts = new decimal[d.Lines.Count];
        decimal[] finalPrices = d.Lines.Select(x => x.Cijena).ToArray();
        if(d.IsImport) {
            // Only costs flagged as entering the purchase price are allocated; when their sum is
            // zero, allocatedCosts stays zero and finalPrices keeps the entered prices.
            decimal costTotal = Math.Round(d.ImportCosts.Where(x => x.UlaziUNabavnu).Sum(x => x.Osnovica), 2);
            if(costTotal != 0m) {
                if(invoiceTotal <= 0m)
                    throw new InvalidOperationException("Fakturna vrijednost uvozne primke mora biti veća od nule.");
                decimal assigned = 0m;
                for(int i = 0; i < d.Lines.Count; i++) {
                    // Each line except the last gets a rounded share proportional to its value,
                    // and the last line takes the remainder so the shares sum exactly to
                    // costTotal. Example: a cost of 10.00 over three lines worth 1 each gives
                    // 3.33, 3.33 and 10 − 6.66 = 3.34.
                    allocatedCosts[i] = i == d.Lines.Count - 1 ? costTotal - assigned : Math.Round(costTotal * invoiceValues[i] / invoiceTotal, 2);
                    assigned += allocatedCosts[i];
                    // The quantity is checked before it is used as a divisor below.
                    if(d.Lines[i].Kolicina <= 0m)
                        throw new InvalidOperationException("Količina uvozne stavke mora biti veća od nule.");
                    // The landed unit price is rounded to 4 decimals. Example: value 100.00 plus
                    // allocated 10.00 over quantity 4 gives 27.5.
                    finalPrices[i] = Math.Round((invoiceValues[i] + allocatedCosts[i]) / d.Lines[i].Kolicina, 4);
                }
            }
        }

        await using SqlConnection cn = CreateConnection();
        await cn.OpenAsync();
        // This runs on the open connection with no transaction, before the transaction below
        // begins.
        await EnsureDocumentDateSchemaAsync(cn, null);
        // Serializable isolation keeps the locks taken by the reads below until commit or
        // rollback.
        await using SqlTransaction tx = (SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable);

        // Every statement filters on the same four key parameters, so one helper adds them to each
        // command.
        void AddKeyParameters(SqlCommand command)
        {
            command.Parameters.AddWithValue("@tm", key.TipMag);
            command.Parameters.AddWithValue("@mi", key.MagId);
            command.Parameters.AddWithValue("@td", key.TipDok);
            command.Parameters.AddWithValue("@bd", key.BrDok);
        }

        try {
            int posted;
            // UPDLOCK with HOLDLOCK locks the header row, so a concurrent posting or edit of the
            // same document waits for this transaction; no row at all means the document was
            // deleted.
            await using(SqlCommand command = new("SELECT ISNULL(KNJIZENO,0) FROM dbo.DokumentMaterijal WITH(UPDLOCK,HOLDLOCK) WHERE TIPMAG=@tm AND MAGID=@mi AND TIPDOK=@td AND BRDOK=@bd", cn, tx)) {
                AddKeyParameters(command);
                object? result = await command.ExecuteScalarAsync();
                if(result == null)
                    throw new InvalidOperationException("Dokument više ne postoji.");
                posted = Convert.ToInt32(result);
            }
            if(posted != 0)
                throw new InvalidOperationException("Dokument je u međuvremenu knjižen i ne može se mijenjati.");

            List<(string TipMat, int MatId, decimal Kolicina, decimal Cijena, decimal Vrijednost, int Mult)> oldLines = new();
            // The old lines must be read before the DELETE below, because their quantities and
            // values are needed to reverse their stock effect.
            await using(SqlCommand command = new("SELECT TIPMAT,MATID,KOLICINA,CIJENA,VRIJEDNOST,MULT FROM dbo.KarticaMaterijala WHERE TIPMAG=@tm AND MAGID=@mi AND TIPDOK=@td AND BRDOK=@bd ORDER BY RBR", cn, tx)) {
                AddKeyParameters(command);
                await using SqlDataReader reader = await command.ExecuteReaderAsync();
                while(await reader.ReadAsync())
                    oldLines.Add(((reader[0]?.ToString() ?? "M").Trim(), Convert.ToInt32(reader[1]), Convert.ToDecimal(reader[2]), Convert.ToDecimal(reader[3]), Convert.ToDecimal(reader[4]), Convert.ToInt32(reader[5])));
            }
            // This negates what the insert loop applied as Mult × quantity and Mult × value.
            // Example: an old issue line with Mult −1 and quantity 5 puts +5 back into stock.
            foreach(var old in oldLines)
                await UpdateStockAsync(cn, tx, key, old.TipMat, old.MatId, -old.Mult * old.Kolicina, -old.Mult * old.Vrijednost);

            // All import tables are cleared whether or not the new draft is an import, and they
            // are refilled further down only when it is.
            await using(SqlCommand command = new("DELETE dbo.KarticaMaterijala WHERE TIPMAG=@tm AND MAGID=@mi AND TIPDOK=@td AND BRDOK=@bd; DELETE dbo.talriNix_MaterijalUvozRaspodjela WHERE TIPMAG=@tm AND MAGID=@mi AND TIPDOK=@td AND BRDOK=@bd; DELETE dbo.talriNix_MaterijalUvozTrosak WHERE TIPMAG=@tm AND MAGID=@mi AND TIPDOK=@td AND BRDOK=@bd; DELETE dbo.talriNix_MaterijalUvoz WHERE TIPMAG=@tm AND MAGID=@mi AND TIPDOK=@td AND BRDOK=@bd;", cn, tx)) {
                AddKeyParameters(command);
                await command.ExecuteNonQueryAsync();
            }

            // "-" is treated as no partner, and in that case the warehouse's own type and id are
            // stored as the partner; otherwise only the first character of TipKom is kept.
            string? tipKomInput = d.TipKom == "-" ? null : d.TipKom;
            string tipKom = string.IsNullOrWhiteSpace(tipKomInput) ? d.TipMag : tipKomInput.Substring(0, 1);
            int komitId = string.IsNullOrWhiteSpace(tipKomInput) ? d.MagId : d.KomitId;
            await using(SqlCommand command = new("UPDATE dbo.DokumentMaterijal SET TIPKOM=@tk,KOMITID=@ki,DATUM=@dt,DATDOK=@dd,DATPRIJEMA=@dr,ROKPL=@rok,OPIS=@op,POZNABR=@pz,POZDATUM=@pd,PDV=@vat WHERE TIPMAG=@tm AND MAGID=@mi AND TIPDOK=@td AND BRDOK=@bd", cn, tx)) {
                command.Parameters.AddWithValue("@tk", tipKom);
                command.Parameters.AddWithValue("@ki", komitId);
                command.Parameters.AddWithValue("@dt", d.Datum.Date);
                command.Parameters.AddWithValue("@dd", d.DatumDokumenta.Date);
                command.Parameters.AddWithValue("@dr", d.DatumPrijema.Date);
                // A negative payment term is stored as 0.
                command.Parameters.AddWithValue("@rok", Math.Max(0, d.RokPlacanja));
                command.Parameters.AddWithValue("@op", d.Opis ?? "");
                command.Parameters.AddWithValue("@pz", d.PozivNaBroj ?? "");
                command.Parameters.AddWithValue("@pd", d.PozivDatum.Date);
                command.Parameters.AddWithValue("@vat", d.Pdv ? 1 : 0);
                AddKeyParameters(command);
                await command.ExecuteNonQueryAsync();
            }

            // The sign comes from the document type; a negative value marks an issue that takes
            // stock out.
            int mult = MaterialDocumentTypes.Mult(key.TipDok);
            int rbr = 0;
            foreach(MaterialDocumentLine line in d.Lines) {
                decimal stock = 0m;
                decimal stockPrice = line.Cijena;
                // Locks the stock row for this material. If no row exists, stock stays 0 and the
                // line's own price is used.
                await using(SqlCommand command = new("SELECT KOLICINA,CIJENA FROM dbo.MaterijalKolicina WITH(UPDLOCK,HOLDLOCK) WHERE TIPMAG=@tm AND MAGID=@mi AND TIPMAT=@t AND MATID=@m", cn, tx)) {
                    command.Parameters.AddWithValue("@tm", key.TipMag);
                    command.Parameters.AddWithValue("@mi", key.MagId);
                    command.Parameters.AddWithValue("@t", line.TipMat);
                    command.Parameters.AddWithValue("@m", line.MatId);
                    await using SqlDataReader reader = await command.ExecuteReaderAsync();
                    if(await reader.ReadAsync()) {
                        stock = Convert.ToDecimal(reader[0]);
                        stockPrice = Convert.ToDecimal(reader[1]);
                    }
                }
                // Only issues are checked against current stock, which already includes the
                // reversal of the old lines and any earlier lines of this draft.
                if(mult < 0)
                    await issuePolicy.CheckAsync(cn, tx, key.TipMag, key.MagId, $"{line.MatId} - {line.Naziv}", stock, line.Kolicina);
                // Issues are valued at the current stock price and ignore the entered price;
                // receipts use the landed price. rbr still holds the zero-based index at this
                // point, because it is incremented only when the insert runs.
                decimal price = mult < 0 ? stockPrice : finalPrices[rbr];
                decimal value = Math.Round(line.Kolicina * price, 2);
                // FC takes the same @c value as CIJENA.
                await using(SqlCommand command = new("INSERT dbo.KarticaMaterijala(TIPMAG,MAGID,TIPDOK,BRDOK,RBR,TIPMAT,MATID,KOLICINA,CIJENA,VRIJEDNOST,MULT,FC) VALUES(@tm,@mi,@td,@bd,@r,@t,@m,@q,@c,@v,@x,@c)", cn, tx)) {
                    AddKeyParameters(command);
                    // The pre-increment numbers lines from 1 in draft order.
                    command.Parameters.AddWithValue("@r", ++rbr);
                    command.Parameters.AddWithValue("@t", line.TipMat);
                    command.Parameters.AddWithValue("@m", line.MatId);
                    command.Parameters.AddWithValue("@q", line.Kolicina);
                    command.Parameters.AddWithValue("@c", price);
                    command.Parameters.AddWithValue("@v", value);
                    command.Parameters.AddWithValue("@x", mult);
                    await command.ExecuteNonQueryAsync();
                }
                // Stock changes inside the same transaction, so a later line for the same material
                // reads the updated quantity.
                await UpdateStockAsync(cn, tx, key, line.TipMat, line.MatId, mult * line.Kolicina, mult * value);
            }

            if(d.IsImport) {
                // This is computed the same way as the costTotal that was allocated, so the stored
                // dependent costs match the sum of DodijeljenTrosak.
                decimal dependentCosts = Math.Round(d.ImportCosts.Where(x => x.UlaziUNabavnu).Sum(x => x.Osnovica), 2);
                await using(SqlCommand command = new("INSERT dbo.talriNix_MaterijalUvoz(TIPMAG,MAGID,TIPDOK,BRDOK,FakturnaVrijednost,ZavisniTroskovi,Raspodjela,VezaPoziv) VALUES(@tm,@mi,@td,@bd,@fv,@zt,@ra,@vp)", cn, tx)) {
                    AddKeyParameters(command);
                    command.Parameters.AddWithValue("@fv", invoiceTotal);
                    command.Parameters.AddWithValue("@zt", dependentCosts);
                    // When no allocation method is given, "VRIJEDNOST" is stored.
                    command.Parameters.AddWithValue("@ra", d.ImportAllocation ?? "VRIJEDNOST");
                    command.Parameters.AddWithValue("@vp", d.PozivNaBroj ?? "");
                    await command.ExecuteNonQueryAsync();
                }

                // Cost rows are numbered from 1 and include costs that do not enter the purchase
                // price.
                int costRbr = 0;
                foreach(MaterialImportCostLine cost in d.ImportCosts) {
                    await using SqlCommand command = new("INSERT dbo.talriNix_MaterijalUvozTrosak(TIPMAG,MAGID,TIPDOK,BRDOK,RBR,Vrsta,BrojDok,Datum,TIPKOM,SIFKOM,Osnovica,PDV,UlaziUNabavnu,VezaPoziv,FinTipObj,FinTipDok,FinBrDok,FinKonto) VALUES(@tm,@mi,@td,@bd,@r,@v,@broj,@dat,@tk,@sk,@o,@p,@u,@vp,@fo,@ft,@fb,@fk)", cn, tx);
                    AddKeyParameters(command);
                    command.Parameters.AddWithValue("@r", ++costRbr);
                    command.Parameters.AddWithValue("@v", cost.Vrsta ?? "");
                    command.Parameters.AddWithValue("@broj", cost.BrojDok ?? "");
                    command.Parameters.AddWithValue("@dat", cost.Datum.Date);
                    // An empty partner type defaults to "K"; otherwise only the first character is
                    // stored.
                    command.Parameters.AddWithValue("@tk", string.IsNullOrWhiteSpace(cost.TipKom) ? "K" : cost.TipKom.Substring(0, 1));
                    command.Parameters.AddWithValue("@sk", cost.KomitId);
                    command.Parameters.AddWithValue("@o", cost.Osnovica);
                    command.Parameters.AddWithValue("@p", cost.Pdv);
                    command.Parameters.AddWithValue("@u", cost.UlaziUNabavnu ? 1 : 0);
                    command.Parameters.AddWithValue("@vp", d.PozivNaBroj ?? "");
                    // The financial link fields are stored as NULL when they are blank or not
                    // positive.
                    command.Parameters.AddWithValue("@fo", !string.IsNullOrWhiteSpace(cost.FinObjectType) ? cost.FinObjectType.Substring(0, 1) : DBNull.Value);
                    command.Parameters.AddWithValue("@ft", cost.FinTypeId > 0 ? cost.FinTypeId : DBNull.Value);
                    command.Parameters.AddWithValue("@fb", cost.FinNumber > 0 ? cost.FinNumber : DBNull.Value);
                    command.Parameters.AddWithValue("@fk", !string.IsNullOrWhiteSpace(cost.FinAccount) ? cost.FinAccount : DBNull.Value);
                    await command.ExecuteNonQueryAsync();
                }

                // There is one allocation row per line, with RBR equal to the card line number.
                // The final value is recomputed from the 4-decimal price, so it can differ by a
                // cent from invoice value plus allocated cost.
                for(int i = 0; i < d.Lines.Count; i++) {
                    MaterialDocumentLine line = d.Lines[i];
                    await using SqlCommand command = new("INSERT dbo.talriNix_MaterijalUvozRaspodjela(TIPMAG,MAGID,TIPDOK,BRDOK,RBR,MATID,FakturnaVrijednost,DodijeljenTrosak,KonacnaVrijednost,KonacnaNC) VALUES(@tm,@mi,@td,@bd,@r,@m,@fv,@tr,@kv,@nc)", cn, tx);
                    AddKeyParameters(command);
                    command.Parameters.AddWithValue("@r", i + 1);
                    command.Parameters.AddWithValue("@m", line.MatId);
                    command.Parameters.AddWithValue("@fv", invoiceValues[i]);
                    command.Parameters.AddWithValue("@tr", allocatedCosts[i]);
                    command.Parameters.AddWithValue("@kv", Math.Round(line.Kolicina * finalPrices[i], 2));
                    command.Parameters.AddWithValue("@nc", finalPrices[i]);
                    await command.ExecuteNonQueryAsync();
                }
            }

            // Nothing above takes effect until this commit.
            await tx.CommitAsync();
            return key.BrDok;
        } catch {
            await tx.RollbackAsync();
            throw;
        }
    }
}
