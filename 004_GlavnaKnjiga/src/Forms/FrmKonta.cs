/*
 * Maintains the chart of accounts in dbo.Konta on top of CrudBase. A search box at the top reloads
 * the grid on every keystroke, and an editor panel at the bottom shows one account. PopuniFormu
 * re-reads the chosen account from the database, and AkcijaSnimi inserts or updates depending on
 * the base's _izmjena flag. AkcijaObrisi deletes the selected row. Lookups, updates and deletes
 * match on the trimmed konto, so stored values with surrounding spaces still resolve to the same
 * account.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using NorneRia.Helpers;
using NorneRia.Services;

namespace NorneRia.Forms
{
    // ══════════════════════════════════════════════════════════════
    //  ŠIFARNIK: KONTNI PLAN (CRUD nad dbo.Konta)
    // ══════════════════════════════════════════════════════════════
    public class FrmKonta : CrudBase
    {
        private TextBox txtTrazi, txtKonto, txtOpis, txtKontoNarGod;
        private ComboBox cmbTipAnalitike;
        private CheckBox chkZaKontiranje;

        public FrmKonta()
        {
            Text = "Kontni plan";
            pnlFilter = new Panel { Dock = DockStyle.Top, Height = 44,
                                    BackColor = Color.White,
                                    Padding   = new Padding(8, 7, 8, 4) };
            pnlForma  = new Panel { Dock = DockStyle.Bottom, Height = 150,
                                    BackColor = Color.White,
                                    Padding   = new Padding(12, 10, 12, 10) };
            IzgradiFilter();
            IzgradiFormu();
            InicijalizirajBase();
            AppHelper.PostaviIkonu(this);
        }

        private void IzgradiFilter()
        {
            var fp = new FlowLayoutPanel { Dock = DockStyle.Fill,
                                           FlowDirection = FlowDirection.LeftToRight,
                                           WrapContents = false };
            fp.Controls.Add(Lbl("Traži:"));
            txtTrazi = new TextBox { Width = 260, Font = new Font("Segoe UI", 9f) };
            // Each keystroke re-runs the database query.
            txtTrazi.TextChanged += (s, e) => UcitajListu();
            fp.Controls.Add(txtTrazi);
            fp.Controls.Add(new Panel { Width = 6, Height = 1 });
            var btnN = Dugme("＋  Novi konto", Color.FromArgb(15,109,56), Color.White);
            btnN.Click += (s, e) => AkcijaNoviRed();
            fp.Controls.Add(btnN);
            pnlFilter.Controls.Add(fp);
        }

        protected override void UcitajListu()
        {
            try
            {
                // A search box that is not yet built counts as empty, and empty text lists all
                // accounts. Otherwise konto must start with the text or opis must contain it; for
                // example, "20" lists konto 2000 and any description containing 20.
                string t = txtTrazi?.Text ?? "";
                // The column aliases are the grid column names that the width settings below,
                // PopuniFormu and AkcijaObrisi look up, so renaming an alias breaks those lookups.
                var dt = DatabaseManager.Instance.IzvrsiUpit(@"
SELECT LTRIM(RTRIM(konto)) AS Konto, ISNULL(opis,'') AS Opis,
    ISNULL(TipAnalitike,'') AS [Tip analitike],
    CASE WHEN ISNULL(ZaKontiranje,0)=1 THEN 'Da' ELSE 'Ne' END AS [Za knjiženje],
    ISNULL(kontoZaNarGod,'') AS [Konto nar. god.]
FROM dbo.Konta
WHERE (@t='' OR konto LIKE @t+'%' OR opis LIKE '%'+@t+'%')
ORDER BY konto", P("@t", t.Trim()));
                PrikaziUGrid(dt);
                // A missing column throws here, and the throw is ignored so that the list still
                // shows.
                try
                {
                    grid.Columns["Konto"].Width = 90;
                    grid.Columns["Opis"].Width = 360;
                    grid.Columns["Tip analitike"].Width = 90;
                    grid.Columns["Za knjiženje"].Width = 90;
                    grid.Columns["Konto nar. god."].Width = 110;
                }
                catch { }
            }
            catch (Exception ex) { PrikaziGresku(ex); }
        }

        private void IzgradiFormu()
        {
            pnlForma.Controls.Clear();
            pnlForma.Controls.Add(new Label { Text = "Unos / izmjena konta",
                Left = 0, Top = 4, AutoSize = true,
                ForeColor = Color.FromArgb(24,95,165),
                Font = new Font("Segoe UI",9f,FontStyle.Bold) });

            int y = 28;
            Lf("Konto:", 8, y);
            txtKonto = new TextBox { Left=60, Top=y, Width=90, MaxLength=9,
                                     Font=new Font("Consolas",10f,FontStyle.Bold) };
            pnlForma.Controls.Add(txtKonto);
            Lf("Opis:", 165, y);
            txtOpis = new TextBox { Left=205, Top=y, Width=420, MaxLength=100,
                                    Font=new Font("Segoe UI",9f) };
            pnlForma.Controls.Add(txtOpis);
            y += 32;
            Lf("Tip analitike:", 8, y);
            cmbTipAnalitike = new ComboBox { Left=100, Top=y, Width=220,
                DropDownStyle=ComboBoxStyle.DropDownList, Font=new Font("Segoe UI",9f) };
            // The type list is bound here, before PopuniFormu selects an entry by its TIP value.
            PuniTipove();
            pnlForma.Controls.Add(cmbTipAnalitike);
            chkZaKontiranje = new CheckBox { Text="Za knjiženje (analitički konto)", Left=340, Top=y+2,
                                             AutoSize=true, Font=new Font("Segoe UI",9f) };
            pnlForma.Controls.Add(chkZaKontiranje);
            Lf("Konto nar. godine:", 570, y);
            txtKontoNarGod = new TextBox { Left=690, Top=y, Width=90, MaxLength=9,
                                           Font=new Font("Consolas",10f) };
            pnlForma.Controls.Add(txtKontoNarGod);
            y += 34;

            var btnS = Dugme("✔  Snimi", Color.FromArgb(24,95,165), Color.White);
            btnS.Left=8; btnS.Top=y;
            btnS.Click += (s, e) => AkcijaSnimi(); pnlForma.Controls.Add(btnS);
            var btnO = Dugme("↩  Otkaži", Color.FromArgb(100,100,100), Color.White);
            btnO.Left=115; btnO.Top=y;
            btnO.Click += (s, e) => AkcijaOtkazi(); pnlForma.Controls.Add(btnO);
        }

        // '-' = konto bez analitike (sistemski tip iz AiIzvodSchema)
        private void PuniTipove()
        {
            var dt = new DataTable();
            dt.Columns.Add("TIP"); dt.Columns.Add("OPIS");
            // The "-" row is added before the query, so it stays available even if reading
            // TipKomitenta fails. The query excludes "-" so that no second such row appears.
            dt.Rows.Add("-", "- – Bez analitike");
            try
            {
                foreach (DataRow r in DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT TIP,OPIS FROM dbo.TipKomitenta WHERE LTRIM(RTRIM(TIP))<>'-' ORDER BY TIP").Rows)
                    dt.Rows.Add(r["TIP"].ToString().Trim(), r["TIP"].ToString().Trim() + " – " + r["OPIS"]);
            }
            catch { }
            cmbTipAnalitike.DataSource    = dt;
            cmbTipAnalitike.DisplayMember = "OPIS";
            cmbTipAnalitike.ValueMember   = "TIP";
        }

        private void Lf(string t, int x, int y)
        {
            pnlForma.Controls.Add(new Label { Text=t, Left=x, Top=y+3,
                AutoSize=true, Font=new Font("Segoe UI",8.5f),
                ForeColor=Color.FromArgb(80,80,80) });
        }

        protected override void PopuniFormu(DataGridViewRow red)
        {
            // Returns early while the editor controls are not yet built.
            if (txtKonto == null) return;
            txtKonto.ReadOnly = false;
            // A null row means a new record: the fields are cleared, the type is "-" and posting
            // is allowed by default.
            if (red == null)
            { txtKonto.Text = txtOpis.Text = txtKontoNarGod.Text = "";
              cmbTipAnalitike.SelectedValue = "-"; chkZaKontiranje.Checked = true; return; }
            try
            {
                string konto = red.Cells["Konto"].Value?.ToString()?.Trim() ?? "";
                // The account is re-read from the database rather than taken from the grid's
                // display columns. If no row is found, the editor keeps its previous values.
                var dt = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT * FROM dbo.Konta WHERE LTRIM(RTRIM(konto))=@k", P("@k", konto));
                if (dt.Rows.Count == 0) return;
                var r = dt.Rows[0];
                txtKonto.Text         = r["konto"].ToString().Trim();
                // Konto is the key in the UPDATE's WHERE clause, so it is locked while an existing
                // account is edited.
                txtKonto.ReadOnly     = true;
                txtOpis.Text          = r["opis"]?.ToString() ?? "";
                string tip            = r["TipAnalitike"]?.ToString()?.Trim() ?? "";
                // A blank stored type maps to the combo's "-" entry, which means no analytics.
                cmbTipAnalitike.SelectedValue = tip.Length == 0 ? "-" : tip;
                // ZaKontiranje counts as set only when it is not NULL and equals 1.
                chkZaKontiranje.Checked = r["ZaKontiranje"] != DBNull.Value && Convert.ToInt32(r["ZaKontiranje"]) == 1;
                // kontoZaNarGod is read only if the query returned that column; otherwise the
                // field is left empty.
                txtKontoNarGod.Text   = dt.Columns.Contains("kontoZaNarGod") ? r["kontoZaNarGod"]?.ToString()?.Trim() ?? "" : "";
            }
            catch (Exception ex) { PrikaziGresku(ex); }
        }

        protected override void AkcijaSnimi()
        {
            if (!UserAccess.Check("Edit")) return;
            string konto = txtKonto.Text.Trim();
            if (konto.Length == 0) { MessageBox.Show("Unesite konto!"); return; }
            if (string.IsNullOrWhiteSpace(txtOpis.Text)) { MessageBox.Show("Unesite opis konta!"); return; }
            // With nothing selected in the combo, the type falls back to "-".
            string tip = cmbTipAnalitike.SelectedValue?.ToString() ?? "-";
            try
            {
                // The duplicate check runs only for new accounts and compares trimmed values, so a
                // new "2000" is refused when "2000 " is stored.
                if (!_izmjena && DatabaseManager.Instance.IzvrsiUpit(
                        "SELECT 1 FROM dbo.Konta WHERE LTRIM(RTRIM(konto))=@k", P("@k", konto)).Rows.Count > 0)
                { MessageBox.Show("Konto " + konto + " već postoji. Za postojeći konto koristite izmjenu (dvostruki klik)."); return; }
                // An update changes every field except konto, matching the row by its trimmed key.
                if (_izmjena)
                    DatabaseManager.Instance.IzvrsiNaredbu(
                        "UPDATE dbo.Konta SET opis=@o,TipAnalitike=@t,ZaKontiranje=@z,kontoZaNarGod=@n WHERE LTRIM(RTRIM(konto))=@k",
                        P("@k",konto), P("@o",txtOpis.Text.Trim()), P("@t",tip), P("@z",chkZaKontiranje.Checked?1:0), P("@n",txtKontoNarGod.Text.Trim()));
                else
                    DatabaseManager.Instance.IzvrsiNaredbu(
                        "INSERT INTO dbo.Konta(konto,opis,TipAnalitike,ZaKontiranje,kontoZaNarGod)VALUES(@k,@o,@t,@z,@n)",
                        P("@k",konto), P("@o",txtOpis.Text.Trim()), P("@t",tip), P("@z",chkZaKontiranje.Checked?1:0), P("@n",txtKontoNarGod.Text.Trim()));

                // The list reload and state reset run only after a successful write. Any failure
                // goes to PrikaziGresku and leaves the editor as typed.
                AppHelper.UpisRegLog("Konto " + konto + " snimljen");
                UcitajListu(); PostaviStanjeForma(false);
                lblStatus.Text = $"Sačuvano: {konto} – {txtOpis.Text}";
            }
            catch (Exception ex) { PrikaziGresku(ex); }
        }

        protected override void AkcijaObrisi()
        {
            if (!UserAccess.Check("Edit")) return;
            if (grid.SelectedRows.Count==0) { MessageBox.Show("Odaberite red!"); return; }
            // Only the first selected row is deleted, identified by its trimmed konto.
            string konto = grid.SelectedRows[0].Cells["Konto"].Value?.ToString()?.Trim()??"";
            string opis  = grid.SelectedRows[0].Cells["Opis"].Value?.ToString()??"";
            if (!Potvrdi($"Obrisati konto:\n{konto} – {opis}?")) return;
            try
            {
                DatabaseManager.Instance.IzvrsiNaredbu(
                    "DELETE FROM dbo.Konta WHERE LTRIM(RTRIM(konto))=@k", P("@k",konto));
                // After a delete, the editor is reset to new-record defaults so it no longer shows
                // the removed account.
                UcitajListu(); PopuniFormu(null);
                lblStatus.Text = "Obrisano.";
            }
            catch (Exception ex) { PrikaziGresku(ex); }
        }

        protected override void FokusirajPrvoPolje()
        {
            // Konto is editable only for a new account, and focus goes to the first field the user
            // can change.
            txtKonto.ReadOnly = _izmjena;
            if (_izmjena) txtOpis.Focus(); else txtKonto.Focus();
        }

        /// <summary>
        /// Null becomes DBNull.Value because SqlClient treats a parameter whose Value is null as
        /// not supplied.
        /// </summary>
        private static SqlParameter P(string n, object v) => new SqlParameter(n, v ?? DBNull.Value);
    }
}
