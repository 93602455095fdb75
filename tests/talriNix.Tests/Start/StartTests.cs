/*
 * Drives the start-up and administration services against the shared SQL Server: first
 * installation, login and password setup, opening a company with a user's rights, creating
 * companies and business years, auto-posting settings, user rights and objects, module session
 * tokens, company scripts and database update. The fixture puts the admin session in place for
 * each test, because several tests switch AppSession.User to a non-admin user. Each test makes its
 * own users, companies or databases under random names, and reads results back with the small
 * Scalar and Execute helpers that open a connection to a named database for each call.
 */
using Microsoft.Data.SqlClient;
using talriNix.Models;
using talriNix.Services;
using talriNix.Shared.Licensing;
using talriNix.Shared.Security;
using talriNix.Tests.Common;
using Xunit;

namespace talriNix.Tests.Start;

/// <summary>The jobs of the start and administration, through the services the windows call.</summary>
[Collection(DatabaseCollection.Name)]
public class StartTests
{
    readonly DatabaseFixture _db;
    /// <summary>
    /// Every test starts as administrator, whatever session an earlier test left in AppSession.
    /// </summary>
    public StartTests(DatabaseFixture db) { _db = db; db.UseAdmin(); }

    /// <summary>
    /// Takes six hex digits of a new GUID in upper case, e.g. "u" + "3F9A1C", so names and database
    /// prefixes don't collide between runs.
    /// </summary>
    static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();

