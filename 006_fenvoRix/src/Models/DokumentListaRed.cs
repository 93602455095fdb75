/*
 * Holds one row of a document list, with its partner, date, amount and posting and reversal flags,
 * plus a derived status and display number.
 */
using System;

namespace FinansWpf.Models
{
    public sealed class DokumentListaRed
    {
        public string TipObj { get; set; } = "V";
        public int SifObj { get; set; }
        public int TipDok { get; set; }
        public int BrDok { get; set; }
        public string TipKom { get; set; } = "";
        public int KomitId { get; set; }
        public string Komitent { get; set; } = "";
        public DateTime Datum { get; set; }
        public double Iznos { get; set; }
        public bool Knjizeno { get; set; }
        public bool Storniran { get; set; }
        public string NazivDokumenta { get; set; } = "";
        /// <summary>
        /// Reversal wins over posting, so a posted and reversed document shows STORNIRAN; with
        /// neither flag set it shows RADNI.
        /// </summary>
        public string Status => Storniran ? "STORNIRAN" : Knjizeno ? "KNJIŽEN" : "RADNI";
        /// <summary>
        /// Type and object are joined with no separator, the rest with dashes: V, 2, 10 and 55 give
        /// V2-10-55.
        /// </summary>
        public string Broj => $"{TipObj}{SifObj}-{TipDok}-{BrDok}";
    }
}
