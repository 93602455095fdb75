/*
 * Defines the data shapes for financial and cash-desk documents: a type catalog with two static
 * lists, the header, and a line that calculates its own VAT. The file also covers partner details,
 * dropdown items, report results and prepared notes. A line stores the gross amount Iznos with 17%
 * VAT inside it and derives the base, VAT and deductible share when these are read. Its setters
 * raise PropertyChanged for the dependent display values, so a bound grid refreshes them whenever
 * an input changes.
 */
using System.ComponentModel;
using System.Data;
using System.Runtime.CompilerServices;

namespace talriNix.Models;

/// <summary>Vrsta finansijskog dokumenta (BlagajnaDokument.TIPBLAG/TIPDOK) i kako je prozor prikazuje.</summary>
public sealed class FinancialDocumentType
{
    public int TypeId { get; init; }
    /// <summary>F fakture, C avansi, B blagajna.</summary>
    public string ObjectType { get; init; } = "F";
    public string Name { get; init; } = "";
    /// <summary>MULT stavke u BlagajnaKartica: storno i umanjenja idu sa -1.</summary>
    public int Multiplier { get; init; } = 1;
    /// <summary>
    /// This is true only for ObjectType "B", which in the static lists means only the entries in
    /// CashDeskDocuments.
    /// </summary>
    public bool IsCashDesk => ObjectType == "B";
    public bool ShowPayment { get; init; }
    public bool ShowAccountingFields { get; init; }
    public bool ShowPdvDeduction { get; init; }

    /// <summary>
    /// None of these types are cash-desk types. The entries with Multiplier -1 are the storno types
    /// and the credit note; Kompenzacija sets no display flags.
    /// </summary>
    public static List<FinancialDocumentType> FinancialDocuments { get; } =
    [
        new() { TypeId = 104, Name = "Izlazni račun", ShowPayment = true, ShowAccountingFields = true },
        new() { TypeId = 3, Name = "Storno izlaznog računa", Multiplier = -1, ShowPayment = true, ShowAccountingFields = true },
        new() { TypeId = 41, Name = "Ulazni račun", ShowAccountingFields = true, ShowPdvDeduction = true },
        new() { TypeId = 49, Name = "Zavisni trošak", ShowAccountingFields = true, ShowPdvDeduction = true },
        new() { TypeId = 102, Name = "Knjižna obavijest", Multiplier = -1, ShowAccountingFields = true },
        new() { TypeId = 71, ObjectType = "C", Name = "Avans kupca", ShowPayment = true },
        new() { TypeId = 72, ObjectType = "C", Name = "Storno avansa kupca", Multiplier = -1, ShowPayment = true },
        new() { TypeId = 21, ObjectType = "C", Name = "Avans dobavljača", ShowAccountingFields = true },
        new() { TypeId = 22, ObjectType = "C", Name = "Storno avansa dobavljača", Multiplier = -1, ShowAccountingFields = true },
        new() { TypeId = 112, Name = "Kompenzacija" }
    ];

    /// <summary>
    /// Incoming cash keeps Multiplier 1, and outgoing cash (51) is stored with -1.
    /// </summary>
    public static List<FinancialDocumentType> CashDeskDocuments { get; } =
    [
        new() { TypeId = 1, ObjectType = "B", Name = "Naplata blagajne", ShowPayment = true, ShowAccountingFields = true },
        new() { TypeId = 51, ObjectType = "B", Name = "Isplata blagajne", Multiplier = -1, ShowPayment = true, ShowAccountingFields = true }
    ];

