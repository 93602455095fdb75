/*
 * Holds one editable row of a price-adjustment and stock-count table and raises PropertyChanged so
 * bound views refresh. Five backing fields store the input values. The difference and value
 * columns have no storage of their own and are computed on every read. Each input setter therefore
 * also raises change notifications for the computed properties that read it.
 */
using System;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace FinansWpf.Models;

/// <summary>
/// Stavka nivelacije/popisa koju radnica uređuje u tabeli.
/// </summary>
public sealed class NivelacijaPopisStavka : System.ComponentModel.INotifyPropertyChanged
{
    private double _kolicina;
    private double _stvarnaKolicina;
    private double _nc;
    private double _staraCijena;
    private double _novaCijena;

    public int Rbr { get; set; }
    public int SifRob { get; set; }
    public string Barkod { get; set; } = "";
    public string NazivRobe { get; set; } = "";
    public string Jmj { get; set; } = "";
    public double Ppp { get; set; }
    public string Tar { get; set; } = "";

    public double Kolicina
    {
        get => _kolicina;
        // A new computed property must be announced from the setter of every input it reads, or
        // bound views keep showing its old value.
        set { _kolicina = value; OnChanged(); OnChanged(nameof(RazlikaKolicine)); OnChanged(nameof(VrijednostRazlike)); OnChanged(nameof(VrijednostNivelacije)); }
    }

    public double StvarnaKolicina
    {
        get => _stvarnaKolicina;
        set { _stvarnaKolicina = value; OnChanged(); OnChanged(nameof(RazlikaKolicine)); OnChanged(nameof(VrijednostRazlike)); }
    }

    public double Nc
    {
        get => _nc;
        set { _nc = value; OnChanged(); OnChanged(nameof(VrijednostRazlike)); }
    }

    public double StaraCijena
    {
        get => _staraCijena;
        set { _staraCijena = value; OnChanged(); OnChanged(nameof(ProcenatPromjene)); OnChanged(nameof(RazlikaCijene)); OnChanged(nameof(VrijednostNivelacije)); }
    }

    public double NovaCijena
    {
        get => _novaCijena;
        set { _novaCijena = value; OnChanged(); OnChanged(nameof(ProcenatPromjene)); OnChanged(nameof(RazlikaCijene)); OnChanged(nameof(VrijednostNivelacije)); }
    }

    public double RazlikaKolicine => StvarnaKolicina - Kolicina;

    public double RazlikaCijene => NovaCijena - StaraCijena;

    /// <summary>
    /// Returns 0 when the old price is within 1e-7 of zero, so it never divides by it; an old price
    /// of 10 and a new price of 12 give 20.
    /// </summary>
    public double ProcenatPromjene => Math.Abs(StaraCijena) < 0.0000001 ? 0 : 100.0 * (NovaCijena - StaraCijena) / StaraCijena;

    public double VrijednostNivelacije => Kolicina * (NovaCijena - StaraCijena);

    /// <summary>
    /// A counted quantity of 8 against a recorded 10 at an Nc of 3 gives -6.
    /// </summary>
    public double VrijednostRazlike => (StvarnaKolicina - Kolicina) * Nc;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling property's name when no argument is passed.
    /// </summary>
    private void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string? p = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(p));
}
