/*
 * Holds the signed-in user, company, database year and module access levels for the running
 * application, reachable from anywhere through the static Current property, which stays null until
 * something assigns it.
 */
namespace FinansWpf.Services
{
public sealed class ErpModuleSession
{
    public static ErpModuleSession? Current { get; set; }
    public int UserID { get; init; }
    public string UserName { get; init; } = "";
    public bool Admin { get; init; }
    public string Ime { get; init; } = "";
    public string Prezime { get; init; } = "";
    public int FirmaIDf { get; init; }
    public int BazaGodina { get; init; }
    public string Baza { get; init; } = "";
    public int Veleprodaja { get; init; }
    public int Maloprodaja { get; init; }
    public int FiskalnaKasa { get; init; }
    /// <summary>
    /// Admins always pass; otherwise only the lowest two bits of the level count, so 1, 2 and 5
    /// allow access while 0 and 3 do not.
    /// </summary>
    public bool CanVP => Admin || (Veleprodaja & 3) is 1 or 2;
    public bool CanMP => Admin || (Maloprodaja & 3) is 1 or 2;
    /// <summary>
    /// Trimming removes the joining space when either name part is empty.
    /// </summary>
    public string ImePrezime => (Ime + " " + Prezime).Trim();
}
}
