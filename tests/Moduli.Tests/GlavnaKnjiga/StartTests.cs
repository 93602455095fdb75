using System;
using System.Linq;
using Microsoft.Win32;
using NorneRia.Helpers;
using NorneRia.Services;
using Xunit;

namespace Moduli.Tests.GlavnaKnjiga
{
    /// <summary>The start as talriNix launches the module: the TALRINIX_* variables.</summary>
    [Collection("GlavnaKnjiga")]
    public class StartTests
    {
        private const string Kljuc = @"Software\Ixlevik\Finans\Server";
        private static string Env(string ime) => Environment.GetEnvironmentVariable(ime);

        /// <summary>Program.Main's first step; it takes the password out of the environment, which the other tests still need.</summary>
        private static void Bootstrap()
        {
            string lozinka = Env("TALRINIX_SQL_PASSWORD");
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
            DatabaseManager.ResetInstance();
            Assert.True(DatabaseManager.Instance.TestKonekcije(out string poruka), poruka);
            Assert.Equal(Env("TALRINIX_BUSINESS_DB"), DatabaseManager.Instance.IzvrsiUpit("SELECT DB_NAME()").Rows[0][0]);
        }

        [Fact]
        public void The_start_keeps_the_sql_password_out_of_the_registry_and_still_reaches_the_database()
        {
            BezStarihLozinki();
            Bootstrap();
            Assert.DoesNotContain(Env("TALRINIX_SQL_PASSWORD"), VrijednostiKljuca());
            Assert.Equal(Env("TALRINIX_SQL_USER"), Registry.CurrentUser.OpenSubKey(Kljuc).GetValue("SqlUser"));
            NaBazuSeStize();
        }
    }
}
