/*
 * Shows the company's master data read-only and lets only the inventory-number prefix be edited
 * and saved. The constructor asks the shared DatabaseManager for the company record once and uses
 * its Ucitano flag to pick a green or orange status line. It then lays out one labelled read-only
 * box per value through Polje, with a running y coordinate stacking the rows from top to bottom.
 * The prefix is read from and written to the setting named PrefixInv, falling back to "OS-" when
 * reading it throws.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using OsnovnaSredstva.Database;

namespace OsnovnaSredstva.Forms
{
    public class PodaciKompanijeForm : Form
    {
        readonly DatabaseManager _db = DatabaseManager.Instance;

        public PodaciKompanijeForm()
        {
            Text = "⚙️  Podaci kompanije — Elsoftdoo Finans";
            Size = new Size(560, 580);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            var pnlTop = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.FromArgb(30, 64, 115) };
            new Label { Text = "  ⚙️  Podaci kompanije", ForeColor = Color.White,
                Dock = DockStyle.Fill, Font = new Font("Segoe UI", 12f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }.Also(l => pnlTop.Controls.Add(l));

            // Running vertical position for the absolutely placed controls; each step below moves
            // it down by the height of the row just added.
            int y = 18;

            // Indikacija izvora
            string izvorInfo = "";
            Color izvorColor = Color.Gray;
            // Called only once, so the boxes below show the values as they were loaded and do not
            // refresh while the form stays open.
            var obrotia = _db.DobaviObrotiaPodatke();
            // Ucitano only changes the status text and colour; the fields below are filled from
            // the same object either way.
            if (obrotia.Ucitano)
                { izvorInfo = "✅  Podaci učitani automatski iz tabele Podesenja (Elsoftdoo Finans)"; izvorColor = Color.DarkGreen; }
            else
                { izvorInfo = "⚠️  Tabela Podesenja nije dostupna — podaci nisu učitani"; izvorColor = Color.DarkOrange; }

            var lblIzvor = new Label {
                Text = izvorInfo, Location = new Point(20, y), AutoSize = true,
                ForeColor = izvorColor, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
            };
            Controls.Add(lblIzvor);
            y += 38;

            // Podaci (read-only, dolaze iz baze)
            Polje("Naziv kompanije:",  obrotia.Naziv,           20, 175, 320, y, true); y += 32;
            Polje("Adresa:",           obrotia.Adresa,          20, 175, 320, y, true); y += 32;
            Polje("Mjesto/Grad:",      obrotia.Mjesto,          20, 175, 320, y, true); y += 32;
            Polje("PDV broj:",         obrotia.PDVBroj,         20, 175, 320, y, true); y += 32;
            Polje("ID broj:",          obrotia.IDBroj,          20, 175, 320, y, true); y += 32;
            Polje("Konto dobavljača:", obrotia.KontoDobavljaca, 20, 175, 320, y, true); y += 32;
            Polje("Konto kupaca:",     obrotia.KontoKupaca,     20, 175, 320, y, true); y += 32;
            Polje("Poslovna godina:",  obrotia.Godina.ToString(),20,175,320, y, true); y += 40;

            // The 1-pixel divider is drawn 8 pixels above the prefix row, which puts it at y 312
            // in the layout worked out above.
            var linija = new Panel { Location = new Point(20, y-8), Size = new Size(480, 1), BackColor = Color.LightGray };
            Controls.Add(linija);

            // Prefix — editabilan
            var l2 = new Label { Text = "Prefix inv. broja:", Location = new Point(20, y + 3), AutoSize = true,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            Controls.Add(l2);
            var txtPrefix = new TextBox { Location = new Point(175, y), Width = 100 };
            // Any exception while reading the setting leaves "OS-" in the box; that value is
            // stored only if the user then clicks the save button.
            try { txtPrefix.Text = _db.DobaviPodešavanje("PrefixInv"); }
            catch { txtPrefix.Text = "OS-"; }
            Controls.Add(txtPrefix);
            Controls.Add(new Label { Text = "(npr. OS-, INV-) — ovo se mijenja ovdje",
                Location = new Point(283, y + 3), AutoSize = true,
                ForeColor = Color.Gray, Font = new Font("Segoe UI", 8f) });
            y += 42;

            var btnSpremi = new Button { Text = "💾  Spremi prefix", Location = new Point(175, y), Size = new Size(145, 30),
                BackColor = Color.FromArgb(39, 174, 96), ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            btnSpremi.FlatAppearance.BorderSize = 0;
            // Saves the trimmed prefix under PrefixInv and reports either success or the error
            // text in a message box.
            btnSpremi.Click += (s, e) => {
                try
                {
                    _db.SačuvajPodešavanje("PrefixInv", txtPrefix.Text.Trim());
                    MessageBox.Show("Prefix inventarnog broja sačuvan!","OK",MessageBoxButtons.OK,MessageBoxIcon.Information);
                }
                catch(Exception ex){ MessageBox.Show($"Greška:\n{ex.Message}","Greška",MessageBoxButtons.OK,MessageBoxIcon.Error); }
            };
            Controls.Add(btnSpremi);

            var btnZatvori = new Button { Text = "Zatvori", Location = new Point(330, y), Size = new Size(80, 30),
                FlatStyle = FlatStyle.Flat };
            btnZatvori.Click += (s, e) => Close();
            Controls.Add(btnZatvori);

            Controls.Add(pnlTop);
        }

        /// <summary>
        /// Adds a label at (lx, y+3), moved 3 pixels down to line up with the box text, and a
        /// w-pixel text box at (cx, y). readOnly selects a grey background and regular font;
        /// otherwise the box gets the window colour and bold text. Every call in this form passes
        /// true.
        /// </summary>
        void Polje(string label, string vrijednost, int lx, int cx, int w, int y, bool readOnly)
        {
            Controls.Add(new Label { Text = label, Location = new Point(lx, y + 3), AutoSize = true });
            var txt = new TextBox
            {
                Location = new Point(cx, y), Width = w, Text = vrijednost,
                ReadOnly = readOnly,
                BackColor = readOnly ? Color.FromArgb(240, 243, 248) : SystemColors.Window,
                Font = new Font("Segoe UI", 9f, readOnly ? FontStyle.Regular : FontStyle.Bold)
            };
            Controls.Add(txt);
        }
    }
}
