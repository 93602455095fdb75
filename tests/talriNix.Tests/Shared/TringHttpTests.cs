/*
 * Drives a fake Tring fiscal device over HTTP. The test logs in, prints a receipt that carries a
 * buyer, and checks that the device got the buyer's ID number while the diagnostic files written
 * to a temporary folder do not contain it. It then makes the device refuse and checks that
 * EnsureOk reports the refusal as a TringRejectedException carrying the device's message.
 */
using System.Xml.Linq;
using FiscalDevice;
using talriNix.Shared.Fiscal;
using Xunit;

namespace talriNix.Tests.Shared;

public class TringHttpTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own diagnostic folder, deleted in Dispose.
    /// </summary>
    readonly string _log = Directory.CreateTempSubdirectory("tring").FullName;
    public void Dispose() => Directory.Delete(_log, true);

    /// <summary>
    /// One item and one payment whose label comes from the payment mapping; a null buyer adds
    /// nothing, since XElement ignores null content.
    /// </summary>
    static XElement Receipt(XElement? buyer) => new("RacunZahtjev", new XElement("BrojZahtjeva", 7), new XElement("VrstaZahtjeva", 0),
        new XElement("NoviObjekat", buyer,
            new XElement("StavkeRacuna", new XElement("RacunStavka",
                new XElement("artikal", new XElement("Sifra", 1), new XElement("Naziv", "Artikal"), new XElement("JM", "KO"),
                    new XElement("Cijena", "11.70"), new XElement("Stopa", "E"), new XElement("Grupa", 0), new XElement("PLU", 0)),
                new XElement("Kolicina", "2"), new XElement("Rabat", "0"))),
            new XElement("VrstePlacanja", new XElement("VrstaPlacanja", new XElement("Oznaka", FiscalPaymentMapping.Tring("Gotovina")), new XElement("Iznos", "0"))),
            new XElement("Napomena", ""), new XElement("BrojRacuna", 0)));

    [Fact]
    public async Task A_receipt_reaches_the_device_with_its_buyer_and_a_refusal_is_reported_as_rejected()
    {
        using var device = new TringDevice();
        var login = new XElement("Operator", new XElement("BrojOperatora", "1"), new XElement("Lozinka", "0"));
        // Operator login must succeed before any receipt is sent.
        TringHttp.EnsureOk(await TringHttp.PostAsync(device.Url, "inicijalizacija", login, diagnosticFolder: _log), "Prijava");

        var buyer = TringBuyer.Build("K", 5, "Kupac d.o.o.", "Titova 1", "71000", "Sarajevo", "4200000000001", "");
        var answer = await TringHttp.PostAsync(device.Url, "stampatifiskalniracun", Receipt(buyer), diagnosticFolder: _log);
        TringHttp.EnsureOk(answer, "Račun");
        Assert.Equal("1", answer.Element("Odgovori")!.Element("Odgovor")!.Element("Vrijednost")!.Value);
        // Received[0] is the login request, so Received[1] is the receipt.
        Assert.Equal("4200000000001", device.Received[1].Body.Descendants("IDbroj").Single().Value);
        // No diagnostic file may hold the buyer's ID number.
        Assert.DoesNotContain(Directory.GetFiles(_log).Select(File.ReadAllText), x => x.Contains("4200000000001"));

        // Setting Reject makes the device answer the next request with this refusal text.
        device.Reject = "Nema papira";
        var refused = await TringHttp.PostAsync(device.Url, "stampatifiskalniracun", Receipt(null), diagnosticFolder: _log);
        Assert.Contains("Nema papira", Assert.Throws<TringRejectedException>(() => TringHttp.EnsureOk(refused, "Račun")).Message);
    }
}
