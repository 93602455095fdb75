/*
 * Data carriers for invoicing or transferring materials and finished goods, and for production
 * screens. A request carries the header and its Lines; each line derives its totals from Kolicina,
 * CijenaSaPdv, PdvStopa and Nc, so only those need setting. A result reports the document, journal
 * and fiscal numbers produced by a run. The other classes hold material stock rows, destination
 * price changes, dashboard figures and fiscal text. None of them validates its values or raises
 * change notifications.
 */
namespace talriNix.Models;

/// <summary>Zahtjev za fakturu ili prenos materijala / gotovih proizvoda (ProductionService.ExecuteProductionFlowAsync).</summary>
public sealed class ProductionFlowRequest
{
    public string SourceKind { get; set; } = "MAT";
    public string SourceType { get; set; } = "S";
    public int SourceId { get; set; }
    public int? SourceOrderId { get; set; }
    public string Action { get; set; } = "PRENOS";
    public string DestinationType { get; set; } = "";
    public int DestinationId { get; set; }
    public int PartnerId { get; set; }
    public string PartnerName { get; set; } = "";
    public DateTime Datum { get; set; } = DateTime.Today;
    public int RokPlacanja { get; set; }
    public string NacinPlacanja { get; set; } = "Virman";
    public bool Pdv { get; set; } = true;
    public bool Fiskalizuj { get; set; }
    public string Napomena { get; set; } = "";
    public List<ProductionFlowLine> Lines { get; set; } = new();
    public string DocumentNo { get; set; } = "";
    public string SourceDoc { get; set; } = "";
    public string SourceNo { get; set; } = "";
    public decimal Quantity { get; set; }
    /// <summary>
    /// Evaluated once for each new request from AppSession.User. With no user logged in it is
    /// empty, and a later login does not change it.
    /// </summary>
    public string SqlUser { get; set; } = talriNix.Services.AppSession.User?.UserName ?? "";
    /// <summary>
    /// DateIssued and Notes only mirror Datum and Napomena and cannot be set on their own.
    /// </summary>
    public DateTime DateIssued => Datum;
    public string Notes => Napomena;
}

/// <summary>Stavka toka: materijal (MAT) ili gotov proizvod (GP) sa stanjem, nabavnom i prodajnom cijenom.</summary>
public sealed class ProductionFlowLine
{
    public bool Odabrano { get; set; }
    public string SourceKind { get; set; } = "MAT";
    public int Id { get; set; }
    public string Ident { get; set; } = "";
    public int? SifRob { get; set; }
    public int? KpSifRob { get; set; }
    public string Artikal { get; set; } = "";
    public string Naziv { get; set; } = "";
    public string Jmj { get; set; } = "KOM";
    public decimal Stanje { get; set; }
    public decimal Kolicina { get; set; }
    public decimal Nc { get; set; }
    public decimal CijenaSaPdv { get; set; }
    public decimal PdvStopa { get; set; } = 17m;
    public decimal? OdredisnaCijena { get; set; }
    public decimal Rabat { get; set; }
    public string PartijaBroj { get; set; } = "";
    public decimal Mpc => CijenaSaPdv;
    /// <summary>
    /// Prices include VAT, so the base is taken back out of the rounded total. For example, 3 ×
    /// 11.70 gives Ukupno 35.10; at the default rate of 17, Osnovica is 35.10 × 100 / 117 = 30.00
    /// and Pdv is 5.10.
    /// </summary>
    public decimal Ukupno => Math.Round(Kolicina * CijenaSaPdv, 2);
    public decimal Osnovica => Math.Round(Ukupno * 100m / (100m + PdvStopa), 2);
    /// <summary>
    /// Pdv is the remainder rather than separately rounded, so Osnovica plus Pdv always equals
    /// Ukupno.
    /// </summary>
    public decimal Pdv => Ukupno - Osnovica;
    /// <summary>
    /// Cost value at purchase price Nc. Math.Round here and above uses .NET's default to-even
    /// midpoint rule, so 2.345 becomes 2.34.
    /// </summary>
    public decimal NabavnaVrijednost => Math.Round(Kolicina * Nc, 2);
    /// <summary>
    /// Shows SifRob only when it is set and differs from Id. Id 15 with SifRob 40 gives "15 (40) -
    /// name"; SifRob null or 15 gives "15 - name".
    /// </summary>
    public string SearchDisplay => SifRob is int r && r != Id ? $"{Id} ({r}) - {Naziv}" : $"{Id} - {Naziv}";
}

public sealed class ProductionFlowResult
{
    public string Action { get; set; } = "";
    public int DocumentNumber { get; set; }
    public int? DestinationDocumentNumber { get; set; }
    public int? JournalNumber { get; set; }
    public GpInvoice? Invoice { get; set; }
    public string FiscalNumber { get; set; } = "";
    public string FiscalInfo { get; set; } = "";
    public string SourceSavedDocument { get; set; } = "";
    public string SourceSavedDocumentNo { get; set; } = "";
}

/// <summary>Materijal za sastavnicu i radni nalog (dbo.Materijal sa stanjem skladišta).</summary>
public sealed class ProductionMaterialItem
{
    public string Tip { get; set; } = "M";
    public int Sifra { get; set; }
    public string Naziv { get; set; } = "";
    public string Jmj { get; set; } = "KOM";
    public decimal Cijena { get; set; }
    public decimal MinKolicina { get; set; }
    public decimal Stanje { get; set; }
    public int? SifRob { get; set; }
    public override string ToString() => $"{Sifra} - {Naziv}";
}

/// <summary>Promjena cijene artikla u odredišnom objektu prenosa (stanje prije prijema i nova cijena).</summary>
public sealed class DestinationPriceChange
{
    public int Item { get; set; }
    public decimal Qty { get; set; }
    public decimal Nc { get; set; }
    public decimal OldPrice { get; set; }
    public decimal NewPrice { get; set; }
    public decimal VatRate { get; set; }
}

public sealed class ProductionDashboardData
{
    public int OpenOrders { get; set; }
    public int ClosedOrders { get; set; }
    public decimal ProductionValue { get; set; }
    public decimal MaterialValue { get; set; }
    public decimal GpValue { get; set; }
    public decimal SalesValue { get; set; }
    public List<ProductionChartPoint> Monthly { get; set; } = new();
}

public sealed class ProductionChartPoint
{
    public string Label { get; set; } = "";
    public decimal Produced { get; set; }
}

/// <summary>Fiskalni račun izdat nakon snimljenog dokumenta.</summary>
public sealed class FiscalDocument
{
    public string InfoText { get; set; } = "";
}
