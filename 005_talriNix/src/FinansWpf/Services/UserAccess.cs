/*
 * Checks the session user's rights by passing the user ID and admin flag to LegacyRights, using a
 * new SqlConnection for each check. CanViewAsync and FilterAsync turn UnauthorizedAccessException
 * into false or a skipped row, while other exceptions still propagate. Master data passes if
 * either of two modules grants the right. Saving requires Create, plus Edit when the document
 * already exists.
 */
using Microsoft.Data.SqlClient;
using talriNix.Services;
using talriNix.Models;
using talriNix.Shared.Security;
using System.Data.Common;
using FinansWpf.Data;

namespace FinansWpf.Services;

/// <summary>Per-user provjera prava za računovodstvene akcije nad objektom,
/// preko LegacyRights za prijavljenog korisnika.</summary>
public static class UserAccess
{
    private static (int UserId, bool Admin) Actor()
    {
        // AppSession.User is read on every call, so checks always use whoever is logged in at that
        // moment.
        var user = AppSession.User;
        return (user.ID, user.Admin);
    }

    public static async Task DemandAsync(string cs, string tip, int obj, RightAction action)
    {
        var actor = Actor();
        await using var cn = new SqlConnection(cs);
        await LegacyRights.DemandAsync(cn, actor.UserId, actor.Admin, LegacyRights.ObjectModule(tip), action, tip, obj);
    }

    public static async Task<bool> CanViewAsync(string cs, string tip, int obj)
    {
        try { await DemandAsync(cs, tip, obj, RightAction.View); return true; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Each row gets its own rights check and connection, one after another. Rows the user may view
    /// keep their original order.
    /// </summary>
    public static async Task<List<T>> FilterAsync<T>(string cs, string tip, IEnumerable<T> rows, Func<T, int> id)
    {
        var result = new List<T>();
        foreach (T row in rows)
        {
            try { await DemandAsync(cs, tip, id(row), RightAction.View); result.Add(row); }
            catch (UnauthorizedAccessException) { }
        }
        return result;
    }

    /// <summary>Čuvanje šifarnika: dovoljno je create/edit pravo u modulu
    /// maloprodaje ili veleprodaje jer šifarnici ne nose objekat.</summary>
    public static async Task DemandMasterAsync(string cs, bool create)
    {
        var actor = Actor();
        var action = create ? RightAction.Create : RightAction.Edit;
        // The first module that grants the right ends the search. Only UnauthorizedAccessException
        // moves on to the next module.
        foreach (var module in new[] { "Maloprodaja", "Veleprodaja" })
        {
            try
            {
                await using var cn = new SqlConnection(cs);
                await LegacyRights.DemandAsync(cn, actor.UserId, actor.Admin, module, action, null, null);
                return;
            }
            catch (UnauthorizedAccessException) { }
        }
        throw new UnauthorizedAccessException("Nemate pravo mijenjanja šifrarnika.");
    }

    /// <summary>Save dokumenta uvijek zahtijeva CREATE na aktivnom objektu;
    /// izmjena postojećeg dokumenta dodatno zahtijeva EDIT.</summary>
    public static async Task DemandSaveAsync(string cs, string tip, int obj, int type, int number, bool newOnly)
    {
        await DemandAsync(cs, tip, obj, RightAction.Create);
        // New documents need only Create, so the existence query is skipped.
        if (newOnly) return;
        await using var cn = new SqlConnection(cs);
        await cn.OpenAsync();
        await using var c = new SqlCommand("SELECT COUNT(*) FROM RobaDokument WHERE TIPOBJ=@t AND SIFOBJ=@o AND TIPDOK=@d AND BRDOK=@n", cn);
        c.Parameters.AddWithValue("@t", tip); c.Parameters.AddWithValue("@o", obj);
        c.Parameters.AddWithValue("@d", type); c.Parameters.AddWithValue("@n", number);
        // Edit is demanded only when a RobaDokument row with this object, type and number already
        // exists.
        if (Convert.ToInt32(await c.ExecuteScalarAsync()) > 0)
            await DemandAsync(cs, tip, obj, RightAction.Edit);
    }
}
