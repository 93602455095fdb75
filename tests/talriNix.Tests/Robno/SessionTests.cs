/*
 * Checks that a one-time Robno token, validated the way the module does at startup, opens a
 * session on the fixture's business database exactly once, and that a token made for another
 * module is refused.
 */
using FinansWpf.Services;
using talriNix.Services;
using talriNix.Tests.Common;
using Xunit;

namespace talriNix.Tests.Robno;

[Collection(DatabaseCollection.Name)]
public class SessionTests
{
    readonly DatabaseFixture _db;
    public SessionTests(DatabaseFixture db) => _db = db;

    [Fact]
    public async Task A_Robno_token_opens_the_module_once_on_the_company_database()
    {
        // talriNix MainWindow → ExternalModuleLauncher → eSRobno --session TOKEN → App.OnStartup → ErpModuleSessionService
        _db.UseAdmin();
        var token = await new ExternalModuleSessionService().CreateAsync("Robno");
        var first = await new ErpModuleSessionService().ValidateAsync(token);
        Assert.True(first.ok, first.error);
        Assert.Equal(_db.BusinessDatabase, first.session!.Baza);
        Assert.Contains("Database=" + _db.BusinessDatabase, RegistrySettings.Load().MainConnectionString.Replace("Initial Catalog", "Database"));

        // Validating the same token a second time must fail, so a token is spent by its first
        // successful use.
        var again = await new ErpModuleSessionService().ValidateAsync(token);
        Assert.False(again.ok);

        // A fresh, unused token created for GlavnaKnjiga is still refused by this validator.
        var otherModule = await new ErpModuleSessionService().ValidateAsync(await new ExternalModuleSessionService().CreateAsync("GlavnaKnjiga"));
        Assert.False(otherModule.ok);
    }
}
