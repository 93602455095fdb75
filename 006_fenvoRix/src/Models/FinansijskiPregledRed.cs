/*
 * Holds one row of a financial overview for a given book and account: ledger debit and credit, VAT
 * base, VAT and gross amount, and a note.
 */
namespace FinansWpf.Models
{
    public sealed class FinansijskiPregledRed
    {
        public string Knjiga { get; set; } = "";
        public string Konto { get; set; } = "";
        public string Analitika { get; set; } = "";
        public string Opis { get; set; } = "";
        public decimal Duguje { get; set; }
        public decimal Potrazuje { get; set; }
        public decimal Osnovica { get; set; }
        public decimal Pdv { get; set; }
        public decimal IznosSaPdv { get; set; }
        public string Napomena { get; set; } = "";
    }
}
