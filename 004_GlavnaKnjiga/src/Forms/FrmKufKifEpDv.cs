using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NorneRia.Helpers;

namespace NorneRia.Forms
{
    // KUF / KIF za period iz glavne knjige (KufKifService) i e-PDV izvoz (EPdvExportService).
    public class FrmKufKifEpDv : ReportBase
    {
        private readonly KufKifService _servis;
        private List<KufKifRow> _redovi = new List<KufKifRow>();
        private DateTimePicker dtOd = new DateTimePicker(), dtDo = new DateTimePicker();
        private ComboBox cmbKnjiga = new ComboBox();
        private TextBox txtPdvBroj = new TextBox();
        private Label lblUkupno = new Label();

        public FrmKufKifEpDv(KufKifService servis)
        {
            _servis = servis;
            Text = "KUF / KIF — e-PDV";
            Izgradi();
        }

        private void Izgradi()
        {
            pnlFilter.Height = 48; pnlFilter.Controls.Clear();
            var r1 = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            dtOd.Format = DateTimePickerFormat.Short; dtDo.Format = DateTimePickerFormat.Short; dtOd.Width = dtDo.Width = 105;
            int god = DatabaseManager.Instance.DohvatiRadnuGodinu();
            // The period opens on the current month only when the working year is this calendar
            // year. Otherwise it opens on January of the working year.
            int mj = DateTime.Today.Year == god ? DateTime.Today.Month : 1;
            dtOd.Value = new DateTime(god, mj, 1);
            // The first of the next month minus one day is the last day of the start month.
            // Starting in February gives the 28th or the 29th.
            dtDo.Value = dtOd.Value.AddMonths(1).AddDays(-1);
            cmbKnjiga.DropDownStyle = ComboBoxStyle.DropDownList; cmbKnjiga.Width = 150;
            cmbKnjiga.Items.AddRange(new object[] { "KUF — ulazne fakture", "KIF — izlazne fakture" }); cmbKnjiga.SelectedIndex = 0;
            cmbKnjiga.SelectedIndexChanged += (s, e) => UcitajPodatke();
            // Changing either date drops the loaded rows, so export refuses to run until the grid
            // is reloaded. This keeps a file from carrying rows for a period other than the one
            // shown. Changing the book reloads at once instead.
            dtOd.ValueChanged += (s, e) => _redovi = new List<KufKifRow>();
            // Same reset as the start date.
            dtDo.ValueChanged += (s, e) => _redovi = new List<KufKifRow>();
            txtPdvBroj.Width = 130; txtPdvBroj.Font = new Font("Consolas", 9.5f);
            // The tax number comes from the first Podesenja row. Any failure, including an empty
            // table, leaves the box empty for manual entry.
            try { txtPdvBroj.Text = Convert.ToString(DatabaseManager.Instance.IzvrsiUpit("SELECT TOP 1 ISNULL(PIB,'') FROM dbo.Podesenja").Rows[0][0]).Trim(); } catch { }
            r1.Controls.Add(L("Knjiga:")); r1.Controls.Add(cmbKnjiga);
            r1.Controls.Add(L("Od:")); r1.Controls.Add(dtOd); r1.Controls.Add(L("Do:")); r1.Controls.Add(dtDo);
            r1.Controls.Add(L("PDV broj firme:")); r1.Controls.Add(txtPdvBroj);
            var bPrikazi = B("Prikaži F5", Color.FromArgb(24, 95, 165)); bPrikazi.Click += (s, e) => UcitajPodatke(); r1.Controls.Add(bPrikazi);
            var bIzvoz = B("⇩ e-PDV izvoz", Color.FromArgb(15, 109, 56)); bIzvoz.Click += (s, e) => Izvezi(); r1.Controls.Add(bIzvoz);
            lblUkupno.AutoSize = true; lblUkupno.Padding = new Padding(12, 7, 0, 0); lblUkupno.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            r1.Controls.Add(lblUkupno);
            pnlFilter.Controls.Add(r1);
        }

        /// <summary>
        /// Index 0 means KUF only because of the item order set in Izgradi.
        /// </summary>
        private bool JeKuf => cmbKnjiga.SelectedIndex == 0;

        protected override void UcitajPodatke()
        {
            // On any failure the rows are cleared as well, so a failed load cannot leave old rows
            // to be exported.
            try
            {
                // Date drops the time part, so the service receives whole days.
                _redovi = JeKuf ? _servis.GetKuf(dtOd.Value.Date, dtDo.Value.Date) : _servis.GetKif(dtOd.Value.Date, dtDo.Value.Date);
                var dt = new DataTable();
                dt.Columns.Add("Rbr", typeof(int)); dt.Columns.Add("Nalog", typeof(int)); dt.Columns.Add("Datum", typeof(DateTime));
                dt.Columns.Add("Dokument"); dt.Columns.Add("Partner"); dt.Columns.Add("PDV broj"); dt.Columns.Add("U PDV");
                dt.Columns.Add("Osnovica", typeof(decimal)); dt.Columns.Add("PDV", typeof(decimal)); dt.Columns.Add("Period");
                foreach (var r in _redovi)
                    dt.Rows.Add(r.RedniBroj, r.BrojNaloga, r.Datum, r.BrojDokumenta, r.Partner, r.PDVBroj, r.JeUPdv ? "Da" : "Ne", r.Osnovica, r.PDV, r.Period);
                PrikaziUGrid(dt, JeKuf ? "Knjiga ulaznih faktura (KUF)" : "Knjiga izlaznih faktura (KIF)");
                lblUkupno.Text = string.Format("Osnovica: {0:N2}   PDV: {1:N2}", _redovi.Sum(x => x.Osnovica), _redovi.Sum(x => x.PDV));
            }
            catch (Exception ex) { _redovi = new List<KufKifRow>(); PrikaziGresku(ex); }
        }

        private void Izvezi()
        {
            // Export always uses the rows from the last load, not whatever the grid shows.
            if (_redovi.Count == 0) { MessageBox.Show("Nema stavki za izvoz. Kliknite Prikaži."); return; }
            if (string.IsNullOrWhiteSpace(txtPdvBroj.Text)) { MessageBox.Show("Unesite PDV broj firme."); txtPdvBroj.Focus(); return; }
            // The file name uses the two-digit year and two-digit month of the start date only.
            using (var sfd = new SaveFileDialog { Filter = "e-PDV (*.csv)|*.csv|Svi fajlovi (*.*)|*.*",
                                                  FileName = (JeKuf ? "KUF_" : "KIF_") + dtOd.Value.ToString("yyMM") + ".csv" })
            {
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                new EPdvExportService().Export(sfd.FileName, _redovi, txtPdvBroj.Text.Trim());
                lblStatus.Text = "Izvezeno: " + sfd.FileName;
                AppHelper.UpisRegLog("e-PDV izvoz " + (JeKuf ? "KUF " : "KIF ") + dtOd.Value.ToString("MM/yyyy"));
            }
        }

        protected override string[] DajFilterInfo()
        {
            return new[] { cmbKnjiga.Text + "  ·  Period: " + dtOd.Value.ToString("dd.MM.yyyy") + " - " + dtDo.Value.ToString("dd.MM.yyyy"), "PDV broj: " + txtPdvBroj.Text };
        }

        private Label L(string t) => new Label { Text = t, AutoSize = true, Height = 28, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(3, 6, 0, 0) };
        private Button B(string t, Color c) => new Button { Text = t, AutoSize = true, Height = 28, BackColor = c, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 } };
    }
}
