using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using OsnovnaSredstva.Database;
using OsnovnaSredstva.Models;
using Xunit;

namespace Moduli.Tests.OsnovnaSredstva
{
    /// <summary>
    /// The company database that ./test.sh exports (TALRINIX_BUSINESS_DB, made by talriNix's installer in the
    /// talriNix.Tests fixture), handed to the module the way its Program does.
    /// 001's and 004's WinForms tests share Mono's one X display and message loop, so 001's classes run in 004's
    /// collection "GlavnaKnjiga", one after another, on the display its fixture provides.
    /// </summary>
    public sealed class OsTestBaza
    {
        /// <summary>
        /// The constructor runs once for each test class that uses this fixture. The IF NOT EXISTS
        /// guard lets the inserts repeat against a database that is kept between runs.
        /// </summary>
        public OsTestBaza()
        {
            // This is set first because the konto inserts below already go through
            // DatabaseManager.Instance.
            DatabaseManager.SetSessionConnectionString(Konekcija(Env("TALRINIX_BUSINESS_DB")));
            // the kontos the module's write-off, sale and revaluation screens propose (570, 670, 470, 330)
            foreach (var (k, o) in new[] { ("570", "Rashodi po osnovu otpisa OS"), ("670", "Prihodi od prodaje OS"), ("470", "Obaveze za PDV"), ("330", "Revalorizacione rezerve") })
                DatabaseManager.Instance.IzvrsiNaredbu("IF NOT EXISTS (SELECT 1 FROM Konta WHERE konto=@k) INSERT INTO Konta (konto, opis, TipAnalitike, ZaKontiranje) VALUES (@k, @o, '', 1)",
                    new SqlParameter("@k", k), new SqlParameter("@o", o));
        }

        /// <summary>
        /// This throws instead of returning null, so a missing variable fails here with a hint
        /// rather than later as a connection error.
        /// </summary>
        public static string Env(string ime) =>
            Environment.GetEnvironmentVariable(ime) ?? throw new InvalidOperationException(ime + " is not set: run ./test.sh");

        /// <summary>
        /// MultipleActiveResultSets lets one connection run a command while a reader on it is still
        /// open.
        /// </summary>
        public static string Konekcija(string baza) => new SqlConnectionStringBuilder
        {
            DataSource = Env("TALRINIX_SQL_SERVER"), InitialCatalog = baza, UserID = Env("TALRINIX_SQL_USER"),
            Password = Env("TALRINIX_SQL_PASSWORD"), MultipleActiveResultSets = true
        }.ConnectionString;
    }

    /// <summary>Drives the module's forms as a user would: fields, handlers, and the dialogs they open.</summary>
    public static class Os
    {
        private static int _brojac;
        /// <summary>
        /// Ticks / 10000 is milliseconds, and % 1000000 keeps the last six digits. The counter then
        /// makes two calls in the same millisecond differ: "T" + "482913" + "7" gives "T4829137".
        /// </summary>
        public static string Jedinstveno(string prefiks) =>
            prefiks + (DateTime.Now.Ticks / 10000 % 1000000).ToString() + Interlocked.Increment(ref _brojac);

        /// <summary>
        /// With these flags only fields declared on the object's own class are found. A wrong name
        /// ends in a NullReferenceException.
        /// </summary>
        public static T Polje<T>(object o, string ime) =>
            (T)o.GetType().GetField(ime, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        /// <summary>
        /// An exception thrown inside the invoked method arrives wrapped in a
        /// TargetInvocationException.
        /// </summary>
        public static object Pozovi(object o, string metoda, params object[] argumenti) =>
            o.GetType().GetMethod(metoda, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, argumenti);

        /// <summary>Clicks a button of the form by its text (the handler runs as on a click).</summary>
        public static void Klikni(Control forma, string tekst)
        {
            // The first button in Sve's depth-first order whose text contains tekst is used. If
            // there is none, First throws.
            var dugme = Sve(forma).OfType<Button>().First(b => b.Text.Contains(tekst));
            // The protected OnClick raises Click directly, reaching the same handlers as a mouse
            // click.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dugme, new object[] { EventArgs.Empty });
        }

        /// <summary>The input placed right of a label (the forms lay out "Label: [field]" rows).</summary>
        public static T Uz<T>(Control forma, string labela) where T : Control
        {
            // The label is matched by prefix, so a shorter label text can also match a longer
            // label. The first one found wins.
            var l = Sve(forma).OfType<Label>().First(x => x.Text.StartsWith(labela));
            // A field is on the label's row when it has the same parent, lies to its right and has
            // a Top within 6 px. The nearest such field is taken.
            return Sve(l.Parent).OfType<T>().Where(c => c.Parent == l.Parent && c.Left > l.Left && Math.Abs(c.Top - l.Top) <= 6)
                .OrderBy(c => c.Left).First();
        }

        /// <summary>Selects the grid row whose bound <paramref name="kolona"/> is <paramref name="vrijednost"/>, as a click on it does.</summary>
        public static void Odaberi(DataGridView grid, string kolona, object vrijednost)
        {
            // Values are compared as strings, so an int matches whatever type the column holds.
            // The grid must be bound through a DataView, or the cast to DataRowView fails.
            var red = grid.Rows.Cast<DataGridViewRow>().First(r => Equals(((System.Data.DataRowView)r.DataBoundItem).Row[kolona].ToString(), vrijednost.ToString()));
            // The current cell must be a visible one. Setting CurrentCell also moves the current
            // row that handlers read.
            grid.CurrentCell = red.Cells.Cast<DataGridViewCell>().First(c => c.Visible);
            red.Selected = true;
        }

        /// <summary>
        /// This walks depth-first, with each parent before its children, so controls inside panels
        /// and tabs are included.
        /// </summary>
        public static IEnumerable<Control> Sve(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Sve(x)));

