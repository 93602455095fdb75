/*
 * Lets the user edit the account rules that the dashboard uses for its KPI figures, with one text
 * box per figure. The constructor builds the layout first and then fills the boxes from
 * DashboardPostavke.Ucitaj(). This order is required because Postavi writes into the text boxes
 * that Izgradi creates. Snimi copies the trimmed texts into a new DashboardPostavke, calls its
 * Snimi and marks the dialog as saved with DialogResult.OK. Vrati početne only refills the boxes
 * with a default-constructed DashboardPostavke, and Odustani closes without changing Sacuvano.
 */
using NorneRia.Helpers;
using System.Drawing;
using System.Windows.Forms;

namespace NorneRia.Forms {
    /// <summary>
    /// Jednostavan dijalog za konta/grupe koje ulaze u Dashboard KPI pokazatelje.
    /// </summary>
    public class FrmDashboardPostavke : Form {
        /// <summary>
        /// Created in Izgradi through DodajRed. Each box holds one rule string exactly as typed,
        /// and this form does not parse or check the prefix syntax described in the header.
        /// </summary>
        private TextBox txtPrihodi, txtRashodi, txtGotovina, txtPotraz, txtObav,
            txtAktiva, txtPasiva;

        /// <summary>
        /// Stays false unless Snimi runs to the end, so cancelling or closing the window leaves it
        /// false.
        /// </summary>
        public bool Sacuvano { get; private set; }

        public FrmDashboardPostavke() {
            Text = "Postavke Dashboarda — konta i grupe";
            Width = 720; Height = 500;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9f);
            BackColor = Color.White;
            // A failure while setting the icon is ignored, so the dialog still opens.
            try { AppHelper.PostaviIkonu(this); } catch { }

            // Must come before Ucitaj, because Postavi would otherwise write into text boxes that
            // do not exist yet.
            Izgradi();
            Ucitaj();
        }

