/*
 * Imports a bank statement, pairs its lines with open general-ledger items, and passes the result
 * to a new GRID posting form. UcitajIzvod fills the shared _stavke table from an MT940 file parsed
 * by CitajMt940 or from a CSV mapped in FrmCsvMaping, then runs Spari. Spari rewrites the pairing
 * columns of each _stavke row in place. PrenesiUGrid hands that same table, with the chosen bank
 * konto and date, to FrmKnjizenjeNalogaGrid. The grid is bound directly to _stavke, so row colours
 * follow IsSpareno.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using NorneRia.Helpers;

namespace NorneRia.Forms
{
    // Platni promet: izvod banke (MT940 ili CSV preko FrmCsvMaping) se spari s otvorenim stavkama
    // glavne knjige i prenosi u novi GRID nalog (FrmKnjizenjeNalogaGrid.UcitajIzPlatnogPrometa).
    public class FrmPlatniPromet : Form
    {
        private TextBox txtFajl;
        private ComboBox cmbKontoBanke;
        private DateTimePicker dtpDatum;
        private DataGridView grid;
        private Label lblInfo;
        /// <summary>
        /// Holds one row per statement line; it is the source for the grid and for the GRID
        /// transfer, and each Spari run rewrites it.
        /// </summary>
        private readonly DataTable _stavke = new DataTable();

        public FrmPlatniPromet()
        {
            Text = "Platni promet — izvod banke (MT940 / CSV)";
            Size = new Size(1200, 760);
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            Font = new Font("Segoe UI", 9);
            BackColor = Color.FromArgb(245, 247, 250);
            try { AppHelper.PostaviIkonu(this); } catch { }
            // Each entry is either a bare name or name:Type. For example, "BrGk:Int32" becomes a
            // System.Int32 column, and untyped entries become strings. This order must match the
            // positional Rows.Add in UcitajIzvod.
            foreach (var c in new[] { "Datum:DateTime", "IzvodOpis", "BrDok", "Smjer", "IzvodIznos:Decimal", "IsSpareno:Boolean", "Komitent", "KontoGk",
                                      "TipAnalitike", "AnalitikaDirekt:Int32", "NazivAnalDirekt", "BrGk:Int32", "Rbr_GK:Int32", "Ostatak:Decimal" })
            {
                string[] d = c.Split(':');
                _stavke.Columns.Add(d[0], d.Length > 1 ? Type.GetType("System." + d[1]) : typeof(string));
            }
            Izgradi();
        }

        private void Izgradi()
        {
            var ts = new ToolStrip { BackColor = Color.White, GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(5), RenderMode = ToolStripRenderMode.System };
            Ts(ts, "📂  Učitaj izvod", Color.FromArgb(24, 95, 165)).Click += (s, e) => OdaberiFajl();
            Ts(ts, "⇄  Spari s otvorenim stavkama", Color.FromArgb(60, 100, 160)).Click += (s, e) => Spari();
            ts.Items.Add(new ToolStripSeparator());
            Ts(ts, "➜  Prenesi u GRID nalog", Color.FromArgb(15, 109, 56)).Click += (s, e) => PrenesiUGrid();
            Ts(ts, "⊠  Zatvori", Color.FromArgb(60, 60, 60)).Click += (s, e) => Close();

            var top = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.White, Padding = new Padding(12, 6, 12, 6) };
            Label Lb(string t, int x) => new Label { Text = t, Location = new Point(x, 4), AutoSize = true, Font = new Font("Segoe UI", 7.5f), ForeColor = Color.FromArgb(80, 80, 80) };
            top.Controls.Add(Lb("Fajl izvoda:", 0)); top.Controls.Add(Lb("Konto banke:", 520)); top.Controls.Add(Lb("Datum izvoda:", 740));
            txtFajl = new TextBox { Location = new Point(0, 20), Width = 500, ReadOnly = true, BackColor = Color.FromArgb(248, 248, 248) };
            cmbKontoBanke = new ComboBox { Location = new Point(520, 20), Width = 200, Font = new Font("Consolas", 9), DropDownStyle = ComboBoxStyle.DropDown };
            dtpDatum = new DateTimePicker { Location = new Point(740, 20), Width = 110, Format = DateTimePickerFormat.Short };
            top.Controls.AddRange(new Control[] { txtFajl, cmbKontoBanke, dtpDatum });
            try
            {
                // Only accounts beginning with 20 are offered as bank accounts. Each item reads
                // "konto - opis", which PrenesiUGrid splits on the first '-'. A failed query
                // leaves the list empty, but the combo stays editable.
                foreach (DataRow r in DatabaseManager.Instance.IzvrsiUpit(@"SELECT LTRIM(RTRIM(konto)) AS konto, LTRIM(RTRIM(ISNULL(opis,''))) AS opis
                    FROM dbo.Konta WHERE LEFT(LTRIM(RTRIM(konto)),2)='20' ORDER BY konto").Rows)
                    cmbKontoBanke.Items.Add(r["konto"] + " - " + r["opis"]);
            }
            catch { }

            grid = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells, DataSource = _stavke
            };
            grid.DataBindingComplete += (s, e) =>
            {
                // Paired rows are tinted green and unpaired rows orange.
                foreach (DataGridViewRow r in grid.Rows)
                    r.DefaultCellStyle.BackColor = Convert.ToBoolean(((DataRowView)r.DataBoundItem)["IsSpareno"]) ? Color.FromArgb(235, 250, 240) : Color.FromArgb(255, 246, 230);
            };

            lblInfo = new Label { Dock = DockStyle.Bottom, Height = 26, BackColor = Color.FromArgb(24, 95, 165), ForeColor = Color.White, Padding = new Padding(8, 5, 0, 0),
                                  Text = "Učitajte izvod (MT940 / CSV). Stavke se spare s otvorenim stavkama po broju dokumenta ili nazivu komitenta." };
            Controls.Add(grid); Controls.Add(lblInfo); Controls.Add(top); Controls.Add(ts);
        }

        private ToolStripButton Ts(ToolStrip ts, string t, Color bg)
        {
            var b = new ToolStripButton(t) { BackColor = bg, ForeColor = Color.White, Padding = new Padding(8, 2, 8, 2), Margin = new Padding(2), DisplayStyle = ToolStripItemDisplayStyle.Text };
            ts.Items.Add(b); return b;
        }

        private void OdaberiFajl()
        {
            using (var ofd = new OpenFileDialog { Title = "Odaberi izvod banke", Filter = "Izvod (MT940 / CSV)|*.txt;*.sta;*.mt9;*.csv|Svi fajlovi (*.*)|*.*" })
                if (ofd.ShowDialog(this) == DialogResult.OK) UcitajIzvod(ofd.FileName);
        }

        private void UcitajIzvod(string putanja)
        {
            List<BankTransakcija> lista;
            // A CSV file needs a column-mapping dialog, and cancelling it aborts the load before
            // the current rows are cleared. Any other extension is parsed as MT940.
            if (Path.GetExtension(putanja).Equals(".csv", StringComparison.OrdinalIgnoreCase))
                using (var f = new FrmCsvMaping(putanja))
                {
                    if (f.ShowDialog(this) != DialogResult.OK) return;
                    lista = f.DajTransakcije();
                }
            else lista = CitajMt940(putanja);
            txtFajl.Text = putanja;
            _stavke.Rows.Clear();
            foreach (var t in lista)
                _stavke.Rows.Add(t.Datum, t.Opis, t.Referenca, t.Smjer, t.Iznos, false, "", "", "-", 0, "", DBNull.Value, DBNull.Value, 0m);
            // The statement date defaults to the latest transaction date.
            if (lista.Count > 0) dtpDatum.Value = lista.Max(t => t.Datum);
            Spari();
        }

        // :61: red = datum (YYMMDD), C/D, iznos, referenca; :86: (i nastavak u idućim redovima) = opis
        private static List<BankTransakcija> CitajMt940(string putanja)
        {
            var lista = new List<BankTransakcija>();
            BankTransakcija t = null; bool opis = false;
            foreach (string red in File.ReadAllLines(putanja, Encoding.GetEncoding(1250)))
            {
                // The groups are YYMMDD (year read as 2000+YY), an optional four-digit entry date,
                // an optional R, the C or D mark, an optional letter, the amount, a letter plus
                // three characters, and the rest as reference. For example, "…C1250,50NTRFREF1"
                // gives a credit of 1250.50 with reference REF1.
                var m = Regex.Match(red, @"^:61:(\d{2})(\d{2})(\d{2})(?:\d{4})?R?([CD])[A-Z]?([\d,\.]+)[A-Z]\w{3}(.*)$");
                if (m.Success)
                {
                    t = new BankTransakcija
                    {
                        Datum = new DateTime(2000 + int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value)),
                        Smjer = m.Groups[4].Value == "C" ? "U" : "I",
                        Iznos = decimal.Parse(m.Groups[5].Value.Replace(",", "."), CultureInfo.InvariantCulture),
                        Referenca = m.Groups[6].Value.Trim()
                    };
                    lista.Add(t); opis = false;
                }
                else if (red.StartsWith(":86:") && t != null) { t.Opis = red.Substring(4).Trim(); opis = true; }
                else if (red.StartsWith(":")) opis = false;
                else if (opis && red.Trim().Length > 0) t.Opis += " " + red.Trim();
            }
            return lista;
        }

        // Uplata zatvara dugovni saldo (kupac), isplata potražni (dobavljač); par se traži po broju dokumenta
        // ili nazivu komitenta u opisu/referenci, prvo s istim iznosom, pa najstarija stavka.
        private void Spari()
        {
            DataTable otvorene, komitenti;
            try
            {
                // Open items are partner lines (analytics type not blank or "-") that are not
                // fully paid and whose remaining balance, duguje − potrazuje − Uplaceno, exceeds
                // half a cent. A positive balance is a debit to collect; a negative one is a
                // credit to pay. Rows are sorted oldest due date first, so FirstOrDefault below
                // prefers the oldest item.
                otvorene = DatabaseManager.Instance.IzvrsiUpit(@"
SELECT gk.brnal, gk.rbr, LTRIM(RTRIM(gk.konto)) AS konto, LTRIM(RTRIM(ISNULL(gk.brojdok,''))) AS brojdok,
       LTRIM(RTRIM(ISNULL(k.NAZ1,'')+' '+ISNULL(k.NAZ2,''))) AS naziv, LTRIM(RTRIM(ISNULL(k.NAZ1,''))) AS naz1,
       CAST((ISNULL(gk.duguje,0)-ISNULL(gk.potrazuje,0))-ISNULL(gk.Uplaceno,0) AS decimal(18,2)) AS otvoreno
FROM dbo.GlavnaKnjiga gk
LEFT JOIN dbo.Komitenti k ON k.TIP=gk.TipAnalitike AND k.SIFRA=gk.analitika
WHERE gk.brnal<>0 AND LTRIM(RTRIM(ISNULL(gk.TipAnalitike,''))) NOT IN ('','-')
  AND (ISNULL(gk.Placeno,0)=0 OR ISNULL(gk.Placeno_Dio,0)=1)
  AND ABS((ISNULL(gk.duguje,0)-ISNULL(gk.potrazuje,0))-ISNULL(gk.Uplaceno,0))>0.005
ORDER BY ISNULL(gk.valuta,gk.datnal), gk.brnal, gk.rbr");
                // Reads partners with names longer than three characters, longest first, so a name
                // that contains a shorter name is tried before the shorter one.
                komitenti = DatabaseManager.Instance.IzvrsiUpit(@"
SELECT LTRIM(RTRIM(TIP)) AS TIP, SIFRA, LTRIM(RTRIM(ISNULL(NAZ1,''))) AS NAZ1, LTRIM(RTRIM(ISNULL(konto,''))) AS konto, LTRIM(RTRIM(ISNULL(PROTUKONTO,''))) AS PROTUKONTO
FROM dbo.Komitenti WHERE LEN(LTRIM(RTRIM(ISNULL(NAZ1,''))))>3 AND LTRIM(RTRIM(TIP))<>'-' ORDER BY LEN(NAZ1) DESC");
            }
            catch (Exception ex) { MessageBox.Show("Greška čitanja otvorenih stavki:\n" + ex.Message); return; }
            // Remaining balances are tracked per open item across statement lines, so several
            // payments can draw down one item within a run.
            var ostatak = otvorene.Rows.Cast<DataRow>().ToDictionary(r => r, r => Convert.ToDecimal(r["otvoreno"]));
            int sparenih = 0;
            foreach (DataRow s in _stavke.Rows)
            {
                // Any Smjer other than "I" counts as an inflow.
                bool uplata = Convert.ToString(s["Smjer"]) != "I";
                decimal iznos = Convert.ToDecimal(s["IzvodIznos"]);
                string tekst = (s["IzvodOpis"] + " " + s["BrDok"]).ToUpperInvariant();
                // A candidate must have a balance in the payment's direction, and its document
                // number or its NAZ1 name must appear in the upper-cased description plus
                // reference.
                var kandidati = otvorene.Rows.Cast<DataRow>().Where(o => (uplata ? ostatak[o] > 0.005m : ostatak[o] < -0.005m)
                    && ((Convert.ToString(o["brojdok"]).Length > 0 && tekst.Contains(Convert.ToString(o["brojdok"]).ToUpperInvariant()))
                     || (Convert.ToString(o["naz1"]).Length > 3 && tekst.Contains(Convert.ToString(o["naz1"]).ToUpperInvariant())))).ToList();
                // An exact amount match within half a cent wins; otherwise the first candidate,
                // the oldest, is taken. For example, a payment of 100 against candidates of 150
                // and 100 picks the 100 item.
                DataRow par = kandidati.FirstOrDefault(o => Math.Abs(Math.Abs(ostatak[o]) - iznos) < 0.005m) ?? kandidati.FirstOrDefault();
                if (par != null)
                {
                    s["IsSpareno"] = true; s["BrGk"] = par["brnal"]; s["Rbr_GK"] = par["rbr"]; s["KontoGk"] = par["konto"];
                    // Ostatak shows the item's balance before this payment is applied.
                    s["Komitent"] = par["naziv"]; s["Ostatak"] = ostatak[par];
                    if (Convert.ToString(par["brojdok"]).Length > 0) s["BrDok"] = par["brojdok"];
                    // The balance moves toward zero by at most its own size. An inflow of 100 on
                    // 150 leaves 50; an outflow of 80 on -50 adds 50, leaving 0.
                    ostatak[par] -= uplata ? Math.Min(iznos, ostatak[par]) : -Math.Min(iznos, -ostatak[par]);
                    sparenih++;
                    continue;
                }
                // bez otvorene stavke: direktno na konto komitenta iz šifarnika (uplata = konto kupca, isplata = protukonto)
                DataRow k = komitenti.Rows.Cast<DataRow>().FirstOrDefault(x => tekst.Contains(Convert.ToString(x["NAZ1"]).ToUpperInvariant()));
                s["IsSpareno"] = false; s["BrGk"] = DBNull.Value; s["Rbr_GK"] = DBNull.Value; s["Ostatak"] = 0m;
                s["TipAnalitike"] = k == null ? "-" : k["TIP"]; s["AnalitikaDirekt"] = k == null ? 0 : Convert.ToInt32(k["SIFRA"]);
                s["NazivAnalDirekt"] = k == null ? "" : k["NAZ1"]; s["Komitent"] = k == null ? "" : k["NAZ1"];
                string kk = k == null ? "" : Convert.ToString(k["konto"]), kp = k == null ? "" : Convert.ToString(k["PROTUKONTO"]);
                // An inflow prefers the partner's konto and falls back to PROTUKONTO; an outflow
                // does the reverse. With no partner, both are empty, so KontoGk is blank.
                s["KontoGk"] = uplata ? (kk.Length > 0 ? kk : kp) : (kp.Length > 0 ? kp : kk);
            }
            grid.Refresh();
            lblInfo.Text = $"Stavki: {_stavke.Rows.Count}  ·  sparenih s otvorenim stavkama: {sparenih}  ·  direktnih: {_stavke.Rows.Count - sparenih}";
        }

        private void PrenesiUGrid()
        {
            // The bank konto is the text before the first '-', so both a picked "2000 - Banka"
            // item and a typed "2000" give "2000".
            string konto = cmbKontoBanke.Text.Split('-')[0].Trim();
            if (_stavke.Rows.Count == 0) { MessageBox.Show("Nema stavki izvoda. Učitajte izvod."); return; }
            if (konto.Length == 0) { MessageBox.Show("Odaberite konto banke."); cmbKontoBanke.Focus(); return; }
            // The GRID form receives _stavke itself, with the konto and the statement date. When
            // this form has an MDI parent, the new form opens inside that parent, maximized.
            var f = new FrmKnjizenjeNalogaGrid();
            f.UcitajIzPlatnogPrometa(_stavke, konto, dtpDatum.Value.Date);
            if (MdiParent != null) { f.MdiParent = MdiParent; f.WindowState = FormWindowState.Maximized; }
            f.Show();
        }
    }
}
