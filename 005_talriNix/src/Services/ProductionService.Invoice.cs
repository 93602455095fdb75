/*
 * Saves a sales invoice for a production or material warehouse inside one serializable
 * transaction. It checks the posting period, snapshots the flow and takes the next document
 * number. It then writes the document header and lines, reduces stock, and posts a general-ledger
 * journal and an invoice-register entry. Finally it marks the document as posted and commits.
 * Requests with SourceKind "GP" use the RobaDokument, KPDokument, RobaKartica and RobaKolicina
 * tables; every other kind uses DokumentMaterijal, KarticaMaterijala and MaterijalKolicina. After
 * the commit the printable invoice model is built and optionally fiscalized, and a failure at that
 * stage is reported as saved but unfinished rather than rolled back.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using talriNix.Models;

namespace talriNix.Services;

public sealed partial class ProductionService
{
    /// <summary>
    /// Returns the document, journal and fiscal numbers together with the invoice model. The
    /// optional callback is handed to the issue policy for stock-shortage confirmation. The lines
    /// are modified in place: each line's Nc is replaced with the cost read from its stock row.
    /// </summary>
    public async Task<ProductionFlowResult> SaveInvoiceAsync(
        ProductionFlowRequest req,
        List<ProductionFlowLine> lines,
        Func<string, bool>? confirmShortage = null)
    {
        // A single policy instance carries the shortage callback and is used by the per-line
        // CheckAsync calls in both branches.
        var issuePolicy = new InventoryIssuePolicy(confirmShortage);
        // Checked before any connection is opened, so a request without a customer fails without
        // touching the database.
        if (req.PartnerId <= 0) throw new InvalidOperationException("Odaberite kupca.");
        await using var conn = CreateConnection();
        await conn.OpenAsync();
        // Serializable isolation, combined with the UPDLOCK and HOLDLOCK hints on the stock reads,
        // keeps every locked stock row held until commit or rollback.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.Serializable);
        // Once this is true, the catch block skips the rollback and reports the invoice as saved.
        var snapshotCommitted = false;
        // Names the current stage; it appears in the error message only when the failure happens
        // before the commit.
        string step = "Početak fakture";
        try
        {
            // Runs before any write, so a closed period aborts with nothing to undo except the
            // empty transaction.
            await ProductionPostingJournal.CheckPeriodAsync(conn, tx, req.Datum);

            // Taken before any insert and handed to CompleteAsync at the end; the final argument
            // is false here.
            var snapshot = await SnapshotFlowAsync(conn, tx, req, lines, false);
            step = "Određivanje broja fakture";
            int invoiceNumber;
            // GP sources draw the number from the legacy KP sequence; all other sources draw it
            // from the material sequence with document type 101.
            if (req.SourceKind == "GP")
                invoiceNumber = await NextLegacyKpDocAsync(conn, tx, req.SourceType, req.SourceId);
            else
                invoiceNumber = await NextMaterialDocAsync(conn, tx, req.SourceType, req.SourceId, 101);
            // The time part is dropped, and this single date is used for every header, card and
            // journal row.
            var date = req.Datum.Date;
            // A missing setting aborts the save. For a company that is not a VAT payer, the
            // caller's req.Pdv is forced to false, which zeroes VAT in all totals and prices
            // below.
            var vatPayer = await Shared.Inventory.CompanyInventorySettings.ReadVatPayerAsync(conn, tx)
                ?? throw new InvalidOperationException("U centralnim podešenjima odredi PDV status firme.");
            if (!vatPayer) req.Pdv = false;
            // Negative rates are rejected before any totals are computed; a zero rate is accepted.
            if (lines.Any(x => x.PdvStopa < 0)) throw new InvalidOperationException("PDV stopa ne smije biti negativna.");
            var ukupno = lines.Sum(x => x.Ukupno);
            // Without VAT the revenue base equals the gross total: lines totalling 117.00 give
            // osnovica 117.00 and pdv 0. With VAT the per-line base and VAT sums are used exactly
            // as supplied.
            var osnovica = req.Pdv ? lines.Sum(x => x.Osnovica) : ukupno;
            var pdv = req.Pdv ? lines.Sum(x => x.Pdv) : 0m;
            var ncTotal = lines.Sum(x => x.NabavnaVrijednost);

            if (req.SourceKind == "GP")
            {
                // Makes sure the customer exists under type "K" before both headers reference it.
                await EnsureDocumentPartnerAsync(conn, tx, "K", req.PartnerId);
                // Both GP headers store the same reference built as SourceType + SourceId +
                // "/101-" + number. For example, type "A", id 3 and number 45 give "A3/101-45".
                await using (var cmd = new SqlCommand("INSERT RobaDokument(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,DATUM,TIPKOM,KOMITID,VOZILOID,BRDOP,BRFAK,FAKDAT,DOPDAT,BROJNIV,KNJIZENO,OPIS,PLACENO,ROKPL,NAPOMENA,KNJIZENOPLACANJE,BRNALDOK,BRNALPLACANJA,DATUMPLACANJA,PDV,KORISNIK,KASA,UPLATA,FISKAL,FISKRACUN,SIFRABAT,LASTEDIT,SYNC) VALUES(@to,@so,101,@bd,@dt,'K',@kup,0,'',@bf,@dt,@dt,0,0,@op,0,@rok,@nap,0,NULL,NULL,NULL,@pdv,NULL,NULL,NULL,0,0,0,0,0)", conn, tx))
                { cmd.Parameters.AddWithValue("@to", req.SourceType); cmd.Parameters.AddWithValue("@so", req.SourceId); cmd.Parameters.AddWithValue("@bd", invoiceNumber); cmd.Parameters.AddWithValue("@dt", date); cmd.Parameters.AddWithValue("@kup", req.PartnerId); cmd.Parameters.AddWithValue("@bf", $"{req.SourceType}{req.SourceId}/101-{invoiceNumber}"); cmd.Parameters.AddWithValue("@op", $"Faktura GP {invoiceNumber}"); cmd.Parameters.AddWithValue("@rok", req.RokPlacanja); cmd.Parameters.AddWithValue("@nap", req.Napomena ?? ""); cmd.Parameters.AddWithValue("@pdv", req.Pdv ? 1 : 0); await cmd.ExecuteNonQueryAsync(); }
                // POZDATUM is the invoice date plus RokPlacanja days; a term of 15 puts it 15 days
                // after the invoice date.
                await using (var cmd = new SqlCommand("INSERT KPDokument(TIPMAG,MAGID,BRDOK,DATUM,TIPKOM,KOMITID,POZNABR,POZDATUM,KNJIZENO,OPIS,NAPOMENA,AUTOGEN,PLACENO,DATUMPLACANJA,BRNALDOK,BRNALPLACANJA,KNJIZENOPLACANJE,FISKAL,FISKRACUN,PDV) VALUES(@t,@s,@b,@d,'K',@k,@pz,@pd,0,@o,@n,NULL,0,NULL,NULL,NULL,0,0,0,@vat)", conn, tx))
                { cmd.Parameters.AddWithValue("@t", req.SourceType); cmd.Parameters.AddWithValue("@s", req.SourceId); cmd.Parameters.AddWithValue("@b", invoiceNumber); cmd.Parameters.AddWithValue("@d", date); cmd.Parameters.AddWithValue("@k", req.PartnerId); cmd.Parameters.AddWithValue("@pz", $"{req.SourceType}{req.SourceId}/101-{invoiceNumber}"); cmd.Parameters.AddWithValue("@pd", date.AddDays(req.RokPlacanja)); cmd.Parameters.AddWithValue("@o", DbText($"Faktura GP {invoiceNumber}", 80)); cmd.Parameters.AddWithValue("@n", DbText(req.Napomena, 1000)); cmd.Parameters.AddWithValue("@vat", req.Pdv ? 1 : 0); await cmd.ExecuteNonQueryAsync(); }
                step = "Snimanje stavki i skidanje lagera GP";
                // Line numbers start at 1 in input order, and each one is shared by the
                // RobaKartica row and the KP line of the same item.
                int rb = 0;
                foreach (var line in lines)
                {
                    // A line without a SifRob link aborts the whole invoice, and the rollback also
                    // discards the rows already written for earlier lines.
                    if (line.SifRob is not int roba) throw new InvalidOperationException($"GP {line.Id} - {line.Naziv} nema vezu KPOpis.SIFPROIZV -> Robe.SIFROB.");
                    // Keyed by the goods code roba and called with false; the material branch
                    // passes true and uses the material id.
                    await InventoryIssuePolicy.EnsureSourceAsync(conn, tx, false, req.SourceType, req.SourceId, roba, line.Nc, "M");
                    decimal raw, ncStanja, fc, ctx;
                    // The row stays locked until the transaction ends, so the quantity checked
                    // here is the one the UPDATE below decrements.
                    await using (var stanje = new SqlCommand("SELECT KOLICINA,ISNULL(NC,0),ISNULL(FC,0),ISNULL(CIJENA,0) FROM RobaKolicina WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ=@t AND SIFOBJ=@s AND SIFROB=@r", conn, tx))
                    {
                        stanje.Parameters.AddWithValue("@t", req.SourceType); stanje.Parameters.AddWithValue("@s", req.SourceId); stanje.Parameters.AddWithValue("@r", roba);
                        // Reads quantity, NC, FC and CIJENA in that order, with nulls read as 0; a
                        // missing stock row aborts the save.
                        await using (var r = await stanje.ExecuteReaderAsync()) { if (!await r.ReadAsync()) throw new InvalidOperationException($"GP {line.Id} nema lager slog."); raw = Convert.ToDecimal(r[0]); ncStanja = Convert.ToDecimal(r[1]); fc = Convert.ToDecimal(r[2]); ctx = Convert.ToDecimal(r[3]); }
                    }
                    // Receives the current quantity raw and the requested quantity; the policy and
                    // its callback decide what happens when stock is short.
                    await issuePolicy.CheckAsync(conn, tx, req.SourceType, req.SourceId, line.Naziv, raw, line.Kolicina);
                    var ncLine = ncStanja;
                    // The caller's cost is overwritten with the stock cost, which then feeds the
                    // card row, the KP line and the later cost total.
                    line.Nc = ncLine;
                    // Price choice: the line's VAT-inclusive price if it is positive, otherwise
                    // the stock CIJENA if positive, otherwise NC × 1.17 rounded to 2 places. For
                    // example, NC 10.00 with no prices gives 11.70.
                    var cijena = line.CijenaSaPdv > 0 ? line.CijenaSaPdv : (ctx > 0 ? ctx : Math.Round(ncLine * 1.17m, 2));
                    var cijenaIntegracija = cijena;
                    await using (var cmd = new SqlCommand("INSERT RobaKartica(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,KOLICINA,FC,NC,CIJENA,DUZCIJENA,MULT,RABAT) VALUES(@t,@s,101,@b,@rr,@r,@q,@fc,@nc,@pc,0,-1,0)", conn, tx))
                    { cmd.Parameters.AddWithValue("@t", req.SourceType); cmd.Parameters.AddWithValue("@s", req.SourceId); cmd.Parameters.AddWithValue("@b", invoiceNumber); cmd.Parameters.AddWithValue("@rr", ++rb); cmd.Parameters.AddWithValue("@r", roba); cmd.Parameters.AddWithValue("@q", line.Kolicina); cmd.Parameters.AddWithValue("@fc", fc); cmd.Parameters.AddWithValue("@nc", ncLine); cmd.Parameters.AddWithValue("@pc", cijenaIntegracija); await cmd.ExecuteNonQueryAsync(); }
                    var sifKp = await ResolveKpSifRobAsync(conn, tx, line);
                    // With VAT, the KP price is the net of the VAT-inclusive price, rounded to 6
                    // places. For example, 117.00 at a rate of 17 gives 117 × 100 / 117 =
                    // 100.000000. Without VAT the gross price is kept.
                    var cijenaKp = req.Pdv ? Math.Round(cijenaIntegracija * 100 / (100 + line.PdvStopa), 6) : cijenaIntegracija;
                    // The KP cost comes from the normative lookup for sifKp, with the stock cost
                    // ncLine passed in as well.
                    var nabavnaKp = await LegacyNormativeCostAsync(conn, tx, req.SourceType, req.SourceId, sifKp, ncLine);
                    await InsertLegacyKpLineAsync(conn, tx, req.SourceType, req.SourceId, invoiceNumber, rb, sifKp, line.Kolicina, cijenaKp, ncLine, nabavnaKp);
                    // Stock is decremented only after the card and KP rows are written, while the
                    // row lock from the SELECT above is still held.
                    await using (var cmd = new SqlCommand("UPDATE RobaKolicina SET KOLICINA=KOLICINA-@q WHERE TIPOBJ=@t AND SIFOBJ=@s AND SIFROB=@r", conn, tx))
                    { cmd.Parameters.AddWithValue("@q", line.Kolicina); cmd.Parameters.AddWithValue("@t", req.SourceType); cmd.Parameters.AddWithValue("@s", req.SourceId); cmd.Parameters.AddWithValue("@r", roba); await cmd.ExecuteNonQueryAsync(); }
                }
            }
            else
            {
            step = "Snimanje zaglavlja fakture materijala";
            await using (var cmd = new SqlCommand("INSERT DokumentMaterijal(TIPMAG,MAGID,TIPDOK,BRDOK,TIPKOM,KOMITID,DATUM,OPIS,POZNABR,POZDATUM,KNJIZENO,NAPOMENA,TIPPROM,PROMETID,TIPODG,KNJIZENOPLACANJE,BRNALDOK,BRNALPLACANJA,DATUMPLACANJA,PLACENO,PDV,FISKRACUN) VALUES(@tm,@mi,101,@bd,'K',@kup,@dt,@op,@pz,@dt,0,@nap,NULL,NULL,NULL,0,NULL,NULL,NULL,0,@pdv,0)", conn, tx))
            { cmd.Parameters.AddWithValue("@tm", req.SourceType); cmd.Parameters.AddWithValue("@mi", req.SourceId); cmd.Parameters.AddWithValue("@bd", invoiceNumber); cmd.Parameters.AddWithValue("@kup", req.PartnerId); cmd.Parameters.AddWithValue("@dt", date); cmd.Parameters.AddWithValue("@op", DbText($"Faktura materijala {invoiceNumber}", 80)); cmd.Parameters.AddWithValue("@pz", DbText($"{req.SourceType}{req.SourceId}/101-{invoiceNumber}", 50)); cmd.Parameters.AddWithValue("@nap", DbText(req.Napomena, 500)); cmd.Parameters.AddWithValue("@pdv", req.Pdv ? 1 : 0); await cmd.ExecuteNonQueryAsync(); }
            step = "Snimanje dodatnih podataka fakture materijala";
            // MERGE upserts the payment method and payment term on the document key, so an
            // existing row for this number is updated instead of causing a duplicate insert.
            await using (var cmd = new SqlCommand("MERGE dbo.talriNix_MaterijalDokMeta AS T USING(SELECT @t TIPMAG,@s MAGID,CAST(101 AS tinyint) TIPDOK,@b BRDOK) S ON T.TIPMAG=S.TIPMAG AND T.MAGID=S.MAGID AND T.TIPDOK=S.TIPDOK AND T.BRDOK=S.BRDOK WHEN MATCHED THEN UPDATE SET NacinPlacanja=@np,RokPlacanja=@rok WHEN NOT MATCHED THEN INSERT(TIPMAG,MAGID,TIPDOK,BRDOK,NacinPlacanja,RokPlacanja) VALUES(@t,@s,101,@b,@np,@rok);", conn, tx))
            { cmd.Parameters.AddWithValue("@t", req.SourceType); cmd.Parameters.AddWithValue("@s", req.SourceId); cmd.Parameters.AddWithValue("@b", invoiceNumber); cmd.Parameters.AddWithValue("@np", DbText(req.NacinPlacanja, 30)); cmd.Parameters.AddWithValue("@rok", req.RokPlacanja); await cmd.ExecuteNonQueryAsync(); }
            step = "Snimanje stavki i skidanje lagera materijala";
            // Numbers the card rows from 1; the sale-price row below reuses the same value after
            // the increment.
            int rb = 0;
            foreach (var line in lines)
            {
                // Keyed by line.Id as the material id and called with true.
                await InventoryIssuePolicy.EnsureSourceAsync(conn, tx, true, req.SourceType, req.SourceId, line.Id, line.Nc, "M");
                decimal raw, ncStanja;
                // Only TIPMAT 'M' rows are read, and CIJENA from the stock row serves as the cost.
                await using (var stanje = new SqlCommand("SELECT KOLICINA,ISNULL(CIJENA,0) FROM MaterijalKolicina WITH(UPDLOCK,HOLDLOCK) WHERE TIPMAG=@t AND MAGID=@s AND TIPMAT='M' AND MATID=@r", conn, tx))
                {
                    stanje.Parameters.AddWithValue("@t", req.SourceType); stanje.Parameters.AddWithValue("@s", req.SourceId); stanje.Parameters.AddWithValue("@r", line.Id);
                    await using (var r = await stanje.ExecuteReaderAsync()) { if (!await r.ReadAsync()) throw new InvalidOperationException($"Materijal {line.Id} nema lager slog."); raw = Convert.ToDecimal(r[0]); ncStanja = Convert.ToDecimal(r[1]); }
                }
                await issuePolicy.CheckAsync(conn, tx, req.SourceType, req.SourceId, line.Naziv, raw, line.Kolicina);
                var nc = ncStanja;
                line.Nc = nc;
                // Rounded with the default midpoint-to-even rule. For example, 3 × 1.235 = 3.705
                // becomes 3.70.
                var vrijednost = Math.Round(line.Kolicina * nc, 2);
                // FC receives the same cost as CIJENA.
                await using (var cmd = new SqlCommand("INSERT KarticaMaterijala(TIPMAG,MAGID,TIPDOK,BRDOK,RBR,TIPMAT,MATID,KOLICINA,CIJENA,VRIJEDNOST,MULT,FC) VALUES(@t,@s,101,@b,@rr,'M',@r,@q,@c,@v,-1,@c)", conn, tx))
                { cmd.Parameters.AddWithValue("@t", req.SourceType); cmd.Parameters.AddWithValue("@s", req.SourceId); cmd.Parameters.AddWithValue("@b", invoiceNumber); cmd.Parameters.AddWithValue("@rr", ++rb); cmd.Parameters.AddWithValue("@r", line.Id); cmd.Parameters.AddWithValue("@q", line.Kolicina); cmd.Parameters.AddWithValue("@c", nc); cmd.Parameters.AddWithValue("@v", vrijednost); await cmd.ExecuteNonQueryAsync(); }
                await using (var cmd = new SqlCommand("UPDATE MaterijalKolicina SET KOLICINA=KOLICINA-@q WHERE TIPMAG=@t AND MAGID=@s AND TIPMAT='M' AND MATID=@r", conn, tx))
                { cmd.Parameters.AddWithValue("@q", line.Kolicina); cmd.Parameters.AddWithValue("@t", req.SourceType); cmd.Parameters.AddWithValue("@s", req.SourceId); cmd.Parameters.AddWithValue("@r", line.Id); await cmd.ExecuteNonQueryAsync(); }
                step = "Pamćenje prodajne cijene fakture materijala";
                // RBR here matches the card row because rb was already incremented. When the
                // invoice carries no VAT, the rate is stored as 0.
                await using (var cmd = new SqlCommand("INSERT dbo.talriNix_MaterijalFakturaStavke(TIPMAG,MAGID,TIPDOK,BRDOK,RBR,MATID,Kolicina,NabavnaCijena,ProdajnaCijenaSaPDV,PDVStopa) VALUES(@t,@s,101,@b,@rr,@m,@q,@nc,@pc,@ps)", conn, tx))
                { cmd.Parameters.AddWithValue("@t", req.SourceType); cmd.Parameters.AddWithValue("@s", req.SourceId); cmd.Parameters.AddWithValue("@b", invoiceNumber); cmd.Parameters.AddWithValue("@rr", rb); cmd.Parameters.AddWithValue("@m", line.Id); cmd.Parameters.AddWithValue("@q", line.Kolicina); cmd.Parameters.AddWithValue("@nc", nc); cmd.Parameters.AddWithValue("@pc", line.CijenaSaPdv); cmd.Parameters.AddWithValue("@ps", req.Pdv ? line.PdvStopa : 0m); await cmd.ExecuteNonQueryAsync(); }
                // Stores the latest sale price per material. If the same material appears on
                // several lines, the last line's price remains.
                await using (var cmd = new SqlCommand("MERGE dbo.talriNix_MaterijalProdajnaCijena AS T USING(SELECT 'M' TIP,@m MATID) S ON T.TIP=S.TIP AND T.MATID=S.MATID WHEN MATCHED THEN UPDATE SET CijenaSaPDV=@p,DatumIzmjene=GETDATE() WHEN NOT MATCHED THEN INSERT(TIP,MATID,CijenaSaPDV) VALUES('M',@m,@p);", conn, tx))
                { cmd.Parameters.AddWithValue("@m", line.Id); cmd.Parameters.AddWithValue("@p", line.CijenaSaPdv); await cmd.ExecuteNonQueryAsync(); }
            }
            }
            // Summed again after the loops have rewritten each line's Nc; the cost and stock
            // postings below use this sum.
            ncTotal = lines.Sum(x => x.NabavnaVrijednost);

            step = "Učitavanje konta i kupca za GK";
            var acc = await LoadProdAccountsAsync(conn, tx);
            var partner = await LoadProdPartnerAsync(conn, tx, req.PartnerId);
            var gk = await NextGkAsync(conn, tx);
            // The journal type is truncated to 5 characters by DbText on insert.
            var prefix = req.SourceKind == "MAT" ? "MATFA" : "GPFAK";
            var opisNaloga = req.SourceKind == "MAT" ? $"Faktura materijala {invoiceNumber} - {partner.Naz}" : $"Faktura GP {invoiceNumber} - {partner.Naz}";
            step = "Kreiranje GK naloga";
            // ODDOK and DODOK both receive the same document reference, truncated to 20
            // characters.
            await using (var cmd = new SqlCommand("INSERT OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL,ODDOK,DODOK,NAPOMENA,SYNC) VALUES(@b,@d,@o,@tn,@r,@r,@n,0)", conn, tx))
            { cmd.Parameters.AddWithValue("@b", gk); cmd.Parameters.AddWithValue("@d", date); cmd.Parameters.AddWithValue("@o", DbText(opisNaloga, 80)); cmd.Parameters.AddWithValue("@tn", DbText(prefix, 5)); cmd.Parameters.AddWithValue("@r", DbText($"{req.SourceType}{req.SourceId}/101-{invoiceNumber}", 20)); cmd.Parameters.AddWithValue("@n", DbText(req.Napomena, 500)); await cmd.ExecuteNonQueryAsync(); }
            step = "Knjiženje stavki u glavnu knjigu";
            // k numbers the journal rows consecutively; a skipped VAT row leaves no gap.
            int k = 0;
            // Debits the customer with the gross total. It uses the partner's own account if set,
            // otherwise required account key 43 when Lok is 3 and key 15 in every other case.
            await InsertGkAnalyticAsync(conn, tx, gk, ++k, date, string.IsNullOrWhiteSpace(partner.Konto) ? RequireAcc(acc, partner.Lok == 3 ? 43 : 15, partner.Lok == 3 ? "INO kupci" : "Kupci") : partner.Konto, "K", req.PartnerId, ukupno, 0, $"101-{invoiceNumber}", partner.Naz);
            var kontoPrihoda = req.SourceKind == "MAT" ? 23 : 10;
            var kontoIzlazPdv = req.SourceKind == "MAT" ? 24 : 12;
            // Credits revenue with osnovica, using account key 23 for MAT and 10 otherwise.
            // Together with the VAT credit below, this offsets the customer debit of ukupno.
            await InsertGkAsync(conn, tx, gk, ++k, date, RequireAcc(acc, kontoPrihoda, req.SourceKind == "MAT" ? "Prihodi od prodaje materijala/proizvoda" : "Prihodi od prodaje"), 0, osnovica, $"101-{invoiceNumber}", "Prihod prodaja");
            // When VAT is zero, no VAT row is written.
            if (pdv != 0) await InsertGkAsync(conn, tx, gk, ++k, date, RequireAcc(acc, kontoIzlazPdv, "Izlazni PDV"), 0, pdv, $"101-{invoiceNumber}", "Izlazni PDV");
            var kontoTrosak = req.SourceKind == "MAT" ? 20 : 18;
            var nazivTrosak = req.SourceKind == "MAT" ? "Trošak/nabavka materijala" : "Trošak prodate robe/GP";
            // RequireAcc receives the account key together with a label for the account it
            // requires.
            var kontoTrosakRaw = RequireAcc(acc, kontoTrosak, nazivTrosak);

            string zaliha;
            if (req.SourceKind == "MAT")
                zaliha = await MaterialAccountingService.WarehouseAccountAsync(conn, tx, req.SourceType, req.SourceId);
            else
                zaliha = await MaterialAccountingService.WarehouseAccountAsync(conn, tx, req.SourceType, req.SourceId);

            // Cost of sale is debited with ncTotal and the stock account is credited with the same
            // ncTotal below, so this pair balances on its own.
            await InsertGkAsync(conn, tx, gk, ++k, date, kontoTrosakRaw, ncTotal, 0m, $"101-{invoiceNumber}", "Nabavna vrijednost prodaje");

            // The stock-reduction row uses analytic type "S" for material sources and SourceType
            // for GP sources, with SourceId as the analytic id in both.
            if (req.SourceKind == "MAT")
                await InsertGkAnalyticAsync(conn, tx, gk, ++k, date, zaliha, "S", req.SourceId, 0m, ncTotal, $"101-{invoiceNumber}", "Smanjenje zalihe");
            else
                await InsertGkAnalyticAsync(conn, tx, gk, ++k, date, zaliha, req.SourceType, req.SourceId, 0m, ncTotal, $"101-{invoiceNumber}", "Smanjenje zalihe");

            step = "Upis fakture u KIF";
            // The invoice register receives the same base, VAT and gross totals that were posted
            // to the ledger.
            await WriteProductionKifAsync(conn, tx, req, invoiceNumber, osnovica, pdv, ukupno);
            step = "Označavanje fakture kao knjižene";
            // The posted flag and journal number go to both GP headers, or to the single material
            // header.
            if (req.SourceKind == "GP")
            {
                await using (var cmd = new SqlCommand("UPDATE RobaDokument SET KNJIZENO=1,BRNALDOK=@g WHERE TIPOBJ=@t AND SIFOBJ=@s AND TIPDOK=101 AND BRDOK=@b", conn, tx))
                { cmd.Parameters.AddWithValue("@g", gk); cmd.Parameters.AddWithValue("@t", req.SourceType); cmd.Parameters.AddWithValue("@s", req.SourceId); cmd.Parameters.AddWithValue("@b", invoiceNumber); await cmd.ExecuteNonQueryAsync(); }
                await using (var cmd = new SqlCommand("UPDATE KPDokument SET KNJIZENO=1,BRNALDOK=@g WHERE TIPMAG=@t AND MAGID=@s AND BRDOK=@b", conn, tx))
                { cmd.Parameters.AddWithValue("@g", gk); cmd.Parameters.AddWithValue("@t", req.SourceType); cmd.Parameters.AddWithValue("@s", req.SourceId); cmd.Parameters.AddWithValue("@b", invoiceNumber); await cmd.ExecuteNonQueryAsync(); }
            }
            else
            {
                await using (var cmd = new SqlCommand("UPDATE DokumentMaterijal SET KNJIZENO=1,BRNALDOK=@g WHERE TIPMAG=@t AND MAGID=@s AND TIPDOK=101 AND BRDOK=@b", conn, tx))
                { cmd.Parameters.AddWithValue("@g", gk); cmd.Parameters.AddWithValue("@t", req.SourceType); cmd.Parameters.AddWithValue("@s", req.SourceId); cmd.Parameters.AddWithValue("@b", invoiceNumber); await cmd.ExecuteNonQueryAsync(); }
            }
            // Closes the snapshot with the kind "GPFA" or "MATFA" and the journal number.
            await ProductionPostingJournal.CompleteAsync(conn, tx, snapshot, req.SourceKind + "FA", null, date, gk);
            // Checked before the commit, so an unbalanced journal causes a rollback of everything
            // written.
            await JournalBalanceGuard.AssertBalancedAsync(conn, tx, gk);
            await tx.CommitAsync();
            // From here on a failure no longer rolls back; the invoice stays saved and posted.
            snapshotCommitted = true;

            // No transaction is passed because tx has already committed.
            var firma = await LoadCompanyAsync(conn, null);

            // Built after posting, so prices and costs reflect the stock values written back onto
            // the lines. NabavnaCijena carries the line's NabavnaVrijednost.
            var invoiceModel = new GpInvoice
            {
                BrDok = invoiceNumber,
                Datum = date,
                TipObjGp = req.SourceType,
                SifObjGp = req.SourceId,
                NazivSkladista = $"{req.SourceType}/{req.SourceId}",
                KupacSifra = req.PartnerId,
                KupacNaziv = partner.Naz,
                KupacAdresa = partner.Naz5,
                KupacJib = partner.Pdv,
                VrstaIzvora = req.SourceKind,
                NacinPlacanja = req.NacinPlacanja,
                RokPlacanja = req.RokPlacanja,
                Napomena = req.Napomena,
                BrNalGk = gk,
                FirmaNaziv = firma.Naz,
                FirmaAdresa = firma.Adr,
                FirmaMjesto = firma.Mjesto,
                FirmaIdBroj = firma.Kupac,
                Stavke = lines.Select(x => new GpInvoiceLine
                {
                    SifRob = x.Id,
                    Naziv = x.Naziv ?? "", Kolicina = x.Kolicina, Rabat = x.Rabat,
                    Mpc = x.Mpc, Stopa = x.PdvStopa, NabavnaCijena = x.NabavnaVrijednost
                }).ToList()
            };

            var fisk = "";
            // Fiscalization runs only on request; otherwise FiskalniBroj stays an empty string.
            if (req.Fiskalizuj)
            {
                fisk = await FiscalizeProductionInvoiceAsync(req, invoiceNumber, invoiceModel);
            }
            invoiceModel.FiskalniBroj = fisk;

            var result = new ProductionFlowResult
            {
                Action="FAKTURA",
                DocumentNumber=invoiceNumber,
                JournalNumber=gk,
                FiscalNumber=fisk,
                Invoice=invoiceModel
            };
            return result;
        }
        catch (Exception failure)
        {
            // The rollback runs only for failures before the commit; after the commit the
            // transaction is already complete.
            if (!snapshotCommitted)
                await tx.RollbackAsync();
            // The original exception is kept as the inner exception. Before the commit, the
            // message names the step that failed. After the commit, it states that the invoice is
            // saved and posted and that only the failed follow-up action should be repeated.
            throw new InvalidOperationException(snapshotCommitted
                ? "Faktura je SNIMLJENA I KNJIŽENA. Naknadna štampa/fiskalizacija nije završena; ne kreiraj novu fakturu. Otvori arhivu i ponovi samo neuspjelu radnju.\n" + failure.Message
                : $"Faktura nije snimljena. Korak: {step}.\n{failure.Message}", failure);
        }
    }
}
