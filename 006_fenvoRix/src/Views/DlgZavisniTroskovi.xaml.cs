/*
 * Lists the zavisni troškovi rows for one object, given by tipObj and sifObj, over a chosen date
 * range, and sums their values. The range defaults to the last month up to today. Loading runs
 * when the window loads and on Prikazi, and both paths show errors in a message box.
 */
using System.Windows;
using FinansWpf.Data;

namespace FinansWpf.Views;

public partial class DlgZavisniTroskovi : Window
{
    private readonly RobniPreglediRepository _repo;
    private readonly string _tipObj;
    private readonly int _sifObj;

    public DlgZavisniTroskovi(string cs, string tipObj, int sifObj, string naziv)
    {
        InitializeComponent();
        _repo = new RobniPreglediRepository(cs);
        _tipObj = tipObj;
        _sifObj = sifObj;
        txtNaslov.Text = $"Zavisni troškovi kalkulacija — {tipObj}{sifObj} {naziv}";
        dpOd.SelectedDate = DateTime.Today.AddMonths(-1);
        dpDo.SelectedDate = DateTime.Today;
        Loaded += async (_, _) =>
        {
            try { await Ucitaj(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Zavisni troškovi", MessageBoxButton.OK, MessageBoxImage.Error); }
        };
    }

    private async Task Ucitaj()
    {
        // An empty picker falls back to the constructor defaults: one month ago for Od and today
        // for Do.
        var rows = await _repo.DajZavisneTroskoveAsync(_tipObj, _sifObj, dpOd.SelectedDate ?? DateTime.Today.AddMonths(-1), dpDo.SelectedDate ?? DateTime.Today);
        grid.ItemsSource = rows;
        // The totals are sums over the loaded rows. An empty result shows zero rows and zero in
        // each sum.
        txtUkupno.Text = $"Kalkulacija: {rows.Count}   Fakturna vrijednost: {rows.Sum(x => x.FakturnaVrijednost):N2}   Zavisni troškovi: {rows.Sum(x => x.ZavisniTrosak):N2}   Nabavna vrijednost: {rows.Sum(x => x.NabavnaVrijednost):N2} KM";
    }

    private async void Prikazi_Click(object sender, RoutedEventArgs e)
    {
        try { await Ucitaj(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Zavisni troškovi", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
