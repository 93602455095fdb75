/*
 * Integration tests that drive the stock repositories against the shared test database. Each test
 * builds a new object and article through RobnoData over a fresh RobnoSession, posts documents,
 * then reads the result back through the repository a window uses. The tests share one database
 * through the DatabaseFixture collection, so each one asserts only on rows tied to keys it just
 * created, such as its object's code or a document number. Order matters inside each test: stock
 * is received before it is counted, sold or listed, and a document is saved before it is
 * processed.
 */
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;
using talriNix.Tests.Common;
using Xunit;

namespace talriNix.Tests.Robno;

/// <summary>Nivelacija/popis, daily takings and the books and reports the main window's buttons open, through their repositories.</summary>
[Collection(DatabaseCollection.Name)]
public class EvidencijeTests
{
    /// <summary>
    /// Shared database fixture that xUnit injects for the collection; every test opens its own
    /// session on it.
    /// </summary>
    readonly DatabaseFixture _db;
    public EvidencijeTests(DatabaseFixture db) => _db = db;

    [Fact]
    public async Task Stock_count_with_a_shortage_books_a_shortage_document_and_sets_the_stock()
    {
        // DlgNivelacijePopis: Novi (DajInicijalniPopis) → Snimi → Obradi popis
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var vp = await data.KomitentAsync("V");
        var roba = await data.RobaAsync();
        // Receives 10 units at purchase price 5 and selling price 8, so the count below starts
        // from a book quantity of 10.
        await data.PrimiAsync(vp, roba, 10, 5, 8);
        var repo = new NivelacijaPopisRepository(data.Cs);
        // Type 101 starts a count already filled with the book stock of each article, which the
        // next two lines read and overwrite.
        var popis = await repo.NoviAsync("V", vp.Sifra, 101, false);
        var stavka = popis.Stavke.Single(s => s.SifRob == roba.SifRob);
        Assert.Equal(10, stavka.Kolicina);
        // Counting 7 against 10 on the books leaves a shortage of 3 and no surplus.
        stavka.StvarnaKolicina = 7;
        // The count is saved first, as the dialog's Snimi step does, and only then processed.
        await repo.SnimiAsync(popis);

        var rez = await repo.ObradiPopisAsync(data.Cs, popis);

        // A shortage document number is issued and no surplus one, since no article was counted
        // above its book quantity.
        Assert.True(rez.BrojManjka > 0 && rez.BrojViska == 0);
        Assert.Equal(7, data.Stanje("V", vp.Sifra, roba.SifRob));
        // The card rows of type 52 for this object under the shortage document's number add up to
        // the 3 missing units.
        Assert.Equal(3, Convert.ToDouble(data.Scalar("SELECT SUM(KOLICINA) FROM RobaKartica WHERE TIPOBJ='V' AND SIFOBJ=@o AND TIPDOK=52 AND BRDOK=@b", ("@o", vp.Sifra), ("@b", rez.BrojManjka))));
        // Processing the same count a second time is refused, so the stock cannot be reduced
        // twice.
        Assert.Contains("već obrađen", (await Assert.ThrowsAsync<InvalidOperationException>(() => repo.ObradiPopisAsync(data.Cs, popis))).Message);
    }

    [Fact]
    public async Task Price_level_document_is_saved_read_back_and_sets_the_selling_price()
    {
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var mp = await data.KomitentAsync("M");
        var roba = await data.RobaAsync();
        // Receives 3 units at purchase price 4 and selling price 9, matching the old price on the
        // item added below.
        await data.PrimiAsync(mp, roba, 3, 4, 9);
        var repo = new NivelacijaPopisRepository(data.Cs);
        // Type 30 starts the price-level document; it reads back with only the item added by hand.
        var niv = await repo.NoviAsync("M", mp.Sifra, 30, false);
        niv.Opis = "Nova cijena";
        niv.Stavke.Add(new NivelacijaPopisStavka { SifRob = roba.SifRob, Kolicina = 3, Nc = 4, StaraCijena = 9, NovaCijena = 10 });
        // Saving alone, with no separate processing step, already changes the article's selling
        // price, as the last assertion checks.
        await repo.SnimiAsync(niv);

        // Read back by object, type and the number that SnimiAsync put into niv.BrDok.
        var procitan = await repo.UcitajAsync("M", mp.Sifra, 30, niv.BrDok);

        // The level value is the quantity times the price change: 3 × (10 − 9) = 3.
        Assert.Equal(3, procitan!.Stavke.Single().VrijednostNivelacije);
        Assert.Equal("Nova cijena", procitan.Opis);
        Assert.Equal(10, (await data.Repo.DajRobuDetaljnoAsync("M", mp.Sifra, roba.SifRob))!.Cijena);   // the price the document window sells at
    }

