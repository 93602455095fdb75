/*
 * Holds one TKV ledger row with amounts, status and posting details, plus display helpers. Unlike
 * TkmRed, a row counts as posted only when it has both a TKV number and a positive record id.
 */
using System;

namespace FinansWpf.Models;

public sealed class TkvRed
{
    public long EvidencijaId { get; set; }
    public int? TkvBroj { get; set; }
    public DateTime Datum { get; set; }
    public string TipObj { get; set; } = "V";
    public int SifObj { get; set; }
    public int TipDok { get; set; }
    public int BrDok { get; set; }
    /// <summary>
    /// Shows BrDok as plain text, so 0 gives "0".
    /// </summary>
    public string Broj => $"{BrDok}";
    public double Ulaz { get; set; }
    public double Izlaz { get; set; }
    public double Saldo { get; set; }
    public string Status { get; set; } = "NIJE_KNJIZENO";
    public DateTime? DatumKnjizenja { get; set; }
    public string Korisnik { get; set; } = "";
    public string StornoRazlog { get; set; } = "";
    public bool JeKnjizen => TkvBroj is not null && EvidencijaId > 0;
    public bool JeStorno => string.Equals(Status, "STORNO", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Number 7 with Datum in year Y gives "7/Y". Without a number the text is empty.
    /// </summary>
    public string TkBrojPrikaz => TkvBroj is int broj ? $"{broj}/{Datum.Year}" : "";
}
