/*
 * Drives a migration from a folder of legacy Access .xls exports into talriNix through one shared
 * AccessMigrationService. Two preparation steps read the folder and fill review grids: the general
 * analysis and the financial analysis. Import steps then write to the database. The kontni plan,
 * partner and GK imports refuse to run until the financial analysis has been stored in _financial.
 * The article, production and normative imports need only a folder. Every async handler disables
 * the whole window while it awaits and re-enables it in finally. The shared warning list is
 * rebuilt from whichever analyses and import results exist, with duplicates removed.
 */
using System;
using System.Linq;
using System.Windows;
using talriNix.Models;
using talriNix.Services;
using Microsoft.Win32;

namespace talriNix.Views
{
    public partial class AccessMigrationWindow : Window
    {
        /// <summary>
        /// Result of the last successful general analysis, or null until Analyze succeeds. A failed
        /// analysis leaves the previous value in place because the assignment only runs after the
        /// await completes. Later steps read it only to merge its warnings into the shared list.
        /// </summary>
        AccessMigrationAnalysis? _analysis;
        /// <summary>
        /// Gate for the kontni plan, partner and GK imports, which show a message and stop while
        /// this is null. It is replaced by PrepareFinancial and by RefreshFinancialAsync after the
        /// kontni plan and partner imports, but not after the GK import.
        /// </summary>
        AccessFinancialMigrationAnalysis? _financial;
        /// <summary>
        /// One service instance serves every handler, so all analyses and imports go through the
        /// same object.
        /// </summary>
        private readonly AccessMigrationService _svc = new();

        public AccessMigrationWindow()
        {
            InitializeComponent();
        }

        void Folder_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling the dialog leaves txtFolder unchanged. Only a true result copies the
            // chosen path.
            var d = new OpenFolderDialog { Title = "Odaberite folder sa .xls exportom iz Access baze" };
            if (d.ShowDialog() == true) txtFolder.Text = d.FolderName;
        }

