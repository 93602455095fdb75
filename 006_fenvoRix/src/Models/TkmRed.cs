/*
 * Holds one TKM ledger row with amounts, status and source link, plus computed flags and display
 * texts. Whether the row is posted depends only on the record id, a storno is detected from Status
 * without regard to case, and daily takings rows are shown under a fixed label instead of a
 * document number.
 */
using System;

namespace FinansWpf.Models;

public sealed class TkmRed
{
    public long EvidencijaId { get; set; }
    public int? TkmBroj { get; set; }
    public DateTime Datum { get; set; }
    public int SifObj { get; set; }
    public int TipDok { get; set; }
    public int BrDok { get; set; }
    public string Opis { get; set; } = "";
    public string Komitent { get; set; } = "";
    public double Ulaz { get; set; }
    public double Izlaz { get; set; }
    public double RabatKm { get; set; }
    public double Saldo { get; set; }
    public string Status { get; set; } = "NIJE_KNJIZENO";
    public DateTime? DatumKnjizenja { get; set; }
    public string Korisnik { get; set; } = "";
    public string StornoRazlog { get; set; } = "";
    public string KontrolaIzvora { get; set; } = "";
    public string SourceKey { get; set; } = "";
    /// <summary>
    /// Depends only on EvidencijaId being positive, not on Status or TkmBroj.
    /// </summary>
    public bool JeKnjizen => EvidencijaId > 0;
    public bool ImaTkmBroj => TkmBroj is not null;
    public bool JeStorno => string.Equals(Status, "STORNO", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The pattern "101 or 103" binds to TipDok, so this is true only for BrDok 0 with TipDok 101
    /// or 103.
    /// </summary>
    public bool JePazar => BrDok == 0 && TipDok is 101 or 103;
    /// <summary>
    /// Number 15 with Datum in year Y gives "15/Y". Without a number the text is empty.
    /// </summary>
    public string TkmBrojPrikaz => TkmBroj is int broj ? $"{broj}/{Datum.Year}" : "";
    public string DokumentPrikaz => JePazar ? "DNEVNI PAZAR" : $"{TipDok}-{BrDok}";
}
