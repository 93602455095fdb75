/*
 * Holds one monthly outgoing-invoice template row with its generation state. Only Selected raises
 * PropertyChanged, so a bound view refreshes when a row is ticked or unticked but not when any
 * other property is changed in code.
 */
using System.ComponentModel;

namespace talriNix.Models;

/// <summary>Šablon mjesečne izlazne fakture (dbo.talriNix_MjesecneFakture) i stanje za odabrani mjesec.</summary>
public sealed class PeriodicInvoiceTemplate : INotifyPropertyChanged
{
    private bool _selected;

    public int Id { get; set; }
    /// <summary>
    /// Raises PropertyChanged on every assignment, even when the new value equals the old one.
    /// </summary>
    public bool Selected { get => _selected; set { _selected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected))); } }
    public bool Active { get; set; } = true;
    public string PartnerType { get; set; } = "K";
    public int PartnerId { get; set; }
    public string PartnerName { get; set; } = "";
    public string Description { get; set; } = "";
    public string RevenueAccount { get; set; } = "";
    /// <summary>R redovno (PDV), I izvoz, O oslobođeno.</summary>
    public string RevenueType { get; set; } = "R";
    public decimal AmountWithVat { get; set; }
    public bool Pdv { get; set; } = true;
    public int InvoiceDay { get; set; } = 1;
    public int DueDays { get; set; }
    public int PaymentId { get; set; }
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
    public string Note { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime? GeneratedAt { get; set; }
    /// <summary>
    /// Null, not zero, marks that no document or journal number is recorded.
    /// </summary>
    public int? GeneratedDocumentNumber { get; set; }
    public int? GeneratedJournalNumber { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;
}
