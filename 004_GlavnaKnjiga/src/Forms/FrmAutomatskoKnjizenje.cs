/*
 * Posts goods-module documents from dbo.RobaDokument into the general ledger tables dbo.OpisNaloga
 * and dbo.GlavnaKnjiga. The user picks a document type and an object. Choosing the object counts
 * the matching unposted documents and presets the number range, and loading the overview lists
 * those documents with sums joined from dbo.RobaKartica. Clicking a document runs a stored
 * procedure, chosen by document type, that previews its ledger lines and checks that debit equals
 * credit. Posting walks every listed document, asks a second procedure chosen by object type for
 * its lines, writes a numbered order header with those lines, marks the document posted, and
 * deletes that order again if a later step fails.
 */
namespace NorneRia.Forms
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Windows.Forms;
    using System.Drawing;
    using System.Linq;
    using NorneRia.Helpers;
    using NorneRia.Services;

    public class FrmAutomatskoKnjizenje : Form
    {
        /// <summary>
        /// Setting codes used as keys of _mapKonta, whose entries come from the sifra column of
        /// dbo.PodesenjaAutomatskogKnjizenja; GetKonto turns a code into an account number, and a
        /// code with no row there yields an empty string.
        /// </summary>
        private const int ROBA_U_PRODAVNICI = 1;
        private const int PRETPOREZ = 2;
        private const int PRETPOREZ_PROTU = 3;
        private const int OBAVEZE_PREMA_DOBAVLJACU = 4;
        private const int UKALKULISANI_RUC = 5;
        private const int UKALKULISANI_PDV = 6;
        private const int ZT = 7;
        private const int BLAGAJNA = 8;
        private const int PRIHODI_NA_MALO = 9;
        private const int PRIHODI_NA_VELIKO = 10;
        private const int OBAVEZE_ZA_PDV_MP = 11;
        private const int OBAVEZE_ZA_PDV_VP = 12;
        private const int NABAVNA_VRIJEDNOST_PRODATE = 13;
        private const int NABAVNA_VRIJEDNOST_PRENOS = 14;
        private const int KUPCI = 15;
        private const int ROBA_U_VELEPRODAJI = 16;
        // ── UI ───────────────────────────────────────────────────────────
        private ComboBox cmbTipDok, cmbObjekat;
        private NumericUpDown numOdBroja, numDoBroja;
        private CheckBox chkUkljuciKnjizene;
        private DataGridView gridDokumenti, gridStavke;
        private Label lblInfo;
        private Panel pnlFilter;
        private Label lblNeknjiz;  // "X neknjiženih od Y, raspon: od–do" pored filtera
        private SplitContainer split;

        /// <summary>
        /// Vraća true ako tabela dbo.RobaKartica ima zadanu kolonu.
        /// Spisak kolona se učitava jednom i čuva do ponovnog učitavanja pregleda.
        /// </summary>
        private HashSet<string> _rkKolone = null;
        /// <summary>
        /// The set doubles as a cache: null means not loaded yet, while an empty set left by a
        /// failed query makes every column count as missing until UcitajPregled sets the field back
        /// to null. Names compare case-insensitively, and the schema query filters by table name
        /// only, so columns of a RobaKartica table in any schema are collected.
        /// </summary>
        private bool ImaRkKol(string col)
        {
            if (_rkKolone == null)
            {
                _rkKolone = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    var t = DatabaseManager.Instance.IzvrsiUpit(
                        "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='RobaKartica'");
                    foreach (DataRow r in t.Rows) _rkKolone.Add(r["COLUMN_NAME"].ToString());
                }
                catch { }
            }
            return _rkKolone.Contains(col);
        }

        /// <summary>Vraća SQL izraz za agregatnu kolonu iz RobaKartica.
        /// Ako kolona ne postoji, vraća nulu sa istim aliasom — UI ne puca, samo
        /// nema podataka iz tog izvora.</summary>
        private string RkKol(string col, string alias = null)
        {
            // Example: RkKol("POREZ") yields "ISNULL(SUM(rk.POREZ),0) AS POREZ" when the column
            // exists and "0 AS POREZ" otherwise, so the select list keeps the same column names
            // either way. The name is placed into the SQL text as is, so only fixed column names
            // are passed here.
            string a = alias ?? col;
            return ImaRkKol(col)
                ? $"ISNULL(SUM(rk.{col}),0) AS {a}"
                : $"0 AS {a}";
        }

        /// <summary>Da li kolona postoji u RobaDokument tabeli.</summary>
        private bool ImaRdKol(string col)
        {
            // Unlike ImaRkKol this asks the database on every call, with no cache, and any error
            // is treated the same as the column being absent.
            try
            {
                var t = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='RobaDokument' AND COLUMN_NAME=@c",
                    new SqlParameter("@c", col));
                return Convert.ToInt32(t.Rows[0][0]) > 0;
            }
            catch { return false; }
        }

        // ── Podešavanja ───────────────────────────────────────────────────
        private Dictionary<int, string> _mapKonta = new Dictionary<int, string>();
        /// <summary>
        /// Holds the ledger lines of one document; the preview and the posting path both clear and
        /// refill it, so its contents belong to whichever of them ran last.
        /// </summary>
        private List<GkStavka> _stavke = new List<GkStavka>();
        /// <summary>
        /// Object type, object code and document type of the current selection; they start as "M",
        /// 0 and 0, and a zero code or type makes PostaviIntervalNeknizenih return without
        /// querying.
        /// </summary>
        private string _tipObj = "M";
        private int _sifObj = 0;
        private int _tipDoku = 0;
        private string _nazivObjekta = "";

        public FrmAutomatskoKnjizenje()
        {
            Text = "Automatsko knjiženje iz robnog modula";
            Size = new Size(1200, 820); StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            Font = new Font("Segoe UI", 9f);
            BackColor = Color.FromArgb(245, 247, 250);
            KeyPreview = true;
            // A failure to set the icon is ignored so the form still opens.
            try { AppHelper.PostaviIkonu(this); } catch { }
            // All controls are created here, but the database reads wait for the Load handler
            // registered at the end of Izgradi.
            Izgradi();
        }

        private void Izgradi()
        {
            // Toolbar
            var ts = new ToolStrip
            {
                BackColor = Color.White, GripStyle = ToolStripGripStyle.Hidden,
                Padding = new Padding(5), RenderMode = ToolStripRenderMode.System
            };
            // TsBtn adds the button to the strip and returns it, so the Click handler can be
            // attached in the same statement; the toolbar and the filter panel both offer load and
            // post with the same handlers.
            TsBtn(ts, "⟳  Učitaj pregled", Color.FromArgb(24, 95, 165), Color.White).Click +=
                (s, e) => UcitajPregled();
            TsBtn(ts, "✔  Knjiži u GK", Color.FromArgb(15, 109, 56), Color.White).Click +=
                (s, e) => Knjizi();
            ts.Items.Add(new ToolStripSeparator());
            TsBtn(ts, "⊠  Zatvori", Color.FromArgb(60, 60, 60), Color.White).Click +=
                (s, e) => Close();

            // Filter panel
            pnlFilter = new Panel
            {
                Dock = DockStyle.Top, Height = 96, BackColor = Color.White,
                Padding = new Padding(10, 8, 10, 6),
            };
            // Draws a one-pixel separator along the bottom edge of the filter panel on every
            // repaint.
            pnlFilter.Paint += (s, e) => e.Graphics.DrawLine(new Pen(Color.FromArgb(220, 225, 235)), 0, pnlFilter.Height - 1, pnlFilter.Width, pnlFilter.Height - 1);

            // Uredi filter
            IzgradiFilter();

            // Info bar
            var infoBar = new Panel
            {
                Dock = DockStyle.Bottom, Height = 28,
                BackColor = Color.FromArgb(24, 95, 165),
                Padding = new Padding(8, 4, 8, 0),
            };
            lblInfo = new Label
            {
                Dock = DockStyle.Fill, ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft,
                Text = "  Odaberite tip dokumenta i objekat, zatim pritisnite ⟳ Učitaj pregled"
            };
            infoBar.Controls.Add(lblInfo);

            // SplitContainer: gornja=dokumenti, donja=stavke
            split = new SplitContainer
            {
                Dock = DockStyle.Fill, Orientation = Orientation.Horizontal,
                SplitterWidth = 6, BackColor = Color.FromArgb(200, 210, 225)
            };

            // ── Dokumenti grid ───────────────────────────────────────────
            var lblDok = new Panel
            {
                Dock = DockStyle.Top, Height = 22,
                BackColor = Color.FromArgb(50, 65, 90), Padding = new Padding(8, 3, 0, 0)
            };
            lblDok.Controls.Add(new Label
            {
                Text = "Dokumenti za knjiženje", ForeColor = Color.White,
                AutoSize = true, Font = new Font("Segoe UI", 8f, FontStyle.Bold)
            });
            // Selecting a document recomputes the preview below; the row's Tag, set in
            // UcitajPregled, carries the DataRow that both the preview and Knjizi read.
            gridDokumenti = IzgradiGrid(18);
            gridDokumenti.SelectionChanged += (s, e) => PrikaziStavkeSelDoka();
            // Each tuple is column name, header, width and whether to right-align; the names are
            // the keys UcitajPregled and Knjizi use to set cell values, so renaming one here needs
            // the same change there.
            foreach (var (n, h, w, r) in new[] {
                ("BRDOK","Br.dok.", 65, true),("DATUM","Datum", 80, false),
                ("TIPKOM","Tip", 38, false),("KOMITID","Kom.ID", 55, true),
                ("NAZ1","Naziv komitenta",200, false),("BRFAK","Br.fakture",110, false),
                ("IZNOS","Iznos", 100, true),("POREZ","Porez", 90, true),
                ("RUC","Ruc",  80, true),("KNJIZENO","Knj.", 40, false)
            })
            {
                var col = new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = w };
                if (r) col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                gridDokumenti.Columns.Add(col);
            }
            split.Panel1.Controls.Add(gridDokumenti);
            split.Panel1.Controls.Add(lblDok);

            // ── Stavke GK grid ────────────────────────────────────────────
            var lblStavke = new Panel
            {
                Dock = DockStyle.Top, Height = 22,
                BackColor = Color.FromArgb(50, 65, 90), Padding = new Padding(8, 3, 0, 0)
            };
            lblStavke.Controls.Add(new Label
            {
                Text = "Preview GK stavki (knjiženje odabranog dokumenta)",
                ForeColor = Color.White, AutoSize = true,
                Font = new Font("Segoe UI", 8f, FontStyle.Bold)
            });
            gridStavke = IzgradiGrid(20);
            // Same tuple layout as the document grid; these names are the keys
            // PrikaziStavkeSelDoka writes to.
            foreach (var (n, h, w, r) in new[] {
                ("Konto","Konto", 90, false),("OpisKonta","Opis konta",200, false),
                ("Tip","Tip", 40, false),("Analitika","Anal.", 60, true),
                ("Naziv","Naziv anal.",150, false),("Duguje","Duguje", 105, true),
                ("Potrazuje","Potražuje", 105, true),("BrDok","Br.dok.",100, false),
                ("Poziv","Poziv/Opis",160, false),("Datum","Datum",  80, false)
            })
            {
                var col = new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = w };
                if (r) col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                gridStavke.Columns.Add(col);
            }
            split.Panel2.Controls.Add(gridStavke);
            split.Panel2.Controls.Add(lblStavke);

            // WinForms docks controls in reverse order of adding, so the toolbar added last sits
            // at the very top, the filter panel under it and the info bar at the bottom, while the
            // split container, added first, fills what is left. Changing this order changes the
            // layout; the same rule puts each grid under its header panel.
            Controls.Add(split);
            Controls.Add(infoBar);
            Controls.Add(pnlFilter);
            Controls.Add(ts);

            Load += (s, e) =>
            {
                // The splitter is placed here because the container has its real height only once
                // the form loads.
                split.SplitterDistance = split.Height / 2;
                PuniAutomatskaKonta();
                // Selecting the first type inside PuniTipDokumenta runs OnTipDokChanged and
                // PuniObjekte, which select the first object and run PostaviIntervalNeknizenih, so
                // the range is preset before the user touches anything.
                PuniTipDokumenta();
            };
        }

        // ── Na SelectionChanged: izračunaj i prikaži stavke za selektovani dok ──
        private void PrikaziStavkeSelDoka()
        {
            // Returns quietly when no row is current or its Tag is not a DataRow, which leaves the
            // previous preview in place.
            if (gridDokumenti.CurrentRow == null) return;
            var r = gridDokumenti.CurrentRow.Tag as DataRow;
            if (r == null) return;
            int brdok = Convert.ToInt32(r["BRDOK"]);

            try
            {
                // The procedure is picked by document type alone: 1, 2, 51 and 30 each have one,
                // so the storno types 5, 6 and 53 only clear the preview. The name comes from this
                // fixed set, which is why it can be placed straight into the EXEC text.
                string sql = _tipDoku switch
                {
                    1 => "DajGKStavkeUlaz_MO",
                    2 => "DajGKStavkeIzlaz_MO",
                    51 => "DajGKStavkeNivelacija_MO",
                    30 => "DajGKStavkePrenos_MO",
                    _ => null
                };
                if (sql == null) { gridStavke.Rows.Clear(); return; }

                // The procedure gets the same four keys that identify a document in RobaDokument;
                // its columns konto, opis, analitika, naziv, duguje, potrazuje, brojdok and datum
                // are read by name below.
                var t = DatabaseManager.Instance.IzvrsiUpit($"EXEC {sql} @tipObj,@sifObj,@tipDok,@brDok",
                    P("@tipObj", _tipObj), P("@sifObj", _sifObj), P("@tipDok", _tipDoku), P("@brDok", brdok));

                // Both the grid and _stavke are emptied before the row check, so a document with
                // no result shows an empty preview and leaves lblInfo unchanged.
                gridStavke.Rows.Clear();
                _stavke.Clear();
                if (t == null || t.Rows.Count == 0) return;

                // Null analitika and amounts become 0 and a null date becomes the current time;
                // the due date is set 30 days from now, and the analytic type and reference text
                // stay empty in the preview.
                foreach (DataRow row in t.Rows)
                    _stavke.Add(new GkStavka
                    {
                        Konto = row["konto"].ToString(),
                        OpisKonta = row["opis"].ToString(),
                        TipAnalitike = "",
                        Analitika = row["analitika"] != DBNull.Value ? Convert.ToInt32(row["analitika"]) : 0,
                        NazivAnalitike = row["naziv"].ToString(),
                        Duguje = row["duguje"] != DBNull.Value ? Convert.ToDouble(row["duguje"]) : 0,
                        Potrazuje = row["potrazuje"] != DBNull.Value ? Convert.ToDouble(row["potrazuje"]) : 0,
                        BrDok = row["brojdok"].ToString(),
                        Poziv = "",
                        Datum = row["datum"] != DBNull.Value ? Convert.ToDateTime(row["datum"]) : DateTime.Now,
                        Valuta = DateTime.Now.AddDays(30)
                    });

                foreach (var s in _stavke)
                {
                    int ri = gridStavke.Rows.Add();
                    var row = gridStavke.Rows[ri];
                    row.Cells["Konto"].Value = s.Konto?.Trim();
                    row.Cells["OpisKonta"].Value = s.OpisKonta;
                    row.Cells["Tip"].Value = s.TipAnalitike;
                    // Amounts show only when above 0.001 and analytic codes only when above zero,
                    // so zeros appear as blank cells; a row with any negative side is drawn in
                    // dark red.
                    row.Cells["Analitika"].Value = s.Analitika > 0 ? s.Analitika.ToString() : "";
                    row.Cells["Naziv"].Value = s.NazivAnalitike;
                    row.Cells["Duguje"].Value = s.Duguje > 0.001 ? s.Duguje.ToString("N2") : "";
                    row.Cells["Potrazuje"].Value = s.Potrazuje > 0.001 ? s.Potrazuje.ToString("N2") : "";
                    row.Cells["BrDok"].Value = s.BrDok;
                    row.Cells["Poziv"].Value = s.Poziv;
                    row.Cells["Datum"].Value = s.Datum.ToString("dd.MM.yyyy");
                    if (s.Duguje < 0 || s.Potrazuje < 0)
                        row.DefaultCellStyle.ForeColor = Color.FromArgb(163, 45, 45);
                }

                // The check rounds the difference to two decimals: D=100.004 and P=100.00 differ
                // by 0.004, which rounds to 0 and passes, while D=100.01 and P=100.00 differ by
                // 0.01 and raise the warning. Preview lines are not filtered for zero amounts,
                // unlike the posting path.
                double ud = _stavke.Sum(x => x.Duguje), up = _stavke.Sum(x => x.Potrazuje);
                if (Math.Round(ud - up, 2) != 0)
                    lblInfo.Text = $"⚠ Nalog nije izbalansiran! D={ud:N2} P={up:N2}";
                else
                    lblInfo.Text = $"✔ Nalog OK  D={ud:N2} P={up:N2}";
            }
            catch (Exception ex)
            {
                // Errors from the procedure or from reading its columns are reported only in the
                // info bar.
                lblInfo.Text = "Greška: " + ex.Message;
            }
        }

        // ── Filter izgradnja ─────────────────────────────────────────────
        private void IzgradiFilter()
        {
            // Red 1: Tip dokumenta + Objekat
            void Lb(string t, int x, int y) =>
                pnlFilter.Controls.Add(new Label
                {
                    Text = t,
                    Location = new Point(x, y), AutoSize = true,
                    Font = new Font("Segoe UI", 7.5f),
                    ForeColor = Color.FromArgb(80, 80, 80)
                });

            // Lb places a small grey caption at the same x as its control; captions sit at y 4 and
            // inputs at y 18.
            Lb("Tip dokumenta:", 0, 4);
            cmbTipDok = new ComboBox
            {
                Location = new Point(0, 18), Width = 220,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cmbTipDok.SelectedIndexChanged += (s, e) => OnTipDokChanged();
            // Entering either combo opens its list, and Enter moves focus from type to object to
            // the from-number and to-number boxes; Enter in the to-number box loads the overview,
            // so the whole filter can be filled from the keyboard.
            cmbTipDok.Enter += (s, e) => { cmbTipDok.DroppedDown = true; };
            cmbTipDok.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; cmbObjekat.Focus(); cmbObjekat.DroppedDown = true; } };
            pnlFilter.Controls.Add(cmbTipDok);

            Lb("Objekat:", 234, 4);
            cmbObjekat = new ComboBox
            {
                Location = new Point(234, 18), Width = 250,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cmbObjekat.SelectedIndexChanged += (s, e) => OnObjekatChanged();
            cmbObjekat.Enter += (s, e) => { cmbObjekat.DroppedDown = true; };
            // Selecting the whole text lets a typed number replace the old value instead of being
            // added to it.
            cmbObjekat.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; numOdBroja.Focus(); numOdBroja.Select(0, numOdBroja.Text.Length); } };
            pnlFilter.Controls.Add(cmbObjekat);

            Lb("Od br.dok.:", 500, 4);
            // Both bounds accept 1 to 9999999; the to-number starts at the maximum so an untouched
            // range covers every document number, and PostaviIntervalNeknizenih later narrows
            // both.
            numOdBroja = new NumericUpDown
            {
                Location = new Point(500, 18), Width = 85,
                Minimum = 1, Maximum = 9999999, Value = 1,
                Font = new Font("Consolas", 9.5f)
            };
            numOdBroja.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; numDoBroja.Focus(); numDoBroja.Select(0, numDoBroja.Text.Length); } };
            pnlFilter.Controls.Add(numOdBroja);

            Lb("Do br.dok.:", 600, 4);
            numDoBroja = new NumericUpDown
            {
                Location = new Point(600, 18), Width = 85,
                Minimum = 1, Maximum = 9999999, Value = 9999999,
                Font = new Font("Consolas", 9.5f)
            };
            numDoBroja.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; UcitajPregled(); } };
            pnlFilter.Controls.Add(numDoBroja);

            FBtn("⟳  Učitaj pregled", Color.FromArgb(24, 95, 165), Color.White, 700, 15).Click +=
                (s, e) => UcitajPregled();
            FBtn("✔  Knjiži sve", Color.FromArgb(15, 109, 56), Color.White, 840, 15).Click +=
                (s, e) => Knjizi();

            // The checkbox has no change handler; PostaviIntervalNeknizenih and UcitajPregled read
            // it when they run, so toggling it takes effect at the next object change or load.
            chkUkljuciKnjizene = new CheckBox
            {
                Text = "Uključi već knjižene (ponovo knjizi)",
                Location = new Point(0, 50), AutoSize = true,
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(163, 45, 45)
            };
            pnlFilter.Controls.Add(chkUkljuciKnjizene);
            // Fixed size rather than AutoSize, so a long message is cut at 700 pixels instead of
            // resizing the label.
            lblNeknjiz = new Label
            {
                Location = new Point(280, 52), Width = 700,
                AutoSize = false, Height = 18,
                ForeColor = Color.FromArgb(24, 95, 165),
                Font = new Font("Segoe UI", 8f, FontStyle.Bold)
            };
            pnlFilter.Controls.Add(lblNeknjiz);
        }

        // ── Punjenje podešavanja i tipova dokumenta ───────────────────────
        private void PuniAutomatskaKonta()
        {
            // Clearing first means a reload drops codes that no longer exist; when a code appears
            // twice, the last row read wins. The direct (int) cast expects an int sifra column,
            // and a different type throws into the same catch as a missing table.
            _mapKonta.Clear();
            try
            {
                // Učitaj postavke konta iz tabele dbo.PodesenjaAutomatskogKnjizenja
                var postavkeK = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT sifra, konto FROM dbo.PodesenjaAutomatskogKnjizenja");
                foreach (DataRow r in postavkeK.Rows)
                    _mapKonta[(int)r["sifra"]] = r["konto"].ToString().Trim();
            }
            catch (Exception ex) { lblInfo.Text = "  ⚠  Tabela PodesenjaAutomatskogKnjizenja nije pronađena: " + ex.Message; }
        }

        private void PuniTipDokumenta()
        {
            cmbTipDok.Items.Clear();
            // Koristimo poznata imena dokumenata
            var dokumenti = new[] {
                (1,  "Ulazni račun – Maloprodaja",    "M"),
                (5,  "Storno ulaznog – Maloprodaja", "M"),
                (2,  "Izlazni račun – Maloprodaja",   "M"),
                (6,  "Storno izlaznog – Maloprodaja","M"),
                (51, "Nivelacija – Maloprodaja",      "M"),
                (53, "Storno nivelacije – Maloprodaja","M"),
                (30, "Prenos – Maloprodaja",           "M"),
                (1,  "Ulazni račun – Veleprodaja",    "V"),
                (5,  "Storno ulaznog – Veleprodaja", "V"),
                (2,  "Izlazni račun – Veleprodaja",   "V"),
                (6,  "Storno izlaznog – Veleprodaja","V"),
            };
            // Codes repeat between retail and wholesale entries; the third value, the object type,
            // tells them apart and is what OnTipDokChanged copies into _tipObj.
            foreach (var (kod, opis, t) in dokumenti)
                cmbTipDok.Items.Add(new DokItem(kod, opis, t));
            // Setting the index fires OnTipDokChanged, which already refills the object list; the
            // PuniObjekte call after it fills the list again for the same _tipObj.
            if (cmbTipDok.Items.Count > 0) cmbTipDok.SelectedIndex = 0;
            PuniObjekte();
        }

        private void PuniObjekte()
        {
            cmbObjekat.Items.Clear();
            // "M" lists only TIP 'M' objects, and any other type lists TIP 'V' and 'S'; the IN
            // list is built only from these literals.
            string sifr = _tipObj == "M" ? "'M'" : "'V','S'";
            try
            {
                var t = DatabaseManager.Instance.IzvrsiUpit(
                    $"SELECT TIP,SIFRA,LTRIM(RTRIM(ISNULL(NAZ1,''))) AS NAZ1 FROM dbo.Komitenti WHERE TIP IN ({sifr}) ORDER BY TIP,SIFRA");
                foreach (DataRow r in t.Rows)
                    cmbObjekat.Items.Add(new ObjItem(r["TIP"].ToString().Trim(), Convert.ToInt32(r["SIFRA"]), r["NAZ1"].ToString()));
                if (cmbObjekat.Items.Count > 0) cmbObjekat.SelectedIndex = 0;
            }
            catch
            {
                // On a failed query a single placeholder with TIP "M" and code 1 is offered, so
                // the selection handlers still receive a nonzero code.
                cmbObjekat.Items.Add(new ObjItem("M", 1, "(objekti nisu učitani)"));
                cmbObjekat.SelectedIndex = 0;
            }
        }

        private void OnTipDokChanged()
        {
            var item = cmbTipDok.SelectedItem as DokItem;
            if (item != null)
            {
                _tipDoku = item.Kod;
                _tipObj = item.TipObj;
                // Refilling the objects clears and reselects the list, which runs OnObjekatChanged
                // and recomputes the range for the new type.
                PuniObjekte();
            }
        }

        private void OnObjekatChanged()
        {
            var item = cmbObjekat.SelectedItem as ObjItem;
            if (item != null)
            {
                // The object's own TIP overrides the type from the document entry, so a wholesale
                // entry with an 'S' object leaves _tipObj as "S", and UzmiStavkeIzProcedure then
                // takes its S branch.
                _tipObj = item.TipObj;
                _sifObj = item.Sifra;
                _nazivObjekta = item.Naziv;
                PostaviIntervalNeknizenih();
            }
        }
        /// <summary>
        /// Čim se znaju TipObj/SifObj/TipDok — provjeri da li postoje neknjiženi
        /// robni dokumenti (KNJIZENO IS NULL ili 0). Postavi od/do automatski na
        /// raspon tih dokumenata i prikaži korisniku koliko ih je.
        /// </summary>
        private void PostaviIntervalNeknizenih()
        {
            // Without a document type and a positive object code there is nothing to count, so the
            // label and the range stay as they were.
            if (_tipDoku <= 0 || _sifObj <= 0) return;
            try
            {
                string whereKnj = chkUkljuciKnjizene.Checked
                    ? "" : "AND (KNJIZENO IS NULL OR KNJIZENO=0)";

                // One row comes back even when nothing matches: COUNT gives 0 and ISNULL turns the
                // null MIN and MAX into 0. Example: unposted numbers 12, 15 and 40 give Ukupno 3,
                // BrOd 12 and BrDo 40, and the range fields become 12 and 40.
                var t = DatabaseManager.Instance.IzvrsiUpit($@"
SELECT COUNT(*) AS Ukupno,
    ISNULL(MIN(BRDOK),0) AS BrOd,
    ISNULL(MAX(BRDOK),0) AS BrDo
FROM dbo.RobaDokument
WHERE TIPOBJ=@tipObj AND SIFOBJ=@sifObj AND TIPDOK=@tipDok {whereKnj}",
                    P("@tipObj", _tipObj), P("@sifObj", _sifObj), P("@tipDok", _tipDoku));

                if (t.Rows.Count > 0)
                {
                    int ukupno = Convert.ToInt32(t.Rows[0]["Ukupno"]);
                    int brOd   = Convert.ToInt32(t.Rows[0]["BrOd"]);
                    int brDo   = Convert.ToInt32(t.Rows[0]["BrDo"]);
                    string label = chkUkljuciKnjizene.Checked ? "Svi" : "Neknjiženi";

                    if (ukupno == 0)
                        lblNeknjiz.Text = $"  ✔  Nema dokumenata  ·  TipObj={_tipObj}  SifObj={_sifObj}  TipDok={_tipDoku}";
                    else
                    {
                        lblNeknjiz.Text = $"  {label}: {ukupno} dok.  ·  Raspon: {brOd}–{brDo}";
                        // Postavi range automatski
                        if (brOd > 0) { numOdBroja.Value = Math.Max(numOdBroja.Minimum, brOd); numDoBroja.Value = Math.Min(numDoBroja.Maximum, brDo); }
                    }
                }
            }
            catch (Exception ex) { lblNeknjiz.Text = "  Greška: " + ex.Message; }
        }

        // ── Učitaj pregled ────────────────────────────────────────────────
        private void UcitajPregled()
        {
            // Uzmi trenutno odabrane vrijednosti iz ComboBox-a — ovo osigurava da
            // filter uvijek koristi ono što korisnik vidi, bez obzira na event timing
            var item = cmbTipDok.SelectedItem as DokItem;
            // The handlers also update these fields, but reading the combos again here makes the
            // query use exactly what is on screen; the object's TIP is read after the document
            // type, so it wins.
            if (item != null) { _tipDoku = item.Kod; _tipObj = item.TipObj; }

            var obj = cmbObjekat.SelectedItem as ObjItem;
            if (obj != null) { _tipObj = obj.TipObj; _sifObj = obj.Sifra; _nazivObjekta = obj.Naziv; }

            if (_tipDoku <= 0) { MessageBox.Show("Odaberite tip dokumenta!"); return; }

            // Provjeri da RobaDokument i RobaKartica tabele postoje
            try
            {
                var check = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME IN ('RobaDokument','RobaKartica')");
                // Counts the tables by name; fewer than two matches means at least one of the
                // goods tables is absent, and loading stops.
                if (Convert.ToInt32(check.Rows[0][0]) < 2)
                { lblInfo.Text = "  ⚠  Robne tabele ne postoje u ovoj bazi."; return; }
            }
            catch (Exception ex) { lblInfo.Text = "  ⚠  " + ex.Message; return; }

            // Provjeri kolone — koristi ISNULL i za one koje možda ne postoje
            _rkKolone = null; // force reload

            // Unless the checkbox is ticked, only documents whose KNJIZENO is null or 0 are
            // listed.
            string whereKnj = chkUkljuciKnjizene.Checked ? "" : "AND (rd.KNJIZENO IS NULL OR rd.KNJIZENO=0)";

            string iznos = RkKol("IZNOS");
            string porez = RkKol("POREZ");
            string ruc = RkKol("RUC");

            // When RobaDokument has no KNJIZENO column, the query selects a constant 0 and leaves
            // the column out of GROUP BY, since every column named there must exist.
            bool hasKnj = ImaRdKol("KNJIZENO");
            // The LEFT JOIN to RobaKartica with GROUP BY yields one row per document, with IZNOS,
            // POREZ and RUC summed over its card lines; a document without card lines still
            // appears, with zeros from ISNULL. Komitenti is joined only for the partner name,
            // which is blank when there is no match.
            string sql = $@"
SELECT rd.BRDOK,
    rd.DATUM,
    rd.TIPKOM,
    rd.KOMITID,
    ISNULL(km.NAZ1,'') AS NAZ1,
    ISNULL(rd.BRFAK,'') AS BRFAK,
    {iznos},
    {porez},
    {ruc},
    {(hasKnj ? "ISNULL(rd.KNJIZENO,0)" : "0")} AS KNJIZENO
FROM dbo.RobaDokument rd
LEFT JOIN dbo.RobaKartica rk
    ON rk.TIPOBJ=rd.TIPOBJ AND rk.SIFOBJ=rd.SIFOBJ
    AND rk.TIPDOK=rd.TIPDOK AND rk.BRDOK=rd.BRDOK
LEFT JOIN dbo.Komitenti km
    ON km.TIP=rd.TIPKOM AND km.SIFRA=rd.KOMITID
WHERE rd.TIPOBJ=@tipObj AND rd.SIFOBJ=@sifObj AND rd.TIPDOK=@tipDok
  AND rd.BRDOK BETWEEN @od AND @do
  {whereKnj}
GROUP BY rd.BRDOK,rd.DATUM,rd.TIPKOM,rd.KOMITID,km.NAZ1,rd.BRFAK
    {(hasKnj ? ",rd.KNJIZENO" : "")}
ORDER BY rd.BRDOK";

            try
            {
                // The range comes from the two number boxes, and BETWEEN includes both ends, so 12
                // to 40 also lists documents 12 and 40.
                var t = DatabaseManager.Instance.IzvrsiUpit(sql,
                    P("@tipObj", _tipObj), P("@sifObj", _sifObj), P("@tipDok", _tipDoku),
                    P("@od", (int)numOdBroja.Value), P("@do", (int)numDoBroja.Value));

                gridDokumenti.Rows.Clear();
                foreach (DataRow r in t.Rows)
                {
                    int ri = gridDokumenti.Rows.Add();
                    var row = gridDokumenti.Rows[ri];
                    // Sums are formatted as N2 text, so the grid holds display strings; the raw
                    // values stay reachable through the DataRow kept in Tag.
                    row.Cells["BRDOK"].Value = r["BRDOK"];
                    row.Cells["DATUM"].Value = r["DATUM"] == DBNull.Value ? "" : Convert.ToDateTime(r["DATUM"]).ToString("dd.MM.yyyy");
                    row.Cells["TIPKOM"].Value = r["TIPKOM"];
                    row.Cells["KOMITID"].Value = r["KOMITID"];
                    row.Cells["NAZ1"].Value = r["NAZ1"];
                    row.Cells["BRFAK"].Value = r["BRFAK"];
                    row.Cells["IZNOS"].Value = Convert.ToDecimal(r["IZNOS"]).ToString("N2");
                    row.Cells["POREZ"].Value = Convert.ToDecimal(r["POREZ"]).ToString("N2");
                    row.Cells["RUC"].Value = Convert.ToDecimal(r["RUC"]).ToString("N2");
                    int knjiz = Convert.ToInt32(r["KNJIZENO"]);
                    // Only a KNJIZENO value of exactly 1 counts as posted for the tick and the
                    // grey-green text.
                    row.Cells["KNJIZENO"].Value = knjiz == 1 ? "✔" : "";
                    if (knjiz == 1) row.DefaultCellStyle.ForeColor = Color.FromArgb(100, 130, 100);
                    row.Tag = r;
                    // Automatski izračunaj stavke za prvi doc
                    if (gridDokumenti.Rows.Count > 0)
                    {
                        gridDokumenti.Rows[0].Selected = true;
                        gridDokumenti.CurrentCell = gridDokumenti.Rows[0].Cells[0];
                        PrikaziStavkeSelDoka();
                    }
                }

                // The lower grid is emptied once the list is built, and lblInfo is overwritten
                // with the load summary, replacing any balance message from the preview.
                gridStavke.Rows.Clear();
                lblInfo.Text = $"  Pronađeno: {t.Rows.Count} dok.  ·  TipObj={_tipObj}  Obj={_sifObj} {_nazivObjekta}  " +
                               $"TipDok={_tipDoku}  Br: {numOdBroja.Value}–{numDoBroja.Value}  " +
                               $"(Klikni na red za preview GK stavki, pa ✔ Knjiži sve)";
            }
            catch (Exception ex) { lblInfo.Text = "  ⚠  Greška učitavanja: " + ex.Message; }
        }

        // ── Računaj stavke za dok (na dugme Knjiži) ──────────────────────
        private void IzracunajStavkeJednogDoka(DataRow r)
        {
            int brdok = Convert.ToInt32(r["BRDOK"]);
            // Starts from an empty list; the loop below is the only code in this method that adds
            // to it.
            _stavke.Clear();

            // Dohvati sračunate stavke iz procedure
            var stavkeIzProcedure = UzmiStavkeIzProcedure(brdok);
            MessageBox.Show("Redova: " + (stavkeIzProcedure?.Rows.Count ?? 0));

            // A null result, whether from an error or from an object type with no procedure,
            // leaves _stavke empty, and Knjizi counts that as a failed document.
            if (stavkeIzProcedure == null || stavkeIzProcedure.Rows.Count == 0)
                return;

            foreach (DataRow row in stavkeIzProcedure.Rows)
            {
                try
                {
                    // Unlike the preview, each optional column is first checked with Contains.
                    // KONTO has no check, so a result without it makes every row throw and be
                    // skipped, and a missing BROJDOK falls back to the document number.
                    var stavka = new GkStavka
                    {
                        Konto = row["KONTO"].ToString().Trim(),
                        OpisKonta = row.Table.Columns.Contains("OPIS") ? row["OPIS"].ToString() : "",
                        TipAnalitike = row.Table.Columns.Contains("TIPANAL") ? row["TIPANAL"].ToString() : "",
                        Analitika = row.Table.Columns.Contains("ANALITIKA") && row["ANALITIKA"] != DBNull.Value
                            ? Convert.ToInt32(row["ANALITIKA"]) : 0,
                        NazivAnalitike = row.Table.Columns.Contains("NAZIV") ? row["NAZIV"].ToString() : "",
                        Duguje = row.Table.Columns.Contains("DUGUJE") && row["DUGUJE"] != DBNull.Value
                            ? Convert.ToDouble(row["DUGUJE"]) : 0,
                        Potrazuje = row.Table.Columns.Contains("POTRAZUJE") && row["POTRAZUJE"] != DBNull.Value
                            ? Convert.ToDouble(row["POTRAZUJE"]) : 0,
                        BrDok = row.Table.Columns.Contains("BROJDOK") ? row["BROJDOK"].ToString() : brdok.ToString(),
                        Poziv = row.Table.Columns.Contains("OPISSTAVKE") ? row["OPISSTAVKE"].ToString() : "",
                        Datum = row.Table.Columns.Contains("DATUM") && row["DATUM"] != DBNull.Value
                            ? Convert.ToDateTime(row["DATUM"]) : DateTime.Now,
                        Valuta = DateTime.Now.AddDays(30)
                    };
                    // Lines whose two sides are both within 0.001 of zero are dropped, so a
                    // document whose lines are all zero ends with an empty list.
                    if (Math.Abs(stavka.Duguje) > 0.001 || Math.Abs(stavka.Potrazuje) > 0.001)
                        _stavke.Add(stavka);
                }
                catch { /* preskoči nevalidne redove */ }
            }
        }

        /// <summary>
        /// Poziva stored proceduru za dohvatanje stavki za knjiženje
        /// </summary>
        private DataTable UzmiStavkeIzProcedure(int brdok)
        {
            try
            {
                // The procedure depends on object type rather than document type; each call gets
                // the same number as from and to, so it covers just this document, and the kasa
                // and view-type arguments are passed as 0.
                if (_tipObj == "M" || _tipObj == "V") // Maloprodaja i Veleprodaja
                {
                    // Koristi DajProizvodeSumarnoSaDetaljima sa filtriranjem po brdok
                    var t = DatabaseManager.Instance.IzvrsiUpit(
                        "EXEC DajProizvodeSumarnoSaDetaljima " +
                        "@tipObj, @sifObj, @tipDok, @od, @do, @kasaID, @tipPregleda",
                        P("@tipObj", _tipObj),
                        P("@sifObj", _sifObj),
                        P("@tipDok", _tipDoku),
                        P("@od", brdok),
                        P("@do", brdok),
                        P("@kasaID", 0),
                        P("@tipPregleda", 0));
                    return t;
                }
                else if (_tipObj == "S") // Skladište / Materijal
                {
                    // Koristi DajMaterijalneDokumenteZaKnjizenje
                    var t = DatabaseManager.Instance.IzvrsiUpit(
                        "EXEC DajMaterijalneDokumenteZaKnjizenje " +
                        "@tipObj, @sifObj, @tipDok, @od, @do",
                        P("@tipObj", _tipObj),
                        P("@sifObj", _sifObj),
                        P("@tipDok", _tipDoku),
                        P("@od", brdok),
                        P("@do", brdok));
                    return t;
                }
                else if (_tipObj == "C") // Blagajna
                {
                    // Koristi DajKnjizenjaBlagajne
                    var t = DatabaseManager.Instance.IzvrsiUpit(
                        "EXEC DajKnjizenjaBlagajne " +
                        "@tipObj, @sifObj, @tipDok, @od, @do, @kasaID, @tipPregleda",
                        P("@tipObj", _tipObj),
                        P("@sifObj", _sifObj),
                        P("@tipDok", _tipDoku),
                        P("@od", brdok),
                        P("@do", brdok),
                        P("@kasaID", 0),
                        P("@tipPregleda", 0));
                    return t;
                }

                // Any other object type gets null, which the caller treats the same as no rows.
                return null; // Nema implementacije za ovaj tip
            }
            catch (Exception ex)
            {
                // A failing procedure shows a message box for that document and returns null, so
                // posting moves on to the next document.
                MessageBox.Show("Greška procedure: " + ex.Message);
                return null; // Nema rezultata
            }
        }

        // ── Knjiži ────────────────────────────────────────────────────────
        private void Knjizi()
        {
            // Returns without posting when UserAccess.Check("Create") is false.
            if (!UserAccess.Check("Create")) return;
            if (gridDokumenti.Rows.Count == 0)
            { MessageBox.Show("Nema dokumenata za knjiženje. Najprije klikni ⟳ Učitaj pregled."); return; }

            // The count covers all grid rows; every listed row is posted, including already posted
            // ones when the checkbox let them into the list.
            var rez = MessageBox.Show(
                $"Knjižiti {gridDokumenti.Rows.Count} dokumenta u Glavnu knjigu?",
                "Potvrda", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (rez != DialogResult.Yes) return;

            int uspjeh = 0, greska = 0;
            // Each document is handled on its own: a failure is counted and the loop moves on, and
            // documents posted earlier in the run stay posted.
            foreach (DataGridViewRow dr in gridDokumenti.Rows)
            {
                var r = dr.Tag as DataRow; if (r == null) continue;
                try
                {
                    _stavke.Clear();
                    IzracunajStavkeJednogDoka(r);
                    // A document that yields no lines counts as an error and writes nothing.
                    if (_stavke.Count == 0) { greska++; continue; }
                    int brdok = Convert.ToInt32(r["BRDOK"]);
                    // The document fields come from the grid row, but _tipObj, _sifObj and
                    // _tipDoku are the current ones, so the selection must not change between
                    // loading and posting.
                    DateTime datum = r["DATUM"] == DBNull.Value ? DateTime.Today : Convert.ToDateTime(r["DATUM"]);

                    // The new order number is one above the highest in OpisNaloga; with an empty
                    // table ISNULL gives 0, so the first order is 1.
                    int brnal = Convert.ToInt32(DatabaseManager.Instance.IzvrsiUpit("SELECT ISNULL(MAX(BRNAL),0)+1 FROM dbo.OpisNaloga").Rows[0][0]);
                    // Example: type 1, document 245 and object 3 give the description "Autom.
                    // 1-245 Obj:3".
                    string opis = $"Autom. {_tipDoku}-{brdok} Obj:{_sifObj}";
                    // The first insert also fills ODDOK and DODOK with empty strings; if it fails,
                    // the second form without those two columns is tried, and a failure there goes
                    // to the outer catch before any line is written.
                    try { DatabaseManager.Instance.IzvrsiNaredbu("INSERT INTO dbo.OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL,ODDOK,DODOK,SYNC)VALUES(@b,@d,@o,'ORD','','',0)",
                        P("@b", brnal), P("@d", datum), P("@o", opis)); }
                    catch { DatabaseManager.Instance.IzvrsiNaredbu("INSERT INTO dbo.OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL,SYNC)VALUES(@b,@d,@o,'ORD',0)",
                        P("@b", brnal), P("@d", datum), P("@o", opis)); }

                    // Line numbers start at 1 for each order, and account numbers are right-padded
                    // to 9 characters, the same width DodajS uses when looking up dbo.Konta.
                    int rbr = 0;
                    foreach (var s in _stavke)
                    {
                        rbr++;
                        try
                        {
                            DatabaseManager.Instance.IzvrsiNaredbu(
                                "INSERT INTO dbo.GlavnaKnjiga(brnal,rbr,datnal,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis)VALUES(@b,@r,@d,@k,@ta,@a,@du,@p,@bd,@o)",
                                P("@b", brnal), P("@r", rbr), P("@d", datum), P("@k", s.Konto.PadRight(9)),
                                P("@ta", s.TipAnalitike), P("@a", s.Analitika), P("@du", s.Duguje), P("@p", s.Potrazuje),
                                P("@bd", s.BrDok), P("@o", s.Poziv));
                        }
                        catch
                        {
                            // If any line fails, all lines and the header of this order are
                            // deleted before rethrowing, so the outer catch counts the document as
                            // failed without leaving a partial order behind.
                            DatabaseManager.Instance.IzvrsiNaredbu("DELETE FROM dbo.GlavnaKnjiga WHERE brnal=@b", P("@b", brnal));
                            DatabaseManager.Instance.IzvrsiNaredbu("DELETE FROM dbo.OpisNaloga WHERE BRNAL=@b", P("@b", brnal));
                            throw;
                        }
                    }
                    try { DatabaseManager.Instance.IzvrsiNaredbu("UPDATE dbo.RobaDokument SET KNJIZENO=1 WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@b",
                        P("@to", _tipObj), P("@so", _sifObj), P("@td", _tipDoku), P("@b", brdok)); }
                    catch
                    {
                        // A failed update undoes the order only when RobaDokument has a KNJIZENO
                        // column; without the column the error is ignored and the document still
                        // counts as posted.
                        if (ImaRdKol("KNJIZENO"))
                        {
                            DatabaseManager.Instance.IzvrsiNaredbu("DELETE FROM dbo.GlavnaKnjiga WHERE brnal=@b", P("@b", brnal));
                            DatabaseManager.Instance.IzvrsiNaredbu("DELETE FROM dbo.OpisNaloga WHERE BRNAL=@b", P("@b", brnal));
                            throw;
                        }
                    }

                    // The row is tinted green and ticked in place, without reloading the grid.
                    dr.DefaultCellStyle.BackColor = Color.FromArgb(230, 248, 230);
                    dr.Cells["KNJIZENO"].Value = "✔";
                    uspjeh++;
                }
                catch { greska++; }
            }
            lblInfo.Text = $"  ✔  Knjiženo: {uspjeh}  ·  Greške: {greska}";
            // The summary is shown in lblInfo and also written to the register log through
            // AppHelper.UpisRegLog.
            AppHelper.UpisRegLog($"Automatsko knjizenje {_tipDoku} obj {_sifObj}: {uspjeh} dok.");
        }

        private void DodajS(string konto, string ta, int sif, string naziv,
            double d, double p, string brDok, string poziv, DateTime datum, DateTime val)
        {
            // Blank accounts and "0" are skipped, so a setting code with no entry in _mapKonta,
            // for which GetKonto returns "", adds no line.
            if (string.IsNullOrWhiteSpace(konto) || konto == "0") return;
            // The description is looked up with the account padded to 9 characters; any lookup
            // error leaves it empty and the line is still added.
            string opis = ""; try { var t = DatabaseManager.Instance.IzvrsiUpit("SELECT ISNULL(opis,'') AS opis FROM dbo.Konta WHERE konto=@k", P("@k", konto.PadRight(9))); if (t.Rows.Count > 0) opis = t.Rows[0]["opis"].ToString(); } catch { }
            _stavke.Add(new GkStavka { Konto = konto, OpisKonta = opis, TipAnalitike = ta, Analitika = sif, NazivAnalitike = naziv, Duguje = d, Potrazuje = p, BrDok = brDok, Poziv = poziv, Datum = datum, Valuta = val });
        }

        /// <summary>
        /// Returns an empty string for a code missing from _mapKonta, and DodajS then adds no line
        /// for it.
        /// </summary>
        private string GetKonto(int sifra) => _mapKonta.ContainsKey(sifra) ? _mapKonta[sifra] : "";

        // ── Helpers ───────────────────────────────────────────────────────
        private DataGridView IzgradiGrid(int rh) => new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
            AllowUserToDeleteRows = false, AllowUserToResizeRows = false, MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowHeadersVisible = false,
            BorderStyle = BorderStyle.None, BackgroundColor = Color.White,
            GridColor = Color.FromArgb(230, 234, 240),
            ColumnHeadersHeight = 24,
            RowTemplate = { Height = rh },
            Font = new Font("Segoe UI", 8.5f),
            EnableHeadersVisualStyles = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            { BackColor = Color.FromArgb(24, 95, 165), ForeColor = Color.White, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), SelectionBackColor = Color.FromArgb(24, 95, 165) },
            DefaultCellStyle = new DataGridViewCellStyle
            { Font = new Font("Segoe UI", 8.5f), BackColor = Color.White, ForeColor = Color.FromArgb(30, 30, 30), SelectionBackColor = Color.FromArgb(214, 229, 248), SelectionForeColor = Color.FromArgb(30, 30, 30), Padding = new Padding(4, 0, 4, 0) },
            AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
            { BackColor = Color.FromArgb(246, 249, 253), SelectionBackColor = Color.FromArgb(214, 229, 248) }
        };

        private ToolStripButton TsBtn(ToolStrip ts, string t, Color bg, Color fg)
        {
            var b = new ToolStripButton(t) { BackColor = bg, ForeColor = fg, Padding = new Padding(8, 2, 8, 2), Margin = new Padding(2), DisplayStyle = ToolStripItemDisplayStyle.Text, Font = new Font("Segoe UI", 9f) };
            ts.Items.Add(b); return b;
        }

        /// <summary>
        /// FBtn adds the button straight to pnlFilter, so it works only after pnlFilter exists,
        /// which is why Izgradi creates the panel before calling IzgradiFilter.
        /// </summary>
        private Button FBtn(string t, Color bg, Color fg, int x, int y)
        {
            var b = new Button { Text = t, Location = new Point(x, y), AutoSize = true, Height = 26, BackColor = bg, ForeColor = fg, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5f) };
            b.FlatAppearance.BorderSize = 0;
            pnlFilter.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// A null value is replaced with DBNull.Value because ADO.NET treats a parameter whose
        /// Value is null as not supplied, not as SQL NULL.
        /// </summary>
        private static SqlParameter P(string n, object v) => new SqlParameter(n, v ?? DBNull.Value);

        /// <summary>
        /// ToString supplies the combo text, here the description; the handlers read Kod and
        /// TipObj.
        /// </summary>
        class DokItem { public int Kod; public string Opis, TipObj; public DokItem(int k, string o, string t) { Kod = k; Opis = o; TipObj = t; } public override string ToString() => Opis; }
        /// <summary>
        /// Shown in the combo as type and code joined by a slash, followed by the name; the
        /// handlers copy TipObj, Sifra and Naziv into the form's selection fields.
        /// </summary>
        class ObjItem { public string TipObj; public int Sifra; public string Naziv; public ObjItem(string t, int s, string n) { TipObj = t; Sifra = s; Naziv = n; } public override string ToString() => $"{TipObj}/{Sifra}  {Naziv}"; }
    }
}
