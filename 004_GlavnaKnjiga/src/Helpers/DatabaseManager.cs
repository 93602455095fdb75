/*
 * Builds and holds a single SQL Server connection string, read once from the current user's
 * registry key with fallbacks, and opens a fresh connection for every query or command. The
 * constructor catches any read failure and records it in GreskaKonekcije and KonekcijaOk instead
 * of throwing. Later calls find that state: GetConnection throws with the stored message, and
 * TestKonekcije reports it. GetConnectionStringZaBazu derives strings for other databases on the
 * same server by rewriting the database name. Registry changes take effect only after
 * ResetInstance, because the next Instance access then builds a new manager and re-reads the key.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using NorneRia.Services;

namespace NorneRia.Helpers
{
    public sealed class DatabaseManager
    {
        private const string REG_PATH = @"Software\Ixlevik\Finans\Server";
        private const string REG_SERVER = "Lokacija";
        private const string REG_DB = "Baza";
        private const string REG_USER = "sa";
        private const string REG_PASS = "dba05";
        private const string REG_SQL_USER = "SqlUser";
        private const string REG_SQL_PASS = "SqlPassword";
        private const string REG_INTEGRATED = "IntegratedSecurity";

        private static DatabaseManager _instance = null;
        private string _connectionString;

        /// <summary>
        /// Lazily creates the shared manager on first access. After ResetInstance it creates a new
        /// one, which re-reads the registry.
        /// </summary>
        public static DatabaseManager Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new DatabaseManager();
                return _instance;
            }
        }

        /// <summary>Konekcijski string prepisan na drugu bazu na istom serveru (root pregled).</summary>
        public string GetConnectionStringZaBazu(string imeBaze)
        {
            // An empty string means the constructor failed. The empty result lets
            // GetConnectionZaBazu throw its own message.
            if (string.IsNullOrEmpty(_connectionString)) return "";
            // Swaps only the first Database= segment, ignoring case. For example,
            // "Server=S;Database=A;Connect Timeout=15" with imeBaze "B" becomes
            // "Server=S;Database=B;Connect Timeout=15". Strings built in this class always use the
            // Database= key, so the pattern matches them.
            return Regex.Replace(_connectionString, "Database=[^;]+", "Database=" + imeBaze,
                                 RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Produces "DataSource|InitialCatalog", such as "S|A". With an empty connection string,
        /// both parts are empty and the result is "|".
        /// </summary>
        public string ReportCompanyIdentity => new SqlConnectionStringBuilder(_connectionString).DataSource + "|" + new SqlConnectionStringBuilder(_connectionString).InitialCatalog;

        public string GreskaKonekcije { get; private set; }
        public bool KonekcijaOk { get; private set; }

        /// <summary>
        /// Any exception from the registry read is swallowed here. _connectionString then becomes
        /// "" rather than null, so later IsNullOrEmpty checks detect the failure.
        /// </summary>
        public DatabaseManager()
        {
            try
            {
                _connectionString = UcitajIzRegistrija();
                KonekcijaOk = true;
            }
            catch (Exception ex)
            {
                GreskaKonekcije = ex.Message;
                KonekcijaOk = false;
                _connectionString = "";
            }
        }

        private string UcitajIzRegistrija()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REG_PATH))
            {
                if (key == null)
                {
                    throw new Exception("Registry ključ nije pronađen!\nHKEY_CURRENT_USER\\Software\\Ixlevik\\Finans\\Server\n\nIdite na: Alati → Postavi Registry");
                }

                // Missing values become null through ?. and are then caught by the blank checks
                // below.
                string server = key.GetValue(REG_SERVER)?.ToString();
                string baza = key.GetValue(REG_DB)?.ToString();
                string user = key.GetValue(REG_SQL_USER)?.ToString();
                // Password precedence: the session password if non-empty, then the SqlPassword
                // value, then the REG_PASS-named value.
                string pass = string.IsNullOrEmpty(ErpModuleSessionService.SqlPassword) ? key.GetValue(REG_SQL_PASS)?.ToString() : ErpModuleSessionService.SqlPassword;
                if (string.IsNullOrWhiteSpace(user)) user = key.GetValue(REG_USER)?.ToString();
                if (string.IsNullOrWhiteSpace(pass)) pass = key.GetValue(REG_PASS)?.ToString();
                // A missing value defaults to 0, meaning SQL authentication. A non-numeric string
                // makes Convert throw, which the constructor records as a connection error.
                bool integrated = Convert.ToInt32(key.GetValue(REG_INTEGRATED, 0)) != 0;

                if (string.IsNullOrWhiteSpace(server))
                {
                    throw new Exception("Registry vrijednost 'Lokacija' je prazna!");
                }
                if (string.IsNullOrWhiteSpace(baza))
                {
                    throw new Exception("Registry vrijednost 'Baza' je prazna!");
                }

                // With integrated security, the user and password read above are not included in
                // the string.
                if (integrated)
                    return $"Server={server};Database={baza};Integrated Security=True;Connect Timeout=15;MultipleActiveResultSets=True;";
                return $"Server={server};Database={baza};User Id={user};Password={pass};Connect Timeout=15;MultipleActiveResultSets=True;";
            }
        }

        /// <summary>
        /// Replaces the connection in memory only, always with SQL authentication. It does not
        /// write to the registry, and it marks the state OK without trying to connect.
        /// </summary>
        public void OsvjeziKonekciju(string server, string baza, string kor, string pas)
        {
            _connectionString = $"Server={server};Database={baza};User Id={kor};Password={pas};Connect Timeout=15;MultipleActiveResultSets=True;";
            KonekcijaOk = true;
            GreskaKonekcije = null;
        }

        /// <summary>Otvara SQL konekciju za aktivnu bazu.</summary>
        public SqlConnection GetConnection()
        {
            if (string.IsNullOrEmpty(_connectionString))
                throw new Exception("Konekcija nije podešena.\n" + GreskaKonekcije);

            // The returned connection is already open. The caller owns it and must dispose it, and
            // any Open failure propagates.
            var conn = new SqlConnection(_connectionString);
            conn.Open();
            return conn;
        }

        /// <summary>Otvara SQL konekciju za bilo koju bazu na istom SQL serveru (read-only čitanje drugog pregleda).</summary>
        public SqlConnection GetConnectionZaBazu(string imeBaze)
        {
            string cs = GetConnectionStringZaBazu(imeBaze);
            if (string.IsNullOrEmpty(cs)) throw new Exception("Konekcija nije inicijalizirana.");
            var conn = new SqlConnection(cs);
            conn.Open();
            return conn;
        }

        /// <summary>Izvršava SELECT upit i vraća DataTable (svježa konekcija po pozivu).</summary>
        public DataTable IzvrsiUpitNaBazi(string imeBaze, string sql, params SqlParameter[] parametri)
        {
            using (var conn = GetConnectionZaBazu(imeBaze))
            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.CommandTimeout = 60;
                // Copies each parameter by name and value only, so type, size and direction are
                // not carried over. The caller's objects are also not attached to this command.
                if (parametri != null)
                    foreach (var p in parametri)
                        cmd.Parameters.Add(new SqlParameter(p.ParameterName, p.Value));
                var da = new SqlDataAdapter(cmd);
                var dt = new DataTable();
                da.Fill(dt);
                return dt;
            }
        }

        /// <summary>
        /// Izvršava SELECT upit i vraća DataTable.
        /// </summary>
        public DataTable IzvrsiUpit(string sql, params SqlParameter[] parametri)
        {
            // Each call opens and closes its own connection, so no connection state is kept
            // between calls.
            using (var conn = GetConnection())
            using (var cmd = new SqlCommand(sql, conn))
            using (var da = new SqlDataAdapter(cmd))
            {
                // This is the execution limit in seconds. It is separate from the 15-second
                // Connect Timeout in the connection string.
                cmd.CommandTimeout = 60;
                if (parametri != null)
                    cmd.Parameters.AddRange(parametri);

                var dt = new DataTable();
                da.Fill(dt);
                return dt;
            }
        }

        /// <summary>
        /// Izvršava INSERT / UPDATE / DELETE bez rezultata.
        /// </summary>
        public int IzvrsiNaredbu(string sql, params SqlParameter[] parametri)
        {
            using (var conn = GetConnection())
            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.CommandTimeout = 60;
                if (parametri != null)
                    cmd.Parameters.AddRange(parametri);

                // Returns the affected-row count reported by ExecuteNonQuery.
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Pokušava se konektovati na aktivnu bazu -> vraća true/false.
        /// </summary>
        public bool TestKonekcije(out string poruka)
        {
            // Short-circuits when construction failed, reporting the stored registry error without
            // attempting a connection.
            if (!KonekcijaOk || string.IsNullOrEmpty(_connectionString))
            {
                poruka = GreskaKonekcije ?? "Konekcija nije podešena.";
                return false;
            }

            try
            {
                using (var conn = GetConnection())
                {
                    // Reaching this line means Open succeeded. The message names the server and
                    // database actually connected.
                    poruka = $"OK  ·  {conn.DataSource}  ·  {conn.Database}";
                    return true;
                }
            }
            catch (Exception ex)
            {
                poruka = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Upisuje Server i Bazu u Registry.
        /// </summary>
        public static void UpisiRegistry(string server, string baza)
        {
            // CreateSubKey opens the key or creates it if absent. Only server and database are
            // written, and the live instance keeps its old string until ResetInstance.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REG_PATH))
            {
                key.SetValue(REG_SERVER, server);
                key.SetValue(REG_DB, baza);
            }
        }

        /// <summary>Vraća radnu godinu. Ako nije postavljena, vraća tekuću.</summary>
        public int DohvatiRadnuGodinu()
        {
            try
            {
                var dt = IzvrsiUpit("SELECT TOP 1 Godina FROM dbo.Podesenja");
                // An empty table, a DBNull Godina (Convert throws) or any query failure all fall
                // through to the current year.
                if (dt.Rows.Count > 0)
                    return Convert.ToInt32(dt.Rows[0]["Godina"]);
            }
            catch { }
            return DateTime.Today.Year;
        }

        /// <summary>Forsira ponovno uzimanje konekcije (npr. nakon Alatki).</summary>
        public static void ResetInstance()
        {
            // Drops the cached manager so the next Instance access rebuilds it from the registry.
            _instance = null;
        }

        /// <summary>Vraća prvi dan radne godine.</summary>
        public DateTime PeriodOd()
        {
            // Queries the working year on every call. For example, a stored Godina gives January 1
            // of that year.
            return new DateTime(DohvatiRadnuGodinu(), 1, 1);
        }

        /// <summary>Vraća zadnji dan radne godine.</summary>
        public DateTime PeriodDo()
        {
            // Runs a separate query from PeriodOd. It gives December 31 of the same working year,
            // or of the current year if the lookup fails.
            return new DateTime(DohvatiRadnuGodinu(), 12, 31);
        }
    }
}
