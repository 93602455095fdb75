/*
 * Holds one report position as an immutable record: a number, a label, an account range given as
 * two strings, a balance-type string and a heading flag, all set once by the constructor.
 */
using System.Data.SqlClient;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace NorneRia.Forms
{
    // =========================================================================
    // AOP struktura — svaka pozicija: broj, opis, konto_od, konto_do, tip_saldo
    // =========================================================================
    internal class AopPozicija
    {
        public int    Aop      { get; }
        public string Naziv    { get; }
        public string KontoOd  { get; }
        public string KontoDo  { get; }
        public string TipSalda { get; }
        public bool   IsGrupa  { get; }  // naslov sekcije

        /// <summary>
        /// Leaving out isGrupa makes the position an ordinary entry rather than a section heading.
        /// </summary>
        public AopPozicija(int aop, string naziv, string od, string do_, string tip, bool isGrupa = false)
        {
            Aop = aop; Naziv = naziv; KontoOd = od; KontoDo = do_;
            TipSalda = tip; IsGrupa = isGrupa;
        }
    }
}
