/*
 * Records the outcome of a fiscal refund: its status, the system used, the original and refund
 * fiscal numbers, when it succeeded, and any error.
 */
using System;

namespace FinansWpf.Models
{
    public sealed class FiskalniRefundRezultat
    {
        public string Status { get; set; } = "NIJE_REFUNDIRAN";
        public string Sistem { get; set; } = "";
        public string OriginalniFiskalniBroj { get; set; } = "";
        public string RefundFiskalniBroj { get; set; } = "";
        public DateTime? DatumUspjeha { get; set; }
        public string Greska { get; set; } = "";
    }
}
