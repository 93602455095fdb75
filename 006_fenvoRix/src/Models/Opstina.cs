/*
 * Municipality with a code, a name and a numeric location that maps to a region label.
 */
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace FinansWpf.Models;

/// <summary>
/// Podaci o opštini/mjestu.
/// </summary>
public sealed class Opstina
{
    public int Sifra { get; set; }
    public string Naziv { get; set; } = "";
    public int Lokacija { get; set; }
    /// <summary>
    /// Lokacija values 0 to 3 map to region labels; any other value gives "Nepoznato".
    /// </summary>
    public string LokacijaOpis => Lokacija switch
    {
        0 => "Federacija BiH",
        1 => "RS",
        2 => "Brčko distrikt",
        3 => "Inostranstvo",
        _ => "Nepoznato"
    };

    /// <summary>
    /// Code 5, name "Mjesto" and Lokacija 1 give "5 - Mjesto [RS]".
    /// </summary>
    public override string ToString() => $"{Sifra} - {Naziv} [{LokacijaOpis}]";
}
