/*
 * Creates a user holding only a Maloprodaja rights value and checks what DemandAsync allows with
 * it. Edit and Post succeed, while Unpost, Delete and any action in Veleprodaja throw
 * UnauthorizedAccessException.
 */
using Microsoft.Data.SqlClient;
using talriNix.Shared.Security;
using talriNix.Tests.Common;
using Xunit;

namespace talriNix.Tests.Shared;

[Collection(DatabaseCollection.Name)]
public class LegacyRightsTests(DatabaseFixture db)
{
    [Fact]
    public async Task A_user_allowed_up_to_edit_may_post_but_not_unpost_delete_or_work_in_another_module()
    {
        int user;
        await using (var cn = new SqlConnection(db.BusinessConnectionString))
        {
            await cn.OpenAsync();
            // A new user id one above the highest, so no earlier user's rights affect the checks.
            user = Convert.ToInt32(await new SqlCommand("SELECT ISNULL(MAX(KorisnikID),0)+1 FROM dbo.Korisnici", cn).ExecuteScalarAsync());
            var insert = new SqlCommand("INSERT dbo.Korisnici(KorisnikID,UserName,Aktivan,Maloprodaja) VALUES(@id,'prava',1,@m)", cn);
            insert.Parameters.AddWithValue("@id", user);
            // Only the Maloprodaja column gets an encoded right; the assertions below show which
            // actions it grants.
            insert.Parameters.AddWithValue("@m", LegacyRights.Encode(1, 1));
            await insert.ExecuteNonQueryAsync();
        }
        // Each demand opens a fresh connection and asks for the same object, type "M" with number
        // 1.
        Task Demand(string module, RightAction action) =>
            LegacyRights.DemandAsync(new SqlConnection(db.BusinessConnectionString), user, false, module, action, "M", 1);

        await Demand("Maloprodaja", RightAction.Edit);
        await Demand("Maloprodaja", RightAction.Post);
        var unpost = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Demand("Maloprodaja", RightAction.Unpost));
        // The refusal message names the denied action, so the start of the unpost text is checked.
        Assert.StartsWith("Nemate pravo rasknjižavanja", unpost.Message);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Demand("Maloprodaja", RightAction.Delete));
        // The user has no value in Veleprodaja, so even viewing there is refused.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Demand("Veleprodaja", RightAction.View));
    }
}
