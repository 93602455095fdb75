/*
 * Sets an article's margin floor and its suggested margin from the article's own margin, its
 * assortment's margin and a proposed percentage. It then checks a selling price against that floor
 * and throws InvalidOperationException when either rule is broken.
 */
using System;
using System.Text.Json;

namespace FinansWpf.Services;

public sealed record MarzaArtikla(double Minimum,
                                       double Predlozena)
{
    public static MarzaArtikla Odredi(double artikal,
                                            double asortiman,
                                            double predlozena)
    {
        if (!double.IsFinite(artikal) ||
            !double.IsFinite(asortiman) ||
            !double.IsFinite(predlozena) ||
            artikal < 0 || asortiman < 0 || predlozena < 0)
        {
            throw new InvalidOperationException(
                "Marže moraju biti konačni nenegativni brojevi.");
        }

        // The floor is the larger of the article and assortment margins, and the suggestion is
        // never below it: 10, 15 and 12 give Minimum 15 and Predlozena 15.
        var minimum = Math.Max(artikal, asortiman);
        return new(minimum, Math.Max(minimum, predlozena));
    }

    public void Provjeri(double nc,
                         double cijena,
                         double pdv,
                         int sifra)
    {
        if (Minimum <= 0 || nc <= 0) return;

        double min = PriceCalculation.GrossFromMarkup(nc, Minimum, pdv);

        // The 1e-7 slack lets a price equal to the floor pass despite rounding. A NaN or infinite
        // price always throws.
        if (!double.IsFinite(cijena) || cijena + 1e-7 < min)
        {
            throw new InvalidOperationException(
                $"Artikal {sifra}: prodajna cijena je ispod minimalne marže {Minimum:N2}%. Minimalna cijena sa PDV-om: {min:N4} KM.");
        }
    }
}
