/*
 * Checks a calculation's costs against the customs declaration (JCI) base and acts on the
 * difference. Razlika compares the summed JCI base with goods plus manual and in-NC costs.
 * ZabiljeziProcjenu records that difference in the JCI note without touching NC. Napravi turns a
 * positive difference into a new in-NC cost invoice. Typically Razlika runs first and its result
 * feeds one of the other two.
 */
using FinansWpf.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FinansWpf.Services
{
    public static class JciUskladjenje
    {
        /// <summary>
        /// Throws unless at least one JCI entry exists, or when the manual remainder is negative
        /// beyond a 0.01 tolerance.
        /// </summary>
        public static double Razlika(double roba, double rucni, IEnumerable<KalkulacijaTrosak> troskovi)
        {
            var lista = troskovi.ToList();
            if (!lista.Any(x => x.DokumentVrsta == "JCI")) throw new InvalidOperationException("Prvo unesi JCI i njenu osnovicu.");
            if (rucni < -0.01) throw new InvalidOperationException("Postoji negativan ručni/raniji ostatak. Prvo provjeri troškove i preračunaj NC iz liste.");
            var jci = lista.Where(x => x.DokumentVrsta == "JCI").Sum(x => x.JciOsnovica);
            // Example: roba 1000, rucni 0, in-NC costs 150 and JCI base 1200 give NC 1150 and a
            // result of 50.00.
            var nc = roba + rucni + lista.Where(x => x.UlaziUNc).Sum(x => x.Iznos);
            return Math.Round(jci - nc, 2);
        }
        /// <summary>
        /// Fails for a non-JCI entry, or when the rebuilt note would exceed 250 characters; the
        /// entry is left unchanged in both cases.
        /// </summary>
        public static void ZabiljeziProcjenu(KalkulacijaTrosak jci, double razlika)
        {
            if (jci.DokumentVrsta != "JCI") throw new InvalidOperationException("Odaberi JCI dokument.");
            var tekst = jci.Napomena ?? "";
            const string oznaka = "[CARINSKA PROCJENA:";
            var pocetak = tekst.IndexOf(oznaka, StringComparison.Ordinal);
            if (pocetak >= 0)
            {
                // Cuts from the marker to its first closing bracket, so repeated calls replace the
                // earlier note rather than stacking. Without a closing bracket the old text is
                // kept.
                var kraj = tekst.IndexOf(']', pocetak);
                if (kraj >= 0) tekst = tekst.Remove(pocetak, kraj - pocetak + 1).Trim();
            }
            var novi = (tekst + " " + oznaka + $" razlika JCI-NC {razlika:N2} KM; bez promjene NC i obaveza]").Trim();
            if (novi.Length > 250) throw new InvalidOperationException("Skrati napomenu JCI prije dodavanja bilješke o carinskoj procjeni (najviše 250 znakova).");
            jci.Napomena = novi;
        }
        /// <summary>
        /// Rejects differences that would round to 0.00 and a supplier code of zero or less. The
        /// cost goes into both NC and JCI coverage, carries no VAT, and its document number is
        /// prefixed from the JCI number.
        /// </summary>
        public static KalkulacijaTrosak Napravi(double razlika, string tipKom, int sifKom, string konto, string jciBroj, DateTime datum, string raspodjela)
        {
            if (razlika <= 0.005) throw new InvalidOperationException("Nema pozitivne razlike za dodavanje troška.");
            if (sifKom <= 0) throw new InvalidOperationException("Odaberi stvarnog dobavljača/špeditera za obavezu troška.");
            return new KalkulacijaTrosak
            {
                Vrsta = "Ostali troškovi", Iznos = Math.Round(razlika, 2), DokumentVrsta = "FAKTURA", TipKom = tipKom,
                SifKom = sifKom, KontoTroska = konto, UkljucenUJci = true, UlaziUNc = true, PosebanKuf = false,
                Pdv = 0, PdvOdbitakProc = 100, DatumDokumenta = datum, BrojDokumenta = "USK-JCI-" + jciBroj,
                Raspodjela = raspodjela, Napomena = "Potvrđen stvarni trošak — usklađenje prema JCI " + jciBroj
            };
        }
    }
}
