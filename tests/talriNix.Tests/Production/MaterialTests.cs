/*
 * Exercises the material warehouse services that the material windows call, Materials, Accounting
 * and Production, against the test database. Tests create warehouses and materials, then move
 * stock through receipts, issues, transfers, inventory counts, import costs and material invoices.
 * They check stock and average price, document flags, reports and the journal totals read with
 * Number. Most expected figures are quantity times average cost, plus 17% VAT where a KUF or KIF
 * side is posted.
 */
using talriNix.Models;
using talriNix.Services;
using talriNix.Tests.Common;
using Xunit;

namespace talriNix.Tests.Production;

/// <summary>The jobs of the material warehouse (MaterialWindow and its dialogs), through the services the windows call.</summary>
[Collection(DatabaseCollection.Name)]
public class MaterialTests : MaterialData
{
    public MaterialTests(DatabaseFixture db) : base(db) { }

    [Fact]
    public async Task A_material_is_created_and_edited_in_the_master_file()
    {
        // MaterialWindow › Novi materijal / Izmijeni materijal → MaterialItemEditWindow → SaveMaterialMasterAsync
        var wh = await WarehouseAsync();
        var m = await MaterialAsync("Brašno", 1.2m);
        // Saving a new material assigns it a positive Sifra, which the renamed name below embeds.
        Assert.True(m.Sifra > 0);
        m.Naziv = "Brašno T-500 " + m.Sifra; m.MinKolicina = 50;
        // The edit is saved through the same master-file call the edit window uses.
        await Materials.SaveMaterialMasterAsync(m, 1, 0, false);

        // The warehouse stock row reflects the master file's new name and minimum while the stock
        // stays 0.
        var item = await StockAsync(wh, m);
        Assert.Equal("Brašno T-500 " + m.Sifra, item.Naziv);
        Assert.Equal(50m, item.MinKolicina);
        Assert.Equal(0m, item.Stanje);
    }

    [Fact]
    public async Task A_receipt_moves_stock_and_card_and_its_posting_makes_a_balanced_journal_and_a_KUF_row()
    {
        // MaterialWindow › SNIMI DOKUMENT → CreateDocumentAsync; › KNJIŽI → MaterialAccountingService.PostAsync
        var wh = await WarehouseAsync();
        var m = await MaterialAsync("Šećer");
        // Two receipts of 10 at prices 2 and 3 give a stock of 20 at an average of (20 + 30) / 20
        // = 2.5.
        await ReceiveAsync(wh, m, 10m, 2m, Day(3, 2));
        var br = await ReceiveAsync(wh, m, 10m, 3m, Day(3, 3));

        var item = await StockAsync(wh, m);
        Assert.Equal(20m, item.Stanje);
        Assert.Equal(2.5m, item.Cijena);

        var doc = await DocumentAsync(wh, 1, br);
        // Only the second receipt is posted: 10 × 3 = 30 net plus 17% VAT 5.10 gives 35.10 on each
        // side.
        var gk = await Accounting.PostAsync(doc);

        Assert.Equal(35.10m, Number("SELECT SUM(duguje) FROM dbo.GlavnaKnjiga WHERE brnal=@g", ("@g", gk)));
        Assert.Equal(35.10m, Number("SELECT SUM(potrazuje) FROM dbo.GlavnaKnjiga WHERE brnal=@g", ("@g", gk)));
        // The net 30 is debited to stock account 1010 with the warehouse as analytics.
        Assert.Equal(30m, Number("SELECT SUM(duguje) FROM dbo.GlavnaKnjiga WHERE brnal=@g AND RTRIM(konto)='1010' AND analitika=@m", ("@g", gk), ("@m", wh.Sifra)));
        var posted = await DocumentAsync(wh, 1, br);
        Assert.True(posted.Knjizeno);
        Assert.Equal(gk, posted.BrNalDok);
        Assert.True(await Accounting.HasKufAsync(posted));
        // Posting an already posted document throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Accounting.PostAsync(posted));

        // The card for the whole year has one row per receipt; the second row's Ulaz comes back as
        // formatted text, not a number.
        var card = await Materials.GetCardReportAsync(wh.Tip, wh.Sifra, m.Sifra, Day(1, 1), Day(12, 31));
        Assert.Equal(2, card.Rows.Count);
        Assert.Equal("10,000", card.Rows[1]["Ulaz"]);
        // › STORNO → CreateStornoDocumentAsync, then PostAsync of the storno (its VAT is negative)
        var storno = await Accounting.PostAsync(await Materials.CreateStornoDocumentAsync(posted));
        // The storno journal again balances at 35.10, and its rows with analytics type '-' net
        // −5.10, the reversed VAT.
        Assert.Equal((35.10m, 35.10m, -5.10m), (Number("SELECT SUM(duguje) FROM dbo.GlavnaKnjiga WHERE brnal=@g", ("@g", storno)), Number("SELECT SUM(potrazuje) FROM dbo.GlavnaKnjiga WHERE brnal=@g", ("@g", storno)), Number("SELECT SUM(duguje-potrazuje) FROM dbo.GlavnaKnjiga WHERE brnal=@g AND TipAnalitike='-'", ("@g", storno))));
    }

