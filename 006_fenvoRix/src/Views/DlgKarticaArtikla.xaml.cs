/*
 * Shows an item's stock card for one object in a WPF dialog, with a way to reconcile stock and to
 * print. The constructor fills the header and a default date range, and the Loaded event starts
 * UcitajAsync. UcitajAsync loads stock per object and the movement report, then compares current
 * stock with the whole posted card. UskladiZalihu_Click and Osvjezi_Click both reload through
 * UcitajAsync, and the shared _busy flag keeps loads from overlapping. The movement table is kept
 * in _promet so that Stampaj_Click can print the last loaded result.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;
using Microsoft.Data.SqlClient;
using System.Windows.Documents;
using System.Windows.Media;
namespace FinansWpf.Views;

public partial class DlgKarticaArtikla : Window
{
    private readonly RobniPreglediRepository _repo;
    private readonly IzvjestajRepository _izvjestaji;
    private readonly string _cs;
    private readonly Roba _roba;
    private readonly string _tipObj;
    private readonly int _sifObj;
    private DataTable? _promet;
    /// <summary>
    /// Set while a load or a reconciliation runs, and checked at the start of both, so a double
    /// click on a button does nothing the second time.
    /// </summary>
    private bool _busy;

    public DlgKarticaArtikla(string connectionString, Roba roba, string tipObj, int sifObj)
    {
        InitializeComponent();
        _cs = connectionString;
        _repo = new RobniPreglediRepository(connectionString);
        _izvjestaji = new IzvjestajRepository(connectionString);
        _roba = roba;
        _tipObj = tipObj;
        _sifObj = sifObj;

        txtArtikal.Text = $"{roba.SifRob} — {roba.Naziv}";
        txtPodaci.Text = $"Barkod: {roba.BarKod} • JMJ: {roba.Jmj} • Objekat kartice: {_tipObj}{_sifObj}";
        // The default range runs from January 1 of the current year to today.
        dpOd.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1);
        dpDo.SelectedDate = DateTime.Today;
        // Loading starts only once the window is loaded, so the grids and text blocks already
        // exist when the first query results arrive.
        Loaded += async (_, _) => await UcitajAsync();
    }

    private async System.Threading.Tasks.Task UcitajAsync()
    {
        if (_busy) return;
        _busy = true;
        Cursor = System.Windows.Input.Cursors.Wait;
        try
        {
            // An empty date picker falls back to today, and .Date drops any time part so the whole
            // last day is in range.
            var od = (dpOd.SelectedDate ?? DateTime.Today).Date;
            var kraj = (dpDo.SelectedDate ?? DateTime.Today).Date;
            // The exception ends up in the catch below as an error message box, and finally still
            // clears _busy and the wait cursor.
            if (kraj < od) throw new InvalidOperationException("Datum DO ne može biti prije OD.");

            var stanje = await _repo.DajStanjeArtiklaPoObjektimaAsync(_roba.SifRob);
            gridStanje.ItemsSource = stanje;
            // The main row is the one for this dialog's object; if the item has no row there, the
            // stock shows 0 and the price text stays empty.
            var glavni = stanje.FirstOrDefault(x => x.TipObj == _tipObj && x.SifObj == _sifObj);
            var lager = glavni?.Kolicina ?? 0;
            txtTrenutnoStanje.Text = $"{lager:N3} {_roba.Jmj}";
            txtTrenutneCijene.Text = glavni == null ? "" : $"NC {glavni.Nc:N4} | Cijena {glavni.Cijena:N4}";

            _promet = await _izvjestaji.DajIzvjestajAsync("kartica", od, kraj, false, _tipObj, _sifObj, false, _roba.SifRob, _roba.SifRob);
            gridPromet.ItemsSource = _promet.DefaultView;
            // The balances come from the Stanje column of the first and last report rows; an empty
            // report gives 0 for both.
            double poc = _promet.Rows.Count == 0 ? 0 : Convert.ToDouble(_promet.Rows[0]["Stanje"]);
            double zav = _promet.Rows.Count == 0 ? 0 : Convert.ToDouble(_promet.Rows[^1]["Stanje"]);
            // Sums one column over all report rows and skips null cells; for example Ulaz values
            // 5, null and 2.5 give 7.5.
            double suma(string col) => _promet.Rows.Cast<DataRow>().Where(x => !x.IsNull(col)).Sum(x => Convert.ToDouble(x[col]));
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();
            // Sums MULT*KOLICINA over every card row of this item and object, ignoring the screen
            // dates, and counts only documents whose KNJIZENO is non-null and non-zero; ISNULL
            // returns 0 when nothing matches.
            await using var cmd = new SqlCommand(@"SELECT ISNULL(SUM(k.MULT*k.KOLICINA),0) FROM dbo.RobaKartica k
JOIN dbo.RobaDokument d ON d.TIPOBJ=k.TIPOBJ AND d.SIFOBJ=k.SIFOBJ AND d.TIPDOK=k.TIPDOK AND d.BRDOK=k.BRDOK
WHERE k.SIFROB=@s AND k.TIPOBJ=@t AND k.SIFOBJ=@o AND ISNULL(d.KNJIZENO,0)<>0", cn);
            cmd.Parameters.AddWithValue("@s", _roba.SifRob); cmd.Parameters.AddWithValue("@t", _tipObj); cmd.Parameters.AddWithValue("@o", _sifObj);
            var knjiz = Convert.ToDouble(await cmd.ExecuteScalarAsync() ?? 0d);
            // Positive means the stock holds more than the posted card. A difference of 0.0005 or
            // less counts as matching, so stock 10.000 against card 9.9996 gives 0.0004 and shows
            // green.
            var odstupanje = lager - knjiz;
            txtSazetak.Text = $"{_tipObj}{_sifObj}: početno {poc:N3} + ulaz {suma("Ulaz"):N3} − izlaz {suma("Izlaz"):N3} = {zav:N3} na {kraj:dd.MM.yyyy}";
            txtKontrola.Text = $"KONTROLA TRENUTNOG STANJA: lager {lager:N3} | cijela knjižena kartica {knjiz:N3} | razlika {odstupanje:N3}" + (Math.Abs(odstupanje) <= 0.0005 ? " — slaže se" : " — ODSTUPANJE, provjeriti dokumente!");
            txtKontrola.Foreground = Math.Abs(odstupanje) <= 0.0005 ? Brushes.DarkGreen : Brushes.Firebrick;
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Kartica artikla", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { _busy = false; Cursor = null; }
    }

    private async void Osvjezi_Click(object sender, RoutedEventArgs e) => await UcitajAsync();

    /// <summary>
    /// Fetches stock and card totals again through the service rather than using the values on
    /// screen, then asks for confirmation and only then writes the card total into stock.
    /// </summary>
    private async void UskladiZalihu_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        try
        {
            var service = new UskladjenjeZaliheService(_cs);
            var (lager, knjiz) = await service.ProvjeriAsync(_tipObj, _sifObj, _roba.SifRob);
            var razlika = lager - knjiz;
            if (Math.Abs(razlika) <= 0.0005)
            {
                MessageBox.Show(this, "Zaliha se slaže s knjiženom karticom.");
                return;
            }

            // The change shown is card minus stock, so stock 12 against card 10 shows -2.000.
            var ok = MessageBox.Show(this,
                $"Artikal: {_roba.SifRob} — {_roba.Naziv}\nObjekat: {_tipObj}{_sifObj}\n\nTrenutna zaliha: {lager:N3}\nStanje cijele knjižene kartice: {knjiz:N3}\nPromjena količine: {knjiz - lager:N3}\n\nUpisati stanje kartice u zalihu?\nObuhvata sva knjiženja, bez ograničenja datuma sa ekrana. Mijenja se samo količina; cijene i dokumenti ostaju isti. Korekcija se evidentira.",
                "Usklađenje zalihe", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (ok != MessageBoxResult.Yes) return;

            await service.UskladiAsync(_tipObj, _sifObj, _roba.SifRob, lager, knjiz);
            MessageBox.Show(this, "Količina je usklađena s knjiženom karticom.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Usklađenje nije izvršeno", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // _busy must be cleared before the reload, because UcitajAsync returns at once while
            // it is set. Because this sits in finally, the reload also runs after the early
            // returns for a match or a No answer, and after an error.
            _busy = false;
            await UcitajAsync();
        }
    }

    /// <summary>
    /// Checks the name and integer type first, then price names, then quantity names, and falls
    /// back to N2. An int column always gets "0" even when named like Stanje, a "Cijena" double
    /// gets N4, and "Ulaz" gets N3.
    /// </summary>
    private static string FormatKolone(string name, Type type)
    {
        var ime = name.ToLowerInvariant();
        if (ime.Contains("šifra") || ime.Contains("broj dokumenata") || type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)) return "0";
        if (ime.Contains("cijena") || ime == "nc" || ime.Contains("prosj. nc")) return "N4";
        if (ime == "ulaz" || ime == "izlaz" || ime.Contains("kol") || ime.Contains("zaliha") || ime.Contains("stanje") || ime.Contains("saldo kol")) return "N3";
        return "N2";
    }

    private void FormatKolona(object? sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        // Other column kinds keep their default binding and look.
        if (e.Column is not DataGridTextColumn col) return;
        var tip = e.PropertyType;
        bool numerika = tip == typeof(double) || tip == typeof(decimal) || tip == typeof(float) || tip == typeof(int) || tip == typeof(long) || tip == typeof(short) || tip == typeof(byte);
        if (col.Binding is System.Windows.Data.Binding b)
        {
            b.ConverterCulture = System.Globalization.CultureInfo.GetCultureInfo("bs-Latn-BA");
            if (numerika) b.StringFormat = FormatKolone(e.PropertyName, tip);
            else if (tip == typeof(DateTime)) b.StringFormat = "dd.MM.yyyy";
        }
        if (numerika) col.ElementStyle = new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right) } };
    }
    private void Stampaj_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Nothing is printed until a load has set _promet.
            if (_promet == null) return;
            var doc = Stampanje.NoviDokument(true);
            foreach (var t in new[] { txtArtikal.Text, txtPodaci.Text, txtSazetak.Text, txtKontrola.Text }) doc.Blocks.Add(new Paragraph(new Run(t)) { FontSize = 10 });
            var table = new Table { CellSpacing = 0 };
            // Adds one table column per data column so that header and value cells line up.
            foreach (var _ in _promet.Columns) table.Columns.Add(new TableColumn());
            var rg = new TableRowGroup(); table.RowGroups.Add(rg);
            var header = new TableRow();
            foreach (DataColumn c in _promet.Columns) header.Cells.Add(Cell(c.ColumnName));
            rg.Rows.Add(header);
            foreach (DataRow r in _promet.Rows)
            {
                var row = new TableRow();
                foreach (DataColumn c in _promet.Columns)
                {
                    var v = r[c];
                    // Printing uses its own simpler formats in the current culture: null becomes
                    // empty, dates become dd.MM.yyyy, doubles get N4 only for the exact names NC
                    // and Cijena and N3 otherwise, and anything else becomes its plain string.
                    string s = v is DBNull ? "" : v is DateTime d ? d.ToString("dd.MM.yyyy") : v is double dd ? dd.ToString((c.ColumnName == "NC" || c.ColumnName == "Cijena") ? "N4" : "N3") : Convert.ToString(v) ?? "";
                    row.Cells.Add(Cell(s));
                }
                rg.Rows.Add(row);
            }
            doc.Blocks.Add(table); Stampanje.Pregled(this, doc, "Kartica artikla", true);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Štampa kartice"); }
    }

    /// <summary>
    /// Builds one small bordered table cell, used here for both header and data cells.
    /// </summary>
    internal static TableCell Cell(string value)
    {
        var p = new Paragraph(new Run(value)) { FontSize = 8, Margin = new Thickness(1) };
        return new TableCell(p) { Padding = new Thickness(2), BorderBrush = System.Windows.Media.Brushes.Gray, BorderThickness = new Thickness(.5) };
    }
}
