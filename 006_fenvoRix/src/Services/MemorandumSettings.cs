/*
 * Stores the letterhead image path and an on/off flag as indented JSON in memorandum.json under
 * the user's application-data folder. Load reads the settings back, Save writes them, and
 * ImportImage copies a chosen image into the same folder.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FinansWpf.Services;

public sealed class MemorandumSettings
{
    public string ImagePath { get; set; } = "";
    public bool Enabled { get; set; } = true;

    private static string Folder =>
        Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData
            ),
            "OBROTIA",
            "FinansWpf"
        );

    private static string FileName =>
        Path.Combine(Folder, "memorandum.json");

    public static MemorandumSettings Load()
    {
        try
        {
            // A missing file, any read or parse error, or a JSON null each yield default settings,
            // so Load never throws.
            if (File.Exists(FileName))
            {
                return JsonSerializer.Deserialize<MemorandumSettings>(
                           File.ReadAllText(FileName)
                       ) ?? new();
            }
        }
        catch
        {
            // safe fallback
        }

        return new();
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);

        File.WriteAllText(
            FileName,
            JsonSerializer.Serialize(
                this,
                new JsonSerializerOptions
                {
                    WriteIndented = true
                }
            )
        );
    }

    /// <summary>
    /// The copy keeps the source file's extension and overwrites any earlier memorandum image. The
    /// returned path is not stored in ImagePath here.
    /// </summary>
    public static string ImportImage(string source)
    {
        Directory.CreateDirectory(Folder);

        string ext = Path.GetExtension(source);

        string target = Path.Combine(
            Folder,
            "memorandum" + ext
        );

        File.Copy(source, target, true);

        return target;
    }
}
