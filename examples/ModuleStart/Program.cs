// Starts GlavnaKnjiga or OsnovnaSredstva the way talriNix does, for machines where talriNix (WPF) cannot run:
// the connection comes from the TALRINIX_* variables, the first run installs the Settings database with its
// administrator and the company (ConnectionSetupWindow / CreateCompanyWindow), then the administrator logs in
// (LoginWindow), the company is opened (CompanySelectionWindow), the module session is written
// (ExternalModuleSessionService) and the module is started under Mono with --session and the TALRINIX_* variables
// (ExternalModuleLauncher).
// Usage: ModuleStart <GlavnaKnjiga|OsnovnaSredstva> <module exe> <admin> <password> <company prefix> <year> <company name>
using System.Diagnostics;
using talriNix.Models;
using talriNix.Services;

if (args.Length < 7) { Console.Error.WriteLine("ModuleStart <modul> <exe> <admin> <lozinka> <prefiks firme> <godina> <naziv firme>"); return 2; }
var (module, exe, admin, password, prefix, year, name) = (args[0], Path.GetFullPath(args[1]), args[2], args[3], args[4], int.Parse(args[5]), args[6]);
string Env(string n, string d = "") => Environment.GetEnvironmentVariable(n) is { Length: > 0 } v ? v : d;
var cfg = new DatabaseConfig
{
    EngineType = DatabaseEngineType.SqlServer,
    Server = Env("TALRINIX_SQL_SERVER"),
    SettingsDatabase = Env("TALRINIX_SETTINGS_DB", "Settings"),
    IntegratedSecurity = Env("TALRINIX_INTEGRATED_SECURITY") == "1",
    SqlUser = Env("TALRINIX_SQL_USER"),
    SqlPassword = Env("TALRINIX_SQL_PASSWORD")
};
AppSession.Config = cfg;

var installer = new DatabaseInstallerService();
// the first run's installation (ConnectionSetupWindow › Instaliraj); it creates only what is missing: the Settings
// database with its scripts, its tables and the administrator
await installer.CreateSettingsAsync(cfg, admin, password, admin, "");

var login = await new LoginService().LoginAsync(cfg, admin, password);
if (!login.Success || login.User is null) { Console.Error.WriteLine(login.Message); return 1; }
AppSession.User = login.User;

var companies = new CompanyService();
var firma = (await companies.GetAllAsync(cfg)).FirstOrDefault(f => f.BazaPrefix == prefix && f.BazaGodina == year);
if (firma is null)
{
    Console.WriteLine($"Nova firma: {name} ({prefix}{year})");
    await installer.CreateCompanyAsync(cfg, prefix, year, name, 0);
    firma = (await companies.GetAllAsync(cfg)).First(f => f.BazaPrefix == prefix && f.BazaGodina == year);
}
try
{
    var (ok, message) = await companies.OpenAsync(cfg, firma, AppSession.User);
    if (!ok) { Console.Error.WriteLine(message); return 1; }
}
catch (Exception ex) when (ex.StackTrace?.Contains(nameof(ConfigurationService.SaveLastCompany)) == true)
{
    AppSession.Firma = firma; // only its last step, remembering the company in HKCU, needs Windows
}

var token = await new ExternalModuleSessionService().CreateAsync(module);
Console.WriteLine($"Sesija za {module}: {token}");
var psi = new ProcessStartInfo("mono") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! };
psi.ArgumentList.Add(exe);
psi.ArgumentList.Add("--session");
psi.ArgumentList.Add(token);
psi.Environment["TALRINIX_SQL_SERVER"] = cfg.Server;
psi.Environment["TALRINIX_SETTINGS_DB"] = cfg.SettingsDatabase;
psi.Environment["TALRINIX_BUSINESS_DB"] = firma.Baza;
psi.Environment["TALRINIX_SQL_USER"] = cfg.IntegratedSecurity ? "" : cfg.SqlUser;
psi.Environment["TALRINIX_SQL_PASSWORD"] = cfg.IntegratedSecurity ? "" : cfg.SqlPassword;
psi.Environment["TALRINIX_INTEGRATED_SECURITY"] = cfg.IntegratedSecurity ? "1" : "0";
using var process = Process.Start(psi)!;
await process.WaitForExitAsync();
return process.ExitCode;
