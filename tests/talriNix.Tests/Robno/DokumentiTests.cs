/*
 * Runs the goods-document workflow end to end against a real company database. Each test opens a
 * RobnoSession on the shared fixture, gets partners, sites and articles from RobnoData, saves a
 * RobniDokument through the repository, and posts, unposts or reverses it with
 * RobnoKnjizenjeService. Results are checked through the service's result object and by querying
 * the stock, ledger, VAT-book and link tables directly. Ledger and VAT-book rows are found by a
 * label made of site type and code, a slash, document type, a dash and document number. Saving has
 * to come first, because posting and the label both use the BrDok that saving assigns.
 */
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;
using talriNix.Tests.Common;
using Xunit;

namespace talriNix.Tests.Robno;

/// <summary>The document window's jobs (MainWindow Snimi → FinansRepository.SnimiDokumentAsync, Knjiži/Rasknjiži →
/// RobnoKnjizenjeService), on the company database made by talriNix's installer.</summary>
[Collection(DatabaseCollection.Name)]
public class DokumentiTests
{
    /// <summary>
    /// Supplied by the xUnit collection; the tests keep no other state between them.
    /// </summary>
    readonly DatabaseFixture _db;
    public DokumentiTests(DatabaseFixture db) => _db = db;

    [Fact]
    public async Task Incoming_calculation_is_saved_posted_to_stock_and_finance_and_unposted()
    {
        // A new session per test, so no test depends on another's rows.
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var vp = await data.KomitentAsync("V");
        var dobavljac = await data.KomitentAsync("K");
        var roba = await data.RobaAsync();
        // TipDok 1 with a supplier partner (TipKom K) is the incoming calculation.
        var d = new RobniDokument { TipObj = "V", SifObj = vp.Sifra, TipDok = 1, TipKom = "K", KomitId = dobavljac.Sifra, BrFak = "F-1", Pdv = true };
        // 10 units at purchase price 5 and price 8.
        d.Stavke.Add(RobnaStavka(roba, 10, 5, 8));

        // Saving fills BrDok, which posting and the label below need.
        await data.Repo.SnimiDokumentAsync(d, 1, true);
        Assert.True(d.BrDok > 0);
        var svc = new RobnoKnjizenjeService(data.Cs, data.Repo);
        var rez = await svc.KnjiziAsync(d);

        // Poruka carries the reason when either the stock or the finance part fails.
        Assert.True(rez.RobnoKnjizeno && rez.Finansije.Uspjesno, rez.Poruka);
        var oznaka = $"V{vp.Sifra}/1-{d.BrDok}";
        Assert.Equal(10, data.Stanje("V", vp.Sifra, roba.SifRob));
        Assert.Equal(1, Convert.ToInt32(data.Scalar("SELECT COUNT(*) FROM RobaKartica WHERE TIPOBJ='V' AND SIFOBJ=@o AND TIPDOK=1 AND BRDOK=@b", ("@o", vp.Sifra), ("@b", d.BrDok))));
        // Debits minus credits summing to zero means the finance entry balances.
        Assert.Equal(0m, Convert.ToDecimal(data.Scalar("SELECT SUM(duguje-potrazuje) FROM GlavnaKnjiga WHERE brojdok=@d", ("@d", oznaka))));
        // The input VAT base is quantity times purchase price: 10 × 5 = 50.
        Assert.Equal(50m, Convert.ToDecimal(data.Scalar("SELECT SUM(OSNOVICA) FROM KufKifKartica WHERE TIP='U' AND talriNix_RobniDokument=@d", ("@d", oznaka))));

        // Unposting must clear stock, ledger and VAT-book rows, each checked below against zero.
        await svc.RasknjiziAsync(d);
        Assert.Equal(0, data.Stanje("V", vp.Sifra, roba.SifRob));
        Assert.Equal(0, Convert.ToInt32(data.Scalar("SELECT COUNT(*) FROM GlavnaKnjiga WHERE brojdok=@d", ("@d", oznaka))));
        Assert.Equal(0, Convert.ToInt32(data.Scalar("SELECT COUNT(*) FROM KufKifKartica WHERE talriNix_RobniDokument=@d", ("@d", oznaka))));
        // A document holding only its key, reloaded so that Knjizeno comes from the database and
        // not from the object in memory.
        var ponovo = new RobniDokument { TipObj = "V", SifObj = vp.Sifra, TipDok = 1, BrDok = d.BrDok };
        Assert.True(await data.Repo.UcitajDokumentAsync(ponovo));
        Assert.False(ponovo.Knjizeno);
    }

