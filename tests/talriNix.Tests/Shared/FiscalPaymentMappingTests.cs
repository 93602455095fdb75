/*
 * Checks how a payment type is mapped to its fiscal kind. A row put into the mapping table by hand
 * wins over the payment's name, a payment with no row is mapped by a known name, and an unknown
 * name with no row is refused. The Tring and Ofs methods then give the labels each fiscal device
 * uses.
 */
using Microsoft.Data.SqlClient;
using talriNix.Shared.Fiscal;
using talriNix.Tests.Common;
using Xunit;

namespace talriNix.Tests.Shared;

[Collection(DatabaseCollection.Name)]
public class FiscalPaymentMappingTests(DatabaseFixture db)
{
    [Fact]
    public async Task A_payment_set_by_hand_overrides_its_name_a_known_name_is_recognised_and_an_unknown_one_refused()
    {
        await using var cn = new SqlConnection(db.BusinessConnectionString);
        await cn.OpenAsync();
        await FiscalPaymentMapping.EnsureAsync(cn);
        // One above the highest mapped id (1001 on an empty table), so the voucher id has no
        // mapping yet.
        int voucher = Convert.ToInt32(await new SqlCommand("SELECT ISNULL(MAX(PaymentId),1000)+1 FROM dbo.talriNix_FiscalPaymentMap", cn).ExecuteScalarAsync());
        await using (var c = cn.CreateCommand())
        {
            c.CommandText = "INSERT dbo.talriNix_FiscalPaymentMap(PaymentId,FiscalKind) VALUES(@id,@kind)";
            FiscalPaymentMapping.Parameter(c, "@id", voucher);
            FiscalPaymentMapping.Parameter(c, "@kind", nameof(FiscalPaymentKind.Voucher));
            await c.ExecuteNonQueryAsync();
        }

        // The hand-set Voucher row wins even though the name passed is "Gotovina".
        var byHand = await FiscalPaymentMapping.ResolveAsync(cn, null, voucher, "Gotovina");
        Assert.Equal(("Voucher", "Ček", "Voucher"), (byHand, FiscalPaymentMapping.Tring(byHand), FiscalPaymentMapping.Ofs(byHand)));
        // voucher + 1 has no row, so the kind comes from the name alone.
        var byName = await FiscalPaymentMapping.ResolveAsync(cn, null, voucher + 1, "Bezgotovinsko (virman)");
        Assert.Equal(("WireTransfer", "Virman", "WireTransfer"), (byName, FiscalPaymentMapping.Tring(byName), FiscalPaymentMapping.Ofs(byName)));
        Assert.Equal("Kartica", FiscalPaymentMapping.Tring("Platna kartica"));
        // With no row and an unrecognised name, resolving throws instead of guessing a kind.
        await Assert.ThrowsAsync<InvalidOperationException>(() => FiscalPaymentMapping.ResolveAsync(cn, null, voucher + 1, "Avans"));
    }
}
