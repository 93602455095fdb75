using FinansWpf.Services;

namespace talriNix.Services;

/// <summary>FinansWpf klase iz eSRobno (FinansRepository, DlgKomitentEdit) provjeravaju prava za ErpModuleSession.
/// Unutar talriNix-a to je prijavljeni korisnik i odabrana firma iz AppSession.</summary>
public static class FinansModuleSession
{
    /// <summary>
    /// Must run after a company is chosen. Each call replaces ErpModuleSession.Current, so it
    /// always reflects the current user and company.
    /// </summary>
    public static void Use()
    {
        var firma = AppSession.Firma ?? throw new InvalidOperationException("Prvo odaberite firmu.");
        var u = AppSession.User;
        ErpModuleSession.Current = new ErpModuleSession
        {
            UserID = u.ID, UserName = u.UserName, Admin = u.Admin, Ime = u.Ime, Prezime = u.Prezime,
            FirmaIDf = firma.FirmaIDf, BazaGodina = firma.BazaGodina, Baza = firma.Baza,
            Veleprodaja = u.Veleprodaja, Maloprodaja = u.Maloprodaja, FiskalnaKasa = u.FiskalnaKasa
        };
    }
}
