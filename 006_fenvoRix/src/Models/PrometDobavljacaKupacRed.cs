/*
 * Per-customer summary of a supplier's sales: invoice count, total quantity and turnover, and the
 * first and last invoice dates.
 */
using System;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace FinansWpf.Models;

/// <summary>
/// Red prometa dobavljača po kupcima.
/// </summary>
public sealed class PrometDobavljacaKupacRed
{
    public int KupacId { get; set; }
    public string KupacNaziv { get; set; } = "";
    public int BrojRacuna { get; set; }
    public double UkupnaKolicina { get; set; }
    public double UkupanPromet { get; set; }
    /// <summary>
    /// If they are never set, both dates stay at DateTime.MinValue.
    /// </summary>
    public DateTime PrviRacun { get; set; }
    public DateTime ZadnjiRacun { get; set; }
}
