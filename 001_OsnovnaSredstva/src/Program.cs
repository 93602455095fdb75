/*
 * Starts the module only when it is launched with a one-time session token. Main reads the value
 * after --session, and OtvoriSesiju checks that token against a sessions table in the settings
 * database and consumes it. Only on success does MainForm run. OtvoriSesiju also hands the
 * business-database connection string to DatabaseManager, so that call finishes before any form
 * opens. Each failure path shows a message box and returns from Main.
 */
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using OsnovnaSredstva.Database;

namespace OsnovnaSredstva
{
    /// <summary>Start modula: talriNix ga pokreće sa --session TOKEN i varijablama TALRINIX_*.</summary>
    public static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // This handler is installed before anything runs, so UI-thread exceptions show their
            // innermost cause. The CatchException mode set below routes such exceptions here
            // instead of ending the process.
            Application.ThreadException += (s, e) =>
            {
                var ex = e.Exception;
                while (ex.InnerException != null) ex = ex.InnerException;
                MessageBox.Show($"Greška: {ex.Message}\r\n\r\nStack: {ex.StackTrace}", "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            // The token is the argument right after --session, matched case-insensitively. If no
            // argument follows, or the token is blank, the module stops here; for example, args
            // {"--session"} gives i = 0 but there is no args[1].
            int i = Array.FindIndex(args, a => string.Equals(a, "--session", StringComparison.OrdinalIgnoreCase));
            string token = i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
            if (string.IsNullOrWhiteSpace(token))
            {
                MessageBox.Show("Osnovna sredstva se pokreću iz talriNix-a.\n\nPrijavite se u talriNix, odaberite firmu/godinu i kliknite 'Osnovna sredstva'.",
                    "Osnovna sredstva • talriNix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string greska = OtvoriSesiju(token);
            if (greska != null)
            {
                MessageBox.Show(greska, "Osnovna sredstva • talriNix sesija", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Application.Run(new MainForm());
        }

        /// <summary>
        /// Potvrđuje i troši jednokratni token iz Settings.dbo.talriNix_ModuleSessions (ModuleName 'OsnovnaSredstva')
        /// i predaje konekciju na poslovnu bazu DatabaseManager-u. Vraća null ili poruku greške.
        /// </summary>
        public static string OtvoriSesiju(string token)
        {
            // Env returns the trimmed variable, or null when it is unset or blank, so the ??
            // defaults below also cover whitespace-only values. Integrated security is used only
            // when its variable is exactly "1".
            string Env(string n) => Environment.GetEnvironmentVariable(n)?.Trim() is { Length: > 0 } v ? v : null;
            var b = new SqlConnectionStringBuilder
            {
                DataSource = Env("TALRINIX_SQL_SERVER") ?? "localhost",
                InitialCatalog = Env("TALRINIX_SETTINGS_DB") ?? "Settings",
                MultipleActiveResultSets = true,
                ConnectTimeout = 30
            };
            if (Env("TALRINIX_INTEGRATED_SECURITY") == "1") b.IntegratedSecurity = true;
            else { b.UserID = Env("TALRINIX_SQL_USER") ?? "sa"; b.Password = Env("TALRINIX_SQL_PASSWORD") ?? ""; }
            try
            {
                byte[] hash;
                // The lookup uses only the SHA-256 hash of the UTF-8 token, sent as a 32-byte
                // varbinary, so the token text itself does not go to the database.
                using (var sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(token));
                using var cn = new SqlConnection(b.ConnectionString);
                cn.Open();
                long sessionId; string baza, machine;
                using (var cmd = new SqlCommand(@"
SELECT TOP 1 SessionID, Baza, MachineName FROM dbo.talriNix_ModuleSessions
WHERE TokenHash=@h AND ModuleName=N'OsnovnaSredstva' AND Revoked=0
  AND ExpiresAtUtc>=SYSUTCDATETIME() AND ConsumedAtUtc IS NULL;", cn))
                {
                    cmd.Parameters.Add("@h", SqlDbType.VarBinary, 32).Value = hash;
                    using var r = cmd.ExecuteReader();
                    if (!r.Read()) return "Sesija nije važeća, već je iskorištena ili je istekla. Ponovo otvorite Osnovna sredstva iz talriNix-a.";
                    sessionId = Convert.ToInt64(r["SessionID"]); baza = Convert.ToString(r["Baza"]); machine = Convert.ToString(r["MachineName"]);
                }
                // This check runs before consumption, so a session created on another computer is
                // refused but its row stays unconsumed.
                if (!string.Equals(machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    return "Ova talriNix sesija je kreirana na drugom računaru.";
                // The ConsumedAtUtc IS NULL guard makes consumption single-use. If another process
                // consumed the row after the SELECT, zero rows change and the launch is refused.
                using (var cmd = new SqlCommand("UPDATE dbo.talriNix_ModuleSessions SET ConsumedAtUtc=SYSUTCDATETIME() WHERE SessionID=@id AND ConsumedAtUtc IS NULL", cn))
                {
                    cmd.Parameters.AddWithValue("@id", sessionId);
                    if (cmd.ExecuteNonQuery() != 1) return "Sesija je već iskorištena. Ponovo otvorite Osnovna sredstva iz talriNix-a.";
                }
                // The business connection reuses the same server and credentials and swaps only
                // the catalog, to the Baza value read from the session row.
                b.InitialCatalog = baza;
                DatabaseManager.SetSessionConnectionString(b.ConnectionString);
                return null;
            }
            catch (Exception ex) { return "Ne mogu potvrditi talriNix sesiju: " + ex.Message; }
        }
    }
}