    [Fact]
    public async Task Proforma_becomes_an_invoice_that_posts_stock_out_and_the_KIF()
    {
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var vp = await data.KomitentAsync("V");
        var kupac = await data.KomitentAsync("K");
        var roba = await data.RobaAsync();
        // Stock of 10 first, so the invoice has goods to take out.
        await data.PrimiAsync(vp, roba, 10, 5, 11.7);
        // TipDok 102 is the proforma, saved but never posted itself.
        var predracun = new RobniDokument { TipObj = "V", SifObj = vp.Sifra, TipDok = 102, TipKom = "K", KomitId = kupac.Sifra, UplataId = 3 };
        predracun.Stavke.Add(RobnaStavka(roba, 2, 5, 11.7));
        await data.Repo.SnimiDokumentAsync(predracun, -1, true);

        // The returned invoice has document type 101, which the VAT-book label below uses.
        var racun = await data.Repo.PretvoriPredracunURacunAsync(predracun);   // MainWindow "Pretvori u račun"
        Assert.True(await data.Repo.UcitajDokumentAsync(racun));
        // The proforma's quantity carries over to the invoice.
        Assert.Equal(2, racun.Stavke.Single().Kolicina);
        var rez = await new RobnoKnjizenjeService(data.Cs, data.Repo).KnjiziAsync(racun);

        Assert.True(rez.RobnoKnjizeno && rez.Finansije.Uspjesno, rez.Poruka);
        // 10 received minus 2 invoiced leaves 8.
        Assert.Equal(8, data.Stanje("V", vp.Sifra, roba.SifRob));
        // Output VAT-book total with VAT is 2 × 11.7 = 23.4.
        Assert.Equal(23.4m, Convert.ToDecimal(data.Scalar("SELECT SUM(IZNOSSAPDV) FROM KufKifKartica WHERE TIP='I' AND talriNix_RobniDokument=@d", ("@d", $"V{vp.Sifra}/101-{racun.BrDok}"))));
        // Converting the same proforma again gives back the existing invoice's number and does not
        // make a second invoice.
        Assert.Equal(racun.BrDok, (await data.Repo.PretvoriPredracunURacunAsync(predracun)).BrDok);
    }

    [Fact]
    public async Task Retail_bill_takes_goods_out_of_the_shop()
    {
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var mp = await data.KomitentAsync("M");
        var roba = await data.RobaAsync();
        await data.PrimiAsync(mp, roba, 5, 4, 9.36);
        // KomitId 0 stands for a bill with no named customer.
        var racun = new RobniDokument { TipObj = "M", SifObj = mp.Sifra, TipDok = 101, TipKom = "K", KomitId = 0, UplataId = 1 };
        racun.Stavke.Add(RobnaStavka(roba, 1, 4, 9.36));

        // The retail bill is checked only for its stock effect, not for a finance result.
        var rez = await data.SnimiIKnjiziAsync(racun);

        Assert.True(rez.RobnoKnjizeno, rez.Poruka);
        // 5 received, 1 sold, leaves 4.
        Assert.Equal(4, data.Stanje("M", mp.Sifra, roba.SifRob));
        // Passes when fiscalisation was skipped or succeeded; only an attempted, failed one fails
        // the test.
        Assert.False(rez.FiskalizacijaPokusana && !rez.FiskalizacijaUspjesna, rez.Poruka);   // the shop has no fiscal device
    }

