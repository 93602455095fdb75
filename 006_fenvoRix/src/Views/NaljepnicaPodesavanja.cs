/*
 * Holds mutable layout settings with defaults: a flag, a per-row count, and centimetre sizes for
 * height, spacing and margins.
 */
namespace FinansWpf.Views;

public sealed class NaljepnicaPodesavanja
{
    public bool Sitna { get; set; }
    /// <summary>
    /// Defaults to 5; the setter accepts any integer, including zero or negatives.
    /// </summary>
    public int PoRedu { get; set; } = 5;
    public double VisinaCm { get; set; } = 2.0;
    public double RazmakXcm { get; set; } = 0.2;
    public double RazmakYcm { get; set; } = 0.3;
    public double GornjaMarginaCm { get; set; } = 1.0;
    public double DonjaMarginaCm { get; set; } = 2.0;
}
