/*
 * Data holders for a period overview: each MpPeriodicnoRed is one row, and MpPeriodicnoPregled
 * collects rows with totals that callers set.
 */
using Microsoft.Data.SqlClient;

namespace FinansWpf.Services;

public sealed class MpPeriodicnoRed
{
    public DateTime Datum { get; set; }
    public string Vrsta { get; set; } = "";
    public int OdBroja { get; set; }
    public int DoBroja { get; set; }
    public string Kupac { get; set; } = "";
    public int BrojRacuna { get; set; }
    public string TipKom { get; set; } = "";
    public int KomitId { get; set; }
    public decimal Iznos { get; set; }
    public string Placanja { get; set; } = "";
    public decimal Pdv { get; set; }
    public decimal Nabavna { get; set; }
    public decimal Ruc { get; set; }
    public decimal Usluge { get; set; }
    /// <summary>
    /// New rows start as "NEKNJIŽENO" unless a caller assigns another status.
    /// </summary>
    public string Status { get; set; } = "NEKNJIŽENO";
}

public sealed class MpPeriodicnoPregled
{
    /// <summary>
    /// Only the list reference is fixed; callers fill it through Add.
    /// </summary>
    public List<MpPeriodicnoRed> Redovi { get; } = [];
    public int UkupnoRacuna { get; set; }
    public int OdBroja { get; set; }
    public int DoBroja { get; set; }
    public decimal Ukupno { get; set; }
    /// <summary>
    /// Recounted on every read by scanning Redovi with an exact, case-sensitive match, so other
    /// Vrsta values fall in neither count.
    /// </summary>
    public int BrojPazara => Redovi.Count(x => x.Vrsta == "PAZAR");
    public int BrojFaktura => Redovi.Count(x => x.Vrsta == "FAKTURA");
}
