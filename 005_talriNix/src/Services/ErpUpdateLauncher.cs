/*
 * Hands the application over to an external updater process and then shuts it down. Start refuses
 * to continue while any window other than owner is visible. It then requires both ERPUpdater.exe
 * and ERPUpdater.json in the base directory, starts the updater hidden, and passes it the install
 * directory and this process id. Shutdown is reached only if every check passed and the process
 * started.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;

namespace talriNix.Services
{
    public static class ErpUpdateLauncher
    {
        public static void Start(Window owner)
        {
            // Hidden windows do not block the update; only visible windows other than owner do.
            var others = Application.Current.Windows.Cast<Window>().Any(w => !ReferenceEquals(w, owner) && w.IsVisible);
            if (others)
                throw new InvalidOperationException("Prvo sačuvajte i zatvorite otvorene prozore/dokumente, pa ponovo kliknite Update.");

            var baseDir = AppContext.BaseDirectory;
            var updaterPath = Path.Combine(baseDir, "ERPUpdater.exe");
            if (!File.Exists(updaterPath))
                throw new FileNotFoundException("ERPUpdater.exe nije pronađen uz talriNix.exe. Kopirajte kompletan ERPUpdater publish u taj folder.");

            var configPath = Path.Combine(baseDir, "ERPUpdater.json");
            if (!File.Exists(configPath))
                throw new FileNotFoundException("ERPUpdater.json nije pronađen uz talriNix.exe.");

            // ArgumentList escapes each item separately, so a base directory containing spaces
            // reaches the updater as one argument.
            var psi = new ProcessStartInfo(updaterPath)
            {
                UseShellExecute = false,
                WorkingDirectory = baseDir,
                WindowStyle = ProcessWindowStyle.Hidden,
                ArgumentList = { "--install-dir", baseDir, "--parent-pid", Environment.ProcessId.ToString() }
            };
            var process = Process.Start(psi) ?? throw new IOException("ERPUpdater nije pokrenut.");

            // Reached only when Process.Start returned a process; a null return has already
            // thrown.
            Application.Current.Shutdown();
        }
    }
}
