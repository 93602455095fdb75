/*
 * Models an electronic invoice: supplier and customer parties, numbered lines and totals derived
 * from those lines. VAT is rounded line by line and the document totals add up the rounded line
 * values, so VatTotal can differ from rounding the VAT of NetTotal once. Currency and country
 * default to BAM and BA. EInvoicePartnerMatch is a separate small record holding a code, a type
 * and a name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FinansWpf.Models
{
    public sealed class EInvoiceParty
    {
        public string Name { get; set; } = "";
        public string Jib { get; set; } = "";
        public string VatId { get; set; } = "";
        public string Address { get; set; } = "";
        public string City { get; set; } = "";
        public string CountryCode { get; set; } = "BA";
        public string Iban { get; set; } = "";
    }

    public sealed class EInvoiceLine
    {
        public int LineNo { get; set; }
        public string SellerItemId { get; set; } = "";
        public string Name { get; set; } = "";
        public string UnitCode { get; set; } = "C62";
        public decimal Quantity { get; set; }
        public decimal UnitNetPrice { get; set; }
        /// <summary>
        /// NetAmount is set directly and is not computed from Quantity and UnitNetPrice, so nothing
        /// in this class keeps the three values consistent.
        /// </summary>
        public decimal NetAmount { get; set; }
        public decimal VatRate { get; set; }
        /// <summary>
        /// Rounds to two places with halves away from zero: a net of 0.50 at rate 17 gives 0.085,
        /// which becomes 0.09 rather than the 0.08 that banker's rounding would give.
        /// </summary>
        public decimal VatAmount => Math.Round(NetAmount*VatRate/100m,2,MidpointRounding.AwayFromZero);
        public decimal GrossAmount => NetAmount+VatAmount;
    }

    public sealed class EInvoiceDocument
    {
        public string InvoiceNumber { get; set; } = "";
        public DateTime IssueDate { get; set; } = DateTime.Today;
        public DateTime DueDate { get; set; } = DateTime.Today;
        public DateTime? OrderDate { get; set; }
        public DateTime? DeliveryDate { get; set; }
        public string OrderReference { get; set; } = "";
        public string Currency { get; set; } = "BAM";
        public string Note { get; set; } = "";
        public EInvoiceParty Supplier { get; set; } = new();
        public EInvoiceParty Customer { get; set; } = new();
        /// <summary>
        /// The list has no setter, so callers add lines to this one instance rather than replacing
        /// it.
        /// </summary>
        public List<EInvoiceLine> Lines { get; } = new();
        /// <summary>
        /// The totals are recomputed from Lines on every read; an empty list gives zero for all
        /// three.
        /// </summary>
        public decimal NetTotal => Lines.Sum(x=>x.NetAmount);
        public decimal VatTotal => Lines.Sum(x=>x.VatAmount);
        public decimal GrossTotal => NetTotal+VatTotal;
    }

    public sealed class EInvoicePartnerMatch
    {
        public int Sifra { get; set; }
        public string Tip { get; set; } = "K";
        public string Naziv { get; set; } = "";
    }
}