    [Fact]
    public async Task Two_price_level_documents_begun_at_once_in_two_windows_are_both_kept()
    {
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var mp = await data.KomitentAsync("M");
        var roba = await data.RobaAsync();
        // Two repository instances act as two open windows, each starting a document before either
        // one is saved.
        var (prvi, drugi) = (new NivelacijaPopisRepository(data.Cs), new NivelacijaPopisRepository(data.Cs));
        var a = await prvi.NoviAsync("M", mp.Sifra, 30, false);
        var b = await drugi.NoviAsync("M", mp.Sifra, 30, false);
        (a.Opis, b.Opis) = ("Prva", "Druga");
        a.Stavke.Add(new NivelacijaPopisStavka { SifRob = roba.SifRob, Kolicina = 1, Nc = 4, StaraCijena = 9, NovaCijena = 10 });
        b.Stavke.Add(new NivelacijaPopisStavka { SifRob = roba.SifRob, Kolicina = 1, Nc = 4, StaraCijena = 10, NovaCijena = 11 });

        // Both documents began from the same state, so saving the second must not overwrite the
        // first.
        await prvi.SnimiAsync(a);
        await drugi.SnimiAsync(b);

        // Both documents are listed, the one saved later first.
        Assert.Equal(new[] { "Druga", "Prva" }, (await prvi.DajDokumenteAsync("M", mp.Sifra, 30)).Select(x => x.Opis).ToArray());
    }

    [Fact]
    public async Task Daily_takings_list_the_shop_bills_of_the_day()
    {
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var mp = await data.KomitentAsync("M");
        var roba = await data.RobaAsync();
        // Receives 5 units at purchase price 4 and selling price 11.7, so the sale below has stock
        // to draw on.
        await data.PrimiAsync(mp, roba, 5, 4, 11.7);
        // A bill with KomitId 0 and UplataId 1 for this object.
        var racun = new RobniDokument { TipObj = "M", SifObj = mp.Sifra, TipDok = 101, TipKom = "K", KomitId = 0, UplataId = 1 };
        racun.Stavke.Add(RobnoData.Stavka(roba, 2, 4, 11.7));
        await data.SnimiIKnjiziAsync(racun);

        var pazar = await new RobniPreglediRepository(data.Cs).DajPazarAsync("M", mp.Sifra, DateTime.Today, DateTime.Today);   // DlgPazar

        // The row is picked by this bill's number rather than assuming the list holds a single
        // row.
        var red = pazar.Single(r => r.BrDok == racun.BrDok);
        // Worked: 2 × 11.7 = 23.4 gross, 23.4 / 1.17 = 20 base, and 2 × 4 = 8 at purchase price.
        Assert.Equal(23.4, red.Iznos, 2);
        Assert.Equal(20, red.Osnovica, 2);
        Assert.Equal(8, red.Nabavna, 2);
    }

