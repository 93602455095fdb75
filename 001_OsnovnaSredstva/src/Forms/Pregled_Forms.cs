/*
 * Two read-only windows show depreciation posting entries and revaluation entries in a styled grid
 * under a blue title panel. Each constructor fills the grid once and then attaches a help page, so
 * the data shown is fixed while the window is open. The depreciation window takes its rows from
 * the data-access layer, while the revaluation window builds its own SQL to fit the columns the
 * table actually has.
 */
using OsnovnaSredstva.Database;
using OsnovnaSredstva.Helpers;
namespace OsnovnaSredstva.Forms;

public class KnjizenjePregledForm : Form
{
    private readonly OsnovnaSredstvaDAL _dal = new();
    public KnjizenjePregledForm()
    {
        Text = "📒  Pregled knjiženja amortizacije";
        Size = new Size(1100, 600);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9F);
        var pnlTop = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Color.FromArgb(30, 64, 115) };
        pnlTop.Controls.Add(new Label { Text = "  📒  Pregled knjiženja amortizacije", ForeColor = Color.White, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 13F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft });
        var dgv = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, ReadOnly = true, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, RowHeadersVisible = false, ColumnHeadersHeight = 33, RowTemplate = { Height = 26 } };
        dgv.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(30, 64, 115), ForeColor = Color.White, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
        dgv.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(248, 250, 255) };
        // The grid binds to whatever this call returns with all three arguments null, and it is
        // not reloaded later.
        dgv.DataSource = _dal.DobaviStavkeAmortizacije(null, null, null);
        // The grid goes in first so it sits at the front of the z-order, where it docks last. The
        // top panel therefore takes its 50 pixels before the grid fills the rest; in the other
        // order, the grid would extend under the panel.
        Controls.AddRange(new Control[] { dgv, pnlTop });
        HelpService.Attach(this, "knjizenje.html");
    }
}

public class RevalorizacijaPregledForm : Form
{
    public RevalorizacijaPregledForm()
    {
        Text = "📋  Pregled revalorizacija";
        Size = new Size(1100, 550);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9F);
        var pnlTop = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Color.FromArgb(30, 64, 115) };
        pnlTop.Controls.Add(new Label { Text = "  📋  Pregled revalorizacija", ForeColor = Color.White, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 13F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft });
        var dgv = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, ReadOnly = true, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, RowHeadersVisible = false, ColumnHeadersHeight = 33, RowTemplate = { Height = 26 } };
        dgv.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(30, 64, 115), ForeColor = Color.White, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
        dgv.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(248, 250, 255) };
        try
        {
            var dalRev = new OsnovnaSredstvaDAL();
            // Both optional columns are probed so the query also runs on a table without them. A
            // missing column is replaced by a constant ('Ne' or NULL), which keeps the grid's
            // column set the same either way.
            bool kolonaUGK = dalRev.KolonaPostojiPublic("StavkeRevalorizacije", "KnjizenoUGK");
            bool kolonaTem = dalRev.KolonaPostojiPublic("StavkeRevalorizacije", "BrojTemeljnice");
            string selectUgk = kolonaUGK
                ? " CASE sr.KnjizenoUGK WHEN 1 THEN 'Da' ELSE 'Ne' END AS UGK"
                : " 'Ne' AS UGK";
            string fromJoin = " FROM StavkeRevalorizacije sr JOIN OsnovnaSredstva os ON sr.OsnovnoSredstvoID = os.ID";
            string selectTem = kolonaTem ? " sr.BrojTemeljnice," : " NULL AS BrojTemeljnice,";
            // Style 104 formats the date as day.month.year text for display. Sorting uses the raw
            // date column, so rows come newest first rather than in text order.
            string sql = "SELECT sr.ID, os.InvBroj, os.Naziv, CONVERT(NVARCHAR,sr.DatumRevalorizacije,104) AS Datum, sr.StariIznos, sr.KoeficijentRevalorizacije, sr.NoviIznos, sr.RazlikaRevalorizacije," + selectTem + " CASE sr.Proknjizeno WHEN 1 THEN 'Da' ELSE 'Ne' END AS Proknjizeno," + selectUgk + fromJoin + " ORDER BY sr.DatumRevalorizacije DESC";
            dgv.DataSource = DatabaseManager.Instance.IzvrsiUpit(sql, null);
        }
        catch { }
        Controls.AddRange(new Control[] { dgv, pnlTop });
        HelpService.Attach(this, "revalorizacija.html");
    }
}
