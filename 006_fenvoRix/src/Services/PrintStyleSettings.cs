/*
 * Holds print-format preferences and stores them as indented JSON under the user's
 * application-data folder. Load returns defaults when the file is missing or unreadable, or when
 * it deserializes to null.
 */
using System.IO;
using System.Text.Json;

namespace FinansWpf.Services;

public sealed class PrintStyleSettings
{
    public bool VpSifraUzNaziv { get; set; } = true;
    public bool MpSifraUzNaziv { get; set; } = true;
    public string VpOznaka { get; set; } = "sifra";
    public string MpOznaka { get; set; } = "sifra";
    public int VpKolicinaDecimale { get; set; } = 2;
    public int MpKolicinaDecimale { get; set; } = 2;
    public int VpCijenaDecimale { get; set; } = 4;
    public int MpCijenaDecimale { get; set; } = 4;

    public string RacunStil { get; set; } = "modern";

    private static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBROTIA", "FinansWpf");

    private static string FileName => Path.Combine(Folder, "print-style.json");

    public static PrintStyleSettings Load()
    {
        try
        {
            if (File.Exists(FileName))
                return JsonSerializer.Deserialize<PrintStyleSettings>(File.ReadAllText(FileName)) ?? new();
        }
        catch { }
        return new();
    }

    /// <summary>
    /// Creates the folder first so that the first save on a fresh profile succeeds; the whole file
    /// is then overwritten.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FileName, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
