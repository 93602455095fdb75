/*
 * Describes a production recipe for one GP article: header data with tariff and price, material
 * lines with a norm and shrinkage, and fixed cost entries by cost type. Tariff choices and cost
 * types format themselves as text for display.
 */
using System;
using System.Collections.Generic;

namespace talriNix.Models
{
    public sealed class ProductionRecipe
    {
        public int ReceptId { get; set; }
        public int SifRobGp { get; set; }
        public string Barkod { get; set; } = "";
        public string NazivGp { get; set; } = "";
        public string Jmj { get; set; } = "KOM";
        public decimal Kolicina { get; set; } = 1m;
        public int SifTar { get; set; } = 1;
        public decimal PdvStopa { get; set; }
        public int? SifProizv { get; set; }
        public string Opis { get; set; } = "";
        public decimal Cijena { get; set; }
        public bool Aktivan { get; set; } = true;
        public List<ProductionRecipeLine> Stavke { get; set; } = new();
        public List<ProductionRecipeCost> Troskovi { get; set; } = new();
    }

    public sealed class ProductionRecipeLine
    {
        public int Rbr { get; set; }
        public string TipMat { get; set; } = "M";
        public int MatId { get; set; }
        public string Naziv { get; set; } = "";
        public string Jmj { get; set; } = "KOM";
        public decimal Normativ { get; set; }
        public decimal Kalo { get; set; }
        public decimal Cijena { get; set; }
        /// <summary>
        /// Kalo is a percentage added on top of the norm before pricing: Normativ 2, Kalo 5 and
        /// Cijena 10 give 2 × 1.05 × 10 = 21.00.
        /// </summary>
        public decimal PlanskiIznos => Math.Round(Normativ * (1m + (Kalo / 100m)) * Cijena, 2);
    }

    public sealed class ProductionCostType
    {
        public int VrstaId { get; set; }
        public string Naziv { get; set; } = "";
        public string Konto { get; set; } = "";
        public bool Aktivan { get; set; } = true;
        public override string ToString() => Naziv;
    }

    public sealed class ProductionRecipeCost
    {
        public int VrstaId { get; set; }
        public string Naziv { get; set; } = "";
        public decimal Iznos { get; set; }
    }

    public sealed class ProductionTariffChoice
    {
        public int Sifra { get; set; }
        public string Naziv { get; set; } = "";
        public decimal Pdv { get; set; }
        /// <summary>
        /// Pdv is formatted with N2 in the current culture, so Sifra 1 at rate 17 shows as "1 -
        /// Naziv (17.00%)", with the decimal separator taken from that culture.
        /// </summary>
        public string Display => $"{Sifra} - {Naziv} ({Pdv:N2}%)";
        public override string ToString() => Display;
    }
}