    [Fact]
    public async Task An_issue_beyond_the_stock_is_refused_by_the_block_rule_and_asks_under_the_warn_rule()
    {
        // MaterialWindow › SNIMI DOKUMENT (izlaz 51) → CreateDocumentAsync → InventoryIssuePolicy (CompanyInventorySettings STANJE 2 = zabrana, 1 = upozorenje)
        var wh = await WarehouseAsync();
        var m = await MaterialAsync("Kvasac");
        await ReceiveAsync(wh, m, 5m, 4m, Day(4, 1));
        // The issue of 8 exceeds the 5 on stock.
        var issue = Draft(51, wh.Tip, wh.Sifra, Day(4, 2), Line(m, 8m, 0m));

        // Under the warehouse's setting before the change, the issue is refused even though the
        // callback agrees.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Materials.CreateDocumentAsync(issue, _ => true));
        using (var cn = Db.Open(Db.BusinessDatabase))
        {
            await talriNix.Shared.Inventory.CompanyInventorySettings.EnsureAsync(cn);
            // Stock mode 1 is set for this warehouse only.
            await talriNix.Shared.Inventory.CompanyInventorySettings.SaveStockModeAsync(cn, null, wh.Tip, wh.Sifra, 1);
        }
        // Under mode 1 the callback's answer decides; false refuses the issue and the stock stays
        // 5.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Materials.CreateDocumentAsync(issue, _ => false));
        Assert.Equal(5m, (await StockAsync(wh, m)).Stanje);

        var br = await Materials.CreateDocumentAsync(issue, _ => true);
        // With the callback agreeing, the issue is saved and the stock goes negative: 5 − 8 = −3.
        Assert.Equal(-3m, (await StockAsync(wh, m)).Stanje);
        var line = Assert.Single(await Materials.GetDocumentLinesAsync(await DocumentAsync(wh, 51, br)));
        // The issue line is priced at the average cost of 4 and carries multiplier −1.
        Assert.Equal((4m, -1), (line.Cijena, line.Mult));
    }

    [Fact]
    public async Task A_transfer_between_material_warehouses_moves_stock_at_average_cost_and_posts_one_journal()
    {
        // MaterialWindow › Prenosi materijala › PRENESI → ProductionService.ExecuteProductionFlowAsync (MAT → S)
        var from = await WarehouseAsync();
        var to = await WarehouseAsync();
        var m = await MaterialAsync("Ulje");
        await ReceiveAsync(from, m, 10m, 6m, Day(5, 1));
        var stock = await StockAsync(from, m);
        var req = new ProductionFlowRequest
        {
            SourceKind = "MAT", SourceType = from.Tip, SourceId = from.Sifra, Action = to.Tip, DestinationType = to.Tip, DestinationId = to.Sifra, Datum = Day(5, 2),
            Lines = [new ProductionFlowLine { Odabrano = true, Id = m.Sifra, Naziv = m.Naziv, Stanje = stock.Stanje, Kolicina = 4m, Nc = stock.Cijena }]
        };
        // The callback answering false is passed for a transfer that stays within stock.
        var result = await Production.ExecuteProductionFlowAsync(req, _ => false);

        Assert.Equal(6m, (await StockAsync(from, m)).Stanje);
        var moved = await StockAsync(to, m);
        // 4 of the 10 move; the destination receives them at the source's average cost of 6.
        Assert.Equal((4m, 6m), (moved.Stanje, moved.Cijena));
        var outDoc = await DocumentAsync(from, 51, result.DocumentNumber);
        Assert.True(outDoc.IsTransfer && outDoc.Knjizeno);
        // The outgoing transfer (51) and the destination receipt (1) share one journal.
        Assert.Equal(result.JournalNumber, (await DocumentAsync(to, 1, result.DestinationDocumentNumber!.Value)).BrNalDok);
        // The journal balances at 4 × 6 = 24.
        Assert.Equal(24m, Number("SELECT SUM(duguje) FROM dbo.GlavnaKnjiga WHERE brnal=@g", ("@g", result.JournalNumber!)));
        Assert.Equal(24m, Number("SELECT SUM(potrazuje) FROM dbo.GlavnaKnjiga WHERE brnal=@g", ("@g", result.JournalNumber!)));

        // Prenosi materijala › Poništi → ProductionReversalDialog → ReverseProductionAsync; › Ponovo knjiži → RepostProductionAsync
        var journal = await Production.ResolveProductionPostingAsync(null, "MAT", from.Tip, from.Sifra, 51, result.DocumentNumber, result.JournalNumber);
        await Production.ReverseProductionAsync(journal, false, Day(5, 2), "Pogrešno skladište", "");
        // After reversal both the current stock and the stock at the end of May return to 10 at
        // the source and 0 at the destination.
        Assert.Equal((10m, 10m, 0m, 0m), ((await StockAsync(from, m)).Stanje, await OnDateAsync(from, m, Day(5, 31)), (await StockAsync(to, m)).Stanje, await OnDateAsync(to, m, Day(5, 31))));
        // Reposting the same posting applies the transfer again, back to 6 and 4.
        await Production.RepostProductionAsync(journal);
        Assert.Equal((6m, 6m, 4m, 4m), ((await StockAsync(from, m)).Stanje, await OnDateAsync(from, m, Day(5, 31)), (await StockAsync(to, m)).Stanje, await OnDateAsync(to, m, Day(5, 31))));
    }

