/*
 * Holds one row of an item card's movement list: date, document, object, direction, quantity, two
 * prices, value and partner, all as plain settable properties.
 */
using System;

namespace FinansWpf.Models
{
    public sealed class ArtikalKarticaPrometRed
    {
        public DateTime Datum { get; set; }
        public string Dokument { get; set; } = "";
        public string Objekat { get; set; } = "";
        public string Smjer { get; set; } = "";
        public double Kolicina { get; set; }
        public double Nc { get; set; }
        public double Cijena { get; set; }
        public double Vrijednost { get; set; }
        public string Partner { get; set; } = "";
    }
}