    [Fact]
    public async Task Wholesale_trade_book_gives_a_posted_document_a_lasting_number_that_labels_follow()
    {
        // DlgTkv: Prikaži → Knjiži u TK; MainWindow "Cijene dokumenta" reads the TK number for the labels
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var vp = await data.KomitentAsync("V");
        var roba = await data.RobaAsync();
        // Receives 10 units at purchase price 5 and price 8, so the book's inward value is 10 × 8
        // = 80.
        await data.PrimiAsync(vp, roba, 10, 5, 8);
        var tk = new RobniSpecijalniIzvjestajiRepository(data.Cs);
        // Creates the book's storage if it is absent; this must run before the book is read or
        // posted.
        await tk.OsigurajTkvEvidencijuAsync();
        // A null filter lists every document type; the object is new, so its one row is the
        // receipt.
        var red = (await tk.DajTkvAsync(vp.Sifra, DateTime.Today, DateTime.Today, null)).Single();
        Assert.Equal(red.BrDok, (await tk.DajTkvAsync(vp.Sifra, DateTime.Today, DateTime.Today, -1)).Single().BrDok);   // "Ostali" (tag -1): types other than 11, 12, 13
        // Before posting, the row has no book number and the label lookup finds none either.
        Assert.Null(red.TkvBroj);
        Assert.Equal(80, red.Ulaz, 2);
        Assert.Null(await data.Repo.DajBrojTkAsync("V", vp.Sifra, 1, red.BrDok, DateTime.Today));

        // Posting gives this object its first book number for the year.
        var broj = await tk.KnjiziTkvAsync(vp.Sifra, red.TipDok, red.BrDok, DateTime.Today.Year, "test");

        Assert.Equal(1, broj);
        Assert.Equal(1, (await tk.DajTkvAsync(vp.Sifra, DateTime.Today, DateTime.Today, null)).Single().TkvBroj);
        Assert.Equal(1, (await tk.DajTkvAsync(vp.Sifra, DateTime.Today, DateTime.Today, -1)).Single().TkvBroj);
        // Posting the same document again returns its existing number 1 instead of issuing 2.
        Assert.Equal(1, await tk.KnjiziTkvAsync(vp.Sifra, red.TipDok, red.BrDok, DateTime.Today.Year, "test"));
        // The labels now find the book number through the document's number and date.
        Assert.Equal(1, await data.Repo.DajBrojTkAsync("V", vp.Sifra, 1, red.BrDok, DateTime.Today));
    }

    [Fact]
    public async Task Retail_trade_book_numbers_a_posted_calculation_at_once_and_the_days_takings_on_request()
    {
        // posting an MP calculation books it in TKM (rule KNJIZI_TKM, ODMAH); DlgTkm numbers the day's takings
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var mp = await data.KomitentAsync("M");
        var roba = await data.RobaAsync();
        // A calculation for object M from a new supplier; the automatic rule for M and type 1
        // books it in the retail book during SnimiIKnjiziAsync.
        var kalk = new RobniDokument { TipObj = "M", SifObj = mp.Sifra, TipDok = 1, TipKom = "K", KomitId = (await data.KomitentAsync("K")).Sifra };
        kalk.Stavke.Add(RobnoData.Stavka(roba, 5, 4, 11.7));
        var rez = await data.SnimiIKnjiziAsync(kalk);
        // On failure the message shows the posting message and the book error together.
        Assert.True(rez.TkmBroj == 1, rez.Poruka + " " + rez.TkmGreska);
        var racun = new RobniDokument { TipObj = "M", SifObj = mp.Sifra, TipDok = 101, TipKom = "K", KomitId = 0, UplataId = 1 };
        racun.Stavke.Add(RobnoData.Stavka(roba, 2, 4, 11.7));
        // The sale gets no book row of its own; it enters the book through the day's takings row
        // picked below.
        await data.SnimiIKnjiziAsync(racun);

        var tkm = new RobniSpecijalniIzvjestajiRepository(data.Cs);
        // JePazar marks the takings row among the book's rows.
        var pazar = (await tkm.DajTkmAsync(mp.Sifra, DateTime.Today, DateTime.Today)).Single(x => x.JePazar);
        // The takings row carries the bill's 2 × 11.7 = 23.4 as outflow.
        Assert.Equal(23.4, pazar.Izlaz, 2);
        // Numbering continues after the calculation's 1, so the takings get 2.
        Assert.Equal(2, await tkm.KnjiziTkmAsync(pazar, "test"));
        Assert.Equal(new int?[] { 1, 2 }, (await tkm.DajTkmAsync(mp.Sifra, DateTime.Today, DateTime.Today)).Select(x => x.TkmBroj).ToArray());
        Assert.Equal(1, await data.Repo.DajBrojTkAsync("M", mp.Sifra, 1, kalk.BrDok, DateTime.Today));   // labels of the calculation
    }

