/*
 * Models a production order as a header with two lists: the GP products it plans to make and the
 * materials it consumes, each with planned and actual quantities. The header keeps planned and
 * actual cost totals and derives their difference. Posting state lives in Knjizeno and the
 * optional ledger, material and GP document numbers. A recipe choice row carries a selection flag
 * and a quantity that defaults to 1.
 */
using System;
using System.Collections.Generic;

namespace talriNix.Models
{
    public sealed class ProductionOrder
    {
        public int NalogId { get; set; }
        public int BrNalog { get; set; }
        public DateTime Datum { get; set; } = DateTime.Today;
        public int JedinicaId { get; set; }
        public string JedinicaNaziv { get; set; } = "";
        public string Status { get; set; } = "OTVOREN";
        public string Napomena { get; set; } = "";
        public bool Knjizeno { get; set; }
        public int? BrNalGk { get; set; }
        public int? BrDokMat { get; set; }
        public int? BrDokGp { get; set; }
        public decimal PlanskiTrosak { get; set; }
        public decimal StvarniTrosak { get; set; }
        /// <summary>
        /// Positive when actual cost exceeds plan: actual 120 against planned 100 gives 20, and the
        /// reverse gives -20.
        /// </summary>
        public decimal Odstupanje => StvarniTrosak - PlanskiTrosak;
        public List<ProductionOrderGp> Proizvodi { get; set; } = new();
        public List<ProductionOrderMaterial> Materijal { get; set; } = new();
    }

    public sealed class ProductionOrderGp
    {
        public int Rbr { get; set; }
        public int ReceptId { get; set; }
        public int SifRobGp { get; set; }
        public string NazivGp { get; set; } = "";
        public string Jmj { get; set; } = "KOM";
        public decimal KolicinaPlanska { get; set; }
        public decimal KolicinaStvarna { get; set; }
        public decimal PlanskaVrijednost { get; set; }
    }

    public sealed class ProductionOrderMaterial
    {
        public int Rbr { get; set; }
        public string TipMat { get; set; } = "M";
        public int MatId { get; set; }
        public string Naziv { get; set; } = "";
        public string Jmj { get; set; } = "KOM";
        public decimal KolicinaPlanska { get; set; }
        public decimal KolicinaStvarna { get; set; }
        public decimal Cijena { get; set; }
        /// <summary>
        /// Priced on the actual quantity, not the planned one: KolicinaStvarna 2.5 at Cijena 4.13
        /// is 10.325, which rounds to-even to 10.32.
        /// </summary>
        public decimal Iznos => System.Math.Round(KolicinaStvarna * Cijena, 2);
    }

    public sealed class ProductionOrderRecipeChoice
    {
        public bool Odabrano { get; set; }
        public int ReceptId { get; set; }
        public string NazivGp { get; set; } = "";
        public string Jmj { get; set; } = "KOM";
        public decimal Kolicina { get; set; } = 1m;
    }
}
