/*
 * Holds one material with its stock and price. Vrijednost is Stanje × Cijena rounded to two
 * decimals, and Display, which ToString also returns, shows "Sifra - Naziv" for lists and combo
 * boxes.
 */
namespace talriNix.Models;

/// <summary>Materijal iz šifrarnika (dbo.Materijal) sa stanjem skladišta (dbo.MaterijalKolicina).</summary>
public sealed class MaterialItem
{
    public string Tip { get; set; } = "M";
    public int Sifra { get; set; }
    public string Naziv { get; set; } = "";
    public string Jmj { get; set; } = "KOM";
    public decimal Cijena { get; set; }
    public decimal MinKolicina { get; set; }
    public decimal Stanje { get; set; }
    public int Asortiman { get; set; }
    public int SifTar { get; set; }
    public int? SifRob { get; set; }
    public decimal Vrijednost => Math.Round(Stanje * Cijena, 2);
    public string Display => $"{Sifra} - {Naziv}";
    public override string ToString() => Display;
}
