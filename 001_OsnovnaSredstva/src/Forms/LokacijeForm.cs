/*
 * Maintains the OS_Lokacije table from one window: a read-only grid lists every location by name,
 * and a bottom panel edits one record at a time. Selecting a grid row copies its ID, name and
 * address into the panel. _editID then decides whether Save runs an UPDATE for that ID or an
 * INSERT when it is 0. Save and delete both go through the shared DatabaseManager instance, reload
 * the grid with UcitajPodatke and reset _editID and the text boxes. The Novi button only resets
 * that state, so the next save inserts.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using OsnovnaSredstva.Database;

namespace OsnovnaSredstva.Forms
{
    public class LokacijeForm : Form
    {
        DataGridView _grid;
        TextBox _txtNaziv, _txtAdresa;
        Button _btnSpremi, _btnNovi, _btnObrisi;
        /// <summary>
        /// Primary key of the record shown in the edit panel; 0 means no row is chosen, so Save
        /// inserts and Obriši does nothing.
        /// </summary>
        int _editID;
        readonly DatabaseManager _db = DatabaseManager.Instance;

        public LokacijeForm()
        {
            Text          = "📍  Lokacije";
            Size          = new Size(700, 480);
            StartPosition = FormStartPosition.CenterParent;
            Font          = new Font("Segoe UI", 9f);

            var pnlTop = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.FromArgb(30, 64, 115) };
            new Label { Text = "  📍  Lokacije", ForeColor = Color.White,
                Dock = DockStyle.Fill, Font = new Font("Segoe UI", 12f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }.Also(l => pnlTop.Controls.Add(l));

            // Edit panel
            var pnlEdit = new Panel { Dock=DockStyle.Bottom, Height=110, BackColor=Color.FromArgb(245,247,250), Padding=new Padding(10) };
            pnlEdit.Controls.Add(new Label { Text="Naziv:", Location=new Point(10,14), AutoSize=true });
            _txtNaziv = new TextBox { Location=new Point(75,11), Width=260, Height=23 };
            pnlEdit.Controls.Add(_txtNaziv);
            pnlEdit.Controls.Add(new Label { Text="Adresa:", Location=new Point(10,46), AutoSize=true });
            _txtAdresa = new TextBox { Location=new Point(75,43), Width=380, Height=23 };
            pnlEdit.Controls.Add(_txtAdresa);

            _btnSpremi = Btn("💾  Spremi",  Color.FromArgb(39,174,96),  10, 75, 110);
            _btnNovi   = Btn("➕  Novi",    Color.FromArgb(52,152,219),  128, 75, 90);
            _btnObrisi = Btn("🗑️  Obriši",  Color.FromArgb(231,76,60),   226, 75, 90);
            _btnSpremi.Click += BtnSpremi_Click;
            // Starting a new entry only resets _editID to 0 and empties the boxes; nothing is
            // written to the database until Save is clicked.
            _btnNovi.Click   += (s,e) => { _editID=0; _txtNaziv.Clear(); _txtAdresa.Clear(); _txtNaziv.Focus(); };
            _btnObrisi.Click += BtnObrisi_Click;
            pnlEdit.Controls.AddRange(new Control[]{_btnSpremi,_btnNovi,_btnObrisi});

            _grid = new DataGridView
            {
                Dock=DockStyle.Fill, ReadOnly=true, AllowUserToAddRows=false,
                AllowUserToDeleteRows=false, SelectionMode=DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor=Color.White, BorderStyle=BorderStyle.None,
                RowHeadersVisible=false, ColumnHeadersHeight=30,
                RowTemplate = { Height = 25 },
                ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle {
                    BackColor=Color.FromArgb(30,64,115), ForeColor=Color.White,
                    Font=new Font("Segoe UI",9f,FontStyle.Bold)},
                AlternatingRowsDefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.FromArgb(248,250,255)},
            };
            // Handling this event keeps the grid from showing its default error dialog when a cell
            // value can't be displayed.
            _grid.DataError += (s,e) => e.Cancel=true;
            _grid.SelectionChanged += (s,e) => {
                if (_grid.SelectedRows.Count==0) return;
                // Each row is bound to a DataRowView of the table UcitajPodatke loads, so the
                // hidden ID column can still be read here.
                var row = (_grid.SelectedRows[0].DataBoundItem as DataRowView)?.Row;
                if (row == null) return;
                // For example, selecting a row with ID 7 sets _editID to 7, so the next Save
                // updates that row instead of inserting a new one.
                _editID = Convert.ToInt32(row["ID"]);
                _txtNaziv.Text = row["Naziv"].ToString()!;
                _txtAdresa.Text = row["Adresa"].ToString()!;
            };

            // The Fill grid is added before the docked panels, so the top and bottom panels are
            // laid out first and the grid takes the space left between them.
            Controls.Add(_grid);
            Controls.Add(pnlEdit);
            Controls.Add(pnlTop);
            UcitajPodatke();
            Helpers.HelpService.Attach(this, "sifarnici.html");
        }

        void UcitajPodatke()
        {
            try
            {
                // Unbinding and dropping the columns makes the grid regenerate its columns from
                // the new table instead of keeping those from the previous binding.
                _grid.DataSource = null;
                _grid.Columns.Clear();
                // ISNULL turns a missing address into an empty string, so the grid and the edit
                // box show blank text rather than a database null.
                var dt = _db.IzvrsiUpit("SELECT ID, Naziv, ISNULL(Adresa,'') AS Adresa FROM OS_Lokacije ORDER BY Naziv");
                _grid.DataSource = dt;
                // The width and visibility lookups by column name run only when at least three
                // columns were generated, so a short result doesn't throw on a missing column.
                if (_grid.Columns.Count >= 3)
                {
                    _grid.Columns["ID"].Visible = false;
                    _grid.Columns["Naziv"].Width = 220;
                    _grid.Columns["Adresa"].Width = 400;
                }
            }
            catch (Exception ex) { MessageBox.Show($"Greška: {ex.Message}", "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        void BtnSpremi_Click(object? sender, EventArgs e)
        {
            // A name that is empty or only whitespace stops the save with a warning before any
            // database call.
            if (string.IsNullOrWhiteSpace(_txtNaziv.Text)) { MessageBox.Show("Unesite naziv lokacije!", "Upozorenje", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            try
            {
                // _editID picks the statement: a positive value updates that row and 0 inserts a
                // new one. Both store trimmed text, so an empty address is saved as an empty
                // string.
                if (_editID > 0)
                    _db.IzvrsiNaredbu("UPDATE OS_Lokacije SET Naziv=@n, Adresa=@a WHERE ID=@id",
                        new SqlParameter("@n", _txtNaziv.Text.Trim()), new SqlParameter("@a", _txtAdresa.Text.Trim()), new SqlParameter("@id", _editID));
                else
                    _db.IzvrsiNaredbu("INSERT INTO OS_Lokacije (Naziv, Adresa) VALUES (@n, @a)",
                        new SqlParameter("@n", _txtNaziv.Text.Trim()), new SqlParameter("@a", _txtAdresa.Text.Trim()));
                UcitajPodatke();
                // Rebinding can select a row and refill the panel through SelectionChanged. The
                // selection is therefore cleared first and the fields reset afterwards, which
                // leaves the form ready for a new entry.
                _grid.ClearSelection();
                _editID = 0; _txtNaziv.Clear(); _txtAdresa.Clear();
            }
            catch (Exception ex) { MessageBox.Show($"Greška: {ex.Message}", "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        void BtnObrisi_Click(object? sender, EventArgs e)
        {
            // With no record loaded there is nothing to delete, so the click is ignored silently.
            if (_editID <= 0) return;
            if (MessageBox.Show($"Obrisati lokaciju '{_txtNaziv.Text}'?", "Potvrda", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                try
                {
                    _db.IzvrsiNaredbu("DELETE FROM OS_Lokacije WHERE ID=@id", new SqlParameter("@id", _editID));
                    // State is reset before the reload; a row the grid selects when it is rebound
                    // fills the panel again through SelectionChanged.
                    _editID = 0; _txtNaziv.Clear(); _txtAdresa.Clear(); UcitajPodatke();
                }
                catch (Exception ex) { MessageBox.Show($"Greška: {ex.Message}", "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }

        /// <summary>
        /// Builds a borderless flat button with white text, the given background colour, position
        /// and width, and a fixed height of 26.
        /// </summary>
        Button Btn(string t, Color bg, int x, int y, int w)
        {
            var b = new Button { Text=t, Location=new Point(x,y), Size=new Size(w,26), BackColor=bg, ForeColor=Color.White, FlatStyle=FlatStyle.Flat };
            b.FlatAppearance.BorderSize=0; return b;
        }
    }
}
