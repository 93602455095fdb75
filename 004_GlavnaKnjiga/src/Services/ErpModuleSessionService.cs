/*
 * Validates a one-time module session token against the settings database and turns the matching
 * row into an ErpModuleSession. The token is hashed with SHA-256 and looked up by hash. The row
 * must be for this module, unrevoked, unexpired and unconsumed, must come from the same machine
 * name, and must grant module access or admin. Connection settings travel through one current-user
 * registry key: the bootstrap method writes them, SettingsConnectionString reads them to connect,
 * and SyncConnectionToRegistry writes the session's values back. The SQL password lives only in
 * the shared static SqlPassword, and a validated token row is marked consumed.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace NorneRia.Services
{
    /// <summary>
    /// Holds the session data for the running process, filled once by Validate. GlavnaKnjiga,
    /// Blagajna and KifKuf become 0 when their column is NULL.
    /// </summary>
    public sealed class ErpModuleSession
    {
        public int UserID { get; set; }
        public string UserName { get; set; }
        public string Ime { get; set; }
        public string Prezime { get; set; }
        public bool Admin { get; set; }
        public int FirmaIDf { get; set; }
        public string Baza { get; set; }
        public int BazaGodina { get; set; }
        public int GlavnaKnjiga { get; set; }
        public int Blagajna { get; set; }
        public int KifKuf { get; set; }
        public string SqlServer { get; set; }
        public string SettingsBaza { get; set; }
        public string SqlUser { get; set; }
        public string SqlPassword { get; set; }
        public bool IntegratedSecurity { get; set; }
        /// <summary>
        /// Null parts become empty and the result is trimmed, so a missing surname gives the first
        /// name with no trailing space.
        /// </summary>
        public string ImePrezime { get { return ((Ime ?? "") + " " + (Prezime ?? "")).Trim(); } }

        /// <summary>
        /// The setter is internal, so only code in this assembly can publish the validated session.
        /// </summary>
        public static ErpModuleSession Current { get; internal set; }
    }

    public sealed class ErpModuleSessionService
    {
        /// <summary>
        /// Static password shared by all the static paths here. SettingsConnectionString prefers it
        /// over registry values whenever it is non-empty.
        /// </summary>
        internal static string SqlPassword { get; private set; }

        /// <summary>
        /// Does nothing unless the server variable is set. The settings database defaults to
        /// "Settings" and the business database is written only when given. Integrated security is
        /// on only for the exact value "1", and it blanks both the user and the password.
        /// </summary>
        public static void ApplyBootstrapConnectionFromEnvironment()
        {
            string server = Environment.GetEnvironmentVariable("TALRINIX_SQL_SERVER");
            if (string.IsNullOrWhiteSpace(server)) return;
            string settings = Environment.GetEnvironmentVariable("TALRINIX_SETTINGS_DB");
            string baza = Environment.GetEnvironmentVariable("TALRINIX_BUSINESS_DB");
            string user = Environment.GetEnvironmentVariable("TALRINIX_SQL_USER");
            string pass = Environment.GetEnvironmentVariable("TALRINIX_SQL_PASSWORD");
            bool integrated = string.Equals(Environment.GetEnvironmentVariable("TALRINIX_INTEGRATED_SECURITY"), "1", StringComparison.OrdinalIgnoreCase);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Ixlevik\Finans\Server"))
            {
                if (key == null) throw new InvalidOperationException("Ne mogu otvoriti Registry za GK konekciju.");
                key.SetValue("Lokacija", server.Trim());
                key.SetValue("SettingsBaza", string.IsNullOrWhiteSpace(settings) ? "Settings" : settings.Trim());
                if (!string.IsNullOrWhiteSpace(baza)) key.SetValue("Baza", baza.Trim());
                key.SetValue("IntegratedSecurity", integrated ? 1 : 0, RegistryValueKind.DWord);
                key.SetValue("SqlUser", integrated ? "" : (user ?? ""));
                // The password is kept in the static property, not in the registry.
                SqlPassword = integrated ? "" : (pass ?? "");
                if (!integrated)
                {
                    key.SetValue("sa", user ?? "");
                }
            }
            // Removed from this process's environment after it has been read, so processes started
            // from here later do not inherit it.
            Environment.SetEnvironmentVariable("TALRINIX_SQL_PASSWORD", null);
        }

        /// <summary>
        /// Returns (success, message, session). Every failure, exceptions included, comes back as
        /// false with a user-facing message rather than being thrown.
        /// </summary>
        public Tuple<bool, string, ErpModuleSession> Validate(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return Tuple.Create(false, "Nedostaje talriNix session token.", (ErpModuleSession)null);
            try
            {
                string cs = SettingsConnectionString();
                byte[] hash;
                // Only the SHA-256 of the UTF-8 token is sent and compared with TokenHash; the raw
                // token never appears in the query.
                using (var sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(token));
                using (var cn = new SqlConnection(cs))
                {
                    cn.Open();
                    const string sql = @"
SELECT TOP 1 SessionID,UserID,UserName,Ime,Prezime,Admin,FirmaIDf,Baza,BazaGodina,GlavnaKnjiga,Blagajna,KifKuf,
       ISNULL(SqlServer,'') SqlServer,ISNULL(SettingsBaza,'Settings') SettingsBaza,ISNULL(SqlUser,'') SqlUser,
       ISNULL(SqlPassword,'') SqlPassword,ISNULL(IntegratedSecurity,0) IntegratedSecurity,MachineName
FROM dbo.talriNix_ModuleSessions
WHERE TokenHash=@h AND ModuleName=N'GlavnaKnjiga' AND Revoked=0
  AND ExpiresAtUtc>=SYSUTCDATETIME() AND ConsumedAtUtc IS NULL;";
                    long sessionId; string machine; ErpModuleSession s;
                    using (var cmd = new SqlCommand(sql, cn))
                    {
                        // VarBinary(32) matches the 32-byte SHA-256 output.
                        cmd.Parameters.Add("@h", SqlDbType.VarBinary, 32).Value = hash;
                        using (var r = cmd.ExecuteReader())
                        {
                            // One message covers a wrong hash, another module, and revoked,
                            // expired or already consumed tokens, since all of them return no row.
                            if (!r.Read()) return Tuple.Create(false, "Sesija nije važeća, već je iskorištena ili je istekla. Ponovo otvorite Glavnu knjigu iz talriNix-a.", (ErpModuleSession)null);
                            sessionId = Convert.ToInt64(r["SessionID"]); machine = Convert.ToString(r["MachineName"]) ?? "";
                            s = new ErpModuleSession
                            {
                                UserID=Convert.ToInt32(r["UserID"]), UserName=Convert.ToString(r["UserName"])??"", Ime=Convert.ToString(r["Ime"])??"",
                                Prezime=Convert.ToString(r["Prezime"])??"", Admin=Convert.ToBoolean(r["Admin"]), FirmaIDf=Convert.ToInt32(r["FirmaIDf"]),
                                Baza=Convert.ToString(r["Baza"])??"", BazaGodina=Convert.ToInt32(r["BazaGodina"]),
                                GlavnaKnjiga=r["GlavnaKnjiga"]==DBNull.Value?0:Convert.ToInt32(r["GlavnaKnjiga"]),
                                Blagajna=r["Blagajna"]==DBNull.Value?0:Convert.ToInt32(r["Blagajna"]),
                                KifKuf=r["KifKuf"]==DBNull.Value?0:Convert.ToInt32(r["KifKuf"]),
                                SqlServer=Convert.ToString(r["SqlServer"])??"", SettingsBaza=Convert.ToString(r["SettingsBaza"])??"Settings",
                                SqlUser=Convert.ToString(r["SqlUser"])??"", SqlPassword=Convert.ToString(r["SqlPassword"])??"",
                                IntegratedSecurity=r["IntegratedSecurity"]!=DBNull.Value && Convert.ToBoolean(r["IntegratedSecurity"])
                            };
                        }
                    }
                    // The machine check and the rights check both fail before the consume step, so
                    // a token rejected here stays unconsumed. Access needs Admin or a GlavnaKnjiga
                    // value above 0.
                    if (!machine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                        return Tuple.Create(false, "Ova talriNix sesija je kreirana na drugom računaru.", (ErpModuleSession)null);
                    if (!s.Admin && s.GlavnaKnjiga <= 0) return Tuple.Create(false, "Korisnik nema pravo pristupa modulu Glavna knjiga / Finansije.", (ErpModuleSession)null);
                    // The registry sync runs before consumption, so if the UPDATE below reports no
                    // row, the registry already holds this session's connection values.
                    SyncConnectionToRegistry(s);
                    // The ConsumedAtUtc IS NULL condition makes the consume a single
                    // check-and-set. If two launches use the same token, only one UPDATE affects a
                    // row; the other gets 0 and fails.
                    const string consume = "UPDATE dbo.talriNix_ModuleSessions SET ConsumedAtUtc=SYSUTCDATETIME() WHERE SessionID=@id AND ConsumedAtUtc IS NULL";
                    using (var cmd = new SqlCommand(consume, cn)) { cmd.Parameters.AddWithValue("@id", sessionId); if (cmd.ExecuteNonQuery() != 1) return Tuple.Create(false, "Sesija je već iskorištena. Ponovo otvorite Glavnu knjigu iz talriNix-a.", (ErpModuleSession)null); }
                    return Tuple.Create(true, "", s);
                }
            }
            catch (Exception ex) { return Tuple.Create(false, "Ne mogu potvrditi talriNix sesiju: " + ex.Message, (ErpModuleSession)null); }
        }

        /// <summary>
        /// Writes the server and database names only when they are non-blank, so empty session
        /// columns keep the registry's current values. IntegratedSecurity and SqlUser are always
        /// overwritten. An empty session password leaves the static SqlPassword from the bootstrap
        /// step.
        /// </summary>
        private static void SyncConnectionToRegistry(ErpModuleSession s)
        {
            if (s == null) return;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Ixlevik\Finans\Server"))
            {
                if (key == null) return;
                if (!string.IsNullOrWhiteSpace(s.SqlServer)) key.SetValue("Lokacija", s.SqlServer);
                if (!string.IsNullOrWhiteSpace(s.Baza)) key.SetValue("Baza", s.Baza);
                if (!string.IsNullOrWhiteSpace(s.SettingsBaza)) key.SetValue("SettingsBaza", s.SettingsBaza);
                key.SetValue("IntegratedSecurity", s.IntegratedSecurity ? 1 : 0, RegistryValueKind.DWord);
                key.SetValue("SqlUser", s.SqlUser ?? "");
                if (!string.IsNullOrEmpty(s.SqlPassword)) SqlPassword = s.SqlPassword;
                if (!s.IntegratedSecurity) { key.SetValue("sa", s.SqlUser ?? ""); }
            }
        }

        /// <summary>
        /// Builds the settings-database connection from the registry key. Get trims values and
        /// replaces missing or blank ones with the fallback. Example: with no key at all, the
        /// server is localhost, the database is Settings and a SQL login is used. The user falls
        /// back through SqlUser and then sa. The password comes from the static property first,
        /// otherwise from registry values. IntegratedSecurity is compared as the string "1", which
        /// matches the DWORD 1 after Convert.ToString.
        /// </summary>
        private static string SettingsConnectionString()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Ixlevik\Finans\Server"))
            {
                string Get(string name, string fallback) { string v = Convert.ToString(key == null ? null : key.GetValue(name, fallback)); return string.IsNullOrWhiteSpace(v) ? fallback : v.Trim(); }
                string server = Get("Lokacija", "localhost"); string db = Get("SettingsBaza", "Settings");
                string user = Get("SqlUser", Get("sa", "sa")); string pass = string.IsNullOrEmpty(SqlPassword) ? Get("SqlPassword", Get("dba05", "<sql-password>")) : SqlPassword;
                bool integrated = Get("IntegratedSecurity", "0") == "1";
                // MARS is on and the timeout is 30 seconds. With integrated security no user or
                // password is set.
                var b = new SqlConnectionStringBuilder { DataSource=server, InitialCatalog=db, MultipleActiveResultSets=true, ConnectTimeout=30 };
                if (integrated) b.IntegratedSecurity = true; else { b.UserID = user; b.Password = pass; }
                return b.ConnectionString;
            }
        }
    }
}
