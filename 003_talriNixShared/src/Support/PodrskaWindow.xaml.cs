/*
 * Lets a user browse support tickets, read and reply to their conversations, and open new tickets,
 * with all server traffic going through PodrskaService. On load, the ticket list fills _tiketi and
 * the list box; choosing a ticket rebuilds the conversation panel from fetched messages and marks
 * the ticket read. Visibility switches between three panels: the conversation, the new-ticket form
 * and the empty hint. Replies and new tickets reload the list and reselect the affected ticket by
 * id. Messages can carry an action string, but only a fixed set of action names does anything on
 * the client, and a screenshot is captured only when its checkbox is ticked at send time.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Threading.Tasks;
using talriNix.Shared.Licensing;

namespace talriNix.Shared.Support
{
    /// <summary>
    /// Slika ekrana je opcija koju potvrđuješ svaki put prije slanja.
    /// </summary>
    public partial class PodrskaWindow : Window
    {
        private readonly string _prijavio;   // ime korisnika Windowsa
        private readonly string _ekran;      // gdje je nastao problem
        /// <summary>
        /// The window to screenshot; when null, SnimiEkran falls back to the application's main
        /// window.
        /// </summary>
        private readonly Window _glavniProzor;

        /// <summary>
        /// The list currently shown in ListaTiketa; each reload replaces it wholesale.
        /// </summary>
        private List<Tiket> _tiketi = new();

        public PodrskaWindow(string ekran = "", Window? glavniProzor = null)
        {
            InitializeComponent();
            // The Windows user name is sent as the author of replies and new tickets.
            _prijavio = Environment.UserName;
            _ekran = ekran ?? "";
            _glavniProzor = glavniProzor;

            // odmah sastavi ispis konteksta — vidljiv korisniku prije slanja
            string firma = talriNix.Shared.Licensing.LicencaSettings.Get("firma_naziv", "");
            // The context text is built once at construction, so it keeps the company name read at
            // that moment for as long as the window is open.
            lblKontekst.Text =
                $"Aplikacija: {talriNix.Shared.Licensing.SharedRuntime.AppName}\n" +
                $"Verzija: {PodrskaService.Verzija}\n" +
                $"Firma: {(string.IsNullOrWhiteSpace(firma) ? "(nepoznato)" : firma)}\n" +
                $"Korisnik: {_prijavio}\n" +
                $"Ekran: {_ekran}\n" +
                $"Zadnjih 25 linija iz dnevnika grešaka";

            // Ticket loading waits for the Loaded event instead of running in the constructor.
            Loaded += async (_, _) => await Ucitaj();
        }

        private async Task Ucitaj(long oznaci = 0)
        {
            _tiketi = await PodrskaService.Lista();
            // Resetting to null before assigning makes the list box rebuild its items from the new
            // list.
            ListaTiketa.ItemsSource = null;
            ListaTiketa.ItemsSource = _tiketi;
            // Selection is restored by id, not by reference; if no ticket has that id,
            // FirstOrDefault yields null and nothing is selected.
            if (oznaci > 0)
                ListaTiketa.SelectedItem = _tiketi.FirstOrDefault(t => t.Id == oznaci);
        }

        private async void BtnOsvjezi_Click(object sender, RoutedEventArgs e) => await Ucitaj();

        // ===== odabir tiketa =====
        private async void Tiket_Changed(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection is ignored, so BtnNova_Click can deselect without rebuilding a
            // conversation.
            if (ListaTiketa.SelectedItem is not Tiket t) return;

            PanelNova.Visibility = Visibility.Collapsed;
            lblPrazno.Visibility = Visibility.Collapsed;
            PanelPrepiska.Visibility = Visibility.Visible;

            lblNaslov.Text = $"#{t.Id} — {t.Naslov}";
            lblStatus.Text = t.StatusPrikaz;

            // A placeholder shows while messages load and is cleared before the real ones are
            // added.
            PanelPoruka.Children.Clear();
            PanelPoruka.Children.Add(new TextBlock { Text = "Učitavam…", Foreground = Brushes.Gray });

            var (naslovP, statusP, poruke) = await PodrskaService.Poruke(t.Id);
            PanelPoruka.Children.Clear();

            foreach (var p in poruke)
                PanelPoruka.Children.Add(NapraviPoruku(p));

            // Scrolls to the newest message, which is the last one added to the panel.
            SkrolPoruka.ScrollToEnd();

            // status se osvježio na serveru — pokaži ga
            if (!string.IsNullOrWhiteSpace(statusP)) { t.Status = statusP; lblStatus.Text = t.StatusPrikaz; }

            // odmah spusti u listi da više nije „nov”
            t.Neprocitano = false;
            // Refresh redraws the list items, so the changed Status and Neprocitano values on t
            // can appear without another server call.
            ListaTiketa.Items.Refresh();
        }

        /// <summary>Poruka koja može nositi akciju (gumb u poruci).</summary>
        private UIElement NapraviPoruku(TiketPoruka p)
        {
            // Each message consists of a header line with author and date, the wrapped text, and
            // optionally an action button, all inside a styled Border.
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = $"{p.AutorPrikaz}   •   {p.Datum:dd.MM.yyyy HH:mm}",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                Margin = new Thickness(0, 0, 0, 4)
            });
            panel.Children.Add(new TextBlock
            {
                Text = p.Tekst,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14
            });

            if (!string.IsNullOrWhiteSpace(p.Akcija))
            {
                var btn = new Button
                {
                    Content = NazivAkcije(p.Akcija),
                    Height = 40,
                    Margin = new Thickness(0, 10, 0, 0),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    Padding = new Thickness(18, 0, 18, 0),
                    FontWeight = FontWeights.Bold
                };
                // The action is copied to a local so that the click handler captures this
                // message's own string.
                var akcija = p.Akcija;
                btn.Click += (_, _) => IzvrsiAkciju(akcija);
                panel.Children.Add(btn);
            }

            // Support messages get a light blue background and a 3-pixel blue left edge; user
            // messages get a grey background and no edge.
            return new Border
            {
                Background = p.OdPodrske
                    ? new SolidColorBrush(Color.FromRgb(239, 246, 255))
                    : new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                BorderBrush = p.OdPodrske
                    ? new SolidColorBrush(Color.FromRgb(37, 99, 235))
                    : Brushes.Transparent,
                BorderThickness = new Thickness(p.OdPodrske ? 3 : 0, 0, 0, 0),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 8),
                Child = panel
            };
        }

        /// <summary>
        /// A string starting with "otvori:" shows what follows its 7-character prefix, so
        /// "otvori:Kasa" becomes "➡ Otvori Kasa"; unrecognized actions show their raw text.
        /// </summary>
        private static string NazivAkcije(string akcija) => akcija switch
        {
            "azuriraj" => "⬆ Ažuriraj sada",
            "posalji_bazu" => "📤 Pošalji podatke na pregled",
            _ when akcija.StartsWith("otvori:") => "➡ Otvori " + akcija[7..],
            _ => akcija
        };

        /// <summary>Izvršava samo radnje koje znamo — server ne može natjerati
        /// klijenta da izvrši nešto proizvoljno.</summary>
        private void IzvrsiAkciju(string akcija)
        {
            // Only "azuriraj", "posalji_bazu" and the "otvori:" prefix are handled, and any other
            // string does nothing. Any exception is shown in a message box instead of escaping the
            // click handler.
            try
            {
                if (akcija == "azuriraj")
                {
                    // potvrda jer se program gasi
                    var odg = MessageBox.Show(
                        "Program će se ugasiti, preuzeti novu verziju i ponovo pokrenuti.\n\n" +
                        "Prije toga završi ono što trenutno radiš. Nastaviti?",
                        SharedRuntime.AppName, MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (odg != MessageBoxResult.Yes) return;

                    // The updater must sit in the program's base directory; if it is absent, the
                    // user is told and nothing shuts down.
                    string exeDir = AppDomain.CurrentDomain.BaseDirectory;
                    string updaterFileName = "ERPUpdater.exe";
                    string updaterPath = Path.Combine(exeDir, updaterFileName);
                    if (!File.Exists(updaterPath))
                    {
                        MessageBox.Show(updaterFileName + " nije pronađen pored programa.", SharedRuntime.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // The current process id is passed as --parent-pid to the updater.
                    var psi = new System.Diagnostics.ProcessStartInfo(updaterPath)
                    {
                        WorkingDirectory = exeDir,
                        Arguments = "--parent-pid " + System.Diagnostics.Process.GetCurrentProcess().Id,
                        UseShellExecute = true
                    };
                    System.Diagnostics.Process.Start(psi);

                    // Shutdown happens only after Process.Start returns; if starting throws, the
                    // catch below reports it and the program keeps running.
                    System.Windows.Application.Current.Shutdown();
                    return;
                }

                // This action only shows an explanation, and no data is sent.
                if (akcija == "posalji_bazu")
                {
                    MessageBox.Show(
                        "Ovaj zajednički modul podrške ne šalje poslovnu bazu automatski.\n\nAko OBROTIA podrška treba podatke, pošalji dopunu tiketa sa opisom dokumenta i perioda.",
                        SharedRuntime.AppName, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // This only tells the user which screen to open; no navigation happens here.
                if (akcija.StartsWith("otvori:"))
                {
                    MessageBox.Show("Otvori „" + akcija[7..] + "“ na glavnom ekranu.",
                        SharedRuntime.AppName, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Greška: " + ex.Message, SharedRuntime.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ===== slanje dopune =====
        private async void BtnDopuna_Click(object sender, RoutedEventArgs e)
        {
            // A selected ticket and non-empty trimmed text are required; otherwise the click does
            // nothing.
            if (ListaTiketa.SelectedItem is not Tiket t) return;
            string tekst = txtDopuna.Text.Trim();
            if (tekst.Length == 0) return;

            var (ok, obavijest) = await PodrskaService.Dopisi(t.Id, tekst, _prijavio);
            // On failure the typed text stays in the box so it can be resent.
            if (!ok)
            {
                MessageBox.Show(obavijest, SharedRuntime.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            txtDopuna.Clear();
            // The reload reselects the same ticket by id, and calling Tiket_Changed directly then
            // refetches its messages so the new reply appears. If the ticket is missing after the
            // reload, Tiket_Changed returns at its selection check.
            await Ucitaj(t.Id);
            Tiket_Changed(ListaTiketa, null!);
        }

        // ===== nova poruka =====
        private void BtnNova_Click(object sender, RoutedEventArgs e)
        {
            // Deselecting first means BtnDopuna_Click finds no ticket and no longer targets the
            // old conversation.
            ListaTiketa.SelectedItem = null;
            PanelPrepiska.Visibility = Visibility.Collapsed;
            lblPrazno.Visibility = Visibility.Collapsed;
            PanelNova.Visibility = Visibility.Visible;
            lblPorukaSlanja.Text = "";
            txtNaslov.Focus();
        }

        /// <summary>
        /// Cancelling shows the empty hint but leaves the typed title and description in place.
        /// </summary>
        private void BtnOdustaniNova_Click(object sender, RoutedEventArgs e)
        {
            PanelNova.Visibility = Visibility.Collapsed;
            lblPrazno.Visibility = Visibility.Visible;
        }

        private async void BtnPosaljiNovu_Click(object sender, RoutedEventArgs e)
        {
            string naslov = txtNaslov.Text.Trim();
            string opis = txtOpis.Text.Trim();
            if (naslov.Length == 0 || opis.Length == 0)
            {
                MessageBox.Show("Naslov i opis problema su obavezni.", SharedRuntime.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The priority comes from the selected ComboBoxItem's Tag; with no selection or a
            // non-string Tag it defaults to "normalan".
            string prioritet = (cbPrioritet.SelectedItem as ComboBoxItem)?.Tag as string ?? "normalan";

            // slika ekrana — samo ako je korisnik izričito tražio
            byte[]? slika = null;
            // A failed capture is swallowed and leaves slika null, so the ticket is sent without a
            // picture.
            if (chkSlika.IsChecked == true)
            {
                try { slika = SnimiEkran(); }
                catch { /* slanje ide i bez slike */ }
            }

            // The send button stays disabled for the whole call, so repeat clicks cannot start a
            // second ticket.
            btnPosalji.IsEnabled = false;
            lblPorukaSlanja.Foreground = Brushes.Black;
            lblPorukaSlanja.Text = "Šaljem…";

            var (ok, obavijest, noviId) = await PodrskaService.NoviTiket(
                naslov, opis, prioritet, _prijavio, _ekran, slika);

            btnPosalji.IsEnabled = true;
            lblPorukaSlanja.Foreground = ok ? Brushes.DarkGreen : Brushes.Firebrick;
            lblPorukaSlanja.Text = (ok ? "✔ " : "✖ ") + obavijest;

            // On failure the form keeps its contents and the error stays in the status label.
            if (!ok) return;

            txtNaslov.Clear();
            txtOpis.Clear();
            chkSlika.IsChecked = false;

            // The newly created ticket is selected in the reloaded list by the id that NoviTiket
            // returned.
            await Ucitaj(noviId);
            PanelNova.Visibility = Visibility.Collapsed;
        }

        /// <summary>PNG slika glavnog ekrana. Isključivo na zahtjev korisnika.</summary>
        private byte[]? SnimiEkran()
        {
            // Returns null when no window is available or the window has no size yet, and the
            // ticket is then sent without an image.
            var prozor = _glavniProzor ?? Application.Current?.MainWindow;
            if (prozor == null) return null;

            // The size is in device-independent units truncated to int; rendering at 96 DPI gives
            // one pixel per unit, so 1280.6 × 720 becomes a 1280×720 image.
            int w = (int)prozor.ActualWidth;
            int h = (int)prozor.ActualHeight;
            if (w <= 0 || h <= 0) return null;

            var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(prozor);

            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));

            // Encodes the image to PNG in memory and returns the bytes.
            using var ms = new MemoryStream();
            enc.Save(ms);
            return ms.ToArray();
        }
    }
}
