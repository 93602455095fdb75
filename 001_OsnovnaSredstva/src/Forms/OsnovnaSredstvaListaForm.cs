/*
 * Shows a filterable, read-only grid of fixed assets with totals, and launches edit, delete and
 * asset-card dialogs from it. The constructor builds every control and then loads data.
 * UcitajPodatke is the single reload path: it reads the three filters, queries _dal, rebuilds the
 * grid columns, and refreshes the summary labels. Grid_CellFormatting changes only how cells are
 * displayed, so the raw underlying values stay available for the colour check and for reading the
 * selected row's ID. The edit and new dialogs trigger a reload when they close, and delete reloads
 * after it succeeds.
 */
using OsnovnaSredstva.Database;
using OsnovnaSredstva.Helpers;
using OsnovnaSredstva.Models;
using System.Data;

namespace OsnovnaSredstva.Forms
{
    public class OsnovnaSredstvaListaForm : Form
    {
        private DataGridView _grid;
        private TextBox _txtSearch;
        private ComboBox _cmbStatus;
        private ComboBox _cmbGrupa;
        private Button _btnPretrazi, _btnNovo, _btnUredi, _btnObrisi, _btnKartica, _btnExcel;
        private Label _lblBroj, _lblUkupno;
        private Panel _panelFilter, _panelButtons, _panelSummary;
        /// <summary>
        /// The single data-access instance shared by the group list, the grid query and delete.
        /// </summary>
        private readonly OsnovnaSredstvaDAL _dal = new();

        public OsnovnaSredstvaListaForm()
        {
            // This must run before UcitajPodatke, because loading reads the search box and combo
            // boxes it creates.
            InicijalizirajFormu();
            HelpService.Attach(this, "index.html");
            UcitajPodatke();
        }

        private void InicijalizirajFormu()
        {
            Text = "📋  Pregled Osnovnih Sredstava";
            Size = new Size(1300, 700);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9F);

            // Filter panel
            _panelFilter = new Panel { Dock = DockStyle.Top, Height = 55, BackColor = Color.FromArgb(245, 247, 250), Padding = new Padding(8) };

            var lblS = new Label { Text = "Pretraga:", Location = new Point(10, 18), AutoSize = true };
            _txtSearch = new TextBox { Location = new Point(70, 15), Width = 200, Height = 25 };
            // Pressing Enter in the search box reloads the grid, the same as the search button
            // does.
            _txtSearch.KeyPress += (s, e) => { if (e.KeyChar == (char)Keys.Enter) UcitajPodatke(); };

            var lblStatus = new Label { Text = "Status:", Location = new Point(285, 18), AutoSize = true };
            _cmbStatus = new ComboBox { Location = new Point(330, 15), Width = 130, DropDownStyle = ComboBoxStyle.DropDownList };
            // Each item's index is later cast straight to StatusSredstva, so this order must match
            // the enum values: index 1 becomes status 1, which is also the code
            // Grid_CellFormatting shows as Aktivno.
            _cmbStatus.Items.AddRange(["Sva sredstva", "Aktivno", "Prodano", "Rashodovano", "Otpisano"]);
            _cmbStatus.SelectedIndex = 0;

            var lblGrupa = new Label { Text = "Grupa:", Location = new Point(475, 18), AutoSize = true };
            _cmbGrupa = new ComboBox { Location = new Point(515, 15), Width = 180, DropDownStyle = ComboBoxStyle.DropDownList };
            // The first entry is a plain string, not a ComboBoxItem, so selecting it yields a null
            // group ID and therefore no group filter.
            _cmbGrupa.Items.Add("Sve grupe");
            // Groups are loaded once, at construction, from DobaviGrupe; each item carries the
            // row's ID and Naziv.
            foreach (DataRow r in _dal.DobaviGrupe().Rows)
                _cmbGrupa.Items.Add(new ComboBoxItem(Convert.ToInt32(r["ID"]), r["Naziv"].ToString()!));
            _cmbGrupa.SelectedIndex = 0;

