/*
 * Item turnover row with incoming and outgoing quantities and values.
 */
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace FinansWpf.Models;

/// <summary>
/// Red prometa artikla po dokumentima.
/// </summary>
public sealed class PrometArtiklaRed
{
    public int Sifra { get; set; }
    public string Naziv { get; set; } = "";
    public string Jmj { get; set; } = "";
    public double UlazKolicina { get; set; }
    public double IzlazKolicina { get; set; }
    /// <summary>
    /// The quantity balance is stored as set, while the value balance is computed.
    /// </summary>
    public double SaldoKolicina { get; set; }
    public double UlazVrijednost { get; set; }
    public double IzlazVrijednost { get; set; }
    /// <summary>
    /// Computed on each read; an incoming value of 150 minus an outgoing value of 90 gives 60.
    /// </summary>
    public double SaldoVrijednost => UlazVrijednost - IzlazVrijednost;
}
