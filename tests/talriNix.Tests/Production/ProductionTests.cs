/*
 * Builds a small bakery plant in the shared test database and drives the production service
 * through its jobs: setting up units and recipes, running work orders, invoicing and transferring
 * finished goods (GP), reversing postings, reporting, pricing and checking rights. The private
 * helpers layer on one another: PlantAsync creates warehouses, stock and a two-material recipe,
 * ProducedAsync closes a work order on it, and InvoicedAsync sells part of that output. The tests
 * then check stock rows, journal balances and report rows straight in SQL. Each plant gets fresh
 * warehouses and materials, so tests sharing the database don't see each other's stock.
 */
using talriNix.Models;
using talriNix.Services;
using talriNix.Shared.Security;
using talriNix.Tests.Common;
using Xunit;

namespace talriNix.Tests.Production;

/// <summary>The jobs of production (ProductionWindow and its dialogs), through ProductionService and ProductionPostingJournal.</summary>
[Collection(DatabaseCollection.Name)]
public class ProductionTests : MaterialData
{
    /// <summary>
    /// The fixture goes to MaterialData, which supplies the helpers used here (WarehouseAsync,
    /// MaterialAsync, ReceiveAsync, Day, Number, Scalar, NextId and the Production and Materials
    /// services).
    /// </summary>
    public ProductionTests(DatabaseFixture db) : base(db) { }

    /// <summary>A production unit with its own material and GP warehouses and a recipe of two materials for one GP, as ProductionWindow sets them up.</summary>
    async Task<(ProductionUnit Unit, ProductionRecipe Recipe, MaterialItem Flour, MaterialItem Yeast, ProductionWarehouseItem Mat)> PlantAsync()
    {
        // Has to run before any document is posted, because the partner check of production reads
        // dbo.KomitentiVozila; the SQL behind it is idempotent, so calling it on every plant is
        // harmless.
        LegacyPartnerVehicles();
        var mat = await WarehouseAsync("S");
        var gp = await WarehouseAsync("G");
        var shop = await WarehouseAsync("P");
        // The modulo keeps the numeric part of the unit code below 1000, while the name takes a
        // full NextId so it stays distinct.
        var unit = new ProductionUnit { Sifra = "P" + NextId() % 1000, Naziv = "Pekara " + NextId(), TipRadneJedinice = "P", SifRadneJedinice = shop.Sifra, TipMagMaterijal = "S", MagIdMaterijal = mat.Sifra, TipObjGp = "G", SifObjGp = gp.Sifra };
        unit.JedinicaId = await Production.SaveUnitAsync(unit);
        var flour = await MaterialAsync("Brašno");
        var yeast = await MaterialAsync("Kvasac");
        // Flour arrives at 1 KM and yeast at 4 KM; these receipt prices are what the actual cost
        // of 13.4 in the work-order test is built from.
        await ReceiveAsync(mat, flour, 100m, 1m, Day(9, 1));
        await ReceiveAsync(mat, yeast, 10m, 4m, Day(9, 1));
        // The last argument, 2, is the net sales price of the new GP item; with the 17 % VAT
        // tariff it becomes the gross 2.34 that the invoice and shop-transfer tests expect.
        var product = await Production.CreateGpItemAsync("Hljeb " + NextId(), "KOM", "", 0, 2m);
        var recipe = new ProductionRecipe
        {
            SifRobGp = await Production.NextCompositeCodeAsync(), SifProizv = product.SifRob, NazivGp = product.Naziv, Jmj = "KOM", Kolicina = 1m, Cijena = 2m,
            Stavke = [new() { TipMat = "M", MatId = flour.Sifra, Normativ = 0.5m }, new() { TipMat = "M", MatId = yeast.Sifra, Normativ = 0.025m, Kalo = 20m }]
        };
        // The recipe has two codes: SifRobGp is the composite code that flow lines are matched on
        // (line.Id), while SifProizv is the product's goods code under which stock rows in
        // dbo.RobaKolicina are kept.
        recipe.ReceptId = await Production.SaveRecipeAsync(recipe);
        return (unit, recipe, flour, yeast, mat);
    }

