/*
 * Carries one row of the ROBA table as plain settable properties, with no validation or change
 * notification. String properties start as empty strings rather than null.
 */
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace FinansWpf.Models;

/// <summary>
/// Predstavlja jedan red u tabeli ROBA.
/// </summary>
public sealed class Roba
{
    public int SifRob { get; set; }
    public string BarKod { get; set; } = "";
    public string Naziv { get; set; } = "";
    public double PdvProc { get; set; }
    public string Jmj { get; set; } = "";
    public double Kolicina { get; set; }
    public double Fc { get; set; }
    public double Nc { get; set; }
    public double Cijena { get; set; }
    public int Asortiman { get; set; }
    public int Proizvod { get; set; }
    public string Tarifa { get; set; } = "";
    public string KatId { get; set; } = "";
    /// <summary>
    /// These are nullable, so an absent margin stays distinct from a margin of zero.
    /// </summary>
    public double? MinMarzaArtikla { get; set; }
    public double? PredlozenaMarza { get; set; }
    public bool Zaustavi { get; set; }

    /// <summary>
    /// Code 15 named Mlijeko displays as "15 - Mlijeko".
    /// </summary>
    public override string ToString() => $"{SifRob} - {Naziv}";
}
