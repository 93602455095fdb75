using System.Globalization;
using talriNix.Shared.Numbers;

namespace FinansWpf.Services;

public sealed record PdvTroskaIznosi(decimal Osnovica, decimal Pdv, decimal Ukupno);

/// <summary>Preračun troška: osnovica, PDV i ukupno iz jednog poznatog iznosa i stope.</summary>
public static class PdvTroskaObracun
{
    public static CultureInfo Kultura { get; } = CultureInfo.GetCultureInfo("bs-Latn-BA");

    /// <summary>
    /// Derives the two missing amounts from the one named by izvor, rounding to 2 decimals with
    /// midpoints away from zero. Example: iznos 117, stopa 17 from Ukupno gives base 100.00 and VAT
    /// 17.00.
    /// </summary>
    public static PdvTroskaIznosi Izracunaj(decimal iznos, decimal stopa, PdvTroskaIzvor izvor)
    {
        if (stopa < 0) throw new InvalidOperationException("PDV stopa ne može biti negativna.");
        decimal osnovica = izvor switch
        {
            PdvTroskaIzvor.Osnovica => iznos,
            PdvTroskaIzvor.Ukupno => Math.Round(iznos * 100m / (100m + stopa), 2, MidpointRounding.AwayFromZero),
            _ => stopa == 0 ? throw new InvalidOperationException("Iz iznosa PDV-a se ne može izračunati osnovica uz stopu 0%.")
                            : Math.Round(iznos * 100m / stopa, 2, MidpointRounding.AwayFromZero)
        };
        decimal pdv = izvor switch
        {
            PdvTroskaIzvor.Pdv => iznos,
            PdvTroskaIzvor.Ukupno => iznos - osnovica,
            _ => Math.Round(osnovica * stopa / 100m, 2, MidpointRounding.AwayFromZero)
        };
        // From Ukupno the entered total is kept and VAT is the remainder, so the three amounts
        // always add up.
        return new PdvTroskaIznosi(osnovica, pdv, izvor == PdvTroskaIzvor.Ukupno ? iznos : osnovica + pdv);
    }

    public static decimal Procitaj(string tekst) =>
        DecimalInput.TryParse(tekst, out var v) ? v : throw new FormatException($"'{tekst}' nije ispravan iznos.");
}