    /// <summary>
    /// ToString returns Name, so a combo box bound to these objects shows the type name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>Zaglavlje finansijskog dokumenta (dbo.BlagajnaDokument).</summary>
public sealed class FinancialDocumentHeader
{
    public string ObjectType { get; set; } = "F";
    public int ObjectId { get; set; }
    public int TypeId { get; set; }
    public int Number { get; set; }
    public string PartnerType { get; set; } = "K";
    public int PartnerId { get; set; }
    public DateTime Date { get; set; } = DateTime.Today;
    /// <summary>
    /// A null backing field means "not entered". Until a value is set, these dates follow Date,
    /// including any later change to it.
    /// </summary>
    private DateTime? _documentDate, _receiptDate;
    /// <summary>DATDOK i DATPRIJEMA: bez unosa su datum dokumenta (kao ISNULL(DATDOK,DATUM) u bazi).</summary>
    public DateTime DocumentDate { get => _documentDate ?? Date; set => _documentDate = value; }
    public DateTime ReceiptDate { get => _receiptDate ?? Date; set => _receiptDate = value; }
    public string Description { get; set; } = "";
    public string Reference { get; set; } = "";
    /// <summary>DATUMPOZ: valuta, odnosno datum originalnog računa ili izjave.</summary>
    public DateTime ReferenceDate { get; set; }
    public string Note { get; set; } = "";
    public bool Pdv { get; set; }
    public int PaymentId { get; set; }
    public int PaymentTermDays { get; set; }
    public bool Posted { get; set; }
    public int? JournalNumber { get; set; }
    public string FiscalStatus { get; set; } = "";
    public string FiscalNumber { get; set; } = "";
    public DateTime? FiscalDate { get; set; }
    public string OriginalFiscalNumber { get; set; } = "";
    /// <summary>TIPFAK u KUF/KIF (talriNix_FinDokMeta).</summary>
    public string VatInvoiceType { get; set; } = "";
}

/// <summary>Stavka finansijskog dokumenta (dbo.BlagajnaKartica). Iznos je ukupno sa PDV-om; Neop je neoporezivi dio, Odbit procenat odbitnog PDV-a.</summary>
public sealed class FinancialDocumentLine : INotifyPropertyChanged
{
    private int _rbr, _rata, _sifKom;
    private string _opis = "", _konto = "", _kontoNeo = "", _tipKom = "";
    private double _iznos, _neop, _odbit;
    private bool _pdvIncluded, _stornoDisplay;

    /// <summary>
    /// Every setter goes through Set, so PropertyChanged fires only on a real change.
    /// </summary>
    public int Rbr { get => _rbr; set => Set(ref _rbr, value); }
    public string Opis { get => _opis; set => Set(ref _opis, value ?? ""); }
    /// <summary>
    /// Amounts runs only when Set reports a change, and refreshes the derived display values that
    /// depend on this input.
    /// </summary>
    public double Iznos { get => _iznos; set { if (Set(ref _iznos, value)) Amounts(); } }
    public double Neop { get => _neop; set { if (Set(ref _neop, value)) Amounts(); } }
    public double Odbit { get => _odbit; set { if (Set(ref _odbit, value)) Amounts(); } }
    public int Rata { get => _rata; set => Set(ref _rata, value); }
    public string Konto { get => _konto; set => Set(ref _konto, value ?? ""); }
    public string KontoNeo { get => _kontoNeo; set => Set(ref _kontoNeo, value ?? ""); }
    public string TipKom { get => _tipKom; set => Set(ref _tipKom, value ?? ""); }
    public int SifKom { get => _sifKom; set => Set(ref _sifKom, value); }
    /// <summary>Iznos stavke sadrži PDV (17%) dokumenta.</summary>
    public bool PdvIncluded { get => _pdvIncluded; set { if (Set(ref _pdvIncluded, value)) Amounts(); } }
    /// <summary>Storno dokument: iznos se čuva pozitivan, a prikazuje kao umanjenje.</summary>
    public bool StornoDisplay { get => _stornoDisplay; set { if (Set(ref _stornoDisplay, value)) Amounts(); } }

    /// <summary>
    /// VAT is taken out of the taxable part of the gross amount. For example, Iznos 134 with Neop
    /// 17 gives (134-17)*17/117 = 17.00, and BaseAmount is 117.00. Without PdvIncluded, FullVat is
    /// 0 and the base equals Iznos.
    /// </summary>
    public double FullVat => PdvIncluded ? Math.Round((Iznos - Neop) * 17d / 117d, 2) : 0d;
    public double BaseAmount => Math.Round(Iznos - FullVat, 2);
    /// <summary>
    /// Odbit is a percentage clamped to 0..100. For example, FullVat 17.00 with Odbit 50 gives 8.50
    /// deductible. NonDeductibleVat is computed as the remainder, so the two always add up to
    /// FullVat.
    /// </summary>
    public decimal DeductibleVat => Math.Round((decimal)FullVat * (decimal)Math.Clamp(Odbit, 0d, 100d) / 100m, 2);
    public decimal NonDeductibleVat => (decimal)FullVat - DeductibleVat;

