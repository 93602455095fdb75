/*
 * Tests fiscal receipts end to end. Each test starts a local TRING device that records every
 * command it receives, including the ones it refuses with a set message. It then saves the
 * object's fiscal settings to point at that device, posts a bill, and checks both the returned
 * status and the commands the device saw. With Automatski set, SnimiIKnjiziAsync sends the receipt
 * as part of posting; refused receipts and refunds are sent again through FiskalizacijaService.
 */
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;
using FiscalDevice;
using talriNix.Tests.Common;
using Xunit;

namespace talriNix.Tests.Robno;

/// <summary>Fiscal receipts on a TRING device (the stand-in in stubs/FiscalDevice, on 127.0.0.1), set up as
/// DlgFiskalnaPodesenja saves the object's fiscal settings.</summary>
[Collection(DatabaseCollection.Name)]
public class FiskalizacijaTests
{
    readonly DatabaseFixture _db;
    public FiskalizacijaTests(DatabaseFixture db) => _db = db;

    [Fact]
    public async Task A_posted_shop_bill_is_fiscalised_and_its_fiscal_storno_makes_a_reverse_and_a_corrected_copy()
    {
        // Disposed at the end of the test, which stops the device.
        using var device = new TringDevice();
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var mp = await data.KomitentAsync("M");
        var roba = await data.RobaAsync();
        await data.PrimiAsync(mp, roba, 5, 4, 11.7);
        // Automatski makes posting send the receipt, and the device's Url routes it to this test's
        // device.
        await new FiskalizacijaRepository(data.Cs).SnimiPostavkuAsync(new FiskalnaPostavka { TipObj = "M", SifObj = mp.Sifra, Sistem = "TRING", Automatski = true, TringUrl = device.Url });
        var racun = new RobniDokument { TipObj = "M", SifObj = mp.Sifra, TipDok = 101, TipKom = "K", KomitId = 0, UplataId = 1 };
        racun.Stavke.Add(RobnoData.Stavka(roba, 2, 4, 11.7));

        var rez = await data.SnimiIKnjiziAsync(racun);

        // If fiscalisation fails, the device's error message is shown.
        Assert.True(rez.FiskalizacijaUspjesna, rez.FiskalnaGreska);
        Assert.Equal("1", rez.FiskalniBroj);
        // The receipt command's XML body carries the item quantity of 2.
        var poslan = device.Received.Single(c => c.Command == "stampatifiskalniracun").Body;
        Assert.Equal("2", poslan.Descendants("Kolicina").Single().Value);

        // The correction sends a refund to the device, posts a reversing storno and creates a
        // corrected copy of the bill.
        var ispravka = await new FiskalnaIspravkaService(data.Cs, data.Repo).IspraviAsync(racun);   // MainWindow Storno

        Assert.Single(device.Received, c => c.Command == "stampatireklamiraniracun");
        Assert.Equal(5, data.Stanje("M", mp.Sifra, roba.SifRob));   // 5 − 2 sold + 2 back by the posted storno; the corrected copy is a draft
        // The corrected copy keeps the same 2 units but is left unposted.
        Assert.False(ispravka.Knjizeno);
        Assert.Equal(2, ispravka.Stavke.Single().Kolicina);
        var storno = await data.Repo.DajIstorijuDokumentaAsync("M", mp.Sifra, 101, racun.BrDok);
        Assert.Contains(storno, r => r.BrDok == ispravka.BrDok);
        // After the correction, the original bill reports a refunded status.
        Assert.Equal("REFUNDIRAN", (await new FiskalizacijaService(data.Cs).DajRefundStatusAsync(racun)).Status);
    }

    [Fact]
    public async Task A_receipt_and_a_refund_the_device_refused_are_sent_again_once_it_accepts()
    {
        // The device refuses every command with this message until Reject is cleared.
        using var device = new TringDevice { Reject = "Nema papira." };
        var data = new RobnoData(await RobnoSession.OpenAsync(_db));
        var mp = await data.KomitentAsync("M");
        var roba = await data.RobaAsync();
        await data.PrimiAsync(mp, roba, 5, 4, 11.7);
        await new FiskalizacijaRepository(data.Cs).SnimiPostavkuAsync(new FiskalnaPostavka { TipObj = "M", SifObj = mp.Sifra, Sistem = "TRING", Automatski = true, TringUrl = device.Url });
        var racun = new RobniDokument { TipObj = "M", SifObj = mp.Sifra, TipDok = 101, TipKom = "K", KomitId = 0, UplataId = 1 };
        racun.Stavke.Add(RobnoData.Stavka(roba, 2, 4, 11.7));
        // While the device refuses, posting returns a failed fiscalisation rather than throwing.
        Assert.False((await data.SnimiIKnjiziAsync(racun)).FiskalizacijaUspjesna);
        var fiskal = new FiskalizacijaService(data.Cs);

        device.Reject = null;
        // rucno: true resends the refused receipt by hand once the device accepts again.
        Assert.Equal("FISKALIZIRAN", (await fiskal.FiskalizujAsync(racun, rucno: true)).Status);   // MainWindow Fiskalizuj
        device.Reject = "Nema papira.";
        // A refused refund surfaces as an exception.
        await Assert.ThrowsAnyAsync<InvalidOperationException>(() => fiskal.RefundirajAsync(racun));
        device.Reject = null;
        Assert.Equal("REFUNDIRAN", (await fiskal.RefundirajAsync(racun)).Status);
        // The refused refund still reached the device, so it logged two refund commands.
        Assert.Equal(2, device.Received.Count(c => c.Command == "stampatireklamiraniracun"));
    }
}
