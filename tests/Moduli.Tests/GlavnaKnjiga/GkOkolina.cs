/*
 * Prepares the process the way the module's start does, once for all tests in the "GlavnaKnjiga"
 * collection. It starts an X display if needed, applies the connection from environment variables,
 * installs an admin session and runs the AI schema step. Gk is a set of static helpers the tests
 * share. They run parameterised SQL through DatabaseManager.Instance, create uniquely numbered
 * konta and komitenti, and write posted nalozi. They also open forms and pump their messages,
 * click controls by text, and reach private fields and methods by reflection. Dijalozi runs on a
 * WinForms timer beside a test and answers any modal dialog that appears.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NorneRia.Helpers;
using NorneRia.Services;
using Xunit;

namespace Moduli.Tests.GlavnaKnjiga
{
    /// <summary>
    /// xUnit creates one GkOkolina for every test class marked with this collection name and passes
    /// it to their constructors, so the setup below runs once per run.
    /// </summary>
    [CollectionDefinition("GlavnaKnjiga")]
    public class GkKolekcija : ICollectionFixture<GkOkolina> { }

    /// <summary>
    /// What Program.Main does before the main menu: the connection from the TALRINIX_* variables into the
    /// registry key DatabaseManager reads (the password kept in memory), an admin session, AiIzvodSchema. WinForms needs an X display:
    /// without DISPLAY an Xvfb is started for the run. Mono's file dialogs open in the Desktop folder and refuse to save while it is missing.
    /// </summary>
    public sealed class GkOkolina : IDisposable
    {
        /// <summary>
        /// Set only when this fixture started the X server itself; Dispose uses it to stop only
        /// that process.
        /// </summary>
        private readonly Process _xvfb;
        public int Godina { get; }

        public GkOkolina()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                // Display number from the process id, for example pid 4321 gives 100 + 321 = 421;
                // numbers that already have a lock file are skipped.
                int n = 100 + Process.GetCurrentProcess().Id % 800;
                while (File.Exists("/tmp/.X" + n + "-lock")) n++;
                _xvfb = Process.Start(new ProcessStartInfo("Xvfb", ":" + n + " -screen 0 1600x1000x24 -nolisten tcp") { UseShellExecute = false });
                // Waits up to 100 × 50 ms = 5 s for the server's socket before DISPLAY points at
                // it.
                for (int i = 0; i < 100 && !File.Exists("/tmp/.X11-unix/X" + n); i++) Thread.Sleep(50);
                Environment.SetEnvironmentVariable("DISPLAY", ":" + n);
            }
            // The Desktop folder must exist before any file dialog opens.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            // The bootstrap removes the password from the environment. It is saved here and put
            // back, because later tests and StartTests read it.
            string lozinka = Environment.GetEnvironmentVariable("TALRINIX_SQL_PASSWORD");
            ErpModuleSessionService.ApplyBootstrapConnectionFromEnvironment();
            Environment.SetEnvironmentVariable("TALRINIX_SQL_PASSWORD", lozinka);
            // Drops any cached instance so the next use reads the connection just applied.
            DatabaseManager.ResetInstance();
            // Current has a non-public setter, so reflection installs an admin session with user 1
            // on the business database and server from the environment.
            typeof(ErpModuleSession).GetProperty("Current").GetSetMethod(true).Invoke(null, new object[] { new ErpModuleSession
            {
                UserID = 1, UserName = "test", Admin = true,
                Baza = Environment.GetEnvironmentVariable("TALRINIX_BUSINESS_DB"), SqlServer = Environment.GetEnvironmentVariable("TALRINIX_SQL_SERVER")
            } });
            // AiIzvodSchema is found by name in the assembly holding DatabaseManager, and its
            // static Osiguraj runs once before any test touches the AI tables.
            typeof(DatabaseManager).Assembly.GetType("NorneRia.AI.AiIzvodSchema").GetMethod("Osiguraj").Invoke(null, null);
            // The working year read here lets tests date their nalozi inside it.
            Godina = DatabaseManager.Instance.DohvatiRadnuGodinu();
            // Komitent type 'K' is created only when missing, so repeated runs against the same
            // database do not fail on a duplicate.
            Gk.Izvrsi("IF NOT EXISTS (SELECT 1 FROM dbo.TipKomitenta WHERE TIP='K') INSERT INTO dbo.TipKomitenta(TIP,OPIS,KOMITENTZAKUF,OBJEKATZAKUF) VALUES('K','Kupci i dobavljači','Y','N')");
        }

        public void Dispose()
        {
            if (_xvfb == null) return;
            // The X server is killed by pid and given up to 5 s to exit. Any failure is ignored so
            // disposal never throws.
            try { Process.Start("kill", _xvfb.Id.ToString()).WaitForExit(); _xvfb.WaitForExit(5000); } catch { }
        }
    }

    /// <summary>Answers the module's modal dialogs as a user would (Yes / OK) and keeps their texts.</summary>
    public sealed class Dijalozi : IDisposable
    {
        /// <summary>
        /// A WinForms timer ticks on the UI thread, including inside a modal dialog's own message
        /// loop. That lets it close dialogs the test is blocked on.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 40 };
        public readonly List<string> Poruke = new List<string>();
        /// <summary>
        /// Answer for MessageBoxes that ask a question; tests can set No or Cancel instead.
        /// </summary>
        public DialogResult Odgovor = DialogResult.Yes;
        /// <summary>Where set, answers every dialog that is not a MessageBox in place of its OK button.</summary>
        public Action<Form> Drugi;

        public Dijalozi()
        {
            _timer.Tick += (s, e) =>
            {
                // The snapshot via ToList is needed because setting DialogResult closes forms and
                // changes OpenForms during the loop. Forms owned by another thread are skipped.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(x => x.Modal && !x.InvokeRequired).ToList())
                {
                    // Only the MessageBox form of the WinForms implementation in use has this
                    // private field, so its presence marks a message box.
                    var tekst = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (tekst != null)   // MessageBox: Yes (or the chosen answer) where it asks, OK where it informs
                    {
                        Poruke.Add((string)tekst.GetValue(f));
                        var dugmad = (MessageBoxButtons)f.GetType().GetField("msgbox_buttons", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                        // OK and OKCancel boxes are confirmed with OK. Every other button set gets
                        // Odgovor.
                        f.DialogResult = dugmad == MessageBoxButtons.OK || dugmad == MessageBoxButtons.OKCancel ? DialogResult.OK : Odgovor;
                        continue;
                    }
                    Poruke.Add("[" + f.Text + "]");   // any other dialog: its OK button, as a user confirms it
                    if (Drugi != null) { Drugi(f); continue; }
                    // PerformClick runs the button's own Click handlers. Setting DialogResult
                    // directly is only the fallback for forms without an OK button.
                    var ok = Gk.Kontrole(f).OfType<Button>().FirstOrDefault(b => b.DialogResult == DialogResult.OK);
                    if (ok != null) ok.PerformClick(); else f.DialogResult = DialogResult.OK;
                }
            };
            _timer.Start();
        }

        public void Dispose() { _timer.Dispose(); }
    }

    /// <summary>Database and form helpers of the GlavnaKnjiga tests.</summary>
    public static class Gk
    {
        /// <summary>
        /// Seeded from the current time in milliseconds modulo 100000, so separate runs start from
        /// different counters.
        /// </summary>
        private static int _brojac = (int)(DateTime.Now.Ticks / 10000 % 100000);

        public static DataTable Upit(string sql, params object[] p)
        {
            // Values are bound in order as @p0, @p1 and so on. A null becomes DBNull.
            return DatabaseManager.Instance.IzvrsiUpit(sql, p.Select((v, i) => new SqlParameter("@p" + i, v ?? DBNull.Value)).ToArray());
        }

        public static object Vrijednost(string sql, params object[] p)
        {
            var dt = Upit(sql, p);
            // Returns null when the query gives no rows, otherwise the first column of the first
            // row.
            return dt.Rows.Count == 0 ? null : dt.Rows[0][0];
        }

        public static int Izvrsi(string sql, params object[] p)
        {
            return DatabaseManager.Instance.IzvrsiNaredbu(sql, p.Select((v, i) => new SqlParameter("@p" + i, v ?? DBNull.Value)).ToArray());
        }

        /// <summary>A konto of its own for each test: prefix + digits that no other run shares.</summary>
        public static string NoviKonto(string prefiks, string opis, string tipAnalitike = "-")
        {
            // Example: counter 12345 becomes 12346, padded to "000012346". With prefix "2110", 9 −
            // 4 = 5 trailing digits give "211012346", always nine characters.
            string broj = Interlocked.Increment(ref _brojac).ToString().PadLeft(9, '0');
            string konto = prefiks + broj.Substring(broj.Length - (9 - prefiks.Length));
            Izvrsi("INSERT INTO dbo.Konta(konto,opis,TipAnalitike,ZaKontiranje) VALUES(@p0,@p1,@p2,1)", konto, opis, tipAnalitike);
            return konto;
        }

        public static int NoviKomitent(string tip, string naziv, string konto = "", string protukonto = "")
        {
            Izvrsi("IF NOT EXISTS (SELECT 1 FROM dbo.TipKomitenta WHERE TIP=@p0) INSERT INTO dbo.TipKomitenta(TIP,OPIS,KOMITENTZAKUF,OBJEKATZAKUF) VALUES(@p0,@p0,'Y','N')", tip);
            // Next code within the type is MAX + 1, or 1 when the type has no komitenti yet.
            int sifra = Convert.ToInt32(Vrijednost("SELECT ISNULL(MAX(SIFRA),0)+1 FROM dbo.Komitenti WHERE TIP=@p0", tip));
            Izvrsi("INSERT INTO dbo.Komitenti(TIP,SIFRA,NAZ1,NAZ2,NAZ3,POSTA,NAZ5,PDVBROJ,konto,PROTUKONTO,PDV,SIFOPST,SYNC) VALUES(@p0,@p1,@p2,'','','','','',@p3,@p4,0,0,0)",
                tip, sifra, naziv, konto, protukonto);
            return sifra;
        }

        /// <summary>A posted nalog written the way the GRID writes it (header, then rows); returns its BRNAL.</summary>
        public static int Nalog(DateTime datum, string tip, params (string konto, string ta, int an, decimal d, decimal p, string dok)[] stavke)
        {
            // BRNAL is MAX + 1 over all nalozi; the header row is written before its rows.
            int br = Convert.ToInt32(Vrijednost("SELECT ISNULL(MAX(BRNAL),0)+1 FROM dbo.OpisNaloga"));
            Izvrsi("INSERT INTO dbo.OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL,NAPOMENA,SYNC) VALUES(@p0,@p1,@p2,@p3,'',0)", br, datum, "Test " + tip, tip);
            int rbr = 1;
            // Rows are numbered from 1 and konto is padded to nine characters. Valuta equals the
            // nalog date, and the row starts unpaid with Placeno_NE = 1.
            foreach (var s in stavke)
                Izvrsi(@"INSERT INTO dbo.GlavnaKnjiga(brnal,rbr,datnal,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis,valuta,Placeno,Placeno_Dio,Placeno_NE,Uplaceno)
VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,'Test',@p2,0,0,1,0)", br, rbr++, datum, s.konto.PadRight(9), s.ta, s.an, s.d, s.p, s.dok);
            return br;
        }

        public static T Otvori<T>(T f) where T : Form
        {
            f.Show();
            // Pumping after Show lets Load and the first layout run before the test reads
            // controls.
            Pumpaj();
            return f;
        }

        public static void Pumpaj()
        {
            // Six rounds of DoEvents with 15 ms sleeps, about 90 ms, to let queued messages and
            // timer ticks run.
            for (int i = 0; i < 6; i++) { Application.DoEvents(); Thread.Sleep(15); }
        }

        /// <summary>Clicks the toolbar item or button whose text holds <paramref name="tekst"/>; false where it is disabled, as for a user.</summary>
        public static bool Klikni(Control c, string tekst)
        {
            // Buttons are searched first. Only when no button matches are toolbar items searched,
            // and First then throws if none matches either.
            var dugme = Kontrole(c).OfType<Button>().FirstOrDefault(b => b.Text.Contains(tekst));
            var stavka = dugme == null ? Kontrole(c).OfType<ToolStrip>().SelectMany(t => t.Items.Cast<ToolStripItem>()).First(i => i.Text.Contains(tekst)) : null;
            if (!(dugme?.Enabled ?? stavka.Enabled)) return false;
            if (dugme != null) dugme.PerformClick(); else stavka.PerformClick();
            Pumpaj();
            return true;
        }

        public static IEnumerable<Control> Kontrole(Control c)
        {
            // Depth-first over the whole control tree, each parent before its children.
            foreach (Control k in c.Controls) { yield return k; foreach (var d in Kontrole(k)) yield return d; }
        }

        public static object Polje(object o, string ime)
        {
            // Looks for public or private instance fields, walking up the base types through Clan.
            return Clan(o.GetType(), ime, t => t.GetField(ime, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)).GetValue(o);
        }

        public static object Pozovi(object o, string ime, params object[] a)
        {
            return Clan(o.GetType(), ime, t => t.GetMethod(ime, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)).Invoke(o, a);
        }

        private static T Clan<T>(Type t, string ime, Func<Type, T> nadji) where T : class
        {
            // Each type is asked separately because private members of a base class are not
            // returned from a derived type. MissingMemberException names the member when no type
            // has it.
            for (; t != null; t = t.BaseType) { var m = nadji(t); if (m != null) return m; }
            throw new MissingMemberException(ime);
        }
    }
}
