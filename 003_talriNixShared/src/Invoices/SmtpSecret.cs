/*
 * Stores an SMTP password for each server, database and user, encrypted with Windows DPAPI for the
 * current Windows user. The file name is the SHA-256 hex of the key, so the key text never appears
 * in the path.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Data.Common;

namespace talriNix.Shared.Invoices;

public static class SmtpSecret
{
    /// <summary>
    /// The key ignores case: the parts are uppercased, server and user are trimmed, and all three
    /// are joined with '|'.
    /// </summary>
    public static string Key(DbConnection cn, InvoiceOptions options) =>
        cn.DataSource.Trim().ToUpperInvariant() + "|" + cn.Database.ToUpperInvariant() + "|" +
        options.UserName.Trim().ToUpperInvariant();
    /// <summary>
    /// The default folder is LocalApplicationData\talriNix\Smtp, and file names are 64 hex
    /// characters plus ".bin".
    /// </summary>
    private static string PathFor(string key, string? folder) => Path.Combine(
        folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "talriNix", "Smtp"),
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".bin");
    public static void Save(string key, string password, string? folder = null)
    {
        var path = PathFor(key, folder);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Read must pass the same entropy bytes; a different Windows user cannot decrypt the file.
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(password),
            Encoding.UTF8.GetBytes("talriNix.Invoice.SMTP.v1"), DataProtectionScope.CurrentUser);
        File.WriteAllBytes(path, encrypted);
    }
    public static string Read(string key, string? folder = null)
    {
        // A missing file, a read error or a failed decryption all return "" instead of throwing.
        try
        {
            var encrypted = File.ReadAllBytes(PathFor(key, folder));
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted,
                Encoding.UTF8.GetBytes("talriNix.Invoice.SMTP.v1"), DataProtectionScope.CurrentUser));
        }
        catch (IOException) { return ""; }
        catch (CryptographicException) { return ""; }
    }
}
