/*
 * Main shell window of the desktop application. It shows the selected company, the user, the
 * version and the license state, enables module buttons from the session user's permission levels,
 * and opens module windows or external launchers on clicks. State is shared through the static
 * AppSession (Firma, User, Config), which the header, the posting status and every permission
 * check read at the moment they run. On construction the header and license panel render at once;
 * once Loaded fires, a mail pump is created and the license panel is redrawn before the
 * asynchronous posting-status query. Changing company reruns the same refresh sequence, so labels
 * and button states follow the new session.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using talriNix.Services;
using talriNix.Shared.Invoices;

using talriNix.Shared.Licensing;
namespace talriNix.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Registers two separate Loaded handlers, and they run in the order they were added: the mail
    /// pump is created first, then the license panel and the posting status are refreshed.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // Local variable captured by both lambdas, so the Closed handler disposes the same
        // instance the Loaded handler created; if creation threw, it stays null and the
        // null-conditional skips disposal.
        InvoiceMailPump? mailPump = null;
        // Any exception while getting the connection or building the pump is swallowed, so the
        // window still opens, just without a running mail pump.
        this.Loaded += (_, _) => { try { var con = InvoiceDeliveryService.CurrentConnection(); mailPump = new InvoiceMailPump(InvoiceDeliveryService.Factory(con)); } catch { } };
        this.Closed += (_, _) => { mailPump?.Dispose(); };
        this.WindowState = WindowState.Maximized;
        // The header and license panel are drawn synchronously before the window is shown, using
        // whatever AppSession holds at this point.
        RefreshHeader();
        RefreshLicensePanel();
        // Render license/status first so the window never sits empty while SQL checks
        // are running. Status SQL is refreshed immediately after.
        this.Loaded += async (_, _) =>
        {
            RefreshLicensePanel();
            await RefreshErpStatusAsync();
        };
        // Activated fires each time the window regains focus, so the license badge and remaining
        // days are recomputed after the user returns from other windows or dialogs.
        this.Activated += (_, _) => RefreshLicensePanel();
    }

    private void ErpUpdate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Exceptions from the launcher are shown in an error box instead of escaping the click
            // handler.
            ErpUpdateLauncher.Start(this);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "talriNix • Update", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Rebuilds the header, status bar and module button states from AppSession; it is safe to call
    /// again after any session change.
    /// </summary>
    private void RefreshHeader()
    {
        var firma = AppSession.Firma;
        // With no company selected the title shows a placeholder and the database line is blank,
        // while the status bar uses "-" for each missing piece.
        this.firma.Text = firma == null
            ? "Nije odabrana firma"
            : $"{firma.Opis}  •  {firma.BazaGodina}";
        this.bazaInfo.Text = firma == null
            ? ""
            : $"Baza: {firma.Baza}   |   Server: {AppSession.Config.Server}";
        // Trim drops a dangling newline or space when names are empty; for example, UserName "ana"
        // with empty Ime and Prezime gives "ana\n " and displays as "ana".
        leftUser.Text = $"{AppSession.User.UserName}\n{AppSession.User.Ime} {AppSession.User.Prezime}".Trim();
        statusFirma.Text = "Firma: " + (firma?.Opis ?? "-");
        statusGodina.Text = "Godina: " + (firma != null ? firma.BazaGodina.ToString() : "-");
        statusBaza.Text = "Baza: " + (firma?.Baza ?? "-");
        statusUser.Text = "Korisnik: " + AppSession.User.UserName;
        // Prefers the informational version, falls back to the assembly version, and falls back to
        // "-" when the entry assembly is unavailable.
        var versionText = System.Reflection.Assembly.GetEntryAssembly()?
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
            ?? "-";
        // Splitting on '+' drops build metadata, so an informational version "X+Y" displays as
        // "X".
        statusVersion.Text = "Verzija: " + versionText.Split('+')[0];
        // Each module is enabled when the user is admin or has a positive level for the matching
        // right; zero or negative levels disable it.
        btnFinansije.IsEnabled = AppSession.User.Admin || AppSession.User.GlavnaKnjiga > 0;
        var canMaterial = AppSession.User.Admin || AppSession.User.Materijalno > 0;
        btnMaterijalno.IsEnabled = canMaterial;
        // Production shares the Materijalno right, matching the check in Production_Click.
        btnProizvodnja.IsEnabled = canMaterial;
        dashMaterijalno.IsEnabled = canMaterial;
        dashProizvodnja.IsEnabled = canMaterial;
        btnRobno.IsEnabled = AppSession.User.Admin || AppSession.User.Maloprodaja > 0 || AppSession.User.Veleprodaja > 0;
        var canPayroll = AppSession.User.Admin || AppSession.User.Plate > 0;
        btnPlate.IsEnabled = canPayroll;
        dashPlate.IsEnabled = canPayroll;
        // Documents open with either Fakture or Blagajna rights, cash only with Blagajna, so a
        // user with just Fakture gets documents but not the cash desk.
        var canDocs = AppSession.User.Admin || AppSession.User.Fakture > 0 || AppSession.User.Blagajna > 0;
        var canCash = AppSession.User.Admin || AppSession.User.Blagajna > 0;
        btnFinDocs.IsEnabled = canDocs;
        dashFinDocs.IsEnabled = canDocs;
        btnBlagajna.IsEnabled = canCash;
        dashBlagajna.IsEnabled = canCash;
        var canVat = AppSession.User.Admin || AppSession.User.KifKuf > 0;
        btnKifKuf.IsEnabled = canVat;
        btnFiskalnaKasa.IsEnabled = AppSession.User.Admin || AppSession.User.FiskalnaKasa > 0;
        dashKifKuf.IsEnabled = canVat;
    }

    /// <summary>
    /// Loads unposted counts for the current company and colours the header and dashboard
    /// summaries; on failure it shows an unavailable message.
    /// </summary>
    private async Task RefreshErpStatusAsync()
    {
        // Without a company there is nothing to query, so the header text is cleared and the
        // dashboard status is left unchanged.
        if (AppSession.Firma == null)
        {
            erpStatusInfo.Text = "";
            return;
        }

        try
        {
            var snapshot = await new ErpStatusService().LoadAsync();
            // The production segment is appended only when there are production posting issues,
            // keeping the line short otherwise.
            erpStatusInfo.Text = $"Neknjiženo: finansijski {snapshot.FinancialUnposted}  •  blagajna {snapshot.CashUnposted}  •  robno {snapshot.RobnoUnposted}  •  materijalno {snapshot.MaterialUnposted}" + (snapshot.ProductionPostingIssues > 0 ? $"  •  proizvodnja greške {snapshot.ProductionPostingIssues}" : "");
            // Orange when any counter is non-zero; for example, counts 0, 0, 2, 0, 0 sum to 2 and
            // give orange, while all zeros give green.
            erpStatusInfo.Foreground = (snapshot.FinancialUnposted + snapshot.CashUnposted + snapshot.RobnoUnposted + snapshot.MaterialUnposted + snapshot.ProductionPostingIssues) > 0 ? Brushes.DarkOrange : Brushes.SeaGreen;

            dashProdMatStatus.Text = $"Materijalno neknjiženo: {snapshot.MaterialUnposted}  •  Proizvodnja kontrole: {snapshot.ProductionPostingIssues}";
            dashProdMatStatus.Foreground = (snapshot.MaterialUnposted + snapshot.ProductionPostingIssues) > 0 ? Brushes.DarkOrange : Brushes.SeaGreen;
        }
        catch
        {
            // Only the texts are replaced here, so each foreground keeps the colour from the last
            // successful load.
            erpStatusInfo.Text = "Status knjiženja trenutno nije dostupan.";
            dashProdMatStatus.Text = "Status trenutno nije dostupan.";
        }
    }

    /// <summary>
    /// Finds the settings type by name in the licensing assembly. It prefers a public static
    /// Get(string, string), falls back to a public or non-public static Get(string), and passes
    /// arguments to match the parameter count. A null result, a missing type or method, or any
    /// exception yields fallback.
    /// </summary>
    private static string GetLicenseSetting(string key, string fallback = "")
    {
        try
        {
            var asm = typeof(talriNix.Shared.Licensing.LicencaService).Assembly;
            var settingsType = asm.GetType("talriNix.Shared.Licensing.LicencaSettings", false);
            var method = settingsType?.GetMethod("Get", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new[] { typeof(string), typeof(string) }, null)
                      ?? settingsType?.GetMethod("Get", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static, null, new[] { typeof(string) }, null);
            // A method that returns an empty string yields "", not fallback, which is why callers
            // below test for whitespace themselves.
            if (method != null) return method.Invoke(null, method.GetParameters().Length == 2 ? new object[] { key, fallback } : new object[] { key })?.ToString() ?? fallback;
        }
        catch { }
        return fallback;
    }

    /// <summary>
    /// Fills every license control from LicencaService and the settings lookup; any exception
    /// switches the panel to placeholder values.
    /// </summary>
    private void RefreshLicensePanel()
    {
        try
        {
            var status = LicencaService.Status();
            var validTo = LicencaService.AktivnaDo();
            // Uses whole calendar days, ignoring time of day; valid-to three days after today
            // gives 3, and yesterday gives -1.
            var remainingDays = (validTo.Date - DateTime.Today).Days;
            var machine = GetLicenseSetting("instalacija_id", "-");
            var owner = GetLicenseSetting("licenca_vlasnik", "");
            // Owner falls back through two settings and then to the company description, ending in
            // "-" when no company is selected.
            if (string.IsNullOrWhiteSpace(owner)) owner = GetLicenseSetting("firma_naziv", "");
            if (string.IsNullOrWhiteSpace(owner)) owner = AppSession.Firma?.Opis ?? "-";
            var modules = GetLicenseSetting("licenca_moduli", "");
            // An empty module list shows the unrestricted text; otherwise semicolon separators are
            // shown as commas.
            var moduleText = string.IsNullOrWhiteSpace(modules) ? "Nisu ograničeni na serveru" : modules.Replace(';', ',');

            licenseValidTo.Text = validTo.ToString("dd.MM.yyyy.");
            licenseOwner.Text = owner;
            licenseSerial.Text = string.IsNullOrWhiteSpace(machine) ? "-" : machine;
            licenseModules.Text = moduleText;
            var isTrial = !LicencaService.JeAktivirano;
            // Ok splits into trial or active by activation, and hard expiry splits by the
            // manual-block flag; the guarded arm is tested before the unguarded one, and unknown
            // statuses show their enum name.
            licenseStatusBadgeText.Text = status switch
            {
                StatusLicence.Ok => isTrial ? "Probni rad" : "Aktivna",
                StatusLicence.UskoroIstice => "Uskoro ističe",
                StatusLicence.IsteklaTvrdo when !LicencaService.JeRucnoBlokirano => "Istekla",
                StatusLicence.IsteklaTvrdo => "Blokirana",
                _ => status.ToString()
            };

            // Three colour pairs: one for Ok, one for UskoroIstice, and every other status,
            // blocked or expired, uses the last.
            if (status == StatusLicence.Ok)
            {
                licenseStatusBadge.Background = new SolidColorBrush(Color.FromRgb(220, 252, 231));
                licenseStatusBadgeText.Foreground = new SolidColorBrush(Color.FromRgb(21, 128, 61));
            }
            else if (status == StatusLicence.UskoroIstice)
            {
                licenseStatusBadge.Background = new SolidColorBrush(Color.FromRgb(254, 243, 199));
                licenseStatusBadgeText.Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9));
            }
            else
            {
                licenseStatusBadge.Background = new SolidColorBrush(Color.FromRgb(254, 226, 226));
                licenseStatusBadgeText.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
            }

            // Exactly one day uses the singular form, up to seven days is orange; a negative value
            // such as -3 shows the number of days since expiry in red.
            if (remainingDays >= 0)
            {
                licenseRemaining.Text = remainingDays == 1 ? "1 dan" : $"{remainingDays} dana";
                licenseRemaining.Foreground = remainingDays <= 7 ? Brushes.DarkOrange : Brushes.SeaGreen;
            }
            else
            {
                licenseRemaining.Text = $"Istekla prije {-remainingDays} dana";
                licenseRemaining.Foreground = Brushes.Firebrick;
            }

            // The support label turns red only when the license is manually blocked.
            licenseSupport.Text = LicencaService.JeRucnoBlokirano ? "Kontaktirajte VELTRANO" : "VELTRANO podrška";
            licenseSupport.Foreground = LicencaService.JeRucnoBlokirano ? Brushes.Firebrick : Brushes.SeaGreen;
        }
        catch
        {
            // Badge colours and the remaining-days colour are not touched here, so they keep their
            // previous values.
            licenseStatusBadgeText.Text = "Nedostupno";
            licenseValidTo.Text = "-";
            licenseOwner.Text = AppSession.Firma?.Opis ?? "-";
            licenseSerial.Text = "-";
            licenseModules.Text = "-";
            licenseRemaining.Text = "-";
        }
    }

    private void LicenseDetails_Click(object sender, RoutedEventArgs e)
    {
        // Refreshes first because the message reads its values back from the panel controls rather
        // than from the service.
        RefreshLicensePanel();
        var lastCheck = GetLicenseSetting("licenca_zadnja_provjera", "-");
        var licenseKind = LicencaService.JeAktivirano ? "Aktivirana licenca" : "Probni rad";
        MessageBox.Show(
            $"{licenseKind}\n\n" +
            $"Status: {licenseStatusBadgeText.Text}\n" +
            $"Važi do: {licenseValidTo.Text}\n" +
            $"Vlasnik: {licenseOwner.Text}\n" +
            $"Serijski broj: {licenseSerial.Text}\n" +
            $"Aktivni moduli: {licenseModules.Text}\n" +
            $"Zadnja provjera servera: {lastCheck}\n\n" +
            LicencaService.Poruka(),
            "talriNix • Detalji licence", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void LicenseRefresh_Click(object sender, RoutedEventArgs e)
    {
        // The license check runs on a thread pool thread so the UI stays responsive; the finally
        // block restores the cursor even if the check throws.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            await Task.Run(() => LicencaService.PokusajProvjeru());
            RefreshLicensePanel();
            // The message icon becomes an error only for a manual block; other outcomes are shown
            // as information.
            MessageBox.Show(LicencaService.Poruka(), "talriNix • Provjera licence", MessageBoxButton.OK,
                LicencaService.JeRucnoBlokirano ? MessageBoxImage.Error : MessageBoxImage.Information);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private void Support_Click(object sender, RoutedEventArgs e)
    {
        // Failures opening the support module are reported as a warning instead of escaping the
        // handler.
        try { talriNix.Shared.Support.Podrska.Otvori("Glavni talriNix", this); }
        catch (Exception ex) { MessageBox.Show("Ne mogu otvoriti modul podrške.\n\n" + ex.Message, "talriNix • Podrška", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }



    /// <summary>
    /// Dispatches on the clicked element's Tag, case-insensitively; Finansije and Glavna knjiga
    /// open the same launcher, and unmatched tags fall through to the not-connected message.
    /// </summary>
    private async void Module_Click(object sender, RoutedEventArgs e)
    {
        // A sender without a Tag is labelled "Modul" and reaches the not-connected message.
        var moduleName = (sender as FrameworkElement)?.Tag?.ToString() ?? "Modul";

        try
        {
            var launcher = new talriNix.Services.ExternalModuleLauncher();

            if (moduleName.Equals("Robno", StringComparison.OrdinalIgnoreCase))
            {
                await launcher.LaunchRobnoAsync(this);
                return;
            }

            if (moduleName.Equals("Finansije", StringComparison.OrdinalIgnoreCase) ||
                moduleName.Equals("Glavna knjiga", StringComparison.OrdinalIgnoreCase))
            {
                await launcher.LaunchGlavnaKnjigaAsync(this);
                return;
            }

            if (moduleName.Equals("Osnovna sredstva", StringComparison.OrdinalIgnoreCase))
            {
                await launcher.LaunchOsnovnaSredstvaAsync(this);
                return;
            }
        }
        catch (Exception ex)
        {
            // Returning here keeps a failed launch from also showing the not-connected message
            // below.
            MessageBox.Show(ex.Message, "talriNix • " + moduleName, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        MessageBox.Show(moduleName + "\n\nOvaj modul još nije spojen na talriNix.", "talriNix", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Analytics_Click(object sender, RoutedEventArgs e)
    {
        // Requires a selected company; the analytics window is modeless, so the main window stays
        // usable.
        if (AppSession.Firma == null)
        {
            MessageBox.Show("Prvo odaberite firmu.", "talriNix", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var wnd = new AnalyticsWindow { Owner = this };
        wnd.Show();
    }
    private void Users_Click(object s, RoutedEventArgs e)
    {
        // Admin only; the users dialog is modal and receives the current company, which may be
        // null.
        if (!AppSession.User.Admin) { MessageBox.Show("Samo administrator može uređivati korisnike."); return; }
        new UsersWindow(AppSession.Firma) { Owner = this }.ShowDialog();
    }
    private void AutoPostingSettings_Click(object sender, RoutedEventArgs e)
    {
        if (!AppSession.User.Admin) { MessageBox.Show("Samo administrator može mijenjati podešenja automatskog knjiženja.", "talriNix", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (AppSession.Firma == null) { MessageBox.Show("Prvo odaberite firmu.", "talriNix", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        new AutoPostingSettingsWindow { Owner = this }.ShowDialog();
    }
    /// <summary>
    /// Checks admin rights and then the company before running the update; Success picks the title
    /// and the icon of the result message.
    /// </summary>
    private async void DatabaseUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (!AppSession.User.Admin) { MessageBox.Show("Samo administrator može pokrenuti update baze.", "talriNix", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (AppSession.Firma == null) { MessageBox.Show("Prvo odaberite firmu.", "talriNix", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        try
        {
            var result = await DatabaseUpdateService.EnsureCurrentCompanyAsync();
            MessageBox.Show(result.ToDisplayText(), result.Success ? "talriNix • Baza je ažurna" : "talriNix • Kontrola baze", MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex) { MessageBox.Show("Update baze nije završen.\n\n" + ex.Message, "talriNix • Update baze", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    /// <summary>
    /// Admin only and requires a company before opening the modal memorandum settings dialog.
    /// </summary>
    private void CompanyPrintSettings_Click(object sender, RoutedEventArgs e)     {
        if (!AppSession.User.Admin) { MessageBox.Show("Samo administrator može mijenjati memorandum firme."); return; }
        if (AppSession.Firma == null) { MessageBox.Show("Prvo odaberite firmu."); return; }
        new CompanyPrintSettingsWindow { Owner = this }.ShowDialog();
    }
    private void MyPassword_Click(object s, RoutedEventArgs e)
    {
        // Builds a UserRow from the session user's identity fields to pass to the password dialog.
        var user = new UserRow { KorisnikID = AppSession.User.ID, UserName = AppSession.User.UserName, Ime = AppSession.User.Ime, Prezime = AppSession.User.Prezime, Admin = AppSession.User.Admin };
        new ChangePasswordWindow(user, false) { Owner = this }.ShowDialog();
    }
    private void Conn_Click(object s, RoutedEventArgs e)
    {
        var wnd = new ConnectionSetupWindow(false, AppSession.Config) { Owner = this };
        var ok = wnd.ShowDialog();
        // The session config is replaced and persisted only when the dialog returns true with a
        // result; the header keeps the old server text until RefreshHeader runs again.
        if (ok == true && wnd.ResultConfig != null)
        {
            AppSession.Config = wnd.ResultConfig;
            new ConfigurationService().Save(AppSession.Config);
            MessageBox.Show($"Konekcija je sačuvana.\n\nServer: {AppSession.Config.Server}\nSettings: {AppSession.Config.SettingsDatabase}\nFirma: {AppSession.Firma?.Baza}", "talriNix • SQL konekcija", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void FiscalCash_Click(object sender, RoutedEventArgs e)
    {
        // Same rule as the fiscal cash button state: admin or a positive FiskalnaKasa level.
        if (!AppSession.User.Admin && AppSession.User.FiskalnaKasa <= 0)
        {
            MessageBox.Show("Nemate pravo pristupa Fiskalnoj kasi.", "talriNix", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        new FiscalCashWindow { Owner = this }.ShowDialog();
    }
    private void Settings_Click(object sender, RoutedEventArgs e) => new SettingsWindow { Owner = this }.ShowDialog();
    private void About_Click(object s, RoutedEventArgs e) { new AboutWindow { Owner = this }.ShowDialog(); }
    private async void ChangeCompany_Click(object sender, RoutedEventArgs e)
    {
        // Follows the same order as startup: header, then license panel, then the awaited posting
        // status.
        if (new CompanySelectionWindow { Owner = this }.ShowDialog() == true)
        {
            RefreshHeader();
            RefreshLicensePanel();
            await RefreshErpStatusAsync();
        }
    }

    private async void NewYear_Click(object sender, RoutedEventArgs e)
    {
        if (!AppSession.User.Admin) { MessageBox.Show("Samo administrator može otvoriti novu poslovnu godinu."); return; }
        if (AppSession.Firma == null) { MessageBox.Show("Prvo odaberite firmu."); return; }

        var wnd = new NewBusinessYearWindow(AppSession.Firma) { Owner = this };
        // Proceeds only when the dialog succeeds and reports a created company, which
        // CompanyService then opens with the current config and user.
        if (wnd.ShowDialog() == true && wnd.CreatedFirma != null)
        {
            var result = await new CompanyService().OpenAsync(AppSession.Config, wnd.CreatedFirma, AppSession.User);
            if (result.Success)
            {
                try
                {
                    // A failed database update after opening only warns, since the new year is
                    // already open; header and license still refresh.
                    await DatabaseUpdateService.EnsureCurrentCompanyAsync();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Nova poslovna godina je otvorena, ali automatski update baze nije završen.\n\n" + ex.Message, "talriNix • Update baze", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                RefreshHeader();
                RefreshLicensePanel();
            }
            else MessageBox.Show(result.Message);
        }
    }

    /// <summary>
    /// Requires a company plus the same Fakture or Blagajna rights as the documents buttons before
    /// opening the modeless expense window.
    /// </summary>
    private void AiExpense_Click(object sender, RoutedEventArgs e)
    {
        if (AppSession.Firma == null) { MessageBox.Show("Prvo odaberite firmu."); return; }
        if (!AppSession.User.Admin && AppSession.User.Fakture <= 0 && AppSession.User.Blagajna <= 0)
        {
            MessageBox.Show("Nemate pravo pristupa ulaznim finansijskim dokumentima.", "talriNix", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        new AiExpenseWindow(null) { Owner = this }.Show();
    }

    private void FinancialDocuments_Click(object sender, RoutedEventArgs e)
    {
        var chooser = new FinancialDocumentChoiceWindow { Owner = this };
        // Cancelling or confirming without a type returns without opening anything.
        if (chooser.ShowDialog() != true || chooser.SelectedType == null) return;
        new FinancialDocumentWindow(chooser.SelectedType) { Owner = this }.Show();
    }

    private void CashDesk_Click(object sender, RoutedEventArgs e)
    {
        if (!AppSession.User.Admin && AppSession.User.Blagajna <= 0)
        {
            MessageBox.Show("Nemate pravo pristupa blagajni.", "talriNix", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The cash desk is a FinancialDocumentWindow built by its factory method, opened modeless
        // after the Blagajna check.
        var wnd = FinancialDocumentWindow.CreateCashDesk();
        wnd.Owner = this;
        wnd.Show();
    }

    private void Material_Click(object sender, RoutedEventArgs e)
    {
        if (AppSession.Firma == null) { MessageBox.Show("Prvo odaberite firmu.", "talriNix • Materijalno", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // Material and production both require the Materijalno right.
        if (!AppSession.User.Admin && AppSession.User.Materijalno <= 0) { MessageBox.Show("Nemate pravo pristupa modulu Materijalno.", "talriNix", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        new MaterialWindow { Owner = this }.Show();
    }

    private void Production_Click(object sender, RoutedEventArgs e)
    {
        if (AppSession.Firma == null) { MessageBox.Show("Prvo odaberite firmu.", "talriNix • Proizvodnja", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (!AppSession.User.Admin && AppSession.User.Materijalno <= 0) { MessageBox.Show("Nemate pravo pristupa modulu Proizvodnja.", "talriNix", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        new ProductionWindow { Owner = this }.Show();
    }

    private void VatBook_Click(object sender, RoutedEventArgs e)
    {
        if (!AppSession.User.Admin && AppSession.User.KifKuf <= 0)
        {
            MessageBox.Show("Nemate pravo pristupa KIF/KUF modulu.", "talriNix", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Opens the modeless VAT book after the KifKuf rights check.
        new VatBookWindow { Owner = this }.Show();
    }

    private async void Payroll_Click(object sender, RoutedEventArgs e)
    {
        if (AppSession.Firma == null)
        {
            MessageBox.Show("Prvo odaberite firmu.", "talriNix • Plate", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!AppSession.User.Admin && AppSession.User.Plate <= 0)
        {
            MessageBox.Show("Nemate pravo pristupa modulu Plate.", "talriNix", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            var svc = new PayrollService();
            // When the payroll database is missing the user is asked to create it, and declining
            // returns without opening the window.
            if (!await svc.DatabaseExistsAsync())
            {
                var dialog = MessageBox.Show($"Baza za Plate nije pronađena.\n\nNaziv baze: talriNix_PLATE\nServer: {AppSession.Config.Server}\n\nŽelite li sada kreirati bazu i početnu šemu za Plate?", "talriNix • Plate", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (dialog != MessageBoxResult.Yes) return;
                Mouse.OverrideCursor = Cursors.Wait;
                try
                {
                    await svc.CreateDatabaseAndInitializeAsync();
                    MessageBox.Show("Baza talriNix_PLATE je uspješno kreirana i pripremljena.", "talriNix • Plate", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                finally { Mouse.OverrideCursor = null; }
            }
            new PayrollWindow { Owner = this }.Show();
        }
        catch (Exception ex)
        {
            // The catch resets the cursor as well, so a failure in any step leaves the normal
            // cursor before the error box appears.
            Mouse.OverrideCursor = null;
            MessageBox.Show("Ne mogu otvoriti modul Plate.\n\n" + ex.Message, "talriNix • Plate", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

}
