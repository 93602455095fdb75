/*
 * Runs the updater in one of two roles. Without --worker, it copies every ERPUpdater* file from
 * its own directory into a new GUID-named temp folder, starts that copy hidden with --worker plus
 * the resolved install directory and any parent PID, and shuts down. So the process doing the
 * update does not run from the base-directory files. With --worker, startup continues normally.
 * The install directory and parent PID are stored in static properties that the main window reads.
 */
using System.IO;
using System.Windows;

namespace ERPUpdater;

public partial class App : Application
{
    public static string InstallDirectory { get; private set; } = "";
    public static int ParentPid { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            // Falls back to the executable's own directory. GetFullPath normalises the path, which
            // matters because the window hashes this exact string into its lock name.
            InstallDirectory = Path.GetFullPath(Arg("--install-dir") ?? AppContext.BaseDirectory);
            // A missing or unparseable --parent-pid leaves 0, and the window treats 0 as "nothing
            // to wait for".
            _ = int.TryParse(Arg("--parent-pid"), out var parent);
            ParentPid = parent;
            if (!e.Args.Contains("--worker"))
            {
                var worker = Path.Combine(Path.GetTempPath(), "ERPUpdater-worker", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(worker);
                foreach (var item in Directory.GetFiles(AppContext.BaseDirectory, "ERPUpdater*"))
                    File.Copy(item, Path.Combine(worker, Path.GetFileName(item)), true);
                var info = new System.Diagnostics.ProcessStartInfo(Path.Combine(worker, "ERPUpdater.exe"))
                { UseShellExecute = false, WorkingDirectory = worker, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden };
                info.ArgumentList.Add("--worker");
                info.ArgumentList.Add("--install-dir");
                info.ArgumentList.Add(InstallDirectory);
                if (parent > 0) { info.ArgumentList.Add("--parent-pid"); info.ArgumentList.Add(parent.ToString()); }
                // Any failure, including this one, reaches the catch below, which shows the
                // message and shuts down without launching anything.
                if (System.Diagnostics.Process.Start(info) == null) throw new InvalidOperationException("Updater nije pokrenut.");
                Shutdown();
                return;
            }
            base.OnStartup(e);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "ERPUpdater", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }

        // Returns the argument that follows key, or null when key is absent or is the last
        // argument. For example, ["--install-dir", "C:\\X"] gives "C:\\X", but ["--install-dir"]
        // alone gives null.
        string? Arg(string key) { var i = Array.IndexOf(e.Args, key); return i >= 0 && i + 1 < e.Args.Length ? e.Args[i + 1] : null; }
    }
}
