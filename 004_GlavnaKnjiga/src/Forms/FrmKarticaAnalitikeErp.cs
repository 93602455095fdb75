/*
 * Builds and runs an analytic-ledger card report: a filter panel picks an account or account
 * range, an analytic type, one, a range or all analytic codes, and a period. The report then loads
 * the rows off the UI thread through LedgerReports.LoadCard and shows them in the inherited grid.
 * Lookup boxes and dialogs fill the codes, and Names() refreshes the descriptive labels after each
 * choice. After a load, carried-over "DONOS" rows are tinted, totals go to a summary bar, and
 * Mark() highlights rows containing the typed text. Double-clicking a row opens its posting
 * document and reloads the card afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using NorneRia.Helpers;

namespace NorneRia.Forms
{
  /// <summary>Kartica analitike: jedna, raspon ili sve analitike za konto/raspon konta.</summary>
  public class FrmKarticaAnalitikeErp : ReportBase
  {
    /// <summary>
    /// With every argument empty, the constructor below leaves the analytic selection on index 2
    /// ("Sve analitike") and sets no dates, so the period from DatabaseManager stays.
    /// </summary>
    public FrmKarticaAnalitikeErp()
      : this(null, null, "", "", "", "", "") { }

    private readonly ComboBox cmbTip = new ComboBox();
    private readonly ComboBox cmbIzbor = new ComboBox();
    private readonly SearchLookupBox
      txtAnalitika = new SearchLookupBox(),
      txtAnalitikaDo = new SearchLookupBox(),
      txtKontoOd = new SearchLookupBox(),
      txtKontoDo = new SearchLookupBox();
    private readonly Label lblKonto = new Label(), lblAnalitika = new Label(),
      lblSummary = new Label();
    private readonly DateTimePicker dtOd = new DateTimePicker(), dtDo = new DateTimePicker();
    private readonly CheckBox chkRasponKonta = new CheckBox();
    private readonly CheckBox chkMjeseci = new CheckBox();
    private readonly TextBox txtOznaci = new TextBox();
    /// <summary>
    /// Current analytic type code; lookup searches read it when they run, so a type change affects
    /// later searches.
    /// </summary>
    private string _lookupTip = "";
    /// <summary>
    /// Set for the duration of a load so that re-entrant UcitajPodatke calls return at once.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Only the very first load is skipped when no analytic code has been entered.
    /// </summary>
    private bool _firstLoad = true;

    public FrmKarticaAnalitikeErp(DateTime? from, DateTime? to = null,
      string type = "", string analysis = "",
      string accountFrom = "", string accountTo = "", string analysisTo = "")
    {
      Text = "Kartica analitike";
      Izgradi();
      if (from.HasValue) dtOd.Value = from.Value.Date;
      if (to.HasValue) dtDo.Value = to.Value.Date;
      if (type.Length > 0) cmbTip.SelectedValue = type;
      txtKontoOd.Text = accountFrom;
      txtKontoDo.Text = accountTo;
      // The range box is ticked only for a real range: "2200"/"2200" stays unticked, while
      // "2200"/"2299" ticks it.
      chkRasponKonta.Checked = accountTo.Length > 0 && accountFrom != accountTo;
      txtAnalitika.Text = analysis;
      txtAnalitikaDo.Text = analysisTo;
      // A distinct end code selects range (1), no start code selects all (2), otherwise one code
      // (0): "120"/"" gives 0, "120"/"130" gives 1, ""/"" gives 2, "120"/"120" gives 0.
      cmbIzbor.SelectedIndex = analysisTo.Length > 0 && analysisTo != analysis ? 1 : analysis.Length == 0 ? 2 : 0;
      // Header clicks report RowIndex -1 and are ignored.
      grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) OtvoriNalog(); };
      KeyDown += (s, e) =>
      {
        // F3 opens the analytic lookup for the start code; F2 opens the account lookup for the
        // start account.
        if (e.KeyCode == Keys.F3) { e.SuppressKeyPress = true; Pick(txtAnalitika, true); }
        else if (e.KeyCode == Keys.F2) { e.SuppressKeyPress = true; Pick(txtKontoOd, false); }
      };
    }

    private void Izgradi()
    {
      // Each filter row is a single non-wrapping line that scrolls horizontally instead of
      // breaking when the form is narrow.
      FlowLayoutPanel Row() => new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty, AutoScroll = true };

      /* Uzak filter: sažet i uredan kao standardni računovodstveni ekran. */
      pnlFilter.Height = 205;
      pnlFilter.Padding = new Padding(12, 8, 12, 6);
      pnlFilter.BackColor = Color.White;

      var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 };
      // Five fixed rows totalling 179 pixels, which fit the 205-pixel panel less its 14 pixels of
      // vertical padding.
      int[] rowHeights = { 34, 34, 34, 32, 45 };
      foreach (int h in rowHeights)
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, h));

      /* 1. Konto/grupa i opcioni raspon konta */
      var r1 = Row();
      r1.Controls.Add(L("Konto / grupa:", 105));
      SetupLookup(txtKontoOd, false); r1.Controls.Add(txtKontoOd);
      r1.Controls.Add(PickButton(txtKontoOd, false));
      chkRasponKonta.Text = "Raspon do:"; chkRasponKonta.AutoSize = true;
      chkRasponKonta.Margin = new Padding(12, 5, 3, 0);
      r1.Controls.Add(chkRasponKonta);
      SetupLookup(txtKontoDo, false); r1.Controls.Add(txtKontoDo);
      r1.Controls.Add(PickButton(txtKontoDo, false));
      lblKonto.AutoSize = true; lblKonto.ForeColor = Color.FromArgb(60, 75, 95);
      lblKonto.Margin = new Padding(12, 6, 3, 0);
      r1.Controls.Add(lblKonto);
      layout.Controls.Add(r1, 0, 0);

      chkRasponKonta.CheckedChanged += (s, e) =>
      {
        txtKontoDo.Enabled = chkRasponKonta.Checked;
      };
      // The end-account box starts disabled and is enabled only while the range checkbox is
      // ticked.
      txtKontoDo.Enabled = false;

      /* 2. Tip + izabrana ili svaka analitika */
      var r2 = Row();
      r2.Controls.Add(L("Tip analitike:", 105));
      cmbTip.Width = 165; cmbTip.DropDownStyle = ComboBoxStyle.DropDownList; r2.Controls.Add(cmbTip);
      cmbIzbor.Width = 125; cmbIzbor.DropDownStyle = ComboBoxStyle.DropDownList;
      cmbIzbor.Items.AddRange(new object[] { "Jedna analitika", "Raspon analitika", "Sve analitike" });
      r2.Controls.Add(cmbIzbor);
      SetupLookup(txtAnalitika, true); r2.Controls.Add(txtAnalitika);
      r2.Controls.Add(PickButton(txtAnalitika, true));
      r2.Controls.Add(L("do:", 25));
      SetupLookup(txtAnalitikaDo, true); r2.Controls.Add(txtAnalitikaDo);
      r2.Controls.Add(PickButton(txtAnalitikaDo, true));
      layout.Controls.Add(r2, 0, 1);

      cmbIzbor.SelectedIndexChanged += (s, e) =>
      {
        // Index 2 (all) disables both code boxes, index 1 (range) enables both, and index 0
        // enables only the start code.
        txtAnalitika.Enabled = cmbIzbor.SelectedIndex != 2;
        txtAnalitikaDo.Enabled = cmbIzbor.SelectedIndex == 1;
      };

      /* 3. Period i opcije prikaza */
      var r3 = Row();
      r3.Controls.Add(L("Period od:", 105));
      dtOd.Format = dtDo.Format = DateTimePickerFormat.Short;
      dtOd.Width = dtDo.Width = 115;
      dtOd.Value = DatabaseManager.Instance.PeriodOd();
      dtDo.Value = DatabaseManager.Instance.PeriodDo();
      r3.Controls.Add(dtOd);
      r3.Controls.Add(L("do:", 25));
      r3.Controls.Add(dtDo);
      var year = Btn("Cijela godina");
      year.Click += (s, e) =>
      {
        // Replaces the period with 1 Jan – 31 Dec of the working year reported by DatabaseManager.
        int y = DatabaseManager.Instance.DohvatiRadnuGodinu();
        dtOd.Value = new DateTime(y, 1, 1); dtDo.Value = new DateTime(y, 12, 31);
      };
      r3.Controls.Add(year);
      chkMjeseci.Text = "Promet po mjesecima"; chkMjeseci.AutoSize = true;
      chkMjeseci.Margin = new Padding(12, 5, 4, 0);
      r3.Controls.Add(chkMjeseci);
      var show = Btn("Prikaži  F5"); show.BackColor = Color.FromArgb(24, 95, 165); show.ForeColor = Color.White;
      show.Click += (s, e) => UcitajPodatke();
      r3.Controls.Add(show);
      layout.Controls.Add(r3, 0, 2);

      /* 4. Pregled odabira i istaknuti text */
      var r4 = Row();
      r4.Controls.Add(L("Odabrano:", 105));
      lblAnalitika.AutoSize = true; lblAnalitika.Font = new Font(Font, FontStyle.Bold);
      lblAnalitika.Margin = new Padding(3, 5, 3, 0);
      r4.Controls.Add(lblAnalitika);
      r4.Controls.Add(L("Označi tekst:", 90));
      txtOznaci.Width = 210; r4.Controls.Add(txtOznaci);
      txtOznaci.TextChanged += (s, e) => Mark();
      layout.Controls.Add(r4, 0, 3);

      /* 5. Kompaktan stvarni saldo */
      lblSummary.Dock = DockStyle.Fill;
      lblSummary.BackColor = Color.FromArgb(235, 243, 251);
      lblSummary.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
      lblSummary.Padding = new Padding(10, 9, 0, 0);
      lblSummary.Text = "Početno: —       Duguje: —       Potražuje: —       Saldo: —";
      layout.Controls.Add(lblSummary, 0, 4);

      pnlFilter.Controls.Add(layout);

      // Each type's display text is its code followed by its description, with a null description
      // shown as empty.
      var tipovi = DatabaseManager.Instance.IzvrsiUpit(
        "SELECT TIP,TIP+' — '+ISNULL(OPIS,'') OPIS FROM dbo.TipKomitenta ORDER BY TIP");
      cmbTip.DisplayMember = "OPIS"; cmbTip.ValueMember = "TIP"; cmbTip.DataSource = tipovi;
      cmbTip.SelectedValue = "K"; _lookupTip = Convert.ToString(cmbTip.SelectedValue).Trim();
      cmbTip.SelectedIndexChanged += (s, e) =>
      {
        // Analytic codes belong to a type, so switching type clears both searches and the shown
        // name.
        _lookupTip = Convert.ToString(cmbTip.SelectedValue).Trim();
        txtAnalitika.ResetSearch(); txtAnalitikaDo.ResetSearch(); lblAnalitika.Text = "";
      };
      // Fires SelectedIndexChanged, which applies the enabled states for single-analytic mode
      // before the constructor overrides the choice.
      cmbIzbor.SelectedIndex = 0;
    }

    private void SetupLookup(SearchLookupBox box, bool analytic)
    {
      box.Width = 145;
      // Analytic boxes search within the current _lookupTip; account boxes use the shared account
      // search.
      box.Search = analytic
        ? (q => SearchLookupBox.Analytics(_lookupTip, q))
        : SearchLookupBox.Accounts;
      box.SearchRequested += (s, e) => Pick(box, analytic);
      box.ChoiceCommitted += (s, e) => Names();
      box.Leave += (s, e) => Names();
      box.KeyDown += (s, e) =>
      {
        if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Names(); }
      };
    }

    private Button PickButton(SearchLookupBox box, bool analytic)
    {
      var b = Btn("⌕"); b.Width = 30;
      b.Click += (s, e) => Pick(box, analytic);
      return b;
    }

    /// <summary>
    /// Opens a modal lookup seeded with the box text and, on OK with a row selected, writes back
    /// the trimmed SIFRA or Konto value.
    /// </summary>
    private void Pick(SearchLookupBox box, bool analytic)
    {
      using (var d = analytic
        ? FrmLookup.ZaKomitenta(_lookupTip, box.Text)
        : FrmLookup.ZaKonto(box.Text))
        if (d.ShowDialog(this) == DialogResult.OK && d.OdabraniRed != null)
        {
          box.Text = Convert.ToString(d.OdabraniRed[analytic ? "SIFRA" : "Konto"]).Trim();
          // Choosing a start analytic while "all" is selected switches to single-analytic mode, so
          // the chosen code is actually used.
          if (analytic && box == txtAnalitika && cmbIzbor.SelectedIndex == 2) cmbIzbor.SelectedIndex = 0;
          // Picking an end account implies a range, so the range checkbox is ticked, which also
          // enables its box.
          if (!analytic && box == txtKontoDo) chkRasponKonta.Checked = true;
          Names();
        }
    }

    /// <summary>
    /// Refreshes both name labels; any database error is shown in the status bar rather than
    /// raised.
    /// </summary>
    private void Names()
    {
      try
      {
        var konto = DatabaseManager.Instance.IzvrsiUpit(
          "SELECT TOP 1 opis FROM dbo.Konta WHERE LTRIM(RTRIM(konto))=@k",
          new System.Data.SqlClient.SqlParameter("@k", txtKontoOd.Text.Trim()));
        // An empty account shows "Sva konta", an exact match shows its description, and any other
        // text is labelled as a group or range.
        lblKonto.Text = txtKontoOd.Text.Trim().Length == 0 ? "Sva konta"
          : konto.Rows.Count > 0 ? Convert.ToString(konto.Rows[0][0]) : "Grupa / raspon konta";
        if (cmbIzbor.SelectedIndex == 2) { lblAnalitika.Text = "Sve analitike odabranog tipa"; return; }
        // A non-numeric analytic code leaves the previous name label unchanged.
        int sifra; if (int.TryParse(txtAnalitika.Text, out sifra))
        {
          var a = DatabaseManager.Instance.IzvrsiUpit(
            "SELECT NAZ1 FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@a",
            new System.Data.SqlClient.SqlParameter("@t", _lookupTip),
            new System.Data.SqlClient.SqlParameter("@a", sifra));
          lblAnalitika.Text = a.Rows.Count > 0 ? Convert.ToString(a.Rows[0][0]) : "Analitika ne postoji";
        }
      }
      catch (Exception ex) { lblStatus.Text = ex.Message; }
    }

    protected override async void UcitajPodatke()
    {
      /* Izvještaj se pri otvaranju ekrana bez odabrane analitike ne učitava;
         korisnik ostaje u filteru i mora ga zatražiti. */
      if (_busy) return;
      // The hint appears only when the first call finds no analytic code; _firstLoad is cleared
      // anyway, so the next request loads normally.
      if (_firstLoad) { _firstLoad = false; if (txtAnalitika.Text.Trim().Length==0) { lblStatus.Text="Odaberite konto i analitiku ili Sve analitike, zatim Prikaži F5."; return; } }
      try
      {
        // Without a ticked range, AccountTo repeats AccountFrom, so a single account or group
        // becomes a range of one.
        var f = new LedgerFilter { From = dtOd.Value.Date, To = dtDo.Value.Date,
          AccountFrom = txtKontoOd.Text.Trim(),
          AccountTo = chkRasponKonta.Checked ? txtKontoDo.Text.Trim() : txtKontoOd.Text.Trim(),
          Type = Convert.ToString(cmbTip.SelectedValue).Trim() };
        if (f.Type.Length == 0) { lblStatus.Text = "Odaberite tip analitike."; return; }
        if (cmbIzbor.SelectedIndex != 2)
        {
          // Input errors for the start code return with a status message; the errors thrown below
          // reach the catch and show a message box. In each case finally re-enables the form.
          int a, b; if (!int.TryParse(txtAnalitika.Text.Trim(), out a) || a < 0)
          { lblStatus.Text = "Unesite šifru analitike ili izaberite Sve analitike."; return; }
          // For a single analytic both bounds are the same code, e.g. 120–120; range mode then
          // replaces the upper bound.
          f.AnalysisFrom = f.AnalysisTo = a;
          if (cmbIzbor.SelectedIndex == 1)
          {
            if (!int.TryParse(txtAnalitikaDo.Text.Trim(), out b) || b < 0)
              throw new InvalidOperationException("Unesite završnu šifru analitike.");
            f.AnalysisTo = b;
          }
        }
        if (chkRasponKonta.Checked && f.AccountTo.Length == 0)
          throw new InvalidOperationException("Unesite završni konto raspona.");
        // _busy is set before the await, so clicks during the load cannot start a second one.
        _busy = true; UseWaitCursor = true; Names();
        // The checkbox is read on the UI thread, before the background task starts.
        bool monthly = chkMjeseci.Checked;
        pnlFilter.Enabled = false; toolStrip.Enabled = false;
        var dt = await Task.Run(() => LedgerReports.LoadCard(f, monthly));
        // The form may have been closed while the load ran; touching its controls then would fail.
        if (IsDisposed) return;
        PrikaziUGrid(dt, chkMjeseci.Checked ? "Mjesečni promet analitike" : "Kartica analitike");
        foreach (DataGridViewColumn c in grid.Columns)
        {
          // Sorting is disabled on every column, so rows stay in the order LoadCard returned them.
          c.SortMode = DataGridViewColumnSortMode.NotSortable;
          c.Width = c.Name == "Opis" ? 250 : c.Name == "Naziv" ? 210
            : c.Name == "Datum dokumenta" ? 125 : 100;
        }
        /* vizualno odvoji prenesene početne stavke od promjena tekućeg razdoblja */
        foreach (DataGridViewRow r in grid.Rows)
          if (Convert.ToString(r.Cells["Dokument"].Value) == "DONOS")
          { r.DefaultCellStyle.BackColor = Color.FromArgb(226, 238, 249); r.DefaultCellStyle.Font = new Font(grid.Font, FontStyle.Bold); }
        // Totals sum every returned row, e.g. opening 100, debit 50, credit 30 give balance 100 +
        // 50 − 30 = 120.
        decimal pocetno = dt.Rows.Cast<DataRow>().Sum(r => Convert.ToDecimal(r["Početno"]));
        decimal duguje = dt.Rows.Cast<DataRow>().Sum(r => Convert.ToDecimal(r["Duguje"]));
        decimal potrazuje = dt.Rows.Cast<DataRow>().Sum(r => Convert.ToDecimal(r["Potrazuje"]));
        lblSummary.Text = string.Format("Početno: {0:N2}      Duguje: {1:N2}      Potražuje: {2:N2}      Saldo: {3:N2}",
          pocetno, duguje, potrazuje, pocetno + duguje - potrazuje);
        // Reapplies text highlighting, because the grid was just rebuilt.
        Mark();
      }
      catch (Exception ex) { MessageBox.Show(ex.Message, "Kartica analitike", MessageBoxButtons.OK, MessageBoxIcon.Error); }
      finally
      {
        _busy = false;
        if (!IsDisposed) { UseWaitCursor = false; pnlFilter.Enabled = true; toolStrip.Enabled = true; }
      }
    }

    /// <summary>
    /// Runs on each keystroke in the search box: rows with any cell containing the text
    /// (case-insensitive) turn yellow, and the others return to the DONOS tint or to no colour.
    /// </summary>
    private void Mark()
    {
      if (grid.DataSource == null) return;
      string s = txtOznaci.Text.Trim();
      foreach (DataGridViewRow r in grid.Rows)
      {
        if (s.Length > 0 && r.Cells.Cast<DataGridViewCell>().Any(
          c => Convert.ToString(c.Value).IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0))
          r.DefaultCellStyle.BackColor = Color.FromArgb(255, 244, 190);
        else r.DefaultCellStyle.BackColor = Convert.ToString(r.Cells["Dokument"].Value) == "DONOS" ? Color.FromArgb(226, 238, 249) : Color.Empty;
      }
    }

    private void OtvoriNalog()
    {
      if (grid.CurrentRow == null) return;
      // Rows without a positive numeric Nalog value, such as carried-over or monthly rows, do not
      // open anything.
      int id; if (int.TryParse(Convert.ToString(grid.CurrentRow.Cells["Nalog"].Value), out id) && id > 0)
      {
        using (var d = new FrmKnjizenjeNalogaGrid(id)) d.ShowDialog(this);
        // Reloads after the posting dialog closes, so any change made there shows on the card.
        UcitajPodatke();
      }
    }

    protected override string[] DajFilterInfo()
    {
      // Returns four lines to the base report: account selection, type with analytic selection,
      // posting period, and the current summary text.
      return new[] { "Konto: " + (txtKontoOd.Text.Trim().Length == 0 ? "Sva konta" : txtKontoOd.Text + (chkRasponKonta.Checked ? " — " + txtKontoDo.Text : "")), "Tip: " + cmbTip.Text + "; " + cmbIzbor.Text + " " + (cmbIzbor.SelectedIndex == 2 ? "" : txtAnalitika.Text + (cmbIzbor.SelectedIndex == 1 ? " — " + txtAnalitikaDo.Text : "")), "Period knjiženja: " + dtOd.Value.ToString("dd.MM.yyyy") + " — " + dtDo.Value.ToString("dd.MM.yyyy"), lblSummary.Text };
    }

    /// <summary>
    /// Fixed-width caption label, sized to line up with the 27-pixel-high inputs in each row.
    /// </summary>
    private static Label L(string s, int width)
    {
      return new Label { Text = s, Width = width, Height = 27, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 2, 2, 0) };
    }

    private static Button Btn(string s)
    {
      // Flat auto-sized button shared by the lookup, whole-year and show actions.
      return new Button { Text = s, AutoSize = true, Height = 27, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(239, 243, 248), Margin = new Padding(4, 0, 3, 0) };
    }
  }
}
