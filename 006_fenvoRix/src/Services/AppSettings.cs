/*
 * Reads application settings from appsettings.json in the executable's directory, returning a
 * default-valued instance when the file does not exist.
 */
using System;
using System.IO;
using System.Text.Json;

namespace FinansWpf.Services;

public sealed class AppSettings
{
    public string ConnectionString { get; set; } = "";
    public string TipObj { get; set; } = "V";
    public int SifObj { get; set; } = 1;
    public int TipDok { get; set; } = 1;
    public string TipKom { get; set; } = "D";

    public static AppSettings Load()
    {
        var p = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (!File.Exists(p))
            return new AppSettings();
        var json = File.ReadAllText(p);
        // Property names match regardless of case, and a JSON null deserializes to null, so the
        // fallback again yields defaults.
        return JsonSerializer.Deserialize<AppSettings>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? new AppSettings();
    }
}
