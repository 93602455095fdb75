/*
 * Tests the used-vehicle margin scheme end to end. The Dokument helper turns one
 * PolovnaVozilaObracun.Izracunaj calculation into a purchase or a sale document, and each document
 * is saved and then posted by RobnoKnjizenjeService. The test checks the stock, the output VAT
 * rows, the general ledger and the vehicle list. The purchase is posted before the sale so that
 * there is a unit to sell.
 */
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;
using talriNix.Tests.Common;
using Xunit;

namespace talriNix.Tests.Robno;

/// <summary>Used vehicles under the margin scheme, as PolovnaVozilaWindow saves and posts them.</summary>
[Collection(DatabaseCollection.Name)]
public class PolovnaVozilaTests
{
    readonly DatabaseFixture _db;
    public PolovnaVozilaTests(DatabaseFixture db) => _db = db;

    static RobniDokument Dokument(Komitent vp, Komitent partner, int tipDok, PolovnoVozilo v)
    {
        // Every item price comes from this one calculation, so the purchase and the sale use the
        // same figures.
        var o = PolovnaVozilaObracun.Izracunaj(v);
        var d = new RobniDokument { TipObj = "V", SifObj = vp.Sifra, TipDok = tipDok, TipKom = "K", KomitId = partner.Sifra, Pdv = true, BrFak = v.BrojUgovora, UplataId = 3, PolovnoVozilo = v };
        // Fc is the buy-out price, ZavisniTrosak the gap up to the book purchase price, and Cijena
        // the price charged.
        d.Stavke.Add(new RobnaStavka { Rbr = 1, SifRob = v.SifRob, NazivRobe = v.Naziv, Jmj = "kom", Kolicina = 1, Fc = (double)o.Otkup, ZavisniTrosak = (double)(o.KnjigovodstvenaNc - o.Otkup), Nc = (double)o.KnjigovodstvenaNc, Cijena = (double)o.Naplata, DuzCijena = (double)o.Naplata, PdvProc = 17 });
        return d;
    }

    [Fact]
    public async Task A_bought_vehicle_is_sold_with_VAT_only_on_the_margin()
    {
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var vozila = new PolovnaVozilaRepository(data.Cs);
        await vozila.EnsureAsync();
        var vp = await data.KomitentAsync("V");
        // Seller and buyer are both registered without VAT.
        var prodavac = await data.KomitentAsync("K", pdv: false);
        var kupac = await data.KomitentAsync("K", pdv: false);
        var artikal = await data.RobaAsync();
        // Bought for 10000 with 500 capitalised costs, to be sold for 12340.
        var v = new PolovnoVozilo { SifRob = artikal.SifRob, Vin = "WVW" + RobnoData.Key(), Naziv = "Golf 7", TipObj = "V", SifObj = vp.Sifra, BrojUgovora = "U-1", OtkupnaCijena = 10000, KapitalizovaniTroskovi = 500, ProdajnaCijena = 12340, Rezim = PoreskiRezimVozila.Marza };
        var otkup = Dokument(vp, prodavac, 1, v);
        otkup.BrDok = await data.Repo.DajNoviDokumentAsync("V", vp.Sifra, 1);
        await data.Repo.SnimiDokumentAsync(otkup, 1);
        var rezOtkup = await new RobnoKnjizenjeService(data.Cs).KnjiziAsync(otkup);
        Assert.True(rezOtkup.Finansije.Uspjesno, rezOtkup.Poruka);
        // Posting the purchase puts one vehicle in stock.
        Assert.Equal(1, data.Stanje("V", vp.Sifra, artikal.SifRob));

        var prodaja = Dokument(vp, kupac, 101, v);
        prodaja.BrDok = await data.Repo.DajNoviDokumentAsync("V", vp.Sifra, 101);
        await data.Repo.SnimiDokumentAsync(prodaja, -1);
        var rez = await new RobnoKnjizenjeService(data.Cs).KnjiziAsync(prodaja);

        // The sale posts to finance successfully and no fiscal receipt is attempted.
        Assert.True(rez.Finansije.Uspjesno && !rez.FiskalizacijaPokusana, rez.Poruka);
        Assert.Equal(0, data.Stanje("V", vp.Sifra, artikal.SifRob));
        // Output VAT rows are keyed by object, type and number in this form.
        var kif = $"V{vp.Sifra}/101-{prodaja.BrDok}";
        // VAT falls only on the margin over the buy-out price: 12340 − 10000 = 2340 gross, 2340 /
        // 1.17 = 2000 base and 340 VAT; the 500 costs do not reduce it.
        Assert.Equal(2000m, Convert.ToDecimal(data.Scalar("SELECT SUM(OSNOVICA) FROM KufKifKartica WHERE TIP='I' AND talriNix_RobniDokument=@d", ("@d", kif))));
        Assert.Equal(340m, Convert.ToDecimal(data.Scalar("SELECT SUM(PDV) FROM KufKifKartica WHERE TIP='I' AND talriNix_RobniDokument=@d", ("@d", kif))));
        // The sale's general-ledger entries balance to zero.
        Assert.Equal(0m, Convert.ToDecimal(data.Scalar("SELECT SUM(duguje-potrazuje) FROM GlavnaKnjiga WHERE brojdok=@d", ("@d", kif))));
        var red = (await vozila.ListAsync("V", vp.Sifra)).Single(x => x.TipDok == 101);   // PolovnaVozilaWindow's list: Partner, Naplata
        // The list shows the buyer as partner and the full 12340 as the amount charged.
        Assert.Equal((kupac.Sifra, 12340d), (red.KomitId, red.Stavke[0].Vrijednost));
    }
}
