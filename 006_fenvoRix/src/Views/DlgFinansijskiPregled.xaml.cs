/*
 * Shows a simulated posting for a goods document. It lists the given rows, a document heading and
 * the main ledger totals. Nastavi closes the window with a true result unless the window is only a
 * preview.
 */
using System.Windows;
using FinansWpf.Models;

namespace FinansWpf.Views;

public partial class DlgFinansijskiPregled : Window
{
    public DlgFinansijskiPregled(RobniDokument d, IReadOnlyList<FinansijskiPregledRed> redovi, bool samoPregled = false)
    {
        InitializeComponent();
        grid.ItemsSource = redovi;
        txtDokument.Text = $"{d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}   {d.Datum:dd.MM.yyyy}";
        // Only rows whose book is GK are added into the totals. For example, GK debits of 100 and
        // 20 against a credit of 120 give a difference of 0.00.
        decimal du = redovi.Where(x=>x.Knjiga=="GK").Sum(x => x.Duguje), po = redovi.Where(x=>x.Knjiga=="GK").Sum(x => x.Potrazuje);
        txtDuguje.Text = $"{du:N2} KM";
        txtPotrazuje.Text = $"{po:N2} KM";
        txtRazlika.Text = $"{du - po:N2} KM";
        txtNapomena.Text = redovi.Count == 0 ? "Za ovaj dokument finansijska automatika nije uključena ili nema finansijskih stavki." : "Ovo je simulacija istog knjiženja koje će program izvršiti. Ništa nije upisano u KUF/KIF/GK dok ne potvrdiš knjiženje.";
        // In preview mode the Nastavi button is hidden, so the window can only close without a
        // true result.
        if (samoPregled) { btnNastavi.Visibility = Visibility.Collapsed; Title = "Pregled finansijskog knjiženja"; }
    }
    private void Nastavi_Click(object sender, RoutedEventArgs e) { DialogResult=true; Close(); }
}
