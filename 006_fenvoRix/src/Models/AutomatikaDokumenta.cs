/*
 * Sets, per object type and document type, which books a document is posted to (GK, KUF, KIF,
 * TKM), the posting mode and kind, and whether the rule is active. A new instance is active with
 * mode ODMAH.
 */
namespace FinansWpf.Models
{
    public sealed class AutomatikaDokumenta
    {
        public string TipObj { get; set; } = "M";
        public int TipDok { get; set; }
        public string Opis { get; set; } = "";
        public bool KnjiziGk { get; set; }
        public bool KnjiziKuf { get; set; }
        public bool KnjiziKif { get; set; }
        public bool KnjiziTkm { get; set; }
        public string NacinKnjizenja { get; set; } = "ODMAH";
        public string VrstaKnjizenja { get; set; } = "";
        public bool Aktivan { get; set; } = true;
    }
}
