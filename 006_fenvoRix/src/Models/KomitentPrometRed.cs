/*
 * One row of a partner's turnover: a dated document with incoming and outgoing amounts and a
 * balance, plus computed status and number strings.
 */
using System;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace FinansWpf.Models;

/// <summary>
/// Red prometa komitenta.
/// </summary>
public sealed class KomitentPrometRed
{
    public DateTime Datum { get; set; }

    public string TipObj { get; set; } = "";

    public int SifObj { get; set; }

    public int TipDok { get; set; }

    public int BrDok { get; set; }

    public string NazivDokumenta { get; set; } = "";

    public string Opis { get; set; } = "";

    public string BrFak { get; set; } = "";

    public bool Knjizeno { get; set; }

    public double Ulaz { get; set; }

    public double Izlaz { get; set; }

    /// <summary>
    /// Saldo is stored as set; this class does not derive it from Ulaz and Izlaz.
    /// </summary>
    public double Saldo { get; set; }

    public string Status => Knjizeno ? "KNJIŽEN" : "RADNI";

    /// <summary>
    /// TipObj "V", SifObj 1, TipDok 20 and BrDok 5 give "V1/20-5".
    /// </summary>
    public string Broj => $"{TipObj}{SifObj}/{TipDok}-{BrDok}";
}
