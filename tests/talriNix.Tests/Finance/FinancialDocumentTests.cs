/*
 * Drives the financial document and cash desk services against the test database, roughly as
 * FinancialDocumentWindow does. Documents are saved through the local SaveAsync wrapper, which
 * supplies the multiplier for the document type. They are then posted, reloaded, reported on,
 * fiscalised or exported, and the rows they leave in GlavnaKnjiga, KufKifKartica and the e-invoice
 * table are checked. Journal and Balanced read a posted journal back and compare its total debit
 * with its total credit, which the posting tests assert before they look at single accounts.
 */
using FiscalDevice;
using talriNix.Models;
using talriNix.Services;
using talriNix.Shared.Fiscal;
using talriNix.Shared.Inventory;
using talriNix.Tests.Common;
using Xunit;

namespace talriNix.Tests.Finance;

/// <summary>Financial documents and the cash desk as FinancialDocumentWindow saves, posts, reports and fiscalises them.</summary>
[Collection(DatabaseCollection.Name)]
public class FinancialDocumentTests : FinanceDatabase
{
    public FinancialDocumentTests(DatabaseFixture db) : base(db) { }

    /// <summary>
    /// Searches the financial and cash desk type lists together, because cash desk types such as 1
    /// and 51 are saved through the same wrapper; Single throws if the type id is missing or
    /// appears twice.
    /// </summary>
    static int Multiplier(int typeId) => FinancialDocumentType.FinancialDocuments.Concat(FinancialDocumentType.CashDeskDocuments).Single(x => x.TypeId == typeId).Multiplier;

    /// <summary>
    /// Returns the same header so the caller can read the Number it was saved under and pass it to
    /// LoadAsync and PostAsync.
    /// </summary>
    async Task<FinancialDocumentHeader> SaveAsync(FinancialDocumentHeader h, params FinancialDocumentLine[] lines)
    {
        await new FinancialDocumentService().SaveAsync(h, lines, Multiplier(h.TypeId), true);
        return h;
    }

    /// <summary>
    /// Returns one row per journal line of the given journal number, as trimmed account, debit and
    /// credit, in posting order.
    /// </summary>
    List<object[]> Journal(int brNal) => Rows("SELECT RTRIM(konto),duguje,potrazuje FROM GlavnaKnjiga WHERE brnal=@n ORDER BY rbr", ("@n", brNal));
    /// <summary>
    /// Compares the debit and credit columns summed over all rows of the journal.
    /// </summary>
    static void Balanced(List<object[]> gk) => Assert.Equal(gk.Sum(x => Convert.ToDecimal(x[1])), gk.Sum(x => Convert.ToDecimal(x[2])));

    [Fact]
    public async Task An_outgoing_invoice_is_saved_and_posted_to_a_balanced_journal_and_a_KIF_row()
    {
        var reference = Unique("IRA-");
        // With 17% VAT, a 117 gross line gives a base of 100 and VAT of 17, which the journal and
        // KIF assertions below expect.
        var h = await SaveAsync(Header(104, Partner(), Day(3, 10), reference), Line(117));

        // The preview is read before posting and already names the VAT book and the total debit.
        var preview = await new FinancialPostingService().PreviewAsync("F", 0, 104, h.Number);
        Assert.Equal("KIF", preview.VatBook);
        Assert.Equal(117m, preview.TotalDebit);
        var journal = await new FinancialPostingService().PostAsync("F", 0, 104, h.Number);

        var gk = Journal(journal);
        Balanced(gk);
        // The customer side, 2110, carries the full gross 117 as debit, and 4700 carries the 17
        // VAT as credit.
        Assert.Contains(gk, x => (string)x[0] == "2110" && Convert.ToDecimal(x[1]) == 117m);
        Assert.Contains(gk, x => (string)x[0] == "4700" && Convert.ToDecimal(x[2]) == 17m);
        Assert.Equal(new object[] { 100m, 17m, 117m }, Rows("SELECT OSNOVICA,PDV,IZNOSSAPDV FROM KufKifKartica WHERE TIP='I' AND BRFAK=@b", ("@b", reference)).Single());
        var (saved, _) = await new FinancialDocumentService().LoadAsync("F", 0, 104, h.Number);
        Assert.True(saved!.Posted);
        Assert.Equal(journal, saved.JournalNumber);
        // A posted document can no longer be saved; the save throws even when it is given an
        // unchanged multiplier of 1.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new FinancialDocumentService().SaveAsync(saved, [Line(200)], 1));
    }

