using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;
using Microsoft.Data.SqlClient;

namespace talriNix.Tests.Robno;

/// <summary>Each test's own rows, made through the repository the windows call, with keys no other test uses.</summary>
sealed class RobnoData(string cs)
{
    // steps of 1000, so that the windows' own "next code" (MAX+1) between two keys never meets the next key
    static int _next = (int)(DateTime.UtcNow.Ticks % 1_000_000) * 1000 % 900_000_000 + 100_000_000;
    /// <summary>
    /// Interlocked keeps parallel tests from getting the same key. The start lies in
    /// 100,000,000..999,999,000; ticks ending in 123456 give 223,456,000. Even after a million
    /// calls, a key stays below int.MaxValue.
    /// </summary>
    public static int Key() => Interlocked.Add(ref _next, 1000);

    public FinansRepository Repo { get; } = new(cs);

    /// <summary>The company scripts seed KUF types O/A/U/P; AutomatskoKnjizenjeService files a domestic supplier's invoice under
    /// R (VAT payer) or N (KomitentPoreznaVrsta.Odaberi). Until the scripts carry them, the tests that post to KUF add them.</summary>
    public string Cs => cs;

    /// <summary>An object (VP 'V' or MP 'M') or a partner ('K', customers and suppliers alike), as the Komitenti tab saves it.</summary>
    public async Task<Komitent> KomitentAsync(string tip, bool pdv = true)
    {
        // Each partner gets its own municipality and refers to it by SifOpst.
        var opstina = new Opstina { Sifra = await Repo.DajNovuSifruOpstineAsync(), Naziv = "Sarajevo", Lokacija = 0 };
        await Repo.SnimiOpstinuAsync(opstina, true);
        var sifra = Key();
        // Each Key() call takes a fresh key. IdBroj comes out at 13 digits and PdvBroj at 12,
        // since a key has at most 10.
        var k = new Komitent { Tip = tip, Sifra = sifra, Naziv = $"Test {tip}{sifra}", Adresa = "Ulica 1", Mjesto = "Sarajevo", IdBroj = $"4{Key():D12}", PdvBroj = $"2{Key():D11}", Pdv = pdv, SifOpst = opstina.Sifra };
        await Repo.SnimiKomitentaAsync(k, true);
        return k;
    }

    /// <summary>An article with the first 17% tariff, as DlgRobaEdit saves it.</summary>
    public async Task<Roba> RobaAsync(double nc = 0, int asortiman = 0)
    {
        // Throws if the database has no 17% tariff. Ppp is a double, so it is compared with a
        // tolerance.
        var tarifa = (await Repo.DajTarifeAsync()).First(t => Math.Abs(t.Ppp - 17) < 0.001);
        var r = new Roba { SifRob = Key(), Naziv = "Artikal " + Key(), Jmj = "kom", Nc = nc, PdvProc = 17, Asortiman = asortiman };
        await Repo.SnimiRobuAsync(r, tarifa.SifTar, 0, 1, 2, "", true);
        return r;
    }

    public static RobnaStavka Stavka(Roba r, double kolicina, double fc, double cijena) => new()
    {
        Rbr = 1, SifRob = r.SifRob, NazivRobe = r.Naziv, Jmj = r.Jmj, Kolicina = kolicina,
        Fc = fc, Nc = fc, Cijena = cijena, DuzCijena = cijena, PdvProc = 17
    };

    /// <summary>Snimi, then Knjiži, as the document window does.</summary>
    public async Task<RobnoKnjizenjeRezultat> SnimiIKnjiziAsync(RobniDokument d)
    {
        // Documents with TipDok over 50 (sales such as 101, 103) are saved with sign −1, the rest
        // with +1.
        await Repo.SnimiDokumentAsync(d, d.TipDok > 50 ? -1 : 1, true);
        return await new RobnoKnjizenjeService(cs, Repo).KnjiziAsync(d);
    }

    /// <summary>Goods received into an object by a posted incoming calculation (TIP 1) from a new supplier.</summary>
    public async Task PrimiAsync(Komitent objekat, Roba roba, double kolicina, double fc, double cijena)
    {
        var dobavljac = await KomitentAsync("K");
        var d = new RobniDokument { TipObj = objekat.Tip, SifObj = objekat.Sifra, TipDok = 1, TipKom = "K", KomitId = dobavljac.Sifra, BrFak = "F-" + Key() };
        d.Stavke.Add(Stavka(roba, kolicina, fc, cijena));
        var rez = await SnimiIKnjiziAsync(d);
        // A failed receipt stops the test here, with the posting message, instead of at a later
        // stock check.
        if (!rez.RobnoKnjizeno) throw new InvalidOperationException(rez.Poruka);
    }

    public object? Scalar(string sql, params (string, object)[] args)
    {
        using var cn = new SqlConnection(cs);
        cn.Open();
        using var cmd = new SqlCommand(sql, cn);
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v);
        return cmd.ExecuteScalar();
    }

    /// <summary>
    /// Returns 0 when the article has no stock rows in the object.
    /// </summary>
    public double Stanje(string tipObj, int sifObj, int sifRob) =>
        Convert.ToDouble(Scalar("SELECT ISNULL(SUM(KOLICINA),0) FROM RobaKolicina WHERE TIPOBJ=@t AND SIFOBJ=@o AND SIFROB=@r", ("@t", tipObj), ("@o", sifObj), ("@r", sifRob)));
}
