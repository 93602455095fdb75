/*
 * Object or location with a code, type and name; ToString gives "code - name", for example "3 -
 * Magacin".
 */
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace FinansWpf.Models;

/// <summary>
/// Podaci o objektu/lokaciji.
/// </summary>
public sealed class Objekat
{
    public int Sifra { get; set; }
    public string Tip { get; set; } = "";
    public string Naziv { get; set; } = "";

    public override string ToString() => $"{Sifra} - {Naziv}";
}
