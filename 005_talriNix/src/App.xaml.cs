/*
 * Runs startup: licence status is recorded and checked, with hard expiry ending the app and near
 * or soft expiry only warning. A saved configuration is loaded and its settings database probed;
 * if either fails, the user picks one in a dialog. The result is stored in the session and saved,
 * then login and company selection must both succeed before the main window opens.
 */
using System;
using System.Windows;
using talriNix.Services;
using Microsoft.Data.SqlClient;
using talriNix.Shared.Licensing;
using talriNix.Views;
using talriNix.Models;

namespace talriNix;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        talriNix.Shared.Licensing.SharedRuntime.Configure("talriNix");
        LicencaService.RegistrujPokretanje(); LicencaService.PokusajProvjeru(); var lic=LicencaService.Status();
        if(lic==StatusLicence.IsteklaTvrdo){MessageBox.Show(LicencaService.Poruka(),"talriNix • Licenca",MessageBoxButton.OK,MessageBoxImage.Stop);Shutdown();return;}
        if(lic==StatusLicence.UskoroIstice||lic==StatusLicence.IsteklaMeko)MessageBox.Show(LicencaService.Poruka(),"talriNix • Licenca",MessageBoxButton.OK,MessageBoxImage.Warning);
        try
        {
            ExternalModuleLauncher.EnsureInstalledModulePaths(null);
            var configService = new ConfigurationService(); var config = configService.Load();
            var probe = config == null ? null : await DatabaseService.ProbeAsync(config, config.SettingsDatabase);
            // Also true when no configuration loaded, since the probe is then null.
            if (config == null || probe?.Ok != true) {
                if(probe!=null)MessageBox.Show(probe.Message,"talriNix — SQL veza nije otvorena",MessageBoxButton.OK,MessageBoxImage.Warning);
                // Cancelling ends the app; otherwise the dialog's configuration replaces the
                // loaded one.
                var sp = new StartupChoiceWindow(config); if (sp.ShowDialog() != true) { Shutdown(); return; } config = sp.ResultConfig;
            }
            if (config == null) { Shutdown(); return; }
            AppSession.Config = config; configService.Save(config); FinansRegistryCompatibilityService.SyncToTalrinixRegistry();
            if(new LoginWindow().ShowDialog()!=true){Shutdown();return;}
            if(new CompanySelectionWindow().ShowDialog()!=true){Shutdown();return;}
            // Set once the dialogs are done, so closing the main window ends the app.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            var main=new MainWindow(); MainWindow=main; main.Show();
        }
        catch (Exception ex) { MessageBox.Show(ex.ToString(), "talriNix - Greška", MessageBoxButton.OK, MessageBoxImage.Error); Shutdown(); }
    }
}