    /// <summary>A plant whose closed work order has put <paramref name="qty"/> pieces of its GP on the GP warehouse.</summary>
    async Task<(ProductionUnit Unit, ProductionRecipe Recipe)> ProducedAsync(decimal qty)
    {
        // The work order is dated 10 Oct, after the materials received on 1 Sep, so material stock
        // is there when the order is closed.
        var (unit, recipe, _, _, _) = await PlantAsync();
        var id = await Production.CreateOrderAsync(unit.JedinicaId, Day(10, 1), "", [new ProductionOrderRecipeChoice { Odabrano = true, ReceptId = recipe.ReceptId, Kolicina = qty }]);
        // LockOrderAsync is given the order as it is read back from GetOrdersAsync, not just the
        // id, which is why the fresh order is looked up first.
        await Production.LockOrderAsync((await Production.GetOrdersAsync()).Single(x => x.NalogId == id), _ => false);
        return (unit, recipe);
    }

    /// <summary>An invoice of 4 pieces of produced GP at 2.34 KM with VAT (ProductionFlowWindow › KREIRAJ).</summary>
    async Task<(ProductionUnit Unit, ProductionRecipe Recipe, int Customer, ProductionFlowResult Result)> InvoicedAsync()
    {
        var (unit, recipe) = await ProducedAsync(10m);
        // Only the GP warehouse of this unit is read, and the single line for this recipe must
        // show the 10 pieces ProducedAsync put there before anything is sold.
        var line = (await Production.GetGpFlowLinesWithNcAsync("G", unit.SifObjGp)).Single(x => x.Id == recipe.SifRobGp);
        Assert.Equal(10m, line.Stanje);
        // Selling 4 at 2.34 gross makes the invoice total 4 × 2.34 = 9.36, which the invoice and
        // storno tests check against the customer's journal side.
        line.Odabrano = true; line.Kolicina = 4m; line.CijenaSaPdv = 2.34m;
        var customer = Customer();
        var result = await Production.ExecuteProductionFlowAsync(new ProductionFlowRequest
        {
            SourceKind = "GP", SourceType = "G", SourceId = unit.SifObjGp, Action = "FAKTURA", PartnerId = customer, Datum = Day(10, 2), RokPlacanja = 15, NacinPlacanja = "Virman", Pdv = true, Lines = [line]
        }, _ => false);
        return (unit, recipe, customer, result);
    }

    /// <summary>
    /// Reads the quantity by SifProizv rather than SifRobGp, because that is the key stock rows are
    /// kept under; every caller passes the GP's site type and code.
    /// </summary>
    decimal GpStock(string tip, int site, ProductionRecipe recipe) => Number("SELECT KOLICINA FROM dbo.RobaKolicina WHERE TIPOBJ=@t AND SIFOBJ=@s AND SIFROB=@r", ("@t", tip), ("@s", site), ("@r", recipe.SifProizv!));

    /// <summary>dbo.KomitentiVozila (vozilo 0 of each partner) is a legacy table the company script does not make; the document partner check of production needs it.</summary>
    void LegacyPartnerVehicles() => Scalar("""
IF OBJECT_ID('dbo.KomitentiVozila','U') IS NULL CREATE TABLE dbo.KomitentiVozila(TIPKOM char(1) NOT NULL,SIFKOM int NOT NULL,SIFRA int NOT NULL,TIP char(1) NULL,REGOZNAKA nvarchar(30) NULL,MARKA nvarchar(80) NULL,OPIS nvarchar(200) NULL,SYNC tinyint NULL,CONSTRAINT PK_KomitentiVozila PRIMARY KEY(TIPKOM,SIFKOM,SIFRA));
IF COL_LENGTH('dbo.KomitentiVozila','SYNC') IS NULL ALTER TABLE dbo.KomitentiVozila ADD SYNC tinyint NULL;
""");

