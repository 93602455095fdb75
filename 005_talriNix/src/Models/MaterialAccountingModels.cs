/*
 * Describes material documents: a header row with derived type flags, priced lines, the posting
 * account settings, and import data with dependent cost lines that can be linked to a financial
 * document. The only logic is in read-only properties that classify a document by type and compute
 * line values and cost totals.
 */
namespace talriNix.Models;

/// <summary>Zaglavlje materijalnog dokumenta (dbo.DokumentMaterijal).</summary>
public sealed class MaterialDocumentRow
{
    public string TipMag { get; set; } = "S";
    public int MagId { get; set; }
    public int TipDok { get; set; }
    public int BrDok { get; set; }
    public DateTime Datum { get; set; }
    public DateTime DatumDokumenta { get; set; }
    public DateTime DatumPrijema { get; set; }
    public DateTime DatumValute { get; set; }
    public int RokPlacanja { get; set; }
    public string TipKom { get; set; } = "";
    public int KomitId { get; set; }
    public string Komitent { get; set; } = "";
    public string Opis { get; set; } = "";
    public string PozivNaBroj { get; set; } = "";
    public bool Knjizeno { get; set; }
    public bool Pdv { get; set; }
    public int? BrNalDok { get; set; }
    /// <summary>
    /// Transfers get a fixed name. Every other document type is named through
    /// MaterialDocumentTypes.Name by TipDok.
    /// </summary>
    public string TipNaziv => IsTransfer ? "Prenos materijala" : talriNix.Services.MaterialDocumentTypes.Name(TipDok);
    public bool IsInvoice => TipDok == 101;
    /// <summary>
    /// A transfer is type 51 whose Opis starts with "Prenos materijala", ignoring case. Other
    /// type-51 documents are not treated as transfers.
    /// </summary>
    public bool IsTransfer => TipDok == 51 && Opis.StartsWith("Prenos materijala", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Stavka materijalnog dokumenta (dbo.KarticaMaterijala).</summary>
public sealed class MaterialDocumentLine
{
    public int Rbr { get; set; }
    public string TipMat { get; set; } = "M";
    public int MatId { get; set; }
    public string Naziv { get; set; } = "";
    public string Jmj { get; set; } = "";
    public decimal Kolicina { get; set; }
    public decimal Cijena { get; set; }
    /// <summary>
    /// Mult defaults to 1 and is not used by Vrijednost.
    /// </summary>
    public int Mult { get; set; } = 1;
    /// <summary>
    /// Vrijednost is rounded to two decimals with the default decimal rounding: 2.5 × 1.333 =
    /// 3.3325 gives 3.33.
    /// </summary>
    public decimal Vrijednost => Math.Round(Kolicina * Cijena, 2);
}

public sealed class MaterialAccountingSettings
{
    public string KontoZalihe { get; set; } = "";
    public string KontoPocetno { get; set; } = "";
    public string KontoPovratProizvodnje { get; set; } = "";
    public string KontoVisak { get; set; } = "";
    public string KontoIspravka { get; set; } = "";
    public string KontoIzlaz { get; set; } = "";
    public string KontoOtpis { get; set; } = "";
    public string KontoTrosakProdaje { get; set; } = "";
}

/// <summary>Uvozna primka materijala (dbo.talriNix_MaterijalUvoz) sa zavisnim troškovima.</summary>
public sealed class MaterialImportInfo
{
    public decimal FakturnaVrijednost { get; set; }
    /// <summary>
    /// The allocation mode defaults to "VRIJEDNOST".
    /// </summary>
    public string Raspodjela { get; set; } = "VRIJEDNOST";
    public List<MaterialImportCostLine> Troskovi { get; set; } = new();
}

/// <summary>Zavisni trošak uvoza (dbo.talriNix_MaterijalUvozTrosak), po potrebi vezan za finansijski dokument.</summary>
public sealed class MaterialImportCostLine
{
    public int Rbr { get; set; }
    public string Vrsta { get; set; } = "";
    public string BrojDok { get; set; } = "";
    public DateTime Datum { get; set; } = DateTime.Today;
    public string TipKom { get; set; } = "K";
    public int KomitId { get; set; }
    public string Komitent { get; set; } = "";
    public decimal Osnovica { get; set; }
    public decimal Pdv { get; set; }
    public bool UlaziUNabavnu { get; set; } = true;
    public string FinObjectType { get; set; } = "";
    public int FinTypeId { get; set; }
    public int FinNumber { get; set; }
    public string FinAccount { get; set; } = "";
    public decimal Ukupno => Osnovica + Pdv;
    /// <summary>
    /// Both the financial type and number must be positive; an empty FinObjectType alone does not
    /// break the link.
    /// </summary>
    public bool IsFinancialLinked => FinTypeId > 0 && FinNumber > 0;
    /// <summary>
    /// The display text is built even when there is no link, giving "/0-0" for an unlinked cost.
    /// </summary>
    public string FinDokDisplay => $"{FinObjectType}/{FinTypeId}-{FinNumber}";
}