    [Fact]
    public async Task Customer_return_to_a_shop_puts_the_goods_back_at_their_retail_value_with_VAT()
    {
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var mp = await data.KomitentAsync("M");
        var roba = await data.RobaAsync();
        // TipDok 3 is a customer return into the shop; no receipt is needed first because stock
        // goes up.
        var povrat = new RobniDokument { TipObj = "M", SifObj = mp.Sifra, TipDok = 3, TipKom = "K", KomitId = (await data.KomitentAsync("K")).Sifra, UplataId = 1 };
        povrat.Stavke.Add(RobnaStavka(roba, 1, 4, 11.7));

        var rez = await data.SnimiIKnjiziAsync(povrat);

        Assert.True(rez.RobnoKnjizeno && rez.Finansije.Uspjesno, rez.Poruka);
        // Net debit of one account for this document's label.
        var konto = "SELECT SUM(duguje-potrazuje) FROM GlavnaKnjiga WHERE brojdok=@d AND konto=@k";
        var oznaka = $"M{mp.Sifra}/3-{povrat.BrDok}";
        Assert.Equal(11.7m, Convert.ToDecimal(data.Scalar(konto, ("@d", oznaka), ("@k", "1330"))));   // roba u prodavnici, at the retail price
        // The 11.7 retail value holds 1.7 VAT, since 11.7 / 1.17 = 10 net, so the VAT account is
        // credited 1.7.
        Assert.Equal(-1.7m, Convert.ToDecimal(data.Scalar(konto, ("@d", oznaka), ("@k", "1380"))));   // its VAT back in ukalkulisani PDV
    }

    [Fact]
    public async Task Transfer_between_shops_posts_its_automatic_receipt_and_unposts_with_it()
    {
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var izvor = await data.KomitentAsync("V");
        var odrediste = await data.KomitentAsync("V");
        var roba = await data.RobaAsync();
        await data.PrimiAsync(izvor, roba, 10, 5, 8);
        // TipDok 54 with a V partner moves goods to another wholesale site.
        var prenos = new RobniDokument { TipObj = "V", SifObj = izvor.Sifra, TipDok = 54, TipKom = "V", KomitId = odrediste.Sifra };
        prenos.Stavke.Add(RobnaStavka(roba, 4, 5, 8));

        var rez = await data.SnimiIKnjiziAsync(prenos);

        // AutomatskiPrijemBrDok is the number of the receipt created at the destination.
        Assert.True(rez.RobnoKnjizeno && rez.AutomatskiPrijemBrDok > 0, rez.Poruka);
        // 10 − 4 = 6 at the source, 4 at the destination.
        Assert.Equal(6, data.Stanje("V", izvor.Sifra, roba.SifRob));
        Assert.Equal(4, data.Stanje("V", odrediste.Sifra, roba.SifRob));
        var prijem = await data.Repo.DajPovezaniPrijemPrenosaAsync(prenos);
        // The linked receipt is TipDok 6 and carries the number the posting reported.
        Assert.Equal((6, rez.AutomatskiPrijemBrDok), (prijem!.TipDok, prijem.BrDok));

        // Unposting the transfer also takes its receipt away, so both sites return to 10 and 0 and
        // no linked receipt is found.
        await new RobnoKnjizenjeService(data.Cs, data.Repo).RasknjiziAsync(prenos);
        Assert.Equal(10, data.Stanje("V", izvor.Sifra, roba.SifRob));
        Assert.Equal(0, data.Stanje("V", odrediste.Sifra, roba.SifRob));
        Assert.Null(await data.Repo.DajPovezaniPrijemPrenosaAsync(prenos));
    }

