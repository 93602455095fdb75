/*
 * Holds one item's quantity and two prices at one object; Oznaka joins TipObj and SifObj with no
 * separator, so M and 3 give M3.
 */
namespace FinansWpf.Models
{
    public sealed class ArtikalKarticaStanje
    {
        public string TipObj { get; set; } = "";
        public int SifObj { get; set; }
        public string Objekat { get; set; } = "";
        public double Kolicina { get; set; }
        public double Nc { get; set; }
        public double Cijena { get; set; }
        public string Oznaka => $"{TipObj}{SifObj}";
    }
}