        /// <summary>
        /// Runs a step of a form; every message box it shows is answered Yes/OK and its text returned,
        /// a file dialog gets <paramref name="fajl"/> typed in and Open/Save clicked, any other dialog goes to <paramref name="drugaForma"/> (closed if none is given).
        /// </summary>
        public static List<string> Odgovori(Action korak, string fajl = null, Action<Form> drugaForma = null)
        {
            var poruke = new List<string>();
            // A WinForms Timer ticks on the UI thread. A modal ShowDialog pumps its own loop, so
            // ticks keep arriving while korak is blocked inside a dialog.
            using var t = new System.Windows.Forms.Timer { Interval = 30 };
            t.Tick += (s, e) =>
            {
                // Only modal forms are handled, so the test's own shown forms stay open. ToList is
                // needed because closing a form changes OpenForms while the loop runs.
                foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && !f.InvokeRequired).ToList())
                {
                    var tip = f.GetType();
                    // Mono's message box is its internal MessageBoxForm, and its text is kept in
                    // the private msgbox_text field.
                    if (tip.Name == "MessageBoxForm")
                    {
                        poruke.Add(tip.GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f) as string);
                        // Setting DialogResult on a modal form ends its ShowDialog with that
                        // result.
                        f.DialogResult = DialogResult.Yes;
                    }
                    else if (tip.GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f) is FileDialog d)
                    {
                        // In Mono a file dialog is a form whose private owner field holds the
                        // FileDialog. Typing the path and clicking Open/Save returns it as a user
                        // would.
                        var polje = BindingFlags.NonPublic | BindingFlags.Instance;
                        ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", polje).GetValue(d)).Text = fajl;
                        ((Button)typeof(FileDialog).GetField("openSaveButton", polje).GetValue(d)).PerformClick();
                    }
                    else (drugaForma ?? (d => d.Close()))(f);
                }
            };
            // The timer starts before korak, because korak may block in a dialog until it is
            // answered. Disposal at the end of the method stops it.
            t.Start();
            korak();
            return poruke;
        }

        /// <summary>An active asset of seeded group 022 (kontos 022 / 541 / 0292), saved by the module's DAL.</summary>
        public static int NovoSredstvo(decimal nabavna, decimal stopa, MetodaAmortizacije metoda = MetodaAmortizacije.Proporcionalna,
            decimal ispravka = 0, DateTime? aktivacija = null)
        {
            // Group 022 must already exist in the database, otherwise [0] throws.
            var grupa = new OsnovnaSredstvaDAL().DobaviGrupe().Select("Sifra='022'")[0];
            // A unique inventory number lets repeated runs add assets to the kept database without
            // colliding.
            var os = new OsnovnoSredstvo
            {
                InvBroj = Jedinstveno("T"), Naziv = "Test sredstvo", GrupaID = Convert.ToInt32(grupa["ID"]),
                DatumNabavke = aktivacija ?? new DateTime(2026, 1, 10), DatumAktivacije = aktivacija ?? new DateTime(2026, 1, 10),
                NabavnaVrijednost = nabavna, IspravkaVrijednosti = ispravka, StopaAmortizacije = stopa, VijekTrajanja = 5, Metoda = metoda,
                KontoNabavke = "022", KontoAmortizacije = "541", KontoIspravke = "0292"
            };
            return (int)new OsnovnaSredstvaDAL().DodajSredstvo(os);
        }
    }
}
