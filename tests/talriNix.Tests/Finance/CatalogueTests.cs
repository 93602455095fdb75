/*
 * Tests the partner, expense type and service catalogue services against the shared company
 * database. A further test covers the path from an expense read by AI to its supplier and expense
 * accounts. Each test makes its own rows with codes from Unique or NextId, then saves, reloads and
 * checks the stored values, and also checks that invalid input is refused with
 * InvalidOperationException.
 */
using talriNix.Data;
using talriNix.Models;
using talriNix.Services;
using talriNix.Tests.Common;
using Xunit;

namespace talriNix.Tests.Finance;

/// <summary>Partners, expense types and the service catalogue as AnalyticsWindow, PartnerEditWindow, ExpenseTypeWindow and ServiceCatalogWindow keep them.</summary>
[Collection(DatabaseCollection.Name)]
public class CatalogueTests : FinanceDatabase
{
    /// <summary>
    /// The base constructor calls UseAdmin, so each test starts as the administrator on the test
    /// company.
    /// </summary>
    public CatalogueTests(DatabaseFixture db) : base(db) { }

    [Fact]
    public async Task A_new_partner_is_edited_and_the_invoice_window_shows_its_JIB_VAT_number_and_address()
    {
        FinansModuleSession.Use();
        // The repository's connection string is built from AppSession's config and the company's
        // Baza.
        var repo = new FinansWpf.Data.FinansRepository(DbConnectionFactory.Build(AppSession.Config, AppSession.Firma!.Baza));
        var partner = new FinansWpf.Models.Komitent { Tip = "K", Sifra = await repo.DajNovuSifruKomitentaAsync("K"), Naziv = "Novi kupac" };
        await repo.SnimiKomitentaAsync(partner, true);
        // Adds a municipality with the next SIFRA (MAX+1, or 1 on an empty table). Its name
        // carries the partner code, so Single finds exactly this row.
        Scalar("INSERT dbo.Opstine(SIFRA,NAZIV,LOKACIJA) SELECT ISNULL(MAX(SIFRA),0)+1,N'Opština " + partner.Sifra + "','0' FROM dbo.Opstine");
        var service = new PartnerEditService();
        var opstina = (await service.GetMunicipalitiesAsync()).Single(x => x.Naziv == "Opština " + partner.Sifra);

        var model = await service.LoadAsync("K", partner.Sifra);
        (model.Naz3, model.PdvBroj, model.Naz4, model.Posta, model.Naz5, model.Mail, model.SifOpst) =
            ("200000000004", "4200000000004", "Titova 2", "71000", "Sarajevo", "kupac@example.ba", opstina.Id);
        await service.SaveAsync(model);

        var reloaded = await service.LoadAsync("K", partner.Sifra);
        Assert.Equal(("200000000004", "4200000000004", "kupac@example.ba", opstina.Id), (reloaded.Naz3, reloaded.PdvBroj, reloaded.Mail, reloaded.SifOpst));
        // The invoice side swaps the fields: Jib comes from PdvBroj and VatNumber from Naz3.
        // AddressLine joins Naz4, Posta and Naz5 as "Titova 2, 71000 Sarajevo".
        var details = (await new FinancialDocumentService().LoadPartnersAsync("K")).Single(x => x.Id == partner.Sifra).PartnerDetails!;
        Assert.Equal(("4200000000004", "200000000004", "Titova 2, 71000 Sarajevo"), (details.Jib, details.VatNumber, details.AddressLine));
        model.Mail = "nije adresa";
        // An invalid mail is refused, and the reload shows the stored mail is unchanged.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SaveAsync(model));
        Assert.Equal("kupac@example.ba", (await service.LoadAsync("K", partner.Sifra)).Mail);
    }

