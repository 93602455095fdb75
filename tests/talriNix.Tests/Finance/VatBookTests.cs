/*
 * Exercises the VAT books against the shared test database by posting real financial documents and
 * reading them back through the book, return, control, TKU and periodic-invoice services.
 * PostedAsync saves a document with its type's multiplier and then posts it, so KIF/KUF rows come
 * from posted documents. CompanyAsync stores the company settings whose PDV number later appears
 * in the PDV return and in the UIO file name. Each test writes its exports into its own temporary
 * folder, which Dispose removes with its contents.
 */
using System.IO.Compression;
using talriNix.Models;
using talriNix.Services;
using talriNix.Tests.Common;
using Xunit;

namespace talriNix.Tests.Finance;

/// <summary>KIF/KUF book, PDV return, TKU book and periodic invoices as VatBookWindow, PdvReturnWindow, TkuBookWindow and PeriodicInvoicesWindow load them.</summary>
[Collection(DatabaseCollection.Name)]
public class VatBookTests : FinanceDatabase, IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets a fresh folder for its
    /// exported files.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("vatbook").FullName;
    public VatBookTests(DatabaseFixture db) : base(db) { }
    public void Dispose() => Directory.Delete(_dir, true);

    async Task<int> PostedAsync(int typeId, DateTime date, string reference, FinancialDocumentLine line, int? partner = null)
    {
        var h = Header(typeId, partner ?? Partner(), date, reference);
        // The multiplier comes from the type's definition; Single fails the test when typeId is
        // not a defined financial document type.
        await new FinancialDocumentService().SaveAsync(h, [line], FinancialDocumentType.FinancialDocuments.Single(x => x.TypeId == typeId).Multiplier, true);
        // Posting after the save is what brings the document into the books; the TKU test saves a
        // storno without this step and expects it unposted.
        await new FinancialPostingService().PostAsync("F", 0, typeId, h.Number);
        return h.Number;
    }

    Task CompanyAsync() => new CompanyMemorandumService().SaveSettingsAsync(new CompanyPrintSettings
        { Naziv = "Test firma d.o.o.", Jib = "4200000000009", PdvBroj = "200000000009", Adresa = "Zmaja od Bosne 1", Mjesto = "Sarajevo" });

    [Fact]
    public async Task The_KUF_of_a_month_lists_its_posted_invoices_and_goes_out_as_Excel_and_UIO_CSV()
    {
        await CompanyAsync();
        var reference = Unique("URA-");
        // Gross 234 splits into base 200 and VAT 34; odbit 100 makes all 34 deductible, which is
        // what the row check below expects.
        await PostedAsync(41, Day(5, 12), reference, Line(234, "Materijal", "5200", odbit: 100));

        var kuf = await new VatBookService().LoadAsync("U", "*", -1, 5);
        var row = kuf.Single(x => x.BrFak == reference);
        Assert.Equal((200m, 34m, 34m, 0), (row.Osnovica, row.Pdv, row.PdvZaOdbiti, row.Severity));
        // The same filters for month 6 must not return the invoice, so the book is bounded by the
        // document's month.
        Assert.DoesNotContain(await new VatBookService().LoadAsync("U", "*", -1, 6), x => x.BrFak == reference);

        var xlsx = Path.Combine(_dir, "kuf.xlsx");
        await VatBookExcelService.ExportAsync(xlsx, "U", kuf, 2026, 5);
        using (var zip = ZipFile.OpenRead(xlsx))
        {
            // An .xlsx file is a zip package, and the reference must appear in the XML of the
            // first worksheet part found.
            var sheet = new StreamReader(zip.Entries.First(e => e.FullName.StartsWith("xl/worksheets/")).Open()).ReadToEnd();
            Assert.Contains(reference, sheet);
        }
        // The suggested name is built from the PDV number stored by CompanyAsync, the year 2026
        // and month 5.
        var csv = Path.Combine(_dir, UioEvidenceExportService.SuggestedFileName("200000000009", 2026, 5, true));
        await UioEvidenceExportService.ExportAsync(csv, "U", kuf, 2026, 5);
        // The amount is written with a dot and two decimals, 234.00.
        Assert.Contains(File.ReadAllLines(csv), l => l.Contains(reference) && l.Contains("234.00"));
        // Exporting the same rows under a name other than the suggested one throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => UioEvidenceExportService.ExportAsync(Path.Combine(_dir, "kuf.csv"), "U", kuf, 2026, 5));
    }

    [Fact]
    public async Task The_PDV_return_takes_output_VAT_from_KIF_and_deductible_input_VAT_from_KUF()
    {
        await CompanyAsync();
        // Gross 585 gives the expected P11 base of 500 and P51 output VAT of 85.
        await PostedAsync(104, Day(7, 3), Unique("IRA-"), Line(585));
        // Gross 117 is base 100 with VAT 17; odbit 50 leaves 8.50 deductible, the expected P41.
        await PostedAsync(41, Day(7, 9), Unique("URA-"), Line(117, "Usluga", "5200", odbit: 50));
        // This invoice is dated in the next month, so it must stay out of the July figures.
        await PostedAsync(104, Day(8, 1), Unique("IRA-"), Line(117));

        var pdv = await new PdvReturnService().BuildAsync(2026, 7, "*", -1);
        Assert.Equal((500m, 85m), (pdv.P11, pdv.P51));
        Assert.Equal((100m, 8.50m), (pdv.P21, pdv.P41));
        Assert.Equal("200000000009", pdv.IdBroj);
        // The control run compares field 51 with the KIF and the deductible KUF VAT with the
        // general ledger, and reports each match as an OK message.
        var control = await new VatPeriodControlService().RunAsync(2026, 7, new VatBookObject { TipObj = "*", SifObj = -1 });
        Assert.Contains("OK: PDV prijava polje 51 = KIF.", control.Report.Messages);
        Assert.Contains("OK: odbitni ulazni PDV KUF = GK.", control.Report.Messages);
    }

    [Fact]
    public async Task The_TKU_book_lists_service_invoices_of_the_period_and_their_storno_as_a_reduction()
    {
        var kupac = Partner();
        var invoice = await PostedAsync(104, Day(8, 4), Unique("IRA-"), Line(300), kupac);
        // The type 3 storno is saved below but never posted, so its TKU row must carry Knjizeno
        // false.
        var storno = Header(3, kupac, Day(8, 20), Unique("ST-"));
        await new FinancialDocumentService().SaveAsync(storno, [Line(100)], FinancialDocumentType.FinancialDocuments.Single(x => x.TypeId == 3).Multiplier, true);

        var rows = await new TkuBookService().LoadAsync(Day(8, 1), Day(8, 31));
        var mine = rows.Where(x => x.Partner == "Komitent " + kupac).ToList();
        // The invoice counts as 300 and the storno as -100, in that order.
        Assert.Equal([300m, -100m], mine.Select(x => x.IznosNaknade));
        Assert.True(mine[0].Knjizeno && !mine[1].Knjizeno);
        Assert.Equal(invoice, mine[0].BrojDokumenta);
        // Ordinal numbers run 1..n over every row of the period, not only this partner's rows.
        Assert.Equal(Enumerable.Range(1, rows.Count), rows.Select(x => x.RedniBroj));
        Assert.DoesNotContain(await new TkuBookService().LoadAsync(Day(9, 1), Day(9, 30)), x => x.Partner == "Komitent " + kupac);
    }

    [Fact]
    public async Task Periodic_invoices_are_generated_and_posted_once_for_a_month()
    {
        var kupac = Partner();
        var service = new PeriodicInvoiceService();
        var id = await service.SaveTemplateAsync(new PeriodicInvoiceTemplate
            { PartnerType = "K", PartnerId = kupac, Description = "Mjesečno održavanje", AmountWithVat = 234m, Pdv = true, InvoiceDay = 31, DueDays = 10, PaymentId = 3, RevenueType = "R" });

        // A new template is preselected and shown as ready for the month.
        var template = (await service.LoadAsync(2026, 9)).Single(x => x.Id == id);
        Assert.True(template.Selected);
        Assert.Equal("Spremna", template.Status);
        var first = await service.GenerateAsync([template], 2026, 9);
        Assert.Equal(1, first.Count);
        // A second run for the same month generates nothing and returns a single message saying
        // the invoice already exists.
        var again = await service.GenerateAsync([template], 2026, 9);
        Assert.Equal(0, again.Count);
        Assert.Contains("već generisana", again.Messages.Single());

        var generated = (await service.LoadAsync(2026, 9)).Single(x => x.Id == id);
        // Once its invoice exists, the template is no longer preselected for that month.
        Assert.False(generated.Selected);
        var (h, lines) = await new FinancialDocumentService().LoadAsync("F", 0, 104, generated.GeneratedDocumentNumber!.Value);
        // Invoice day 31 in a 30-day month is expected on the 30th, and the generated document is
        // already posted.
        Assert.Equal((Day(9, 30), true), (h!.Date, h.Posted));
        Assert.Equal(generated.GeneratedJournalNumber, h.JournalNumber);
        // Revenue type R gives a single line on account 6120.
        Assert.Equal("6120", lines.Single().Konto);
    }
}
