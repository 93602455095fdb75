/*
 * Production document info: number, warehouse, party, date and posting flag.
 */
using System;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace FinansWpf.Models;

/// <summary>
/// Informacije o dokumentu proizvodnje/izrade.
/// </summary>
public sealed class ProizvodniDokumentInfo
{
    public int BrDok { get; set; }
    public int MagId { get; set; }
    /// <summary>
    /// TipMag defaults to "S", and Naziv starts empty.
    /// </summary>
    public string TipMag { get; set; } = "S";
    public string Naziv { get; set; } = "";
    public int KomitId { get; set; }
    public DateTime Datum { get; set; }
    public bool Knjizeno { get; set; }
}
