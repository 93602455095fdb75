/*
 * Copies a legacy connection snapshot into the saved configuration and a per-user registry key,
 * writing the user and password under two value names each.
 */
using Microsoft.Win32;
using talriNix.Shared.Inventory;

namespace talriNix.Services;

public static class FinansRegistryCompatibilityService
{
    private const string TalrinixPath = @"Software\Ixlevik\talriNix\Server";

    public static void SyncToTalrinixRegistry()
    {
        var snapshot = FinansConnectionRegistry.Read();
        // With no snapshot, nothing is saved and no registry value is written.
        if (snapshot == null)
        {
            return;
        }

        new ConfigurationService().Save(ConfigurationService.FromLegacy(snapshot));

        // CreateSubKey opens the key if it already exists, so values from earlier runs are
        // overwritten.
        using var key = Registry.CurrentUser.CreateSubKey(TalrinixPath);
        key.SetValue("Baza", snapshot.Database, RegistryValueKind.String);
        key.SetValue("sa", snapshot.SqlUser, RegistryValueKind.String);
        // The password goes through ProtectPassword before storage, both here and under
        // SqlPassword.
        key.SetValue("dba05", ConfigurationService.ProtectPassword(snapshot.SqlPassword), RegistryValueKind.String);
        key.SetValue("SqlUser", snapshot.SqlUser, RegistryValueKind.String);
        key.SetValue("SqlPassword", ConfigurationService.ProtectPassword(snapshot.SqlPassword), RegistryValueKind.String);
    }
}
