/*
 * Shows a partner's document turnover card for a date range, which starts as 1 January of the
 * current year through today. When the window loads and on refresh, it fetches rows from the
 * repository, binds them to the grid and sums the incoming and outgoing amounts into a status
 * line. The last fetched rows stay in a field. Printing previews those rows, and opening shows the
 * selected row's document in a modal window.
 */
using System.Threading.Tasks;
using System.Windows;

namespace FinansWpf.Views;

public partial class DlgKarticaKomitenta : Window
{
    private readonly Data.FinansRepository _repo;
    private readonly Models.Komitent _komitent;
    private System.Collections.Generic.List<Models.KomitentPrometRed> _redovi = new();

    public DlgKarticaKomitenta(Data.FinansRepository repo, Models.Komitent komitent)
    {
        InitializeComponent();
        _repo = repo;
        _komitent = komitent;
        DatumOdBox.SelectedDate = new System.DateTime(System.DateTime.Today.Year, 1, 1);
        DatumDoBox.SelectedDate = System.DateTime.Today;
        NaslovText.Text = $"{komitent.Tip}-{komitent.Sifra}  {komitent.Naziv}";
        DetaljText.Text = $"JIB: {komitent.IdBroj}   PDV: {komitent.PdvBroj}   {komitent.Adresa} {komitent.Mjesto}";
        Loaded += async (_, _) => await UcitajAsync();
    }

    private async Task UcitajAsync()
    {
        try
        {
            // An empty picker falls back to today, and .Date drops the time so the range covers
            // whole days.
            var od = (DatumOdBox.SelectedDate ?? System.DateTime.Today).Date;
            var kraj = (DatumDoBox.SelectedDate ?? System.DateTime.Today).Date;
            // On an invalid range it returns early, so the grid keeps its previous rows.
            if (kraj < od)
            {
                MessageBox.Show("Datum DO ne može biti prije datuma OD.");
                return;
            }
            _redovi = await _repo.DajKarticuKomitentaAsync(_komitent.Tip, _komitent.Sifra, od, kraj, SamoKnjizeniBox.IsChecked == true);
            GridPodaci.ItemsSource = _redovi;
            var ulaz = System.Linq.Enumerable.Sum(_redovi, x => x.Ulaz);
            var izlaz = System.Linq.Enumerable.Sum(_redovi, x => x.Izlaz);
            // The balance is outgoing minus incoming: Ulaz 100 and Izlaz 250 give a Robni saldo of
            // 150.
            StatusText.Text = $"{_redovi.Count} dokumenata | Ulaz {ulaz:N2} KM | Izlaz {izlaz:N2} KM | Robni saldo {izlaz - ulaz:N2} KM";
        }
        catch (System.Exception ex)
        {
            // Any load failure shows its message and leaves the earlier rows in place.
            MessageBox.Show(ex.Message, "Kartica komitenta", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Osvjezi_Click(object sender, RoutedEventArgs e) => await UcitajAsync();

    private void Stampaj_Click(object sender, RoutedEventArgs e)
    {
        // Printing uses the rows from the last successful load.
        if (_redovi.Count == 0) { MessageBox.Show("Nema podataka za štampu."); return; }
        var od = DatumOdBox.SelectedDate ?? System.DateTime.Today;
        var kraj = DatumDoBox.SelectedDate ?? System.DateTime.Today;
        var doc = Services.KomitentPrometStampa.Kreiraj(_komitent, od, kraj, _redovi);
        Services.Stampanje.Pregled(this, doc, "Kartica komitenta", true);
    }

    private void Otvori_Click(object sender, RoutedEventArgs e) => OtvoriOdabrani();
    private void Grid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => OtvoriOdabrani();

    private void OtvoriOdabrani()
    {
        if (GridPodaci.SelectedItem is not Models.KomitentPrometRed red)
        {
            MessageBox.Show("Odaberi dokument.");
            return;
        }
        // The modal blocks until it closes, and the grid is not reloaded afterwards.
        new MainWindow(red.TipObj, red.SifObj, red.TipDok, red.NazivDokumenta, "", red.BrDok) { Owner = this }.ShowDialog();
    }
}