        private void Izgradi() {
            // ── Zaglavlje ──────────────────────────────────────────
            var lblZagl = new Label {
                Dock = DockStyle.Top,
                Height = 58,
                Padding = new Padding(14, 10, 10, 0),
                Text = "Podesite koja konta ulaze u KPI pokazatelje\r\n" +
                       "Više prefiksa: 20;21   •   !209 = izuzmi 209*   •   =2000 = samo tačno konto 2000",
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.FromArgb(35, 55, 85),
                BackColor = Color.FromArgb(240, 245, 253)
            };
            Controls.Add(lblZagl);

            // ── Tabela ─────────────────────────────────────────────
            var tbl = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                Padding = new Padding(18),
                ColumnCount = 3,
                RowCount = 8,
                BackColor = Color.White
            };
            // Three columns: a fixed 205 px for the caption, the remaining width for the text box,
            // and a fixed 195 px for the sign rule of the figure.
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 205));
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 195));
            // Eight fixed 40 px rows: seven settings rows (0–6) and the note in row 7.
            for (int i = 0; i < 8; i++) tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));

            txtPrihodi = DodajRed(tbl, 0, "Prihodi", "Potražuje − Duguje, promet perioda");
            txtRashodi = DodajRed(tbl, 1, "Rashodi", "Duguje − Potražuje, promet perioda");
            txtGotovina = DodajRed(tbl, 2, "Gotovina / banke", "Duguje − Potražuje, stanje do datuma");
            txtPotraz = DodajRed(tbl, 3, "Potraživanja kupaca", "Duguje − Potražuje, stanje do datuma");
            txtObav = DodajRed(tbl, 4, "Obaveze dobavljačima", "Potražuje − Duguje, stanje do datuma");
            txtAktiva = DodajRed(tbl, 5, "Aktiva", "Duguje − Potražuje, stanje do datuma");
            txtPasiva = DodajRed(tbl, 6, "Pasiva", "Potražuje − Duguje, stanje do datuma");

            var lblNapomena = new Label {
                Text = "Dashboard koristi ove postavke i za mjesečni grafikon prihoda/rashoda. " +
                       "Promjena ne mijenja kontni plan ni bazu.",
                Dock = DockStyle.Fill,
                ForeColor = Color.DimGray,
                TextAlign = ContentAlignment.MiddleLeft
            };
            tbl.Controls.Add(lblNapomena, 0, 7);
            tbl.SetColumnSpan(lblNapomena, 3);
            Controls.Add(tbl);
            // Docking is laid out from the back of the z-order to the front. Bringing the Fill
            // table to the front makes it take only the space left after the top header and the
            // bottom button panel; without this it would be sized before them and overlap them.
            tbl.BringToFront();

            // ── Dugmad ─────────────────────────────────────────────
            var pnl = new FlowLayoutPanel {
                Dock = DockStyle.Bottom,
                Height = 50,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(8),
                BackColor = Color.FromArgb(245, 247, 251)
            };
            // With RightToLeft flow, the first button added sits rightmost: Snimi on the right,
            // then Odustani, then Vrati početne on the left.
            var btnSnimi = Btn("Snimi", Color.FromArgb(24, 95, 165));
            var btnReset = Btn("Vrati početne", Color.FromArgb(100, 110, 125));
            var btnOdustani = Btn("Odustani", Color.FromArgb(80, 80, 80));
            btnSnimi.Click += (s, e) => Snimi();
            btnReset.Click += (s, e) => Postavi(new DashboardPostavke());
            btnOdustani.Click += (s, e) => Close();
            pnl.Controls.Add(btnSnimi);
            pnl.Controls.Add(btnOdustani);
            pnl.Controls.Add(btnReset);
            Controls.Add(pnl);
        }

        /// <summary>
        /// Fills row r with the bold caption in column 0, a monospaced text box in column 1 and the
        /// grey description in column 2. It returns the text box so the caller can keep it in a
        /// field.
        /// </summary>
        private TextBox DodajRed(TableLayoutPanel p, int r, string naziv, string opis) {
            p.Controls.Add(new Label {
                Text = naziv,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            }, 0, r);
            var txt = new TextBox {
                Dock = DockStyle.Fill,
                Margin = new Padding(3, 8, 8, 6),
                Font = new Font("Consolas", 10f)
            };
            p.Controls.Add(txt, 1, r);
            p.Controls.Add(new Label {
                Text = opis,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.DimGray,
                Font = new Font("Segoe UI", 8f)
            }, 2, r);
            return txt;
        }

        private Button Btn(string text, Color bg) => new Button {
            Text = text,
            Width = 115,
            Height = 30,
            FlatStyle = FlatStyle.Flat,
            BackColor = bg,
            ForeColor = Color.White
        };

        private void Ucitaj() => Postavi(DashboardPostavke.Ucitaj());

        private void Postavi(DashboardPostavke p) {
            txtPrihodi.Text = p.Prihodi;
            txtRashodi.Text = p.Rashodi;
            txtGotovina.Text = p.Gotovina;
            txtPotraz.Text = p.PotrazivanjaKupaca;
            txtObav.Text = p.ObavezeDobavljacima;
            txtAktiva.Text = p.Aktiva;
            txtPasiva.Text = p.Pasiva;
        }

        private void Snimi() {
            new DashboardPostavke {
                // Surrounding spaces are removed before saving, so a box containing only spaces is
                // saved as an empty string.
                Prihodi = txtPrihodi.Text.Trim(),
                Rashodi = txtRashodi.Text.Trim(),
                Gotovina = txtGotovina.Text.Trim(),
                PotrazivanjaKupaca = txtPotraz.Text.Trim(),
                ObavezeDobavljacima = txtObav.Text.Trim(),
                Aktiva = txtAktiva.Text.Trim(),
                Pasiva = txtPasiva.Text.Trim()
            }.Snimi();
            Sacuvano = true;
            // Setting DialogResult on a modal dialog ends ShowDialog with OK.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
