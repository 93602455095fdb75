/*
 * Starts the app only after a session token passed as "--session" is validated. With no token, a
 * run under a debugger opens the main window directly; any other run shows a warning and shuts
 * down. A validated session is stored in ErpModuleSession.Current before the main window is
 * created, and an invoice mail pump lives as long as that window. On exit the static mobile server
 * is stopped and disposed.
 */
namespace FinansWpf;

using System;
using System.Diagnostics;
using System.Windows;
using talriNix.Shared.Invoices;
using talriNix.Shared.Licensing;
using FinansWpf.Services;
using FinansWpf.Views;

public partial class App : Application
{
    public static MobilniApiServer? MobilniServer { get; private set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        SharedRuntime.Configure("eSRobno");
        // Keeps the process alive while the token is checked and no main window exists yet; each
        // path that opens a window switches to OnMainWindowClose.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        try
        {
            string sessionToken = GetArg(e.Args, "--session") ?? "";
            if (string.IsNullOrWhiteSpace(sessionToken))
            {
                // Za lokalno development/debug ne blokiraj razvoj.
                if (Debugger.IsAttached)
                {
                    ShutdownMode = ShutdownMode.OnMainWindowClose;
                    var debugWindow = new RobnoPoslovanjeWindow();
                    MainWindow = debugWindow;
                    debugWindow.Show();
                    return;
                }

                MessageBox.Show("eSRobno se otvara iz glavnog talriNix programa.\n\nPrijavite se u talriNix, odaberite firmu i kliknite 'Robno / trgovina'.", "eSRobno", MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown();
                return;
            }

            var validation = await new ErpModuleSessionService().ValidateAsync(sessionToken);
            if (!validation.ok || validation.session == null)
            {
                MessageBox.Show(validation.error, "eSRobno • Sesija", MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown();
                return;
            }
            // Set before the window is constructed, so the window is only created once a session
            // exists.
            ErpModuleSession.Current = validation.session;

            ShutdownMode = ShutdownMode.OnMainWindowClose;
            var win = new RobnoPoslovanjeWindow();
            MainWindow = win;

            var s = RegistrySettings.Load();
            var mailPump = new InvoiceMailPump(InvoiceDeliveryService.Factory(s.MainConnectionString));
            // The pump is disposed when the main window closes.
            win.Closed += (_, _) => mailPump.Dispose();
            win.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Ne mogu potvrditi talriNix sesiju.\n\n" + ex.Message + "\n\nPokrenite Robno ponovo iz glavnog talriNix programa.", "eSRobno • Sesija", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Each call is wrapped separately, so a failing stop still lets Dispose and base.OnExit
        // run.
        try { MobilniServer?.Zaustavi(); } catch { }
        try { MobilniServer?.Dispose(); } catch { }
        MobilniServer = null;
        base.OnExit(e);
    }

    /// <summary>
    /// Returns the argument after the first case-insensitive match, e.g. ["--SESSION", "abc"] gives
    /// "abc". A flag in last position has no value, so it is skipped and the result can be null.
    /// </summary>
    private static string? GetArg(string[] args, string name)
    {
        for (int i = 0; i < args.Length; i++)
            if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                return args[i + 1];
        return null;
    }
}
