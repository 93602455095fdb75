/*
 * Defines material warehouses, partners, a document draft with lines and import costs, inventory
 * count lines, and AI-read lines linked to catalog materials. Each class stores values only, apart
 * from display strings, count differences and one change notification.
 */
namespace talriNix.Models;

/// <summary>Materijalno skladište: red dbo.Komitenti (TIP=S).</summary>
public sealed class MaterialWarehouse
{
    public string Tip { get; set; } = "S";
    public int Sifra { get; set; }
    public string Naziv { get; set; } = "";
    /// <summary>
    /// The warehouse display includes the type prefix, e.g. "S/3 - Naziv", while the partner
    /// display below shows only the code and name.
    /// </summary>
    public string Display => $"{Tip}/{Sifra} - {Naziv}";
    public override string ToString() => Display;
}

/// <summary>Komitent materijalnog dokumenta (dbo.Komitenti).</summary>
public sealed class MaterialPartner
{
    public string Tip { get; set; } = "K";
    public int Sifra { get; set; }
    public string Naziv { get; set; } = "";
    public string Display => $"{Sifra} - {Naziv}";
    public override string ToString() => Display;
}

/// <summary>Novi ili izmijenjeni materijalni dokument sa stavkama i troškovima uvoza.</summary>
public sealed class MaterialDocumentDraft
{
    public string TipMag { get; set; } = "S";
    public int MagId { get; set; }
    public int TipDok { get; set; }
    public DateTime Datum { get; set; } = DateTime.Today;
    public DateTime DatumDokumenta { get; set; } = DateTime.Today;
    public DateTime DatumPrijema { get; set; } = DateTime.Today;
    public DateTime DatumValute { get; set; } = DateTime.Today;
    public int RokPlacanja { get; set; }
    /// <summary>
    /// The draft's partner type defaults to "-", not to a partner type letter such as "K".
    /// </summary>
    public string TipKom { get; set; } = "-";
    public int KomitId { get; set; }
    public string Opis { get; set; } = "";
    public string Napomena { get; set; } = "";
    public string PozivNaBroj { get; set; } = "";
    public DateTime PozivDatum { get; set; } = DateTime.Today;
    public bool Pdv { get; set; }
    /// <summary>
    /// Lines and ImportCosts start as empty lists, so a new draft never holds null collections.
    /// </summary>
    public List<MaterialDocumentLine> Lines { get; set; } = new();
    public bool IsImport { get; set; }
    public string ImportAllocation { get; set; } = "VRIJEDNOST";
    public List<MaterialImportCostLine> ImportCosts { get; set; } = new();
}

/// <summary>Stavka popisa materijala: knjigovodstveno stanje naspram popisanog.</summary>
public sealed class MaterialInventoryLine
{
    public int MatId { get; set; }
    public string Naziv { get; set; } = "";
    public string Jmj { get; set; } = "";
    public decimal Cijena { get; set; }
    public decimal Knjigovodstveno { get; set; }
    public decimal Popisano { get; set; }
    public string Napomena { get; set; } = "";
    public string SarzaKod { get; set; } = "";
    public int? UlazID { get; set; }
    public int? PakovanjeID { get; set; }
    /// <summary>
    /// A positive difference means more was counted than the books show; a negative one means less.
    /// With book 10, counted 8 and price 1.5, Razlika is -2 and VrijednostRazlike is -3.00.
    /// </summary>
    public decimal Razlika => Popisano - Knjigovodstveno;
    public decimal VrijednostRazlike => Math.Round(Razlika * Cijena, 2);
}

/// <summary>Stavka AI čitanja fakture dobavljača povezana sa materijalom iz šifrarnika.</summary>
public sealed class AiMaterialLink : System.ComponentModel.INotifyPropertyChanged
{
    private MaterialItem? _material;
    public talriNix.Shared.AI.AiStavka Ai { get; set; } = new();
    /// <summary>
    /// The event fires on every assignment, even when the same material is set again.
    /// </summary>
    public MaterialItem? Material { get => _material; set { _material = value; PropertyChanged?.Invoke(this, new(nameof(Material))); } }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