            _btnPretrazi = new Button { Text = "🔍  Pretraži", Location = new Point(710, 13), Size = new Size(100, 28), BackColor = Color.FromArgb(30, 64, 115), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            _btnPretrazi.Click += (s, e) => UcitajPodatke();

            _panelFilter.Controls.AddRange([lblS, _txtSearch, lblStatus, _cmbStatus, lblGrupa, _cmbGrupa, _btnPretrazi]);

            // Buttons panel
            _panelButtons = new Panel { Dock = DockStyle.Top, Height = 45, BackColor = Color.White, Padding = new Padding(5) };

            _btnNovo = IzgradiDugme("➕ Novo", Color.FromArgb(39, 174, 96), (s, e) => NovoSredstvo());
            _btnNovo.Location = new Point(5, 7);

            _btnUredi = IzgradiDugme("✏️ Uredi", Color.FromArgb(52, 152, 219), (s, e) => UrediSredstvo());
            _btnUredi.Location = new Point(115, 7);

            _btnObrisi = IzgradiDugme("🗑️ Obriši", Color.FromArgb(231, 76, 60), (s, e) => ObrisiSredstvo());
            _btnObrisi.Location = new Point(225, 7);

            _btnKartica = IzgradiDugme("🃏 Kartica", Color.FromArgb(155, 89, 182), (s, e) => OtvoriKarticu());
            _btnKartica.Location = new Point(335, 7);

            _btnExcel = IzgradiDugme("💾 Excel", Color.FromArgb(243, 156, 18), (s, e) => IzvozUExcel());
            _btnExcel.Location = new Point(445, 7);

            _panelButtons.Controls.AddRange([_btnNovo, _btnUredi, _btnObrisi, _btnKartica, _btnExcel]);

            // Summary panel
            _panelSummary = new Panel { Dock = DockStyle.Bottom, Height = 35, BackColor = Color.FromArgb(240, 243, 248), Padding = new Padding(8) };
            _lblBroj = new Label { Text = "Broj: 0", Location = new Point(10, 10), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            _lblUkupno = new Label { Text = "Ukupna nabavna: 0,00 KM  |  Sadašnja: 0,00 KM", Location = new Point(150, 10), AutoSize = true };
            _panelSummary.Controls.AddRange([_lblBroj, _lblUkupno]);

            // Grid
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 35,
                RowTemplate = { Height = 28 },
                GridColor = Color.FromArgb(230, 235, 245)
            };
            _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(30, 64, 115), ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Alignment = DataGridViewContentAlignment.MiddleLeft,
                Padding = new Padding(5, 0, 0, 0)
            };
            _grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(248, 250, 255) };
            _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(200, 220, 255);
            _grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(30, 30, 50);
            _grid.DoubleClick += (s, e) => UrediSredstvo();
            _grid.CellFormatting += Grid_CellFormatting;

