/*
 * Keeps the screen filters, the last opened document and a list of recently opened documents. They
 * are saved as JSON in local application data, in a separate file for each server and database
 * pair. Load and Save both swallow every error: a failed load gives defaults, and a failed save is
 * lost silently. RememberDocument updates the recent list and saves straight away.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FinansWpf.Services;

/// <summary>
/// Stanje korisničkog interfejsa (filteri i zadnji dokumenti), snima se lokalno
/// posebno za svaki server i bazu.
/// </summary>
public sealed class UiStateSettings
{
    public string TipObj { get; set; } = "V";
    public Dictionary<string, int> SkladistaPoTipu { get; set; } = new();
    public int SifObj { get; set; }
    public int TipDok { get; set; } = -1;
    public int Status { get; set; }
    public DateTime OdDatuma { get; set; } = DateTime.Today.AddMonths(-1);
    public DateTime DoDatuma { get; set; } = DateTime.Today;
    public string LastTipObj { get; set; } = "";
    public int LastSifObj { get; set; }
    public int LastTipDok { get; set; }
    public int LastBrDok { get; set; }
    public List<RecentDocumentState> Recent { get; set; } = new();

    /// <summary>
    /// RegistrySettings.Load runs on every access, so the file follows the active firm. For
    /// example, server "localhost" and database "Finans" become "LOCALHOST|FINANS", which is hashed
    /// into 64 hex characters.
    /// </summary>
    private static string FileName
    {
        get
        {
            var cfg = RegistrySettings.Load();
            var scope = (cfg.Server.Trim() + "|" + cfg.Database.Trim()).ToUpperInvariant();
            var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope)));
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBROTIA", "FinansWpf");
            return Path.Combine(root, $"ui-state-{name}.json");
        }
    }

    public static UiStateSettings Load()
    {
        try
        {
            if (!File.Exists(FileName))
                return new UiStateSettings();
            var json = File.ReadAllText(FileName);
            // Property names are matched without regard to case. A file holding the JSON literal
            // null gives a default instance instead of null.
            return JsonSerializer.Deserialize<UiStateSettings>(
                json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new UiStateSettings();
        }
        catch
        {
            return new UiStateSettings();
        }
    }

    public void Save()
    {
        try
        {
            // The folder is created before writing, because the first save on a machine has no
            // OBROTIA\FinansWpf directory yet.
            Directory.CreateDirectory(Path.GetDirectoryName(FileName)!);
            File.WriteAllText(FileName, JsonSerializer.Serialize(this,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
        }
    }

    public void RememberDocument(string tipObj, int sifObj, int tipDok, int brDok, string naziv, string komitent)
    {
        LastTipObj = tipObj;
        LastSifObj = sifObj;
        LastTipDok = tipDok;
        LastBrDok = brDok;
        // Removing an exact match first means a reopened document moves to the top instead of
        // appearing twice. The list is then cut to the 10 newest entries.
        Recent.RemoveAll(x => x.TipObj == tipObj && x.SifObj == sifObj && x.TipDok == tipDok && x.BrDok == brDok);
        // Null naziv or komitent is stored as "", so Display never has to handle null text.
        Recent.Insert(0, new RecentDocumentState { TipObj = tipObj, SifObj = sifObj, TipDok = tipDok, BrDok = brDok, Naziv = naziv ?? "", Komitent = komitent ?? "" });
        if (Recent.Count > 10) Recent.RemoveRange(10, Recent.Count - 10);
        Save();
    }
}

/// <summary>Zadnji obrađivani dokument za brzi povratak.</summary>
public sealed class RecentDocumentState
{
    public string TipObj { get; set; } = "V"; public int SifObj { get; set; } public int TipDok { get; set; } public int BrDok { get; set; } public string Naziv { get; set; } = ""; public string Komitent { get; set; } = "";
    /// <summary>
    /// For example, V, 3, 1, 25 and "X" with no komitent display as "V3 / 1-25  X". The " — "
    /// separator appears only when Komitent has text.
    /// </summary>
    public string Display => $"{TipObj}{SifObj} / {TipDok}-{BrDok}  {Naziv}{(string.IsNullOrWhiteSpace(Komitent) ? "" : " — " + Komitent)}";
}