    [Fact]
    public async Task An_inventory_count_books_its_surplus_and_shortage_and_reports_the_differences()
    {
        // MaterialWindow › Popis › KNJIŽI RAZLIKE → PostInventoryDifferencesAsync; Izvještaji › Inventurne razlike
        var wh = await WarehouseAsync();
        var a = await MaterialAsync("Sol");
        var b = await MaterialAsync("Papar");
        await ReceiveAsync(wh, a, 10m, 1m, Day(6, 1));
        await ReceiveAsync(wh, b, 10m, 2m, Day(6, 1));
        var count = await Materials.GetInventoryAsync(wh.Tip, wh.Sifra);
        count.Single(x => x.MatId == a.Sifra).Popisano = 12m;
        // A is counted at 12 against 10 on stock, a surplus of 2; B at 7 against 10, a shortage of
        // 3.
        count.Single(x => x.MatId == b.Sifra).Popisano = 7m;
        await Materials.PostInventoryDifferencesAsync(wh.Tip, wh.Sifra, count, Day(6, 30));

        Assert.Equal(12m, (await StockAsync(wh, a)).Stanje);
        Assert.Equal(7m, (await StockAsync(wh, b)).Stanje);
        var docs = await Materials.GetDocumentsAsync(wh.Tip, wh.Sifra, Day(6, 30), Day(6, 30));
        // Booking the differences creates one surplus document (3) and one other document (53) on
        // the count date.
        Assert.Equal([3, 53], docs.Select(x => x.TipDok).Order());
        var report = await Materials.GetInventoryDifferencesReportAsync(wh.Tip, wh.Sifra, Day(6, 1), Day(6, 30));
        var rows = report.Rows.Cast<System.Data.DataRow>().ToDictionary(r => (int)r["Šifra"], r => ((decimal)r["Razlika"], (decimal)r["Vrijednost razlike"]));
        Assert.Equal((2m, 2m), rows[a.Sifra]);
        // Values are the difference times average cost: 2 × 1 = 2 for A and −3 × 2 = −6 for B.
        Assert.Equal((-3m, -6m), rows[b.Sifra]);
    }

