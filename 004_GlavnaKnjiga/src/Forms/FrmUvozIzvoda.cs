/*
 * Imports a bank statement file into the general ledger through a Windows form. Choosing a file
 * runs format detection on its first bytes, stores the result in _detektovanFormat and parses the
 * file at once. Parsiraj routes by substrings of that label to the XML, MT940, CSV or fixed-text
 * parser, and each parser appends IzvodStavka items to the shared _stavke list. MT940 and CSV fall
 * back to the text parser when they yield nothing usable. PrikaziUGridu then fills in accounts and
 * shows the list, the grid writes account edits back into it, and Knjizi posts each unposted item
 * as a balanced pair of ledger rows under one new order number.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using NorneRia.Helpers;

namespace NorneRia.Forms
{
    /// <summary>
    /// All controls are created in code by Izgradi and IzgradiFilter, which the constructor calls,
    /// so the control fields are null until construction finishes.
    /// </summary>
    public class FrmUvozIzvoda : Form
    {
        private TextBox         txtFajl;
        private Label           lblFormat;
        private Label           lblInfo;
        private DataGridView    gridStavke;
        private ComboBox        cmbKontoBanka;
        private ComboBox        cmbTipNaloga;
        private DateTimePicker  dtpDatum;
        private TextBox         txtBrIzvoda;
        private CheckBox        chkAutoKnjizi;
        private Panel           pnlFilter;

        /// <summary>
        /// Parsed statement lines in file order. Grid row i always shows item i, and the
        /// CellValueChanged handler relies on that. The list is cleared at the start of each
        /// Parsiraj.
        /// </summary>
        private List<IzvodStavka> _stavke = new List<IzvodStavka>();
        /// <summary>
        /// Readable format label from DetektujFormat. Parsiraj picks a parser by searching it for
        /// "XML", "MT940", "SWIFT" or "CSV", so changing these labels changes the routing.
        /// </summary>
        private string            _detektovanFormat = "";

        public FrmUvozIzvoda()
        {
            Text            = "Uvoz bankovnog izvoda";
            Size            = new Size(1200, 780);
            StartPosition   = FormStartPosition.CenterScreen;
            WindowState     = FormWindowState.Maximized;
            Font            = new Font("Segoe UI", 9);
            BackColor       = Color.FromArgb(245, 247, 250);
            // Loading the icon is optional; any failure is swallowed so the form still opens.
            try { Helpers.AppHelper.PostaviIkonu(this); } catch { }
            Izgradi();
        }

        private void Izgradi()
        {
            // The toolbar buttons call the same methods as the buttons on the filter panel.
            var ts = new ToolStrip { BackColor = Color.White, GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(5), RenderMode = ToolStripRenderMode.System };
            TsBtn(ts, "📂  Učitaj izvod", Color.FromArgb(24,95,165), Color.White).Click += (s, e) => OtvoriDijalog();
            TsBtn(ts, "🔍  Parsiraj", Color.FromArgb(60,100,160), Color.White).Click += (s, e) => Parsiraj();
            ts.Items.Add(new ToolStripSeparator());
            TsBtn(ts, "✔  Knjizi u GK", Color.FromArgb(15,109,56), Color.White).Click += (s, e) => Knjizi();
            ts.Items.Add(new ToolStripSeparator());
            TsBtn(ts, "⊡  Export Excel", Color.FromArgb(33,115,70), Color.White).Click += (s, e) => ExportExcel();
            TsBtn(ts, "⊠  Zatvori", Color.FromArgb(60,60,60), Color.White).Click += (s, e) => Close();

            pnlFilter = new Panel { Dock = DockStyle.Top, Height = 98, BackColor = Color.White, Padding = new Padding(12,8,12,6) };
            // Draws a one-pixel separator along the bottom edge of the panel on every repaint.
            pnlFilter.Paint += (s,e) => { e.Graphics.DrawLine(new Pen(Color.FromArgb(220,225,235)), 0, pnlFilter.Height-1, pnlFilter.Width, pnlFilter.Height-1); };
            IzgradiFilter();

            var pnlInfo = new Panel { Dock = DockStyle.Bottom, Height = 28, BackColor = Color.FromArgb(24,95,165), Padding = new Padding(8,4,8,0) };
            lblInfo = new Label { Dock = DockStyle.Left, AutoSize = true, ForeColor = Color.White, Font = new Font("Segoe UI",8.5f,FontStyle.Bold), Text = "  Odaberi fajl izvoda (TXT/MT940, CSV, XML) — format se automatski prepoznaje" };
            pnlInfo.Controls.Add(lblInfo);

            // The Fill-docked grid is added first so it sits lowest in the docking order. WinForms
            // docks later-added controls first, so the toolbar, filter panel and status bar take
            // their edges before the grid fills what remains.
            gridStavke = IzgradiGrid();
            Controls.Add(gridStavke);
            Controls.Add(pnlInfo);
            Controls.Add(pnlFilter);
            Controls.Add(ts);
        }

        private void IzgradiFilter()
        {
            // Local helper that adds a small caption label at a fixed position on the filter
            // panel.
            void Lb(string f, int x, int y) { pnlFilter.Controls.Add(new Label { Text=f, Location=new Point(x,y), AutoSize=true, Font=new Font("Segoe UI",7.5f), ForeColor=Color.FromArgb(80,80,80) }); }

            Lb("Fajl izvoda:", 0, 4);
            // Read-only, so the path can only be set through the file dialog, which also sets the
            // detected format that Parsiraj depends on.
            txtFajl = new TextBox { Location=new Point(0,18), Width=500, Font=new Font("Segoe UI",8.5f), ReadOnly=true, BackColor=Color.FromArgb(248,248,248) };
            pnlFilter.Controls.Add(txtFajl);
            var btnBrowse = new Button { Text="📂 Odaberi fajl...", Location=new Point(508,16), AutoSize=true, Height=26, BackColor=Color.FromArgb(24,95,165), ForeColor=Color.White, FlatStyle=FlatStyle.Flat, Font=new Font("Segoe UI",8.5f) };
            btnBrowse.FlatAppearance.BorderSize=0; btnBrowse.Click += (s,e)=>OtvoriDijalog();
            pnlFilter.Controls.Add(btnBrowse);

            Lb("Format:", 640, 4);
            lblFormat = new Label { Location=new Point(640,18), Width=200, AutoSize=false, Font=new Font("Segoe UI",9,FontStyle.Bold), ForeColor=Color.FromArgb(24,95,165), Text="(nije učitan)" };
            pnlFilter.Controls.Add(lblFormat);

            Lb("Konto banke:", 0, 48);
            // DropDown style lets the user type an account that is not in the list. PrikaziUGridu
            // and Knjizi both take everything before the first '-' as the account number.
            cmbKontoBanka = new ComboBox { Location=new Point(0,62), Width=200, Font=new Font("Consolas",9), DropDownStyle=ComboBoxStyle.DropDown };
            PuniKontaBanke(); pnlFilter.Controls.Add(cmbKontoBanka);

            Lb("Datum naloga:", 214, 48);
            dtpDatum = new DateTimePicker { Location=new Point(214,62), Width=105, Format=DateTimePickerFormat.Short, Value=DateTime.Today };
            pnlFilter.Controls.Add(dtpDatum);

            Lb("Br. izvoda:", 332, 48);
            txtBrIzvoda = new TextBox { Location=new Point(332,62), Width=100, Font=new Font("Consolas",9) };
            pnlFilter.Controls.Add(txtBrIzvoda);

            Lb("Tip naloga:", 446, 48);
            cmbTipNaloga = new ComboBox { Location=new Point(446,62), Width=80, DropDownStyle=ComboBoxStyle.DropDownList };
            // The chosen order type is written to OpisNaloga.TIPNAL when posting; IZV is
            // preselected.
            cmbTipNaloga.Items.AddRange(new object[]{"IZV","BLG","ORD","PLT"}); cmbTipNaloga.SelectedIndex=0;
            pnlFilter.Controls.Add(cmbTipNaloga);

            // When checked, PrikaziUGridu fills an empty contra account by matching the
            // description against partner names in the database.
            chkAutoKnjizi = new CheckBox { Location=new Point(540,64), AutoSize=true, Text="Automatski postavi konta iz šifarnika komitenata", Font=new Font("Segoe UI",8.5f), Checked=true };
            pnlFilter.Controls.Add(chkAutoKnjizi);

            var btnParsiraj = new Button { Text="🔍 Parsiraj", Location=new Point(846,60), AutoSize=true, Height=26, BackColor=Color.FromArgb(60,100,160), ForeColor=Color.White, FlatStyle=FlatStyle.Flat, Font=new Font("Segoe UI",8.5f) };
            btnParsiraj.FlatAppearance.BorderSize=0; btnParsiraj.Click += (s,e)=>Parsiraj();
            pnlFilter.Controls.Add(btnParsiraj);

            var btnKnj = new Button { Text="✔ Knjiži sve", Location=new Point(960,60), AutoSize=true, Height=26, BackColor=Color.FromArgb(15,109,56), ForeColor=Color.White, FlatStyle=FlatStyle.Flat, Font=new Font("Segoe UI",8.5f) };
            btnKnj.FlatAppearance.BorderSize=0; btnKnj.Click += (s,e)=>Knjizi();
            pnlFilter.Controls.Add(btnKnj);
        }

        private void PuniKontaBanke()
        {
            try
            {
                // Sintetički konta 11xx/12xx/10xx su primeni za žiro/devizne račune
                var dt = DatabaseManager.Instance.IzvrsiUpit(@"SELECT LTRIM(RTRIM(konto)) AS konto, LTRIM(RTRIM(opis)) AS opis
                    FROM dbo.Konta WHERE LEFT(LTRIM(RTRIM(konto)),2) IN ('11','12','10') ORDER BY konto");
                // Each entry is shown as "account - description", which is the shape the later
                // Split('-') expects.
                foreach (DataRow r in dt.Rows) cmbKontoBanka.Items.Add($"{r["konto"].ToString().Trim()} - {r["opis"]}");
            }
            catch { }
            // Guarantees at least one choice when the query fails or returns nothing, because
            // errors are swallowed above.
            if (cmbKontoBanka.Items.Count == 0) cmbKontoBanka.Items.Add("1100 - Žiro račun");
        }

        // ==============================================================
        // DETEKCIJA FORMATA — podržava više bankovnih standarda
        // ==============================================================

        private void OtvoriDijalog()
        {
            var ofd = new OpenFileDialog
            {
                Title = "Odaberi izvod banke",
                Filter = "Svi podržani|*.txt;*.csv;*.xml;*.sta;*.mt9|MT940 (*.txt;*.sta;*.mt9)|*.txt;*.sta;*.mt9|CSV (*.csv)|*.csv|XML UniCredit/Raiffeisen (*.xml)|*.xml|Svi fajlovi (*.*)|*.*"
            };
            // Cancelling leaves the previous file, format and parsed items untouched.
            if (ofd.ShowDialog() != DialogResult.OK) return;

            txtFajl.Text = ofd.FileName;

            // Automatska detekcija formata po ekstenziji i sadržaju
            _detektovanFormat = DetektujFormat(ofd.FileName);
            lblFormat.Text = _detektovanFormat;
            // DetektujFormat marks read errors with a leading warning sign, and those labels are
            // shown in red; any other label is shown in green.
            lblFormat.ForeColor = _detektovanFormat.StartsWith("⚠") ? Color.FromArgb(163,45,45) : Color.FromArgb(15,109,56);
            lblInfo.Text = $"  Učitan fajl: {Path.GetFileName(ofd.FileName)}  ·  Format: {_detektovanFormat}  ·  Klikni 🔍 Parsiraj";

            // The statement number defaults to the file name without its extension, but only when
            // the field is empty, so a typed value survives loading another file.
            if (string.IsNullOrWhiteSpace(txtBrIzvoda.Text)) txtBrIzvoda.Text = Path.GetFileNameWithoutExtension(ofd.FileName);
            // Parsing runs immediately. The Parsiraj button only re-parses, for example after
            // changing the bank account or the auto-account option.
            Parsiraj();
        }

        private string DetektujFormat(string putanja)
        {
            try
            {
                string ext  = Path.GetExtension(putanja).ToLower();
                // The whole file is read, but only its first 500 bytes are decoded as UTF-8 for
                // sniffing. The checks below run in a fixed order and the first one that fits
                // wins.
                byte[] bytes = File.ReadAllBytes(putanja);
                string sadrzaj = Encoding.UTF8.GetString(bytes, 0, Math.Min(500, bytes.Length)).TrimStart();

                // XML
                if (sadrzaj.TrimStart().StartsWith("<?xml") || sadrzaj.TrimStart().StartsWith("<"))
                    return "XML (UniCredit / Raiffeisen / NLB)";
                // MT940 SWIFT
                if (sadrzaj.StartsWith(":20:") || sadrzaj.StartsWith("{1:") ||
                    Regex.IsMatch(sadrzaj, @"^:(20|25|60F|61):", RegexOptions.Multiline))
                    return "MT940 / SWIFT (TXT)";

                // CSV detekcija — broj kolona po separatoru ; ili ,
                var linije = sadrzaj.Split('\n');
                // When the sample contains a line break, its first line is treated as a header.
                // More than three fields on either separator counts as CSV:
                // "Datum;Opis;Uplata;Isplata" gives 4 pieces and the label "CSV (separator: ;) — 4
                // kolona". Semicolon is checked before comma.
                if (linije.Length > 1)
                {
                    string header = linije[0].Trim();
                    int brSemi = header.Split(';').Length;
                    int brComma = header.Split(',').Length;
                    if (brSemi  > 3) return $"CSV (separator: ;) — {brSemi} kolona";
                    if (brComma > 3) return $"CSV (separator: ,) — {brComma} kolona";
                }

                // TXT prider (NLB/Atlas/Banka Srpske)
                if (sadrzaj.Contains("DATUM VALUTE") || sadrzaj.Contains("DATUM VAL") || sadrzaj.Contains("Datum valute") || sadrzaj.Contains("OPIS PROMJENE"))
                    return "TXT Izvod (NLB/PBS/fiksne kolone)";
                // Like the marker check above, this is case-sensitive and only looks within the
                // 500-byte sample.
                if (sadrzaj.Contains("UniCredit") || sadrzaj.Contains("Unicredit"))
                    return "TXT UniCredit";

                // Fallback po ekstenziji
                if (ext == ".xml") return "XML (nepoznata banka)";
                // The extension fallbacks are reached only when no content rule matched. Files
                // ending in .txt, .sta or .mt9 get the generic text label here.
                if (ext == ".csv") return "CSV (auto-separator)";
                return "TXT (nepoznat — pokušaj parsiranja)";
            }
            catch (Exception ex) { return $"⚠  Greška čitanja: {ex.Message}"; }
        }

        // ==============================================================
        // PARSIRANJE — universalni dispatcher
        // ==============================================================

        private void Parsiraj()
        {
            // Requires a path that still exists on disk. The previous items and grid rows are
            // discarded before parsing.
            if (string.IsNullOrWhiteSpace(txtFajl.Text) || !File.Exists(txtFajl.Text)) { MessageBox.Show("Odaberi fajl!"); return; }
            _stavke.Clear(); gridStavke.Rows.Clear();

            try
            {
                // Routing order matters: "XML" is tested first, then MT940/SWIFT, then CSV. Any
                // label without these words goes to the fixed-column text parser.
                string format = _detektovanFormat.ToUpper();
                if (format.Contains("XML"))       ParsirajXml(txtFajl.Text);
                else if (format.Contains("MT940") || format.Contains("SWIFT")) ParsirajMt940(txtFajl.Text);
                else if (format.Contains("CSV"))  ParsirajCsv(txtFajl.Text);
                else ParsirajTxt(txtFajl.Text);

                // PrikaziUGridu writes totals into the status bar, but the parse summary on the
                // next line replaces them.
                PrikaziUGridu();
                lblInfo.Text = $"  Parsirana {_stavke.Count} stavki  ·  Format: {_detektovanFormat}  ·  Klikni ✔ Knjizi sve";
            }
            catch (Exception ex)
            {
                // A parser exception skips the grid refresh and is reported both in the status bar
                // and in a message box.
                lblInfo.Text = "  ⚠  Greška parsiranja: " + ex.Message;
                MessageBox.Show("Greška parsiranja:\n" + ex.Message, "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ==============================================================
        // MT940 / SWIFT parser (standardni SWIFT format za bankovne izvode)
        // Tagovi: :20: Reference, :21: Related reference, :25: Account ID,
        //         :28C: Statement number, :60F: Opening balance,
        //         :61: Statement Line (transakcija), :86: Information to account owner
        //         :62F: Closing balance
        // Primjer :61:240102D1000,00NTRFNOREF//12345
        // ==============================================================
        private void ParsirajMt940(string put)
        {
            // The encoding comes from the byte-order mark or a strict UTF-8 trial, with code page
            // 1250 as the fallback.
            var enc    = DetektujEncoding(put);
            var sadrzaj = File.ReadAllText(put, enc);

            // Regex za :61: linije (StatementLine)
            // Format: :61:YYMMDD[MMDD]C/D[Funds Code]Amount[SWIFT code]Reference
            var lines = Regex.Matches(sadrzaj, @":61:([\d]{6,10})([CD])([A-Z]?)([0-9,\.]+)([A-Z]{3})?(.*?)(?=\r?\n:)", RegexOptions.Singleline);

            // Pronađi :86: stavke (opis/svrha plaćanja)
            var opisi = Regex.Matches(sadrzaj, @":86:(.*?)(?=\r?\n:|\Z)", RegexOptions.Singleline);

            // Each :61: match needs a following line that starts with a colon, so the last
            // statement line must be followed by another tag such as :86: or :62F:. Descriptions
            // are paired by position: the i-th :86: block goes with the i-th :61: line. When there
            // are fewer :86: blocks, the reference text is used as the description.
            for (int i = 0; i < lines.Count; i++)
            {
                var m = lines[i];
                try
                {
                    // Group 1 holds 6 to 10 digits: the value date YYMMDD, optionally followed by
                    // an entry date MMDD, and only the first six are used. For example,
                    // ":61:240102D1000,00NTRF..." gives 2 January 2024; 'D' makes it a debit, and
                    // "1000,00" becomes 1000.00 in Isplata.
                    string datStr   = m.Groups[1].Value.Substring(0, 6);
                    DateTime datum  = ParseMt940Datum(datStr);
                    bool     cred   = m.Groups[2].Value == "C";
                    string   iznosS = m.Groups[4].Value.Replace(",", ".");
                    // After the comma swap, invariant parsing reads "1000.00". A malformed number
                    // throws, and the catch below drops only that line.
                    decimal  iznos  = decimal.Parse(iznosS, System.Globalization.CultureInfo.InvariantCulture);
                    string   refBroj = m.Groups[6].Value.Trim();

                    // Nađi odgovarajući :86: opis
                    string opis = i < opisi.Count ? opisi[i].Groups[1].Value.Trim().Replace("\r\n", " ").Replace("\n", " ") : refBroj;
                    // Očisti viškove
                    opis = Regex.Replace(opis, @"\s+", " ").Trim();
                    // The description is collapsed to single spaces and cut to 80 characters.
                    if (opis.Length > 80) opis = opis.Substring(0, 80);

                    _stavke.Add(new IzvodStavka
                    {
                        Datum    = datum,
                        Opis     = opis,
                        Uplata   = cred  ? iznos : 0,
                        Isplata  = !cred ? iznos : 0,
                        RefBroj  = refBroj,
                        KontoBanka = "", KontoProtu = ""
                    });
                }
                catch { }
            }

            // If no :61: line produced an item, the same file is parsed again as fixed-column
            // text.
            if (_stavke.Count == 0)
                // Fallback: pokušaj kao fiksni txt
                ParsirajTxt(put);
        }

        private DateTime ParseMt940Datum(string s)
        {
            // YYMMDD format — century guess: > 50 = 19xx, <= 50 = 20xx
            try
            {
                // Two-digit years above 50 map to 19xx and all others to 20xx: "991231" gives
                // 31.12.1999 and "240102" gives 02.01.2024. Non-numeric text or an impossible date
                // such as month 13 returns today's date instead of throwing.
                int y = int.Parse(s.Substring(0,2));
                int m = int.Parse(s.Substring(2,2));
                int d = int.Parse(s.Substring(4,2));
                int yr = y > 50 ? 1900 + y : 2000 + y;
                return new DateTime(yr, m, d);
            }
            catch { return DateTime.Today; }
        }

        // ==============================================================
        // XML parser — podržava više banaka (ISO 20022 camt.053 + lokalni)
        // UniCredit Bank Srbije: <Document><BkToCstmrStmt><Stmt>
        // Raiffeisen Srbija:     <Ntry><CdtDbtInd> / <NtryDtls>
        // NLB Beograd:           <transakcija><iznos><opis>
        // ==============================================================
        private void ParsirajXml(string put)
        {
            var doc = new XmlDocument();
            doc.Load(put);

            // Namespace manager za XMLNS
            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            // Prefixes for three camt.053 schema versions. XPath needs a prefix to match elements
            // that live in a default namespace.
            nsmgr.AddNamespace("ns",  "urn:iso:std:iso:20022:tech:xsd:camt.053.001.02");
            nsmgr.AddNamespace("ns3", "urn:iso:std:iso:20022:tech:xsd:camt.053.001.03");
            nsmgr.AddNamespace("ns6", "urn:iso:std:iso:20022:tech:xsd:camt.053.001.06");

            // ISO 20022 camt.053 (UniCredit, Raiffeisen)
            string[] xpaths = new[]
            {
                "//ns:Ntry",   "//ns3:Ntry",  "//ns6:Ntry",
                "//Ntry",      "//Entry",      "//Transaction",
                "//transakcija", "//stavka", "//Stavka", "//ROW", "//row", "//Record"
            };

            // Candidate paths are tried in order, and the first one that returns any node wins.
            // Namespaced camt.053 entries come first, then plain element names used by other
            // layouts. A path that throws is skipped.
            XmlNodeList nodes = null;
            foreach (var xp in xpaths)
            {
                try { nodes = doc.SelectNodes(xp, nsmgr); if (nodes != null && nodes.Count > 0) break; }
                catch { }
            }

            // Ako nema ISO 20022, traži sve element-stavke na bilo kojoj razini
            if (nodes == null || nodes.Count == 0)
            {
                // Fallback search by tag name over the whole document, matching the qualified
                // element name.
                nodes = doc.GetElementsByTagName("Ntry");
                if (nodes.Count == 0) nodes = doc.GetElementsByTagName("Entry");
                if (nodes.Count == 0) nodes = doc.GetElementsByTagName("ROW");
                if (nodes.Count == 0) nodes = doc.GetElementsByTagName("stavka");
            }

            // When there are no entry elements at all, the root's direct children are read as
            // records instead.
            if (nodes == null || nodes.Count == 0)
            {
                // Pokušaj generički XML-to-CSV
                ParsirajXmlKaoCSV(doc);
                return;
            }

            foreach (XmlNode nd in nodes)
            {
                // Each field takes the first candidate path that exists in the entry, using
                // XPath's lookup by child name or by descendant local name. A missing field
                // becomes an empty string, or "0" for the amount.
                try
                {
                    // Datum — traži više kandidata
                    string datStr  = XPath(nd, "BookgDt/Dt") ?? XPath(nd, "ValDt/Dt") ?? XPath(nd, "DatumValute") ?? XPath(nd, "datum") ?? XPath(nd, "DATUM") ?? XPath(nd, "Datum") ?? "";
                    // Iznos
                    string iznosS  = XPath(nd, "Amt") ?? XPath(nd, "Amt/@Ccy") ?? XPath(nd, "iznos") ?? XPath(nd, "IZNOS") ?? XPath(nd, "Iznos") ?? XPath(nd, "TxAmt/Amt") ?? "0";
                    // Smjer: CRDT=uplata, DBIT=isplata
                    string smjer   = XPath(nd, "CdtDbtInd") ?? XPath(nd, "VRSTA") ?? XPath(nd, "vrsta") ?? "";
                    // Opis
                    string opis    = XPath(nd, "NtryDtls/TxDtls/RmtInf/Ustrd") ?? XPath(nd, "AddtlNtryInf") ?? XPath(nd, "AddtlInf") ?? XPath(nd, "opis") ?? XPath(nd, "OPIS") ?? XPath(nd, "Opis") ?? XPath(nd, "OpisTransakcije") ?? "";
                    // Ref broj
                    string refBroj = XPath(nd, "NtryRef") ?? XPath(nd, "AcctSvcrRef") ?? XPath(nd, "RefBroj") ?? XPath(nd, "REF_BROJ") ?? "";

                    DateTime datum = ParseDatum(datStr);
                    decimal  iznos = ParseDecimalni(iznosS);

                    // Any indicator containing CRDT, C, U or "uplata" counts as a credit, so
                    // "CRDT" and "U" are credits and "DBIT" is a debit. Only when there is no
                    // indicator does the sign decide, and then the amount is made positive: -250
                    // becomes an Isplata of 250. When an indicator is present, the amount is used
                    // as parsed.
                    bool cred = smjer.Contains("CRDT") || smjer.Contains("C") || smjer.Contains("U") || smjer.Contains("uplata");
                    // Ako je smjer nepoznat, pokušaj prema znaku iznosa
                    if (smjer == "") { cred = iznos >= 0; iznos = Math.Abs(iznos); }

                    _stavke.Add(new IzvodStavka
                    {
                        Datum = datum, Opis = opis.Trim(),
                        Uplata  = cred  ? iznos : 0,
                        Isplata = !cred ? iznos : 0,
                        RefBroj = refBroj.Trim()
                    });
                }
                catch { }
            }
        }

        // Generički XML->CSV (za nepoznate strukture)
        private void ParsirajXmlKaoCSV(XmlDocument doc)
        {
            // A document without a root element yields no items.
            var root = doc.DocumentElement;
            if (root == null) return;

            // Traži direktne podelemente korijena koji sadrže datum + iznos + opis
            var children = root.ChildNodes;
            foreach (XmlNode child in children)
            {
                // Only element children are considered; text, comment and whitespace nodes are
                // skipped.
                if (child.NodeType != XmlNodeType.Element) continue;
                try
                {
                    // Only direct child elements with these exact names are read, not deeper
                    // descendants.
                    string datStr  = child["datum"]?.InnerText ?? child["Datum"]?.InnerText ?? child["DATUM"]?.InnerText ?? "";
                    string iznosS  = child["iznos"]?.InnerText ?? child["Iznos"]?.InnerText ?? child["IZNOS"]?.InnerText ?? "";
                    string smjer   = child["vrsta"]?.InnerText ?? child["tip"]?.InnerText ?? "";
                    string opis    = child["opis"]?.InnerText ?? child["Opis"]?.InnerText ?? child["OPIS"]?.InnerText ?? "";

                    // Children with neither a date nor an amount are skipped. A child that has
                    // only one of them is still imported, with today's date or an amount of 0.
                    if (string.IsNullOrWhiteSpace(datStr) && string.IsNullOrWhiteSpace(iznosS)) continue;

                    DateTime datum = ParseDatum(datStr);
                    decimal  iznos = Math.Abs(ParseDecimalni(iznosS));
                    // An item is a credit when its type mentions U, "uplata" or CRDT, or when the
                    // amount is positive and the type is not one of the listed debit codes.
                    // Examples: type "I" with 150,00 gives Isplata 150.00; no type with "-20"
                    // gives Isplata 20; no type with "75" gives Uplata 75.
                    bool     cred  = smjer.Contains("U") || smjer.Contains("uplata") || smjer.Contains("CRDT") || (ParseDecimalni(iznosS) > 0 && Array.IndexOf(new[] { "D", "DBIT", "DEBIT", "I", "ISPLATA", "-" }, smjer.Trim().ToUpper()) < 0);

                    _stavke.Add(new IzvodStavka { Datum = datum, Opis = opis.Trim(), Uplata = cred ? iznos : 0, Isplata = !cred ? iznos : 0, RefBroj = "" });
                }
                catch { }
            }
        }

        // ==============================================================
        // CSV parser — podržava ;, , i TAB separatore
        // ==============================================================
        private void ParsirajCsv(string put)
        {
            var enc   = DetektujEncoding(put);
            var lines = File.ReadAllLines(put, enc);
            // An empty file yields no items and triggers no fallback.
            if (lines.Length == 0) return;

            // Detektuj separator
            char sep = DetektujSeparator(lines[0]);

            // Header = prva od prvih 5 linija sa najmanje 3 kolone
            int dataStart = 0;
            string[] header = null;
            // The header is the first of the first five lines that splits into at least three
            // fields on the detected separator, and data starts on the next line. This split
            // ignores quotes, unlike the row parser below.
            for (int i = 0; i < Math.Min(5, lines.Length); i++)
            {
                var parts = lines[i].Split(sep);
                if (parts.Length >= 3)
                {
                    header      = parts.Select(p => p.Trim('"', ' ').ToUpper()).ToArray();
                    dataStart   = i + 1;
                    break;
                }
            }
            // With no header within five lines, the file is parsed again as fixed-column text.
            if (header == null) { ParsirajTxt(put); return; }

            // Columns are found by substring in the upper-cased header, checked left to right.
            // Short candidates like "DT", "IN" or "CD" can therefore match inside longer names,
            // and the left-most match wins. A result of -1 means the column is absent.
            int kDat   = NadjiKolonu(header, "DATUM", "DATE", "DAT", "DT", "DATA");
            int kIznos = NadjiKolonu(header, "IZNOS", "AMOUNT", "AMT", "VRIJEDNOST", "SUMA", "IZN");
            int kUpl   = NadjiKolonu(header, "UPLATA", "CREDIT", "IN", "PRIHOD", "DUGUJE");
            int kIsp   = NadjiKolonu(header, "ISPLATA", "DEBIT", "OUT", "RASHOD", "POTRAZUJE");
            int kVrsta = NadjiKolonu(header, "VRSTA", "TYPE", "CD", "CRDT", "TIP", "PREDZNAK");
            int kOpis  = NadjiKolonu(header, "OPIS", "DESCRIPTION", "SVRHA", "NAMJENA", "OPIS PLACANJA", "NOTE", "NALOG");
            int kRef   = NadjiKolonu(header, "REF", "REFERENCA", "REFERENCE", "BR.DOK", "BRDOK", "POZIV");
            int kKomit = NadjiKolonu(header, "KOMITENT", "NAZIV", "PARTNER", "NALOGODAVAC", "PRIMATELJ", "NAME");

            for (int i = dataStart; i < lines.Length; i++)
            {
                string linija = lines[i].Trim();
                if (string.IsNullOrWhiteSpace(linija)) continue;

                var parts = RastaviCsvLiniju(linija, sep);
                // Lines with fewer than two fields are skipped. Every column index is
                // bounds-checked per line, so short rows read missing cells as empty or zero.
                if (parts.Length < 2) continue;

                try
                {
                    DateTime datum   = ParseDatum(kDat >= 0 && kDat < parts.Length ? parts[kDat] : "");
                    decimal  uplata = 0, isplata = 0;

                    // Separate credit and debit columns take priority over a single amount column,
                    // and both must be found for this branch.
                    if (kUpl >= 0 && kIsp >= 0)
                    {
                        uplata  = ParseDecimalni(kUpl < parts.Length ? parts[kUpl] : "0");
                        isplata = ParseDecimalni(kIsp < parts.Length ? parts[kIsp] : "0");
                    }
                    else if (kIznos >= 0 && kIznos < parts.Length)
                    {
                        decimal iznos = ParseDecimalni(parts[kIznos]);
                        bool cred;
                        bool imaVrsta = kVrsta >= 0 && kVrsta < parts.Length;
                        if (imaVrsta)
                        {
                            var vr = parts[kVrsta].Trim().ToUpper();
                            // With a type column, C, CRDT, U and UPLATA mark a credit, as does a
                            // positive amount whose type is not a listed debit code. Without a
                            // type column the sign alone decides, and zero counts as a credit.
                            cred = vr == "C" || vr == "CRDT" || vr == "U" || vr == "UPLATA" || (iznos > 0 && Array.IndexOf(new[] { "D", "DBIT", "DEBIT", "I", "ISPLATA", "-" }, vr) < 0);
                        }
                        else cred = iznos >= 0;
                        iznos   = Math.Abs(iznos);
                        uplata  = cred  ? iznos : 0;
                        isplata = !cred ? iznos : 0;
                    }

                    // Rows whose two amounts are both zero are dropped, including rows where no
                    // amount column was found.
                    if (uplata == 0 && isplata == 0) continue;

                    string opis = "";
                    if (kOpis >= 0 && kOpis < parts.Length)
                        opis = parts[kOpis].Trim('"', ' ');
                    // A partner name is appended after " | ", and the combined text is cut to 100
                    // characters below.
                    if (kKomit >= 0 && kKomit < parts.Length && !string.IsNullOrWhiteSpace(parts[kKomit]))
                        opis = (opis == "" ? "" : opis + " | ") + parts[kKomit].Trim('"', ' ');

                    _stavke.Add(new IzvodStavka
                    {
                        Datum   = datum,
                        Opis    = opis.Length > 100 ? opis.Substring(0, 100) : opis,
                        Uplata  = uplata,
                        Isplata = isplata,
                        RefBroj = kRef >= 0 && kRef < parts.Length ? parts[kRef].Trim('"',' ') : "",
                        KontoBanka = "", KontoProtu = ""
                    });
                }
                catch { }
            }
        }

        // ==============================================================
        // TXT / fiksne kolone — NLB, Atlas Banka, Banka Srpske izvodi
        // Tipičan format:
        // DATUM    DATUM VALUTE  OPIS TRANSAKCIJE    POZIV NA BROJ   ZADUŽENJE  ODOBRENJE
        // 15.01.24 15.01.24      Isplata gotovine   100-123456-0    -200,00               STANJE
        // ==============================================================
        private void ParsirajTxt(string put)
        {
            var enc   = DetektujEncoding(put);
            var lines = File.ReadAllLines(put, enc);

            // Regex za datum na početku reda (npr. 15.01.2024 ili 15.01.24)
            var rxDat = new Regex(@"\b(\d{1,2}[./-]\d{1,2}[./-]\d{2,4})\b");
            // Amounts need exactly two decimals and may use '.' or ',' thousands groups, such as
            // "1.234,56" or "-200,00". An optional leading sign is part of the match.
            var rxIznos = new Regex(@"[-+]?\b(\d{1,3}(?:[.,]\d{3})*[.,]\d{2})\b");

            foreach (var linija in lines)
            {
                // Lines that are blank or start with '#' or '/' are skipped. A line is kept only
                // if it has both a date and an amount.
                if (string.IsNullOrWhiteSpace(linija)) continue;
                if (linija.TrimStart().StartsWith("#") || linija.TrimStart().StartsWith("/")) continue;

                // The first date found on the line is used.
                var datMatch = rxDat.Match(linija);
                if (!datMatch.Success) continue;

                // Pronađi iznose u liniji
                var iznosMatches = rxIznos.Matches(linija);
                if (iznosMatches.Count == 0) continue;

                DateTime datum = ParseDatum(datMatch.Value);

                // Zadnji iznos u liniji = iznos transakcije
                var iznosOrig = iznosMatches[iznosMatches.Count - 1];
                // The last amount found on the line is taken as the transaction amount.
                decimal iznos = ParseDecimalni(iznosOrig.Value);

                // Negativan = isplata, pozitivan = uplata; inače prema kontekstu
                bool cred = linija.ToUpper().Contains("UPLATA") || linija.Contains("+") || iznos > 0;
                // The line above makes the line a credit if it contains UPLATA in any case, any
                // '+' character, or a positive amount. So "-200,00" without those becomes an
                // Isplata of 200.
                iznos = Math.Abs(iznos);

                // Opis = ostatak linije koji nije datum ni iznos
                string opis = Regex.Replace(linija, @"\d{1,2}[./-]\d{1,2}[./-]\d{2,4}", "");
                opis = Regex.Replace(opis, @"[-+]?\d{1,3}(?:[.,]\d{3})*[.,]\d{2}", "");
                opis = Regex.Replace(opis, @"\s+", " ").Trim();
                // The description is what remains after removing every date and amount pattern and
                // collapsing spaces, up to 100 characters.
                if (opis.Length > 100) opis = opis.Substring(0, 100);

                _stavke.Add(new IzvodStavka
                {
                    Datum   = datum, Opis = opis,
                    Uplata  = cred  ? iznos : 0,
                    Isplata = !cred ? iznos : 0,
                    RefBroj = ""
                });
            }
        }

        // ==============================================================
        // GRID
        // ==============================================================
        private void PrikaziUGridu()
        {
            gridStavke.Rows.Clear();
            // The account number is the combo text up to the first '-': "1100 - Žiro račun" gives
            // "1100".
            string kontoBanka = cmbKontoBanka.Text.Split('-')[0].Trim();

            foreach (var s in _stavke)
            {
                // Only empty contra accounts are looked up, so values typed in the grid survive a
                // refresh. The bank account, however, is overwritten on every item each time this
                // runs.
                if (chkAutoKnjizi.Checked && string.IsNullOrWhiteSpace(s.KontoProtu))
                    s.KontoProtu = NadjiKontoKomitenta(s.Opis);
                s.KontoBanka = kontoBanka;

                // Rows are appended in list order, which keeps the grid index equal to the _stavke
                // index for the edit handler.
                int r = gridStavke.Rows.Add();
                var row = gridStavke.Rows[r];
                row.Cells["Datum"].Value      = s.Datum.ToString("dd.MM.yyyy");
                row.Cells["Opis"].Value       = s.Opis;
                row.Cells["Uplata"].Value     = s.Uplata  > 0 ? s.Uplata.ToString("N2")  : "";
                row.Cells["Isplata"].Value    = s.Isplata > 0 ? s.Isplata.ToString("N2") : "";
                row.Cells["KontoBanka"].Value = s.KontoBanka;
                row.Cells["KontoProtu"].Value = s.KontoProtu;
                row.Cells["RefBroj"].Value    = s.RefBroj;
                row.Cells["Knjizeno"].Value   = s.Knjizeno ? "✔" : "";
                // Credits get a green background; everything else, including zero amounts, gets
                // red.
                if (s.Uplata > 0)
                    row.DefaultCellStyle.BackColor = Color.FromArgb(235, 250, 240);
                else
                    row.DefaultCellStyle.BackColor = Color.FromArgb(252, 240, 240);
                row.Tag = s;
            }

            decimal ukupUplata = 0, ukupIsplata = 0;
            // The totals cover all items, whether posted or not.
            foreach (var s in _stavke) { ukupUplata += s.Uplata; ukupIsplata += s.Isplata; }
            lblInfo.Text = $"  Stavki: {_stavke.Count}  ·  Ukupno uplata: {ukupUplata:#,##0.00}  ·  Isplata: {ukupIsplata:#,##0.00}  ·  Razlika: {ukupUplata-ukupIsplata:#,##0.00}";
        }

        private string NadjiKontoKomitenta(string opis)
        {
            // An empty description skips the database query.
            if (string.IsNullOrWhiteSpace(opis)) return "";
            try
            {
                string o = opis.ToUpper();
                // Picks the partner with the longest name (more than three characters after
                // trimming) that occurs inside the upper-cased description. For "UPLATA ABC DOO",
                // a partner "ABC DOO" wins over "ABC D". Query errors yield an empty account.
                var dt = DatabaseManager.Instance.IzvrsiUpit(@"
                    SELECT TOP 1 ISNULL(PROTUKONTO,'') AS konto
                    FROM dbo.Komitenti
                    WHERE LEN(LTRIM(RTRIM(ISNULL(NAZ1,'')))) > 3
                      AND CHARINDEX(UPPER(LTRIM(RTRIM(ISNULL(NAZ1,'')))), @opis) > 0
                    ORDER BY LEN(NAZ1) DESC", P("@opis", o));
                if (dt.Rows.Count > 0) return dt.Rows[0]["konto"].ToString().Trim();
            }
            catch { }
            return "";
        }

        private void Knjizi()
        {
            // Posting requires "Create" access; without it the method returns silently.
            if (!Services.UserAccess.Check("Create")) return;
            // Items already posted in this session, and items with no amount, are excluded, so
            // pressing the button again does not repost them.
            var zaKnjizenje = _stavke.Where(s => !s.Knjizeno && (s.Uplata > 0 || s.Isplata > 0)).ToList();
            if (zaKnjizenje.Count == 0) { MessageBox.Show("Nema stavki za knjiženje!"); return; }

            // Items without a contra account are either dropped after the user confirms, or the
            // whole posting is cancelled.
            int bez = zaKnjizenje.Count(s => string.IsNullOrWhiteSpace(s.KontoProtu));
            if (bez > 0)
            {
                if (MessageBox.Show($"{bez} stavki nema definisano protukonto.\n" +
                    "Ove stavke će biti preskočene.\n\nNastaviti sa ostalima?",
                    "Upozorenje", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                zaKnjizenje = zaKnjizenje.Where(s => !string.IsNullOrWhiteSpace(s.KontoProtu)).ToList();
            }
            if (zaKnjizenje.Count == 0) { MessageBox.Show("Nema stavki sa protukontom!"); return; }

            if (MessageBox.Show($"Knjižiti {zaKnjizenje.Count} stavki iz izvoda?", "Potvrda", MessageBoxButtons.YesNo) != DialogResult.Yes) return;

            string kontoBanka = cmbKontoBanka.Text.Split('-')[0].Trim();
            int uspjesno = 0, greske = 0;

            try
            {
                // The new order number is the current maximum plus one, or 1 for an empty table.
                int brNal = Convert.ToInt32(DatabaseManager.Instance.IzvrsiUpit("SELECT ISNULL(MAX(BRNAL),0)+1 FROM dbo.OpisNaloga").Rows[0][0]);
                string opis = $"Izvod banke {txtBrIzvoda.Text} – {dtpDatum.Value:dd.MM.yyyy}";
                // If the insert with ODDOK and DODOK fails, the header is inserted again without
                // those two columns.
                try
                {
                    DatabaseManager.Instance.IzvrsiNaredbu(@"INSERT INTO dbo.OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL,ODDOK,DODOK,SYNC)VALUES(@b,@d,@o,@t,'','',0)",
                        P("@b", brNal), P("@d", dtpDatum.Value.Date), P("@o", opis), P("@t", cmbTipNaloga.Text));
                }
                catch
                {
                    DatabaseManager.Instance.IzvrsiNaredbu(@"INSERT INTO dbo.OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL,SYNC)VALUES(@b,@d,@o,@t,0)",
                        P("@b", brNal), P("@d", dtpDatum.Value.Date), P("@o", opis), P("@t", cmbTipNaloga.Text));
                }

                // Each item takes two consecutive rbr values: first the bank line, then the contra
                // line with debit and credit swapped. A 500.00 credit gives rbr 1 with duguje 500
                // on the bank account and rbr 2 with potrazuje 500 on the contra account, so every
                // pair balances.
                int rbr = 0;
                foreach (var s in zaKnjizenje)
                {
                    // rbrBanka stays 0 until the bank line is written, which tells the catch block
                    // whether there is a line to delete.
                    int rbrBanka = 0;
                    try
                    {
                        rbr++;
                        decimal du = s.Uplata  > 0 ? s.Uplata  : 0;
                        decimal po = s.Isplata > 0 ? s.Isplata : 0;

                        // The item's own bank account is used when set, otherwise the combo value.
                        // Accounts are right-padded to nine characters, and the document number is
                        // the reference or, when that is empty, the statement number.
                        DatabaseManager.Instance.IzvrsiNaredbu(@"INSERT INTO dbo.GlavnaKnjiga(brnal,rbr,datnal,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis)
                            VALUES(@b,@r,@d,@k,' ',0,@du,@p,@bd,@o)",
                            P("@b", brNal), P("@r", rbr), P("@d", s.Datum),
                            P("@k", (string.IsNullOrWhiteSpace(s.KontoBanka) ? kontoBanka : s.KontoBanka.Trim()).PadRight(9)),
                            P("@du", du), P("@p", po), P("@bd", string.IsNullOrEmpty(s.RefBroj) ? txtBrIzvoda.Text : s.RefBroj), P("@o", s.Opis));
                        rbrBanka = rbr;

                        rbr++;
                        DatabaseManager.Instance.IzvrsiNaredbu(@"INSERT INTO dbo.GlavnaKnjiga(brnal,rbr,datnal,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis)
                            VALUES(@b,@r,@d,@k,' ',0,@du,@p,@bd,@o)",
                            P("@b", brNal), P("@r", rbr), P("@d", s.Datum),
                            P("@k", s.KontoProtu.PadRight(9)),
                            P("@du", po), P("@p", du), P("@bd", string.IsNullOrEmpty(s.RefBroj) ? txtBrIzvoda.Text : s.RefBroj), P("@o", s.Opis));

                        s.Knjizeno = true;
                        uspjesno++;
                    }
                    catch
                    {
                        // If the contra line fails, the bank line already written is deleted so no
                        // unbalanced half remains. Failures of that delete are ignored, and rbr is
                        // not rewound, so numbering can have gaps.
                        if (rbrBanka > 0)
                            try { DatabaseManager.Instance.IzvrsiNaredbu("DELETE FROM dbo.GlavnaKnjiga WHERE brnal=@b AND rbr=@r", P("@b", brNal), P("@r", rbrBanka)); } catch { }
                        greske++;
                    }
                }

                // The log entry is written even when some items failed. The message counts two
                // ledger lines per posted item.
                Helpers.AppHelper.UpisRegLog($"Uvoz izvoda {txtBrIzvoda.Text}: nalog {brNal}, {uspjesno} stavki");
                // The refresh shows the ✔ marks and resets bank accounts from the combo.
                PrikaziUGridu();
                MessageBox.Show($"Knjiženje uspješno!\n\nNalog br.: {brNal}\nStavki: {uspjesno * 2} (po 2 po transakciji)\nGreške: {greske}",
                    "Gotovo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show("Greška knjiženja:\n" + ex.Message); }
        }

        private void ExportExcel()
        {
            // Exports from _stavke rather than from the grid, so it reflects the list's current
            // values, including edits written back by the grid handler.
            if (_stavke.Count == 0) { MessageBox.Show("Nema podataka!"); return; }
            var dt = new DataTable();
            dt.Columns.Add("Datum"); dt.Columns.Add("Opis");
            dt.Columns.Add("Uplata", typeof(decimal)); dt.Columns.Add("Isplata", typeof(decimal));
            dt.Columns.Add("Konto banke"); dt.Columns.Add("Protukonto");
            dt.Columns.Add("Ref.broj"); dt.Columns.Add("Knjizeno");
            foreach (var s in _stavke)
                dt.Rows.Add(s.Datum.ToString("dd.MM.yyyy"), s.Opis, s.Uplata, s.Isplata, s.KontoBanka, s.KontoProtu, s.RefBroj, s.Knjizeno ? "DA" : "");
            Helpers.ExportHelper.ExportujExcel(dt, "Uvoz izvoda banke",
                new[] { "Fajl: " + Path.GetFileName(txtFajl.Text), "Format: " + _detektovanFormat });
        }

        // ==============================================================
        // XML pomoćne metode
        // ==============================================================
        private static string XPath(XmlNode node, string path)
        {
            try
            {
                // Traži po imenu lokalnog elementa (bez namespace)
                string[] dijelovi = path.Split('/');
                XmlNode current = node;
                foreach (var d in dijelovi)
                {
                    current = current[d] ?? current.SelectSingleNode($".//*[local-name()='{d}']");
                    if (current == null) return null;
                }
                return current.InnerText?.Trim();
            }
            catch { return null; }
        }

        // ==============================================================
        // CSV pomoćne metode
        // ==============================================================
        private static char DetektujSeparator(string linija)
        {
            // Counts the fields on one line for each separator. Tab wins ties, then semicolon:
            // "a;b;c" gives ';', and a line with no separator at all gives tab.
            int semi  = linija.Split(';').Length;
            int comma = linija.Split(',').Length;
            int tab   = linija.Split('\t').Length;
            if (tab  >= semi && tab  >= comma) return '\t';
            if (semi >= comma)                 return ';';
            return ',';
        }

        private static string[] RastaviCsvLiniju(string linija, char sep)
        {
            var result  = new List<string>();
            // A quote toggles an inside-quotes flag and is dropped, so separators inside quotes
            // stay in the field: a;"b;c";d splits into a, b;c and d. A doubled quote toggles twice
            // and leaves no character.
            bool unutar = false;
            var sb      = new StringBuilder();
            foreach (char c in linija)
            {
                if (c == '"') unutar = !unutar;
                else if (c == sep && !unutar) { result.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(c);
            }
            // The last field is added after the loop, so n separators outside quotes give n+1
            // fields.
            result.Add(sb.ToString());
            return result.ToArray();
        }

        private static int NadjiKolonu(string[] header, params string[] kandidati)
        {
            // Looping over columns on the outside means the left-most matching column wins,
            // whatever the order of the candidates.
            for (int i = 0; i < header.Length; i++)
                foreach (var k in kandidati) if (header[i].Contains(k)) return i;
            return -1;
        }

        private static DateTime ParseDatum(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return DateTime.Today;
            s = s.Trim('"', ' ');
            // Formats are tried in order, so day-first beats month-first: "03/04/2024" is 3 April.
            // Anything else goes to culture-dependent parsing. An unparseable or empty value gives
            // today's date.
            var formati = new[] { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "dd/MM/yyyy", "MM/dd/yyyy", "yyyyMMdd", "ddMMyyyy", "d.M.yy", "dd.MM.yy", "yyyy.MM.dd" };
            foreach (var f in formati)
                if (DateTime.TryParseExact(s, f, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime dt))
                    return dt;
            if (DateTime.TryParse(s, out DateTime d2)) return d2;
            return DateTime.Today;
        }

        private static decimal ParseDecimalni(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            // Whichever of ',' and '.' appears last is taken as the decimal mark: "1.234,56" and
            // "1,234.56" both give 1234.56, and "1234,56" with only a comma gives 1234.56.
            // Unparseable text returns 0.
            s = s.Trim('"', ' ', '+');
            // SWIFT/MT940 format: 1.234,56 ili 1234,56
            if (s.Contains(",") && s.Contains("."))
                s = s.LastIndexOf(',') > s.LastIndexOf('.') ? s.Replace(".", "").Replace(",", ".") : s.Replace(",", "");
            else s = s.Replace(",", ".");
            return decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal d) ? d : 0;
        }

        private static Encoding DetektujEncoding(string put)
        {
            // Only the first four bytes are checked for a byte-order mark. A shorter file leaves
            // the remaining bytes zero, which matches no mark.
            var bajtovi = new byte[4];
            using (var fs = new FileStream(put, FileMode.Open, FileAccess.Read))
                fs.Read(bajtovi, 0, 4);
            if (bajtovi[0]==0xEF && bajtovi[1]==0xBB && bajtovi[2]==0xBF) return Encoding.UTF8;
            if (bajtovi[0]==0xFF && bajtovi[1]==0xFE) return Encoding.Unicode;
            if (bajtovi[0]==0xFE && bajtovi[1]==0xFF) return Encoding.BigEndianUnicode;
            // Without a BOM, the whole file is decoded once with strict UTF-8, which throws on
            // invalid bytes. Success means UTF-8; failure means Windows code page 1250.
            try { File.ReadAllText(put, new UTF8Encoding(false, true)); return Encoding.UTF8; } catch { }
            return Encoding.GetEncoding(1250);
        }

        // ==============================================================
        // GRID / TOOLSTRIP
        // ==============================================================
        private DataGridView IzgradiGrid()
        {
            var g = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = false, AllowUserToAddRows = false,
                AllowUserToDeleteRows = false, AllowUserToResizeRows = false, MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowHeadersVisible = false,
                BorderStyle = BorderStyle.None, BackgroundColor = Color.White,
                GridColor = Color.FromArgb(230, 234, 240), ColumnHeadersHeight = 26,
                RowTemplate = { Height = 21 }, Font = new Font("Segoe UI", 8.5f),
                EnableHeadersVisualStyles = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal
            };
            g.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(24,95,165), ForeColor = Color.White,
                Font = new Font("Segoe UI",8.5f,FontStyle.Bold), SelectionBackColor = Color.FromArgb(24,95,165)
            };
            g.DefaultCellStyle = new DataGridViewCellStyle
            {
                Font = g.Font,
                BackColor = Color.White, ForeColor = Color.FromArgb(30,30,30),
                SelectionBackColor = Color.FromArgb(214,229,248), Padding = new Padding(4,0,4,0)
            };

            // Each tuple gives name, header, width, read-only and right alignment. Only the two
            // account columns are editable, and they get a pale highlight.
            var cols = new[]
            {
                ("Datum","Datum",85,true,false), ("Opis","Opis / Svrha",340,true,false),
                ("Uplata","Uplata",105,true,true), ("Isplata","Isplata",105,true,true),
                ("KontoBanka","Konto banke",90,false,false), ("KontoProtu","Protukonto",90,false,false),
                ("RefBroj","Ref.broj",115,true,false), ("Knjizeno","Knj.",45,true,false)
            };
            foreach (var (name, header, width, ro, right) in cols)
            {
                var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width, ReadOnly = ro };
                if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                if (!ro) c.DefaultCellStyle.BackColor = Color.FromArgb(255,255,240);
                if (!ro) c.DefaultCellStyle.ForeColor = Color.FromArgb(10,40,80);
                g.Columns.Add(c);
            }

            // Edits to the two account columns are copied back into the matching item, relying on
            // the grid row index equalling the list index.
            g.CellValueChanged += (s, e) =>
            {
                if (e.RowIndex < 0 || e.RowIndex >= _stavke.Count) return;
                var stavka = _stavke[e.RowIndex];
                if (g.Columns[e.ColumnIndex].Name == "KontoBanka") stavka.KontoBanka = g.Rows[e.RowIndex].Cells[e.ColumnIndex].Value?.ToString() ?? "";
                if (g.Columns[e.ColumnIndex].Name == "KontoProtu") stavka.KontoProtu = g.Rows[e.RowIndex].Cells[e.ColumnIndex].Value?.ToString() ?? "";
            };
            return g;
        }

        private ToolStripButton TsBtn(ToolStrip ts, string t, Color bg, Color fg)
        {
            var b = new ToolStripButton(t) { BackColor = bg, ForeColor = fg, Padding = new Padding(8,2,8,2), Margin = new Padding(2), DisplayStyle = ToolStripItemDisplayStyle.Text, Font = new Font("Segoe UI",9) };
            // Returns the button so the caller can attach its Click handler.
            ts.Items.Add(b); return b;
        }

        /// <summary>
        /// Null values become DBNull, so ADO.NET sends SQL NULL.
        /// </summary>
        private static SqlParameter P(string n, object v) => new SqlParameter(n, v ?? DBNull.Value);
    }
}