    /// <summary>
    /// A unit turned inactive drops out of the default GetUnitsAsync list but still comes back,
    /// with its warehouses, when GetUnitsAsync(false) is asked.
    /// </summary>
    [Fact]
    public async Task A_production_unit_and_the_production_settings_are_saved()
    {
        // ProductionWindow › Jedinice › Nova → ProductionUnitEditWindow → SaveUnitAsync; Podešavanja › Sačuvaj → SaveSettingsAsync
        var mat = await WarehouseAsync("S");
        var gp = await WarehouseAsync("G");
        var unit = new ProductionUnit { Sifra = "J1", Naziv = "Jedinica " + NextId(), TipMagMaterijal = "S", MagIdMaterijal = mat.Sifra, TipObjGp = "G", SifObjGp = gp.Sifra };
        unit.JedinicaId = await Production.SaveUnitAsync(unit);
        unit.Aktivan = false;
        await Production.SaveUnitAsync(unit);
        Assert.DoesNotContain(await Production.GetUnitsAsync(), x => x.JedinicaId == unit.JedinicaId);
        Assert.Equal((mat.Sifra, gp.Sifra), (await Production.GetUnitsAsync(false)).Where(x => x.JedinicaId == unit.JedinicaId).Select(x => (x.MagIdMaterijal, x.SifObjGp)).Single());

        // The settings are one shared record, so this read-change-save is checked by reading back
        // exactly the three fields it set.
        var settings = await Production.GetSettingsAsync();
        settings.MagIdMaterijal = mat.Sifra; settings.SifObjGp = gp.Sifra; settings.KontoWip = "1100";
        await Production.SaveSettingsAsync(settings);
        var saved = await Production.GetSettingsAsync();
        Assert.Equal((mat.Sifra, gp.Sifra, "1100"), (saved.MagIdMaterijal, saved.SifObjGp, saved.KontoWip));
    }

    /// <summary>
    /// OrderBy on a bool puts flour (false) before yeast (true), which makes the expected sequence
    /// order-stable whatever order the rows come back in.
    /// </summary>
    [Fact]
    public async Task A_recipe_keeps_its_materials_with_their_norms_and_losses()
    {
        // ProductionWindow › Sastavnice › Nova → ProductionRecipeEditWindow → SaveRecipeAsync; GetRecipesAsync
        var (_, recipe, flour, yeast, _) = await PlantAsync();
        var saved = (await Production.GetRecipesAsync()).Single(x => x.ReceptId == recipe.ReceptId);
        Assert.Equal(recipe.SifProizv, saved.SifProizv);
        Assert.Equal([(flour.Sifra, 0.5m, 0m), (yeast.Sifra, 0.025m, 20m)], saved.Stavke.OrderBy(x => x.MatId == yeast.Sifra).Select(x => (x.MatId, x.Normativ, x.Kalo)));
    }

