using talriNix.Data;
using talriNix.Shared.Security;

namespace talriNix.Services;

/// <summary>Provjera prava prijavljenog korisnika u bazi odabrane firme (003 LegacyRights).</summary>
public static class ModuleAccess
{
    public const string Materijalno = "Materijalno";

    /// <summary>Proizvodnja nema svoje pravo: otvara se i radi sa pravom Materijalno.</summary>
    public static async Task DemandAsync(string module, RightAction action, string? tip = null, int? objectId = null)
    {
        var firma = AppSession.Firma ?? throw new InvalidOperationException("Firma nije odabrana.");
        await using var cn = DbConnectionFactory.Create(AppSession.Config, firma.Baza);
        await LegacyRights.DemandAsync(cn, AppSession.User.ID, AppSession.User.Admin,
            module == "Proizvodnja" ? Materijalno : module, action, tip, objectId);
    }

    /// <summary>Finansijski dokument: objekat B (blagajna) ili F (fakture).</summary>
    public static Task FinancialAsync(string objectType, int objectId, RightAction action) =>
        DemandAsync(LegacyRights.ObjectModule(objectType), action, objectType, objectId);
}
