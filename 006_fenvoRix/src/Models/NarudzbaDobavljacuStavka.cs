/*
 * Supplier order line that keeps stock, min/max limits and period sales next to the ordered
 * quantity and price.
 */
using System;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace FinansWpf.Models;

/// <summary>
/// Stavka narudžbe dobavljača.
/// </summary>
public sealed class NarudzbaDobavljacuStavka
{
    public int Rbr { get; set; }
    public int SifRob { get; set; }
    public string BarKod { get; set; } = "";
    public string Naziv { get; set; } = "";
    public string Jmj { get; set; } = "";
    public double Stanje { get; set; }
    public double MinKol { get; set; }
    public double MaxKol { get; set; }
    public double ProdatoPeriod { get; set; }
    public double Kolicina { get; set; }
    public double Cijena { get; set; }
    /// <summary>
    /// Quantity times price, rounded to 2 decimals and recomputed on each read; 3 × 1.111 = 3.333
    /// gives 3.33.
    /// </summary>
    public double Vrijednost => Math.Round(Kolicina * Cijena, 2);
}
