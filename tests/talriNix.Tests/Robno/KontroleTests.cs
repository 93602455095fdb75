/*
 * Tests the controls that stop or shape documents: min/max order proposals, the period lock with
 * its PIN and session override, a posting rule, and the per-object stock mode that decides on
 * negative stock. The lock and the posting rule apply to the whole shared database, so those tests
 * put them back in finally; other tests in the collection depend on the lock being off and the TKM
 * rule being on. The stock mode is saved for a freshly created object, so it needs no reset.
 */
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;
using talriNix.Shared.Inventory;
using talriNix.Tests.Common;
using Xunit;

namespace talriNix.Tests.Robno;

/// <summary>Min/max ordering, period lock and stock control, as DlgMinMaxNarudzba, DlgZakljucavanjePerioda and
/// StockControlSettingsWindow drive them.</summary>
[Collection(DatabaseCollection.Name)]
public class KontroleTests
{
    readonly DatabaseFixture _db;
    public KontroleTests(DatabaseFixture db) => _db = db;

    [Fact]
    public async Task Min_max_proposes_an_order_in_whole_packs_and_saves_it_per_supplier()
    {
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var vp = await data.KomitentAsync("V");
        var roba = await data.RobaAsync();
        // A stock of 3 at purchase price 5 and price 8.
        await data.PrimiAsync(vp, roba, 3, 5, 8);
        var repo = new MinMaxNarudzbaRepository(data.Cs);
        var red = (await repo.DajRedoveAsync("V", vp.Sifra, false, null, roba.SifRob.ToString())).Single();
        // With a minimum of 5 and a maximum of 12, the stock of 3 is below the minimum.
        red.MinKol = 5; red.MaxKol = 12;
        await repo.SnimiMinMaxAsync("V", vp.Sifra, new[] { red });

        // Read again after saving the limits; the proposal fills up to the maximum: 12 − 3 = 9.
        red = (await repo.DajRedoveAsync("V", vp.Sifra, true, null, roba.SifRob.ToString())).Single();
        Assert.Equal(9, red.PredlozenaKolicina);
        Assert.NotNull(red.DobavljacId);   // the supplier of the last calculation
        // Orders are saved per supplier, so this single supplier yields exactly one order.
        var narudzbe = await repo.SnimiNarudzbeAsync("V", vp.Sifra, 15, new[] { red }, "test");
        // The saved order item keeps the proposed 9.
        Assert.Equal(9, (await repo.DajStavkeNarudzbeAsync(narudzbe.Single().Id)).Single().Kolicina);
    }

    [Fact]
    public async Task Locked_period_refuses_a_document_until_the_PIN_unlocks_the_session()
    {
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var lockRepo = new PeriodLockRepository(data.Cs);
        var vp = await data.KomitentAsync("V");
        var roba = await data.RobaAsync();
        // Dated so that it falls inside the period locked below.
        var d = new RobniDokument { TipObj = "V", SifObj = vp.Sifra, TipDok = 1, TipKom = "K", KomitId = (await data.KomitentAsync("K")).Sifra, Datum = new DateTime(2020, 3, 1) };
        d.Stavke.Add(RobnoData.Stavka(roba, 1, 5, 8));
        var stari = await lockRepo.DajAsync();
        const string pin = "1234";
        try
        {
            // Locks the period holding the document's date; the third argument receives the PIN
            // only when none is stored yet.
            await lockRepo.SnimiAsync(new DateTime(2020, 12, 31), pin, stari.ImaPin ? null : pin);
            // Saving into the locked period is refused.
            Assert.Contains("zaključan", (await Assert.ThrowsAsync<InvalidOperationException>(() => data.Repo.SnimiDokumentAsync(d, 1, true))).Message);
            // A wrong PIN does not pass.
            Assert.False(await lockRepo.ProvjeriPinAsync("0000"));

            Assert.True(await lockRepo.ProvjeriPinAsync(pin));   // DlgZakljucavanjePerioda: Privremeno otključaj
            // A static session flag, so the finally block must reset it or later tests would run
            // unlocked.
            PeriodLockSession.PrivremenoOtkljucano = true;
            // With the flag set, the same save goes through and the document gets a number.
            await data.Repo.SnimiDokumentAsync(d, 1, true);
            Assert.True(d.BrDok > 0);
        }
        finally
        {
            PeriodLockSession.PrivremenoOtkljucano = false;
            // A null date lifts the lock again for the other tests on this database.
            await lockRepo.SnimiAsync(null, pin, null);
        }
    }

