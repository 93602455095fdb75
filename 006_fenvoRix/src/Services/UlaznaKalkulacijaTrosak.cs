using System;
namespace FinansWpf.Services;
public static class UlaznaKalkulacijaTrosak
{
    public static double IzFc(double fc,double zt)=>fc+zt;
    public static double IzNc(int tipDok,bool pdvUfc,double fc,double nc,double pdvProc)
    {
        // Ulazna kalkulacija: NC se formira iz FC i OSTALIH troškova po stavci.
        if(tipDok is not(1 or 21))return nc - fc;
        // Only types 1 and 21 are cleaned. Any other type returns the raw difference.
        var r=nc-fc;
        // A difference under 5e-9 counts as zero. Anything larger is rounded to 8 decimals.
        return Math.Abs(r)<5e-9?0:Math.Round(r,8);
    }
}