    [Fact]
    public async Task A_work_order_is_opened_closed_and_posted_and_its_reversal_restores_the_stock()
    {
        // ProductionWindow › Radni nalozi › Novi → CreateOrderAsync; Stvarne količine → SaveOrderActualsAsync;
        // Zatvori i knjiži → LockOrderAsync; Rasknjiži → ProductionReversalDialog → ReverseProductionAsync
        var (unit, recipe, flour, yeast, mat) = await PlantAsync();
        // Planned quantities come from the norms: flour 20 × 0.5 = 10; yeast 20 × 0.025 = 0.5 plus
        // its 20 % loss = 0.6.
        var id = await Production.CreateOrderAsync(unit.JedinicaId, Day(9, 5), "Test", [new ProductionOrderRecipeChoice { Odabrano = true, ReceptId = recipe.ReceptId, Kolicina = 20m }]);
        var order = (await Production.GetOrdersAsync()).Single(x => x.NalogId == id);
        Assert.Equal(10m, order.Materijal.Single(x => x.MatId == flour.Sifra).KolicinaPlanska);
        Assert.Equal(0.6m, order.Materijal.Single(x => x.MatId == yeast.Sifra).KolicinaPlanska);
        // Actuals differ from the plan so posting can be told apart: 11 flour used instead of 10,
        // and 21 pieces made instead of 20.
        order.Materijal.Single(x => x.MatId == flour.Sifra).KolicinaStvarna = 11m;
        order.Proizvodi[0].KolicinaStvarna = 21m;
        await Production.SaveOrderActualsAsync(order);

        // Closing posts the actuals: flour stock 100 − 11 = 89, and cost 11 × 1 + 0.6 × 4 = 13.4,
        // since yeast stays at its planned 0.6.
        await Production.LockOrderAsync(order, _ => false);
        var closed = (await Production.GetOrdersAsync()).Single(x => x.NalogId == id);
        Assert.True(closed.Knjizeno && closed.Status == "ZATVOREN");
        Assert.Equal(89m, (await StockAsync(mat, flour)).Stanje);
        Assert.Equal(13.4m, closed.StvarniTrosak);
        Assert.Equal(21m, Number("SELECT KOLICINA FROM dbo.RobaKolicina WHERE TIPOBJ='G' AND SIFOBJ=@s AND SIFROB=@r", ("@s", unit.SifObjGp), ("@r", recipe.SifProizv!)));
        var overview = (await Production.GetProductionOrderOverviewAsync(Day(9, 5), Day(9, 5), unit.JedinicaId, "ZATVOREN")).Rows.Cast<System.Data.DataRow>().Single();
        Assert.Equal("P-" + closed.BrNalog, overview["Nalog"]);
        var gpCard = (await Production.GetKarticaAsync("G", unit.SifObjGp, recipe.SifRobGp, Day(9, 1), Day(9, 30))).Rows.Cast<System.Data.DataRow>().Single();
        Assert.Equal(21m, Convert.ToDecimal(gpCard["Ulaz"]));
        var gk = closed.BrNalGk!.Value;
        // The order's journal must balance, with total credit equal to total debit for its number.
        Assert.Equal(Number("SELECT SUM(potrazuje) FROM dbo.GlavnaKnjiga WHERE brnal=@g", ("@g", gk)), Number("SELECT SUM(duguje) FROM dbo.GlavnaKnjiga WHERE brnal=@g", ("@g", gk)));

        // Izvještaji › Realizacija, Autogenerirani izlazi, Po komitentu and Kontrola knjiženja read the order's issue (document 81, BrDokMat, BrNalGK)
        var (from, to) = (Day(9, 1), Day(9, 30));
        Assert.Equal((10m, 11m), (await Production.MaterialRealizationAsync(mat.Tip, mat.Sifra, from, to)).Rows.Cast<System.Data.DataRow>().Where(r => (int)r["MatID"] == flour.Sifra).Select(r => ((decimal)r["KolicinaZahtjev"], (decimal)r["Utrosak"])).Single());
        Assert.Equal(13.4m, (await Production.AutoMaterialOutAsync(mat.Tip, mat.Sifra, from, to)).Rows.Cast<System.Data.DataRow>().Where(r => (string)r["POZNABR"] == "P-" + closed.BrNalog).Sum(r => (decimal)r["VRIJEDNOST"]));
        Assert.Contains((await Production.MaterialByPartnerAsync(mat.Tip, mat.Sifra, from, to)).Rows.Cast<System.Data.DataRow>(), r => (string)r["Materijal"] == flour.Naziv && (decimal)r["Kolicina"] == 11m && (decimal)r["Vrijednost"] == 11m);
        Assert.Empty((await Production.MaterialPostingControlAsync(mat.Tip, mat.Sifra, from, to)).Rows);
        // Relabelling the journal rows' analytics from 'S' to '-' breaks the link between ledger
        // and material analytics, so the posting control now finds one document with 13.4 in the
        // ledger and 0 in the analytics.
        Scalar("UPDATE dbo.GlavnaKnjiga SET TipAnalitike='-' WHERE brnal=@g AND TipAnalitike='S'", ("@g", gk));
        var control = (await Production.MaterialPostingControlAsync(mat.Tip, mat.Sifra, from, to)).Rows.Cast<System.Data.DataRow>().Single();
        Assert.Equal((closed.BrDokMat, 13.4m, 13.4m, 0m), ((int?)control["BRDOK"], (decimal)control["Base"], (decimal)control["GlavnaPot"], (decimal)control["AnalitikaPot"]));
        // Puts back only the rows of this material warehouse, so the reversal below works on the
        // journal as it was posted.
        Scalar("UPDATE dbo.GlavnaKnjiga SET TipAnalitike='S' WHERE brnal=@g AND TipAnalitike='-' AND analitika=@m", ("@g", gk), ("@m", mat.Sifra));

        // Given the order id and the GP source kind, the resolver finds the same journal number
        // the order carries in BrNalGk.
        var journal = await Production.ResolveProductionPostingAsync(id, "GP", "", 0, 0, closed.BrNalog, closed.BrNalGk);
        Assert.Equal(gk, journal);
        // A non-storno reversal removes the journal outright, returns flour to 100 and reopens the
        // order; the GP card for the month is then empty.
        await Production.ReverseProductionAsync(journal, false, Day(9, 5), "Pogrešne količine", "");
        Assert.Equal(100m, (await StockAsync(mat, flour)).Stanje);
        Assert.Equal(0m, Number("SELECT COUNT(*) FROM dbo.GlavnaKnjiga WHERE brnal=@g", ("@g", gk)));
        var reopened = (await Production.GetOrdersAsync()).Single(x => x.NalogId == id);
        Assert.Equal(("OTVOREN", false), (reopened.Status, reopened.Knjizeno));
        Assert.Equal(100m, await OnDateAsync(mat, flour, to));
        Assert.Empty((await Production.GetKarticaAsync("G", unit.SifObjGp, recipe.SifRobGp, from, to)).Rows);
        // Closing the reopened order again has to give the same 89, both as current stock and as
        // stock on the last day of the month.
        await Production.LockOrderAsync(reopened, _ => false);
        Assert.Equal((89m, 89m), ((await StockAsync(mat, flour)).Stanje, await OnDateAsync(mat, flour, to)));
    }

