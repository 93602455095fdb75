/*
 * Checks the code-list saves of articles, partners, tariffs and expense codes through the
 * repository. Each test first opens the module as the Robno session does, then saves a record as
 * new, saves it again as an edit and reads it back through the methods the lists use. The tariff
 * test also checks that a tariff pointing at an account absent from the chart of accounts is
 * refused, and the expense test checks that an edit changes the row instead of adding one.
 */
using FinansWpf.Models;
using talriNix.Tests.Common;
using Xunit;

namespace talriNix.Tests.Robno;

/// <summary>Articles, partners, tariffs and expense codes, through FinansRepository as DlgRobaEdit, DlgKomitentEdit,
/// DlgTarifaEdit and DlgSifrarnikTroskova save them.</summary>
[Collection(DatabaseCollection.Name)]
public class SifarniciTests
{
    readonly DatabaseFixture _db;
    public SifarniciTests(DatabaseFixture db) => _db = db;

    [Fact]
    public async Task Article_is_created_and_edited_with_its_tariff_and_margins()
    {
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var tarife = await data.Repo.DajTarifeAsync();
        // The bar code takes a key from RobnoData.Key, so repeated runs never reuse a bar code
        // another test has saved.
        var r = new Roba { SifRob = await data.Repo.DajNovuSifruRobeAsync(), Naziv = "Kafa 200g", Jmj = "kom", BarKod = "387" + RobnoData.Key(), MinMarzaArtikla = 10, PredlozenaMarza = 25 };
        // The final true saves it as new; the second save below passes false and changes the same
        // SifRob.
        await data.Repo.SnimiRobuAsync(r, tarife[0].SifTar, 2, 1, 2, "K1", true);

        r.Naziv = "Kafa 250g";
        // The edit moves the article to the last tariff and changes the numeric arguments and the
        // category code, so the read-back proves the update replaced each of them.
        await data.Repo.SnimiRobuAsync(r, tarife[^1].SifTar, 3, 6, 2, "K2", false);

        var detalji = await data.Repo.DajDetaljeRobeAsync(r.SifRob);
        // Read back per the assertion: the second save's third, fourth and sixth arguments land in
        // MinKol, Pak and KatId.
        Assert.Equal((tarife[^1].SifTar, 3d, 6d, "K2"), (detalji.TarifaId, detalji.MinKol, detalji.Pak, detalji.KatId));
        Assert.Equal("Kafa 250g", (await data.Repo.DajRobuDetaljnoAsync("V", 1, r.SifRob))!.Naziv);
        // The margins set on the Roba object at creation survive the later edit, which did not
        // touch them.
        Assert.Equal((10d, 25d), ((await data.Repo.DajMarzeArtiklaAsync(r.SifRob)).Min, (await data.Repo.DajMarzeArtiklaAsync(r.SifRob)).Predlozena));
    }

    [Fact]
    public async Task Partner_is_created_and_edited_with_its_mail_address()
    {
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var k = new Komitent { Tip = "K", Sifra = await data.Repo.DajNovuSifruKomitentaAsync("K"), Naziv = "Kupac d.o.o.", Mjesto = "Mostar", IdBroj = "4200000000002", Pdv = true };
        await data.Repo.SnimiKomitentaAsync(k, true);
        k.Naziv = "Kupac d.d."; k.Mail = "racuni@kupac.ba";
        await data.Repo.SnimiKomitentaAsync(k, false);

        var procitan = await data.Repo.DajKomitentaDetaljnoAsync("K", k.Sifra);
        Assert.Equal(("Kupac d.d.", "Mostar", "4200000000002"), (procitan!.Naziv, procitan.Mjesto, procitan.IdBroj));
        Assert.Equal("racuni@kupac.ba", await data.Repo.UcitajMailKomitentaAsync("K", k.Sifra));
    }

    [Fact]
    public async Task Tariff_is_created_and_changed()
    {
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var t = new Tarifa { SifTar = await data.Repo.DajNovuSifruTarifeAsync(), Tar = "T10", Opis = "Snižena", Ppp = 10 };
        await data.Repo.SnimiTarifuAsync(t, true);
        t.Ppp = 8;
        await data.Repo.SnimiTarifuAsync(t, false);

        Assert.Equal(8, (await data.Repo.DajTarifeAsync()).Single(x => x.SifTar == t.SifTar).Ppp);
        // A new tariff whose Konto is not in the chart of accounts is refused with an
        // InvalidOperationException.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => data.Repo.SnimiTarifuAsync(new Tarifa { SifTar = t.SifTar + 1, Tar = "X", Konto = "999999" }, true));
        Assert.Contains("kontnom planu", ex.Message);
    }

    [Fact]
    public async Task Expense_codes_are_kept_in_the_table_the_calculation_costs_read()
    {
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        // Passing null creates a new code and returns it; passing that code back edits the same
        // entry.
        var sifra = await data.Repo.SnimiVrstuZavisnogTroskaAsync(null, "Carinski troškovi", "");
        await data.Repo.SnimiVrstuZavisnogTroskaAsync(sifra, "Carina i špedicija", "");

        Assert.Equal("Carina i špedicija", (await data.Repo.DajVrsteZavisnihTroskovaAsync()).Single(x => x.Sifra == sifra).Opis);
        // Exactly one TIP=1 row exists for the code, so the edit updated the row rather than
        // inserting a second one.
        Assert.Equal(1, Convert.ToInt32(data.Scalar("SELECT COUNT(*) FROM dbo.ZavisniTroskovi WHERE TIP=1 AND TROSAK=@s", ("@s", sifra))));
    }
}
