/*
 * Starts the external accounting modules as separate processes on behalf of the current session.
 * Each launch checks that a firm is selected and, for Robno and Glavna knjiga, that the user has
 * rights. It then finds the module's executable, saves the current configuration and requests a
 * session token. It passes the token on the command line and the SQL connection details as
 * environment variables. Executable paths are remembered per user in the registry, with an
 * install-relative folder and a file dialog as fallbacks.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using Microsoft.Win32;

namespace talriNix.Services;

public sealed class ExternalModuleLauncher
{
    private const string FinansRegistryPath = @"Software\Elsoftdoo\Finans\Server";
    /// <summary>
    /// Subkey under HKEY_CURRENT_USER whose values, named like "RobnoExe", hold full executable
    /// paths.
    /// </summary>
    private const string ModulesRegistryPath = @"Software\Elsoftdoo\talriNix\Modules";

    public async Task LaunchRobnoAsync(Window owner)
    {
        if (AppSession.Firma is null) throw new InvalidOperationException("Prvo odaberite firmu.");
        if (!AppSession.User.Admin && AppSession.User.Maloprodaja <= 0 && AppSession.User.Veleprodaja <= 0)
            throw new UnauthorizedAccessException("Nemate pravo pristupa modulu Robno.");

        var exe = ResolveModulePath("RobnoExe", "eSRobno.exe", owner);
        // A null result means the user cancelled the file dialog, so the launch ends quietly
        // without an error.
        if (string.IsNullOrWhiteSpace(exe)) return;

        SyncLegacyModuleConnectionRegistry();
        var token = await new ExternalModuleSessionService().CreateAsync("Robno");
        StartWithSession(exe, token, true);
    }

    public async Task LaunchGlavnaKnjigaAsync(Window owner)
    {
        if (AppSession.Firma is null) throw new InvalidOperationException("Prvo odaberite firmu.");
        if (!AppSession.User.Admin && AppSession.User.GlavnaKnjiga <= 0)
            throw new UnauthorizedAccessException("Nemate pravo pristupa modulu Glavna knjiga.");

        // If the first lookup's dialog is cancelled, the second lookup checks the registry again,
        // then "Moduli\Glavna knjiga", and may show the dialog a second time.
        var exe = ResolveModulePath("GlavnaKnjigaExe", "GlavnaKnjiga.exe", "GlavnaKnjiga", owner)
            ?? ResolveModulePath("GlavnaKnjigaExe", "GlavnaKnjiga.exe", "Glavna knjiga", owner);
        if (string.IsNullOrWhiteSpace(exe)) return;

        // Validation runs before the configuration is saved and a token is created, so an
        // incomplete connection stops the launch early.
        ValidateCurrentConnectionForExternalModule();
        SyncLegacyModuleConnectionRegistry();
        var token = await new ExternalModuleSessionService().CreateAsync("GlavnaKnjiga");
        StartWithSession(exe, token, true);
    }

    public async Task LaunchOsnovnaSredstvaAsync(Window owner)
    {
        if (AppSession.Firma is null) throw new InvalidOperationException("Prvo odaberite firmu.");

        var exe = ResolveModulePath("OsnovnaSredstvaExe", "OsnovnaSredstva.exe", "OsnovnaSredstva", owner)
            ?? ResolveModulePath("OsnovnaSredstvaExe", "OsnovnaSredstva.exe", "Osnovna sredstva", owner);
        if (string.IsNullOrWhiteSpace(exe)) return;

        ValidateCurrentConnectionForExternalModule();
        SyncLegacyModuleConnectionRegistry();
        var token = await new ExternalModuleSessionService().CreateAsync("OsnovnaSredstva");
        StartWithSession(exe, token, true);
    }

    private static void StartWithSession(string exe, string token, bool includeConnectionBootstrap = false)
    {
        // UseShellExecute must stay false, or the Environment entries set below are not passed to
        // the child process.
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exe) ?? AppContext.BaseDirectory
        };
        psi.ArgumentList.Add("--session");
        // ArgumentList keeps the token as its own argument and quotes it as needed, so the module
        // receives "--session" followed by the token.
        psi.ArgumentList.Add(token);

        if (includeConnectionBootstrap && AppSession.Firma is not null)
        {
            psi.Environment["TALRINIX_SQL_SERVER"] = AppSession.Config.Server ?? "";
            psi.Environment["TALRINIX_SETTINGS_DB"] = AppSession.Config.SettingsDatabase ?? "Settings";
            psi.Environment["TALRINIX_BUSINESS_DB"] = AppSession.Firma.Baza ?? "";
            // With integrated security, the user and password are sent as empty strings, and the
            // flag below is "1".
            psi.Environment["TALRINIX_SQL_USER"] = AppSession.Config.IntegratedSecurity ? "" : (AppSession.Config.SqlUser ?? "");
            psi.Environment["TALRINIX_SQL_PASSWORD"] = AppSession.Config.IntegratedSecurity ? "" : (AppSession.Config.SqlPassword ?? "");
            psi.Environment["TALRINIX_INTEGRATED_SECURITY"] = AppSession.Config.IntegratedSecurity ? "1" : "0";
        }

        Process.Start(psi);
    }

    private static void StartSimple(string exe)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = exe,
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(exe) ?? AppContext.BaseDirectory
        });
    }

    /// <summary>
    /// Resolves all three modules in turn, so it can open up to three file dialogs. The paths are
    /// only stored in the registry; nothing is returned.
    /// </summary>
    public static void EnsureInstalledModulePaths(Window? owner = null)
    {
        EnsureModulePath("RobnoExe", "eSRobno", "eSRobno.exe", owner);
        EnsureModulePath("GlavnaKnjigaExe", "GlavnaKnjiga", "GlavnaKnjiga.exe", owner);
        EnsureModulePath("OsnovnaSredstvaExe", "OsnovnaSredstva", "OsnovnaSredstva.exe", owner);
    }

    /// <summary>
    /// Lookup order: a saved registry path that still exists on disk, then
    /// Moduli\&lt;folder&gt;\&lt;exe&gt; under the install root (saved when found), then a file
    /// dialog. Returns null only when the dialog is not confirmed.
    /// </summary>
    private static string? EnsureModulePath(string registryName, string moduleFolder, string exeName, Window? owner)
    {
        var installRoot = AppContext.BaseDirectory;

        var savedPath = GetSavedModulePath(registryName);
        if (!string.IsNullOrWhiteSpace(savedPath) && File.Exists(savedPath)) return savedPath;

        var localPath = Path.GetFullPath(Path.Combine(installRoot, "Moduli", moduleFolder, exeName));
        if (File.Exists(localPath))
        {
            SaveModulePath(registryName, localPath);
            return localPath;
        }

        var dialog = new OpenFileDialog
        {
            Title = $"talriNix nije pronašao {exeName}. Pronađite modul (potrebno samo prvi put).",
            Filter = $"{exeName}|{exeName}|Program (*.exe)|*.exe",
            CheckFileExists = true,
            FileName = exeName
        };
        // ShowDialog returns bool?, so both false and null (closed) count as cancel.
        if ((owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) != true) return null;

        SaveModulePath(registryName, dialog.FileName);
        return dialog.FileName;
    }

    private static string? GetSavedModulePath(string registryName)
    {
        // CreateSubKey opens the key, creating it if it is missing. A missing value reads as ""
        // and yields an empty string after Trim.
        using var key = Registry.CurrentUser.CreateSubKey(ModulesRegistryPath);
        return Convert.ToString(key?.GetValue(registryName, ""))?.Trim();
    }

    private static void SaveModulePath(string registryName, string path)
    {
        using var key = Registry.CurrentUser.CreateSubKey(ModulesRegistryPath);
        // The path is stored in full form, so a relative path from the caller is resolved against
        // the current directory.
        key?.SetValue(registryName, Path.GetFullPath(path), RegistryValueKind.String);
    }

    private static string? ResolveModulePath(string registryName, string exeName, string moduleFolder, Window? owner)
    {
        return EnsureModulePath(registryName, moduleFolder, exeName, owner);
    }

    private static string? ResolveModulePath(string registryName, string exeName, Window? owner)
    {
        // This overload always uses "eSRobno" as the install-relative folder.
        return EnsureModulePath(registryName, "eSRobno", exeName, owner);
    }

    private static void ValidateCurrentConnectionForExternalModule()
    {
        if (AppSession.Firma is null)
            throw new InvalidOperationException("Prvo odaberite firmu.");
        if (string.IsNullOrWhiteSpace(AppSession.Config.Server))
            throw new InvalidOperationException("SQL server nije podešen u talriNix-u.");
        if (string.IsNullOrWhiteSpace(AppSession.Config.SettingsDatabase))
            throw new InvalidOperationException("Settings baza nije podešena u talriNix-u.");
        if (string.IsNullOrWhiteSpace(AppSession.Firma.Baza))
            throw new InvalidOperationException("Poslovna baza firme nije podešena.");

        // SQL authentication needs both a user and a password; integrated security skips these
        // checks.
        if (!AppSession.Config.IntegratedSecurity)
        {
            if (string.IsNullOrWhiteSpace(AppSession.Config.SqlUser))
                throw new InvalidOperationException("SQL korisnik nije učitan u talriNix konekciji. Otvorite 'SQL konekcija' i ponovo sačuvajte konekciju.");
            if (string.IsNullOrWhiteSpace(AppSession.Config.SqlPassword))
                throw new InvalidOperationException("SQL lozinka nije učitana u talriNix konekciji. Ponovo unesite i sačuvajte SQL konekciju.");
        }
    }

    private static void SyncLegacyModuleConnectionRegistry()
    {
        // Saves the current session configuration through ConfigurationService before the session
        // is created and the module is started.
        new ConfigurationService().Save(AppSession.Config);
    }
}
