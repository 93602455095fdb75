/*
 * Dialog that previews and then financially posts retail (MP) receipts for one object over a date
 * range, using one service for both the preview and the posting and a period-lock repository for
 * the date check. Prikazi_Click loads a preview and remembers it together with its dates.
 * Knjizi_Click requires that remembered preview, the fiscal-closure checkbox, a passing lock check
 * and a Yes confirmation before posting. After posting, PrikaziPonovoAsync reloads the same range
 * so the grid shows what is left. The post button is disabled while loading or posting and enabled
 * after a non-empty preview.
 */
using FinansWpf.Data;
using FinansWpf.Services;
using System;
using System.Linq;
using System.Windows;

namespace FinansWpf.Views;

public partial class DlgMpPeriodicnoKnjizenje : Window
{
    private readonly MpPeriodicnoKnjizenjeService _service;
    private readonly int _sifObj;
    private readonly PeriodLockRepository _periodRepo;
    /// <summary>
    /// Last loaded preview. It is null until the first successful load, and Knjizi_Click returns
    /// early while it is null or reports zero receipts.
    /// </summary>
    private MpPeriodicnoPregled? _pregled;
    /// <summary>
    /// Range the current preview was loaded for. Posting uses these values, not the pickers, so
    /// editing the pickers after a preview does not change what gets posted.
    /// </summary>
    private DateTime _pregledOd, _pregledDo;

    public DlgMpPeriodicnoKnjizenje(string connectionString, int sifObj, string nazivObjekta)
    {
        InitializeComponent();
        _service = new MpPeriodicnoKnjizenjeService(connectionString);
        _periodRepo = new PeriodLockRepository(connectionString);
        _sifObj = sifObj;
        txtObjekat.Text = $"MP M{sifObj} — {nazivObjekta}";
        // Default range runs from the first of the current month to today, e.g. on 17 March it is
        // 1 March to 17 March.
        dpOd.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        dpDo.SelectedDate = DateTime.Today;
    }

    private async void Prikazi_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // An empty picker falls back to today.
            var od = dpOd.SelectedDate ?? DateTime.Today;
            var d = dpDo.SelectedDate ?? DateTime.Today;
            if (od.Date > d.Date)
            {
                MessageBox.Show("Datum OD ne može biti poslije datuma DO.");
                return;
            }

            txtStatus.Text = "Tražim robno knjižene, a finansijski neknjižene MP račune...";
            // Disabled before the await so no post can start against the old preview while a new
            // one loads. If loading throws, the button stays disabled.
            btnKnjizi.IsEnabled = false;
            _pregled = await _service.PregledAsync(_sifObj, od, d);
            // The range is stored only after a successful load, so it always matches _pregled.
            _pregledOd = od;
            _pregledDo = d;
            grid.ItemsSource = _pregled.Redovi;

            if (_pregled.UkupnoRacuna == 0)
            {
                txtRaspon.Text = "Nema neknjiženih MP računa u periodu.";
                txtUkupno.Text = "";
                txtStatus.Text = "Sve je već finansijski knjiženo ili nema prometa.";
                return;
            }

            txtRaspon.Text = $"Neknjiženi računi: OD BROJA {_pregled.OdBroja} DO BROJA {_pregled.DoBroja}  |  ukupno {_pregled.UkupnoRacuna} računa  |  {_pregled.BrojPazara} dnevnih pazara + {_pregled.BrojFaktura} faktura kupcima";
            txtUkupno.Text = $"UKUPNO: {_pregled.Ukupno:N2} KM";
            txtStatus.Text = $"Period {od:dd.MM.yyyy} – {d:dd.MM.yyyy}. Pregled ne mijenja podatke.";
            btnKnjizi.IsEnabled = true;
        }
        catch (Exception ex)
        {
            txtStatus.Text = "Greška";
            MessageBox.Show(ex.Message, "Zaključenje MP dana", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Knjizi_Click(object sender, RoutedEventArgs e)
    {
        if (_pregled == null || _pregled.UkupnoRacuna == 0)
            return;

        if (chkFiskalnaZakljucena.IsChecked != true)
        {
            MessageBox.Show(
                "Prvo zaključi fiskalnu kasu / napravi Z izvještaj, pa označi potvrdu na ekranu.",
                "Zaključenje MP dana",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var od = _pregledOd;
        var d = _pregledDo;
        // The lock check uses the earliest receipt date in the preview. Any exception from the
        // check is shown as a warning and stops the posting.
        var najstariji = _pregled.Redovi.Min(x => x.Datum);
        try { await _periodRepo.ProvjeriDozvoluAsync(najstariji, "periodično knjiženje maloprodaje"); }
        catch (Exception exLock)
        {
            MessageBox.Show(exLock.Message, "Zaključan period", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (MessageBox.Show(
            $"ZAKLJUČITI MP DAN i finansijski knjižiti sve trenutno neknjižene MP račune u periodu {od:dd.MM.yyyy} – {d:dd.MM.yyyy}?\n\n" +
            $"Od računa: {_pregled.OdBroja}\nDo računa: {_pregled.DoBroja}\nUkupno računa: {_pregled.UkupnoRacuna}\n" +
            $"Dnevnih pazara: {_pregled.BrojPazara}\nFaktura kupcima: {_pregled.BrojFaktura}\nIznos: {_pregled.Ukupno:N2} KM\n\n" +
            "Program prije upisa ponovo provjerava neknjižene račune. Cijeli period se knjiži u jednoj SQL transakciji.",
            "Potvrda zaključka MP dana",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            btnKnjizi.IsEnabled = false;
            txtStatus.Text = "Knjiženje u toku...";
            // The service returns the outcome message that is shown to the user.
            var porukaIshoda = await _service.KnjiziAsync(_sifObj, od, d);

            MessageBox.Show(
                porukaIshoda,
                "Zaključenje MP dana",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Re-queries the same range so the grid and totals show only the receipts still
            // unposted.
            await PrikaziPonovoAsync(od, d);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "MP knjiženje nije provedeno",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            txtStatus.Text = "Ništa nije djelimično upisano — transakcija je vraćena.";
            btnKnjizi.IsEnabled = true;
        }
    }

    /// <summary>
    /// Refreshes the view after posting, without the date validation of Prikazi_Click. Its
    /// exceptions go to the caller's catch, which re-enables the button.
    /// </summary>
    private async System.Threading.Tasks.Task PrikaziPonovoAsync(DateTime od, DateTime d)
    {
        _pregled = await _service.PregledAsync(_sifObj, od, d);
        grid.ItemsSource = _pregled.Redovi;

        if (_pregled.UkupnoRacuna == 0)
        {
            txtRaspon.Text = "Nema preostalih neknjiženih MP računa u periodu.";
            txtUkupno.Text = "";
            txtStatus.Text = "Period je finansijski obrađen.";
            btnKnjizi.IsEnabled = false;
        }
        else
        {
            txtRaspon.Text = $"Preostalo: OD {_pregled.OdBroja} DO {_pregled.DoBroja}, {_pregled.UkupnoRacuna} računa";
            txtUkupno.Text = $"UKUPNO: {_pregled.Ukupno:N2} KM";
            btnKnjizi.IsEnabled = true;
        }
    }
}
