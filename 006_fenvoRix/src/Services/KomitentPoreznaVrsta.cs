/*
 * Picks a partner's tax category letter from ledger, tax location and VAT flags.
 */
using System;

namespace FinansWpf.Services
{
    public static class KomitentPoreznaVrsta
    {
        public static string Odaberi(string knjiga, int lokacija, bool pdv, bool jci = false, bool usluga = false)
        {
            // Ledger "U" with JCI returns before the location is validated.
            if (knjiga == "U" && jci) return "U";
            if (lokacija is < 0 or > 3) throw new InvalidOperationException("Podesi opštinu i poresku lokaciju komitenta/objekta prije knjiženja.");
            // At location 3, ledger "I" gives "I"; otherwise services give "E" and everything else
            // gives "U".
            if (lokacija == 3) return knjiga == "I" ? "I" : (usluga ? "E" : "U");
            return pdv ? "R" : "N";
        }
    }
}
