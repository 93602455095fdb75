/*
 * Three plain data holders for a goods dashboard: summary amounts and counters, item rows carrying
 * a reason text, and document rows carrying a problem text with their key fields. They contain no
 * logic, and their string properties start as empty strings.
 */
using System;

namespace FinansWpf.Models;

public sealed class RobnoDashboardSaZetak
{
    public double VrijednostZaliha { get; set; }
    public double PrometDanas { get; set; }
    public double RucDanas { get; set; }
    public double RucMjesec { get; set; }
    public int ArtikliMinus { get; set; }
    public int ArtikliIspodMin { get; set; }
    public int NeknjizeniDokumenti { get; set; }
    public int NefiskaliziraniRacuni { get; set; }
}

public sealed class RobnoDashboardArtikal
{
    public int SifRob { get; set; }
    public string BarKod { get; set; } = "";
    public string Naziv { get; set; } = "";
    public string Jmj { get; set; } = "";
    public double Stanje { get; set; }
    public double MinKol { get; set; }
    public double Nc { get; set; }
    public double Cijena { get; set; }
    public string Razlog { get; set; } = "";
}

public sealed class RobnoDashboardDokument
{
    public string TipObj { get; set; } = "";
    public int SifObj { get; set; }
    public int TipDok { get; set; }
    public int BrDok { get; set; }
    /// <summary>
    /// Broj is stored separately from BrDok and is not derived from it.
    /// </summary>
    public string Broj { get; set; } = "";
    public DateTime Datum { get; set; }
    public string Komitent { get; set; } = "";
    public double Iznos { get; set; }
    public string Problem { get; set; } = "";
}
