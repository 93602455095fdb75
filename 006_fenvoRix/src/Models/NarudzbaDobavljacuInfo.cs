/*
 * Supplier order header holding object, number, date, supplier, note, status and totals as plain
 * settable values.
 */
using System;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace FinansWpf.Models;

/// <summary>
/// Zaglavlje narudžbe dobavljača.
/// </summary>
public sealed class NarudzbaDobavljacuInfo
{
    public long Id { get; set; }
    public int SifObj { get; set; }
    public string TipObj { get; set; } = "";
    public int Broj { get; set; }
    public DateTime Datum { get; set; }
    public int DobavljacId { get; set; }
    public string DobavljacNaziv { get; set; } = "";
    public int DanaPrometa { get; set; }
    public string Napomena { get; set; } = "";
    /// <summary>
    /// New headers start as "OTVORENA"; nothing in this class changes it.
    /// </summary>
    public string Status { get; set; } = "OTVORENA";
    /// <summary>
    /// Vrijednost and Stavki are stored values, not computed here from the order's lines.
    /// </summary>
    public double Vrijednost { get; set; }
    public int Stavki { get; set; }
}
