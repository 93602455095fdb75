/*
 * Shows a modal picker that lists komitent records in a read-only grid, lets the user filter them
 * by search text, and on confirmation fills its public properties with the chosen record's
 * details. The constructor builds the controls and then loads the grid through
 * KomitentiDAL.DobaviZaGrid with the current search text. Enter, the search button and the clear
 * button all reload it the same way. Choosing a row, by button or double-click, takes its Šifra,
 * fetches the full record with DobaviDobavljacaPoSifri, copies the record's fields into the
 * properties and closes with DialogResult.OK. Callers should read the properties only after that
 * result; on cancel the properties keep their empty defaults.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using OsnovnaSredstva.Database;

namespace OsnovnaSredstva.Forms
{
    public class OdaberiDobavljacaForm : Form
    {
        /// <summary>
        /// One data-access instance serves both the grid query and the per-code lookup for the
        /// whole life of the dialog.
        /// </summary>
        private readonly KomitentiDAL _dal = new KomitentiDAL();
        /// <summary>
        /// Every string result starts as an empty string, so after Cancel a caller reads "" rather
        /// than null.
        /// </summary>
        public string OdabranaSifra { get; private set; } = "";
        public string OdabranNaziv { get; private set; } = "";
        public string OdabranPDVBroj { get; private set; } = "";
        public string OdabranAdresa { get; private set; } = "";
        public string OdabranPosta { get; private set; } = "";
        public string OdabranTelefon { get; private set; } = "";
        public string OdabranZiroRacun1 { get; private set; } = "";
        public string OdabranZiroRacun2 { get; private set; } = "";
        /// <summary>Konto kupca iz Komitenti.</summary>
        public string OdabranKontoKupca { get; private set; } = "";

        public string OdabranIDBroj { get; private set; } = "";
        public string OdabranKontoDob { get; private set; } = "";
        /// <summary>
        /// Set to true only when the looked-up record's UPDVSistemu value converts to exactly 1;
        /// stays false when no record is found.
        /// </summary>
        public bool OdabranUPDV { get; private set; }
        /// <summary>
        /// Alias that returns the same value as OdabranKontoKupca, not the value held in
        /// OdabranKontoDob.
        /// </summary>
        public string OdabranKonto => OdabranKontoKupca;

        private DataGridView _grid = null!;
        private TextBox _txtPretraga = null!;
        private Button _btnPretrazi = null!, _btnOdaberi = null!, _btnOdustani = null!;
        private Label _lblBroj = null!;

        public OdaberiDobavljacaForm()
        {
            // The order matters, because UcitajPodatke reads _txtPretraga and writes _grid, and
            // both exist only after InicijalizirajFormu has run; on this first load the search box
            // is empty, so the query receives "".
            InicijalizirajFormu();
            UcitajPodatke();
        }

        private void InicijalizirajFormu()
        {
            Text = "🔍  Odabir dobavljača — Komitenti";
            Size = new Size(950, 580);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Font = new Font("Segoe UI", 9f);

            var pnlHeader = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Color.FromArgb(30, 64, 115) };
            pnlHeader.Controls.Add(new Label
            {
                Text = "  🔍  Odabir dobavljača iz Komitenti",
                ForeColor = Color.White, Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            });

            var pnlTop = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Color.FromArgb(245, 247, 250), Padding = new Padding(8) };
            pnlTop.Controls.Add(new Label { Text = "Pretraga (šifra / naziv / PDV):", Location = new Point(10, 17), AutoSize = true });
            _txtPretraga = new TextBox { Location = new Point(220, 14), Width = 300, Font = new Font("Segoe UI", 10f) };
            // In KeyPress, Enter arrives as the carriage return '\r', so pressing it in the box
            // runs the same search as the button.
            _txtPretraga.KeyPress += (s, e) => { if (e.KeyChar == '\r') UcitajPodatke(); };
            pnlTop.Controls.Add(_txtPretraga);
            _btnPretrazi = new Button { Text = "🔍  Pretraži", Location = new Point(530, 12), Size = new Size(110, 28), BackColor = Color.FromArgb(30, 64, 115), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            _btnPretrazi.FlatAppearance.BorderSize = 0;
            _btnPretrazi.Click += (s, e) => UcitajPodatke();
            pnlTop.Controls.Add(_btnPretrazi);
            var btnReset = new Button { Text = "✖  Očisti", Location = new Point(650, 12), Size = new Size(90, 28), BackColor = Color.FromArgb(189, 195, 199), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnReset.FlatAppearance.BorderSize = 0;
            // The box is cleared first so that the reload queries with an empty filter.
            btnReset.Click += (s, e) => { _txtPretraga.Clear(); UcitajPodatke(); };
            pnlTop.Controls.Add(btnReset);

            var pnlFooter = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = Color.FromArgb(245, 247, 250) };
            _lblBroj = new Label { Location = new Point(10, 17), AutoSize = true, ForeColor = Color.FromArgb(100, 100, 100) };
            pnlFooter.Controls.Add(_lblBroj);
            _btnOdaberi = new Button { Text = "✅  Odaberi", Location = new Point(730, 10), Size = new Size(100, 30), BackColor = Color.FromArgb(39, 174, 96), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            _btnOdaberi.FlatAppearance.BorderSize = 0;
            _btnOdaberi.Click += BtnOdaberi_Click;
            pnlFooter.Controls.Add(_btnOdaberi);
            _btnOdustani = new Button { Text = "❌  Odustani", Location = new Point(840, 10), Size = new Size(95, 30), BackColor = Color.FromArgb(231, 76, 60), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            _btnOdustani.FlatAppearance.BorderSize = 0;
            _btnOdustani.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            pnlFooter.Controls.Add(_btnOdustani);

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                ReadOnly = true, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
                RowHeadersVisible = false, ColumnHeadersHeight = 35,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                RowTemplate = { Height = 26 }, GridColor = Color.FromArgb(230, 235, 245),
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None
            };
            _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(30, 64, 115), ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Alignment = DataGridViewContentAlignment.MiddleLeft,
                Padding = new Padding(5, 0, 0, 0)
            };
            _grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(248, 250, 255) };
            _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(200, 220, 255);
            _grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(20, 20, 60);
            // Double-click reuses the confirm handler, which works on whichever row is currently
            // selected, not on the clicked cell.
            _grid.DoubleClick += BtnOdaberi_Click;

            // Docking is laid out from the last control in the collection to the first. The header
            // therefore docks topmost, the search panel sits under it and the footer goes at the
            // bottom. The Fill grid, added first, takes the space left over.
            Controls.AddRange(new Control[] { _grid, pnlFooter, pnlTop, pnlHeader });
        }

        private void UcitajPodatke()
        {
            try
            {
                var dt = _dal.DobaviZaGrid(_txtPretraga.Text);
                _grid.DataSource = null;

                _grid.Columns.Clear();

                _grid.DataSource = dt;
                // Kept at None after rebinding so that the fixed widths set below are not
                // recalculated.
                _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                // Each width is applied only if the column exists, because the set of columns
                // comes from the query result.
                if (_grid.Columns.Contains("Šifra")) _grid.Columns["Šifra"].Width = 75;
                if (_grid.Columns.Contains("Naziv")) _grid.Columns["Naziv"].Width = 220;
                if (_grid.Columns.Contains("Adresa")) _grid.Columns["Adresa"].Width = 160;
                if (_grid.Columns.Contains("Pošt. br.")) _grid.Columns["Pošt. br."].Width = 85;
                if (_grid.Columns.Contains("PDV broj")) _grid.Columns["PDV broj"].Width = 110;
                if (_grid.Columns.Contains("ID/JMB")) _grid.Columns["ID/JMB"].Width = 95;
                if (_grid.Columns.Contains("Telefon")) _grid.Columns["Telefon"].Width = 100;
                if (_grid.Columns.Contains("K-Kupca")) _grid.Columns["K-Kupca"].Width = 70;
                if (_grid.Columns.Contains("K-Dobavljača")) _grid.Columns["K-Dobavljača"].Width = 80;
                if (_grid.Columns.Contains("PDV")) _grid.Columns["PDV"].Width = 45;

                _lblBroj.Text = $"Pronađeno: {dt.Rows.Count} komitenata";
            }
            catch (Exception ex)
            {
                // On any failure the grid and count label keep what the last successful load
                // showed, and only the exception message is shown to the user.
                MessageBox.Show("Greška pri učitavanju Komitenti:\n\n" + ex.Message +
                    "\n\nProvjerite konekciju i naziv tabele 'Komitenti' u bazi.",
                    "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnOdaberi_Click(object? sender, EventArgs e)
        {
            // Nothing is returned to the caller without a selected row; the dialog stays open
            // after the warning.
            if (_grid.SelectedRows.Count == 0)
            { MessageBox.Show("Odaberite komitenta iz liste!", "Upozorenje", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            var row = _grid.SelectedRows[0];
            // Only the code and name come from the grid row; every other field is fetched from the
            // database using the trimmed code.
            var sifra = row.Cells["Šifra"].Value?.ToString()?.Trim();
            var dr = _dal.DobaviDobavljacaPoSifri(sifra);

            OdabranaSifra = sifra!;
            OdabranNaziv = row.Cells["Naziv"].Value?.ToString()?.Trim() ?? "";
            // If the lookup returns null, each of these falls back to "". A row that the full
            // lookup cannot find therefore yields its code and name with all other fields empty.
            OdabranPDVBroj = dr?["PDVBroj"]?.ToString()?.Trim() ?? "";
            OdabranAdresa = dr?["Adresa"]?.ToString()?.Trim() ?? "";
            OdabranPosta = dr?["Posta"]?.ToString()?.Trim() ?? "";
            OdabranTelefon = dr?["Telefon"]?.ToString()?.Trim() ?? "";
            OdabranZiroRacun1 = dr?["ZiroRacun1"]?.ToString()?.Trim() ?? "";
            OdabranZiroRacun2 = dr?["ZiroRacun2"]?.ToString()?.Trim() ?? "";
            OdabranKontoKupca = dr?["KontoKupca"]?.ToString()?.Trim() ?? "";
            OdabranIDBroj = dr?["IDBroj"]?.ToString()?.Trim() ?? "";
            OdabranKontoDob = dr?["KontoDobavljaca"]?.ToString()?.Trim() ?? "";
            // A missing record gives 0 and so false. A stored 1 gives true, and any other number,
            // such as 2, gives false.
            OdabranUPDV = Convert.ToInt32(dr?["UPDVSistemu"] ?? 0) == 1;

            // OK signals to a ShowDialog caller that the properties above have been filled from
            // the chosen row.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
