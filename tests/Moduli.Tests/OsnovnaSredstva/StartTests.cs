/*
 * Checks the fixed-asset module's start against the settings and business databases named in the
 * environment. UpisiSesiju writes a launch session row the way the caller does. The first test
 * hands the plain token to OsProgram.OtvoriSesiju and expects it to open the business database
 * once, for this module only. The second test clicks every item of the main window's menus and
 * compares the forms that appear, in menu order, with a fixed list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using OsnovnaSredstva.Database;
using OsnovnaSredstva.Forms;
using Xunit;
using OsMainForm = OsnovnaSredstva.MainForm;
using OsProgram = OsnovnaSredstva.Program;

namespace Moduli.Tests.OsnovnaSredstva
{
    /// <summary>
    /// Classes in the "GlavnaKnjiga" collection never run in parallel with each other, and the
    /// class fixture gives all tests here one OsTestBaza.
    /// </summary>
    [Collection("GlavnaKnjiga")]
    public class StartTests : IClassFixture<OsTestBaza>
    {
        /// <summary>A session row as talriNix's ExternalModuleSessionService writes it when it launches the module.</summary>
        private static void UpisiSesiju(string token, string modul)
        {
            using var cn = new SqlConnection(OsTestBaza.Konekcija(OsTestBaza.Env("TALRINIX_SETTINGS_DB")));
            cn.Open();
            // The table is created only when OBJECT_ID finds none, so later calls just add rows.
            // User id 1, the user name and the year 2026 are fixed, ConsumedAtUtc starts NULL and
            // Revoked defaults to 0.
            using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.talriNix_ModuleSessions','U') IS NULL
CREATE TABLE dbo.talriNix_ModuleSessions(SessionID bigint IDENTITY(1,1) PRIMARY KEY, TokenHash varbinary(32) NOT NULL,
    ModuleName nvarchar(50) NOT NULL, UserID int NOT NULL, UserName nvarchar(100) NOT NULL, Baza nvarchar(128) NOT NULL,
    BazaGodina int NOT NULL, MachineName nvarchar(128) NOT NULL, CreatedAtUtc datetime2(0) NOT NULL,
    ExpiresAtUtc datetime2(0) NOT NULL, ConsumedAtUtc datetime2(0) NULL, Revoked bit NOT NULL DEFAULT(0));
INSERT INTO dbo.talriNix_ModuleSessions (TokenHash,ModuleName,UserID,UserName,Baza,BazaGodina,MachineName,CreatedAtUtc,ExpiresAtUtc)
VALUES (@h,@m,1,N'admin',@b,2026,@mach,SYSUTCDATETIME(),@exp);", cn);
            // Only the SHA-256 of the token's UTF-8 bytes is stored, 32 bytes as the column
            // allows.
            using (var sha = SHA256.Create())
                cmd.Parameters.Add("@h", SqlDbType.VarBinary, 32).Value = sha.ComputeHash(Encoding.UTF8.GetBytes(token));
            cmd.Parameters.AddWithValue("@m", modul);
            cmd.Parameters.AddWithValue("@b", OsTestBaza.Env("TALRINIX_BUSINESS_DB"));
            cmd.Parameters.AddWithValue("@mach", Environment.MachineName);
            // The row expires five minutes after it is written.
            cmd.Parameters.AddWithValue("@exp", DateTime.UtcNow.AddMinutes(5));
            cmd.ExecuteNonQuery();
        }

        [Fact]
        public void A_session_token_opens_the_company_database_once_and_only_for_this_module()
        {
            string token = Os.Jedinstveno("os-token-"), tudi = Os.Jedinstveno("gk-token-");
            UpisiSesiju(token, "OsnovnaSredstva");
            UpisiSesiju(tudi, "GlavnaKnjiga");

            // Here null is the success result: the first use of this module's token.
            Assert.Null(OsProgram.OtvoriSesiju(token));
            // After that, the connection string's initial catalog is the Baza written into the
            // session row.
            Assert.Equal(OsTestBaza.Env("TALRINIX_BUSINESS_DB"), new SqlConnectionStringBuilder(DatabaseManager.ConnectionString).InitialCatalog);
            // The same token is refused a second time.
            Assert.NotNull(OsProgram.OtvoriSesiju(token));   // used up
            // A GlavnaKnjiga token is refused even though it was never used.
            Assert.NotNull(OsProgram.OtvoriSesiju(tudi));    // another module's token
        }

        [Fact]
        public void Every_menu_item_of_the_main_window_opens_its_form()
        {
            var main = new OsMainForm();
            main.Show();
            Assert.Equal($"Evidencija Osnovnih Sredstava — {DatabaseManager.Instance.DobaviObrotiaPodatke().Naziv}  [2026]", main.Text);
            var otvoreno = new List<string>();
            // Menus whose text contains "Prozori" are skipped. ToList takes the items before any
            // click runs.
            foreach (var meni in main.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Where(m => !m.Text.Contains("Prozori")).ToList())
                foreach (var stavka in meni.DropDownItems.OfType<ToolStripMenuItem>().ToList())
                {
                    string dijalog = null;
                    // The callback records the type name of any other form it is given, then
                    // closes it.
                    Os.Odgovori(stavka.PerformClick, drugaForma: d => { dijalog = d.GetType().Name; d.Close(); });
                    // Several items open IzvjestajiForm, so the selected index of its
                    // _cmbIzvjestaj tells them apart, as in "IzvjestajiForm 11". Without an MDI
                    // child, the dialog name is used.
                    otvoreno.Add(main.ActiveMdiChild is IzvjestajiForm iz ? "IzvjestajiForm " + Os.Polje<ComboBox>(iz, "_cmbIzvjestaj").SelectedIndex
                        : main.ActiveMdiChild?.GetType().Name ?? dijalog);
                    // Closing every child means the next item's ActiveMdiChild is its own.
                    foreach (var f in main.MdiChildren) f.Close();
                }
            main.Close();
            Assert.Equal(new[]
            {
                "OsnovnaSredstvaListaForm", "OsnovnoSredstvoForm", "LokacijeForm", "OdgovornaLicaForm", "GrupeForm",
                "AmortizacijaForm", "KnjizenjePregledForm", "KarticaSredstvaForm", "RevalorizacijaForm", "RevalorizacijaPregledForm",
                "RashodForm", "RashodPregledForm", "KnjizenjUGKForm", "KnjizenjUGKForm", "PrijenosGodineForm",
                "IzvjestajiForm 0", "IzvjestajiForm 1", "IzvjestajiForm 2", "IzvjestajiForm 11", "IzvjestajiForm 1", "IzvjestajiForm 1",
                "ImportOSForm", "PodaciKompanijeForm", "RegistryDebugForm"
            }, otvoreno);
        }
    }
}
