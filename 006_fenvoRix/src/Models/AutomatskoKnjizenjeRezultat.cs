/*
 * Reports one automatic posting attempt: whether it ran and succeeded, what reached KUF/KIF and
 * the general ledger, the order number, and message and error texts.
 */
namespace FinansWpf.Models
{
    public sealed class AutomatskoKnjizenjeRezultat
    {
        public bool Pokusano { get; set; }
        public bool Uspjesno { get; set; }
        public bool KufKifKnjizeno { get; set; }
        public int? KufKifDio { get; set; }
        public string KufKifTip { get; set; } = "";
        public bool GkKnjizeno { get; set; }
        public int? BrNalog { get; set; }
        public string Poruka { get; set; } = "";
        public string Greska { get; set; } = "";
    }
}
