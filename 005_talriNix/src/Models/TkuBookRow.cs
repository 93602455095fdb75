/*
 * One row of the TKU book, with a Status text derived from its posting state.
 */
using System;

namespace talriNix.Models
{
    public sealed class TkuBookRow
    {
        public int RedniBroj { get; set; }

        public DateTime Datum { get; set; }

        public int BrojDokumenta { get; set; }

        public string Partner { get; set; } = "";

        public string Opis { get; set; } = "";

        public decimal IznosNaknade { get; set; }

        public bool Knjizeno { get; set; }

        public int? BrojNaloga { get; set; }

        /// <summary>
        /// An unposted row reads Neknjiženo whatever BrojNaloga holds; a posted row with order 42
        /// reads "Knjiženo • 42", and a posted row without an order reads just Knjiženo.
        /// </summary>
        public string Status
        {
            get
            {
                if (!Knjizeno)
                {
                    return "Neknjiženo";
                }

                return BrojNaloga.HasValue
                    ? $"Knjiženo • {BrojNaloga.Value}"
                    : "Knjiženo";
            }
        }
    }
}
