/*
 * Holds one extra cost on a costing document: its kind, amount, allocation method, source
 * document, partner, JCI base, VAT and ledger account. Three read-only properties derive the KUF
 * and GK flags and the document total.
 */
using System;

namespace FinansWpf.Models
{
    public sealed class KalkulacijaTrosak
    {
        public int Id { get; set; }
        public string Vrsta { get; set; } = "Prevoz";
        public double Iznos { get; set; }
        public string Raspodjela { get; set; } = "Po fakturnoj vrijednosti";
        public string Napomena { get; set; } = "";
        public string DokumentVrsta { get; set; } = "FAKTURA";
        public string BrojDokumenta { get; set; } = "";
        public DateTime DatumDokumenta { get; set; } = DateTime.Today;
        public int SifKom { get; set; }
        public string TipKom { get; set; } = "K";
        public double JciOsnovica { get; set; }
        public double Pdv { get; set; }
        public bool UlaziUNc { get; set; } = true;
        public double PdvOdbitakProc { get; set; } = 100;
        public bool UkljucenUJci { get; set; }
        public bool PosebanKuf { get; set; }
        public string KontoTroska { get; set; } = "";
        /// <summary>
        /// DA for any JCI document, or when PosebanKuf is set and the cost is not included in the
        /// JCI; every other case gives NE.
        /// </summary>
        public string KufStatus => DokumentVrsta=="JCI" || (PosebanKuf && !UkljucenUJci) ? "DA" : "NE";
        /// <summary>
        /// NE only when both Iznos and Pdv are exactly zero; any non-zero amount gives DA.
        /// </summary>
        public string GkStatus => Iznos==0 && Pdv==0 ? "NE" : "DA";
        /// <summary>
        /// Uses default Math.Round, which rounds midpoints to even; for example, Iznos 100 and Pdv
        /// 17 give 117.
        /// </summary>
        public double UkupnoDokumenta => System.Math.Round(Iznos+Pdv,2);
    }
}
