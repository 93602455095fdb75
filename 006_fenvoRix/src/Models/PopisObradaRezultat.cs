/*
 * Counts, quantities and values of surplus and shortage produced when a stock count is processed
 * for price adjustment.
 */
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace FinansWpf.Models;

/// <summary>
/// Rezultat obrade popisa za nivelaciju.
/// </summary>
public sealed class PopisObradaRezultat
{
    public int BrojViska { get; set; }
    public int BrojManjka { get; set; }
    public int StavkiViska { get; set; }
    public int StavkiManjka { get; set; }
    public double KolicinaViska { get; set; }
    public double KolicinaManjka { get; set; }
    public double VrijednostViska { get; set; }
    public double VrijednostManjka { get; set; }
    /// <summary>
    /// True once either count is positive; a result with neither surplus nor shortage reads as not
    /// processed.
    /// </summary>
    public bool Obradjen => BrojViska > 0 || BrojManjka > 0;
}