    [Fact]
    public async Task An_incoming_invoice_with_60_percent_VAT_deduction_splits_the_VAT_in_the_journal_and_the_KUF()
    {
        var reference = Unique("URA-");
        // With 60% deductible, 17 × 0.60 = 10.20 of the VAT goes to 2700 and the remaining 6.80
        // stays on the expense account, so 5200 takes 100 + 6.80 = 106.80.
        var line = Line(117, "Gorivo", "5200", odbit: 60);
        Assert.Equal(10.20m, line.DeductibleVat);
        var h = await SaveAsync(Header(41, Partner(), Day(4, 8), reference), line);
        var journal = await new FinancialPostingService().PostAsync("F", 0, 41, h.Number);

        var gk = Journal(journal);
        Balanced(gk);
        Assert.Contains(gk, x => (string)x[0] == "5200" && Convert.ToDecimal(x[1]) == 106.80m);
        Assert.Contains(gk, x => (string)x[0] == "2700" && Convert.ToDecimal(x[1]) == 10.20m);
        Assert.Contains(gk, x => (string)x[0] == "4320" && Convert.ToDecimal(x[2]) == 117m);
        // The KUF row keeps base 100, full VAT 17 and the 10.20 / 6.80 split between deductible
        // and non-deductible VAT.
        Assert.Equal(new object[] { 100m, 17m, 10.20m, 6.80m },
            Rows("SELECT OSNOVICA,PDV,PDVZAODBITI,PDVNEODBITI FROM KufKifKartica WHERE TIP='U' AND BRFAK=@b", ("@b", reference)).Single());
    }

    [Fact]
    public async Task A_credit_note_needs_its_original_invoice_and_posts_as_a_reduction_of_KIF()
    {
        // Marks the company as a VAT payer before the credit note is saved.
        await using (var cn = Db.Open(Db.BusinessDatabase)) { await CompanyInventorySettings.EnsureAsync(cn); await CompanyInventorySettings.SaveVatPayerAsync(cn, null, true); }
        var kupac = Partner();
        var original = Unique("IRA-");
        await SaveAsync(Header(104, kupac, Day(3, 2), original), Line(234));

        // Type 102 with an empty Reference; the original invoice's date goes into ReferenceDate
        // and the confirmation text is composed into Note.
        var ko = Header(102, kupac, Day(3, 20), "");
        ko.ReferenceDate = Day(3, 2);
        ko.Note = CreditNoteRules.ComposeNote("", "Potvrda kupca 12/26");
        // Without the original invoice number the save is refused, and the message names the
        // missing original invoice.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => SaveAsync(ko, Line(117)));
        Assert.Contains("originalnog računa", refused.Message);

        ko.Reference = original;
        await SaveAsync(ko, Line(117));
        var journal = await new FinancialPostingService().PostAsync("F", 0, 102, ko.Number);

        var gk = Journal(journal);
        Balanced(gk);
        // The credit note posts as negative amounts: −117 on 2110. Its KIF row, under the
        // generated key KO-F0/102-{number}, holds −100, −17 and −117.
        Assert.Contains(gk, x => (string)x[0] == "2110" && Convert.ToDecimal(x[1]) == -117m);
        Assert.Equal(new object[] { -100m, -17m, -117m },
            Rows("SELECT OSNOVICA,PDV,IZNOSSAPDV FROM KufKifKartica WHERE TIP='I' AND BRFAK=@b", ("@b", $"KO-F0/102-{ko.Number}")).Single());
    }

    [Fact]
    public async Task An_invoice_without_a_due_date_from_the_old_program_opens_and_posts()
    {
        var h = await SaveAsync(Header(104, Partner(), Day(3, 11), Unique("IRA-")), Line(117));
        // Clears DATUMPOZ directly in BlagajnaDokument to reproduce a row without a due date.
        Scalar("UPDATE BlagajnaDokument SET DATUMPOZ=NULL WHERE TIPBLAG='F' AND BLAGID=0 AND TIPDOK=104 AND BRDOK=@n", ("@n", h.Number));

        var (saved, _) = await new FinancialDocumentService().LoadAsync("F", 0, 104, h.Number);
        // When DATUMPOZ is null, LoadAsync falls back to the document date as ReferenceDate, and
        // posting still balances.
        Assert.Equal(Day(3, 11), saved!.ReferenceDate);
        Balanced(Journal(await new FinancialPostingService().PostAsync("F", 0, 104, h.Number)));
    }

