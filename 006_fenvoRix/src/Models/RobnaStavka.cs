/*
 * Models one goods line item with change notification for WPF bindings. Quantities, prices,
 * discounts and the VAT percent live in backing fields, and every other figure is computed on each
 * read. Setters of calculation inputs go through Set, which raises PropertyChanged for the field
 * and then for every derived name, so bound totals refresh without tracking dependencies. The
 * discount-related amounts are delegated to RacunObracun.Cijene and RacunObracun.Red. Three
 * derived properties also have setters that convert a target amount back into the stored price
 * fields.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using FinansWpf.Services;

namespace FinansWpf.Models;

public sealed class RobnaStavka : INotifyPropertyChanged
{
    private int _rbr;
    private int _sifRob;
    private string _barKod = "";
    private string _nazivRobe = "";
    private string _jmj = "";
    private string _gridArtikalUpit = "";
    private double _kolicina;
    private double _fc;
    private double _zavisniTrosak;
    private double _nc;
    private double _ruc;
    private double _cijena;
    private double _duzCijena;
    private double _rabat;
    private double _pdvProc;
    /// <summary>
    /// Starts true; read by CijenaBezPdvNakonRabata and passed to RacunObracun.Red for the base and
    /// VAT after discount.
    /// </summary>
    private bool _obracunPdv = true;
    private double _ulazniRabat;
    private double _ulaznaBaznaFc;

    public int Rbr { get => _rbr; set => Set(ref _rbr, value); }
    public int SifRob { get => _sifRob; set => Set(ref _sifRob, value); }
    public string BarKod { get => _barKod; set => Set(ref _barKod, value ?? ""); }
    public string NazivRobe { get => _nazivRobe; set => Set(ref _nazivRobe, value ?? ""); }
    public string Jmj { get => _jmj; set => Set(ref _jmj, value ?? ""); }
    public string GridArtikalUpit { get => _gridArtikalUpit; set => Set(ref _gridArtikalUpit, value ?? ""); }
    /// <summary>
    /// A plain auto-property, so assigning it raises no PropertyChanged.
    /// </summary>
    public string KatId { get; set; } = "";

    public double Kolicina
    {
        get => _kolicina;
        set => Set(ref _kolicina, value, kalkulacije: true);
    }

    public double Fc
    {
        get => _fc;
        set => Set(ref _fc, value, kalkulacije: true);
    }

    public double ZavisniTrosak
    {
        get => _zavisniTrosak;
        set => Set(ref _zavisniTrosak, value, kalkulacije: true);
    }

    public double Nc
    {
        get => _nc;
        set => Set(ref _nc, value, kalkulacije: true);
    }

    public double Ruc
    {
        get => _ruc;
        set => Set(ref _ruc, value, kalkulacije: true);
    }

    /// <summary>Prodajna cijena po jedinici mjere (obično sa PDV-om na artiklima).</summary>
    public double Cijena
    {
        get => _cijena;
        set => Set(ref _cijena, value, kalkulacije: true);
    }

    public double DuzCijena
    {
        get => _duzCijena;
        set => Set(ref _duzCijena, value, kalkulacije: true);
    }

    public double Rabat
    {
        get => _rabat;
        // Clamped to 0..100 before comparing, so 120 is stored as 100, and assigning 120 again
        // raises nothing.
        set => Set(ref _rabat, Math.Clamp(value, 0, 100d), kalkulacije: true);
    }

    public double PdvProc
    {
        get => _pdvProc;
        set => Set(ref _pdvProc, value, kalkulacije: true);
    }

    public bool ObracunPdv
    {
        get => _obracunPdv;
        set => Set(ref _obracunPdv, value, kalkulacije: true);
    }

    public double UlazniRabat
    {
        get => _ulazniRabat;
        set => Set(ref _ulazniRabat, Math.Clamp(value, 0, 100d), kalkulacije: true);
    }

    public double UlaznaBaznaFc
    {
        get => _ulaznaBaznaFc;
        set => Set(ref _ulaznaBaznaFc, value, kalkulacije: true);
    }

    public double FakturnaVrijednost
    {
        // Rounded to 2 decimals, for example 3 × 1.2345 = 3.7035 gives 3.70.
        get => Math.Round(Kolicina * Fc, 2);
        set
        {
            // Skipped for zero or negative quantity, which also avoids dividing by zero.
            if (Kolicina <= 0) return;

            // Fc is set first because the base price is derived from it. For 90 over 3 units, Fc
            // is 30, and with UlazniRabat 10 the divisor is 0.9, so UlaznaBaznaFc is 33.33…. At a
            // 100% input discount the divisor is 0 and the base equals Fc.
            Fc = value / Kolicina;
            var rabat = 1d - Math.Clamp(UlazniRabat, 0, 100d) / 100d;
            UlaznaBaznaFc = rabat > 0.0000001d
                ? Fc / rabat
                : Fc;
        }
    }

    /// <summary>
    /// Strips VAT from DuzCijena, so 117 at 17% gives 100. A zero or negative PdvProc leaves the
    /// price unchanged.
    /// </summary>
    public double VpCijenaBezPdv => PdvProc > 0 ? DuzCijena / (1d + PdvProc / 100d) : DuzCijena;
    public double VpRuc => VpCijenaBezPdv - Nc;
    public double MpDodatniRuc => CijenaBezPdv - VpCijenaBezPdv;
    public double VpVrijednost => Math.Round(Kolicina * VpCijenaBezPdv, 2);
    public double ZavisniTrosakVrijednost => Math.Round(Kolicina * ZavisniTrosak, 2);
    /// <summary>
    /// Null when the wholesale price is (near) zero. Otherwise, for example, CijenaBezPdv 120
    /// against VpCijenaBezPdv 100 gives 20.
    /// </summary>
    public double? MpDodatniRucProc => Math.Abs(VpCijenaBezPdv) > 0.0000001d
        ? MpDodatniRuc / VpCijenaBezPdv * 100d
        : null;
    public double MpDodatniRucVrijednost => Math.Round(Kolicina * MpDodatniRuc, 2);
    public double MpVrijednostBezPdv => Math.Round(Kolicina * CijenaBezPdv, 2);

    public double UkupniRuc => CijenaBezPdv - Nc;
    public double NabavnaVrijednost => Math.Round(Kolicina * Nc, 2);
    public double CijenaBezPdv
    {
        // Cijena is treated as VAT-inclusive, so 117 at 17% gives 100.
        get => PdvProc > 0 ? Cijena / (1d + PdvProc / 100d) : Cijena;
        set
        {
            // Non-finite or negative input is ignored and Cijena keeps its value.
            if (!double.IsFinite(value) || value < 0) return;
            // Adds VAT back and rounds to 8 decimals, so 100 at 17% stores 117.
            Cijena = Math.Round(value * (PdvProc > 0 ? 1d + PdvProc / 100d : 1d), 8);
        }
    }

    public double PdvPoJmj => Cijena - CijenaBezPdv;
    public double PdvIznos => Math.Round(Kolicina * PdvPoJmj, 2);
    public double RucPoJmj => CijenaBezPdv - Nc;
    public double RucIznos => Math.Round(Kolicina * RucPoJmj, 2);
    public double Vrijednost => Math.Round(Kolicina * Cijena, 2);

    /// <summary>
    /// Takes quantity times the first price from RacunObracun.Cijene, rounds it in decimal to 2
    /// places away from zero, subtracts the line total from RacunObracun.Red with VAT, and converts
    /// the difference to double.
    /// </summary>
    public double RabatIznos => (double)(decimal.Round((decimal)Kolicina * RacunObracun.Cijene(this).Item1, 2, MidpointRounding.AwayFromZero) - RacunObracun.Red(this, true).Ukupno);
    public double CijenaNakonRabata => (double)RacunObracun.Cijene(this).Item2;
    /// <summary>
    /// VAT is removed only when ObracunPdv is on and PdvProc is positive. Otherwise the discounted
    /// price is returned as is.
    /// </summary>
    public double CijenaBezPdvNakonRabata => ObracunPdv && PdvProc > 0
        ? CijenaNakonRabata / (1d + PdvProc / 100d)
        : CijenaNakonRabata;
    public double OsnovicaNakonRabata => (double)RacunObracun.Red(this, ObracunPdv).Osnovica;
    public double PdvIznosNakonRabata => (double)RacunObracun.Red(this, ObracunPdv).Pdv;
    public double VrijednostNakonRabata
    {
        // Passes true to RacunObracun.Red whatever ObracunPdv holds.
        get => (double)RacunObracun.Red(this, true).Ukupno;
        set
        {
            if (Kolicina <= 0) return;
            // Inverts the discount. A target of 180 for 2 units at Rabat 10 gives Cijena = 180 /
            // (2 × 0.9) = 100. The setter does nothing for zero quantity or a 100% discount.
            var rabat = 1d - Math.Clamp(Rabat, 0, 100d) / 100d;
            if (rabat <= 0) return;
            Cijena = value / (Kolicina * rabat);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Equal values return before assignment, so no events fire. Otherwise the caller's property is
    /// announced first, then, for calculation inputs, every derived name.
    /// </summary>
    private void Set<T>(ref T field, T value, bool kalkulacije = false, [CallerMemberName] string? name = null)
    {
        if (Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        if (kalkulacije)
            ObavijestiKalkulacije();
    }

    private void ObavijestiKalkulacije()
    {
        // Includes UlazniRabat and UlaznaBaznaFc, so those stored fields are re-announced on every
        // calculation change. FakturnaVrijednost's setter triggers this full round twice, once for
        // Fc and once for UlaznaBaznaFc.
        string[] props =
        {
            nameof(VpCijenaBezPdv),
            nameof(VpVrijednost),
            nameof(ZavisniTrosakVrijednost),
            nameof(MpDodatniRucProc),
            nameof(MpDodatniRucVrijednost),
            nameof(MpVrijednostBezPdv),
            nameof(VpRuc),
            nameof(MpDodatniRuc),
            nameof(UkupniRuc),
            nameof(FakturnaVrijednost),
            nameof(NabavnaVrijednost),
            nameof(CijenaBezPdv),
            nameof(PdvPoJmj),
            nameof(PdvIznos),
            nameof(RucPoJmj),
            nameof(RucIznos),
            nameof(Vrijednost),
            nameof(RabatIznos),
            nameof(CijenaNakonRabata),
            nameof(CijenaBezPdvNakonRabata),
            nameof(OsnovicaNakonRabata),
            nameof(PdvIznosNakonRabata),
            nameof(VrijednostNakonRabata),
            nameof(UlazniRabat),
            nameof(UlaznaBaznaFc)
        };

        foreach (var prop in props)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    }
}
