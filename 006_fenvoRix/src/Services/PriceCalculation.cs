/*
 * Converts between cost, markup percent and VAT-inclusive price. Negative VAT counts as zero, and
 * a zero cost gives zero markup.
 */
namespace FinansWpf.Services;

public static class PriceCalculation
{
    public static double GrossFromMarkup(double nc, double markup, double vat) =>
        nc * (1 + markup / 100) * (1 + Math.Max(0, vat) / 100);

    public static double MarkupFromGross(double nc, double gross, double vat, double discount = 0) =>
        nc == 0 ? 0 :
            100 * ((gross / (1 + Math.Max(0, vat) / 100)) * (1 - Math.Clamp(discount, 0, 100) / 100) - nc) / nc;
}
