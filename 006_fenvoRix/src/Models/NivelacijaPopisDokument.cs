/*
 * Header of a price-level change or stock-count document, with its items held in Stavke; the
 * document type code decides which kind it is.
 */
using System;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace FinansWpf.Models;

/// <summary>
/// Dokument nivelacije ili popisa.
/// </summary>
public sealed class NivelacijaPopisDokument
{
    public string TipObj { get; set; } = "V";
    public int SifObj { get; set; }
    public int TipDok { get; set; }
    public int BrDok { get; set; }
    /// <summary>
    /// Both dates default to the day on which the instance is created.
    /// </summary>
    public DateTime Datum { get; set; } = DateTime.Today;
    public bool Knjizeno { get; set; }
    public string Poziv { get; set; } = "";
    public DateTime DatumPoziva { get; set; } = DateTime.Today;
    public string Opis { get; set; } = "";
    /// <summary>
    /// The list has only a getter: it is created once and filled in place, never replaced.
    /// </summary>
    public List<NivelacijaPopisStavka> Stavke { get; } = new();

    /// <summary>
    /// Any TipDok above 100 marks a stock count; 100 and below do not.
    /// </summary>
    public bool JePopis => TipDok > 100;

    public string Oznaka => $"{TipObj}{SifObj}/{TipDok}-{BrDok}";
}