    public double DisplayIznos
    {
        // The stored amount stays positive. The display negates it for storno, and the setter
        // converts back, so entering -100 on a storno line stores 100.
        get => Sign * Iznos;
        set => Iznos = Sign * value;
    }
    /// <summary>Unos osnovice preračunava ukupan iznos (osnovica + PDV na oporezivi dio).</summary>
    public double DisplayBaseAmount
    {
        get => Sign * BaseAmount;
        // This reverses BaseAmount: base 117 with Neop 17 gives 17 + 100*1.17 = 134. Rounding at
        // both ends can make a round trip differ by a cent.
        set => Iznos = PdvIncluded ? Math.Round(Neop + (Sign * value - Neop) * 117d / 100d, 2) : Sign * value;
    }
    public double DisplayFullVat => Sign * FullVat;
    private double Sign => StornoDisplay ? -1d : 1d;

    /// <summary>Iznosi se unose na dvije decimale.</summary>
    public void NormalizeInputForVat()
    {
        // The rounding goes through the property setters, so change events and Amounts fire only
        // when a value actually had more than two decimals.
        Iznos = Math.Round(Iznos, 2);
        Neop = Math.Round(Neop, 2);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The default equality comparer decides whether a change happened. CallerMemberName supplies
    /// the calling property's name, and the bool return lets amount setters refresh dependent
    /// values only on change.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    private void Amounts()
    {
        // Only the display values and the VAT split are announced here; FullVat and BaseAmount
        // themselves get no events.
        foreach (var name in new[] { nameof(DisplayIznos), nameof(DisplayBaseAmount), nameof(DisplayFullVat), nameof(DeductibleVat), nameof(NonDeductibleVat) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>Podaci komitenta za račun i fiskalni kupac (dbo.Komitenti).</summary>
public sealed class FinancialPartnerDetails
{
    public int Id { get; set; }
    public string Type { get; set; } = "";
    public string Name { get; set; } = "";
    public string Name2 { get; set; } = "";
    public string Address { get; set; } = "";
    public string PostalCode { get; set; } = "";
    public string City { get; set; } = "";
    public string Jib { get; set; } = "";
    public string VatNumber { get; set; } = "";
    /// <summary>
    /// Empty parts are dropped, and "PostalCode City" is trimmed, so a missing postal code leaves
    /// no leading space. With only a city set, the result is just the city.
    /// </summary>
    public string AddressLine => string.Join(", ", new[] { Address, $"{PostalCode} {City}".Trim() }.Where(x => x.Length > 0));
    /// <summary>
    /// A VAT number of "0" counts as absent. The parts are joined with " • " and empty ones are
    /// skipped.
    /// </summary>
    public string Summary => string.Join(" • ", new[]
    {
        Jib.Length > 0 ? "JIB/ID: " + Jib : "",
        VatNumber.Length > 0 && VatNumber != "0" ? "PDV: " + VatNumber : "",
        AddressLine
    }.Where(x => x.Length > 0));
}

/// <summary>Stavka padajuće liste: objekat, komitent, konto, način plaćanja.</summary>
public sealed class LookupItem
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Extra { get; set; } = "";
    public FinancialPartnerDetails? PartnerDetails { get; set; }
    /// <summary>
    /// When Code is empty, Id is shown instead: Id 5 with Name "X" gives "5 - X". Extra is appended
    /// only when it is non-empty.
    /// </summary>
    public string Display => (Code.Length > 0 ? Code : Id.ToString()) + " - " + Name + (Extra.Length > 0 ? " • " + Extra : "");
    public override string ToString() => Display;
}

/// <summary>Dnevnik blagajne / dokumenata sa početnim stanjima.</summary>
public sealed class FinancialReportResult
{
    /// <summary>
    /// The table starts empty, so callers never get a null Table.
    /// </summary>
    public DataTable Table { get; set; } = new();
    public double Opening1 { get; set; }
    public double Opening2 { get; set; }
    public double Opening3 { get; set; }
}

/// <summary>Pripremljena napomena (dbo.Napomene).</summary>
public sealed class PreparedNote
{
    public string ShortName { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>
    /// ToString returns the short name, so lists of notes show only that.
    /// </summary>
    public override string ToString() => ShortName;
}
