/*
 * Carries one GP article with its stock, cost and both selling prices; ToString gives "SifRob -
 * Naziv", so any text formatting of the object shows the code and the name.
 */
namespace talriNix.Models
{
    public sealed class ProductionGpItem
    {
        public int SifRob { get; set; }
        public int RobaSif { get; set; }
        public int Asortiman { get; set; }
        public decimal Stanje { get; set; }
        public decimal Cijena { get; set; }
        public decimal ProdajnaBezPdv { get; set; }
        public decimal ProdajnaSaPdv { get; set; }
        public decimal RucPoJm { get; set; }
        public string VezaKontrola { get; set; } = "";
        public string Naziv { get; set; } = "";
        public string Jmj { get; set; } = "KOM";
        public override string ToString() => $"{SifRob} - {Naziv}";
    }
}
