/*
 * Data-only shapes for an update package: a manifest with a format number, version and file list,
 * plus per-file entry, module, path, hash and length.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace ERPUpdater;

public sealed record InstallFile(string Source, string Destination);

public sealed class PackageManifest
{
    public int Format { get; set; } = 1;
    public string Version { get; set; } = "";
    /// <summary>
    /// Starts empty, not null, so a new manifest can be iterated at once.
    /// </summary>
    public List<PackageFile> Files { get; set; } = new();
}

public sealed class PackageFile
{
    public string Entry { get; set; } = "";
    public string Module { get; set; } = "";
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Length { get; set; }
}
