/*
 * Two Windows Forms screens for fixed assets, with every control built in code by
 * InicijalizirajFormu, which each constructor calls. RevalorizacijaForm lists active assets and
 * takes a date and a coefficient. It previews the new purchase value and the difference from the
 * stored row, then posts a revaluation through OsnovnaSredstvaDAL.KnjiziRevalorizaciju, either for
 * one selected asset or for every active asset in turn. KarticaSredstvaForm loads an asset's card
 * rows from KarticaSredstva into a read-only grid with a summary line. It can also write the same
 * data as an HTML page to the temp folder and open it for printing. Both forms read
 * NabavnaVrijednost and IspravkaVrijednosti from a fresh DobaviSredstvoPoID row whenever they
 * compute or post.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using OsnovnaSredstva.Models;
using OsnovnaSredstva.Database;
using OsnovnaSredstva.Helpers;

namespace OsnovnaSredstva.Forms
{
    /// <summary>
    /// RevalorizacijaForm — knjiženje revalorizacije osnovnih sredstava
    /// </summary>
    public class RevalorizacijaForm : Form
    {
        /// <summary>
        /// These fields are assigned only inside InicijalizirajFormu, and null! silences the
        /// nullable warning until then; the event handlers read them, so the form must be built
        /// before any handler can run.
        /// </summary>
        private ComboBox cmbSredstvo = null!;
        private DateTimePicker dtpDatum = null!;
        private NumericUpDown numKoeficijent = null!;
        private Label lblNabavna = null!, lblIspravka = null!;
        private Label lblSadašnja = null!, lblNovaVr = null!, lblRazlika = null!;
        private TextBox txtNapomena = null!, txtBrTemeljnice = null!;

        /// <summary>
        /// A single DAL instance serves the asset list, every preview lookup and every posting made
        /// from this form.
        /// </summary>
        private readonly OsnovnaSredstvaDAL _dal = new OsnovnaSredstvaDAL();

        public RevalorizacijaForm()
        {
            InicijalizirajFormu();
            HelpService.Attach(this, "revalorizacija.html");
        }

        private void InicijalizirajFormu()
        {
            Text = "🔄  Knjiženje revalorizacije";
            Size = new Size(700, 570);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9);

            var pnlHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = 50,
                BackColor = Color.FromArgb(30, 64, 115)
            };
            new Label
            {
                Text = "  🔄  Knjiženje revalorizacije OS",
                ForeColor = Color.White,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            }.Also(l => pnlHeader.Controls.Add(l));

            var c = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(16)
            };
            // y is a running vertical cursor: each block places its controls at y and then
            // advances it by a fixed step, so inserting a row means shifting every later block.
            int y = 15;

            // Sredstvo
            c.Controls.Add(L("Sredstvo:", 10, y));
            cmbSredstvo = new ComboBox
            {
                Location = new Point(180, y),
                Width = 420,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // The placeholder at index 0 is a plain string, not a ComboBoxItem, so the "is
            // ComboBoxItem" checks in IzracunajPrikaz and BtnKnjiziJedno_Click reject it.
            cmbSredstvo.Items.Add("-- Odaberite sredstvo --");
            // Only rows fetched with StatusSredstva.Aktivno are offered here; each item keeps the
            // numeric ID and shows "InvBroj - Naziv".
            var sredstva = _dal.DobaviSvaSredstva("", StatusSredstva.Aktivno);
            foreach (System.Data.DataRow row in sredstva.Rows)
                cmbSredstvo.Items.Add(new ComboBoxItem(
                    Convert.ToInt32(row["ID"]),
                    $"{row["InvBroj"]} - {row["Naziv"]}"));
            // The placeholder is selected before the handler is subscribed, so opening the form
            // computes no preview and the value labels keep their "0,00 KM" text.
            cmbSredstvo.SelectedIndex = 0;
            cmbSredstvo.SelectedIndexChanged += (s, e) => IzracunajPrikaz();
            c.Controls.Add(cmbSredstvo);
            y += 35;

            // Datum
            c.Controls.Add(L("Datum revalorizacije:", 10, y));
            dtpDatum = new DateTimePicker
            {
                Location = new Point(180, y),
                Width = 140,
                Format = DateTimePickerFormat.Short
            };
            c.Controls.Add(dtpDatum);
            y += 35;

            // Koeficijent
            c.Controls.Add(L("Koeficijent:", 10, y));
            // The coefficient multiplies the purchase value: 1.0000 leaves it unchanged, and the
            // control limits it to 0.0001–100 with four decimals.
            numKoeficijent = new NumericUpDown
            {
                Location = new Point(180, y),
                Width = 100,
                DecimalPlaces = 4,
                Minimum = 0.0001M,
                Maximum = 100,
                Value = 1.0M,
                Increment = 0.01M
            };
            // Every change of the coefficient re-runs IzracunajPrikaz, which queries the asset row
            // again rather than caching it.
            numKoeficijent.ValueChanged += (s, e) => IzracunajPrikaz();
            c.Controls.Add(numKoeficijent);
            c.Controls.Add(new Label
            {
                Text = "(1.05 = +5%,  0.95 = -5%)",
                Location = new Point(290, y + 4),
                AutoSize = true,
                ForeColor = Color.Gray
            });
            y += 40;

            // Preračun panel
            var pnlPreracun = new Panel
            {
                Location = new Point(10, y),
                Size = new Size(610, 155),
                BackColor = Color.FromArgb(248, 250, 255),
                BorderStyle = BorderStyle.FixedSingle
            };
            pnlPreracun.Controls.Add(new Label
            {
                Text = "Preračun vrijednosti:",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(10, 8),
                AutoSize = true
            });
            // DodajVrRed writes each new value label into the field passed by ref; the numbers are
            // vertical offsets inside pnlPreracun, and the two result rows are bold.
            DodajVrRed(pnlPreracun, "Nabavna vrijednost (stara):", ref lblNabavna, 0, 30);
            DodajVrRed(pnlPreracun, "Ispravka vrijednosti (stara):", ref lblIspravka, 0, 50);
            DodajVrRed(pnlPreracun, "Sadašnja vrijednost (stara):", ref lblSadašnja, 0, 70);
            DodajVrRed(pnlPreracun, "Nova nabavna vrijednost:", ref lblNovaVr, 0, 100, bold: true);
            DodajVrRed(pnlPreracun, "Razlika (revalorizacijska rezerva):", ref lblRazlika, 0, 122, bold: true);
            c.Controls.Add(pnlPreracun);
            y += 168;

            // Temeljnica
            c.Controls.Add(L("Broj temeljnice:", 10, y));
            // The default journal number is "REV-" followed by the current date in yyyyMMdd form;
            // the user may edit it before posting.
            txtBrTemeljnice = new TextBox
            {
                Location = new Point(180, y),
                Width = 180,
                Text = $"REV-{DateTime.Now:yyyyMMdd}"
            };
            c.Controls.Add(txtBrTemeljnice);
            y += 32;

            c.Controls.Add(L("Napomena:", 10, y));
            txtNapomena = new TextBox
            {
                Location = new Point(180, y),
                Width = 430,
                Height = 54,
                Multiline = true
            };
            c.Controls.Add(txtNapomena);
            y += 68;

            var btnKnj = Btn("💾  Proknjizi", Color.FromArgb(39, 174, 96), 180, y, 145);
            btnKnj.Click += BtnKnjiziJedno_Click;
            c.Controls.Add(btnKnj);

            // The bulk action reuses this form's single date, coefficient, note and journal number
            // for every asset it posts.
            var btnSvaKnj = Btn("📚  Revalorizuj sva aktivna", Color.FromArgb(155, 89, 182), 335, y, 200);
            btnSvaKnj.Click += BtnKnjiziSva_Click;
            c.Controls.Add(btnSvaKnj);

            // WinForms docks controls in reverse collection order, so pnlHeader (added last) takes
            // the top first and c then fills the rest; swapping the order would let c cover the
            // header.
            Controls.AddRange(new Control[] { c, pnlHeader });
        }

        /// <summary>
        /// Adds one caption/value pair: the caption goes at x+10 and the value label at a fixed x
        /// of 290, so all values line up in a column. Through the ref parameter, the new label
        /// becomes the caller's field, such as lblNabavna. Bold rows get a bold font and dark blue
        /// text.
        /// </summary>
        private void DodajVrRed(Panel p, string naziv, ref Label lbl, int x, int y, bool bold = false)
        {
            p.Controls.Add(new Label { Text = naziv, Location = new Point(x + 10, y), AutoSize = true });
            lbl = new Label
            {
                Text = "0,00 KM",
                Location = new Point(290, y),
                AutoSize = true,
                Font = bold ? new Font("Segoe UI", 9, FontStyle.Bold)
                            : new Font("Segoe UI", 9),
                ForeColor = bold ? Color.FromArgb(30, 64, 115) : Color.Black
            };
            p.Controls.Add(lbl);
        }

        /// <summary>
        /// Recomputes the preview from the database row, not from the labels: novaVr =
        /// round(nabavna × koef, 2) and razlika = novaVr − nabavna. For example, nabavna 12,000.00
        /// with koef 1.0500 gives 12,600.00 and a difference of 600.00 in green; koef 0.9500 gives
        /// 11,400.00 and −600.00 in red.
        /// </summary>
        private void IzracunajPrikaz()
        {
            // With the placeholder or no item selected, the method returns and leaves the labels
            // as they were.
            if (!(cmbSredstvo.SelectedItem is ComboBoxItem cbi)) return;
            var row = _dal.DobaviSredstvoPoID(cbi.ID);
            // If no row comes back for the ID, the method also returns without changing the
            // labels.
            if (row == null) return;

            decimal nabavna = Convert.ToDecimal(row["NabavnaVrijednost"]);
            decimal ispravka = Convert.ToDecimal(row["IspravkaVrijednosti"]);
            decimal koef = numKoeficijent.Value;
            // Math.Round on a decimal defaults to banker's rounding (ToEven), so a midpoint such
            // as 10.125 becomes 10.12, not 10.13.
            decimal novaVr = Math.Round(nabavna * koef, 2);
            decimal razlika = novaVr - nabavna;

            lblNabavna.Text = nabavna.ToString("N2") + " KM";
            lblIspravka.Text = ispravka.ToString("N2") + " KM";
            // The current value shown is the old purchase value minus the old accumulated
            // depreciation; the coefficient is not applied to it in the preview.
            lblSadašnja.Text = (nabavna - ispravka).ToString("N2") + " KM";
            lblNovaVr.Text = novaVr.ToString("N2") + " KM";
            lblRazlika.Text = razlika.ToString("N2") + " KM";
            // A zero difference counts as non-negative and is shown in green.
            lblRazlika.ForeColor = razlika >= 0 ? Color.DarkGreen : Color.Red;
        }

        /// <summary>
        /// Posts one asset after a confirmation. The row is re-read here, so KnjiziRevalorizaciju
        /// receives the stored purchase and depreciation values rather than anything parsed from
        /// the preview labels.
        /// </summary>
        private void BtnKnjiziJedno_Click(object? sender, EventArgs e)
        {
            if (!(cmbSredstvo.SelectedItem is ComboBoxItem cbi)) { Upoz("Odaberite sredstvo!"); return; }
            var row = _dal.DobaviSredstvoPoID(cbi.ID);
            if (row == null) return;

            // Any answer other than Yes, including closing the dialog, cancels without calling the
            // DAL.
            if (MessageBox.Show("Proknjižiti revalorizaciju?\nOva radnja je NEPOVRATNA!",
                "Potvrda", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            try
            {
                // Argument order is ID, date, coefficient, old purchase value, old accumulated
                // depreciation, note and journal number.
                _dal.KnjiziRevalorizaciju(cbi.ID, dtpDatum.Value, numKoeficijent.Value,
                    Convert.ToDecimal(row["NabavnaVrijednost"]),
                    Convert.ToDecimal(row["IspravkaVrijednosti"]),
                    txtNapomena.Text, txtBrTemeljnice.Text);
                MessageBox.Show("Revalorizacija proknjižena!", "Uspjeh",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                // After a successful posting the combo returns to the placeholder, so posting
                // again needs a fresh selection.
                cmbSredstvo.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // On failure only the exception message is shown; the selection and inputs stay so
                // the user can retry.
                MessageBox.Show(ex.Message, "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Asks for confirmation and then revalues every asset that DobaviSvaSredstva returns as
        /// active at click time, not the list loaded into the combo when the form opened.
        /// </summary>
        private void BtnKnjiziSva_Click(object? sender, EventArgs e)
        {
            if (MessageBox.Show($"Revalorizovati SVA aktivna sredstva s koeficijentom {numKoeficijent.Value}?\nNEPOVRATNO!",
                "Potvrda grupne revalorizacije", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            int ok = 0, err = 0;
            var sredstva = _dal.DobaviSvaSredstva("", StatusSredstva.Aktivno);
            foreach (System.Data.DataRow row in sredstva.Rows)
            {
                try
                {
                    decimal nabavna = Convert.ToDecimal(row["NabavnaVrijednost"]);
                    // Assets with a purchase value of zero or less are skipped and counted as
                    // neither success nor error, so ok + err can be smaller than the row count.
                    if (nabavna <= 0) continue;
                    _dal.KnjiziRevalorizaciju(
                        Convert.ToInt32(row["ID"]), dtpDatum.Value, numKoeficijent.Value,
                        nabavna, Convert.ToDecimal(row["IspravkaVrijednosti"]),
                        txtNapomena.Text, txtBrTemeljnice.Text);
                    ok++;
                }
                catch { err++; }
            }
            MessageBox.Show($"Revalorizovano: {ok}  |  Greške: {err}",
                "Rezultat", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Builds a caption label set 3 pixels lower than y so its text lines up with the input
        /// control placed on the same row.
        /// </summary>
        private Label L(string t, int x, int y) => new Label
        { Text = t, Location = new Point(x, y + 3), AutoSize = true };

        /// <summary>
        /// Creates a flat button 30 pixels high with white bold text on the given background
        /// colour; its position and width come from the caller.
        /// </summary>
        private Button Btn(string t, Color bg, int x, int y, int w)
        {
            var b = new Button
            {
                Text = t,
                Location = new Point(x, y),
                Size = new Size(w, 30),
                BackColor = bg,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            // A border size of 0 removes the outline that FlatStyle.Flat would otherwise draw.
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        private void Upoz(string m) => MessageBox.Show(m, "Upozorenje",
            MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// KarticaSredstvaForm — pregled analitičke kartice osnovnog sredstva
    /// </summary>
    public class KarticaSredstvaForm : Form
    {
        /// <summary>
        /// ID of the asset to preselect; 0 means none, and the parameterless constructor passes
        /// that.
        /// </summary>
        private int _osID;
        private readonly OsnovnaSredstvaDAL _dal = new OsnovnaSredstvaDAL();

        public KarticaSredstvaForm() : this(0) { }

        public KarticaSredstvaForm(int osID)
        {
            _osID = osID;
            InicijalizirajFormu();
            HelpService.Attach(this, "unos.html");
        }

        private void InicijalizirajFormu()
        {
            Text = "🃏  Analitička kartica osnovnog sredstva";
            Size = new Size(980, 580);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9);

            var pnlTop = new Panel
            {
                Dock = DockStyle.Top,
                Height = 50,
                BackColor = Color.FromArgb(30, 64, 115)
            };
            new Label
            {
                Text = "  🃏  Analitička kartica osnovnog sredstva",
                ForeColor = Color.White,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            }.Also(l => pnlTop.Controls.Add(l));

            // Filter bar
            var pnlFilter = new Panel
            {
                Dock = DockStyle.Top,
                Height = 84,
                BackColor = Color.FromArgb(245, 247, 250),
                Padding = new Padding(8)
            };
            pnlFilter.Controls.Add(new Label
            {
                Text = "Sredstvo:",
                Location = new Point(10, 16),
                AutoSize = true
            });
            var cmbSredstvo = new ComboBox
            {
                Location = new Point(80, 12),
                Width = 420,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cmbSredstvo.Items.Add("-- Odaberite sredstvo --");
            // Passes null as the status argument, where RevalorizacijaForm passes Aktivno.
            var sredstva = _dal.DobaviSvaSredstva("", null);
            foreach (System.Data.DataRow row in sredstva.Rows)
                cmbSredstvo.Items.Add(new ComboBoxItem(
                    Convert.ToInt32(row["ID"]),
                    $"{row["InvBroj"]} - {row["Naziv"]}"));
            // Preselection scans the items for a ComboBoxItem with a matching ID and skips the
            // string placeholder. If nothing matches, no index is set, so the combo stays
            // unselected.
            if (_osID > 0)
            {
                for (int i = 0; i < cmbSredstvo.Items.Count; i++)
                {
                    if (cmbSredstvo.Items[i] is ComboBoxItem cbi && cbi.ID == _osID)
                    {
                        cmbSredstvo.SelectedIndex = i;
                        break;
                    }
                }
            }
            else { cmbSredstvo.SelectedIndex = 0; }
            pnlFilter.Controls.Add(cmbSredstvo);

            var btnPrint = new Button
            {
                Text = "🖨️  Štampaj karticu",
                Location = new Point(515, 11),
                Size = new Size(135, 28),
                BackColor = Color.FromArgb(30, 64, 115),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnPrint.FlatAppearance.BorderSize = 0;
            // Printing needs a real asset in the combo; otherwise an info message is shown and
            // StampaKartice is not called.
            btnPrint.Click += (s, e) =>
            {
                if (!(cmbSredstvo.SelectedItem is ComboBoxItem cbi))
                {
                    MessageBox.Show("Odaberite osnovno sredstvo!", "Info",
                        MessageBoxButtons.OK, MessageBoxIcon.Information); return;
                }
                StampaKartice(cbi.ID);
            };
            pnlFilter.Controls.Add(btnPrint);

            // Summary bar
            var pnlSummary = new Panel
            {
                Dock = DockStyle.Top,
                Height = 38,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            var lblSummary = new Label
            {
                Location = new Point(10, 10),
                AutoSize = true,
                Font = new Font("Segoe UI", 9)
            };
            pnlSummary.Controls.Add(lblSummary);

            // Grid
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                ColumnHeadersHeight = 33,
                RowTemplate = { Height = 26 },
                GridColor = Color.FromArgb(220, 225, 240)
            };
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(30, 64, 115),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(248, 250, 255)
            };

            cmbSredstvo.SelectedIndexChanged += (s, e) =>
            {
                if (!(cmbSredstvo.SelectedItem is ComboBoxItem cbi)) return;
                var dt = _dal.KarticaSredstva(cbi.ID);
                grid.DataSource = dt;
                FormatirajKolone(grid);

                var row = _dal.DobaviSredstvoPoID(cbi.ID);
                if (row != null)
                {
                    decimal nabavna = Convert.ToDecimal(row["NabavnaVrijednost"]);
                    decimal ispravka = Convert.ToDecimal(row["IspravkaVrijednosti"]);
                    lblSummary.Text =
                        $"Nabavna vrijednost: {nabavna:N2} KM  |  " +
                        $"Ispravka: {ispravka:N2} KM  |  " +
                        $"Sadašnja: {nabavna - ispravka:N2} KM  |  " +
                        $"Amortiziranost: {(nabavna > 0 ? ispravka / nabavna * 100 : 0):N1}%";
                }
            };

            // The preselection above ran before the handler was attached, so the grid for a
            // preselected asset is loaded here directly.
            if (_osID > 0)
            {
                if (cmbSredstvo.SelectedItem is ComboBoxItem cbi2)
                {
                    var dt = _dal.KarticaSredstva(cbi2.ID);
                    grid.DataSource = dt;
                    FormatirajKolone(grid);
                }
            }

            // The controls dock in reverse order: pnlTop goes at the very top, pnlFilter and
            // pnlSummary stack below it, and the grid fills what remains.
            Controls.AddRange(new Control[] { grid, pnlSummary, pnlFilter, pnlTop });
        }

        /// <summary>
        /// Builds a standalone HTML card for one asset: header fields from the asset row, then one
        /// table row per KarticaSredstva row. It writes the page to the temp folder and opens it
        /// with the shell. Any exception, such as a missing column or DBNull in a converted field,
        /// is caught and shown in a single message box.
        /// </summary>
        private void StampaKartice(int osID)
        {
            try
            {
                var os = _dal.DobaviSredstvoPoID(osID);
                if (os == null) { MessageBox.Show("Sredstvo nije pronađeno."); return; }

                var dt = _dal.KarticaSredstva(osID);

                // SecurityElement.Escape replaces the XML special characters < > & " ' and null
                // becomes empty. Text fields go through it, while numbers and dates are formatted
                // directly.
                string Esc(string? s) => System.Security.SecurityElement.Escape(s ?? "");
                decimal nabavna = Convert.ToDecimal(os["NabavnaVrijednost"]);
                decimal ispravka = Convert.ToDecimal(os["IspravkaVrijednosti"]);
                string invBroj = os["InvBroj"]?.ToString() ?? "";
                string naziv = os["Naziv"]?.ToString() ?? "";

                var sb = new System.Text.StringBuilder();
                sb.Append("<!doctype html><html><head><meta charset='utf-8'><title>Kartica OS</title><style>");
                // The @media print rule hides the .no-print button, so the in-page print button
                // does not appear on paper.
                sb.Append("body{font-family:Segoe UI,Arial;margin:12mm;color:#222}h1{font-size:20px}.info{display:grid;grid-template-columns:1fr 1fr;gap:6px 20px;margin:12px 0}table{width:100%;border-collapse:collapse;font-size:11px}th,td{border:1px solid #bbb;padding:5px}th{background:#eef3f9}.num{text-align:right}.no-print{margin-bottom:10px}@media print{.no-print{display:none}}");
                sb.Append("</style></head><body><button class='no-print' onclick='window.print()'>Štampaj</button>");
                sb.Append($"<h1>Analitička kartica osnovnog sredstva</h1><h2>{Esc(invBroj)} - {Esc(naziv)}</h2>");
                sb.Append("<div class='info'>");
                sb.Append($"<div><b>Nabavna vrijednost:</b> {nabavna:N2} KM</div><div><b>Ispravka:</b> {ispravka:N2} KM</div>");
                sb.Append($"<div><b>Sadašnja vrijednost:</b> {nabavna - ispravka:N2} KM</div><div><b>Stopa:</b> {os["StopaAmortizacije"]}%</div>");
                // Convert.ToDateTime throws when DatumNabavke is DBNull; the outer catch then
                // reports it as a print error.
                sb.Append($"<div><b>Datum nabavke:</b> {Convert.ToDateTime(os["DatumNabavke"]):dd.MM.yyyy}</div><div><b>Lokacija:</b> {Esc(os["Lokacija"]?.ToString())}</div>");
                sb.Append($"<div><b>Odgovorno lice:</b> {Esc(os["OdgovornoLice"]?.ToString())}</div><div><b>Dobavljač:</b> {Esc(os["Dobavljac"]?.ToString())}</div>");
                sb.Append($"<div><b>Broj računa:</b> {Esc(os["BrojRacuna"]?.ToString())}</div><div><b>Konto nabavke:</b> {Esc(os["KontoNabavke"]?.ToString())}</div>");
                sb.Append($"<div><b>Konto amortizacije:</b> {Esc(os["KontoAmortizacije"]?.ToString())}</div><div><b>Konto ispravke:</b> {Esc(os["KontoIspravke"]?.ToString())}</div>");
                sb.Append("</div><table><thead><tr><th>God.</th><th>Mj.</th><th>Status</th><th>Nabavna početak</th><th>Ispravka početak</th><th>Amortizacija</th><th>Sadašnja kraj</th><th>Temeljnica</th><th>Datum</th></tr></thead><tbody>");
                // Each DataRow indexer throws if its column name is absent from the result, so
                // these names must match what KarticaSredstva returns.
                foreach (System.Data.DataRow r in dt.Rows)
                {
                    sb.Append("<tr>");
                    sb.Append($"<td>{r["Godina"]}</td><td>{r["Mjesec"]}</td><td>{Esc(r["Status"]?.ToString())}</td>");
                    sb.Append($"<td class='num'>{Convert.ToDecimal(r["NabavnaVrijednostNaPocetak"]):N2}</td>");
                    sb.Append($"<td class='num'>{Convert.ToDecimal(r["IspravkaVrijednostiNaPocetak"]):N2}</td>");
                    sb.Append($"<td class='num'>{Convert.ToDecimal(r["IznosAmortizacije"]):N2}</td>");
                    sb.Append($"<td class='num'>{Convert.ToDecimal(r["SadaSnjaVrijednostNaKraj"]):N2}</td>");
                    sb.Append($"<td>{Esc(r["BrojTemeljnice"]?.ToString())}</td><td>{Esc(r["DatumKnjizenja"]?.ToString())}</td></tr>");
                }
                sb.Append("</tbody></table></body></html>");
                // Invalid file-name characters in InvBroj are removed by splitting on them and
                // joining with "_", so "A/12" becomes "A_12". The timestamp, down to the second,
                // keeps repeated prints from reusing one file name.
                string htmlPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                    $"Kartica_OS_{string.Join("_", invBroj.Split(System.IO.Path.GetInvalidFileNameChars()))}_{DateTime.Now:yyyyMMdd_HHmmss}.html");
                System.IO.File.WriteAllText(htmlPath, sb.ToString(), System.Text.Encoding.UTF8);
                // UseShellExecute = true makes the operating system open the .html file with its
                // associated program instead of trying to start it as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(htmlPath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Greška štampe kartice:\n" + ex.Message, "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Does nothing when the grid has no columns. Otherwise it hides every column whose name is
        /// not in the list, then sets headers, widths and right alignment for the amount columns.
        /// </summary>
        private void FormatirajKolone(DataGridView grid)
        {
            if (grid.Columns.Count == 0) return;

            var prikaziove = new[]
            {
                "Godina", "Mjesec", "Status",
                "NabavnaVrijednostNaPocetak", "IspravkaVrijednostiNaPocetak", "SadVrPocetak",
                "IznosAmortizacije", "SadaSnjaVrijednostNaKraj",
                "BrojTemeljnice", "DatumKnjizenja"
            };
            foreach (DataGridViewColumn col in grid.Columns)
                col.Visible = prikaziove.Contains(col.Name);

            SetCol(grid, "Godina", "God.", 55);
            SetCol(grid, "Mjesec", "Mj.", 40);
            SetCol(grid, "Status", "Status", 105);
            SetCol(grid, "NabavnaVrijednostNaPocetak", "Nabavna KM", 110, true);
            SetCol(grid, "IspravkaVrijednostiNaPocetak", "Ispravka KM", 110, true);
            SetCol(grid, "SadVrPocetak", "Sad.vr.poc.", 110, true);
            SetCol(grid, "IznosAmortizacije", "Amort. KM", 105, true);
            SetCol(grid, "SadaSnjaVrijednostNaKraj", "Sad.vr.kraj", 110, true);
            SetCol(grid, "BrojTemeljnice", "Temeljnica", 95);
            SetCol(grid, "DatumKnjizenja", "Datum knj.", 90);
        }

        /// <summary>
        /// Names that are not in the grid are skipped, so the list can include columns, such as
        /// SadVrPocetak, that a given result may lack without throwing.
        /// </summary>
        private void SetCol(DataGridView g, string name, string header, int width, bool right = false)
        {
            if (!g.Columns.Contains(name)) return;
            g.Columns[name].HeaderText = header;
            g.Columns[name].Width = width;
            if (right) g.Columns[name].DefaultCellStyle.Alignment =
                DataGridViewContentAlignment.MiddleRight;
        }
    }
}
