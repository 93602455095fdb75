/*
 * Installs a module update from a ZIP package in three stages. Stage checks the ZIP's manifest and
 * extracts each listed file to numbered temporary payloads. Install backs up every destination,
 * writes a backup journal, then replaces the files and rolls back whatever it replaced if a step
 * fails. Recover, run separately, replays any journal left without a COMPLETED or ROLLED_BACK
 * marker, which covers a process that died partway through Install. Destination and ProtectedFile
 * guard every path in both the install and the recovery direction.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace ERPUpdater;

public static class UpdatePackage
{
    public static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    public static readonly Dictionary<string,(string Registry,string File)> Modules = new(StringComparer.OrdinalIgnoreCase)
    {
        ["eSRobno"] = ("RobnoExe", "eSRobno.exe"),
        ["GlavnaKnjiga"] = ("GlavnaKnjigaExe", "GlavnaKnjiga.exe"),
        ["OsnovnaSredstva"] = ("OsnovnaSredstvaExe", "OsnovnaSredstva.exe"),
    };

    public static Version ParseVersion(string value)
    {
        if (!Version.TryParse(value.Split('+')[0].Trim(), out var parsed)) throw new InvalidDataException("Neispravna verzija: " + value);
        return new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
    }

    public static string Destination(string root, string relative)
    {
        var parts = relative.Replace('\\','/').Split('/');
        // Rejects empty segments (as in "a//b" or a leading slash), "." and "..", invalid
        // file-name characters, and segments ending in a dot or a space. Windows would silently
        // strip that last kind of name and could redirect the write.
        if (parts.Length == 0 || parts.Any(x => string.IsNullOrWhiteSpace(x) || x is "." or ".." || x.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || x.EndsWith('.') || x.EndsWith(' '))) throw new InvalidDataException("Nedozvoljena putanja u paketu: " + relative);
        // The trailing separator makes the prefix test below exact, so root "C:\App" cannot match
        // a target under "C:\AppOld".
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(Path.Combine(root, Path.Combine(parts)));
        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Putanja izlazi iz odredišnog foldera.");
        // Walks from the target's parent directory upward and rejects any existing directory that
        // is a reparse point. It stops once it has checked the root itself, so folders above the
        // root are not inspected.
        for (var current = Path.GetDirectoryName(target); current is not null; current = Path.GetDirectoryName(current))
        {
            if (Directory.Exists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("Odredišni folder sadrži junction/symlink: " + current);
            if (string.Equals(current.TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) break;
        }
        if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new IOException("Odredišni fajl je link.");
        return target;
    }

    /// <summary>
    /// Returns true for local settings, license and database files, which a package must never
    /// overwrite. For example, "web.config" is protected but "app.exe.config" is not, because
    /// ".exe.config" files are handled by CheckRuntimeConfig instead.
    /// </summary>
    public static bool ProtectedFile(string name)
    {
        name = Path.GetFileName(name); var ext = Path.GetExtension(name);
        return name.Equals("ERPUpdater.json", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("appsettings", StringComparison.OrdinalIgnoreCase)
            || name.Equals("update-manifest.json", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith(".erp-", StringComparison.OrdinalIgnoreCase)
            || (ext.Equals(".config", StringComparison.OrdinalIgnoreCase) && !name.EndsWith(".exe.config", StringComparison.OrdinalIgnoreCase))
            || new[] { ".lic", ".db", ".sqlite", ".mdf", ".ldf", ".bak" }.Contains(ext, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Allows an .exe.config only when its root is "configuration" and every child element is
    /// "startup" or "runtime", so overwriting it cannot discard local settings. Files over 1 MiB
    /// and DTDs are refused before parsing.
    /// </summary>
    static void CheckRuntimeConfig(string path)
    {
        try
        {
            if (new FileInfo(path).Length > 1024 * 1024) throw new InvalidDataException("Runtime config je prevelik.");
            using var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            var document = XDocument.Load(reader);
            if (document.Root?.Name.LocalName != "configuration" || document.Root.Elements().Any(x => x.Name.LocalName is not ("startup" or "runtime")))
                throw new InvalidDataException(".exe.config sadrži lokalna podešenja i ne može se automatski prepisati: " + Path.GetFileName(path));
        }
        catch (XmlException ex) { throw new InvalidDataException("Neispravan runtime config: " + Path.GetFileName(path), ex); }
    }

    /// <summary>
    /// Returns one InstallFile per manifest item, in manifest order. Each one pairs a payload that
    /// is already hash-checked in stageRoot with its resolved destination under the module's root
    /// from roots.
    /// </summary>
    public static List<InstallFile> Stage(string zipPath, string stageRoot, Version expected, IReadOnlyDictionary<string,string> roots)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only a flat archive with unique names (case-insensitive) is accepted, so each entry name
        // identifies exactly one file.
        foreach (var e in archive.Entries) if (e.FullName.Contains('/') || e.FullName.Contains('\\') || !names.Add(e.FullName)) throw new InvalidDataException("ZIP mora imati jedinstvene fajlove bez poddirektorija.");
        var manifestEntry = archive.GetEntry("update-manifest.json") ?? throw new InvalidDataException("ZIP nema update-manifest.json. Napravite ga skriptom Make-ErpUpdate.ps1.");
        if (manifestEntry.Length > 8 * 1024 * 1024) throw new InvalidDataException("Manifest je prevelik.");
        PackageManifest manifest;
        using (var stream = manifestEntry.Open()) manifest = JsonSerializer.Deserialize<PackageManifest>(stream, JsonOptions) ?? throw new InvalidDataException("Prazan manifest.");
        if (manifest.Format != 1 || ParseVersion(manifest.Version) != expected) throw new InvalidDataException("Verzija/format paketa ne odgovara serveru.");
        if (manifest.Files.Count == 0 || manifest.Files.Count > 50000) throw new InvalidDataException("Neispravan broj fajlova.");
        // The package must contain the talriNix module's talriNix.exe, or it is refused before any
        // extraction.
        if (!manifest.Files.Any(x => x.Module == "talriNix" && x.Path.Equals("talriNix.exe", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Paket nema talriNix.exe.");
        var seenDestinations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Seeding this set with the manifest entry lets the count check at the end account for
        // every entry in the archive.
        var seenEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase){manifestEntry.FullName};
        var plan = new List<InstallFile>(); long total = 0;
        Directory.CreateDirectory(stageRoot);
        foreach (var item in manifest.Files)
        {
            if (!roots.TryGetValue(item.Module, out var root)) throw new InvalidDataException("Nepoznat modul: " + item.Module);
            if (ProtectedFile(item.Path)) throw new InvalidDataException("Paket pokušava zamijeniti lokalna podešenja: " + item.Path);
            var destination = Destination(root, item.Path);
            if (!seenDestinations.Add(destination) || !seenEntries.Add(item.Entry)) throw new InvalidDataException("Duplikat odredišta/fajla u manifestu.");
            var entry = archive.GetEntry(item.Entry) ?? throw new InvalidDataException("Fajl iz manifesta nedostaje: " + item.Entry);
            // The archive entry's length must match the declared length and stay within 1 GiB. The
            // running total below caps the whole extraction at 8 GiB.
            if (entry.Length != item.Length || item.Length < 0 || item.Length > 1024L * 1024 * 1024) throw new InvalidDataException("Neispravna veličina: " + item.Entry);
            total += entry.Length; if (total > 8L * 1024 * 1024 * 1024) throw new InvalidDataException("Raspakovani paket je prevelik.");
            // Payloads are named by plan index (000000.payload, 000001.payload and so on), so
            // archive names never become file paths in the staging folder.
            var temp = Path.Combine(stageRoot, plan.Count.ToString("D6") + ".payload");
            using (var src = entry.Open()) using (var outs = File.Create(temp)) src.CopyTo(outs);
            using (var stream = File.OpenRead(temp))
                if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(item.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("SHA256 provjera nije prošla: " + item.Entry);
            // Both the new config and any installed one are checked, because the new file will
            // overwrite the old one entirely.
            if (item.Path.EndsWith(".exe.config", StringComparison.OrdinalIgnoreCase)) { CheckRuntimeConfig(temp); if (File.Exists(destination)) CheckRuntimeConfig(destination); }
            plan.Add(new InstallFile(temp, destination));
        }
        // Every name in seenEntries exists in the archive and all names are unique, so equal
        // counts prove that no archive entry is left unreferenced.
        if (seenEntries.Count != archive.Entries.Count) throw new InvalidDataException("ZIP sadrži fajlove koji nisu u manifestu.");
        return plan;
    }

    /// <summary>
    /// Recovery is a no-op when the backups folder is missing. Each qualifying folder is restored
    /// in full and then marked ROLLED_BACK, so it is skipped on later runs.
    /// </summary>
    public static void Recover(string backups, IReadOnlyDictionary<string,string> roots, Action<string> status)
    {
        if (!Directory.Exists(backups)) return;
        foreach (var folder in Directory.GetDirectories(backups))
        {
            var map = Path.Combine(folder, "backup-map.json");
            if (!File.Exists(map) || File.Exists(Path.Combine(folder, "COMPLETED")) || File.Exists(Path.Combine(folder, "ROLLED_BACK"))) continue;
            var entries = JsonSerializer.Deserialize<Dictionary<string,string?>>(File.ReadAllText(map), JsonOptions) ?? throw new IOException("Neispravan backup dnevnik: " + folder);
            foreach (var (target, backup) in entries)
            {
                // A journal target is accepted only if it resolves back to itself through
                // Destination under one of the module roots and is not a protected file.
                if (!roots.Values.Any(root => { var rel=Path.GetRelativePath(root,target); try { return Destination(root,rel).Equals(target,StringComparison.OrdinalIgnoreCase); } catch { return false; } }) || ProtectedFile(target)) throw new IOException("Neispravna putanja u backup dnevniku: " + folder);
                // A non-null backup must sit directly inside this folder. A null value means the
                // file did not exist before the install, so the target is deleted instead.
                if (backup is not null) { if (!Path.GetDirectoryName(backup)!.Equals(folder,StringComparison.OrdinalIgnoreCase) || !File.Exists(backup)) throw new IOException("Nedostaje backup: " + folder); File.Copy(backup, target, true); }
                else if (File.Exists(target)) File.Delete(target);
            }
            File.WriteAllText(Path.Combine(folder, "ROLLED_BACK"), DateTime.Now.ToString("O"));
            status("Vraćeno prethodno prekinuto ažuriranje: " + folder);
        }
    }

    /// <summary>
    /// The plan must not repeat a destination, because backup.Add would throw; Stage guarantees
    /// this.
    /// </summary>
    public static void Install(IReadOnlyList<InstallFile> plan, string backupRoot, Action<string> status)
    {
        Directory.CreateDirectory(backupRoot);
        var backup = new Dictionary<string,string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in plan)
        {
            if (File.Exists(item.Destination))
            {
                // Opening the file exclusively fails up front if it is in use, for example a
                // running executable, while nothing has been changed yet.
                using (new FileStream(item.Destination, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None)) { }
                var original = Path.Combine(backupRoot, backup.Count.ToString("D6") + ".original");
                File.Copy(item.Destination, original);
                backup.Add(item.Destination, original);
            }
            else backup.Add(item.Destination, null);
        }
        // The journal is written before any file is replaced, so Recover can undo a partial
        // install after a crash.
        File.WriteAllText(Path.Combine(backupRoot, "backup-map.json"), JsonSerializer.Serialize(backup, JsonOptions));
        var replaced = new List<string>();
        try
        {
            foreach (var item in plan)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(item.Destination)!);
                // The payload is copied to a sibling file and then moved over the destination, so
                // the destination is never left half-written. The finally block removes the
                // sibling if the move did not happen.
                var replacement = item.Destination + ".erp-new-" + Guid.NewGuid().ToString("N");
                try { File.Copy(item.Source, replacement); File.Move(replacement, item.Destination, true); replaced.Add(item.Destination); }
                finally { if (File.Exists(replacement)) File.Delete(replacement); }
                status("Instalirano: " + item.Destination);
            }
            // With the COMPLETED marker in place, Recover ignores this backup folder.
            File.WriteAllText(Path.Combine(backupRoot, "COMPLETED"), DateTime.Now.ToString("O"));
        }
        catch (Exception ex)
        {
            var restoreErrors = new List<Exception>{ex};
            // Only files that were actually replaced are undone, newest first. A restore failure
            // is collected so the remaining files are still attempted.
            foreach (var path in replaced.AsEnumerable().Reverse())
            {
                try { var original = backup[path]; if (original is not null) File.Copy(original, path, true); else File.Delete(path); }
                catch (Exception restoreEx) { restoreErrors.Add(restoreEx); }
            }
            // When a restore fails, no ROLLED_BACK marker is written, which leaves the journal for
            // Recover to retry on a later run.
            if (restoreErrors.Count > 1)
                throw new AggregateException("Ažuriranje nije uspjelo; vraćanje nekih fajlova nije uspjelo. Backup: " + backupRoot, restoreErrors);
            File.WriteAllText(Path.Combine(backupRoot, "ROLLED_BACK"), DateTime.Now.ToString("O"));
            throw new IOException("Ažuriranje nije uspjelo. Zamijenjeni fajlovi vraćeni su iz backupa. " + ex.Message, ex);
        }
    }
}
