/*
 * Computes invoice line amounts for a goods item whose prices include VAT. Cijene derives the
 * gross and discounted unit prices, Red turns them into rounded line totals with VAT extracted,
 * and FiskalniRabat reuses Cijene to pick the discount to report.
 */
namespace FinansWpf.Services;

using FinansWpf.Models;

/// <summary>
/// Jedinstveni obračun stavke računa: prodajna cijena, cijena isporuke nakon rabata i PDV.
/// Iznosi se zaokružuju na 2 decimale.
/// </summary>
public sealed record RacunRed(decimal NetoCijena, decimal RabatProc, decimal PrijeRabata,
                       decimal RabatKm, decimal Osnovica, decimal Stopa, decimal Pdv, decimal Ukupno);

public static class RacunObracun
{
    /// <summary>
    /// Halves round away from zero, so 2.345 becomes 2.35.
    /// </summary>
    private static decimal R(decimal n) => decimal.Round(n, 2, MidpointRounding.AwayFromZero);

    public static (decimal prodajna, decimal isporuka, decimal rabatProc) Cijene(RobnaStavka s)
    {
        if (!double.IsFinite(s.Cijena) || !double.IsFinite(s.DuzCijena) || !double.IsFinite(s.Rabat))
            throw new InvalidOperationException("Neispravna cijena ili rabat.");
        decimal prodajna = (decimal)s.Cijena;
        decimal duza = (decimal)s.DuzCijena;
        decimal rabat = (decimal)s.Rabat;
        if (rabat < 0 || rabat > 100) throw new InvalidOperationException("Neispravna stopa rabata.");
        // Detects a Cijena that already has the discount in it: DuzCijena 100, Rabat 10, Cijena 90
        // gives gross 100 and delivery 90, while DuzCijena 0 discounts Cijena again to 81.
        bool vecNeto = rabat > 0 && duza > prodajna &&
                        Math.Abs(duza * (1m - rabat / 100m) - prodajna) < 0.00001m;
        decimal bruto = vecNeto ? duza : prodajna;
        decimal isporuka = vecNeto ? prodajna : prodajna * (1m - rabat / 100m);
        return (bruto, isporuka, rabat);
    }

    public static RacunRed Red(RobnaStavka s, bool obracunPdv)
    {
        var (prodajna, isporuka, rabatProc) = Cijene(s);
        decimal pdvProc = obracunPdv ? (decimal)s.PdvProc : 0m;
        if (pdvProc < 0 || pdvProc > 100 || rabatProc < 0 || rabatProc > 100)
            throw new InvalidOperationException("Neispravna stopa PDV-a ili rabat.");
        decimal kol = (decimal)s.Kolicina;
        // VAT is extracted from the inclusive total: quantity 2 at 11.70 with 17% gives 23.40, VAT
        // 3.40 and base 20.00; with prodajna 13 the pre-discount base is 22.22 and the discount
        // 2.22.
        decimal brutoIn = R(kol * isporuka);
        decimal pdvIn = R(kol * isporuka - kol * isporuka / (1m + pdvProc / 100m));
        decimal osnovicaIn = brutoIn - pdvIn;
        decimal osnovicaProd = R(kol * prodajna / (1m + pdvProc / 100m));
        return new RacunRed(prodajna / (1m + pdvProc / 100m), rabatProc, osnovicaProd,
                            osnovicaProd - osnovicaIn, osnovicaIn, pdvProc, brutoIn - osnovicaIn, brutoIn);
    }

    public static decimal FiskalniRabat(RobnaStavka s)
        => Cijene(s).isporuka == (decimal)s.Cijena ? 0m : (decimal)s.Rabat;
}