    [Fact]
    public async Task Article_card_partner_card_and_supplier_turnover_show_the_posted_documents()
    {
        // DlgKarticaArtikla, DlgKarticaKomitenta, DlgPrometDobavljacaPoKupcima
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var vp = await data.KomitentAsync("V");
        var roba = await data.RobaAsync();
        var dobavljac = await data.KomitentAsync("K");
        var kupac = await data.KomitentAsync("K");
        var kalk = new RobniDokument { TipObj = "V", SifObj = vp.Sifra, TipDok = 1, TipKom = "K", KomitId = dobavljac.Sifra };
        kalk.Stavke.Add(RobnoData.Stavka(roba, 10, 5, 8));
        // Receives 10 units from the supplier; the bill below then sells 3 of them to the buyer,
        // and both are posted.
        await data.SnimiIKnjiziAsync(kalk);
        var racun = new RobniDokument { TipObj = "V", SifObj = vp.Sifra, TipDok = 101, TipKom = "K", KomitId = kupac.Sifra, UplataId = 3 };
        racun.Stavke.Add(RobnoData.Stavka(roba, 3, 5, 8));
        await data.SnimiIKnjiziAsync(racun);

        var stanje = await new RobniPreglediRepository(data.Cs).DajStanjeArtiklaPoObjektimaAsync(roba.SifRob);
        // 10 in and 3 out leave 7 at this object.
        Assert.Equal(7, stanje.Single(s => s.TipObj == "V" && s.SifObj == vp.Sifra).Kolicina);
        // The report named kartica, for one day and this object, with the article range starting
        // and ending at the same code.
        var kartica = await new IzvjestajRepository(data.Cs).DajIzvjestajAsync("kartica", DateTime.Today, DateTime.Today, false, "V", vp.Sifra, false, roba.SifRob, roba.SifRob);
        // Stanje is the running balance: an opening row of 0, then 10 after the calculation, then
        // 7 after the bill.
        Assert.Equal(new[] { 0d, 10d, 7d }, kartica.Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToDouble(r["Stanje"])).ToArray());

        // Only the bill involves the buyer, so the buyer's card lists just that document.
        var kupcu = await data.Repo.DajKarticuKomitentaAsync("K", kupac.Sifra, DateTime.Today, DateTime.Today, true);
        Assert.Equal(racun.BrDok, kupcu.Single().BrDok);
        var promet = await new RobniSpecijalniIzvjestajiRepository(data.Cs).DajPrometDobavljacaPoKupcimaAsync(dobavljac.Sifra, "K", DateTime.Today, DateTime.Today);
        // The supplier's goods sold to this buyer add up to the 3 units on the bill.
        Assert.Equal(3, promet.Single(p => p.KupacId == kupac.Sifra).UkupnaKolicina);
    }

    [Fact]
    public async Task Dashboard_counts_the_objects_stock_and_unposted_documents()
    {
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var vp = await data.KomitentAsync("V");
        var roba = await data.RobaAsync();
        // Receives 4 units at purchase price 5, a stock value of 4 × 5 = 20.
        await data.PrimiAsync(vp, roba, 4, 5, 8);
        var radni = new RobniDokument { TipObj = "V", SifObj = vp.Sifra, TipDok = 101, TipKom = "K", KomitId = (await data.KomitentAsync("K")).Sifra };
        radni.Stavke.Add(RobnoData.Stavka(roba, 1, 5, 8));
        // Saved as a draft and not posted, so it leaves the stock value at 20 and counts as the
        // one unposted document.
        await data.Repo.SnimiDokumentAsync(radni, -1, true);

        var dash = new RobnoDashboardRepository(data.Cs);
        var sazetak = await dash.DajSazetakAsync("V", vp.Sifra);
        Assert.Equal((20d, 1), (sazetak.VrijednostZaliha, sazetak.NeknjizeniDokumenti));
        // The draft also appears among the documents flagged for attention.
        Assert.Contains(await dash.DajDokumenteZaPaznjuAsync("V", vp.Sifra), x => x.BrDok == radni.BrDok);
    }
}
