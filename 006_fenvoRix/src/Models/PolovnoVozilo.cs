/*
 * Used-vehicle data kept apart from the shared item code: VIN, buy-back contract and date, costs,
 * sale price, discount, VAT rate and tax flags.
 */
using System;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace FinansWpf.Models;

/// <summary>
/// Atributi polovnog vozila koji nisu dio zajedničke šifre robe.
/// </summary>
public sealed class PolovnoVozilo
{
    public int SifRob { get; set; }
    public string Vin { get; set; } = "";
    public string Naziv { get; set; } = "";
    public string TipObj { get; set; } = "V";
    public int SifObj { get; set; } = 1;
    public string BrojUgovora { get; set; } = "";
    public DateTime DatumOtkupa { get; set; } = DateTime.Today;
    /// <summary>
    /// Money values here are decimal rather than double, so cent amounts are held exactly.
    /// </summary>
    public decimal OtkupnaCijena { get; set; }
    public decimal KapitalizovaniTroskovi { get; set; }
    public decimal OstaliTroskovi { get; set; }
    public decimal ProdajnaCijena { get; set; }
    public decimal RabatKm { get; set; }
    /// <summary>
    /// The rate is held as a percentage figure, 17.00 by default, not as a fraction.
    /// </summary>
    public decimal StopaPdv { get; set; } = 17.00m;
    /// <summary>
    /// Both tax flags start true, while Fiskalizovati starts false.
    /// </summary>
    public bool FirmaPdvObveznik { get; set; } = true;
    public bool NabavljenoOdNeobveznikaZaPreprodaju { get; set; } = true;
    public bool Fiskalizovati { get; set; }
    /// <summary>
    /// Rezim has no initializer, so it starts at the enum's default value.
    /// </summary>
    public PoreskiRezimVozila Rezim { get; set; }
}