    [Fact]
    public async Task A_cash_desk_receipt_and_payment_change_its_balance_and_the_receipt_posts_to_the_cash_account()
    {
        var desk = Partner("B");
        var objects = await new FinancialDocumentService().LoadObjectsAsync("B");
        Assert.Contains(objects, x => x.Id == desk);
        // The employee's counter-account 4500 is the credit side expected when the receipt is
        // posted.
        var uposlenik = Partner("U", konto: "2000", protuKonto: "4500");

        var receipt = Header(1, uposlenik, Day(2, 3), "", false, "B", desk);
        receipt.PartnerType = "U";
        await SaveAsync(receipt, Line(100, "Uplata pazara"));
        var payment = Header(51, uposlenik, Day(2, 4), "", false, "B", desk);
        payment.PartnerType = "U";
        await SaveAsync(payment, Line(40, "Akontacija"));

        // The balance is the 100 receipt minus the 40 payment, 60, returned as a double.
        Assert.Equal(60d, await new FinancialDocumentService().GetBalanceAsync("B", desk, 1));
        var gk = Journal(await new FinancialPostingService().PostAsync("B", desk, 1, receipt.Number));
        Balanced(gk);
        // The receipt debits the cash account 2051 and credits the employee's counter-account 4500
        // with 100.
        Assert.Contains(gk, x => (string)x[0] == "2051" && Convert.ToDecimal(x[1]) == 100m);
        Assert.Contains(gk, x => (string)x[0] == "4500" && Convert.ToDecimal(x[2]) == 100m);
    }

    [Fact]
    public async Task The_journal_lists_the_documents_of_the_period_and_the_partner_balance_sums_the_cash_desk()
    {
        var kupac = Partner();
        var h = await SaveAsync(Header(104, kupac, Day(6, 15), Unique("IRA-")), Line(50), Line(25, "Druga usluga"));
        var july = await SaveAsync(Header(104, kupac, Day(7, 1), Unique("IRA-")), Line(10));
        // Only June is queried, so the invoice dated 15 June is listed and the one dated 1 July is
        // not.
        var journal = await new FinancialReportService().LoadJournalAsync("F", 0, 104, Day(6, 1), Day(6, 30), true, "K", 0);
        Assert.Contains(journal.Table.Rows.Cast<System.Data.DataRow>(), r => Convert.ToInt32(r["BRDOK"]) == h.Number && Convert.ToInt32(r["KOMITID"]) == kupac);
        Assert.DoesNotContain(journal.Table.Rows.Cast<System.Data.DataRow>(), r => Convert.ToInt32(r["BRDOK"]) == july.Number);

        var desk = Partner("B");
        var uposlenik = Partner("U");
        var receipt = Header(1, uposlenik, Day(6, 3), "", false, "B", desk);
        receipt.PartnerType = "U";
        var line = Line(80);
        (line.TipKom, line.SifKom) = ("U", uposlenik);
        await SaveAsync(receipt, line);
        var cash = await new FinancialReportService().LoadJournalAsync("B", desk, 1, Day(6, 1), Day(6, 30), true, "U", 0);
        Assert.Single(cash.Table.Rows);
        var balance = await new FinancialReportService().LoadPartnerBalanceAsync("B", desk, "U", 2, false);
        // The employee's SALDO in the cash desk partner balance equals the single 80 receipt.
        Assert.Equal(80m, Convert.ToDecimal(balance.Rows.Cast<System.Data.DataRow>().Single(r => Convert.ToInt32(r["SIFRA"]) == uposlenik)["SALDO"]));
    }