    /// <summary>
    /// Opens a connection to the named database for each call, binds each (name, value) pair with
    /// AddWithValue and returns the first column of the first row.
    /// </summary>
    object? Scalar(string database, string sql, params (string, object)[] args)
    {
        using var cn = _db.Open(database);
        using var cmd = new SqlCommand(sql, cn);
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v);
        return cmd.ExecuteScalar();
    }

    void Execute(string database, string sql)
    {
        using var cn = _db.Open(database);
        using var cmd = new SqlCommand(sql, cn);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Creates a non-admin user through UserService and logs in, so the returned session carries
    /// the ID assigned by the settings database.
    /// </summary>
    async Task<UserSession> NewUserAsync(string password)
    {
        var name = Unique("u");
        await new UserService().CreateAsync(_db.Config, name, password, "Ime", "Prezime", false);
        return (await new LoginService().LoginAsync(_db.Config, name, password)).User!;
    }

    [Fact]
    public async Task First_installation_creates_the_settings_database_with_its_administrator()
    {
        // ConnectionSetupWindow.Install_Click → InitialAdminWindow → CreateSettingsAsync
        var cfg = new DatabaseConfig { Server = _db.Config.Server, SettingsDatabase = Unique("Settings"), SqlUser = _db.Config.SqlUser, SqlPassword = _db.Config.SqlPassword };
        // The settings database gets a fresh random name, so installation runs on an empty
        // database on the fixture's server.
        await new DatabaseInstallerService().CreateSettingsAsync(cfg, "prvi", "lozinka1", "Prvi", "Admin");

        Assert.Equal(1, Convert.ToInt32(Scalar(cfg.SettingsDatabase, "SELECT COUNT(*) FROM dbo.Korisnici WHERE UserName='prvi' AND Admin=1")));
        Assert.Equal(2, Convert.ToInt32(Scalar(cfg.SettingsDatabase, "SELECT COUNT(*) FROM dbo.Dokumenta WHERE TIPDOKU=7 AND KRATAKOPIS='ULMAT'")));
        var login = await new LoginService().LoginAsync(cfg, "prvi", "lozinka1");
        Assert.True(login.Success && login.User!.Admin);
    }

    [Fact]
    public async Task Login_accepts_the_right_password_and_refuses_a_wrong_one()
    {
        var ok = await new LoginService().LoginAsync(_db.Config, DatabaseFixture.AdminUser, DatabaseFixture.AdminPassword);
        Assert.True(ok.Success);
        Assert.True(ok.User!.Admin && ok.User.ID > 0);

        var wrong = await new LoginService().LoginAsync(_db.Config, DatabaseFixture.AdminUser, "pogresna");
        Assert.False(wrong.Success);
        Assert.Null(wrong.User);
    }

    [Fact]
    public async Task A_user_without_a_talriNix_password_sets_it_once_and_then_logs_in()
    {
        var name = Unique("stari");
        // Inserts a user as older data has it: empty Password, NULL PasswordV2, and the next
        // KorisnikID after the current maximum.
        Execute(_db.Config.SettingsDatabase, $"INSERT dbo.Korisnici(KorisnikID,UserName,Password,PasswordV2,Ime,Prezime,Admin,Hide,Changed) SELECT ISNULL(MAX(KorisnikID),0)+1,'{name}','',NULL,'Stari','Korisnik',0,0,0 FROM dbo.Korisnici");
        var login = new LoginService();

        // Login fails with PASSWORD_V2_NOT_SET but still returns the user, whose ID is what
        // SetInitialPasswordV2Async needs.
        var first = await login.LoginAsync(_db.Config, name, "bilo-sta");
        Assert.False(first.Success);
        Assert.Equal("PASSWORD_V2_NOT_SET", first.Message);

        await login.SetInitialPasswordV2Async(_db.Config, first.User!.ID, "nova-lozinka");
        Assert.True((await login.LoginAsync(_db.Config, name, "nova-lozinka")).Success);
        // Once the password is set, setting it again for the same user throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => login.SetInitialPasswordV2Async(_db.Config, first.User.ID, "tuda"));
    }

    [Fact]
    public async Task Opening_a_company_reads_a_non_admin_users_rights_from_the_company_and_refuses_an_inactive_one()
    {
        var users = new UserService();
        var user = await NewUserAsync("lozinka1");
        await users.SaveRightsAsync(_db.Config, _db.BusinessDatabase, user.ID, 1, 0, 0, 0, 0, LegacyRights.Encode(2, 4), LegacyRights.Encode(1, 2), 0, 0, 1, 0);
        var companies = new CompanyService();
        Assert.Contains(await companies.GetAllAsync(_db.Config), f => f.Baza == _db.BusinessDatabase);
        // The company's place is set before opening, so LicencaSettings can be checked for it
        // afterwards.
        Execute(_db.BusinessDatabase, "UPDATE dbo.Podesenja SET FIRMA3=N'Sarajevo'");

        // OpenAsync ends by remembering the company in HKCU (ConfigurationService.SaveLastCompany): off Windows only that step fails.
        var registry = await Record.ExceptionAsync(async () => Assert.True((await companies.OpenAsync(_db.Config, _db.Firma, user)).Success));
        if (registry != null) Assert.Contains(nameof(ConfigurationService.SaveLastCompany), registry.StackTrace);
        Assert.Equal((1, 2, 2, 4, 0, 1), (user.GlavnaKnjiga, user.EpGK, user.Blagajna, user.EpBlagajna, user.Materijalno, user.FiskalnaKasa));
        // the company's name and place go with every support ticket (PodrskaService reads them from LicencaSettings)
        Assert.Equal(("Test firma d.o.o.", "Sarajevo"), (LicencaSettings.Get("firma_naziv"), LicencaSettings.Get("firma_mjesto")));

        // The first value after the user ID goes from 1 to 0; OpenAsync then refuses the same user
        // with a message containing "nije aktivan".
        await users.SaveRightsAsync(_db.Config, _db.BusinessDatabase, user.ID, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0);
        var refused = await companies.OpenAsync(_db.Config, _db.Firma, user);
        Assert.False(refused.Success);
        Assert.Contains("nije aktivan", refused.Message);
    }

    [Fact]
    public async Task New_company_is_created_from_the_scripts_registered_in_settings_and_given_the_users()
    {
        // CreateCompanyWindow.Create_Click → CreateCompanyAsync(prefix, year, name)
        var prefix = Unique("NF");
        // The new database is named from the prefix and the year, e.g. "NF3F9A1C" + 2025.
        var firma = await new DatabaseInstallerService().CreateCompanyAsync(_db.Config, prefix, 2025, "Nova firma", 0);

        Assert.Equal(prefix + "2025", firma.Baza);
        Assert.Equal(1, Convert.ToInt32(Scalar(_db.Config.SettingsDatabase, "SELECT COUNT(*) FROM dbo.Firme WHERE Baza=@b AND BazaGodina=2025", ("@b", firma.Baza))));
        Assert.Equal(2025, Convert.ToInt32(Scalar(firma.Baza, "SELECT Godina FROM dbo.Podesenja")));
        Assert.Equal(1, Convert.ToInt32(Scalar(firma.Baza, "SELECT Aktivan FROM dbo.Korisnici WHERE KorisnikID=@id", ("@id", _db.Admin.ID))));
        // The company gets the partner row TIP '-', SIFRA 0.
        Assert.Equal(1, Convert.ToInt32(Scalar(firma.Baza, "SELECT COUNT(*) FROM dbo.Komitenti WHERE TIP='-' AND SIFRA=0")));

        // A session that carries the administrator's ID but not the Admin flag is refused creation
        // of a company.
        AppSession.User = new UserSession { ID = _db.Admin.ID, UserName = "nije-admin" };
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new DatabaseInstallerService().CreateCompanyAsync(_db.Config, Unique("NF"), 2025, "Ne", 0));
    }

    [Fact]
    public async Task New_business_year_copies_the_masters_and_carries_the_opening_balances()
    {
        // NewBusinessYearWindow.Create_Click → CreateNextYearAsync(source, options)
        var installer = new DatabaseInstallerService();
        var source = await installer.CreateCompanyAsync(_db.Config, Unique("NG"), 2025, "Godina", 0);
        var konto = (string)Scalar(source.Baza, "SELECT MIN(konto) FROM dbo.Konta")!;
        // Source year: a customer debit of 117 and a credit of 17 on '-' analytics in journal 1,
        // plus 5 pieces of item 7 on warehouse M 1.
        Execute(source.Baza, $"""
            INSERT dbo.Komitenti(TIP,SIFRA,NAZ1,KONTO,SIFOPST,PDVBROJ,SYNC) VALUES('K',100,N'Kupac',NULL,0,'0',0);
            INSERT dbo.OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL) VALUES(1,'20250310',N'Izlazna faktura','IRA');
            INSERT dbo.GlavnaKnjiga(brnal,rbr,datnal,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis,valuta,kurs) VALUES
             (1,1,'20250310','{konto}','K',100,117,0,'1','Kupac','20250310','0'),(1,2,'20250310','{konto}','-',0,0,17,'1','PDV','20250310','0');
            INSERT dbo.RobaKolicina(TIPOBJ,SIFOBJ,SIFROB,KOLICINA,FC,NC,CIJENA) VALUES('M',1,7,5,2,2,3);
            """);

        // OpeningMaterial is left false; the masters, goods stock and finance are carried.
        var next = await installer.CreateNextYearAsync(_db.Config, source, new NewBusinessYearOptions { CopyMasters = true, OpeningStock = true, OpeningMaterial = false, OpeningFinance = true });

        Assert.Equal(source.BazaPrefix + "2026", next.Baza);
        Assert.Equal("Kupac", Scalar(next.Baza, "SELECT NAZ1 FROM dbo.Komitenti WHERE TIP='K' AND SIFRA=100"));
        // Opening balances go to journal 0: 117 on customer 100, and −17 as debit minus credit for
        // the '-' rows.
        Assert.Equal(117m, Convert.ToDecimal(Scalar(next.Baza, "SELECT SUM(duguje) FROM dbo.GlavnaKnjiga WHERE brnal=0 AND TipAnalitike='K' AND analitika=100")));
        Assert.Equal(-17m, Convert.ToDecimal(Scalar(next.Baza, "SELECT SUM(duguje-potrazuje) FROM dbo.GlavnaKnjiga WHERE brnal=0 AND TipAnalitike='-'")));
        // Opening goods stock appears as a card row of document type 0, number 1, with the 5
        // pieces.
        Assert.Equal(5d, Convert.ToDouble(Scalar(next.Baza, "SELECT KOLICINA FROM dbo.RobaKartica WHERE TIPDOK=0 AND BRDOK=1 AND TIPOBJ='M' AND SIFOBJ=1 AND SIFROB=7")));
        // Creating the next year again from the same source throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => installer.CreateNextYearAsync(_db.Config, source, new NewBusinessYearOptions()));
    }

    [Fact]
    public async Task Auto_posting_settings_of_a_new_company_can_be_changed_and_saved()
    {
        // Podešavanja › Automatsko knjiženje → AutoPostingSettingsWindow: EnsureDefaultsAsync, LoadAsync, a konto chosen, SAČUVAJ → SaveAsync(all rows);
        // the test company is new: keys 43 and 44 have no default konto and are shown empty
        var service = new AutoPostingSettingsService();
        await service.EnsureDefaultsAsync();
        var rows = await service.LoadAsync();
        // Keeps the original konto of key 33 so it can be restored at the end, since the company
        // database is shared with other tests.
        var konto = rows.Single(r => r.Sifra == 33).Konto;
        rows.Single(r => r.Sifra == 33).Konto = "6110";

        await service.SaveAsync(rows);
        rows = await service.LoadAsync();
        Assert.Equal("6110", rows.Single(r => r.Sifra == 33).Konto);
        // Writes the original konto back with a second full save.
        rows.Single(r => r.Sifra == 33).Konto = konto;
        await service.SaveAsync(rows);
    }

    [Fact]
    public async Task Users_and_rights_a_new_user_gets_levels_and_selected_objects_that_ModuleAccess_enforces()
    {
        // UsersWindow → NewUserWindow / UserRightsWindow / UserObjectsWindow → UserService
        var users = new UserService();
        var user = await NewUserAsync("lozinka1");
        Assert.Contains(await users.GetUsersAsync(_db.Config), u => u.KorisnikID == user.ID && !u.Admin);
        Assert.Equal(0, (await users.GetRightsAsync(_db.Config, _db.BusinessDatabase, user.ID)).Maloprodaja);

        // A raw right value of 3 is refused with ArgumentException, while the values built by
        // LegacyRights.Encode are accepted.
        await Assert.ThrowsAsync<ArgumentException>(() => users.SaveRightsAsync(_db.Config, _db.BusinessDatabase, user.ID, 1, 3, 0, 0, 0, 0, 0, 0, 0, 0, 0));
        await users.SaveRightsAsync(_db.Config, _db.BusinessDatabase, user.ID, 1, LegacyRights.Encode(1, 4), 0, LegacyRights.Encode(1, 2), 0, 0, 0, 0, 0, 0, 0);
        var objects = await users.GetObjectsAsync(_db.Config, _db.BusinessDatabase, "M", user.ID);
        objects.Single(o => o.Sifra == 1).Izabran = true;
        await users.SaveObjectsAsync(_db.Config, _db.BusinessDatabase, "M", user.ID, objects);
        // Saving the object selection changes the retail right read back to LegacyRights.Encode(2,
        // 2).
        Assert.Equal(LegacyRights.Encode(2, 2), (await users.GetRightsAsync(_db.Config, _db.BusinessDatabase, user.ID)).Maloprodaja);

        AppSession.User = user;
        // With object 1 selected, retail creation on M 1 passes and even viewing M 2, not
        // selected, is refused.
        await ModuleAccess.DemandAsync("Maloprodaja", RightAction.Create, "M", 1);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => ModuleAccess.DemandAsync("Maloprodaja", RightAction.View, "M", 2));
        await ModuleAccess.DemandAsync("Proizvodnja", RightAction.View);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => ModuleAccess.DemandAsync("Proizvodnja", RightAction.Create));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => ModuleAccess.FinancialAsync("B", 1, RightAction.View));
        // A non-admin session can't save rights, even for itself.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => users.SaveRightsAsync(_db.Config, _db.BusinessDatabase, user.ID, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1));
    }

    [Fact]
    public async Task A_user_changes_his_own_password_but_not_another_users()
    {
        // Podešavanja › Promjena lozinke → ChangePasswordWindow(own row, isAdminReset: false) → SetPasswordAsync
        var user = await NewUserAsync("stara-lozinka");
        AppSession.User = user;
        var users = new UserService();

        // With the user's own session active, changing its own password passes; the next call for
        // the admin's row is refused.
        await users.SetPasswordAsync(_db.Config, user.ID, user.UserName, "nova-lozinka");
        Assert.True((await new LoginService().LoginAsync(_db.Config, user.UserName, "nova-lozinka")).Success);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => users.SetPasswordAsync(_db.Config, _db.Admin.ID, DatabaseFixture.AdminUser, "preuzeto"));
    }

    [Fact]
    public async Task A_module_session_token_opens_only_the_named_module_and_only_once()
    {
        // MainWindow › Robno → ExternalModuleLauncher.LaunchRobnoAsync → ExternalModuleSessionService.CreateAsync("Robno"); eSRobno validates it
        var sessions = new ExternalModuleSessionService();
        var robno = new FinansWpf.Services.ErpModuleSessionService();
        // The token is created for "Robno"; a second validation of it fails, as does a token made
        // for "GlavnaKnjiga".
        var token = await sessions.CreateAsync("Robno");

        var first = await robno.ValidateAsync(token);
        Assert.True(first.ok, first.error);
        Assert.Equal(_db.BusinessDatabase, first.session!.Baza);
        Assert.False((await robno.ValidateAsync(token)).ok);
        Assert.False((await robno.ValidateAsync(await sessions.CreateAsync("GlavnaKnjiga"))).ok);
    }

    [Fact]
    public async Task A_module_session_keeps_no_database_password_and_the_module_still_connects()
    {
        // MainWindow › Robno → ExternalModuleLauncher.StartWithSession gives the module the password in TALRINIX_SQL_PASSWORD;
        // the session row in the shared Settings database keeps none
        var token = await new ExternalModuleSessionService().CreateAsync("Robno");
        // Session rows are keyed by the SHA-256 of the token's UTF-8 bytes, so the test hashes it
        // the same way to find its row.
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token));

        // The SqlPassword column of the session row is DBNull, yet validation of the token still
        // succeeds.
        Assert.Equal(DBNull.Value, Scalar(_db.Config.SettingsDatabase, "SELECT SqlPassword FROM dbo.talriNix_ModuleSessions WHERE TokenHash=@h", ("@h", hash)));
        var robno = await new FinansWpf.Services.ErpModuleSessionService().ValidateAsync(token);
        Assert.True(robno.ok, robno.error);
    }

    [Fact]
    public async Task Company_scripts_leave_the_document_settings_to_the_settings_database()
    {
        // CreateCompanyAsync runs BazaScript.sql with skipDocumentSettings: rows of dbo.Dokumenta are not written there
        var script = Path.Combine(Directory.CreateTempSubdirectory("script").FullName, "BazaScript.sql");
        // The script creates dbo.Dokumenta and then inserts into it; with skipDocumentSettings the
        // table is made but stays empty.
        File.WriteAllText(script, "SCRIPT\n7\nCREATE TABLE dbo.Dokumenta(TIPPROMETA nvarchar(20) NULL, TIPDOKU int NULL)\nGO\nINSERT dbo.Dokumenta(TIPPROMETA,TIPDOKU) VALUES('ROBNOMP',7)\nGO\n");
        var database = Unique("SKR");
        // A bare database is created in master so the script runs with nothing else in place.
        Execute("master", $"CREATE DATABASE [{database}]");
        await using var cn = _db.Open(database);

        Assert.Equal("7", await SqlScriptRunner.ExecuteFileAsync(cn, script, true, skipDocumentSettings: true));
        Assert.Equal(0, Convert.ToInt32(Scalar(database, "SELECT COUNT(*) FROM dbo.Dokumenta")));
    }

    [Fact]
    public async Task Database_update_brings_an_older_company_up_to_date_and_reports_it()
    {
        // Podešavanja › Update baze, and Nova godina after the new year is opened → DatabaseUpdateService.EnsureCurrentCompanyAsync
        var firma = await new DatabaseInstallerService().CreateCompanyAsync(_db.Config, Unique("DU"), 2025, "Update", 0);
        // Drops a table and deletes a partner type and the '-' / 0 partner, so the company looks
        // like an older one missing them.
        Execute(firma.Baza, "DROP TABLE dbo.FinansLagerPrijeDokumenta; DELETE dbo.TipKomitenta WHERE TIP='U'; DELETE dbo.Komitenti WHERE TIP='-' AND SIFRA=0");
        AppSession.Firma = firma;

        var result = await DatabaseUpdateService.EnsureCurrentCompanyAsync();

        Assert.True(result.Success, result.ToDisplayText());
        Assert.Contains("✓ Tip komitenta U - Uposlenik", result.Messages);
        Assert.Equal(1, Convert.ToInt32(Scalar(firma.Baza, "SELECT COUNT(*) FROM dbo.Komitenti WHERE TIP='-' AND SIFRA=0")));
        // Counting rows of dbo.FinansLagerPrijeDokumenta succeeds only if the update created the
        // dropped table again, empty.
        Assert.Equal(0, Convert.ToInt32(Scalar(firma.Baza, "SELECT COUNT(*) FROM dbo.FinansLagerPrijeDokumenta")));
    }
}