            // Docked controls are laid out from the end of this collection, so the buttons panel
            // takes the top edge, the filter panel sits below it, the summary takes the bottom,
            // and the grid, added first, fills what remains.
            Controls.AddRange([_grid, _panelSummary, _panelFilter, _panelButtons]);
        }

        private void UcitajPodatke()
        {
            try
            {
                var search = _txtSearch.Text.Trim();
                // Index 0 ("Sva sredstva") gives null, meaning no status filter; any other index
                // is used as the enum value itself.
                StatusSredstva? status = _cmbStatus.SelectedIndex <= 0 ? null : (StatusSredstva)_cmbStatus.SelectedIndex;
                // When "Sve grupe" is selected, the as-cast yields null, so no group ID is passed.
                var dt = _dal.DobaviSvaSredstva(search, status, (_cmbGrupa.SelectedItem as ComboBoxItem)?.ID);

                // The grid is unbound and its columns are cleared before they are re-added;
                // without this, each reload would add a second copy of every column.
                _grid.DataSource = null;
                _grid.Columns.Clear();

                DodajKolonu("InvBroj", "Inv. broj", 90);
                DodajKolonu("Naziv", "Naziv sredstva", 220);
                DodajKolonu("Grupa", "Grupa", 110);
                DodajKolonu("Kategorija", "Kategorija", 120);
                DodajKolonu("DatumNabavke", "Datum nabavke", 105);
                DodajKolonu("DatumAktivacije", "Datum aktivacije", 115);
                DodajKolonu("NabavnaVrijednost", "Nabavna vr. (KM)", 120, novac: true);
                DodajKolonu("IspravkaVrijednosti", "Ispravka vr. (KM)", 120, novac: true);
                DodajKolonu("SadašnjaVrijednost", "Sadašnja vr. (KM)", 120, novac: true);
                DodajKolonu("StopaAmortizacije", "Stopa amo. %", 95);
                DodajKolonu("Status", "Status", 85);
                DodajKolonu("Lokacija", "Lokacija", 100);
                DodajKolonu("OdgovornoLice", "Odg. lice", 130);

                // Binding after the named columns exist lets them match by DataPropertyName, and
                // the grid may generate extra columns for the table's other fields.
                _grid.DataSource = dt;
                if (_grid.Columns.Contains("ID")) _grid.Columns["ID"].Visible = false;
                // Every column not in this list, including any generated for ID or other table
                // fields, is hidden, so only the thirteen defined columns show.
                foreach (DataGridViewColumn col in _grid.Columns)
                    if (!new[] { "InvBroj","Naziv","Grupa","Kategorija","DatumNabavke","DatumAktivacije",
                                 "NabavnaVrijednost","IspravkaVrijednosti","SadašnjaVrijednost","StopaAmortizacije",
                                 "Status","Lokacija","OdgovornoLice" }.Contains(col.Name))
                        col.Visible = false;

                // Totals are taken from the same DataTable, so they always describe exactly the
                // filtered rows.
                AzurirajSumarni(dt);
            }
            catch (Exception ex) { MessageBox.Show("Greška pri učitavanju: " + ex.Message, "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Money columns are right-aligned here; their number format is applied later, in
        /// Grid_CellFormatting.
        /// </summary>
        private void DodajKolonu(string dataField, string header, int width, bool novac = false)
        {
            var col = new DataGridViewTextBoxColumn
            {
                DataPropertyName = dataField, Name = dataField, HeaderText = header,
                Width = width, SortMode = DataGridViewColumnSortMode.Automatic
            };
            if (novac) col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _grid.Columns.Add(col);
        }

        private void Grid_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            // Header cells (row index -1) and null values are left to the grid's default display.
            if (e.RowIndex < 0 || e.Value == null) return;
            var col = _grid.Columns[e.ColumnIndex];

            if (col.Name == "NabavnaVrijednost" || col.Name == "IspravkaVrijednosti" || col.Name == "SadašnjaVrijednost")
            {
                // Values that parse as decimals get thousands grouping and two decimals in the
                // current culture; anything else is shown unchanged.
                if (decimal.TryParse(e.Value.ToString(), out decimal v))
                    e.Value = v.ToString("N2");
            }
            else if (col.Name == "DatumNabavke" || col.Name == "DatumAktivacije")
            {
                if (DateTime.TryParse(e.Value.ToString(), out DateTime d))
                    e.Value = d.ToString("dd.MM.yyyy");
            }
            else if (col.Name == "Status")
            {
                // Status codes 1 to 4 get a label with an icon; any other value is shown as
                // stored.
                e.Value = e.Value.ToString() switch { "1" => "✅ Aktivno", "2" => "💰 Prodano", "3" => "🗑️ Rashodovano", "4" => "✖️ Otpisano", _ => e.Value };
            }
            else if (col.Name == "StopaAmortizacije" && decimal.TryParse(e.Value.ToString(), out decimal stopa))
                e.Value = stopa.ToString("N2") + " %";

            // Highlight sadašnja vrijednost ispod 10% nabavne
            if (col.Name == "SadašnjaVrijednost")
            {
                // The raw cell values of the same row are read here, because formatting changes
                // only the displayed text. If either value fails to parse, the colour is left as
                // it was.
                if (decimal.TryParse(_grid.Rows[e.RowIndex].Cells["NabavnaVrijednost"].Value?.ToString(), out decimal nabavna))
                    if (decimal.TryParse(_grid.Rows[e.RowIndex].Cells["IspravkaVrijednosti"].Value?.ToString(), out decimal ispravka))
                    {
                        // The remaining share is computed from purchase value minus write-down,
                        // not from the displayed current value. For example, 1000 with 950 written
                        // down gives 5, which is red; 750 written down gives 25, orange; 500
                        // written down gives 50, dark green. A purchase value of zero gives 0,
                        // which is red.
                        decimal pct = nabavna > 0 ? (nabavna - ispravka) / nabavna * 100 : 0;
                        if (pct < 10) _grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Style.ForeColor = Color.Red;
                        else if (pct < 30) _grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Style.ForeColor = Color.DarkOrange;
                        else _grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Style.ForeColor = Color.DarkGreen;
                    }
            }
        }

        /// <summary>
        /// Only values that parse are added, so rows with empty or non-numeric amounts add nothing
        /// to the totals, though they are still counted in the record total.
        /// </summary>
        private void AzurirajSumarni(DataTable dt)
        {
            decimal nabavna = 0, sadašnja = 0;
            foreach (DataRow r in dt.Rows)
            {
                if (decimal.TryParse(r["NabavnaVrijednost"].ToString(), out decimal n)) nabavna += n;
                if (decimal.TryParse(r["SadašnjaVrijednost"].ToString(), out decimal s)) sadašnja += s;
            }
            _lblBroj.Text = $"Broj zapisa: {dt.Rows.Count}";
            _lblUkupno.Text = $"Ukupna nabavna: {nabavna:N2} KM  |  Ukupna sadašnja: {sadašnja:N2} KM";
        }

        /// <summary>
        /// Returns -1 when no row is selected or the selected row has no ID; callers treat any
        /// negative result as "nothing chosen".
        /// </summary>
        private int DobaviSelektovaniID()
        {
            if (_grid.SelectedRows.Count == 0) return -1;
            var row = (_grid.SelectedRows[0].DataBoundItem as DataRowView)?.Row;
            if (row == null || row["ID"] == DBNull.Value) return -1;
            return Convert.ToInt32(row["ID"]);
        }

        private void NovoSredstvo()
        {
            // This passes 0 where editing passes the selected row's ID.
            var f = new OsnovnoSredstvoForm(0);
            // The grid reloads whenever the dialog closes, whether or not anything was saved.
            f.FormClosed += (s, e) => UcitajPodatke();
            f.ShowDialog();
        }

        private void UrediSredstvo()
        {
            int id = DobaviSelektovaniID(); if (id < 0) { MessageBox.Show("Odaberite sredstvo!", "Upozorenje", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            var f = new OsnovnoSredstvoForm(id);
            f.FormClosed += (s, e) => UcitajPodatke();
            f.ShowDialog();
        }

        private void ObrisiSredstvo()
        {
            // With no selection, this returns without any message, unlike edit and card.
            int id = DobaviSelektovaniID(); if (id < 0) return;
            if (MessageBox.Show("Sigurno želite obrisati ovo sredstvo?", "Potvrda", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // The reload runs only if the delete does not throw; on error, the message is
                // shown and the grid keeps its current rows.
                try { _dal.ObrisiSredstvo(id); UcitajPodatke(); }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }

        private void OtvoriKarticu()
        {
            int id = DobaviSelektovaniID(); if (id < 0) { MessageBox.Show("Odaberite sredstvo!", "Upozorenje", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // The card opens modally, and the grid is not reloaded afterwards.
            new KarticaSredstvaForm(id).ShowDialog();
        }

        private void IzvozUExcel()
        {
            // The suggested file name carries the current date in yyyyMMdd form.
            var sfd = new SaveFileDialog { Filter = "Excel|*.xlsx", FileName = $"OsnovnaSredstva_{DateTime.Now:yyyyMMdd}.xlsx", Title = "Izvoz u Excel" };
            if (sfd.ShowDialog() == DialogResult.OK) { MessageBox.Show("Izvoz u Excel je implementiran u Reports modulu.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }

        /// <summary>
        /// Every action button shares this size and borderless flat style; callers set only the
        /// colour, handler and Location.
        /// </summary>
        private Button IzgradiDugme(string text, Color boja, EventHandler handler)
        {
            var btn = new Button { Text = text, Size = new Size(105, 29), BackColor = boja, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            btn.FlatAppearance.BorderSize = 0;
            btn.Click += handler;
            return btn;
        }
    }
}