    [Fact]
    public async Task A_GP_invoice_takes_finished_goods_off_stock_posts_journal_and_KIF_and_is_read_back()
    {
        // ProductionDocumentsWindow › Nova faktura → ProductionFlowWindow (GetGpFlowLinesWithNcAsync) → ExecuteProductionFlowAsync (FAKTURA)
        var (unit, recipe, customer, result) = await InvoicedAsync();

        // The invoice took 4 of the 10 produced pieces off the GP warehouse, which leaves 6.
        Assert.Equal(6m, GpStock("G", unit.SifObjGp, recipe));
        Assert.Equal(9.36m, result.Invoice!.Ukupno);
        Assert.Equal(9.36m, Number("SELECT SUM(duguje) FROM dbo.GlavnaKnjiga WHERE brnal=@g AND TipAnalitike='K' AND analitika=@k", ("@g", result.JournalNumber!), ("@k", customer)));
        // The invoice also writes one KIF record (TIP 'I') for this customer, who is new in each
        // test.
        Assert.Equal(1m, Number("SELECT COUNT(*) FROM dbo.KufKifKartica WHERE TIP='I' AND SIFKOM=@k", ("@k", customer)));
        var read = await Production.GetGpInvoiceAsync("G", unit.SifObjGp, result.DocumentNumber);
        Assert.Equal((customer, 4m), (read.KupacSifra, Assert.Single(read.Stavke).Kolicina));
    }

