/*
 * Plain public-field holder for one ledger line: Konto and its description, analytics, Duguje and
 * Potrazuje as double, BrDok, Poziv, Datum and Valuta.
 */
using System;

namespace NorneRia.Forms
{
    public class GkStavka
    {
        public string Konto;
        public string OpisKonta;
        public string TipAnalitike;
        public string NazivAnalitike;
        public int Analitika;
        public double Duguje;
        public double Potrazuje;
        public string BrDok;
        public string Poziv;
        public DateTime Datum;
        public DateTime Valuta;
    }
}
