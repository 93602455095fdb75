/*
 * Provides a Windows Forms maintenance screen for the dbo.TipKomitenta table of one-character
 * analytic types, plus a small KPI card value holder and a rounded-rectangle GraphicsPath helper.
 * FrmTipKomitenta builds a search bar and an edit panel, then hands control to its CrudBase base
 * through overridden hooks. Typing in the search box reloads the grid. Selecting a row re-reads
 * that record into the edit panel. Save and delete write to the table, reload the list and reset
 * the panel. The TIP code is the key for every lookup, update and delete, so it is locked while an
 * existing record is being edited.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using NorneRia.Helpers;
using NorneRia.Services;

namespace NorneRia.Forms
{
    // ══════════════════════════════════════════════════════════════
    //  KPI KARTICA
    // ══════════════════════════════════════════════════════════════
    internal class KpiKartica
    {
        public  string   Naziv  { get; }
        /// <summary>
        /// Only PostaviVrijednost can change this value, so a card's name, colour and icon stay
        /// fixed while its number is updated.
        /// </summary>
        public  decimal  Vrijednost { get; private set; }
        public  Color    Boja   { get; }
        public  string   Ikona  { get; }

        public KpiKartica(string naziv, string defaultVal, Color boja, string ikona)
        { Naziv = naziv; Boja = boja; Ikona = ikona; }

        public void PostaviVrijednost(decimal v) => Vrijednost = v;
    }

    // ══════════════════════════════════════════════════════════════
    //  GRAFIČKI EXTENZIJA — zaobljeni pravougaonik GraphicsPath
    // ══════════════════════════════════════════════════════════════
    internal static class GraphicsPathExtensions
    {
        /// <summary>
        /// Builds the outline from four quarter arcs, clockwise from the top-left corner, each
        /// inside a square whose side is twice the radius. For example, r = (0,0,100,50) and radius
        /// 10 put 20x20 arc boxes at (0,0), (80,0), (80,30) and (0,30).
        /// </summary>
        public static void AddRoundedRectangle(this GraphicsPath path,
            Rectangle r, int radius)
        {
            path.AddArc(r.Left,               r.Top,                radius*2, radius*2, 180, 90);
            path.AddArc(r.Right - radius*2,   r.Top,                radius*2, radius*2, 270, 90);
            path.AddArc(r.Right - radius*2,   r.Bottom - radius*2,  radius*2, radius*2, 0,   90);
            path.AddArc(r.Left,               r.Bottom - radius*2,  radius*2, radius*2, 90,  90);
            // Closing the figure adds the final left edge back to the first arc; the other
            // straight edges come from the path joining each arc to the next.
            path.CloseFigure();
        }
    }

    // ══════════════════════════════════════════════════════════════
    //  ŠIFARNIK: TIP_KOMITENTA (CRUD)
    // ══════════════════════════════════════════════════════════════
    public class FrmTipKomitenta : CrudBase
    {
        private TextBox txtTrazi, txtTip, txtOpis, txtObjasnjenje;
        private CheckBox chkKomZaKuf, chkObjZaKuf;

        public FrmTipKomitenta()
        {
            Text = "Šifarnik tipova analitike";
            // Both panels must exist before IzgradiFilter and IzgradiFormu run, because those
            // methods add their controls straight into pnlFilter and pnlForma.
            pnlFilter = new Panel { Dock = DockStyle.Top, Height = 44,
                                    BackColor = Color.White,
                                    Padding   = new Padding(8, 7, 8, 4) };
            pnlForma  = new Panel { Dock = DockStyle.Bottom, Height = 175,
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
            // Every keystroke runs a new database query, so the grid always matches the current
            // search text.
            txtTrazi.TextChanged += (s, e) => UcitajListu();
            fp.Controls.Add(txtTrazi);
            fp.Controls.Add(new Panel { Width = 6, Height = 1 });
            var btnN = Dugme("＋  Novi tip", Color.FromArgb(15,109,56), Color.White);
            btnN.Click += (s, e) => AkcijaNoviRed();
            fp.Controls.Add(btnN);
            pnlFilter.Controls.Add(fp);
        }

        protected override void UcitajListu()
        {
            try
            {
                // The null-conditional covers a call made before the search box has been created;
                // an empty string then matches every row.
                string t = txtTrazi?.Text ?? "";
                // The WHERE clause matches the text anywhere in OPIS or TIP. The Y/N flags come
                // back as Da/Ne and a NULL explanation comes back as an empty string, so the grid
                // holds display text rather than raw column values.
                var dt = DatabaseManager.Instance.IzvrsiUpit(@"
SELECT TIP, OPIS,
    CASE KOMITENTZAKUF WHEN 'Y' THEN 'Da' ELSE 'Ne' END AS [Kom.KUF],
    CASE OBJEKATZAKUF  WHEN 'Y' THEN 'Da' ELSE 'Ne' END AS [Obj.KUF],
    ISNULL(OBJASNJENJE,'') AS [Objašnjenje]
FROM dbo.TipKomitenta
WHERE (@t='' OR OPIS LIKE '%'+@t+'%' OR TIP LIKE '%'+@t+'%')
ORDER BY TIP",
                    new System.Data.SqlClient.SqlParameter("@t", t));
                PrikaziUGrid(dt);
                // širine kolona se postavljaju tek nakon punjenja grida
                try
                {
                    // These column names must match the aliases in the SELECT above; if a column
                    // is missing, the empty catch skips the remaining widths instead of reporting
                    // an error.
                    grid.Columns["TIP"].Width            = 40;
                    grid.Columns["OPIS"].Width           = 220;
                    grid.Columns["Kom.KUF"].Width        = 70;
                    grid.Columns["Obj.KUF"].Width        = 70;
                    grid.Columns["Objašnjenje"].Width    = 260;
                }
                catch { }
            }
            catch (Exception ex) { PrikaziGresku(ex); }
        }

        private void IzgradiFormu()
        {
            pnlForma.Controls.Clear();
            pnlForma.Controls.Add(new Label { Text = "Unos / izmjena tipa analitike",
                Left = 0, Top = 4, AutoSize = true,
                ForeColor = Color.FromArgb(24,95,165),
                Font = new Font("Segoe UI",9f,FontStyle.Bold) });

            // Rows are stacked by advancing y: fields at 28, 60 and 92, buttons at 126, which fits
            // inside the 175-pixel panel.
            int y = 28;
            Lf("Tip (1 kar.):", 8, y);
            txtTip = new TextBox { Left=95, Top=y, Width=32,
                                   Font=new Font("Consolas",10f,FontStyle.Bold),
                                   CharacterCasing=CharacterCasing.Upper,
                                   MaxLength=1 };
            pnlForma.Controls.Add(txtTip);
            Lf("Opis:", 140, y);
            txtOpis = new TextBox { Left=175, Top=y, Width=340,
                                    Font=new Font("Segoe UI",9f) };
            pnlForma.Controls.Add(txtOpis);
            y += 32;
            Lf("Objašnjenje:", 8, y);
            txtObjasnjenje = new TextBox { Left=100, Top=y, Width=420,
                                           Font=new Font("Segoe UI",9f) };
            pnlForma.Controls.Add(txtObjasnjenje);
            y += 32;
            chkKomZaKuf = new CheckBox { Text="Komitent za KUF", Left=8, Top=y,
                                         AutoSize=true, Font=new Font("Segoe UI",9f) };
            pnlForma.Controls.Add(chkKomZaKuf);
            chkObjZaKuf = new CheckBox { Text="Objekat za KUF", Left=210, Top=y,
                                         AutoSize=true, Font=new Font("Segoe UI",9f) };
            pnlForma.Controls.Add(chkObjZaKuf);
            y += 34;

            var btnS = Dugme("✔  Snimi", Color.FromArgb(24,95,165), Color.White);
            btnS.Left=8; btnS.Top=y;
            btnS.Click += (s, e) => AkcijaSnimi(); pnlForma.Controls.Add(btnS);
            var btnO = Dugme("↩  Otkaži", Color.FromArgb(100,100,100), Color.White);
            btnO.Left=115; btnO.Top=y;
            btnO.Click += (s, e) => AkcijaOtkazi(); pnlForma.Controls.Add(btnO);
        }

        private void Lf(string t, int x, int y)
        {
            // The 3-pixel offset lines the label text up with the taller text box placed at the
            // same y.
            pnlForma.Controls.Add(new Label { Text=t, Left=x, Top=y+3,
                AutoSize=true, Font=new Font("Segoe UI",8.5f),
                ForeColor=Color.FromArgb(80,80,80) });
        }

        protected override void PopuniFormu(DataGridViewRow red)
        {
            // When called before IzgradiFormu has created the fields, there is nothing to fill
            // yet.
            if (txtTip == null) return;
            txtTip.ReadOnly = false;
            // A null row clears the panel for a new entry and leaves TIP editable.
            if (red == null)
            { txtTip.Text = txtOpis.Text = txtObjasnjenje.Text = "";
              chkKomZaKuf.Checked = chkObjZaKuf.Checked = false; return; }
            try
            {
                string tip = red.Cells["TIP"].Value?.ToString()?.Trim() ?? "";
                // The record is read again by its key because the grid row holds converted Da/Ne
                // text instead of the stored Y/N flags. If no row is found, the panel keeps its
                // previous values and TIP stays editable.
                var dt = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT * FROM dbo.TipKomitenta WHERE TIP=@t",
                    new System.Data.SqlClient.SqlParameter("@t", tip));
                if (dt.Rows.Count == 0) return;
                var r = dt.Rows[0];
                txtTip.Text            = r["TIP"].ToString().Trim();
                // TIP is locked because it is the WHERE key of the UPDATE; editing it would update
                // a different record or none.
                txtTip.ReadOnly        = true;
                txtOpis.Text           = r["OPIS"]?.ToString() ?? "";
                txtObjasnjenje.Text    = r["OBJASNJENJE"]?.ToString() ?? "";
                chkKomZaKuf.Checked    = r["KOMITENTZAKUF"].ToString().Trim() == "Y";
                chkObjZaKuf.Checked    = r["OBJEKATZAKUF"].ToString().Trim() == "Y";
            }
            catch (Exception ex) { PrikaziGresku(ex); }
        }

        protected override void AkcijaSnimi()
        {
            if (!UserAccess.Check("Edit")) return;
            string tip = txtTip.Text.Trim().ToUpper();
            // Trimming comes first, so an input of only spaces fails here with length 0.
            if (tip.Length != 1) { MessageBox.Show("Tip mora biti tačno 1 karakter!"); return; }
            if (string.IsNullOrWhiteSpace(txtOpis.Text)) { MessageBox.Show("Unesite opis!"); return; }
            string km = chkKomZaKuf.Checked ? "Y":"N";
            string ob = chkObjZaKuf.Checked ? "Y":"N";
            try
            {
                // _izmjena chooses UPDATE of the existing TIP or INSERT of a new one. In both
                // cases only an exactly empty explanation is stored as NULL.
                if (_izmjena)
                    DatabaseManager.Instance.IzvrsiNaredbu(
                        "UPDATE dbo.TipKomitenta SET OPIS=@o,KOMITENTZAKUF=@km,OBJEKATZAKUF=@ob,OBJASNJENJE=@obj WHERE TIP=@t",
                        P("@t",tip), P("@o",txtOpis.Text), P("@km",km), P("@ob",ob),
                        P("@obj", txtObjasnjenje.Text==""?DBNull.Value:txtObjasnjenje.Text));
                else
                    DatabaseManager.Instance.IzvrsiNaredbu(
                        "INSERT INTO dbo.TipKomitenta(TIP,OPIS,KOMITENTZAKUF,OBJEKATZAKUF,OBJASNJENJE)VALUES(@t,@o,@km,@ob,@obj)",
                        P("@t",tip),P("@o",txtOpis.Text),P("@km",km),P("@ob",ob),
                        P("@obj", txtObjasnjenje.Text==""?DBNull.Value:txtObjasnjenje.Text));

                // Reloading first makes the grid show the saved values before the status line
                // confirms the save.
                UcitajListu(); PostaviStanjeForma(false);
                lblStatus.Text = $"Sačuvano: {tip} – {txtOpis.Text}";
            }
            catch (Exception ex) { PrikaziGresku(ex); }
        }

        protected override void AkcijaObrisi()
        {
            if (!UserAccess.Check("Edit")) return;
            // Only the first selected row is deleted, even when several rows are selected.
            if (grid.SelectedRows.Count==0) { MessageBox.Show("Odaberite red!"); return; }
            string tip = grid.SelectedRows[0].Cells["TIP"].Value?.ToString()?.Trim()??"";
            string opis= grid.SelectedRows[0].Cells["OPIS"].Value?.ToString()??"";
            if (!Potvrdi($"Obrisati tip:\n{tip} – {opis}?")) return;
            try
            {
                DatabaseManager.Instance.IzvrsiNaredbu(
                    "DELETE FROM dbo.TipKomitenta WHERE TIP=@t", P("@t",tip));
                // Clearing the panel stops it from still showing the record that was just deleted.
                UcitajListu(); PopuniFormu(null);
                lblStatus.Text = "Obrisano.";
            }
            catch (Exception ex) { PrikaziGresku(ex); }
        }
        protected override void FokusirajPrvoPolje()
        { txtTip.ReadOnly = false; txtTip.Focus(); }

        /// <summary>
        /// A null value becomes DBNull.Value, because ADO.NET needs DBNull.Value rather than null
        /// to send a SQL NULL.
        /// </summary>
        private static System.Data.SqlClient.SqlParameter P(string n, object v) =>
            new System.Data.SqlClient.SqlParameter(n, v ?? DBNull.Value);
    }
}