    [Fact]
    public async Task Opening_balance_surplus_and_value_correction_of_a_warehouse_without_own_account_change_the_stock_account()
    {
        // MaterialWindow › SNIMI DOKUMENT (0 početno stanje, 3 višak, 4 ispravka vrijednosti) › KNJIŽI → MaterialAccountingService.PostAsync;
        // the warehouse has no KONTO in Komitenti, so its stock account is the automatic one (šifra 20, 1010)
        var wh = await WarehouseAsync();
        var m = await MaterialAsync("Kukuruz");
        // A null callback is passed, since none of these documents takes stock out.
        var opening = await Materials.CreateDocumentAsync(Draft(0, wh.Tip, wh.Sifra, Day(1, 2), Line(m, 10m, 2m)), null);
        var surplus = await Materials.CreateDocumentAsync(Draft(3, wh.Tip, wh.Sifra, Day(1, 3), Line(m, 5m, 2m)), null);
        // The correction has quantity 0 and price 3, so it changes only the value of the 15 units
        // on hand.
        var correction = await Materials.CreateDocumentAsync(Draft(4, wh.Tip, wh.Sifra, Day(1, 4), Line(m, 0m, 3m)), null);

        decimal StockChange(int gk) => Number("SELECT SUM(duguje-potrazuje) FROM dbo.GlavnaKnjiga WHERE brnal=@g AND RTRIM(konto)='1010'", ("@g", gk));
        // Opening 10 × 2 = 20, surplus 5 × 2 = 10, and the correction 15 × (3 − 2) = 15 each land
        // on 1010.
        Assert.Equal(20m, StockChange(await Accounting.PostAsync(await DocumentAsync(wh, 0, opening))));
        Assert.Equal(10m, StockChange(await Accounting.PostAsync(await DocumentAsync(wh, 3, surplus))));
        Assert.Equal(15m, StockChange(await Accounting.PostAsync(await DocumentAsync(wh, 4, correction))));
    }

    [Fact]
    public async Task Import_costs_are_spread_onto_the_receipt_by_invoice_value()
    {
        // MaterialWindow › Troškovi uvoza → MaterialImportCostsWindow → CreateDocumentAsync (IsImport)
        var wh = await WarehouseAsync();
        var a = await MaterialAsync("Kakao");
        var b = await MaterialAsync("Vanilija");
        // Invoice value 10 × 4 + 5 × 12 = 100, split 40 / 60.
        var d = Draft(1, wh.Tip, wh.Sifra, Day(7, 1), Line(a, 10m, 4m), Line(b, 5m, 12m));
        d.TipKom = "K"; d.KomitId = Partner(); d.PozivNaBroj = "INO-" + NextId(); d.IsImport = true;
        // Only the cost's base of 20 is spread, not its VAT.
        d.ImportCosts = [new MaterialImportCostLine { Rbr = 1, Vrsta = "Carina JCI", BrojDok = "JCI-1", Datum = Day(7, 1), KomitId = Partner(), Osnovica = 20m, Pdv = 17m }];
        var br = await Materials.CreateDocumentAsync(d, null);

        // A gets 40 / 100 × 20 = 8, giving (40 + 8) / 10 = 4.8; B gets 12, giving (60 + 12) / 5 =
        // 14.4.
        Assert.Equal(4.8m, (await StockAsync(wh, a)).Cijena);
        Assert.Equal(14.4m, (await StockAsync(wh, b)).Cijena);
        var import = await Materials.GetImportInfoAsync(await DocumentAsync(wh, 1, br));
        Assert.Equal(100m, import!.FakturnaVrijednost);
        Assert.Equal(20m, Assert.Single(import.Troskovi).Osnovica);
        // › Izmijeni dokument → UpdateDocumentAsync, saved twice with the same draft: the costs are spread once, not onto the last spread
        for (int i = 0; i < 2; i++) await Materials.UpdateDocumentAsync(await DocumentAsync(wh, 1, br), d, null);
        // Re-saving the same draft twice leaves the prices at 4.8 and 14.4.
        Assert.Equal((4.8m, 14.4m), ((await StockAsync(wh, a)).Cijena, (await StockAsync(wh, b)).Cijena));
    }

    [Fact]
    public async Task Stock_reports_show_the_stock_on_a_day_and_what_is_below_its_minimum()
    {
        // MaterialWindow › Izvještaji → GetStockReportAsync, GetStockOnDateReportAsync, GetTurnoverReportAsync
        var wh = await WarehouseAsync();
        var m = await MaterialAsync("Mlijeko");
        m.MinKolicina = 20m;
        // Sets the minimum to 20 before any stock arrives.
        await Materials.SaveMaterialMasterAsync(m, 1, 0, false);
        await ReceiveAsync(wh, m, 8m, 1.5m, Day(8, 10));

        var stock = (await Materials.GetStockReportAsync(wh.Tip, wh.Sifra)).Rows.Cast<System.Data.DataRow>().Single(r => (int)r["Šifra"] == m.Sifra);
        // Stock of 8 is below the minimum of 20; its value is 8 × 1.5 = 12.
        Assert.Equal(("ISPOD MIN.", 12m), ((string)stock["Status"], (decimal)stock["Vrijednost"]));
        // The material does not appear on the stock report for the day before its receipt.
        Assert.DoesNotContain((await Materials.GetStockOnDateReportAsync(wh.Tip, wh.Sifra, Day(8, 9))).Rows.Cast<System.Data.DataRow>(), r => (int)r["Šifra"] == m.Sifra);
        var turnover = (await Materials.GetTurnoverReportAsync(wh.Tip, wh.Sifra, Day(8, 1), Day(8, 31))).Rows.Cast<System.Data.DataRow>().Single(r => (int)r["Šifra"] == m.Sifra);
        // August's turnover runs from 0 through a receipt of 8 to 8.
        Assert.Equal((0m, 8m, 8m), ((decimal)turnover["Početno"], (decimal)turnover["Ulaz"], (decimal)turnover["Završno"]));
    }

