/*
 * Lets the user pick up to five page images or PDFs of one bank statement, sends them to the AI
 * client, and shows the prepared booking lines in a grid to review and edit before anything is
 * transferred. Results can also arrive from a phone through a local server on port 8080 and a
 * static inbox event; both paths meet in ObradiAiRezultatAsync. Three pieces of state tie the
 * steps together: _putanje holds the chosen files, _priprema holds the prepared statement whose
 * Stavke match grid rows by index, and _rucnoPromijenjeniRedovi marks hand-edited rows. On
 * transfer the grid edits are written back into _priprema, links are remembered, and Rezultat is
 * set before the form closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using NorneRia.AI;
using NorneRia.Helpers;
using NorneRia.Services;
namespace NorneRia.Forms
{
    public class FrmAiIzvod : Form
    {
        /// <summary>
        /// Holds the preparation from the last AI result. Its Stavke list lines up with grid rows
        /// by position because the grid is filled in the same order and rows can't be added,
        /// deleted or sorted.
        /// </summary>
        private AiIzvodPriprema _priprema;
        private TextBox txtFajl, txtBanka, txtRacunFirme, txtBrojIzvoda, txtKontoBanke;
        private DateTimePicker dtpDatum;
        private DataGridView grid;
        private Label lblStatus, lblSazetak;
        private Button btnProcitaj, btnPrenesi;
        private ProgressBar progress;
        private Button btnMobilni;
        private MobilniAiIzvodServer _mobilniServer;
        /// <summary>
        /// Set only by BtnPrenesi_Click just before closing with DialogResult.OK, so after any
        /// other way of closing it stays null.
        /// </summary>
        public AiIzvodPrenos Rezultat { get; private set; }

        // Više strana jednog izvoda.
        private readonly List<string> _putanje = new List<string>();
        /// <summary>
        /// Row indexes whose Konto, Tip or Analitika were changed by hand, by cell edit or by the
        /// F2/F3 lookups. The set is cleared for each new AI result and passed to ZapamtiVeze, so
        /// it only tells that call which rows the user corrected.
        /// </summary>
        private readonly HashSet<int> _rucnoPromijenjeniRedovi = new HashSet<int>();

        public FrmAiIzvod()
        {
            Text = "AI knjiženje izvoda — pregled prije prenosa u GK";
            Width = 1380;
            Height = 820;
            StartPosition = FormStartPosition.CenterParent;
            WindowState = FormWindowState.Maximized;
            Font = new Font("Segoe UI", 9.5F);
            BackColor = Color.FromArgb(245, 247, 250);
            // A failure to set the icon is swallowed so the form still opens.
            try { AppHelper.PostaviIkonu(this); } catch { }
            Izgradi();
            // Subscribes to a static event, so the FormClosed handler below must unsubscribe;
            // otherwise the static event would keep calling into a closed form.
            MobilniAiIzvodInbox.Primljeno += MobilniAiIzvodInbox_Primljeno;
            // The phone server starts once the form is first shown, and it is disposed on close,
            // which frees port 8080.
            Shown += (s, e) => PokreniMobilniApi();
            FormClosed += (s, e) => { MobilniAiIzvodInbox.Primljeno -= MobilniAiIzvodInbox_Primljeno; ZaustaviMobilniApi(); };
        }

        /// <summary>
        /// Builds the whole layout in code: a top panel with the inputs, a hint strip, the grid,
        /// and a bottom panel with the action buttons.
        /// </summary>
        private void Izgradi()
        {
            var top = new Panel { Dock = DockStyle.Top, Height = 145, BackColor = Color.White, Padding = new Padding(14) };
            top.Controls.Add(new Label { Text = "🤖  AI KNJIŽENJE IZVODA", AutoSize = true, Location = new Point(16, 13), Font = new Font("Segoe UI Semibold", 16F), ForeColor = Color.FromArgb(27, 67, 105) });
            var btn = Dugme("Odaberi PDF / slike", 16, 54, 155, Color.FromArgb(67, 87, 110)); btn.Click += BtnOdaberi_Click; top.Controls.Add(btn);
            btnProcitaj = Dugme("🤖 AI pročitaj izvod", 178, 54, 170, Color.FromArgb(20, 105, 175)); btnProcitaj.Enabled = false;
            // The async lambda awaits ProcitajAsync, which catches its own exceptions, so nothing
            // escapes into the click event.
            btnProcitaj.Click += async (s, e) => await ProcitajAsync();
            // Local helper for the small caption labels on y 91, placed just above the inputs on y
            // 109.
            Label L(string t, int x) { return new Label { Text = t, Location = new Point(x, 91), AutoSize = true, ForeColor = Color.DimGray, Font = new Font("Segoe UI", 8.5F) }; }
            top.Controls.Add(btnProcitaj);
            txtFajl = new TextBox { Location = new Point(360, 57), Width = 520, ReadOnly = true, BackColor = Color.White }; top.Controls.Add(txtFajl);
            progress = new ProgressBar { Location = new Point(895, 58), Width = 220, Height = 20, Style = ProgressBarStyle.Marquee, Visible = false }; top.Controls.Add(progress);
            btnMobilni = Dugme("📱 Mobilni", 1125, 54, 120, Color.FromArgb(30, 120, 95)); btnMobilni.Click += BtnMobilni_Click; top.Controls.Add(btnMobilni);
            top.Controls.Add(L("Banka", 16)); top.Controls.Add(L("Račun firme", 190)); top.Controls.Add(L("Br. izvoda", 415)); top.Controls.Add(L("Datum", 535)); top.Controls.Add(L("Konto banke", 670));
            // Bank and company account are read-only and come only from the AI preparation;
            // statement number, date and bank konto stay editable and are read back on transfer.
            txtBanka = new TextBox { Location = new Point(16, 109), Width = 160, ReadOnly = true, BackColor = Color.FromArgb(247, 249, 252) };
            txtRacunFirme = new TextBox { Location = new Point(190, 109), Width = 210, ReadOnly = true, BackColor = Color.FromArgb(247, 249, 252) };
            txtBrojIzvoda = new TextBox { Location = new Point(415, 109), Width = 105 };
            dtpDatum = new DateTimePicker { Location = new Point(535, 109), Width = 120, Format = DateTimePickerFormat.Short };
            txtKontoBanke = new TextBox { Location = new Point(670, 109), Width = 115, Font = new Font("Consolas", 10F, FontStyle.Bold) };
            var btnKonto = Dugme("F2 Konto", 792, 107, 92, Color.FromArgb(80, 100, 135)); btnKonto.Click += (s, e) => IzaberiKontoBanke();
            top.Controls.AddRange(new Control[] { txtBanka, txtRacunFirme, txtBrojIzvoda, dtpDatum, txtKontoBanke, btnKonto });
            lblStatus = new Label { Location = new Point(900, 103), Width = 430, Height = 30, ForeColor = Color.FromArgb(50, 70, 90), TextAlign = ContentAlignment.MiddleLeft }; top.Controls.Add(lblStatus);

            var soft = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = Color.FromArgb(232, 240, 250), Padding = new Padding(12, 9, 8, 4) };
            lblSazetak = new Label { Dock = DockStyle.Fill, Text = "AI ništa ne knjiži direktno. Prvo pregledajte prijedloge, zatim ih prenesite u GRID nalog.", ForeColor = Color.FromArgb(45, 77, 112), Font = new Font("Segoe UI Semibold", 9F) };
            soft.Controls.Add(lblSazetak);

            grid = new DataGridView
            {
                Dock = DockStyle.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, RowHeadersVisible = false,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None, EnableHeadersVisualStyles = false,
                ColumnHeadersHeight = 34, RowTemplate = { Height = 28 }
            };
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(38, 62, 88), ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 9F) };
            grid.DefaultCellStyle = new DataGridViewCellStyle { Font = grid.Font, SelectionBackColor = Color.FromArgb(218, 233, 250), SelectionForeColor = Color.FromArgb(20, 45, 75) };
            DodajKolone();
            // Only edits in Konto, Tip or Analitika mark a row as changed by hand, since the other
            // columns are read-only. The summary is refreshed after any edit.
            grid.CellEndEdit += (s, e) => { if (e.RowIndex >= 0 && e.ColumnIndex >= 0) { string k = grid.Columns[e.ColumnIndex].Name; if (k == "Konto" || k == "Tip" || k == "Analitika") _rucnoPromijenjeniRedovi.Add(e.RowIndex); } OsvjeziSazetak(); };
            grid.KeyDown += Grid_KeyDown;

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White, Padding = new Padding(14, 10, 14, 8) };
            var cancel = Dugme("Odustani", 14, 13, 110, Color.FromArgb(90, 90, 90)); cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            btnPrenesi = Dugme("Prenesi u GRID nalog", 135, 13, 180, Color.FromArgb(19, 122, 73)); btnPrenesi.Enabled = false; btnPrenesi.Click += BtnPrenesi_Click;
            Label hint = new Label { Text = "F2 = konto / obična veza (-/0)   •   F3 = komitent K   •   prvi izbor se pamti po žiro računu.", AutoSize = true, Location = new Point(340, 22), ForeColor = Color.Gray };
            bottom.Controls.AddRange(new Control[] { cancel, btnPrenesi, hint });
            // WinForms docks later-added controls first, so this order puts top at the very top,
            // soft under it, bottom at the foot, and lets grid fill the rest.
            Controls.Add(grid); Controls.Add(bottom); Controls.Add(soft); Controls.Add(top);
        }

        /// <summary>
        /// Column Name values are used as keys by every other method (Cells["Konto"] and so on), so
        /// renaming one breaks the fill, the summary and the transfer.
        /// </summary>
        private void DodajKolone()
        {
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Datum", HeaderText = "Datum", Width = 90, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Vrsta", HeaderText = "Vrsta", Width = 80, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Opis", HeaderText = "Opis sa izvoda", Width = 360, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Racun", HeaderText = "Račun", Width = 190, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Konto", HeaderText = "Konto", Width = 95 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Tip", HeaderText = "Tip", Width = 55 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Analitika", HeaderText = "Analitika", Width = 85 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "NazivAnal", HeaderText = "Naziv analitike", Width = 220, ReadOnly = true });
            var duguje = new DataGridViewTextBoxColumn { Name = "Duguje", HeaderText = "Duguje", Width = 110, ReadOnly = true, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight }   };
            var potrazuje = new DataGridViewTextBoxColumn { Name = "Potrazuje", HeaderText = "Potražuje", Width = 110, ReadOnly = true, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight }   };
            // Both amount columns share the N2 display format, two decimals with thousands
            // separators.
            duguje.DefaultCellStyle.Format = potrazuje.DefaultCellStyle.Format = "N2";
            grid.Columns.Add(duguje); grid.Columns.Add(potrazuje);
            // Sorting is turned off so row indexes keep matching _priprema.Stavke and the manually
            // changed set.
            foreach (DataGridViewColumn c in grid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
        }
        /// <summary>
        /// Makes a flat, borderless, 30-pixel-high button with white text on the given colour.
        /// </summary>
        private Button Dugme(string t, int x, int y, int w, Color bg) { return new Button { Text = t, Location = new Point(x, y), Width = w, Height = 30, BackColor = bg, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 } }; }

        /// <summary>
        /// Replaces the page list with the new selection, optimised and name-sorted, and enables AI
        /// reading when at least one file remains.
        /// </summary>
        private void BtnOdaberi_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog
            {
                Title = "Odaberi strane izvoda banke",
                Multiselect = true,
                Filter = "Slike i PDF (*.jpg;*.jpeg;*.png;*.webp;*.pdf)|*.jpg;*.jpeg;*.png;*.webp;*.pdf|Svi fajlovi (*.*)|*.*"
            })
            {
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                // More than five files are refused before _putanje is cleared, so the previous
                // selection stays usable.
                if (ofd.FileNames.Length > 5) { MessageBox.Show("Najviše " + 5 + " strana po izvodu."); return; }
                _putanje.Clear();
                // Pages are ordered by full path, ordinal and case-insensitive, so "str10.jpg"
                // comes before "str2.jpg".
                var sortirano = ofd.FileNames.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
                // From here on the list returned by SlikaOptimizacija, not the raw selection, is
                // what gets shown and sent to the AI.
                _putanje.AddRange(SlikaOptimizacija.OptimizirajListu(sortirano));
                // One file shows just its name; several show a count and the names, e.g. "2
                // strana: a.jpg, b.jpg".
                txtFajl.Text = _putanje.Count == 1 ? Path.GetFileName(_putanje[0]) : _putanje.Count + " strana: " + string.Join(", ", _putanje.Select(Path.GetFileName));
                btnProcitaj.Enabled = _putanje.Count > 0;
                lblStatus.Text = "Spremno za AI čitanje.";
            }
        }

        /// <summary>
        /// Runs the AI read for the chosen pages and hands the result to the shared processing
        /// path, reporting any exception in a message box.
        /// </summary>
        private async Task ProcitajAsync()
        {
            if (_putanje.Count == 0) return;
            try
            {
                // Both buttons are disabled while the grid is empty and the read runs, so a second
                // read or a transfer can't start meanwhile.
                btnProcitaj.Enabled = false; btnPrenesi.Enabled = false; progress.Visible = true;
                lblStatus.Text = "AI čita izvod… 10–60 sekundi, zavisno od broja strana.";
                // DoEvents lets the cleared grid and the marquee bar paint before the long await.
                grid.Rows.Clear(); Application.DoEvents();
                var ai = await AiClient.ProcitajIzvod(_putanje);
                await ObradiAiRezultatAsync(ai);
            }
            catch (Exception ex) { MessageBox.Show("Greška AI obrade:\n" + ex.Message, "AI izvod", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally
            {
                progress.Visible = false;
                // Only the read button is restored here. The transfer button is enabled again only
                // by ObradiAiRezultatAsync when rows were filled.
                btnProcitaj.Enabled = _putanje.Count > 0;
            }
        }

        // Zajednički pipeline za ručnu slike i slike/PDF primljene sa mobitela.
        private async Task ObradiAiRezultatAsync(AiIzvodRezultat ai)
        {
            // A null or failed AI result leaves _priprema and the manual-change set as they were
            // and only reports the problem.
            if (ai == null || !ai.Uspjeh)
            {
                MessageBox.Show(ai == null ? "AI nije vratio rezultat." : ai.Poruka, "AI izvod", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                lblStatus.Text = "AI obrada nije uspjela.";
                return;
            }
            // Cleared before the new preparation because the old indexes refer to the previous
            // statement's rows.
            _rucnoPromijenjeniRedovi.Clear();
            _priprema = await AiIzvodService.PripremiAsync(ai);
            // On failure _priprema keeps the failed object, so BtnPrenesi_Click returns at once
            // until a later read succeeds.
            if (!_priprema.Uspjesno) { MessageBox.Show(_priprema.Poruka, "AI izvod", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            txtBanka.Text = _priprema.Banka ?? "";
            txtRacunFirme.Text = _priprema.RacunFirme ?? "";
            txtBrojIzvoda.Text = _priprema.BrojIzvoda ?? "";
            dtpDatum.Value = _priprema.DatumIzvoda;
            txtKontoBanke.Text = _priprema.PrijedlogKontaBanke ?? "";
            // With no suggested bank konto but a known company account, the user is asked to pick
            // one. That pick reaches the service only through ZapamtiVeze at transfer.
            if (string.IsNullOrWhiteSpace(txtKontoBanke.Text) && !string.IsNullOrWhiteSpace(_priprema.RacunFirme))
            {
                MessageBox.Show("Žiro račun firme " + _priprema.RacunFirme + " još nije povezan s kontom banke.\n\nOdaberite konto samo prvi put; sljedeći izvod će ga prepoznati automatski.",
                    "AI izvod • konto banke", MessageBoxButtons.OK, MessageBoxIcon.Information);
                IzaberiKontoBanke();
            }
            grid.Rows.Clear();
            foreach (var p in _priprema.Stavke)
            {
                int r = grid.Rows.Add(); var row = grid.Rows[r];
                row.Cells["Datum"].Value = p.Datum.ToString("dd.MM.yyyy"); row.Cells["Vrsta"].Value = p.TipTransakcije;
                row.Cells["Opis"].Value = p.Opis; row.Cells["Racun"].Value = p.Racun; row.Cells["Konto"].Value = p.Konto;
                row.Cells["Tip"].Value = p.TipAnalitike; row.Cells["Analitika"].Value = p.Analitika; row.Cells["NazivAnal"].Value = p.NazivAnalitike;
                row.Cells["Duguje"].Value = p.Duguje; row.Cells["Potrazuje"].Value = p.Potrazuje;
                // A missing konto or one not found by KontoPostoji colours the row orange.
                // Otherwise a row whose analytic type isn't "-" but whose Analitika is 0 turns
                // pink. The konto check wins when both apply.
                if (string.IsNullOrWhiteSpace(p.Konto) || !AiIzvodService.KontoPostoji(p.Konto)) row.DefaultCellStyle.BackColor = Color.FromArgb(255, 240, 220);
                else if (p.TipAnalitike != "-" && p.Analitika == 0) row.DefaultCellStyle.BackColor = Color.FromArgb(255, 235, 240);
            }
            // Transfer is possible only when the preparation produced at least one line.
            btnPrenesi.Enabled = grid.Rows.Count > 0;
            lblStatus.Text = "✔ AI pročitao " + grid.Rows.Count + " transakcija. Provjerite prijedloge.";
            OsvjeziSazetak();
        }

        /// <summary>
        /// Returns early when the server already runs. A stopped instance is disposed before a new
        /// one is made so the port is released. Failures are shown in the status label and are not
        /// thrown.
        /// </summary>
        private void PokreniMobilniApi()
        {
            try
            {
                if (_mobilniServer != null && _mobilniServer.Pokrenut) return;
                if (_mobilniServer != null) _mobilniServer.Dispose();
                _mobilniServer = new MobilniAiIzvodServer();
                // The start call reports success as a bool; on false the server's ZadnjaGreska
                // explains why.
                if (_mobilniServer.PokreniSaAutomatskimPodesavanjem(8080))
                    lblStatus.Text = "📱 Mobilni AI izvod: " + _mobilniServer.DajAdresuZaTelefon();
                else
                    lblStatus.Text = "⚠ Mobilni AI nije aktivan: " + _mobilniServer.ZadnjaGreska;
            }
            catch (Exception ex)
            {
                lblStatus.Text = "⚠ Mobilni AI: " + ex.Message;
            }
        }

        /// <summary>
        /// Called from FormClosed, so dispose errors are ignored. The field is nulled so a later
        /// start builds a fresh server.
        /// </summary>
        private void ZaustaviMobilniApi()
        {
            try { if (_mobilniServer != null) _mobilniServer.Dispose(); } catch { }
            _mobilniServer = null;
        }

        /// <summary>
        /// A result waiting in the inbox takes priority. Otherwise the server is started if needed
        /// and its phone address is shown with the /api/status and POST /api/dokument endpoints.
        /// </summary>
        private async void BtnMobilni_Click(object sender, EventArgs e)
        {
            if (MobilniAiIzvodInbox.ImaNaCekanju)
            {
                await PreuzmiMobilniAsync();
                return;
            }
            if (_mobilniServer == null || !_mobilniServer.Pokrenut) PokreniMobilniApi();
            if (_mobilniServer != null && _mobilniServer.Pokrenut)
            {
                string url = _mobilniServer.DajAdresuZaTelefon();
                MessageBox.Show("Mobilni AI prijem izvoda je aktivan.\n\nAdresa: " + url +
                    "\nStatus: " + url + "/api/status\nSlanje: POST " + url + "/api/dokument" +
                    "\n\nTelefon i računar moraju biti na istoj mreži. Kad zatvorite AI izvod, port 8080 se oslobađa.",
                    "Glavna knjiga • Mobilni AI", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("Mobilni API nije pokrenut.\n\n" + (_mobilniServer == null ? "" : _mobilniServer.ZadnjaGreska),
                    "Glavna knjiga • Mobilni AI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// The inbox event may be raised off the UI thread. BeginInvoke moves processing onto it
        /// because PreuzmiMobilniAsync touches controls.
        /// </summary>
        private async void MobilniAiIzvodInbox_Primljeno(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(async () => await PreuzmiMobilniAsync()));
                return;
            }
            await PreuzmiMobilniAsync();
        }

        private async Task PreuzmiMobilniAsync()
        {
            // A null return means nothing is waiting, and the method leaves the UI untouched.
            var rezultat = MobilniAiIzvodInbox.Preuzmi();
            if (rezultat == null) return;
            try
            {
                progress.Visible = true;
                lblStatus.Text = "📱 Mobilni izvod primljen — priprema knjiženja…";
                await ObradiAiRezultatAsync(rezultat);
                // The result arrived without any action in this window, so the form is brought to
                // the front for review.
                Activate();
            }
            catch (Exception ex) { MessageBox.Show("Greška AI obrade:\n" + ex.Message, "AI izvod", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { progress.Visible = false; }
        }

        /// <summary>
        /// Recounts rows, missing kontos, missing analytics and D/P totals from the current cell
        /// values. For example, rows D 100 and P 40 with one empty konto give "Transakcija: 2 • D:
        /// 100.00 P: 40.00 • Bez konta: 1".
        /// </summary>
        private void OsvjeziSazetak()
        {
            int n = grid.Rows.Count, bezKonta = 0, bezAnal = 0; decimal d = 0, p = 0;
            foreach (DataGridViewRow r in grid.Rows)
            {
                // Convert.ToString returns an empty string for a null cell, so Trim is fine on
                // empty cells.
                string k = Convert.ToString(r.Cells["Konto"].Value).Trim();
                string tip = Convert.ToString(r.Cells["Tip"].Value).Trim();
                int a = 0; int.TryParse(Convert.ToString(r.Cells["Analitika"].Value), out a);
                if (string.IsNullOrWhiteSpace(k)) bezKonta++;
                // An empty Tip or "-" means no analytics is needed. A Tip with a non-numeric or
                // zero Analitika counts as missing.
                if (!string.IsNullOrWhiteSpace(tip) && tip != "-" && a == 0) bezAnal++;
                d += Dec(r.Cells["Duguje"].Value); p += Dec(r.Cells["Potrazuje"].Value);
            }
            lblSazetak.Text = string.Format("Transakcija: {0}   •   D: {1:N2}   P: {2:N2}{3}{4}", n, d, p, bezKonta > 0 ? "   •   Bez konta: " + bezKonta : "", bezAnal > 0 ? "   •   Bez analitike: " + bezAnal : "");
        }

        /// <summary>
        /// F2 picks the row's konto and F3 its analytic partner. Both mark the row as changed by
        /// hand only when a lookup row is confirmed.
        /// </summary>
        private void Grid_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F2)
            {
                // F2 would otherwise start editing the current cell in the grid; suppressing it
                // leaves only the lookup.
                e.SuppressKeyPress = true;
                if (grid.CurrentRow == null) return;
                using (FrmLookup f = FrmLookup.ZaKonto(""))
                    if (f.ShowDialog(this) == DialogResult.OK && f.OdabraniRed != null)
                    {
                        grid.CurrentRow.Cells["Konto"].Value = Convert.ToString(f.OdabraniRed["Konto"]).Trim();
                        _rucnoPromijenjeniRedovi.Add(grid.CurrentRow.Index);
                    }
            }
            else if (e.KeyCode == Keys.F3)
            {
                e.SuppressKeyPress = true;
                if (grid.CurrentRow == null) return;
                string tip = Convert.ToString(grid.CurrentRow.Cells["Tip"].Value).Trim();
                // An empty or "-" type is set to "K" before the lookup opens, and it stays "K"
                // even if the lookup is cancelled.
                if (string.IsNullOrWhiteSpace(tip) || tip == "-") { tip = "K"; grid.CurrentRow.Cells["Tip"].Value = "K"; }
                using (FrmLookup f = FrmLookup.ZaKomitenta(tip, ""))
                    if (f.ShowDialog(this) == DialogResult.OK && f.OdabraniRed != null)
                    {
                        grid.CurrentRow.Cells["Analitika"].Value = f.OdabraniRed["SIFRA"];
                        // The name comes from a "Naziv" column, otherwise from "NAZ1", otherwise
                        // it is empty, because the lookup tables name this column differently.
                        grid.CurrentRow.Cells["NazivAnal"].Value = f.OdabraniRed.Table.Columns.Contains("Naziv") ? f.OdabraniRed["Naziv"] : (f.OdabraniRed.Table.Columns.Contains("NAZ1") ? f.OdabraniRed["NAZ1"] : "");
                        _rucnoPromijenjeniRedovi.Add(grid.CurrentRow.Index);
                    }
            }
        }

        /// <summary>
        /// Only fills the text box. Whether the konto exists is checked in BtnPrenesi_Click.
        /// </summary>
        private void IzaberiKontoBanke()
        {
            using (FrmLookup f = FrmLookup.ZaKonto(""))
                if (f.ShowDialog(this) == DialogResult.OK && f.OdabraniRed != null) txtKontoBanke.Text = Convert.ToString(f.OdabraniRed["Konto"]).Trim();
        }

        /// <summary>
        /// Validates the bank konto, copies grid edits and header fields into _priprema, tries to
        /// remember account links, then builds Rezultat and closes with OK.
        /// </summary>
        private void BtnPrenesi_Click(object sender, EventArgs e)
        {
            if (_priprema == null || !_priprema.Uspjesno) return;
            string konto = txtKontoBanke.Text.Trim();
            // The bank konto is the contra entry to the sum of all transactions, so the transfer
            // can't go on without it.
            if (string.IsNullOrWhiteSpace(konto)) { MessageBox.Show("Unesite konto banke. To je protustavka zbiru transakcija.", "AI izvod", MessageBoxButtons.OK, MessageBoxIcon.Warning); txtKontoBanke.Focus(); return; }
            if (!AiIzvodService.KontoPostoji(konto)) { MessageBox.Show("Konto banke '" + konto + "' ne postoji u kontnom planu.", "AI izvod", MessageBoxButtons.OK, MessageBoxIcon.Warning); txtKontoBanke.Focus(); return; }

            // Copies by position and stops at the shorter of grid and Stavke. An empty Tip becomes
            // "-" and a non-numeric Analitika becomes 0. Amounts are not copied because those
            // columns are read-only.
            for (int i = 0; i < grid.Rows.Count && i < _priprema.Stavke.Count; i++)
            {
                var r = grid.Rows[i]; var p = _priprema.Stavke[i];
                p.Konto = Convert.ToString(r.Cells["Konto"].Value).Trim();
                p.TipAnalitike = Convert.ToString(r.Cells["Tip"].Value).Trim(); if (string.IsNullOrWhiteSpace(p.TipAnalitike)) p.TipAnalitike = "-";
                int an = 0; int.TryParse(Convert.ToString(r.Cells["Analitika"].Value), out an); p.Analitika = an;
                p.NazivAnalitike = Convert.ToString(r.Cells["NazivAnal"].Value);
            }
            _priprema.BrojIzvoda = txtBrojIzvoda.Text.Trim();
            _priprema.DatumIzvoda = dtpDatum.Value.Date;
            // A failure here only shows a warning; the transfer still goes ahead.
            try { AiIzvodService.ZapamtiVeze(_priprema, konto, _rucnoPromijenjeniRedovi); }
            catch (Exception ex)
            {
                MessageBox.Show("Izvod se može prenijeti, ali AI nije uspio zapamtiti veze žiro računa:\n\n" + ex.Message, "AI izvod • učenje", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Callers read Rezultat after the dialog returns OK; it is built from the edited
            // preparation and the checked bank konto.
            Rezultat = AiIzvodService.NapraviPrenos(_priprema, konto);
            DialogResult = DialogResult.OK; Close();
        }

        /// <summary>
        /// Turns a cell value into a decimal, using the current culture. Null, DBNull and text that
        /// can't be parsed all count as 0, so one bad cell doesn't break the totals.
        /// </summary>
        private static decimal Dec(object v)
        {
            if (v == null || v == DBNull.Value) return 0;
            decimal d; return decimal.TryParse(Convert.ToString(v), out d) ? d : 0;
        }
    }
}
