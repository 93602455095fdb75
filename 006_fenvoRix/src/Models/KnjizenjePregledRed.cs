/*
 * Holds one line of a posting preview: the item's old and new quantity, price and purchase price,
 * plus the revaluation type and quantity. The difference, revaluation amount, negative-stock
 * warning and effect text are all derived from these values.
 */
using System;

namespace FinansWpf.Models
{
    public sealed class KnjizenjePregledRed
    {
        public int Rbr { get; set; }
        public int SifRob { get; set; }
        public string NazivRobe { get; set; } = "";
        public double KolicinaDokumenta { get; set; }
        public int Mult { get; set; }
        public double StaraKolicina { get; set; }
        public double NovaKolicina { get; set; }
        public double StaraCijena { get; set; }
        public double NovaCijena { get; set; }
        public double StaraNc { get; set; }
        public double NovaNc { get; set; }
        public double RazlikaCijene => Math.Round(NovaCijena - StaraCijena, 4);
        /// <summary>
        /// The price difference is rounded to 4 places first and then multiplied by
        /// KolicinaNivelacije, not by NovaKolicina, and rounded to 2: for example, 5 × (12.5 − 10)
        /// = 12.5.
        /// </summary>
        public double IznosNivelacije => Math.Round(KolicinaNivelacije * RazlikaCijene, 2);
        public double PromjenaNc => Math.Round(NovaNc - StaraNc, 4);
        public int TipNivelacije { get; set; }
        public double KolicinaNivelacije { get; set; }
        /// <summary>
        /// The 0.0008 tolerance keeps rounding noise such as −0.0005 from counting as negative
        /// stock.
        /// </summary>
        public bool NegativnoStanje => NovaKolicina < -0.0008;
        public string Upozorenje => NegativnoStanje ? "NEGATIVNO STANJE" : "";
        /// <summary>
        /// The checks run in order 30, 31, then negative stock, so a type 30 or 31 row with
        /// negative stock shows its revaluation text here, and only Upozorenje carries the warning.
        /// </summary>
        public string Efekat => TipNivelacije == 30 ? "Nivelacija 30" : TipNivelacije == 31 ? "Rabat / promjena cijene 31" : NegativnoStanje ? "Samo stanje — UPOZORENJE" : "Samo robno stanje";
    }
}
