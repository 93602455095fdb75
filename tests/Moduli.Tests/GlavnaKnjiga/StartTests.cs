/*
 * Tests the module's start: the bootstrap connection from environment variables, a one-time
 * session row validated by token, and Program.Main with a session argument. UpisiSesiju connects
 * to the settings database with the environment's SQL login. It inserts a session row holding only
 * the SHA-256 hash of a new token and returns the plain token, which Validate or Main receives.
 * The registry key read and written by the start is checked for password values and for the user
 * and database it stores. Each test ends by reaching the business database. Main runs on the test
 * thread, and the last test restores the environment, registry, DatabaseManager and session it
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using NorneRia.Forms;
using NorneRia.Helpers;
using NorneRia.Services;
using Xunit;

namespace Moduli.Tests.GlavnaKnjiga
{
    /// <summary>The start as talriNix launches the module: the TALRINIX_* variables, the one-time session, Program.Main.</summary>
    [Collection("GlavnaKnjiga")]
    public class StartTests
    {
        private const string Kljuc = @"Software\Ixlevik\Finans\Server";
        private static string Env(string ime) => Environment.GetEnvironmentVariable(ime);

        /// <summary>A session row as talriNix's ExternalModuleSessionService writes it when it launches the module.</summary>
        private static string UpisiSesiju(string baza, string lozinka)
        {
            string token = Guid.NewGuid().ToString("N");
            // Session rows go to the settings database named by TALRINIX_SETTINGS_DB, not to the
            // business database.
            var b = new SqlConnectionStringBuilder { DataSource = Env("TALRINIX_SQL_SERVER"), InitialCatalog = Env("TALRINIX_SETTINGS_DB"), UserID = Env("TALRINIX_SQL_USER"), Password = Env("TALRINIX_SQL_PASSWORD") };
            using (var cn = new SqlConnection(b.ConnectionString))
            using (var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.talriNix_ModuleSessions','U') IS NULL
CREATE TABLE dbo.talriNix_ModuleSessions(SessionID bigint IDENTITY(1,1) PRIMARY KEY, TokenHash varbinary(32) NOT NULL,
    ModuleName nvarchar(50) NOT NULL, UserID int NOT NULL, UserName nvarchar(100) NOT NULL, Ime nvarchar(100) NULL, Prezime nvarchar(100) NULL,
    Admin bit NOT NULL DEFAULT(0), FirmaIDf int NOT NULL DEFAULT(0), Baza nvarchar(128) NOT NULL, BazaGodina int NOT NULL,
    GlavnaKnjiga int NOT NULL DEFAULT(0), Blagajna int NOT NULL DEFAULT(0), KifKuf int NOT NULL DEFAULT(0),
    SqlServer nvarchar(256) NULL, SettingsBaza nvarchar(128) NULL, SqlUser nvarchar(128) NULL, SqlPassword nvarchar(512) NULL,
    IntegratedSecurity bit NOT NULL DEFAULT(0), MachineName nvarchar(128) NOT NULL, CreatedAtUtc datetime2(0) NOT NULL,
    ExpiresAtUtc datetime2(0) NOT NULL, ConsumedAtUtc datetime2(0) NULL, Revoked bit NOT NULL DEFAULT(0));
INSERT INTO dbo.talriNix_ModuleSessions (TokenHash,ModuleName,UserID,UserName,Ime,Prezime,Admin,FirmaIDf,Baza,BazaGodina,GlavnaKnjiga,Blagajna,KifKuf,
    SqlServer,SettingsBaza,SqlUser,SqlPassword,IntegratedSecurity,MachineName,CreatedAtUtc,ExpiresAtUtc)
VALUES (@h,N'GlavnaKnjiga',1,N'admin',N'Test',N'Administrator',1,1,@b,2026,1,1,1,@srv,@sdb,@u,@p,0,@mach,SYSUTCDATETIME(),@exp);", cn))
            {
                using (var sha = SHA256.Create())
                    cmd.Parameters.Add("@h", SqlDbType.VarBinary, 32).Value = sha.ComputeHash(Encoding.UTF8.GetBytes(token));
                cmd.Parameters.AddWithValue("@b", baza);
                cmd.Parameters.AddWithValue("@srv", Env("TALRINIX_SQL_SERVER"));
                cmd.Parameters.AddWithValue("@sdb", Env("TALRINIX_SETTINGS_DB"));
                cmd.Parameters.AddWithValue("@u", Env("TALRINIX_SQL_USER"));
                // A null password is stored as SQL NULL, giving the session row without a
                // password.
                cmd.Parameters.AddWithValue("@p", (object)lozinka ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@mach", Environment.MachineName);
                // The row expires five minutes after insertion and starts unconsumed.
                cmd.Parameters.AddWithValue("@exp", DateTime.UtcNow.AddMinutes(5));
                cn.Open();
                cmd.ExecuteNonQuery();
            }
            return token;
        }

        /// <summary>Program.Main's first step; it takes the password out of the environment, which the other tests still need.</summary>
        private static void Bootstrap()
        {
            string lozinka = Env("TALRINIX_SQL_PASSWORD");
            // The finally puts the password back even when the bootstrap throws.
            try { ErpModuleSessionService.ApplyBootstrapConnectionFromEnvironment(); }
            finally { Environment.SetEnvironmentVariable("TALRINIX_SQL_PASSWORD", lozinka); }
        }

        /// <summary>A machine where no older program left a password in the shared key.</summary>
        private static void BezStarihLozinki()
        {
            using (var k = Registry.CurrentUser.CreateSubKey(Kljuc))
                foreach (var ime in new[] { "SqlPassword", "dba05" }) k.DeleteValue(ime, false);
        }

        private static string[] VrijednostiKljuca()
        {
            using (var k = Registry.CurrentUser.OpenSubKey(Kljuc))
                return k.GetValueNames().Select(n => Convert.ToString(k.GetValue(n))).ToArray();
        }

        private static void NaBazuSeStize()
        {
            // The reset makes Instance read the connection again from its current source before
            // the connection test and the DB_NAME check.
            DatabaseManager.ResetInstance();
            Assert.True(DatabaseManager.Instance.TestKonekcije(out string poruka), poruka);
            Assert.Equal(Env("TALRINIX_BUSINESS_DB"), DatabaseManager.Instance.IzvrsiUpit("SELECT DB_NAME()").Rows[0][0]);
        }

        [Fact]
        public void The_start_keeps_the_sql_password_out_of_the_registry_and_still_reaches_the_database()
        {
            // Leftover values are removed before the bootstrap, so any password found afterwards
            // was written by this start.
            BezStarihLozinki();
            Bootstrap();
            Assert.DoesNotContain(Env("TALRINIX_SQL_PASSWORD"), VrijednostiKljuca());
            Assert.Equal(Env("TALRINIX_SQL_USER"), Registry.CurrentUser.OpenSubKey(Kljuc).GetValue("SqlUser"));
            NaBazuSeStize();
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void A_session_keeps_the_sql_password_out_of_the_registry_with_or_without_one_in_its_row(bool lozinkaURedu)
        {
            // The bootstrap runs first, leftovers are cleared, and only then is the session
            // validated. Any password in the key therefore comes from Validate.
            Bootstrap();
            BezStarihLozinki();
            var r = new ErpModuleSessionService().Validate(UpisiSesiju(Env("TALRINIX_BUSINESS_DB"), lozinkaURedu ? Env("TALRINIX_SQL_PASSWORD") : null));
            // Item1 is success and Item2 the message shown when it fails.
            Assert.True(r.Item1, r.Item2);
            Assert.DoesNotContain(Env("TALRINIX_SQL_PASSWORD"), VrijednostiKljuca());
            NaBazuSeStize();
        }

        [Fact]
        public void A_failed_connection_test_answered_Yes_opens_the_connection_setup_before_the_main_menu()
        {
            // The current session and the password are saved so the finally block can restore them
            // for the rest of the collection.
            var sesija = ErpModuleSession.Current;
            string lozinka = Env("TALRINIX_SQL_PASSWORD");
            var vidjeno = new List<string>();
            // A WinForms timer closes the main menu once it is visible, so Main returns and the
            // test can continue.
            var timer = new Timer { Interval = 40 };
            timer.Tick += (s, e) =>
            {
                foreach (var f in Application.OpenForms.OfType<FrmGlavniMeni>().Where(f => f.Visible).ToList()) { vidjeno.Add(nameof(FrmGlavniMeni)); f.Close(); }
            };
            try
            {
                using (var d = new Dijalozi())
                {
                    // Drugi replaces the default OK click for the connection setup form, which
                    // Dijalozi meets as a non-MessageBox dialog.
                    d.Drugi = f =>   // the user puts the right database in and saves
                    {
                        vidjeno.Add(f.GetType().Name);
                        ((TextBox)Gk.Polje(f, "txtBaza")).Text = Env("TALRINIX_BUSINESS_DB");
                        Gk.Kontrole(f).OfType<Button>().First(b => b.Text.StartsWith("Sačuvaj")).PerformClick();
                    };
                    timer.Start();
                    // Main is non-public and static. The session names a database "NEMA" plus
                    // eight hex characters, so the connection test fails and the Yes/No prompt
                    // appears.
                    typeof(DatabaseManager).Assembly.GetType("NorneRia.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                        .Invoke(null, new object[] { new[] { "--session", UpisiSesiju("NEMA" + Guid.NewGuid().ToString("N").Substring(0, 8), lozinka) } });
                    Assert.Contains(d.Poruke, p => p.Contains("Pokrenuti postavljanje konekcije?"));
                }
                // The setup form is seen before the main menu, and each exactly once.
                Assert.Equal(new[] { nameof(FrmSetupRegistry), nameof(FrmGlavniMeni) }, vidjeno);
                // Saving the setup form writes the business database into the key's Baza value.
                Assert.Equal(Env("TALRINIX_BUSINESS_DB"), Registry.CurrentUser.OpenSubKey(Kljuc).GetValue("Baza"));
            }
            finally
            {
                timer.Dispose();
                Environment.SetEnvironmentVariable("TALRINIX_SQL_PASSWORD", lozinka);
                // The registry, DatabaseManager and session are put back to the collection's
                // state, so later tests use the real database.
                DatabaseManager.UpisiRegistry(Env("TALRINIX_SQL_SERVER"), Env("TALRINIX_BUSINESS_DB"));
                DatabaseManager.ResetInstance();
                typeof(ErpModuleSession).GetProperty("Current").GetSetMethod(true).Invoke(null, new object[] { sesija });
            }
        }
    }
}