    [Fact]
    public async Task Transfer_to_a_materials_warehouse_posts_its_materials_receipt()
    {
        // TIP 55 → RelocirajSkladiste: InventoryItemLinks makes the article's material and copies its assortment into MatAsortimani
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var vp = await data.KomitentAsync("V");
        var skladiste = await data.KomitentAsync("S");
        // The code comes from the repository so the assortment is a new one.
        var asortiman = new Asortiman { SifAsort = await data.Repo.DajNovuSifruAsortimanaAsync(), Naziv = "Asortiman " + RobnoData.Key() };
        await data.Repo.SnimiAsortimanAsync(asortiman, true);   // DlgAsortimani
        // The article belongs to this assortment, which the materials side copies when it makes
        // the material.
        var roba = await data.RobaAsync(asortiman: asortiman.SifAsort);
        await data.PrimiAsync(vp, roba, 10, 5, 8);
        // TipDok 55 sends goods to a type S partner, the materials warehouse.
        var prenos = new RobniDokument { TipObj = "V", SifObj = vp.Sifra, TipDok = 55, TipKom = "S", KomitId = skladiste.Sifra };
        prenos.Stavke.Add(RobnaStavka(roba, 4, 5, 8));

        var rez = await data.SnimiIKnjiziAsync(prenos);

        Assert.True(rez.RobnoKnjizeno && rez.AutomatskiPrijemBrDok > 0, rez.Poruka);
        Assert.Equal(6, data.Stanje("V", vp.Sifra, roba.SifRob));
        // The materials receipt lands in MaterijalKolicina under type S with the partner's code as
        // MAGID: 4 units.
        Assert.Equal(4, Convert.ToDouble(data.Scalar("SELECT SUM(KOLICINA) FROM MaterijalKolicina WHERE TIPMAG='S' AND MAGID=@m", ("@m", skladiste.Sifra))));
    }

    [Fact]
    public async Task Invoice_exported_as_UBL_reads_back_with_its_lines_and_finds_its_partner()
    {
        // MainWindow eRačun izvoz (FromRobnoAsync → ToUbl → RecordAsync) and eRačun uvoz (ParseUbl → FindPartnerAsync)
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var vp = await data.KomitentAsync("V");
        var kupac = await data.KomitentAsync("K");
        var roba = await data.RobaAsync();
        // RokPl 15 makes the due date 15 days after today.
        var racun = new RobniDokument { TipObj = "V", SifObj = vp.Sifra, TipDok = 101, TipKom = "K", KomitId = kupac.Sifra, RokPl = 15, BrFak = "N-7" };
        racun.Stavke.Add(RobnaStavka(roba, 1, 5, 61.43));
        // Saved but not posted; the export reads only the saved document.
        await data.Repo.SnimiDokumentAsync(racun, -1, true);
        var svc = new EInvoiceService(data.Cs);

        var izvoz = await svc.FromRobnoAsync(racun, kupac);
        var xml = svc.ToUbl(izvoz);
        // Stores the exported XML with direction 'I', which the count below checks.
        await svc.RecordAsync('I', racun, izvoz, xml, "KREIRAN");
        var uvoz = svc.ParseUbl(xml);

        // 61.43 gross gives 61.43 / 1.17 ≈ 52.50 net and 61.43 − 52.50 = 8.93 VAT.
        Assert.Equal((52.50m, 8.93m, 61.43m), (uvoz.NetTotal, uvoz.VatTotal, uvoz.GrossTotal));   // the price includes VAT, as the KIF posts it
        Assert.Equal((roba.SifRob.ToString(), 1m), (uvoz.Lines.Single().SellerItemId, uvoz.Lines.Single().Quantity));
        Assert.Equal(DateTime.Today.AddDays(15), uvoz.DueDate);
        // The parsed customer block is matched back to the same partner.
        Assert.Equal(kupac.Sifra, (await svc.FindPartnerAsync(uvoz.Customer))!.Sifra);
        Assert.Equal(1, Convert.ToInt32(data.Scalar("SELECT COUNT(*) FROM dbo.talriNix_ERacunDokument WHERE TIPOBJ='V' AND SIFOBJ=@o AND BRDOK=@b AND Smjer='I'", ("@o", vp.Sifra), ("@b", racun.BrDok))));

        // The same invoice exported again with PDV turned off.
        racun.Pdv = false;   // PDV unticked: no VAT, as the invoice and the KIF
        var bezPdv = svc.ParseUbl(svc.ToUbl(await svc.FromRobnoAsync(racun, kupac)));
        // Without VAT the whole 61.43 is net.
        Assert.Equal((61.43m, 0m, 61.43m), (bezPdv.NetTotal, bezPdv.VatTotal, bezPdv.GrossTotal));
    }

