/*
 * One row for a sales or PP document, holding summed item figures: purchase value, margin, base,
 * VAT, amount and discount, plus the partner, payment method and fiscal number.
 */
using System;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace FinansWpf.Models;

/// <summary>
/// Red pazarnog/PP dokumenta sa sumama stavki.
/// </summary>
public sealed class PazarRed
{
    public int BrDok { get; set; }
    public DateTime Datum { get; set; }
    /// <summary>
    /// The plain document number as text, with no object or type prefix.
    /// </summary>
    public string Broj => $"{BrDok}";
    public int KomitId { get; set; }
    public string Komitent { get; set; } = "";
    public string NacinUplate { get; set; } = "";
    public double Nabavna { get; set; }
    public double Ruc { get; set; }
    public double Osnovica { get; set; }
    public double Pdv { get; set; }
    public double Iznos { get; set; }
    public double Rabat { get; set; }
    public double Duzena { get; set; }
    public string FiskalniBroj { get; set; } = "";
}
