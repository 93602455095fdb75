/*
 * Starts the general-ledger Windows Forms app only when it is given a session token. It first
 * installs global error dialogs, then writes bootstrap connection settings from the environment
 * into the registry. It validates and consumes the token and publishes the result as
 * ErpModuleSession.Current. It then rebuilds the DatabaseManager singleton, offers the setup
 * dialog if the SQL test fails, runs AI.AiIzvodSchema.Osiguraj, logs the start and opens the main
 * menu. Each failure before the menu shows a message box and ends Main.
 */
using System;
using System.Windows.Forms;
using NorneRia.Helpers;
using NorneRia.Services;
using NorneRia.Forms;

namespace NorneRia
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // UI-thread exceptions are unwrapped to the innermost InnerException, so the dialog
            // shows the root message and stack rather than a wrapper's.
            Application.ThreadException += (s, e) =>
            {
                var ex = e.Exception;
                while (ex.InnerException != null) ex = ex.InnerException;
                MessageBox.Show(
                    $"Greška: {ex.Message}\r\n\r\nStack: {ex.StackTrace}",
                    "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };

            // Handler for exceptions outside the UI message loop. It only reports them and prints
            // the whole exception object, inner ones included.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                MessageBox.Show(
                    $"Fatalna greška:\n\n{e.ExceptionObject}",
                    "Fatalna greška", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // CatchException sends UI-thread exceptions to the ThreadException handler above
            // instead of the default dialog. It has to be set before any form is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            try
            {
                // The token is the argument after the --session switch. Without it the app only
                // tells the user how to start it and exits.
                string sessionToken = GetArg(args, "--session");
                if (string.IsNullOrWhiteSpace(sessionToken))
                {
                    MessageBox.Show("Glavna knjiga se pokreće iz talriNix-a.\n\nPrijavite se u talriNix, odaberite firmu/godinu i kliknite 'Otvori finansije'.", "Glavna knjiga • talriNix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The bootstrap values must reach the registry before Validate runs, because
                // Validate builds its settings connection from those registry values.
                ErpModuleSessionService.ApplyBootstrapConnectionFromEnvironment();
                var erpSession = new ErpModuleSessionService().Validate(sessionToken);
                // Item1 is success, Item2 the user message and Item3 the session. A null session
                // also counts as failure.
                if (!erpSession.Item1 || erpSession.Item3 == null)
                {
                    MessageBox.Show(erpSession.Item2, "Glavna knjiga • talriNix sesija", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                ErpModuleSession.Current = erpSession.Item3;

                // Called after Validate has synced the session's connection into the registry, so
                // the Instance used below comes after that update.
                DatabaseManager.ResetInstance();

                string greskaKonekcije;
                if (!DatabaseManager.Instance.TestKonekcije(out greskaKonekcije))
                {
                    var result = MessageBox.Show(
                        $"Nije moguće spojiti na SQL Server:\n\n{greskaKonekcije}\n\nPokrenuti postavljanje konekcije?",
                        "Greška konekcije",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning);

                    // Declining, cancelling setup or failing the retest all end the app. Only a
                    // passing retest reaches the main menu.
                    if (result != DialogResult.Yes) return;
                    using (var setup = new FrmSetupRegistry())
                        if (setup.ShowDialog() != DialogResult.OK || !DatabaseManager.Instance.TestKonekcije(out greskaKonekcije)) return;
                }

                try
                {
                    // A failure here is only a warning and startup continues, unlike the
                    // connection checks above.
                    AI.AiIzvodSchema.Osiguraj();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Nije moguće završiti AI nadogradnju baze:\n\n" + ex.Message,
                        "Glavna knjiga • nadogradnja baze", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                AppHelper.UpisRegLog("Pokretanje aplikacije");
                Application.Run(new FrmGlavniMeni());
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Greška pri pokretanju:\n\n{ex.Message}\n\n{ex.StackTrace}",
                    "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Compares case-insensitively and returns the argument after the first match. The loop
        /// stops one short of the end, so a switch given last, or a null args array, yields null.
        /// Example: ["--SESSION", "abc"] returns "abc".
        /// </summary>
        private static string GetArg(string[] args, string name)
        {
            if (args == null) return null;
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                    return args[i + 1];
            return null;
        }
    }
}
