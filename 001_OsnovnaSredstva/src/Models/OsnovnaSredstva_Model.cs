/*
 * Defines the enumerations and data class that describe one fixed asset: its depreciation method,
 * acquisition type and lifecycle status, plus purchase values, depreciation settings, location,
 * responsible person and account codes. The class holds only auto-properties with no logic, and
 * its initializers make a new instance proportional, active and bought.
 */
namespace OsnovnaSredstva.Models
{
    /// <summary>
    /// Members are numbered from 1, so the zero default of an unset enum value names no member; the
    /// other two enums follow the same rule.
    /// </summary>
    public enum MetodaAmortizacije
    {
        Proporcionalna = 1,  // jednake godišnje stope otpisa (% x nabavna vrijednost)
        Degresivna = 2,      // opadajuća metoda
        FunkcionalnaNorma = 3 // broj proizvedenih jedinica / ukupna norma × nabavna vrijednost
    }

    public enum NacinNabavke
    {
        Kupovina = 1,
        Izgradnja = 2,
        Poklon = 3,
        Unos = 4,
        Leasing = 5
    }


    public enum StatusSredstva
    {
        Aktivno = 1,
        Prodano = 2,
        Rashodovano = 3,
        Otpisano = 4
    }
   
}

namespace OsnovnaSredstva.Models
{
    /// <summary>Jedno osnovno sredstvo (red tabele OsnovnaSredstva) kako ga unosi OsnovnoSredstvoForm i sprema OsnovnaSredstvaDAL.</summary>
    public class OsnovnoSredstvo
    {
        public int ID { get; set; }
        public string InvBroj { get; set; }
        public string Naziv { get; set; }
        public string Opis { get; set; }
        public int GrupaID { get; set; }
        public int KategorijaID { get; set; }
        public DateTime DatumNabavke { get; set; }
        public DateTime DatumAktivacije { get; set; }
        public decimal NabavnaVrijednost { get; set; }
        public decimal IspravkaVrijednosti { get; set; }
        public decimal RevalorizacijskaRezerva { get; set; }
        public decimal StopaAmortizacije { get; set; }
        public int VijekTrajanja { get; set; }
        /// <summary>
        /// Without these initializers the three enum properties would start at 0, outside every
        /// defined member.
        /// </summary>
        public MetodaAmortizacije Metoda { get; set; } = MetodaAmortizacije.Proporcionalna;
        public StatusSredstva Status { get; set; } = StatusSredstva.Aktivno;
        public NacinNabavke NacinNabavke { get; set; } = NacinNabavke.Kupovina;
        public string Lokacija { get; set; }
        /// <summary>
        /// Nullable, so an asset can have no linked location identifier while Lokacija still holds
        /// a name.
        /// </summary>
        public int? LokacijaID { get; set; }
        public string OdgovornoLice { get; set; }
        public string Dobavljac { get; set; }
        public string BrojRacuna { get; set; }
        public string KontoNabavke { get; set; }
        public string KontoAmortizacije { get; set; }
        public string KontoIspravke { get; set; }
        public string Napomena { get; set; }
    }
}
