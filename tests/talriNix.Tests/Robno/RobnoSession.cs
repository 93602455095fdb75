using FinansWpf.Data;
using FinansWpf.Services;
using talriNix.Services;
using talriNix.Tests.Common;

namespace talriNix.Tests.Robno;

/// <summary>eSRobno opened the way talriNix starts it: a one-time 'Robno' token written by ExternalModuleSessionService,
/// validated by ErpModuleSessionService, and the session App.OnStartup keeps (ErpModuleSession.Current).</summary>
static class RobnoSession
{
    public static async Task<(bool ok, string error, ErpModuleSession? session)> ValidateNewTokenAsync(DatabaseFixture db)
    {
        // The token is created under the admin login.
        db.UseAdmin();
        var token = await new ExternalModuleSessionService().CreateAsync("Robno");
        return await new ErpModuleSessionService().ValidateAsync(token);
    }

    /// <summary>Opens the module and does what RobnoPoslovanjeWindow.InitAsync does before any job; returns the
    /// company connection string eSRobno works with.</summary>
    public static async Task<string> OpenAsync(DatabaseFixture db)
    {
        var v = await ValidateNewTokenAsync(db);
        if (!v.ok) throw new InvalidOperationException(v.error);
        // Set through reflection on the static property, so every later test in the process sees
        // this session.
        typeof(ErpModuleSession).GetProperty(nameof(ErpModuleSession.Current))!.SetValue(null, v.session);
        // Read only after validation, which points the main connection string at the company
        // database.
        var cs = RegistrySettings.Load().MainConnectionString;
        var repo = new FinansRepository(cs);
        await repo.TestConnectionAsync();
        // Schemas are ensured before any test writes documents or vehicles.
        await new PeriodLockRepository(cs).OsigurajShemuAsync();
        await repo.OsigurajKomitentiVozilaShemuAsync();
        return cs;
    }
}
