/*
 * Archive rows for material invoices and for material transfers between warehouses, holding stored
 * header values plus posting state: the posted flag and an optional ledger order number.
 */
using System;

namespace talriNix.Models
{
    public sealed class MaterialInvoiceArchiveRow
    {
        public int BrDok { get; set; }
        public DateTime Datum { get; set; }
        public int KupacSifra { get; set; }
        public string Kupac { get; set; } = "";
        public decimal Osnovica { get; set; }
        public decimal Pdv { get; set; }
        public decimal Ukupno { get; set; }
        public string FiskalniBroj { get; set; } = "";
        public bool Knjizeno { get; set; }
        public int? BrNalGk { get; set; }
        public bool U_Kif { get; set; }
        /// <summary>
        /// DA when a fiscal number is set, and NIJE when it is null, empty or whitespace.
        /// </summary>
        public string FiskalStatus => !string.IsNullOrWhiteSpace(FiskalniBroj) ? "DA" : "NIJE";
    }

    public sealed class MaterialTransferArchiveRow
    {
        public int BrDok { get; set; }
        public DateTime Datum { get; set; }
        public string IzSkladista { get; set; } = "";
        public string USkladiste { get; set; } = "";
        public decimal Vrijednost { get; set; }
        public string Napomena { get; set; } = "";
        public bool Knjizeno { get; set; }
        public int? BrNalGk { get; set; }
    }
}
