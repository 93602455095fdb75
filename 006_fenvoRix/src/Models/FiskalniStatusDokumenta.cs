/*
 * Records a document's fiscalization status, fiscal number, success time, system and error; it
 * starts as NIJE_FISKALIZIRAN.
 */
using System;

namespace FinansWpf.Models
{
    public sealed class FiskalniStatusDokumenta
    {
        public string Status { get; set; } = "NIJE_FISKALIZIRAN";
        public string FiskalniBroj { get; set; } = "";
        public DateTime? DatumUspjeha { get; set; }
        public string Sistem { get; set; } = "";
        public string Greska { get; set; } = "";
    }
}