    [Fact]
    public async Task Locked_period_keeps_its_document_from_being_redated_out_and_its_stock_count_from_being_processed()
    {
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var lockRepo = new PeriodLockRepository(data.Cs);
        var vp = await data.KomitentAsync("V");
        var roba = await data.RobaAsync();
        // Receives 4 units, the stock both refusals below must leave untouched.
        await data.PrimiAsync(vp, roba, 4, 5, 8);
        var d = new RobniDokument { TipObj = "V", SifObj = vp.Sifra, TipDok = 1, TipKom = "K", KomitId = (await data.KomitentAsync("K")).Sifra, Datum = new DateTime(2020, 3, 1) };
        d.Stavke.Add(RobnoData.Stavka(roba, 1, 5, 8));
        // Saved before the lock exists, inside what then becomes the locked period.
        await data.Repo.SnimiDokumentAsync(d, 1, true);
        var popisi = new NivelacijaPopisRepository(data.Cs);
        var popis = await popisi.NoviAsync("V", vp.Sifra, 101, false);
        popis.Datum = new DateTime(2020, 3, 1);
        // A count of 3 against 4, saved but not yet processed.
        popis.Stavke.Single(s => s.SifRob == roba.SifRob).StvarnaKolicina = 3;
        await popisi.SnimiAsync(popis);
        var stari = await lockRepo.DajAsync();
        const string pin = "1234";
        try
        {
            await lockRepo.SnimiAsync(new DateTime(2020, 12, 31), pin, stari.ImaPin ? null : pin);
            // Moving the document out to an open date is still refused, because its saved date
            // lies in the locked period.
            d.Datum = DateTime.Today;
            Assert.Contains("zaključan", (await Assert.ThrowsAsync<InvalidOperationException>(() => data.Repo.SnimiDokumentAsync(d, 1))).Message);
            // Processing the count dated in the locked period is refused as well.
            Assert.Contains("zaključan", (await Assert.ThrowsAsync<InvalidOperationException>(() => popisi.ObradiPopisAsync(data.Cs, popis))).Message);
            // Stock stays at the 4 received, so neither refusal changed it.
            Assert.Equal(4, data.Stanje("V", vp.Sifra, roba.SifRob));
        }
        finally { await lockRepo.SnimiAsync(null, pin, null); }
    }

    [Fact]
    public async Task A_posting_rule_switched_off_stays_off_when_the_rules_are_read_again()
    {
        // DlgAutomatskoKnjizenjePodesenja: untick TKM for MP calculations, Snimi, open again
        var repo = new AutomatikaRepository(new RobnoData(await RobnoSession.OpenAsync(_db)).Cs);
        // The rule for object M and document type 1, the rule the retail-book test relies on for
        // immediate posting.
        var pravilo = (await repo.DajPraviloAsync("M", 1))!;
        try
        {
            pravilo.KnjiziTkm = false;
            await repo.SnimiDokumentaAsync(new[] { pravilo });
            Assert.False((await repo.DajPraviloAsync("M", 1))!.KnjiziTkm);
        }
        finally
        {
            // Switched back on so the calculation test keeps its immediate TKM posting.
            pravilo.KnjiziTkm = true;
            await repo.SnimiDokumentaAsync(new[] { pravilo });
        }
    }

    [Fact]
    public async Task Stock_control_mode_of_an_object_decides_whether_a_sale_may_go_below_zero()
    {
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var vp = await data.KomitentAsync("V");
        var roba = await data.RobaAsync();
        var kupac = await data.KomitentAsync("K");
        // Only 1 unit in stock, so selling 2 would leave −1.
        await data.PrimiAsync(vp, roba, 1, 5, 8);
        await using (var cn = new Microsoft.Data.SqlClient.SqlConnection(data.Cs))
        {
            await cn.OpenAsync();
            // Creates the settings storage if it is absent, before any mode is saved.
            await CompanyInventorySettings.EnsureAsync(cn);   // talriNix CompanyInventorySettingsWindow sets the mode
            await CompanyInventorySettings.SaveStockModeAsync(cn, null, "V", vp.Sifra, 2);   // minus zabranjen
        }
        var racun = new RobniDokument { TipObj = "V", SifObj = vp.Sifra, TipDok = 103, TipKom = "K", KomitId = kupac.Sifra, UplataId = 3 };
        racun.Stavke.Add(RobnoData.Stavka(roba, 2, 5, 8));
        // Saved as a draft first; the posting service applies the stock check.
        await data.Repo.SnimiDokumentAsync(racun, -1, true);
        // Refused even though the confirmation callback would answer yes.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => new RobnoKnjizenjeService(data.Cs, data.Repo).KnjiziAsync(racun, _ => true));
        Assert.Contains("zabranu minusa", ex.Message);
        // The stock stays at 1 after the refusal.
        Assert.Equal(1, data.Stanje("V", vp.Sifra, roba.SifRob));

        await using (var cn = new Microsoft.Data.SqlClient.SqlConnection(data.Cs))
        {
            await cn.OpenAsync();
            await CompanyInventorySettings.SaveStockModeAsync(cn, null, "V", vp.Sifra, 1);   // minus uz potvrdu
        }
        string? pitanje = null;
        // In this mode the callback receives a question, and answering true lets the sale post.
        await new RobnoKnjizenjeService(data.Cs, data.Repo).KnjiziAsync(racun, p => { pitanje = p; return true; });
        Assert.NotNull(pitanje);
        // 1 − 2 = −1 after posting.
        Assert.Equal(-1, data.Stanje("V", vp.Sifra, roba.SifRob));
    }
}
