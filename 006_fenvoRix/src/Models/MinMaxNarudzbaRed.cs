/*
 * One row of a min/max reorder list: current stock, limits, pack size, proposed and ordered
 * quantities, period sales and cost, with a computed value, a below-minimum flag and a fill-rule
 * label.
 */
using System;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace FinansWpf.Models;

/// <summary>
/// Red min/max nabavke: tekuće stanje, zalihe i predlog prilagođen pakovanju.
/// </summary>
public sealed class MinMaxNarudzbaRed
{
    public int SifRob { get; set; }
    public string BarKod { get; set; } = "";
    public string Naziv { get; set; } = "";
    public string Jmj { get; set; } = "";
    public double Stanje { get; set; }
    public double MinKol { get; set; }
    public double MaxKol { get; set; }
    public double Pak { get; set; } = 1;
    public double PredlozenaKolicina { get; set; }
    public double NarucenaKolicina { get; set; }
    public double ProdatoPeriod { get; set; }
    public double Nc { get; set; }
    /// <summary>
    /// Ordered quantity times Nc, rounded to 2 decimals on each read; 7 × 1.333 = 9.331 gives 9.33.
    /// </summary>
    public double ProcijenjenaVrijednost => Math.Round(NarucenaKolicina * Nc, 2);
    public int? DobavljacId { get; set; }
    public string DobavljacNaziv { get; set; } = "";
    /// <summary>
    /// The comparison is strict, so stock exactly equal to MinKol is not flagged.
    /// </summary>
    public bool IspodMinimuma => Stanje < MinKol;
    /// <summary>
    /// When MaxKol does not exceed MinKol, for example both 0, the label reads "do minimuma".
    /// </summary>
    public string Pravilo => MaxKol > MinKol ? "do maksimuma" : "do minimuma";
}
