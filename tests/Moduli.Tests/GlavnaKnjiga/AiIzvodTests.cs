/*
 * Checks the AI bank-statement path from both ends, using a per-test tag and the GlavnaKnjiga
 * collection's database and session. The first test seeds learned links in dbo.AiRacunVeze. It
 * then runs one AI result through AiIzvodService in call order: PripremiAsync, then ZapamtiVeze,
 * then NapraviPrenos. The prepared rows go from one call to the next. The second test starts
 * MobilniAiIzvodServer on a free loopback port and checks which URL paths answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using NorneRia.AI;
using NorneRia.Services;
using Xunit;

namespace Moduli.Tests.GlavnaKnjiga
{
    /// <summary>GRID › AI Izvod: what FrmAiIzvod does with an AI result, through AiIzvodService, and its listener for the phone.</summary>
    [Collection("GlavnaKnjiga")]
    public class AiIzvodTests
    {
        private readonly GkOkolina _o;
        public AiIzvodTests(GkOkolina o) { _o = o; }

        [Fact]
        public void A_statement_is_prepared_from_learned_account_links_and_handed_over_balanced()
        {
            // Dropping the first eight digits of the tick count keeps the fast-changing tail, so
            // the bank account numbers built from it are new on each run and match only the links
            // this test inserts.
            string oznaka = DateTime.Now.Ticks.ToString().Substring(8);
            string kupci = Gk.NoviKonto("2110", "Kupci", "K"), banka = Gk.NoviKonto("1000", "Banka"), trosak = Gk.NoviKonto("5320", "Usluge");
            int kupac = Gk.NoviKomitent("K", "Kupac AI", kupci);
            string racunKupca = "1610" + oznaka, racunFirme = "1540" + oznaka, racunNovi = "1990" + oznaka;
            // Known customer account: link type 'K', carrying the customer's analytic type, code
            // and konto.
            Gk.Izvrsi("INSERT INTO dbo.AiRacunVeze(Racun,VrstaVeze,TipAnalitike,Analitika,Konto,Naziv,Banka) VALUES(@p0,'K','K',@p1,@p2,'Kupac AI','')", racunKupca, kupac, kupci);
            // The firm's own account, linked to the bank konto with no analytic; PripremiAsync
            // proposes it as PrijedlogKontaBanke.
            Gk.Izvrsi("INSERT INTO dbo.AiRacunVeze(Racun,VrstaVeze,TipAnalitike,Analitika,Konto,Naziv,Banka) VALUES(@p0,'O','-',0,@p1,'Račun firme','')", racunFirme, banka);
            DateTime d = new DateTime(_o.Godina, 8, 3);
            var ai = new AiIzvodRezultat
            {
                Uspjeh = true, Banka = "Banka", RacunFirme = racunFirme.Insert(3, "-"), BrojIzvoda = "77", DatumIzvoda = d,
                Transakcije = { new AiTransakcija { Iznos = 150m, Opis = "Uplata", Racun = racunKupca }, new AiTransakcija { Iznos = -40m, Opis = "Usluga", Racun = racunNovi, Tip = "ISPLATA" } }
            };

            // The async call is blocked on with Result, so the test stays synchronous.
            var p = AiIzvodService.PripremiAsync(ai).Result;
            Assert.True(p.Uspjesno);
            Assert.Equal(banka, p.PrijedlogKontaBanke);
            Assert.Equal((kupci, "K", kupac, 0m, 150m), (p.Stavke[0].Konto, p.Stavke[0].TipAnalitike, p.Stavke[0].Analitika, p.Stavke[0].Duguje, p.Stavke[0].Potrazuje));
            // An unknown account gets no konto and analytic '-'. A negative amount of -40 becomes
            // 40 on Duguje.
            Assert.Equal(("", "-", 40m), (p.Stavke[1].Konto, p.Stavke[1].TipAnalitike, p.Stavke[1].Duguje));

            p.Stavke[1].Konto = trosak;   // chosen by hand in FrmAiIzvod
            // The set holds the index of the row whose link should be learned. Only row 1, the
            // hand-picked one, is saved for racunNovi.
            AiIzvodService.ZapamtiVeze(p, banka, new HashSet<int> { 1 });
            Assert.Equal(trosak, Gk.Vrijednost("SELECT Konto FROM dbo.AiRacunVeze WHERE Racun=@p0", racunNovi));

            var prenos = AiIzvodService.NapraviPrenos(p, banka);
            // Two statement rows become four nalog rows: each transaction plus its opposite side
            // on the bank konto. Their totals balance.
            Assert.Equal(4, prenos.Redovi.Count);
            Assert.Equal(prenos.Redovi.Sum(r => r.Duguje), prenos.Redovi.Sum(r => r.Potrazuje));
            Assert.Equal(new[] { 150m, 40m }, prenos.Redovi.Where(r => r.Konto == banka).Select(r => r.Duguje + r.Potrazuje));
            Assert.All(prenos.Redovi, r => Assert.Equal(d, r.Valuta));
        }

        private static int Status(string url)
        {
            // Both branches return the status code. A 404 arrives as a WebException carrying the
            // response, and the filter catches only that case.
            try { using (var r = (HttpWebResponse)WebRequest.Create(url).GetResponse()) return (int)r.StatusCode; }
            catch (WebException ex) when (ex.Response is HttpWebResponse r) { using (r) return (int)r.StatusCode; }
        }

        [Fact]
        public void The_mobile_listener_answers_at_the_address_shown_for_the_phone_and_nowhere_else()
        {
            // Port 0 asks the OS for a free port. The listener is stopped right away so the server
            // can bind that number.
            var slobodan = new TcpListener(IPAddress.Loopback, 0);
            slobodan.Start();
            int port = ((IPEndPoint)slobodan.LocalEndpoint).Port;
            slobodan.Stop();
            using (var server = new MobilniAiIzvodServer())
            {
                server.Pokreni(port);
                Assert.True(server.Pokrenut, server.ZadnjaGreska);
                // The path part of the phone address is the prefix the server listens under. With
                // the trailing slash removed it can be joined with "/api/status".
                string put = new Uri(server.DajAdresuZaTelefon()).AbsolutePath.TrimEnd('/');
                Assert.Equal(200, Status("http://127.0.0.1:" + port + put + "/api/status"));
                // The same endpoint without the prefix must not be served.
                Assert.Equal(404, Status("http://127.0.0.1:" + port + "/api/status"));
            }
        }
    }
}