    [Fact]
    public async Task Storno_of_a_posted_invoice_posts_its_reverse_and_opens_a_linked_working_correction()
    {
        // RobnoPoslovanjeWindow Storno → RobnoKnjizenjeService.StornirajAsync → KreirajRadnuIspravkuNakonStornaAsync
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var vp = await data.KomitentAsync("V");
        var kupac = await data.KomitentAsync("K");
        var roba = await data.RobaAsync();
        await data.PrimiAsync(vp, roba, 10, 5, 8);
        // An invoice for 4 of the 10 received units, posted before the storno.
        var racun = new RobniDokument { TipObj = "V", SifObj = vp.Sifra, TipDok = 101, TipKom = "K", KomitId = kupac.Sifra, UplataId = 3 };
        racun.Stavke.Add(RobnaStavka(roba, 4, 5, 8));
        await data.SnimiIKnjiziAsync(racun);
        // Reloads the posted state into the object before it is reversed.
        Assert.True(await data.Repo.UcitajDokumentAsync(racun));

        // StornirajAsync returns the reversing document and its finance result.
        var (storno, fin, _) = await new RobnoKnjizenjeService(data.Cs, data.Repo).StornirajAsync(racun);
        // The correction is made unposted and dated as the storno.
        var ispravka = await data.Repo.KreirajRadnuIspravkuNakonStornaAsync(racun, storno, storno.Datum);

        Assert.True(storno.Knjizeno && fin.Uspjesno, fin.Poruka);
        // The reversal returns the 4 units, so stock is back to 10.
        Assert.Equal(10, data.Stanje("V", vp.Sifra, roba.SifRob));
        // The correction copies the original line and stays unposted.
        Assert.Equal((false, 4d), (ispravka.Knjizeno, ispravka.Stavke.Single().Kolicina));
        var veze = "SELECT COUNT(*) FROM dbo.VezeDokumenata WHERE IZVOR_TIPOBJ='V' AND IZVOR_SIFOBJ=@o AND IZVOR_TIPDOK=101 AND IZVOR_BRDOK=@b AND CILJ_BRDOK=@c AND VRSTAVEZE=@v";
        // One ISPRAVKA link from the original invoice to the correction.
        Assert.Equal(1, Convert.ToInt32(data.Scalar(veze, ("@o", vp.Sifra), ("@b", racun.BrDok), ("@c", ispravka.BrDok), ("@v", "ISPRAVKA"))));
        // One NAKON_STORNA link from the storno document to the same correction.
        Assert.Equal(1, Convert.ToInt32(data.Scalar(veze, ("@o", vp.Sifra), ("@b", storno.BrDok), ("@c", ispravka.BrDok), ("@v", "NAKON_STORNA"))));
        // A second correction after the same storno is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => data.Repo.KreirajRadnuIspravkuNakonStornaAsync(racun, storno, storno.Datum));
    }

    /// <summary>
    /// Shortcut to RobnoData.Stavka, taking quantity, purchase price and price as doubles.
    /// </summary>
    static RobnaStavka RobnaStavka(Roba r, double kolicina, double fc, double cijena) => RobnoData.Stavka(r, kolicina, fc, cijena);
}
