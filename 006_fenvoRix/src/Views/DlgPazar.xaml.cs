/*
 * Shows and prints the sales turnover of one object for a date range and payment method. On load
 * it fills the payment methods from the repository, selects the first one and loads the rows; the
 * show button reloads them. Ucitaj keeps the rows in _redovi, which both the grid and the print
 * handler use. Printing therefore uses the last loaded rows and summary text, not a fresh query.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using FinansWpf.Data;
using FinansWpf.Models;

namespace FinansWpf.Views;

/// <summary>Pazar / promet računa jednog objekta za period i način uplate.</summary>
public partial class DlgPazar : Window
{
    private readonly RobniPreglediRepository _repo;
    private readonly string _tipObj;
    private readonly int _sifObj;
    private readonly string _naziv;
    /// <summary>
    /// Starts empty, so printing before any load gives a table with only the header row.
    /// </summary>
    private List<PazarRed> _redovi = new();

    public DlgPazar(string cs, string tipObj, int sifObj, string naziv)
    {
        InitializeComponent();
        _repo = new RobniPreglediRepository(cs);
        _tipObj = tipObj;
        _sifObj = sifObj;
        _naziv = naziv;
        txtNaslov.Text = $"Pazar / promet računa — {tipObj}{sifObj} {naziv}";
        dpOd.SelectedDate = DateTime.Today;
        dpDo.SelectedDate = DateTime.Today;
        // The payment methods must be loaded before Ucitaj, because Uplata reads the selected
        // item. Failures in this async lambda are caught here and shown, since nothing else would
        // observe them.
        Loaded += async (_, __) =>
        {
            try
            {
                cmbUplata.ItemsSource = await _repo.DajNacineUplateAsync();
                cmbUplata.SelectedIndex = 0;
                await Ucitaj();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Pazar", MessageBoxButton.OK, MessageBoxImage.Error); }
        };
    }

    /// <summary>
    /// Gives -1 when nothing is selected, for example when the repository returned no payment
    /// methods; the value goes unchanged to DajPazarAsync.
    /// </summary>
    private int Uplata => cmbUplata.SelectedItem is NacinUplateInfo n ? n.Id : -1;

    private async Task Ucitaj()
    {
        // A cleared date picker falls back to today for that end of the range.
        _redovi = await _repo.DajPazarAsync(_tipObj, _sifObj,
            dpOd.SelectedDate ?? DateTime.Today, dpDo.SelectedDate ?? DateTime.Today, Uplata);
        grid.ItemsSource = _redovi;
        // Totals are sums over the loaded rows. For example, two rows with Iznos 10 and 15.5 show
        // PROMET 25.50, with N2 giving two decimals in the current culture's format.
        txtUkupno.Text = $"Računa: {_redovi.Count}   Nabavna: {_redovi.Sum(x => x.Nabavna):N2}   "
                       + $"RUC: {_redovi.Sum(x => x.Ruc):N2}   Osnovica: {_redovi.Sum(x => x.Osnovica):N2}   "
                       + $"PDV: {_redovi.Sum(x => x.Pdv):N2}   PROMET: {_redovi.Sum(x => x.Iznos):N2} KM";
    }

    private async void Prikazi_Click(object sender, RoutedEventArgs e)
    {
        try { await Ucitaj(); } catch (Exception ex) { MessageBox.Show(ex.Message, "Pazar", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void Stampaj_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var doc = new FlowDocument
            {
                PagePadding = new Thickness(35), FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), FontSize = 10,
            };
            doc.Blocks.Add(new Paragraph(new Run($"PAZAR / PROMET RAČUNA — {_tipObj}{_sifObj} {_naziv}")) { FontSize = 16, FontWeight = FontWeights.Bold });
            doc.Blocks.Add(new Paragraph(new Run($"Period: {dpOd.SelectedDate ?? DateTime.Today:dd.MM.yyyy} - {dpDo.SelectedDate ?? DateTime.Today:dd.MM.yyyy}")));
            var t = new Table();
            // Nine widths, in device-independent units, one for each of the nine headers and the
            // nine values added per row.
            foreach (var w in new[] { 55, 75, 180, 90, 80, 80, 80, 70, 90 }) t.Columns.Add(new TableColumn { Width = new GridLength(w) });
            var group = new TableRowGroup();
            var head = new TableRow { FontWeight = FontWeights.Bold };
            foreach (var h in new[] { "Br", "Datum", "Komitent", "Uplata", "Nabavna", "RUC", "Osnovica", "PDV", "Iznos" })
                head.Cells.Add(new TableCell(new Paragraph(new Run(h))));
            group.Rows.Add(head);
            foreach (var x in _redovi)
            {
                var tr = new TableRow();
                foreach (var v in new[] { x.BrDok.ToString(), x.Datum.ToString("dd.MM.yy"), x.Komitent, x.NacinUplate,
                    x.Nabavna.ToString("N2"), x.Ruc.ToString("N2"), x.Osnovica.ToString("N2"), x.Pdv.ToString("N2"), x.Iznos.ToString("N2") })
                    tr.Cells.Add(new TableCell(new Paragraph(new Run(v))));
                group.Rows.Add(tr);
            }
            t.RowGroups.Add(group);
            doc.Blocks.Add(t);
            // Reuses the summary line built by the last Ucitaj.
            doc.Blocks.Add(new Paragraph(new Run(txtUkupno.Text)) { FontWeight = FontWeights.Bold });
            var pd = new PrintDialog();
            if (pd.ShowDialog() == true)
            {
                // The page size is set to the chosen printer's printable area after the dialog
                // closes, so pagination fits that printer; it has to happen before PrintDocument.
                doc.PageHeight = pd.PrintableAreaHeight;
                doc.PageWidth = pd.PrintableAreaWidth;
                pd.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator, "Pazar");
            }
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Štampa pazara", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
