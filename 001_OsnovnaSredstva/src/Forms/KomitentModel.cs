/*
 * Holds one business partner's details as plain strings plus a VAT-system flag. It is built either
 * from the values a selection dialog exposes or from a database row looked up by code. Both
 * factories return an object in every case, and on a blank code, a missing row or any exception
 * that object is empty, so callers check Popunjen rather than testing for null or catching errors.
 */
using System;
using OsnovnaSredstva.Database;
namespace OsnovnaSredstva.Forms
{
    public class KomitentModel
    {
        /// <summary>
        /// Every string property starts empty rather than null, so consumers can read or
        /// concatenate them without null checks.
        /// </summary>
        public string Sifra { get; set; } = "";
        public string Naziv { get; set; } = "";
        public string PDVBroj { get; set; } = "";
        public string Adresa { get; set; } = "";
        public string Posta { get; set; } = "";
        public string Telefon { get; set; } = "";
        public string ZiroRacun1 { get; set; } = "";
        public string ZiroRacun2 { get; set; } = "";
        public string KontoKupca { get; set; } = "";
        public string IDBroj { get; set; } = "";
        public string KontoDob { get; set; } = "";
        public bool UPDVSistemu { get; set; }

        /// <summary>
        /// True only when Naziv is non-empty, so the empty fallback objects and a row whose name
        /// column is blank both count as not filled.
        /// </summary>
        public bool Popunjen => !string.IsNullOrEmpty(Naziv);

        /// <summary>
        /// Copies the dialog's twelve selected values one to one and does not check whether a
        /// choice was made, so Popunjen reflects whatever name the dialog exposes.
        /// </summary>
        public static KomitentModel IzFormeOdabira(OdaberiDobavljacaForm f)
        {
            return new KomitentModel
            {
                Sifra = f.OdabranaSifra, Naziv = f.OdabranNaziv,
                PDVBroj = f.OdabranPDVBroj, Adresa = f.OdabranAdresa,
                Posta = f.OdabranPosta, Telefon = f.OdabranTelefon,
                ZiroRacun1 = f.OdabranZiroRacun1, ZiroRacun2 = f.OdabranZiroRacun2,
                KontoKupca = f.OdabranKontoKupca, IDBroj = f.OdabranIDBroj,
                KontoDob = f.OdabranKontoDob, UPDVSistemu = f.OdabranUPDV
            };
        }

        public static KomitentModel IzBaze(string sifra)
        {
            // A blank or whitespace-only code skips the database lookup entirely.
            if (string.IsNullOrWhiteSpace(sifra)) return new KomitentModel();
            // Any failure while creating the data access object, looking up the row or converting
            // its values is swallowed and yields an empty model, the same result as an unknown
            // code.
            try
            {
                var dal = new KomitentiDAL();
                var row = dal.DobaviDobavljacaPoSifri(sifra);
                if (row == null) return new KomitentModel();
                // Each text column is trimmed, and a null value becomes an empty string. The
                // column KontoDobavljaca feeds KontoDob. UPDVSistemu is true only when its column
                // converts to the integer 1, so 0, 2 or a null value all give false.
                return new KomitentModel
                {
                    Sifra      = sifra,
                    Naziv      = row["Naziv"]?.ToString()?.Trim() ?? "",
                    PDVBroj    = row["PDVBroj"]?.ToString()?.Trim() ?? "",
                    Adresa     = row["Adresa"]?.ToString()?.Trim() ?? "",
                    Posta      = row["Posta"]?.ToString()?.Trim() ?? "",
                    Telefon    = row["Telefon"]?.ToString()?.Trim() ?? "",
                    ZiroRacun1 = row["ZiroRacun1"]?.ToString()?.Trim() ?? "",
                    ZiroRacun2 = row["ZiroRacun2"]?.ToString()?.Trim() ?? "",
                    KontoKupca = row["KontoKupca"]?.ToString()?.Trim() ?? "",
                    IDBroj     = row["IDBroj"]?.ToString()?.Trim() ?? "",
                    KontoDob   = row["KontoDobavljaca"]?.ToString()?.Trim() ?? "",
                    UPDVSistemu = Convert.ToInt32(row["UPDVSistemu"] ?? 0) == 1
                };
            }
            catch { return new KomitentModel(); }
        }

    }
}
