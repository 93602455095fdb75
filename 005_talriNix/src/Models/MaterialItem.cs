namespace talriNix.Models;

/// <summary>Materijal iz šifrarnika (dbo.Materijal).</summary>
public sealed class MaterialItem
{
    public int Sifra { get; set; }
    public string Naziv { get; set; } = "";
}
