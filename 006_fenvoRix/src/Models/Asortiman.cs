/*
 * Describes an assortment group with its minimum margin and a quantity-control flag. ToString
 * shows it as code, dash, name.
 */
namespace FinansWpf.Models
{
    public sealed class Asortiman
    {
        public int SifAsort { get; set; }
        public string Naziv { get; set; } = "";
        public double MinMarza { get; set; }
        public bool BezKontroleKolicine { get; set; }
        public override string ToString() => $"{SifAsort} - {Naziv}";
    }
}