    [Fact]
    public async Task Expense_types_are_added_found_changed_and_deleted()
    {
        var service = new ExpenseLookupService();
        var sifra = Unique("T");
        var item = new ExpenseTypeItem { Sifra = sifra, Naziv = "Parking " + sifra, Konto = "5200", Aktivan = true };
        await service.SaveExpenseAsync(item);
        Assert.True(item.Id > 0);
        Assert.Equal("5200", (await service.GetExpensesAsync(true, sifra)).Single().Konto);

        item.Konto = "5210"; item.Aktivan = false;
        await service.SaveExpenseAsync(item);
        // With true only active types are listed, so the deactivated one appears only with false.
        Assert.Empty(await service.GetExpensesAsync(true, sifra));
        Assert.Equal("5210", (await service.GetExpensesAsync(false, sifra)).Single().Konto);
        Assert.Contains(await service.SearchAccountsAsync("521"), x => x.Konto == "5210");

        await service.DeleteExpenseAsync(item.Id);
        Assert.Empty(await service.GetExpensesAsync(false, sifra));
        // A type without a Sifra is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SaveExpenseAsync(new ExpenseTypeItem { Naziv = "Bez šifre" }));
    }

    [Fact]
    public async Task Services_are_kept_in_the_catalogue_with_a_revenue_account_that_exists()
    {
        var service = new ServiceCatalogService();
        var naziv = Unique("Usluga ");
        // The code is the last eight characters of the name, the hex part Unique added.
        var item = new ServiceCatalogItem { Sifra = naziv[^8..], Naziv = naziv, KontoPrihoda = "6110", Cijena = 50m };
        await service.SaveAsync(item);
        Assert.Equal("6110", (await service.GetAsync()).Single(x => x.ID == item.ID).KontoPrihoda);

        item.Aktivna = false;
        await service.SaveAsync(item);
        // GetAsync() leaves inactive services out, while GetAsync(true) includes them.
        Assert.DoesNotContain(await service.GetAsync(), x => x.ID == item.ID);
        Assert.Contains(await service.GetAsync(true), x => x.ID == item.ID && !x.Aktivna);

        item.KontoPrihoda = "9999";
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SaveAsync(item));
        // An empty account resolves to 6120.
        Assert.Equal("6120", await service.ResolveRevenueAccountAsync(""));
    }

    [Fact]
    public async Task An_expense_read_by_AI_finds_or_adds_its_supplier_and_takes_the_account_of_its_expense_type()
    {
        var sifra = Unique("AI");
        await new ExpenseLookupService().SaveExpenseAsync(new ExpenseTypeItem { Sifra = sifra, Naziv = "Kategorija " + sifra, Konto = "5230", Aktivan = true });
        // The 11-digit id gives a 13-digit JIB: NextId 123456 makes "4200000123456", and the VAT
        // number becomes "200000123456".
        var jib = "42" + NextId().ToString("00000000000");
        var ai = new talriNix.Shared.AI.AiTroskovRezultat
        {
            Uspjeh = true,
            Dobavljac = new() { Naziv = "Dobavljač " + sifra, Idb = jib, Pdv = "2" + jib[2..], Adresa = "Bulevar 3" },
            Faktura = new() { Broj = "R-" + sifra, UkupnoSaPdv = 127m },
            Stavke = [new() { Kategorija = sifra, Opis = "Dostava", IznosSaPdv = 117m, PdvStopa = 17 }, new() { Kategorija = "NEPOZNATO", Opis = "Xq", IznosSaPdv = 10m, PdvStopa = 0 }]
        };
        var service = new AiExpenseService();
        Assert.Equal(0, await service.FindSupplierAsync(ai.Dobavljac));
        var supplier = await service.CreateSupplierAsync(ai.Dobavljac);
        // The supplier is found by its Idb even under a different name.
        Assert.Equal(supplier, await service.FindSupplierAsync(new() { Naziv = "drugi naziv", Idb = jib }));

        var lines = await service.PrepareLinesAsync(ai);
        // The line whose category is the saved type's code takes its account 5230, marked
        // automatic. The unknown category gets no account, and amounts keep their order.
        Assert.Equal(("5230", true), (lines[0].Konto, lines[0].KontoAutomatski));
        Assert.Equal(("", false), (lines[1].Konto, lines[1].KontoAutomatski));
        Assert.Equal([117m, 10m], lines.Select(x => x.Iznos));
    }
}