    [Fact]
    public async Task A_material_invoice_sells_from_stock_at_average_cost_with_journal_and_KIF()
    {
        // MaterialWindow › Fakture materijala › KREIRAJ FAKTURU → ExecuteProductionFlowAsync (MAT, FAKTURA); Arhiva faktura
        var wh = await WarehouseAsync();
        var m = await MaterialAsync("Lim");
        await ReceiveAsync(wh, m, 10m, 5m, Day(11, 1));
        var customer = Customer();
        var result = await Production.ExecuteProductionFlowAsync(new ProductionFlowRequest
        {
            SourceKind = "MAT", SourceType = wh.Tip, SourceId = wh.Sifra, Action = "FAKTURA", PartnerId = customer, Datum = Day(11, 2), RokPlacanja = 15, NacinPlacanja = "Virman", Pdv = true,
            Lines = [new ProductionFlowLine { Odabrano = true, Id = m.Sifra, Naziv = m.Naziv, Kolicina = 2m, Nc = 5m, CijenaSaPdv = 11.7m }]
        }, _ => false);

        // Selling 2 of 10 leaves 8.
        Assert.Equal(8m, (await StockAsync(wh, m)).Stanje);
        // The invoice total is 2 × 11.7 = 23.4 gross.
        Assert.Equal(23.4m, result.Invoice!.Ukupno);
        // The warehouse's analytics is credited at cost, 2 × 5 = 10, not at the sale price.
        Assert.Equal(10m, Number("SELECT SUM(potrazuje) FROM dbo.GlavnaKnjiga WHERE brnal=@g AND TipAnalitike='S' AND analitika=@s", ("@g", result.JournalNumber!), ("@s", wh.Sifra)));
        var archived = Assert.Single(await Production.GetMaterialInvoiceArchiveAsync(wh.Tip, wh.Sifra, Day(11, 1), Day(11, 30)));
        Assert.Equal((result.DocumentNumber, true, true, 23.4m), (archived.BrDok, archived.Knjizeno, archived.U_Kif, archived.Ukupno));
        // The invoice is stored as document type 101 with IsInvoice set.
        Assert.True((await DocumentAsync(wh, 101, result.DocumentNumber)).IsInvoice);
    }

    [Fact]
    public async Task The_phone_receiver_of_the_AI_material_input_answers_at_the_address_shown_for_the_phone_and_only_there()
    {
        // MaterialWindow › Mobilni AI ulaz → AiMaterialWindow.StartMobile → PokreniSaAutomatskimPodesavanjem; › 📱 Mobilni shows the phone
        // DajAdresuZaTelefon() with adresa + "/api/status" and adresa + "/api/dokument"
        var port = MobilniPrijem.SlobodanPort();
        using var server = new MobilniAiMaterijalServer();
        // PokreniSaAutomatskimPodesavanjem reports success as its result, with ZadnjaGreska as the
        // failure message.
        Assert.True(server.PokreniSaAutomatskimPodesavanjem(port), server.ZadnjaGreska);
        await MobilniPrijem.OdgovaraSamoPodAdresomAsync(port, server.DajAdresuZaTelefon());
    }

    [Fact]
    public async Task A_new_warehouse_keeps_the_account_chosen_for_it()
    {
        // MaterialWindow › Novo skladište → ProductionWarehouseEditWindow: naziv, Konto from AccountSearchWindow, Sačuvaj → CreateWarehouseAsync;
        // Uredi skladište shows it again (GetWarehouseAccountAsync)
        var wh = await Production.CreateWarehouseAsync("S", "Skladište " + NextId(), "1010");

        // The account given at creation is returned for the new warehouse.
        Assert.Equal("1010", await Production.GetWarehouseAccountAsync(wh.Tip, wh.Sifra));
    }
}
