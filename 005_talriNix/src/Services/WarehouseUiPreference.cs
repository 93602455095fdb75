/*
 * One integer choice per module is remembered in the current user's registry. The key is separate
 * for each server and database pair, and registry failures fall back silently.
 */
using Microsoft.Win32; using System.Security.Cryptography; using System.Text;
namespace talriNix.Services;
public static class WarehouseUiPreference{
 /// <summary>
 /// The server is trimmed and upper-cased and the database upper-cased before hashing. Differently
 /// cased names therefore share one key.
 /// </summary>
 static string PathKey=>@"Software\Ixlevik\talriNix\Skladista\"+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((AppSession.Config.Server.Trim().ToUpperInvariant()+"|"+AppSession.Firma?.Baza?.ToUpperInvariant()))));
 /// <summary>
 /// A missing key, a missing value or any read or conversion error returns the fallback.
 /// </summary>
 public static int Read(string module,int fallback=0){try{using var k=Registry.CurrentUser.OpenSubKey(PathKey);return Convert.ToInt32(k?.GetValue(module,fallback)??fallback);}catch{return fallback;}}
 /// <summary>
 /// Ids of zero or less are never stored, and write errors are swallowed.
 /// </summary>
 public static void Save(string module,int id){if(id<=0)return;try{using var k=Registry.CurrentUser.CreateSubKey(PathKey);k.SetValue(module,id,RegistryValueKind.DWord);}catch{}}
}
