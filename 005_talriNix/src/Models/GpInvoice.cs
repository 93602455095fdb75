/*
 * Models a GP sales invoice and its lines. Each line derives its net amount, VAT and total from
 * quantity, net price and rate, and the invoice totals are plain sums of those rounded line
 * figures. A line can be driven either by the net Cijena or by the gross Mpc. Setting Mpc stores
 * the gross and back-computes the net, so the gross survives later rate changes made through
 * Stopa.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace talriNix.Models
{
    public sealed class GpInvoiceLine
    {
        public bool Odabrano { get; set; }
        public int SifRob { get; set; }
        public string Naziv { get; set; } = "";
        public string Jmj { get; set; } = "KOM";
        public decimal Stanje { get; set; }
        public decimal Kolicina { get; set; }
        public decimal Nc { get; set; }
        public decimal Cijena { get; set; }
        public decimal PdvStopa { get; set; } = 17m;
        /// <summary>
        /// Worked line: Kolicina 3, Cijena 10.0000 and PdvStopa 17 give Osnovica 30.00, Pdv 5.10
        /// and Ukupno 35.10; VAT is taken on the already rounded base.
        /// </summary>
        public decimal Osnovica => Math.Round(Kolicina * Cijena, 2);
        public decimal Pdv => Math.Round(Osnovica * PdvStopa / 100m, 2);
        public decimal Ukupno => Osnovica + Pdv;
        private decimal? _mpc;
        public decimal Rabat { get; set; }
        /// <summary>
        /// Only this setter re-applies a stored gross: with Mpc 11.70 at 17%, Cijena is 10.0000,
        /// and setting Stopa to 0 turns it into 11.7000; assigning PdvStopa directly leaves Cijena
        /// as it was.
        /// </summary>
        public decimal Stopa { get => PdvStopa; set { PdvStopa = value; if (_mpc is decimal m) Mpc = m; } }
        public decimal NabavnaCijena { get => Nc; set => Nc = value; }
        /// <summary>Cijena sa PDV-om; neto Cijena se računa po stopi stavke.</summary>
        public decimal Mpc { get => _mpc ?? Math.Round(Cijena * (100m + PdvStopa) / 100m, 2); set { _mpc = value; Cijena = Math.Round(value * 100m / (100m + PdvStopa), 4); } }
    }

    public sealed class GpInvoice
    {
        public int BrDok { get; set; }
        public DateTime Datum { get; set; } = DateTime.Today;
        public string TipObjGp { get; set; } = "G";
        public int SifObjGp { get; set; }
        public string NazivSkladista { get; set; } = "";
        public int KupacSifra { get; set; }
        public string KupacNaziv { get; set; } = "";
        public string KupacAdresa { get; set; } = "";
        public string KupacJib { get; set; } = "";
        public string VrstaIzvora { get; set; } = "GP";
        public string NacinPlacanja { get; set; } = "Virman";
        public int RokPlacanja { get; set; } = 15;
        public List<GpInvoiceLine> Stavke { get; set; } = new();
        public string Napomena { get; set; } = "";
        public int? BrNalGk { get; set; }
        public DateTime? FiskalniDatum { get; set; }
        public string FiskalniBroj { get; set; } = "";
        public string FirmaNaziv { get; set; } = "";
        public string FirmaAdresa { get; set; } = "";
        public string FirmaMjesto { get; set; } = "";
        public string FirmaIdBroj { get; set; } = "";
        /// <summary>
        /// Totals add up line amounts that were each rounded to cents, so they match the lines
        /// exactly; an empty Stavke gives 0.
        /// </summary>
        public decimal Osnovica => Stavke.Sum(x => x.Osnovica);
        public decimal Pdv => Stavke.Sum(x => x.Pdv);
        public decimal Ukupno => Stavke.Sum(x => x.Ukupno);
    }
}
