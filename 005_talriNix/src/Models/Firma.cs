namespace talriNix.Models;

/// <summary>Red Settings.dbo.Firme: jedna baza firme za jednu poslovnu godinu.</summary>
public sealed class Firma
{
    public int FirmaIDf { get; set; }
    public string Baza { get; set; } = "";
    public string BazaPrefix { get; set; } = "";
    public int BazaGodina { get; set; }
    public string Opis { get; set; } = "";
    public string Firma1 { get; set; } = "";
    public string Verzija { get; set; } = "";
}
