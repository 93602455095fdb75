/*
 * Checks that UpdatePackage.Stage unpacks a package whose file matches the SHA-256 and version in
 * its manifest, and refuses a package whose manifest gives a wrong hash.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ERPUpdater;
using Xunit;

namespace talriNix.Tests.Updater;

public class UpdatePackageTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("updpkg").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Writes a zip holding one file and a manifest that names it with the given hash and the
    /// payload's length; only the hash varies between the calls below.
    /// </summary>
    string Zip(byte[] payload, string sha)
    {
        var manifest = new PackageManifest { Version = "1.2.3.4", Files = { new PackageFile { Entry = "talriNix.exe", Module = "talriNix", Path = "talriNix.exe", Sha256 = sha, Length = payload.Length } } };
        var zip = Path.Combine(_dir, Guid.NewGuid() + ".zip");
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        using (var s = archive.CreateEntry("talriNix.exe").Open()) s.Write(payload);
        using (var s = archive.CreateEntry("update-manifest.json").Open()) JsonSerializer.Serialize(s, manifest, UpdatePackage.JsonOptions);
        return zip;
    }

    [Fact]
    public void Stage_accepts_a_package_that_matches_its_manifest_and_refuses_a_wrong_sha256()
    {
        var payload = Encoding.UTF8.GetBytes("novi talriNix");
        var roots = new Dictionary<string, string> { ["talriNix"] = Path.Combine(_dir, "install") };
        var good = Zip(payload, Convert.ToHexString(SHA256.HashData(payload)));
        // The roots map module names to install folders, so a plan entry's destination is the
        // module's root joined with the file's path.
        var plan = UpdatePackage.Stage(good, Path.Combine(_dir, "stage1"), new Version(1, 2, 3, 4), roots);
        Assert.Equal(Path.Combine(roots["talriNix"], "talriNix.exe"), Assert.Single(plan).Destination);
        // The staged source file holds exactly the payload bytes.
        Assert.Equal(payload, File.ReadAllBytes(plan[0].Source));

        // The hash of other bytes no longer matches the payload, so staging throws
        // InvalidDataException naming SHA256.
        var bad = Zip(payload, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("drugo"))));
        var ex = Assert.Throws<InvalidDataException>(() => UpdatePackage.Stage(bad, Path.Combine(_dir, "stage2"), new Version(1, 2, 3, 4), roots));
        Assert.Contains("SHA256", ex.Message);
    }
}
