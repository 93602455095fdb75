/*
 * Holds a document's posting state in KUF/KIF and the general ledger, plus the last error, and
 * turns it into one status line.
 */
namespace FinansWpf.Models
{
    public sealed class FinansijskiStatusDokumenta
    {
        public bool KufKifKnjizeno { get; set; }
        public string KufKifTip { get; set; } = "";
        public long? KufKifId { get; set; }
        public bool GkKnjizeno { get; set; }
        public int? BrNalog { get; set; }
        public string LastError { get; set; } = "";
        /// <summary>
        /// With KUF/KIF posted as type KUF, ledger order 12 and no error, the text is "KUF/KIF: ✓
        /// KUF   |   GK: ✓ Nalog 12"; an unposted part shows a dash, and the warning part is added
        /// only when LastError is not blank.
        /// </summary>
        public string Poruka =>
            "KUF/KIF: " + (KufKifKnjizeno ? (string.IsNullOrWhiteSpace(KufKifTip) ? "✓" : "✓ " + KufKifTip) : "—")
            + "   |   GK: " + (GkKnjizeno ? $"✓ Nalog {BrNalog}" : "—")
            + (string.IsNullOrWhiteSpace(LastError) ? "" : $"   |   ⚠ {LastError}");
    }
}