    [Fact]
    public async Task A_GP_transfer_to_a_shop_receives_the_goods_at_the_shop_price_and_logs_the_price_change()
    {
        // ProductionDocumentsWindow › Nov prenos → ProductionFlowWindow → ProductionDestinationPricesDialog → ExecuteProductionFlowAsync (M)
        var (unit, recipe) = await ProducedAsync(10m);
        // A customer is created here though the transfer names none; the partner records this adds
        // are there before the transfer runs.
        Customer();
        var shop = await WarehouseAsync("M");
        var line = (await Production.GetGpFlowLinesWithNcAsync("G", unit.SifObjGp)).Single(x => x.Id == recipe.SifRobGp);
        line.Odabrano = true; line.Kolicina = 3m;
        // GetDestinationPriceAsync may return null; the line then goes with 0, but for this GP it
        // gives the saved gross price 2.34.
        line.OdredisnaCijena = await Production.GetDestinationPriceAsync(shop.Tip, shop.Sifra, line) ?? 0m;
        Assert.Equal(2.34m, line.OdredisnaCijena);
        var result = await Production.ExecuteProductionFlowAsync(new ProductionFlowRequest
        {
            SourceKind = "GP", SourceType = "G", SourceId = unit.SifObjGp, Action = "M", DestinationType = "M", DestinationId = shop.Sifra, Datum = Day(10, 3), Lines = [line]
        }, _ => false);

        Assert.Equal(7m, GpStock("G", unit.SifObjGp, recipe));
        Assert.Equal(3m, GpStock("M", shop.Sifra, recipe));
        Assert.Equal(2.34m, Number("SELECT CIJENA FROM dbo.RobaKolicina WHERE TIPOBJ='M' AND SIFOBJ=@s AND SIFROB=@r", ("@s", shop.Sifra), ("@r", recipe.SifProizv!)));
        // the shop keeps the goods at the cost they left the GP warehouse with, not at the cost it had before the receipt
        Assert.Equal(Number("SELECT NC FROM dbo.RobaKolicina WHERE TIPOBJ='G' AND SIFOBJ=@s AND SIFROB=@r", ("@s", unit.SifObjGp), ("@r", recipe.SifProizv!)), Number("SELECT NC FROM dbo.RobaKolicina WHERE TIPOBJ='M' AND SIFOBJ=@s AND SIFROB=@r", ("@s", shop.Sifra), ("@r", recipe.SifProizv!)));
        Assert.Equal(Number("SELECT SUM(duguje) FROM dbo.GlavnaKnjiga WHERE brnal=@g", ("@g", result.JournalNumber!)), Number("SELECT SUM(potrazuje) FROM dbo.GlavnaKnjiga WHERE brnal=@g", ("@g", result.JournalNumber!)));
        // The shop's price change is logged once in talriNix_ZalihePromjene under kind 602 and the
        // transfer's journal number.
        Assert.Equal(1m, Number("SELECT COUNT(*) FROM dbo.talriNix_ZalihePromjene WHERE TIPOBJ='M' AND SIFOBJ=@s AND Vrsta=602 AND BrNal=@g", ("@s", shop.Sifra), ("@g", result.JournalNumber!)));
    }

    [Fact]
    public async Task Production_reports_show_the_sold_goods_and_the_control_finds_a_negative_stock()
    {
        // ProductionWindow › Izvještaji › Profitabilnost / Prodaja / Kontrola
        var (_, recipe, customer, result) = await InvoicedAsync();
        // Profitability is matched by the numeric GP code in "Šifra GP", converted since the
        // column type is not fixed here.
        var sold = (await Production.ProductionProfitabilityAsync(Day(10, 2), Day(10, 2))).Rows.Cast<System.Data.DataRow>().Single(r => Convert.ToInt32(r["Šifra GP"]) == recipe.SifProizv);
        Assert.Equal(4m, Convert.ToDecimal(sold["Prodana količina"]));
        Assert.Contains((await Production.ProductionSalesReportAsync(Day(10, 2), Day(10, 2))).Rows.Cast<System.Data.DataRow>(), r => Convert.ToInt32(r["Broj"]) == result.DocumentNumber && (string)r["Kupac"] == "Komitent " + customer);

        // A new warehouse and a new material guarantee stock of zero before the issue, so issuing
        // 1 must leave it negative.
        var wh = await WarehouseAsync();
        var m = await MaterialAsync("Kvasac");
        using (var cn = Db.Open(Db.BusinessDatabase))
            await talriNix.Shared.Inventory.CompanyInventorySettings.SaveStockModeAsync(cn, null, wh.Tip, wh.Sifra, 1);
        await Materials.CreateDocumentAsync(Draft(51, wh.Tip, wh.Sifra, Day(10, 4), Line(m, 1m, 0m)), _ => true);
        var control = (await Production.ProductionControlAsync()).Rows.Cast<System.Data.DataRow>().Single(r => (string)r["Kontrola"] == "Nema negativnog lagera materijala");
        Assert.Equal("GRESKA", control["Status"]);
    }

