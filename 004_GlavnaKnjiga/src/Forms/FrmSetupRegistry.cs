using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using NorneRia.Helpers;

namespace NorneRia.Forms
{
    /// <summary>
    /// Modal dialog that edits the per-user database server and database name, then closes with OK
    /// only after the values have been saved.
    /// </summary>
    public class FrmSetupRegistry : Form
    {
        /// <summary>
        /// Read by both click handlers when they are clicked, not when the form is built, so they
        /// always use what the user typed last.
        /// </summary>
        private TextBox txtServer;
        private TextBox txtBaza;

        public FrmSetupRegistry()
        {
            Text            = "Postavljanje konekcije na bazu";
            Size            = new Size(500, 260);
            StartPosition   = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            MinimizeBox     = false;
            Font            = new Font("Segoe UI", 9);

            // Ucitaj postojeće vrijednosti iz registry-ja
            string postojeciServer = "";
            // These are kept for the test handler, which writes them back after a trial
            // connection.
            string postojeciBaza   = "";
            // Any exception while reading leaves both values blank. A missing key gives null,
            // which the ?. operators also turn into blanks.
            try
            {
                using (RegistryKey key =
                    Registry.CurrentUser.OpenSubKey(@"Software\Ixlevik\Finans\Server"))
                {
                    postojeciServer = key?.GetValue("Lokacija")?.ToString() ?? "";
                    postojeciBaza   = key?.GetValue("Baza")?.ToString() ?? "";
                }
            }
            catch { }

            var pnlMain = new Panel
            {
                Dock    = DockStyle.Fill,
                Padding = new Padding(20, 16, 20, 8)
            };

            // Running top offset: each label adds 20 and each text box adds 32. So the server
            // label sits at 0, its box at 20, the database label at 52, its box at 72, and the
            // hint at 104.
            int y = 0;
            pnlMain.Controls.Add(new Label
            {
                Text = "Server (naziv/instanca ili IP):",
                Left = 0, Top = y, AutoSize = true
            }); y += 20;

            txtServer = new TextBox
            {
                Left  = 0, Top = y, Width = 440,
                Text  = postojeciServer
            };
            pnlMain.Controls.Add(txtServer); y += 32;

            pnlMain.Controls.Add(new Label
            {
                Text = "Naziv baze podataka:",
                Left = 0, Top = y, AutoSize = true
            }); y += 20;

            // When no database name is stored, the box is filled with "EL2024" instead of being
            // left empty.
            txtBaza = new TextBox
            {
                Left  = 0, Top = y, Width = 440,
                Text  = string.IsNullOrEmpty(postojeciBaza) ? "EL2024" : postojeciBaza
            };
            pnlMain.Controls.Add(txtBaza); y += 32;

            pnlMain.Controls.Add(new Label
            {
                Text      = "Primjer servera:  PC-IME\\SQLEXPRESS   ili   192.168.1.100",
                Left      = 0, Top = y, AutoSize = true,
                ForeColor = Color.FromArgb(100, 100, 100),
                Font      = new Font("Segoe UI", 8, FontStyle.Italic)
            });

            // Dugmad
            var pnlBtn = new FlowLayoutPanel
            {
                Dock          = DockStyle.Bottom,
                Height        = 48,
                FlowDirection = FlowDirection.LeftToRight,
                Padding       = new Padding(16, 8, 8, 8)
            };

            var btnTest = new Button
            {
                Text   = "Test konekcije",
                Width  = 120, Height = 30
            };
            // The entered values are tested without keeping them. They are written, the cached
            // instance is reset so it is rebuilt from them, the test runs, and then the values
            // read at load time are written back and the instance is reset again.
            btnTest.Click += (s, e) =>
            {
                // Only the server is required; a blank database name is passed through as an empty
                // string.
                if (string.IsNullOrWhiteSpace(txtServer.Text))
                {
                    MessageBox.Show("Unesite server!");
                    return;
                }
                // Privremeno upiši u registry i testiraj
                DatabaseManager.UpisiRegistry(txtServer.Text.Trim(), txtBaza.Text.Trim());
                DatabaseManager.ResetInstance();
                bool ok = DatabaseManager.Instance.TestKonekcije(out string msg);
                // If the stored values were absent at load time, blanks are written here rather
                // than the key being left as it was.
                DatabaseManager.UpisiRegistry(postojeciServer, postojeciBaza);
                DatabaseManager.ResetInstance();
                MessageBox.Show(msg, ok ? "Uspješno" : "Greška",
                    MessageBoxButtons.OK,
                    ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            };

            var btnSaveClose = new Button
            {
                Text      = "Sačuvaj i zatvori",
                Width     = 140, Height = 30,
                BackColor = Color.FromArgb(24, 95, 165),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnSaveClose.FlatAppearance.BorderSize = 0;
            // The reset after writing makes the next use of DatabaseManager.Instance connect with
            // the saved values.
            btnSaveClose.Click += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(txtServer.Text))
                {
                    MessageBox.Show("Unesite server!"); return;
                }
                DatabaseManager.UpisiRegistry(txtServer.Text.Trim(), txtBaza.Text.Trim());
                DatabaseManager.ResetInstance();
                DialogResult = DialogResult.OK;
                Close();
            };

            // With DialogResult set, a click closes a modal dialog and returns Cancel without
            // needing a handler.
            var btnCancel = new Button
            {
                Text   = "Otkaži",
                Width  = 80, Height = 30,
                DialogResult = DialogResult.Cancel
            };

            pnlBtn.Controls.AddRange(new Control[] { btnTest, btnSaveClose, btnCancel });

            // The fill panel is added first so the bottom-docked button panel claims its strip
            // first, and the fill panel then takes only the space that remains.
            Controls.Add(pnlMain);
            Controls.Add(pnlBtn);
        }
    }
}
