/*
 * Holds one event in a document's history, keyed by object type, object code, document type and
 * document number.
 */
using System;

namespace FinansWpf.Models
{
    public sealed class DokumentIstorijaRed
    {
        public string TipObj { get; set; } = "";
        public int SifObj { get; set; }
        public int TipDok { get; set; }
        public int BrDok { get; set; }
        public DateTime Datum { get; set; }
        public string Dogadjaj { get; set; } = "";
        public string Dokument { get; set; } = "";
        public string Opis { get; set; } = "";
        public string Status { get; set; } = "";
        /// <summary>
        /// A document can be opened only with a non-blank TipObj and all three numbers above zero;
        /// a zero in any part blocks it.
        /// </summary>
        public bool MozeOtvoriti => !string.IsNullOrWhiteSpace(TipObj) && SifObj>0 && TipDok>0 && BrDok>0;
    }
}
