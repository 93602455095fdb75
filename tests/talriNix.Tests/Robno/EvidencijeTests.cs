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
    readonly DatabaseFixture _db;
    public EvidencijeTests(DatabaseFixture db) => _db = db;

    [Fact]
    public async Task Stock_count_with_a_shortage_books_a_shortage_document_and_sets_the_stock()
    {
        // DlgNivelacijePopis: Novi (DajInicijalniPopis) → Snimi → Obradi popis
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var vp = await data.KomitentAsync("V");
        var roba = await data.RobaAsync();
        await data.PrimiAsync(vp, roba, 10, 5, 8);
        var repo = new NivelacijaPopisRepository(data.Cs);
        var popis = await repo.NoviAsync("V", vp.Sifra, 101, false);
        var stavka = popis.Stavke.Single(s => s.SifRob == roba.SifRob);
        Assert.Equal(10, stavka.Kolicina);
        stavka.StvarnaKolicina = 7;
        await repo.SnimiAsync(popis);

        var rez = await repo.ObradiPopisAsync(data.Cs, popis);

        Assert.True(rez.BrojManjka > 0 && rez.BrojViska == 0);
        Assert.Equal(7, data.Stanje("V", vp.Sifra, roba.SifRob));
        Assert.Equal(3, Convert.ToDouble(data.Scalar("SELECT SUM(KOLICINA) FROM RobaKartica WHERE TIPOBJ='V' AND SIFOBJ=@o AND TIPDOK=52 AND BRDOK=@b", ("@o", vp.Sifra), ("@b", rez.BrojManjka))));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.ObradiPopisAsync(data.Cs, popis));
    }

    [Fact]
    public async Task Price_level_document_is_saved_and_read_back()
    {
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var mp = await data.KomitentAsync("M");
        var roba = await data.RobaAsync();
        var repo = new NivelacijaPopisRepository(data.Cs);
        var niv = await repo.NoviAsync("M", mp.Sifra, 30, false);
        niv.Opis = "Nova cijena";
        niv.Stavke.Add(new NivelacijaPopisStavka { SifRob = roba.SifRob, Kolicina = 3, Nc = 4, StaraCijena = 9, NovaCijena = 10 });
        await repo.SnimiAsync(niv);

        var procitan = await repo.UcitajAsync("M", mp.Sifra, 30, niv.BrDok);

        Assert.Equal(3, procitan!.Stavke.Single().VrijednostNivelacije);
        Assert.Equal("Nova cijena", procitan.Opis);
    }

    [Fact]
    public async Task Daily_takings_list_the_shop_bills_of_the_day()
    {
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var mp = await data.KomitentAsync("M");
        var roba = await data.RobaAsync();
        await data.PrimiAsync(mp, roba, 5, 4, 11.7);
        var racun = new RobniDokument { TipObj = "M", SifObj = mp.Sifra, TipDok = 101, TipKom = "K", KomitId = 0, UplataId = 1 };
        racun.Stavke.Add(RobnoData.Stavka(roba, 2, 4, 11.7));
        await data.SnimiIKnjiziAsync(racun);

        var pazar = await new RobniPreglediRepository(data.Cs).DajPazarAsync("M", mp.Sifra, DateTime.Today, DateTime.Today);   // DlgPazar

        var red = pazar.Single(r => r.BrDok == racun.BrDok);
        Assert.Equal(23.4, red.Iznos, 2);
        Assert.Equal(20, red.Osnovica, 2);
        Assert.Equal(8, red.Nabavna, 2);
    }
}
