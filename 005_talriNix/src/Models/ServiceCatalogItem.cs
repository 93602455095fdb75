/*
 * Describes a billable service with a revenue account, a VAT rate that defaults to 17 and an
 * optional price.
 */
namespace talriNix.Models
{
    public sealed class ServiceCatalogItem
    {
        public int ID { get; set; }

        public string Sifra { get; set; } = "";

        public string Naziv { get; set; } = "";

        public string Opis { get; set; } = "";

        public string KontoPrihoda { get; set; } = "";

        public decimal PdvStopa { get; set; } = 17m;

        public bool Aktivna { get; set; } = true;

        public decimal? Cijena { get; set; }

        /// <summary>
        /// A blank Sifra shows just Naziv; otherwise the text is "Sifra - Naziv".
        /// </summary>
        public string Prikaz => string.IsNullOrWhiteSpace(Sifra)
            ? Naziv
            : $"{Sifra} - {Naziv}";
    }
}
