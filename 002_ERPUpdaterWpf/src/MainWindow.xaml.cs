/*
 * Performs one update pass when the window loads, and again on Retry. It takes a per-installation
 * named mutex, reads ERPUpdater.json, waits for the parent process, resolves module directories
 * from the registry, refuses to continue while target programs run, and recovers any interrupted
 * install. It then asks the server for the current version, downloads the ZIP over HTTPS with size
 * and optional SHA256 checks, stages and installs it with a backup, records the module paths and
 * relaunches the main program. _busy blocks re-entry and closing. _unsafeRestart disables Retry
 * and Start after lock contention, a failed recovery or an install AggregateException.
 */
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows;

namespace ERPUpdater;

public partial class MainWindow : Window
{
    /// <summary>
    /// Per-user key whose values hold full paths of module executables; Roots reads it and a
    /// successful install writes it.
    /// </summary>
    const string RegistryPath = @"Software\Elsoftdoo\talriNix\Modules";
    UpdaterConfig _config = new();
    bool _busy;
    bool _unsafeRestart;
    /// <summary>
    /// Held for the window's lifetime once acquired and released in Closed. It is taken before
    /// RunAsync's first await, so the UI thread owns it, and that is the thread that releases it.
    /// </summary>
    Mutex? _mutex;
    public MainWindow() { InitializeComponent(); Loaded += async (_, _) => await RunAsync(); Closed += (_, _) => { _mutex?.ReleaseMutex(); _mutex?.Dispose(); }; }
    /// <summary>
    /// Masks the API key both raw and URL-escaped, because the version URL carries the escaped form
    /// and exception messages may echo it. Dispatcher.Invoke is needed because UpdatePackage calls
    /// this from Task.Run threads. Log-file write errors are swallowed.
    /// </summary>
    void Log(string message) { if (!string.IsNullOrEmpty(_config.ApiKey)) message = message.Replace(_config.ApiKey, "***").Replace(Uri.EscapeDataString(_config.ApiKey), "***"); var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}"; Dispatcher.Invoke(() => { StatusText.Text = message; LogBox.AppendText(line + Environment.NewLine); LogBox.ScrollToEnd(); }); try { File.AppendAllText(Path.Combine(App.InstallDirectory, "ERPUpdater.log"), line + Environment.NewLine); } catch { } }
    /// <summary>
    /// Maps each application name to its directory. A module's registry value must be a fully
    /// qualified path ending in that module's file name, otherwise the update aborts. For example,
    /// "D:\\M\\x.exe" for file "x.exe" yields "D:\\M". A missing value yields
    /// InstallDirectory\\Moduli\\&lt;app&gt;.
    /// </summary>
    Dictionary<string, string> Roots()
    {
        var roots = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["talriNix"] = App.InstallDirectory };
        using var registry = Registry.CurrentUser.OpenSubKey(RegistryPath);
        foreach (var (app, module) in UpdatePackage.Modules)
        {
            var value = Convert.ToString(registry?.GetValue(module.Registry));
            if (!string.IsNullOrWhiteSpace(value))
            {
                if (!Path.IsPathFullyQualified(value) || !Path.GetFileName(value).Equals(module.File, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Neispravna Registry putanja: " + module.Registry);
                roots[app] = Path.GetDirectoryName(Path.GetFullPath(value))!;
            }
            else roots[app] = Path.Combine(App.InstallDirectory, "Moduli", app);
        }
        return roots;
    }
    static Uri Https(string value) { if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("Server i ZIP moraju imati punu HTTPS adresu."); return uri; }
    async Task RunAsync()
    {
        if (_busy) return; _busy = true; RetryButton.IsEnabled = StartButton.IsEnabled = false; Progress.IsIndeterminate = true; string? temp = null;
        try
        {
            if (_mutex == null)
            {
                // Upper-casing makes differently cased spellings of one path share a lock, and the
                // hex hash keeps backslashes out of the mutex name.
                var lockHash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(App.InstallDirectory.ToUpperInvariant())));
                var mutex = new Mutex(false, "Local\\ERPUpdater-" + lockHash);
                bool free;
                // An abandoned mutex still passes ownership to this thread, so it counts as
                // acquired.
                try { free = mutex.WaitOne(0); } catch (AbandonedMutexException) { free = true; }
                if (!free) { mutex.Dispose(); _unsafeRestart = true; throw new InvalidOperationException("Drugi updater već radi za ovu instalaciju."); }
                _mutex = mutex;
            }
            var json = await File.ReadAllTextAsync(Path.Combine(App.InstallDirectory, "ERPUpdater.json"));
            _config = JsonSerializer.Deserialize<UpdaterConfig>(json, UpdatePackage.JsonOptions) ?? throw new InvalidDataException("ERPUpdater.json je prazan.");
            if (string.IsNullOrWhiteSpace(_config.ApiKey)) throw new InvalidDataException("Unesite ApiKey u ERPUpdater.json.");
            var exe = Path.Combine(App.InstallDirectory, "talriNix.exe");
            if (App.ParentPid > 0)
            {
                Log("Čekam zatvaranje talriNix-a...");
                // A parent that has already exited makes GetProcessById throw ArgumentException,
                // which means there is nothing to wait for.
                Process? parent = null; try { parent = Process.GetProcessById(App.ParentPid); } catch (ArgumentException) { }
                if (parent != null) using (parent)
                {
                    using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                    try { await parent.WaitForExitAsync(wait.Token); } catch (OperationCanceledException) { throw new IOException("talriNix se nije zatvorio. Zatvorite ga pa pokušajte ponovo."); }
                }
            }
            var roots = Roots();
            EnsureApplicationsClosed(roots);
            // Runs before any version check so a half-finished earlier install is resolved first.
            // A failure here leaves Retry and Start disabled.
            try { await Task.Run(() => UpdatePackage.Recover(Path.Combine(App.InstallDirectory, ".erp-update-backups"), roots, Log)); }
            catch { _unsafeRestart = true; throw; }
            if (!File.Exists(exe)) throw new FileNotFoundException("talriNix.exe mora biti u folderu iz kojeg je pokrenut update.");
            var localFile = Path.Combine(App.InstallDirectory, "talriNix.dll");
            // Prefers the DLL's file version over the EXE's; a missing FileVersion is treated as
            // 0.0.0.0.
            var local = UpdatePackage.ParseVersion(FileVersionInfo.GetVersionInfo(File.Exists(localFile) ? localFile : exe).FileVersion ?? "0.0.0.0");
            Log("Provjera verzije; lokalno: " + local);
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            var server = Https(_config.ServerUrl.TrimEnd('/') + "/verzija.php");
            var url = server + "?app=" + Uri.EscapeDataString(_config.Application) + "&apiKey=" + Uri.EscapeDataString(_config.ApiKey) + "&verzija=" + Uri.EscapeDataString(local!.ToString());
            using var metadataTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(40));
            using var metadata = await http.GetAsync(url, metadataTimeout.Token); metadata.EnsureSuccessStatusCode();
            // Re-checks the final request URI so that a redirect to plain HTTP is rejected.
            Https(metadata.RequestMessage!.RequestUri!.ToString());
            json = await metadata.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json); var data = doc.RootElement;
            // Accepts success as JSON true, the string "true" in any case, or "1".
            if (!data.TryGetProperty("success", out var successValue) || successValue.ValueKind != JsonValueKind.True && !successValue.ToString().Equals("true", StringComparison.OrdinalIgnoreCase) && successValue.ToString() != "1") throw new InvalidDataException("Server nije odobrio provjeru verzije. Provjerite naziv aplikacije talriNix i API ključ.");
            var version = UpdatePackage.ParseVersion(data.GetProperty("verzija").ToString());
            if (version <= local) { Log("Već imate aktuelnu verziju " + local); Restart(); return; }
            var zipUrl = Https(data.GetProperty("url").GetString() ?? "");
            temp = Path.Combine(Path.GetTempPath(), "ERPUpdate", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp);
            var zipPath = Path.Combine(temp, "erpupdate.zip");
            Log("Nova verzija " + version + " — preuzimanje...");
            using var download = await http.GetAsync(zipUrl, HttpCompletionOption.ResponseHeadersRead); download.EnsureSuccessStatusCode();
            Https(download.RequestMessage!.RequestUri!.ToString());
            var length = download.Content.Headers.ContentLength;
            // The limit is 2 GiB. A missing Content-Length compares false here, so the byte count
            // in the loop enforces the same limit.
            if (length > 2147483648) throw new InvalidDataException("ZIP je prevelik.");
            // Covers only reading the body; the header phase falls under HttpClient's 10-minute
            // Timeout.
            using var downloadTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            await using (var input = await download.Content.ReadAsStreamAsync(downloadTimeout.Token))
            await using (var output = File.Create(zipPath))
            {
                var buffer = new byte[81920]; long read = 0; int n;
                while ((n = await input.ReadAsync(buffer, downloadTimeout.Token)) > 0)
                {
                    read += n; if (read > 2147483648) throw new InvalidDataException("ZIP je prevelik."); await output.WriteAsync(buffer.AsMemory(0, n), downloadTimeout.Token);
                    // Progress is shown only when the length is known; reading 50 of 200 bytes
                    // gives 25.
                    if (length > 0) { Progress.IsIndeterminate = false; Progress.Value = 100.0 * read / length.Value; }
                }
            }
            // The hash is optional: if it is absent or blank, verification is skipped.
            if (data.TryGetProperty("sha256", out var h) && !string.IsNullOrWhiteSpace(h.GetString()))
            {
                using var file = File.OpenRead(zipPath); var actual = Convert.ToHexString(SHA256.HashData(file));
                if (!actual.Equals(h.GetString(), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("SHA256 ZIP-a ne odgovara serveru.");
            }
            Log("Provjera manifesta i raspakivanje..."); Progress.IsIndeterminate = true;
            var plan = await Task.Run(() => UpdatePackage.Stage(zipPath, Path.Combine(temp, "stage"), version, roots));
            // Checked again because programs may have been started during the download.
            EnsureApplicationsClosed(roots);
            // Timestamp plus GUID keeps each run's backup folder distinct under the same root that
            // Recover scans.
            var backup = Path.Combine(App.InstallDirectory, ".erp-update-backups", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
            Log("Pravim backup i instaliram fajlove...");
            // Only an AggregateException disables Retry and Start; other install exceptions leave
            // Retry available.
            try { await Task.Run(() => UpdatePackage.Install(plan, backup, Log)); } catch (AggregateException) { _unsafeRestart = true; throw; }
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            // Records a module path only when the plan actually installed that module's file.
            foreach (var (app, module) in UpdatePackage.Modules) { var path = Path.Combine(roots[app], module.File); if (plan.Any(x => x.Destination.Equals(path, StringComparison.OrdinalIgnoreCase))) key?.SetValue(module.Registry, path, RegistryValueKind.String); }
            Log("Ažurirano na " + version + ". Backup: " + backup);
            Restart();
        }
        catch (Exception ex) { Log("GREŠKA: " + ex.Message); RetryButton.IsEnabled = StartButton.IsEnabled = !_unsafeRestart; }
        finally { _busy = false; Progress.IsIndeterminate = false; if (temp != null) try { Directory.Delete(temp, true); } catch { } }
    }
    /// <summary>
    /// Matches processes by the file name without extension, then compares the full executable
    /// path. A process whose path cannot be read counts as a match and blocks the update; a
    /// same-named process from another path is ignored.
    /// </summary>
    static void EnsureApplicationsClosed(IReadOnlyDictionary<string, string> roots)
    {
        var apps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["talriNix"] = Path.Combine(roots["talriNix"], "talriNix.exe") };
        foreach (var (app, module) in UpdatePackage.Modules) apps[Path.GetFileNameWithoutExtension(module.File)] = Path.Combine(roots[app], module.File);
        foreach (var (name, path) in apps)
            foreach (var process in Process.GetProcessesByName(name))
                using (process)
                {
                    string? actual = null; try { actual = process.MainModule?.FileName; } catch { }
                    if (actual == null || actual.Equals(path, StringComparison.OrdinalIgnoreCase)) throw new IOException($"Zatvorite {name} (PID {process.Id}) pa kliknite Pokušaj ponovo. Updater ne prekida nesnimljeni rad.");
                }
    }
    /// <summary>
    /// Does nothing after an unsafe failure. Clearing _busy before Close stops Window_Closing from
    /// cancelling the close.
    /// </summary>
    void Restart()
    {
        if (_unsafeRestart) return;
        if (Process.Start(new ProcessStartInfo(Path.Combine(App.InstallDirectory, "talriNix.exe")) { UseShellExecute = true, WorkingDirectory = App.InstallDirectory }) == null) throw new IOException("talriNix nije pokrenut.");
        _busy = false; Close();
    }
    async void Retry_Click(object sender, RoutedEventArgs e) => await RunAsync();
    /// <summary>
    /// Launch errors are logged instead of escaping the click handler.
    /// </summary>
    void Start_Click(object sender, RoutedEventArgs e) { try { Restart(); } catch (Exception ex) { Log(ex.Message); } }
    /// <summary>
    /// Cancels closing while an update pass is running.
    /// </summary>
    void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e) { if (_busy) e.Cancel = true; }
}
