using FinansWpf.Models;
using talriNix.Shared.Fiscal;

namespace FinansWpf.Services;

/// <summary>
/// Podrazumijevani način plaćanja izlaznog dokumenta: maloprodaja i kupac bez šifre plaćaju gotovinom,
/// račun poznatom kupcu u veleprodaji ide na virman (prvi negotovinski način). Ulazni dokumenti se ne diraju.
/// </summary>
public static class PodrazumijevanoPlacanje
{
    /// <summary>
    /// Returns null for non-sales documents, or when no option of the required kind exists.
    /// Otherwise it returns the first match in the order given.
    /// </summary>
    public static int? Odaberi(string tipObj, int tipDok, int sifraKomitenta, IEnumerable<NacinUplateInfo> opcije)
    {
        if (!RetailCustomerRules.IsSalesDocument(tipDok)) return null;
        bool gotovina = tipObj == "M" || sifraKomitenta <= 0;
        return opcije.FirstOrDefault(x => x.Gotovinsko == gotovina)?.Id;
    }
}
