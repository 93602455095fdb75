using FinansWpf.Models;

namespace FinansWpf.Services;

/// <summary>
/// Obračun prodaje polovnog vozila po posebnom postupku (marža): PDV je sadržan u pozitivnoj
/// razlici naplate i otkupa; firma van PDV-a ne obračunava PDV.
/// </summary>
public static class PolovnaVozilaObracun
{
    public static ObracunPolovnogVozila Izracunaj(PolovnoVozilo v)
    {
        if (v.OtkupnaCijena < 0 || v.KapitalizovaniTroskovi < 0 || v.OstaliTroskovi < 0 || v.ProdajnaCijena < 0 || v.RabatKm < 0)
            throw new InvalidOperationException("Iznosi vozila ne mogu biti negativni.");
        if (v.RabatKm > v.ProdajnaCijena) throw new InvalidOperationException("Rabat ne može biti veći od prodajne cijene.");
        if (v.StopaPdv < 0 || v.StopaPdv >= 100) throw new InvalidOperationException("Neispravna stopa PDV-a.");
        decimal naplata = R2(v.ProdajnaCijena - v.RabatKm);
        decimal nc = R2(v.OtkupnaCijena + v.KapitalizovaniTroskovi);
        // The margin uses the purchase price alone. Capitalised costs enter only through nc, in
        // the profit.
        decimal razlika = naplata - v.OtkupnaCijena;
        decimal sPdv = !v.FirmaPdvObveznik || v.Rezim == PoreskiRezimVozila.FirmaVanPdv ? 0m
            : v.Rezim == PoreskiRezimVozila.RedovniPdv ? naplata : Math.Max(0m, razlika);
        decimal osnovica = R2(sPdv * 100m / (100m + v.StopaPdv));
        decimal pdv = sPdv - osnovica;
        decimal prihod = naplata - pdv;
        // The last value is profit: revenue less nc and other costs.
        return new ObracunPolovnogVozila(naplata, v.OtkupnaCijena, nc, razlika, osnovica, pdv, prihod, prihod - nc - v.OstaliTroskovi);
    }

    private static decimal R2(decimal x) => Math.Round(x, 2, MidpointRounding.AwayFromZero);
}
