/*
 * Turns per-user registry values into a connection snapshot. Read walks two key paths under
 * HKEY_CURRENT_USER in both the 32-bit and 64-bit registry views, copies a fixed set of value
 * names into a dictionary and hands each one to Parse. It stops at the first key whose location
 * value is non-empty. Parse does all the interpreting, so it can also be fed any dictionary built
 * elsewhere.
 */
namespace talriNix.Shared.Inventory;

using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Win32;

/// <summary>Parses the settings published by Finans under HKCU without weakening validation.</summary>
public static class FinansConnectionRegistry
{
    public const string Path = @"Software\Ixlevik\Finans\Server";

    public static FinansConnectionSnapshot Parse(
        IReadOnlyDictionary<string, object> values,
        string source
    )
    {
        // Copying into a case-insensitive dictionary makes lookups independent of how the caller
        // keyed the values. Value yields an empty string for a missing key or for a value that
        // converts to null.
        var current = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
        string Value(string key) =>
            current.TryGetValue(key, out var value)
                ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
                : "";
        string server = Value("Lokacija").Trim();
        // An empty location means this source holds no usable configuration, and null lets Read go
        // on to the next key and view.
        if (server.Length == 0)
            return null;
        // The first login key with a non-blank value wins, in the order sa, SqlUser, Korisnik.
        // When none has a value, sa is used and sqlUser stays empty.
        string loginKey =
            new[] { "sa", "SqlUser", "Korisnik" }.FirstOrDefault(key =>
                !string.IsNullOrWhiteSpace(Value(key))
            ) ?? "sa";
        var sqlUser = Value(loginKey).Trim();
        var passwordKey =
            loginKey == "sa" ? "dba05"
            : loginKey == "SqlUser" ? "SqlPassword"
            : "Sifra";
        // If the paired password key is absent, the first password key that is present is used,
        // even if it belongs to another login. Example: with only Korisnik and dba05 present,
        // login Korisnik gets the dba05 password. The password itself is not trimmed.
        if (!current.ContainsKey(passwordKey))
            passwordKey =
                new[] { "dba05", "SqlPassword", "Sifra" }.FirstOrDefault(current.ContainsKey)
                ?? passwordKey;
        var windowsAuthentication = false;
        if (
            current.TryGetValue("IntegratedSecurity", out var integrated)
            && integrated is not null
        )
        {
            var text = Convert.ToString(integrated, CultureInfo.InvariantCulture) ?? "";
            // Numbers are tried first, so a DWORD of 1 or 0 works; text True/False is accepted
            // next, and anything else is rejected rather than guessed. When the value is absent or
            // null, Windows authentication is chosen exactly when no SQL user was found.
            if (long.TryParse(text, out var numeric))
                windowsAuthentication = numeric != 0;
            else if (bool.TryParse(text, out var boolean))
                windowsAuthentication = boolean;
            else
                throw new InvalidOperationException(
                    "Neispravno IntegratedSecurity u Finans registru."
                );
        }
        else
            windowsAuthentication = sqlUser.Length == 0;
        var settingsDatabase = Value("SettingsBaza").Trim();
        return new FinansConnectionSnapshot
        {
            Server = server,
            Database = Value("Baza").Trim(),
            SettingsDatabase = settingsDatabase.Length == 0 ? "Settings" : settingsDatabase,
            SqlUser = sqlUser,
            SqlPassword = Value(passwordKey),
            IntegratedSecurity = windowsAuthentication,
            Engine = Value("TipBaze").Trim(),
            Source = source,
        };
    }

    /// <summary>Reads all registry views and returns the first complete Finans SQL configuration.</summary>
    public static FinansConnectionSnapshot Read()
    {
        var locations = new[] { Path, @"Software\WOW6432Node\Ixlevik\Finans\Server" };
        var views = new[] { RegistryView.Registry32, RegistryView.Registry64 };
        var valueNames = new[]
        {
            "Lokacija",
            "Baza",
            "SettingsBaza",
            "TipBaze",
            "IntegratedSecurity",
            "sa",
            "dba05",
            "SqlUser",
            "SqlPassword",
            "Korisnik",
            "Sifra",
        };
        // Probing order is the main path in the 32-bit and then the 64-bit view, followed by the
        // WOW6432Node path in both views. The first snapshot Parse accepts is returned, and null
        // if none is accepted; Source records which key and view supplied it.
        foreach (var location in locations)
        foreach (var view in views)
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
            using var key = hive.OpenSubKey(location);
            if (key is null)
                continue;
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in valueNames)
            {
                var value = key.GetValue(name);
                if (value is not null)
                    values[name] = value;
            }
            var snapshot = Parse(values, $"HKEY_CURRENT_USER\\{location} ({view})");
            if (snapshot is not null)
                return snapshot;
        }
        return null;
    }
}