    [Fact]
    public async Task The_GP_sales_price_is_kept_per_recipe_and_suggested_for_its_product()
    {
        // ProductionWindow › GP › Prodajna cijena → GpSalesPriceDialog → SaveGpSalesPriceAsync; ProductionRecipeEditWindow › GP → GetGpProductSuggestedPriceAsync
        var (unit, recipe) = await ProducedAsync(2m);
        // Saving the price also writes the gross price to the GP stock row at the given site;
        // naming an 'M' site instead throws InvalidOperationException.
        await Production.SaveGpSalesPriceAsync(recipe.SifRobGp, 3m, 25m, "G", unit.SifObjGp);

        var price = await Production.GetGpSalesPriceAsync(recipe.SifRobGp);
        // The gross is the net with 17 % VAT: 3 × 1.17 = 3.51; the 25 % markup is stored but is
        // not part of it.
        Assert.Equal((3m, 25m, 3.51m), (price.Net, price.Markup, price.Gross));
        Assert.Equal(3m, (await Production.GetGpProductSuggestedPriceAsync(recipe.SifProizv!.Value)).Net);
        Assert.Equal(3.51m, Number("SELECT CIJENA FROM dbo.RobaKolicina WHERE TIPOBJ='G' AND SIFOBJ=@s AND SIFROB=@r", ("@s", unit.SifObjGp), ("@r", recipe.SifProizv!)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Production.SaveGpSalesPriceAsync(recipe.SifRobGp, 3m, 25m, "M", unit.SifObjGp));
    }

    [Fact]
    public async Task A_storno_of_a_GP_invoice_books_reversing_documents_and_returns_the_goods()
    {
        // ProductionDocumentsWindow › STORNO → ProductionReversalDialog → ReverseProductionAsync (storno) → ProductionPostingJournal.StornoAsync
        var (unit, recipe, customer, result) = await InvoicedAsync();
        // For an invoice the resolver is given the site, document type 101 and the document number
        // instead of an order id.
        var journal = await Production.ResolveProductionPostingAsync(null, "GP", "G", unit.SifObjGp, 101, result.DocumentNumber, result.JournalNumber);
        Assert.Equal(result.JournalNumber, journal);
        // A storno with an empty reason is refused before anything is booked.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Production.ReverseProductionAsync(journal, true, Day(10, 5), "", ""));
        await Production.ReverseProductionAsync(journal, true, Day(10, 5), "Kupac odustao", "");

        // After the storno all 10 pieces are back, there are two type-101 documents for the
        // customer (invoice and reversing one), and the customer's journal side nets to 0.
        Assert.Equal(10m, GpStock("G", unit.SifObjGp, recipe));
        Assert.Equal(2m, Number("SELECT COUNT(*) FROM dbo.RobaDokument WHERE TIPOBJ='G' AND SIFOBJ=@s AND TIPDOK=101 AND KOMITID=@k", ("@s", unit.SifObjGp), ("@k", customer)));
        Assert.Equal(0m, Number("SELECT SUM(duguje-potrazuje) FROM dbo.GlavnaKnjiga WHERE TipAnalitike='K' AND analitika=@k", ("@k", customer)));
        // A second storno of the same journal throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Production.ReverseProductionAsync(journal, true, Day(10, 5), "Opet", ""));
    }

    [Fact]
    public async Task GP_flow_lines_of_a_site_carry_the_saved_GP_sales_price_with_VAT()
    {
        // ProductionService.GetGpFlowLinesAsync over the legacy Kalk4, which has F8, KpSifKom and Datum there;
        // ProductionGpEditWindow › CreateGpItemAsync saves the net sales price 2 of a new GP (tariff PDV 17 %)
        Scalar("IF COL_LENGTH('dbo.Kalk4','F8') IS NULL ALTER TABLE dbo.Kalk4 ADD F8 int NULL; IF COL_LENGTH('dbo.Kalk4','KpSifKom') IS NULL ALTER TABLE dbo.Kalk4 ADD KpSifKom int NULL; IF COL_LENGTH('dbo.Kalk4','Datum') IS NULL ALTER TABLE dbo.Kalk4 ADD Datum datetime NULL;");
        // EnsureSchemaAsync runs after the columns are added to dbo.Kalk4, so the service sees the
        // table with F8, KpSifKom and Datum in it.
        await Production.EnsureSchemaAsync();
        var gp = await Production.CreateGpItemAsync("Kifla " + NextId(), "KOM", "", 0, 2m);
        var site = NextId();
        // The row puts 3 (KpKolOst) of the new GP on a fresh site number (KpSifKom), so the
        // service returns just this one line.
        Scalar("INSERT dbo.Kalk4(ID,F3,F4,F5,KpSifRob,KpDatOtp,KpIznosPrc,KpKolOst,F8,KpSifKom,Datum) VALUES(@i,'RN-1',@a,@n,@r,@d,5,3,0,@s,@d)",
            ("@i", NextId()), ("@a", gp.SifRob.ToString()), ("@n", gp.Naziv), ("@r", gp.SifRob), ("@d", Day(10, 1)), ("@s", site));

        var line = Assert.Single(await Production.GetGpFlowLinesAsync("G", site));
        // The price comes from the GP's saved net price 2 with VAT, 2.34, not from the 5 stored in
        // KpIznosPrc.
        Assert.Equal((gp.SifRob, 3m, 2.34m), (line.SifRob, line.Kolicina, line.CijenaSaPdv));
    }

    [Fact]
    public async Task A_new_warehouse_needs_the_right_to_create_in_the_material_module()
    {
        // ProductionWindow › Novo skladište → ProductionWarehouseEditWindow › Sačuvaj → CreateWarehouseAsync, as a user whose rights UserRightsWindow set
        var users = new UserService();
        var name = "skl" + NextId();
        await users.CreateAsync(Db.Config, name, "lozinka1", "Ime", "Prezime", false);
        var user = (await new LoginService().LoginAsync(Db.Config, name, "lozinka1")).User!;
        // Rights are saved while the admin session is current; only afterwards is AppSession.User
        // switched to the new user.
        await users.SaveRightsAsync(Db.Config, Db.BusinessDatabase, user.ID, 1, LegacyRights.Encode(1, 3), 0, 0, 0, 0, 0, 0, 0, 0, 0);
        AppSession.User = user;

        // Refused creation must leave no partner row behind, which the count by name checks.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Production.CreateWarehouseAsync("S", "Samo pregled " + name));
        Assert.Equal(0m, Number("SELECT COUNT(*) FROM dbo.Komitenti WHERE NAZ1=@n", ("@n", "Samo pregled " + name)));

        // Back to the admin session so the rights can be saved again, now with
        // LegacyRights.Encode(1, 2), under which creation succeeds.
        Db.UseAdmin();
        await users.SaveRightsAsync(Db.Config, Db.BusinessDatabase, user.ID, 1, LegacyRights.Encode(1, 2), 0, 0, 0, 0, 0, 0, 0, 0, 0);
        AppSession.User = user;
        var wh = await Production.CreateWarehouseAsync("S", "Do kreiranja " + name);
        Assert.Equal("Do kreiranja " + name, Scalar("SELECT NAZ1 FROM dbo.Komitenti WHERE TIP='S' AND SIFRA=@s", ("@s", wh.Sifra)));
        // Leaves the admin session in place for tests that follow in the shared collection.
        Db.UseAdmin();
    }
}
