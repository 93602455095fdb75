using Microsoft.Data.SqlClient;
using talriNix.Data;
using talriNix.Models;
using talriNix.Services;
using Xunit;

namespace talriNix.Tests.Common;

/// <summary>
/// The Settings database and the company database, made by talriNix's own installer as its windows call it
/// (ConnectionSetupWindow → CreateSettingsAsync, CreateCompanyWindow → CreateCompanyAsync), on the SQL Server
/// stand-in that ./test.sh starts and names in TALRINIX_SQL_SERVER, TALRINIX_SQL_USER, TALRINIX_SQL_PASSWORD,
/// TALRINIX_SETTINGS_DB and TALRINIX_BUSINESS_DB. Both stay in place for the Mono tests that run afterwards.
/// Use it with [Collection(DatabaseCollection.Name)]; tests in that collection run one after another and share AppSession.
/// </summary>
public sealed class DatabaseFixture : IAsyncLifetime
{
    public const string AdminUser = "admin";
    public const string AdminPassword = "admin-2026";

    public DatabaseConfig Config { get; private set; } = new();
    public string BusinessDatabase { get; private set; } = "";
    public Firma Firma { get; private set; } = new();
    public UserSession Admin { get; private set; } = new();
    public string SettingsConnectionString => DbConnectionFactory.Build(Config, Config.SettingsDatabase);
    public string BusinessConnectionString => DbConnectionFactory.Build(Config, BusinessDatabase);

    /// <summary>
    /// Both databases are created only when missing; otherwise the ones from an earlier run are
    /// reused.
    /// </summary>
    public async Task InitializeAsync()
    {
        var server = Environment.GetEnvironmentVariable("TALRINIX_SQL_SERVER");
        if (string.IsNullOrWhiteSpace(server))
            throw new InvalidOperationException("TALRINIX_SQL_SERVER is not set: database tests run through ./test.sh, which starts the SQL Server stand-in (stubs/SqlServer).");
        Config = new DatabaseConfig
        {
            Server = server,
            SettingsDatabase = Environment.GetEnvironmentVariable("TALRINIX_SETTINGS_DB") ?? "Settings",
            IntegratedSecurity = Environment.GetEnvironmentVariable("TALRINIX_INTEGRATED_SECURITY") == "1",
            SqlUser = Environment.GetEnvironmentVariable("TALRINIX_SQL_USER") ?? "",
            SqlPassword = Environment.GetEnvironmentVariable("TALRINIX_SQL_PASSWORD") ?? ""
        };
        BusinessDatabase = Environment.GetEnvironmentVariable("TALRINIX_BUSINESS_DB") ?? "TEST2026";
        var installer = new DatabaseInstallerService();
        // A settings database that is reused must still accept AdminPassword, or the login below
        // fails.
        if (!await ExistsAsync(Config.SettingsDatabase))
            await installer.CreateSettingsAsync(Config, AdminUser, AdminPassword, "Test", "Administrator");
        var login = await new LoginService().LoginAsync(Config, AdminUser, AdminPassword);
        Admin = login.User ?? throw new InvalidOperationException("The administrator of the test Settings database cannot log in: " + login.Message);
        // Firma is still the default one here, so UseAdmin leaves AppSession.Firma as it is.
        UseAdmin();
        if (!await ExistsAsync(BusinessDatabase))
            await installer.CreateCompanyAsync(Config, BusinessDatabase[..^4], int.Parse(BusinessDatabase[^4..]), "Test firma d.o.o.", 0);
        // Exactly one company must use this database, or Single throws.
        Firma = (await new CompanyService().GetAllAsync(Config)).Single(f => f.Baza == BusinessDatabase);
        AppSession.Firma = Firma;
    }

    /// <summary>The session as after the administrator's login and the choice of the test company.</summary>
    public void UseAdmin()
    {
        AppSession.Config = Config;
        AppSession.User = Admin;
        // AppSession.Firma is replaced only once a company has been loaded.
        if (Firma.Baza.Length > 0) AppSession.Firma = Firma;
    }

    public SqlConnection Open(string database)
    {
        // The caller owns the open connection and disposes it.
        var cn = DbConnectionFactory.Create(Config, database);
        cn.Open();
        return cn;
    }

    async Task<bool> ExistsAsync(string database)
    {
        // DB_ID is asked on master, because the database being checked may not exist yet.
        await using var cn = DbConnectionFactory.Create(Config, "master");
        await cn.OpenAsync();
        await using var cmd = new SqlCommand("SELECT CASE WHEN DB_ID(@n) IS NULL THEN 0 ELSE 1 END", cn);
        cmd.Parameters.AddWithValue("@n", database);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 1;
    }

    /// <summary>
    /// Nothing is dropped, so the later Mono tests find both databases.
    /// </summary>
    public Task DisposeAsync() => Task.CompletedTask;
}

[CollectionDefinition(Name)]
public sealed class DatabaseCollection : ICollectionFixture<DatabaseFixture>
{
    public const string Name = "talriNix database";
}
