/*
 * Shows the database connection settings stored under a current-user registry key in a
 * fixed-layout dialog, and offers a button that tries to open a SQL Server connection with them.
 * The constructor builds the controls, then fills the value list and a connection-string preview
 * through UcitajRegistry. The button's click handler rereads the key on its own and builds a full
 * connection string, including the stored password. Both paths report into the same status label,
 * so whichever runs last sets its text. In the list and the preview the password appears only as
 * asterisks.
 */
using Microsoft.Win32;
using System;
using System.Drawing;
using System.Windows.Forms;
namespace OsnovnaSredstva.Forms
{
    public class RegistryDebugForm : Form
    {
        /// <summary>
        /// The path is relative to HKEY_CURRENT_USER, and both readers open it read-only through
        /// OpenSubKey.
        /// </summary>
        private const string REG_PATH = @"Software\Elsoftdoo\Finans\Server";

        public RegistryDebugForm()
        {
            Text = "🔍  Registry Debug — Konekcija";
            Size = new Size(580, 420); StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9.5f);

            // Every control sits on this one panel at absolute coordinates, so moving one control
            // means adjusting the Location of those below it.
            var p = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20) };

            // Naslov
            p.Controls.Add(new Label
            {
                Text = "Registry vrijednosti — Elsoftdoo Finans konekcija",
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 64, 115),
                Location = new Point(20, 15),
                AutoSize = true
            });

            p.Controls.Add(new Label
            {
                Text = @"Putanja: HKEY_CURRENT_USER\Software\Elsoftdoo\Finans\Server",
                ForeColor = Color.Gray,
                Font = new Font("Courier New", 8.5f),
                Location = new Point(20, 42),
                AutoSize = true
            });

            // Tabela registry vrijednosti
            var lst = new ListView
            {
                Location = new Point(20, 75),
                Size = new Size(520, 180),
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                Font = new Font("Segoe UI", 9.5f)
            };
            // UcitajRegistry fills three columns per row: the value name, the value as shown, and
            // a status text.
            lst.Columns.Add("Registry ključ", 140);
            lst.Columns.Add("Pročitana vrijednost", 230);
            lst.Columns.Add("Status", 100);
            p.Controls.Add(lst);

            // Connection string preview
            var txtCS = new TextBox
            {
                Location = new Point(20, 270),
                Size = new Size(520, 60),
                Multiline = true,
                ReadOnly = true,
                BackColor = Color.FromArgb(240, 243, 248),
                Font = new Font("Courier New", 8f),
                ScrollBars = ScrollBars.Vertical
            };
            p.Controls.Add(new Label
            {
                Text = "Connection string (lozinka skrivena):",
                Location = new Point(20, 252),
                AutoSize = true,
                ForeColor = Color.Gray
            });
            p.Controls.Add(txtCS);

            // Status & Debug
            var lblStatus = new Label
            {
                Location = new Point(20, 340),
                AutoSize = true,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            p.Controls.Add(lblStatus);

            // Testiraj konekciju dugme
            var bTestiraj = new Button
            {
                Text = "🔌  Testiraj konekciju",
                Location = new Point(20, 360),
                Size = new Size(180, 30),
                BackColor = Color.FromArgb(30, 64, 115),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            bTestiraj.FlatAppearance.BorderSize = 0;

            // Runs before the panel is added to the form; it only needs references to these three
            // controls, not a visible form.
            UcitajRegistry(lst, txtCS, lblStatus);

            bTestiraj.Click += (s, e) =>
            {
                // A missing key or value leaves these null, which interpolates as empty text; any
                // failure that Open then raises is caught and shown instead of being thrown.
                string lok = null, baz = null, lozinka = null;
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(REG_PATH))
                    {
                        lok    = k?.GetValue("Lokacija")?.ToString();
                        baz    = k?.GetValue("Baza")?.ToString();
                        lozinka= k?.GetValue("dba05")?.ToString();
                    }
                    // The 10-second connect timeout bounds how long Open can block the UI thread.
                    string cs = $"Server={lok};Database={baz};User Id=sa;Password={lozinka};Connect Timeout=10;";
                    using (var conn = new System.Data.SqlClient.SqlConnection(cs))
                    {
                        conn.Open();
                        // ServerVersion is the version string reported by the connected server.
                        lblStatus.Text = $"✅  Konekcija uspješna!  Server: {conn.ServerVersion}";
                        lblStatus.ForeColor = Color.DarkGreen;
                    }
                }
                catch (Exception ex)
                {
                    // Shortens the message to at most 80 characters. Math.Min keeps Substring in
                    // range for shorter messages, so a 30-character message is shown whole.
                    lblStatus.Text = $"❌  {ex.Message.Substring(0, Math.Min(80, ex.Message.Length))}";
                    lblStatus.ForeColor = Color.Red;
                }
            };

            p.Controls.Add(bTestiraj);
            Controls.Add(p);

            // Automatski testiraj ako je moguće
            bTestiraj.PerformClick();
        }

        /// <summary>
        /// Adds one list row per name in kljucevi and writes a preview built from Lokacija and
        /// Baza, with a fixed mask in place of the password. If the key is missing, it sets the
        /// status and returns before writing the preview, which stays unchanged. Any exception puts
        /// its full message into the status label.
        /// </summary>
        private void UcitajRegistry(ListView lst, TextBox txtCS, Label lblStatus)
        {
            // Clearing first keeps rows from doubling if the method runs more than once.
            lst.Items.Clear();
            // The array order is the row order in the list. Lokacija and Baza feed the preview,
            // and the other names are only listed.
            string[] kljucevi = { "Lokacija", "Baza", "dba05", "APIUSER", "BrojDok", "BrojForme" };
            string sv = "", bazaV = "";

            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(REG_PATH))
                {
                    if (k == null)
                    {
                        lblStatus.Text = $"❌  Registry ključ ne postoji: HKCU\\{REG_PATH}";
                        lblStatus.ForeColor = Color.Red;
                        return;
                    }

                    foreach (var kljuc in kljucevi)
                    {
                        // A missing value becomes an empty string, so it gets the warning status
                        // rather than raising an error.
                        string val = k.GetValue(kljuc)?.ToString() ?? "";
                        // A non-empty dba05 value is replaced by one asterisk per character plus a
                        // marker, so a 6-character value shows as six asterisks followed by
                        // "(skriveno)". An empty value stays empty.
                        string shown = kljuc == "dba05" && val.Length > 0 ? new string('*', val.Length) + "  (skriveno)" : val;
                        // A whitespace-only value counts as empty, the same test that gives the
                        // row its orange-red colour below.
                        string status = string.IsNullOrWhiteSpace(val) ? "⚠ Prazno" : "✅ OK";
                        var item = new ListViewItem(kljuc);
                        item.SubItems.Add(shown);
                        item.SubItems.Add(status);
                        item.ForeColor = string.IsNullOrWhiteSpace(val) ? Color.OrangeRed : Color.Black;
                        lst.Items.Add(item);

                        // Captured in the same loop, so the preview uses exactly the values shown
                        // in the list.
                        if (kljuc == "Lokacija") sv = val;
                        if (kljuc == "Baza") bazaV = val;
                    }
                }

                // CRLF separators put one setting per line in the multiline box.
                txtCS.Text = $"Server={sv};\r\nDatabase={bazaV};\r\nUser Id=sa;\r\nPassword=***;\r\nConnect Timeout=30;";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "❌  " + ex.Message;
                lblStatus.ForeColor = Color.Red;
            }
        }
    }
}
