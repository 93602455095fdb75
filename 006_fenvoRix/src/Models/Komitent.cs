/*
 * Holds one partner record as settable properties with no logic. Every string except Mail starts
 * empty, Tip starts as "D" and Pdv as true.
 */
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace FinansWpf.Models;

/// <summary>
/// Podaci o komitentu/partneru.
/// </summary>
public sealed class Komitent
{
    public int Sifra { get; set; }
    public string Tip { get; set; } = "D";
    public string Naziv { get; set; } = "";
    public string Naziv2 { get; set; } = "";
    public string PdvBroj { get; set; } = "";
    public string Adresa { get; set; } = "";
    public string Posta { get; set; } = "";
    public string Mjesto { get; set; } = "";
    public string IdBroj { get; set; } = "";
    public string Naziv6 { get; set; } = "";
    public string Naziv7 { get; set; } = "";
    public string Konto { get; set; } = "";
    public string ProtuKonto { get; set; } = "";
    /// <summary>
    /// Mail has no initializer, unlike the other text properties, so it stays null until it is
    /// assigned.
    /// </summary>
    public string Mail { get; set; }
    public int SifOpst { get; set; }
    public bool Pdv { get; set; } = true;

    /// <summary>
    /// Display text is the code and name; Sifra 12 with Naziv "Alfa" gives "12 - Alfa".
    /// </summary>
    public override string ToString() => $"{Sifra} - {Naziv}";
}