        /// <summary>
        /// As an async void event handler it has no caller to observe failures, so every exception
        /// from the analysis is caught here and shown in a message box.
        /// </summary>
        async void Analyze_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckFolder()) return;
            try
            {
                status.Text = "Analiziram legacy export...";
                // Disabling the window blocks a second click, or a different import, while the
                // await is pending. The finally block restores it on both success and failure.
                IsEnabled = false;
                _analysis = await _svc.AnalyzeFolderAsync(txtFolder.Text);
                gridFiles.ItemsSource = _analysis.Files;
                gridTaxes.ItemsSource = _analysis.Taxes;
                lstWarnings.ItemsSource = _analysis.Warnings;
                status.Text = $"Pronađeno {_analysis.Files.Count} fajlova • MP {_analysis.MpCount} • VP {_analysis.VpCount} • proizvodnja {_analysis.ProductionCount} • tarifa {_analysis.Taxes.Count}.";
                // Opens tab 1 when at least one tax row has no ErpTariffId, so unmapped tariffs
                // are shown first. For example, three tariffs with one null ErpTariffId select tab
                // 1, and all three mapped select tab 0.
                tabs.SelectedIndex = _analysis.Taxes.Any(x => !x.ErpTariffId.HasValue) ? 1 : 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "talriNix • Migracija Access",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                status.Text = "Analiza nije završena.";
            }
            finally { IsEnabled = true; }
        }

        async void PrepareFinancial_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckFolder()) return;
            try
            {
                status.Text = "Pripremam komitente i Glavnu knjigu...";
                IsEnabled = false;
                // Overwrites _financial only when the analysis succeeds. The grids below are bound
                // to the new result's collections.
                _financial = await _svc.AnalyzeFinancialAsync(txtFolder.Text);
                gridPartners.ItemsSource = _financial.Partners;
                gridJournals.ItemsSource = _financial.Journals;

                // Replaces the list rather than appending to it, so results from earlier steps do
                // not pile up. General-analysis warnings come first, if that analysis has run,
                // then the financial ones.
                var warnings = new System.Collections.Generic.List<string>();
                if (_analysis != null) warnings.AddRange(_analysis.Warnings);
                warnings.AddRange(_financial.Warnings);
                // Distinct keeps the first occurrence of each string in order. A warning reported
                // by both analyses therefore appears once, at its general-analysis position.
                lstWarnings.ItemsSource = warnings.Distinct().ToList();

                // The same summary text is built in RefreshFinancialAsync, so a change to one
                // should be mirrored in the other.
                txtFinancialSummary.Text = $"Kontni plan: {_financial.KontniPlanRows:N0} • Kupci: {_financial.BuyerRows:N0} • Dobavljači: {_financial.SupplierRows:N0} • K-komitenti: {_financial.Partners.Count:N0} • Mapa starih konta: {_financial.PartnerMap.Count:N0} • GK zaglavlja: {_financial.GkHeaderRows:N0} • GK stavki: {_financial.GkRows:N0} • Naloga: {_financial.Journals.Count:N0} • OK: {_financial.BalancedJournals:N0} • Neizbalansirano: {_financial.UnbalancedJournals:N0} • Nedostaje konta: {_financial.MissingAccountLines:N0}.";
                status.Text = "Finansijska migracija pripremljena. Pregledajte komitente i naloge prije uvoza.";
                tabs.SelectedIndex = 2;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "talriNix • Komitenti/GK",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                status.Text = "Priprema nije završena.";
            }
            finally { IsEnabled = true; }
        }

        async void ImportKontniPlan_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckFolder()) return;
            // _financial serves here only as a gate and as the source of the row count in the
            // prompt. The import itself rereads whatever folder txtFolder holds at click time.
            if (_financial == null)
            {
                MessageBox.Show("Prvo kliknite PRIPREMI FINANSIJE.");
                return;
            }
            // A zero or negative row count from the preparation stops before the confirmation,
            // because there is nothing to import.
            if (_financial.KontniPlanRows <= 0)
            {
                MessageBox.Show("KontniPlan.xls nije pronađen ili nema podataka.", "talriNix • Kontni plan", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Any answer other than Yes returns without touching the database or the window state.
            if (MessageBox.Show($"Uvesti kompletan KontniPlan.xls ({_financial.KontniPlanRows:N0} redova) u talriNix Kontni plan?\n\nPostojeća konta se neće brisati; nova se dodaju, a prazni opisi postojećih konta mogu se dopuniti.",
                "talriNix • Kontni plan", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                IsEnabled = false;
                status.Text = "Uvozim kompletan kontni plan...";
                var res = await _svc.ImportKontniPlanAsync(txtFolder.Text);
                MessageBox.Show($"Kontni plan završen.\nDodano: {res.AccountsInserted:N0}\nPostojeće/provjerene: {res.AccountsUpdated:N0}",
                    "talriNix • Kontni plan", MessageBoxButton.OK, MessageBoxImage.Information);
                // Re-runs the financial analysis so the grids and counts reflect the newly added
                // accounts. An exception from this refresh lands in the same catch, after the
                // success message has already been shown.
                await RefreshFinancialAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "talriNix • Kontni plan", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { IsEnabled = true; }
        }

        async void ImportPartners_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckFolder()) return;
            if (_financial == null)
            {
                MessageBox.Show("Prvo kliknite PRIPREMI FINANSIJE.");
                return;
            }
            // The partner count in the prompt comes from the last preparation, not from a fresh
            // read of the folder.
            if (MessageBox.Show($"Uvesti/spojiti {_financial.Partners.Count} K-komitenata i zapisati mapu starih konta?\n\nPreporuka: prije migracije napravite backup baze.",
                "talriNix • Migracija komitenata", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                IsEnabled = false;
                status.Text = "Uvozim komitente i legacy mapu...";
                var res = await _svc.ImportPartnersAsync(txtFolder.Text);
                MessageBox.Show($"Komitenti završeni.\nDodano: {res.PartnersInserted}\nAžurirano: {res.PartnersUpdated}\nMapirano starih konta: {res.PartnerMapsWritten}",
                    "talriNix • Migracija", MessageBoxButton.OK, MessageBoxImage.Information);
                // Refreshes the partner grid and summary so the updated legacy map count is
                // visible.
                await RefreshFinancialAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "talriNix • Uvoz komitenata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { IsEnabled = true; }
        }

        async void ImportGk_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckFolder()) return;
            if (_financial == null)
            {
                MessageBox.Show("Prvo kliknite PRIPREMI FINANSIJE.");
                return;
            }
            // Only an explicit true on rbHistory selects full history. False or null falls back to
            // the opening balance, so the opening balance is the default mode.
            var mode = rbHistory.IsChecked == true
                ? AccessGkImportMode.FullHistory
                : AccessGkImportMode.OpeningBalance;
            string label = mode == AccessGkImportMode.FullHistory
                ? "KOMPLETNU ISTORIJU GLAVNE KNJIGE"
                : "POČETNO STANJE GLAVNE KNJIGE";
            // The prompt describes both modes whatever is selected. Only the label changes with
            // the mode.
            if (MessageBox.Show($"Uvesti {label}?\n\nZa PS će postojeći nalog BRNAL=0 biti zamijenjen migriranim početnim stanjem.\nZa kompletnu istoriju legacy nalozi dobijaju nove BRNAL brojeve, a mapa stari→novi se čuva.",
                "talriNix • GK import", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            try
            {
                IsEnabled = false;
                status.Text = "Uvozim Glavnu knjigu...";
                // No refresh follows this import, so the journal grid still shows the preparation
                // made before it ran.
                var res = await _svc.ImportGeneralLedgerAsync(txtFolder.Text, mode);
                MessageBox.Show($"GK import završen.\nNalozi: {res.JournalsInserted}\nStavke: {res.JournalLinesInserted}\nPreskočeno (već uvezeno): {res.Skipped}",
                    "talriNix • GK import", MessageBoxButton.OK, MessageBoxImage.Information);
                status.Text = "GK import završen.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "talriNix • GK import", MessageBoxButton.OK, MessageBoxImage.Error);
                status.Text = "GK import nije završen.";
            }
            finally { IsEnabled = true; }
        }

        async void ImportArticles_Click(object sender, RoutedEventArgs e)
        {
            // This import does not require _analysis or _financial. Only a non-blank folder is
            // checked.
            if (!CheckFolder()) return;
            if (MessageBox.Show("Pokrenuti stvarni uvoz MARTIK*/MATR* artikala u zajednički talriNix šifarnik robe?\n\nKOLICINA iz svakog MARTIK*/MATR* fajla uvozi se kao početno stanje odgovarajućeg M/V objekta. MP: NC je nabavna, M_CIJENA je sa PDV-om. VP: NAB_CIJ/ZNAB_CIJ/NC je nabavna; na neto CIJENA dodaje se PDV samo za PDV obveznika. Isti barkod ili isti naziv se povezuje, a legacy mapa se čuva.",
                "talriNix • Uvoz artikala", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                IsEnabled = false;
                status.Text = "Uvozim MP/VP artikle...";
                var res = await _svc.ImportMerchandiseAsync(txtFolder.Text);
                gridArticleImport.ItemsSource = res.Files;
                txtArticleSummary.Text = $"MP/VP uvoz: redova {res.Total:N0} • dodano {res.Inserted:N0} • ažurirano/spojeno {res.Updated:N0} • preskočeno {res.Skipped:N0} • greške {res.Errors:N0}. Početne zalihe i cijene uvezeni su iz izvornog XLS-a.";
                // The warning list is rebuilt only when this import returned warnings. Otherwise
                // the list from the earlier steps stays as it was.
                if (res.Warnings.Count > 0)
                {
                    var warnings = new System.Collections.Generic.List<string>();
                    if (_analysis != null) warnings.AddRange(_analysis.Warnings);
                    if (_financial != null) warnings.AddRange(_financial.Warnings);
                    warnings.AddRange(res.Warnings);
                    lstWarnings.ItemsSource = warnings.Distinct().ToList();
                }
                // Tab 3 holds gridArticleImport and txtArticleSummary. The article, production and
                // normative imports all write there, so each overwrites the previous one's
                // per-file results.
                tabs.SelectedIndex = 3;
                // The icon becomes a warning as soon as Errors is nonzero, even though the import
                // ran to completion.
                MessageBox.Show($"Uvoz artikala završen.\nDodano: {res.Inserted:N0}\nAžurirano/spojeno: {res.Updated:N0}\nPreskočeno: {res.Skipped:N0}\nGreške: {res.Errors:N0}\n\nZalihe/lager nisu dirani.",
                    "talriNix • Uvoz artikala", MessageBoxButton.OK,
                    res.Errors == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
                status.Text = "Uvoz MP/VP artikala završen.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "talriNix • Uvoz artikala", MessageBoxButton.OK, MessageBoxImage.Error);
                status.Text = "Uvoz artikala nije završen.";
            }
            finally { IsEnabled = true; }
        }

        async void ImportProduction_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckFolder()) return;
            // Only a folder is needed here too. Both articles and production items can be imported
            // in either order from this window.
            if (MessageBox.Show("Pokrenuti uvoz MATR_PRO* šifarnika?\n\nMAT=True / -1 → Materijal; MAT=False / 0 → GP. KOLICINA se prenosi kao početno stanje: MAT=True/-1 u S skladište materijala, MAT=False/0 u G skladište GP. CIJENA je trenutna cijena.",
                "talriNix • Materijal / GP", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                IsEnabled = false;
                status.Text = "Uvozim materijal i GP...";
                var res = await _svc.ImportProductionItemsAsync(txtFolder.Text);
                gridArticleImport.ItemsSource = res.Files;
                // The summary wording differs from the article import, but the counters are read
                // from the result the same way.
                txtArticleSummary.Text = $"Proizvodnja: redova {res.Total:N0} • dodano {res.Inserted:N0} • ažurirano/spojeno {res.Updated:N0} • preskočeno {res.Skipped:N0} • greške {res.Errors:N0}. KOLICINA je upisana u lager R objekta; normativi se uvoze posebnim dugmetom.";
                if (res.Warnings.Count > 0)
                {
                    var warnings = new System.Collections.Generic.List<string>();
                    if (_analysis != null) warnings.AddRange(_analysis.Warnings);
                    if (_financial != null) warnings.AddRange(_financial.Warnings);
                    warnings.AddRange(res.Warnings);
                    lstWarnings.ItemsSource = warnings.Distinct().ToList();
                }
                tabs.SelectedIndex = 3;
                MessageBox.Show($"Uvoz Materijal/GP završen.\nDodano: {res.Inserted:N0}\nAžurirano/spojeno: {res.Updated:N0}\nPreskočeno: {res.Skipped:N0}\nGreške: {res.Errors:N0}",
                    "talriNix • Materijal / GP", MessageBoxButton.OK,
                    res.Errors == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
                status.Text = "Uvoz materijala/GP završen.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "talriNix • Materijal / GP", MessageBoxButton.OK, MessageBoxImage.Error);
                status.Text = "Uvoz Materijal/GP nije završen.";
            }
            finally { IsEnabled = true; }
        }

        async void ImportNormatives_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckFolder()) return;
            // The prompt asks for MATR_PRO materials and GP to be imported first. The window
            // itself does not check that order, so the service run decides what happens to
            // normatives whose items are missing.
            if (MessageBox.Show("Pokrenuti uvoz SASTAVNIC* normativa?\n\nSIFSA1/SIFRA1 = šifra GP, SIFRASASA/SIFRASA = šifra materijala, KOLICINA = učešće materijala u normativu. Prvo moraju biti uvezeni MATR_PRO materijali i GP.",
                "talriNix • Normativi", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                IsEnabled = false;
                status.Text = "Uvozim normative...";
                var res = await _svc.ImportNormativesAsync(txtFolder.Text);
                gridArticleImport.ItemsSource = res.Files;
                // The summary has no updated count, only inserted, skipped and errors.
                txtArticleSummary.Text = $"Normativi: redova {res.Total:N0} • dodano stavki {res.Inserted:N0} • preskočeno {res.Skipped:N0} • greške {res.Errors:N0}.";
                if (res.Warnings.Count > 0)
                {
                    var warnings = new System.Collections.Generic.List<string>();
                    if (_analysis != null) warnings.AddRange(_analysis.Warnings);
                    if (_financial != null) warnings.AddRange(_financial.Warnings);
                    warnings.AddRange(res.Warnings);
                    lstWarnings.ItemsSource = warnings.Distinct().ToList();
                }
                tabs.SelectedIndex = 3;
                MessageBox.Show($"Uvoz normativa završen.\nStavki normativa: {res.Inserted:N0}\nPreskočeno: {res.Skipped:N0}\nGreške: {res.Errors:N0}",
                    "talriNix • Normativi", MessageBoxButton.OK,
                    res.Errors == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
                status.Text = "Uvoz normativa završen.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "talriNix • Normativi", MessageBoxButton.OK, MessageBoxImage.Error);
                status.Text = "Uvoz normativa nije završen.";
            }
            finally { IsEnabled = true; }
        }

        /// <summary>
        /// Only rejects an empty or whitespace-only path. Whether the folder exists or holds the
        /// expected files is left to the service calls that follow.
        /// </summary>
        bool CheckFolder()
        {
            if (!string.IsNullOrWhiteSpace(txtFolder.Text)) return true;
            MessageBox.Show("Prvo odaberite folder sa Access exportima.",
                "talriNix • Migracija", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        /// <summary>
        /// Has no try of its own. Both callers invoke it inside their try, so a failure here
        /// surfaces in the caller's error message box. It leaves the warning list, the status text
        /// and the selected tab unchanged.
        /// </summary>
        async System.Threading.Tasks.Task RefreshFinancialAsync()
        {
            // Rereads the folder in full and replaces _financial, so counts such as the legacy map
            // size reflect the import that just ran.
            _financial = await _svc.AnalyzeFinancialAsync(txtFolder.Text);
            gridPartners.ItemsSource = _financial.Partners;
            gridJournals.ItemsSource = _financial.Journals;
            txtFinancialSummary.Text = $"Kontni plan: {_financial.KontniPlanRows:N0} • Kupci: {_financial.BuyerRows:N0} • Dobavljači: {_financial.SupplierRows:N0} • K-komitenti: {_financial.Partners.Count:N0} • Mapa starih konta: {_financial.PartnerMap.Count:N0} • GK zaglavlja: {_financial.GkHeaderRows:N0} • GK stavki: {_financial.GkRows:N0} • Naloga: {_financial.Journals.Count:N0} • OK: {_financial.BalancedJournals:N0} • Neizbalansirano: {_financial.UnbalancedJournals:N0} • Nedostaje konta: {_financial.MissingAccountLines:N0}.";
        }

        /// <summary>
        /// Closes the window without prompting, even if analysis results are unsaved in the grids.
        /// </summary>
        void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
