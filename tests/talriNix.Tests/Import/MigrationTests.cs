/*
 * Writes legacy .xls exports with LegacyXls into a per-test folder, runs AccessMigrationService
 * over that folder and checks the business tables and the talriNix_Legacy* map tables. The service
 * finds its inputs by file name, so each test writes exactly the files it needs. The import steps
 * are called in order: partners before the general ledger, whose lines are expected to carry the
 * mapped partner code, and production items before the norms that refer to them. Accounts and
 * codes come from NextId and Unique, so rows left by other tests in the shared database do not
 * interfere.
 */
using talriNix.Models;
using talriNix.Services;
using talriNix.Shared.Inventory;
using talriNix.Tests.Common;
using talriNix.Tests.Finance;
using Xunit;

namespace talriNix.Tests.Import;

/// <summary>Podešavanja › Migracija: AccessMigrationWindow points AccessMigrationService at a folder of legacy .xls exports
/// and imports the chart of accounts, partners, the general ledger, goods and material with their opening stock.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class MigrationTests : FinanceDatabase, IDisposable
{
    readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("talrinix-migracija-");
    readonly AccessMigrationService _svc = new();

    public MigrationTests(DatabaseFixture db) : base(db) { }
    public void Dispose() => _dir.Delete(true);

    string Folder => _dir.FullName;
    void Xls(string file, string[] header, params object[][] rows) => LegacyXls.Write(Path.Combine(Folder, file), header, rows);
    /// <summary>
    /// A legacy account is 9 followed by a fresh id, so each one is new to the chart of accounts.
    /// </summary>
    static string Account() => "9" + NextId();

    /// <summary>A buyer who is also a supplier, under two legacy accounts; returns the partner's name.</summary>
    string Partners(string buyerAccount, string supplierAccount)
    {
        var name = "Partner " + Unique("");
        // The shared JIB is what joins the buyer and the differently named supplier into one
        // partner in the analysis.
        var jib = "4200000" + NextId();
        Xls("KontniPlan_Kupci.xls", ["KONTO", "KONTO_NAZIV", "PDVID", "ADRESA", "MJESTO"], [buyerAccount, name, jib, "Titova 3", "Mostar"]);
        Xls("KontniPlan_Dobavljaci.xls", ["KONTO", "KONTO_NAZIV", "PDVID"], [supplierAccount, name + " d.o.o.", jib]);
        return name;
    }

    [Fact]
    public async Task The_chart_of_accounts_and_partners_come_from_xls_exports()
    {
        var (a, b, buyer, supplier) = (Account(), Account(), Account(), Account());
        Xls("KontniPlan.xls", ["KONTO", "OPIS"], [a, "Konto " + a], [b, "Konto " + b]);
        var name = Partners(buyer, supplier);

        var analysis = await _svc.AnalyzeFinancialAsync(Folder);
        // Two chart rows, one buyer row and one supplier row.
        Assert.Equal((2, 1, 1), (analysis.KontniPlanRows, analysis.BuyerRows, analysis.SupplierRows));
        var partner = Assert.Single(analysis.Partners);
        // The buyer row's name is kept, and the supplier's d.o.o. name adds no second partner.
        Assert.Equal((name, buyer, supplier, "KUPAC + DOBAVLJAC"), (partner.Name, partner.BuyerAccount, partner.SupplierAccount, partner.Sources));
        // There is one map entry for each legacy account.
        Assert.Equal(2, analysis.PartnerMap.Count);

        var accounts = await _svc.ImportKontniPlanAsync(Folder);
        Assert.Equal((2, 0), (accounts.AccountsInserted, accounts.AccountsUpdated));
        Assert.Equal("Konto " + b, Scalar("SELECT opis FROM dbo.Konta WHERE konto=@k", ("@k", b)));

        var partners = await _svc.ImportPartnersAsync(Folder);
        // One partner is inserted and both legacy accounts are mapped to it.
        Assert.Equal((1, 2), (partners.PartnersInserted, partners.PartnerMapsWritten));
        var row = Rows("SELECT SIFRA,KONTO,PROTUKONTO,NAZ4,NAZ5 FROM dbo.Komitenti WHERE TIP='K' AND NAZ1=@n", ("@n", name)).Single();
        // The buyer account goes to KONTO and the supplier account to PROTUKONTO.
        Assert.Equal((buyer, supplier, "Titova 3", "Mostar"), (row[1], row[2], row[3], row[4]));
        Assert.Equal(new[] { row[0], row[0] }, Rows("SELECT KomitentSifra FROM dbo.talriNix_LegacyPartnerMap WHERE LegacyAccount IN (@b,@s)", ("@b", buyer), ("@s", supplier)).Select(r => r[0]));
        // The supplier account is not in KontniPlan.xls, yet it exists exactly once in the chart
        // after the partner import.
        Assert.Equal(1, Scalar("SELECT COUNT(*) FROM dbo.Konta WHERE konto=@k", ("@k", supplier)));
    }

    [Fact]
    public async Task The_general_ledger_comes_as_opening_balance_or_as_full_history()
    {
        var (cash, revenue, buyer, supplier) = (Account(), Account(), Account(), Account());
        // The opening debit is text with a decimal comma and the credit is a number; both must
        // read as 250.5.
        Xls("KontniPlan.xls", ["KONTO", "OPIS", "poc_duguje", "poc_potrazuje"], [cash, "Blagajna", "250,5", 0], [revenue, "Kapital", 0, 250.5]);
        Partners(buyer, supplier);
        var (n1, n2) = (Unique("N"), Unique("N"));
        // DATUM is written as an OLE Automation date number, the way Excel stores dates.
        var day = new DateTime(2026, 3, 15).ToOADate();
        // Journal n1 balances at 117/117, while n2 has 50 debit against 40 credit.
        Xls("GlavnaKnjiga_Detalj.xls", ["NALOG_ID", "DATUM", "KONTO", "DUGUJE", "POTRAZUJE", "OPIS"],
            [n1, day, buyer, 117, 0, "Faktura 1"], [n1, day, revenue, 0, 117, "Faktura 1"],
            [n2, day, cash, 50, 0, "Uplata"], [n2, day, revenue, 0, 40, "Uplata"]);
        await _svc.ImportPartnersAsync(Folder);
        var partnerCode = Scalar("SELECT KomitentSifra FROM dbo.talriNix_LegacyPartnerMap WHERE LegacyAccount=@k", ("@k", buyer))!;

        var opening = await _svc.ImportGeneralLedgerAsync(Folder, AccessGkImportMode.OpeningBalance);
        Assert.Equal((1, 2), (opening.JournalsInserted, opening.JournalLinesInserted));
        // The opening balance goes into journal 0 from the chart's opening columns, in chart
        // order.
        Assert.Equal(new object[][] { [cash, 250.5m, 0m], [revenue, 0m, 250.5m] }, Rows("SELECT RTRIM(konto),duguje,potrazuje FROM dbo.GlavnaKnjiga WHERE brnal=0 ORDER BY rbr"));

        var history = await _svc.ImportGeneralLedgerAsync(Folder, AccessGkImportMode.FullHistory);
        // Full history imports n1 and skips n2 with a warning about its balance.
        Assert.Equal((1, 2, 1), (history.JournalsInserted, history.JournalLinesInserted, history.Skipped));
        Assert.Contains(history.Warnings, w => w.Contains(n2) && w.Contains("ravnoteži"));
        // The map links the legacy NALOG_ID to the new journal number for each import mode.
        var brnal = Scalar("SELECT NewBRNAL FROM dbo.talriNix_LegacyJournalMap WHERE LegacyKey=@k AND ImportMode='FULL'", ("@k", n1))!;
        // The buyer line carries analytics type K with the mapped partner code, while the revenue
        // line has - and 0.
        Assert.Equal(new object[][] { [buyer, "K", partnerCode, 117m, 0m], [revenue, "-", 0, 0m, 117m] },
            Rows("SELECT RTRIM(konto),TipAnalitike,analitika,duguje,potrazuje FROM dbo.GlavnaKnjiga WHERE brnal=@b ORDER BY rbr", ("@b", brnal)));
        Assert.Equal(new DateTime(2026, 3, 15), Scalar("SELECT DATUM FROM dbo.OpisNaloga WHERE BRNAL=@b", ("@b", brnal)));
        var again = await _svc.ImportGeneralLedgerAsync(Folder, AccessGkImportMode.FullHistory);
        // On a rerun n1 is skipped as already mapped and n2 as still unbalanced, so both are
        // skipped.
        Assert.Equal((0, 2), (again.JournalsInserted, again.Skipped));
    }

    [Fact]
    public async Task Goods_and_material_come_with_their_opening_stock()
    {
        // The company is set as a VAT payer before the goods import.
        await using (var cn = Db.Open(Db.BusinessDatabase)) { await CompanyInventorySettings.EnsureAsync(cn); await CompanyInventorySettings.SaveVatPayerAsync(cn, null, true); }
        // The object number falls between 100 and 899, e.g. NextId 1234 gives 1234 % 800 + 100 =
        // 534; the files carry it and the stock is expected under object 535.
        var n = NextId() % 800 + 100;
        var (a, b, gp) = (Unique("A"), Unique("B"), Unique("G"));
        // Legacy codes 7 and 8 share barcode a, and code 8 has no stock.
        Xls($"MARTIK{n}.xls", ["SIFRA", "BARKOD", "NAZIV", "NC", "M_CIJENA", "KOLICINA"],
            [7, a, "Artikal " + a, 10, 17.55, 4], [8, a, "Stari " + a, 10, 17.55, 0], [9, b, "Artikal " + b, 2, 3.5, 2]);
        // MAT 1 marks a material (Brasno, no barcode) and MAT 0 a product (Hljeb).
        Xls($"MATR_PRO{n}.xls", ["SIFRA", "BARKOD", "NAZIV", "NAB_CIJ", "CIJENA", "KOLICINA", "MAT"],
            [11, "", "Brasno " + a, 1.2, 1.5, 3, 1], [12, gp, "Hljeb " + gp, 0.8, 1, 6, 0]);

        var goods = await _svc.ImportMerchandiseAsync(Folder);
        // a and b are inserted, and the zero-stock duplicate is skipped.
        Assert.Equal((2, 1, 0), (goods.Inserted, goods.Skipped, goods.Errors));
        var codeA = Scalar("SELECT SIFROB FROM dbo.Robe WHERE BARKOD=@b", ("@b", a))!;
        // Both legacy codes of a map to the one new article.
        Assert.Equal(new[] { codeA, codeA }, Rows("SELECT NewCode FROM dbo.talriNix_LegacyArticleMap WHERE SourceFile=@f AND LegacyCode IN ('7','8')", ("@f", $"MARTIK{n}.xls")).Select(r => r[0]));
        // Quantity 4, purchase price 10 and price 17.55 are taken from the file as they are.
        Assert.Equal(new object[][] { [codeA, 4.0, 10.0, 17.55] }, Rows("SELECT SIFROB,KOLICINA,NC,CIJENA FROM dbo.RobaKolicina WHERE TIPOBJ='M' AND SIFOBJ=@o AND SIFROB=@s", ("@o", n + 1), ("@s", codeA)));
        // The opening document has one row per inserted article: 4 of a, then 2 of b.
        Assert.Equal(new object[] { 4.0, 2.0 }, OpeningGoods('M', n + 1));

        var production = await _svc.ImportProductionItemsAsync(Folder);
        Assert.Equal((2, 0), (production.Inserted, production.Errors));
        var mat = Scalar("SELECT SIFRA FROM dbo.Materijal WHERE TIP='M' AND NAZIV=@n", ("@n", "Brasno " + a))!;
        // The material's opening stock is a card row on document type 0 of store S, object n + 1:
        // 3 units at 1.2.
        Assert.Equal(new object[][] { [mat, 3m, 1.2m] }, Rows("SELECT MATID,KOLICINA,CIJENA FROM dbo.KarticaMaterijala K JOIN dbo.DokumentMaterijal D ON D.TIPMAG=K.TIPMAG AND D.MAGID=K.MAGID AND D.TIPDOK=K.TIPDOK AND D.BRDOK=K.BRDOK WHERE K.TIPMAG='S' AND K.MAGID=@o AND K.TIPDOK=0", ("@o", n + 1)));
        // The product's 6 pieces are opening goods of object G, n + 1.
        Assert.Equal(new object[] { 6.0 }, OpeningGoods('G', n + 1));
        // The product is flagged as produced, and its legacy price 1 comes out as 1.17, while the
        // MARTIK price 17.55 is kept unchanged.
        Assert.Equal(new object[][] { [1, 1.17] }, Rows("SELECT R.PROIZVOD,K.CIJENA FROM dbo.Robe R JOIN dbo.RobaKolicina K ON K.SIFROB=R.SIFROB AND K.TIPOBJ='G' WHERE R.BARKOD=@b", ("@b", gp)).Select(r => new[] { Convert.ToInt32(r[0]), r[1] }));
    }

    [Fact]
    public async Task Norms_come_as_recipes_on_a_company_whose_production_never_ran()
    {
        // Migracija › MATR_PRO → ImportProductionItemsAsync; › Normativi (SASTAVNIC*.xls) → ImportNormativesAsync, on a new company
        var firma = await new DatabaseInstallerService().CreateCompanyAsync(Db.Config, Unique("NR"), 2026, "Normativi", 0);
        // AppSession.Firma points the services at the new company; the finally block switches the
        // fixture back with UseAdmin.
        AppSession.Firma = firma;
        try
        {
            await using (var c = Db.Open(firma.Baza)) { await CompanyInventorySettings.EnsureAsync(c); await CompanyInventorySettings.SaveVatPayerAsync(c, null, true); }
            var gp = Unique("G");
            Xls("MATR_PRO.xls", ["SIFRA", "BARKOD", "NAZIV", "NAB_CIJ", "CIJENA", "KOLICINA", "MAT"], [21, "", "Lim " + gp, 3.4, 4, 0, 1], [22, gp, "Panel " + gp, 0, 30, 0, 0]);
            // Product 22 uses 6.3 units of material 21, and both are defined in MATR_PRO.xls.
            Xls("SASTAVNICA.xls", ["SIFSA1", "SIFRASASA", "KOLICINA"], [22, 21, 6.3]);
            await _svc.ImportProductionItemsAsync(Folder);
            var norms = await _svc.ImportNormativesAsync(Folder);
            // One norm row is inserted from the single SASTAVNICA file, with no warnings.
            Assert.Equal((1, 0), (norms.Files.Single().Inserted, norms.Warnings.Count));
            using var cn = Db.Open(firma.Baza);
            // The query follows the recipe content to its head, the head to the product's goods
            // row, and the content to the material.
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand("SELECT R.BARKOD,M.NAZIV,S.KOLICINA FROM dbo.KPSadrzaj S JOIN dbo.KPOpis O ON O.SIFROB=S.SIFROB JOIN dbo.Robe R ON R.SIFROB=O.SIFPROIZV JOIN dbo.Materijal M ON M.TIP=S.TIPMAT AND M.SIFRA=S.MATID", cn);
            using var r = cmd.ExecuteReader();
            Assert.True(r.Read());
            Assert.Equal((gp, "Lim " + gp, 6.3), (r.GetString(0), r.GetString(1), r.GetDouble(2)));
        }
        finally { Db.UseAdmin(); }
    }

    /// <summary>The quantities of the opening document (TIPDOK 0) the migration rebuilt for a goods object.</summary>
    List<object> OpeningGoods(char tip, int obj) =>
        Rows("SELECT K.KOLICINA FROM dbo.RobaKartica K JOIN dbo.RobaDokument D ON D.TIPOBJ=K.TIPOBJ AND D.SIFOBJ=K.SIFOBJ AND D.TIPDOK=K.TIPDOK AND D.BRDOK=K.BRDOK WHERE K.TIPOBJ=@t AND K.SIFOBJ=@o AND K.TIPDOK=0 AND D.OPIS LIKE N'POČETNO STANJE - ACCESS%' ORDER BY K.RBR",
            ("@t", tip.ToString()), ("@o", obj)).Select(r => r[0]).ToList();
}
