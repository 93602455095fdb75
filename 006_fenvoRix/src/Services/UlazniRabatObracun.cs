/*
 * Converts between a base FC plus a supplier discount and the effective FC, which EfektivnaFc
 * rounds to 8 decimals. Example: base 100 at 15% gives 85.
 */
using System;
namespace FinansWpf.Services;
public static class UlazniRabatObracun
{
    public static bool JeKalkulacija(int tip)=>tip is 1 or 21;
    public static double EfektivnaFc(double baznaFc,double rabat)
    {
        if(!double.IsFinite(baznaFc)||baznaFc<0||!double.IsFinite(rabat)||rabat<0||rabat>100)throw new InvalidOperationException("Neispravna osnovna FC ili rabat dobavljača.");
        return Math.Round(baznaFc*(1-rabat/100),8,MidpointRounding.AwayFromZero);
    }
    public static (double Fc,double Rabat) ZaUcitavanje(double fc,double baza,double rabat)
    {
        if(!double.IsFinite(fc)||!double.IsFinite(baza)||!double.IsFinite(rabat)||baza<0||rabat<0||rabat>100)return(fc,0);
        // The base and discount are restored only if recomputing them reproduces fc within
        // tolerance. Otherwise, and for invalid input, fc is kept with zero discount.
        return Math.Abs(EfektivnaFc(baza,rabat)-fc)<=Math.Max(1e-8,Math.Abs(fc)*1e-9)?(baza,rabat):(fc,0);
    }
}
