/*
 * Walks one fiscal correction journal from the original receipt to its reverse document. The link
 * to the reverse key is written in a transaction on a separate connection and only seen after a
 * reload. The refund is confirmed twice, and the second confirmation must not call its sender.
 * Posting the reverse document is allowed until the journal is set to REVERSED, then refused for
 * both keys, and the chain read afterwards carries both keys and both fiscal numbers.
 */
using Microsoft.Data.SqlClient;
using talriNix.Shared.Fiscal;
using talriNix.Tests.Common;
using Xunit;

namespace talriNix.Tests.Shared;

[Collection(DatabaseCollection.Name)]
public class FiscalCorrectionTests(DatabaseFixture db)
{
    [Fact]
    public async Task The_reverse_document_is_posted_once_and_the_refund_is_never_sent_twice()
    {
        // A random number in this range keeps both document keys apart from earlier runs on the
        // same database.
        int number = Random.Shared.Next(100_000, 900_000);
        var original = FiscalCorrection.DocumentKey("ROB", "M", 1, 101, number);
        var reverse = FiscalCorrection.DocumentKey("ROB", "M", 1, 101, number + 1);
        await using var cn = new SqlConnection(db.BusinessConnectionString);
        await cn.OpenAsync();
        // The journal opens its own connection; the shared connection cn is used for the
        // transactions and checks below.
        await using (var journal = await FiscalCorrection.OpenAsync(new SqlConnection(db.BusinessConnectionString), original, true, "77"))
        {
            await using (var tx = cn.BeginTransaction())
            {
                await journal.LinkAsync(tx, nameof(FiscalCorrection.ReverseKey), reverse);
                await tx.CommitAsync();
            }
            // The link was committed through cn, so the journal reloads before ReverseKey holds
            // it.
            await journal.ReloadAsync();
            Assert.Equal(number + 1, FiscalCorrection.Number(journal.ReverseKey));
            await journal.ConfirmRefundAsync(() => Task.FromResult("88"));
            // This sender throws if it is called, so the test fails unless the refund already
            // confirmed as "88" is skipped.
            await journal.ConfirmRefundAsync(() => throw new InvalidOperationException("refund sent twice"));

            await using (var tx = cn.BeginTransaction())
                await FiscalCorrection.AssertCanPostAsync(cn, tx, reverse);
            await journal.SetAsync("REVERSED");
            await using (var tx = cn.BeginTransaction())
            {
                await Assert.ThrowsAsync<InvalidOperationException>(() => FiscalCorrection.AssertCanPostAsync(cn, tx, reverse));
                await Assert.ThrowsAsync<InvalidOperationException>(() => FiscalCorrection.AssertCanPostAsync(cn, tx, original));
            }
            await Assert.ThrowsAsync<InvalidOperationException>(() => FiscalCorrection.AssertNotManagedAsync(cn, null, original));
        }
        var chain = await CorrectionChains.ReadAsync(cn, reverse);
        Assert.Equal(new CorrectionChain(original, reverse, "88", "77"), chain);
    }
}
