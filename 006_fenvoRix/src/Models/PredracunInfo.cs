/*
 * Pro-forma invoice header read as document type 102.
 */
using System;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace FinansWpf.Models;

/// <summary>
/// Podaci o predračunu kao tipu 102 iz postojećih tabela.
/// </summary>
public sealed class PredracunInfo
{
    public string TipObj { get; set; } = "";
    public int SifObj { get; set; }
    public int BrDok { get; set; }
    public DateTime Datum { get; set; }
    public string Opis { get; set; } = "";
    public double Iznos { get; set; }
    public string Napomena { get; set; } = "";
    /// <summary>
    /// The type 102 is fixed in the text; TipObj "V", SifObj 2 and BrDok 7 give "V2/102-7".
    /// </summary>
    public string Broj => $"{TipObj}{SifObj}/102-{BrDok}";
}