    [Fact]
    public async Task An_invoice_is_fiscalised_on_the_TRING_device_and_a_refusal_leaves_it_unfiscalised()
    {
        // TringDevice is an in-process device at Url that records each received command and
        // answers with Reject's text when it is set.
        using var device = new TringDevice();
        var fiscal = new FinancialFiscalizationService(new FiscalRegistrySettings { System = "TRING", TringUrl = device.Url, TringOperator = "1" });
        var kupac = Partner(jib: "4200000000002");
        var h = await SaveAsync(Header(104, kupac, Day(10, 5), Unique("IRA-")), Line(58.50, "Servis"));

        var (saved, lines) = await new FinancialDocumentService().LoadAsync("F", 0, 104, h.Number);
        // FiscalizeAsync returns the device's fiscal number. The receipt carries the customer's
        // JIB as IDbroj and the price formatted as "58.50".
        Assert.Equal("1", await fiscal.FiscalizeAsync(saved!, lines, "Gotovina"));
        var receipt = device.Received.Single(x => x.Command == "stampatifiskalniracun").Body;
        Assert.Equal("4200000000002", receipt.Descendants("IDbroj").Single().Value);
        Assert.Equal("58.50", receipt.Descendants("Cijena").Single().Value);
        (saved, _) = await new FinancialDocumentService().LoadAsync("F", 0, 104, h.Number);
        Assert.Equal(("FISKALIZIRAN", "1"), (saved!.FiscalStatus, saved.FiscalNumber));
        // An already fiscalised document is refused a second time.
        await Assert.ThrowsAsync<InvalidOperationException>(() => fiscal.FiscalizeAsync(saved, lines, "Gotovina"));

        device.Reject = "Nema papira";
        var second = await SaveAsync(Header(104, kupac, Day(10, 6), Unique("IRA-")), Line(10, "Servis"));
        (saved, lines) = await new FinancialDocumentService().LoadAsync("F", 0, 104, second.Number);
        Assert.Contains("Nema papira", (await Assert.ThrowsAsync<TringRejectedException>(() => fiscal.FiscalizeAsync(saved!, lines, "Gotovina"))).Message);
        (saved, _) = await new FinancialDocumentService().LoadAsync("F", 0, 104, second.Number);
        // A rejected receipt is saved with status ODBIJEN and an empty fiscal number, and the
        // device's message surfaces in TringRejectedException.
        Assert.Equal(("ODBIJEN", ""), (saved!.FiscalStatus, saved.FiscalNumber));
    }

    [Fact]
    public async Task A_saved_invoice_is_exported_as_UBL_and_imported_back_with_its_customer()
    {
        // The company settings saved here become the supplier in the exported UBL.
        await new CompanyMemorandumService().SaveSettingsAsync(new CompanyPrintSettings { Naziv = "Test firma d.o.o.", Jib = "4200000000009", PdvBroj = "200000000009", Adresa = "Zmaja od Bosne 1", Mjesto = "Sarajevo" });
        var kupac = Partner(jib: "4200000000003", pdv: "200000000003");
        var reference = Unique("IRA-");
        var h = await SaveAsync(Header(104, kupac, Day(11, 2), reference), Line(117, "Održavanje"), Line(23.40, "Dijelovi"));
        var (saved, lines) = await new FinancialDocumentService().LoadAsync("F", 0, 104, h.Number);

        // FinancialDocumentWindow.EInvoiceExport_Click passes LoadAsync's lines on as they are
        var service = new EInvoiceService();
        var doc = await service.FromFinancialAsync(saved!, lines);
        var xml = service.ToUbl(doc);
        await service.RecordAsync('I', "FIN", "F", 0, 104, h.Number, doc, xml, "KREIRAN");

        var back = service.ParseUbl(xml);
        Assert.Equal(reference, back.InvoiceNumber);
        // Gross lines of 117 and 23.40 at 17% give net amounts 100 and 20, for a gross total of
        // 140.40.
        Assert.Equal([100m, 20m], back.Lines.Select(x => x.NetAmount));
        Assert.All(back.Lines, x => Assert.Equal(17m, x.VatRate));
        Assert.Equal(140.40m, back.GrossTotal);
        Assert.Equal("Test firma d.o.o.", back.Supplier.Name);
        Assert.Equal(("4200000000003", "200000000003"), (back.Customer.Jib, back.Customer.VatId));
        // FindPartnerAsync matches the parsed customer's identifiers back to the partner the
        // invoice was made for.
        Assert.Equal(kupac, (await service.FindPartnerAsync(back.Customer))!.Sifra);
        // RecordAsync stores exactly one outgoing ('I') row for the invoice number.
        Assert.Equal(1, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM dbo.talriNix_ERacunDokument WHERE BrojRacuna=@b AND Smjer='I'", ("@b", reference))));
    }

    [Fact]
    public async Task The_phone_receiver_of_the_AI_expense_input_answers_at_the_address_shown_for_the_phone_and_only_there()
    {
        // FinancialDocumentWindow › AI trošak → AiExpenseWindow.StartMobile: once Windows has the URL reservation, Pokreni(port); › 📱 Mobilni
        // shows the phone DajAdresuZaTelefon() with adresa + "/api/status" and adresa + "/api/dokument"
        var port = MobilniPrijem.SlobodanPort();
        using var server = new MobilniAiTrosakServer();
        server.Pokreni(port);
        // If the server did not start, ZadnjaGreska becomes the assertion's message.
        Assert.True(server.Pokrenut, server.ZadnjaGreska);
        await MobilniPrijem.OdgovaraSamoPodAdresomAsync(port, server.DajAdresuZaTelefon());
    }
}
