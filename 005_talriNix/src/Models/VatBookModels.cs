/*
 * Models VAT book data. VatBookRow is one KIF or KUF entry that maps its amounts into book columns
 * by invoice type. Alongside it are lookup shapes for objects and invoice types, column totals,
 * ledger reconciliation results, the figures of a VAT return and a period control report. For each
 * row, UseLegacyKifPositions decides whether every Kif column takes a stored legacy position or a
 * value derived from TipFak.
 */
using System;
using System.Runtime.CompilerServices;

namespace talriNix.Models
{
    public sealed class VatBookRow : System.ComponentModel.INotifyPropertyChanged
    {
        public string Tip { get; set; } = "U";
        public string TipObj { get; set; } = "C";
        public int SifObj { get; set; }
        public int Dio { get; set; }
        public int Rbr { get; set; }
        public string Kontrola { get; set; } = "";
        public DateTime Datum { get; set; } = DateTime.Today;
        public string TipKom { get; set; } = "K";
        public int SifKom { get; set; }
        public string KomitentNaziv { get; set; } = "";
        public string KomitentPdv { get; set; } = "";
        public string KomitentJib { get; set; } = "";
        public int KomitentLokacija { get; set; } = -1;
        public int ObjekatLokacija { get; set; } = -1;
        public string KomitentAdresa { get; set; } = "";
        public bool KomitentRegistrovanPdv { get; set; }
        public string TipFak { get; set; } = "";
        public string TipFakOpis { get; set; } = "";
        public string BrFak { get; set; } = "";
        public DateTime DatFak { get; set; } = DateTime.Today;
        public decimal Osnovica { get; set; }
        public decimal Pdv { get; set; }
        public decimal IznosSaPdv { get; set; }
        public decimal PdvZaOdbiti { get; set; }
        public decimal PdvNeOdbiti { get; set; }
        public string Izvor { get; set; } = "";
        public bool PosebanPostupakVozila { get; set; }
        public int? BrNal { get; set; }
        public int Severity { get; set; }
        /// <summary>
        /// When true, every Kif column below returns its LegacyPoz value as stored and ignores
        /// TipFak; the Kuf columns never consult this flag.
        /// </summary>
        public bool UseLegacyKifPositions { get; set; }
        public decimal LegacyPoz6 { get; set; }
        public decimal LegacyPoz7 { get; set; }
        public decimal LegacyPoz8 { get; set; }
        public decimal LegacyPoz9 { get; set; }
        public decimal LegacyPoz10 { get; set; }
        public decimal LegacyPoz11 { get; set; }
        public decimal LegacyPoz12 { get; set; }
        public decimal LegacyPoz13 { get; set; }
        public decimal LegacyPoz14 { get; set; }
        public decimal KifIznosFakture => UseLegacyKifPositions ? LegacyPoz6 : ((TipFak == "G" || TipFak == "N" || TipFak == "R" || TipFak == "A") ? IznosSaPdv : 0m);
        public decimal KifInternaVanposlovna => UseLegacyKifPositions ? LegacyPoz7 : ((TipFak == "V") ? IznosSaPdv : 0m);
        public decimal KifInternaPoslovna => UseLegacyKifPositions ? LegacyPoz8 : ((TipFak == "P") ? IznosSaPdv : 0m);
        public decimal KifIzvoz => UseLegacyKifPositions ? LegacyPoz9 : ((TipFak == "I") ? IznosSaPdv : 0m);
        public decimal KifOslobodjeno => UseLegacyKifPositions ? LegacyPoz10 : ((TipFak == "O") ? IznosSaPdv : 0m);
        /// <summary>
        /// Base and VAT are split by registration: R goes to the registered pair, N and G go to the
        /// unregistered pair, and V adds only its VAT to the unregistered VAT, not its base.
        /// Example: TipFak N with Osnovica 100, Pdv 17 and IznosSaPdv 117 gives invoice 117,
        /// unregistered base 100, unregistered VAT 17 and KifObracunatiPdv 17.
        /// </summary>
        public decimal KifRegistrovanaOsnovica => UseLegacyKifPositions ? LegacyPoz11 : ((TipFak == "R") ? Osnovica : 0m);
        public decimal KifRegistrovaniPdv => UseLegacyKifPositions ? LegacyPoz12 : ((TipFak == "R") ? Pdv : 0m);
        public decimal KifNeregistrovanaOsnovica => UseLegacyKifPositions ? LegacyPoz13 : ((TipFak == "N" || TipFak == "G") ? Osnovica : 0m);
        public decimal KifNeregistrovaniPdv => UseLegacyKifPositions ? LegacyPoz14 : ((TipFak == "N" || TipFak == "V" || TipFak == "G") ? Pdv : 0m);
        public decimal KifOporezivaOsnovica => KifRegistrovanaOsnovica + KifNeregistrovanaOsnovica;
        public decimal KifObracunatiPdv => KifRegistrovaniPdv + KifNeregistrovaniPdv;
        /// <summary>
        /// On the Kuf side, P moves the gross into the flat-fee column and zeroes both normal
        /// columns, while KufUlazniPdv reports Pdv for every type including P.
        /// </summary>
        public decimal KufBezPdv => TipFak != "P" ? Osnovica : 0m;
        public decimal KufSaPdv => TipFak != "P" ? IznosSaPdv : 0m;
        public decimal KufPausalnaNaknada => TipFak == "P" ? IznosSaPdv : 0m;
        public decimal KufUlazniPdv => Pdv;
        private decimal ValueWithoutVat() => Osnovica != 0 ? Osnovica : IznosSaPdv - Pdv;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Called with no argument, it raises PropertyChanged under the calling member's name
        /// through CallerMemberName; nothing else in the class raises the event.
        /// </summary>
        public void Notify([CallerMemberName] string n = null) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }

    public sealed class VatBookObject
    {
        public string TipObj { get; set; } = "C";
        public int SifObj { get; set; }
        public string Naziv { get; set; } = "Centrala";
        /// <summary>
        /// With the defaults this reads "C/0 - Centrala".
        /// </summary>
        public string Display => $"{TipObj}/{SifObj} - {Naziv}";
    }

    public sealed class VatInvoiceType
    {
        public string TipFak { get; set; } = "";
        public string Opis { get; set; } = "";
        public string Skr { get; set; } = "";
        /// <summary>
        /// A blank Skr yields "TipFak - Opis"; otherwise the abbreviation is appended in
        /// parentheses.
        /// </summary>
        public string Display => string.IsNullOrWhiteSpace(Skr) ? TipFak + " - " + Opis : $"{TipFak} - {Opis} ({Skr})";
    }

    public sealed class VatBookTotals
    {
        public decimal Osnovica { get; set; }
        public decimal Pdv { get; set; }
        public decimal IznosSaPdv { get; set; }
        public decimal PdvZaOdbiti { get; set; }
        public decimal PdvNeOdbiti { get; set; }
        public decimal Pausalna { get; set; }
    }

    public sealed class VatControlResult
    {
        public decimal KifPdv { get; set; }
        public decimal GkIzlazniPdv { get; set; }
        public decimal KufOdbitniPdv { get; set; }
        public decimal GkUlazniPdv { get; set; }
        public int Errors { get; set; }
        public int Warnings { get; set; }
        /// <summary>
        /// Both differences subtract the ledger side from the book side: KifPdv 1700 against
        /// GkIzlazniPdv 1650 gives a DiffOut of 50.
        /// </summary>
        public decimal DiffOut => KifPdv - GkIzlazniPdv;
        public decimal DiffIn => KufOdbitniPdv - GkUlazniPdv;
    }

    public sealed class PdvReturnData
    {
        public string VrstaPrijave { get; set; } = "Redovna";
        public string IdBroj { get; set; } = "";
        public string Period { get; set; } = "";
        public string Naziv { get; set; } = "";
        public string Adresa { get; set; } = "";
        public string Mjesto { get; set; } = "";
        public decimal P11 { get; set; }
        public decimal P12 { get; set; }
        public decimal P13 { get; set; }
        public decimal P21 { get; set; }
        public decimal P22 { get; set; }
        public decimal P23 { get; set; }
        public decimal P41 { get; set; }
        public decimal P42 { get; set; }
        public decimal P43 { get; set; }
        public decimal P51 { get; set; }
        /// <summary>
        /// P61 sums P41 to P43, and P71 subtracts that sum from P51: P51 500 with 100, 50 and 30
        /// gives P61 180 and P71 320, and a larger P61 makes P71 negative.
        /// </summary>
        public decimal P61 => P41 + P42 + P43;
        public decimal P71 => P51 - P61;
        public bool P80Povrat { get; set; }
        public decimal P32FbiH { get; set; }
        public decimal P33Rs { get; set; }
        public decimal P34Brcko { get; set; }
    }

    public sealed class VatPeriodControlReport
    {
        public int Errors { get; set; }
        public int Warnings { get; set; }
        public int KifCount { get; set; }
        public int KufCount { get; set; }
        public int UioKifErrors { get; set; }
        public int UioKufErrors { get; set; }
        public int UnresolvedLocations { get; set; }
        public int DuplicateInvoices { get; set; }
        public decimal KifPdv { get; set; }
        public decimal GkOutPdv { get; set; }
        public decimal KufDeductiblePdv { get; set; }
        public decimal GkInPdv { get; set; }
        public decimal Pdv51 { get; set; }
        public decimal Pdv61 { get; set; }
        public decimal Pdv71 { get; set; }
        public System.Collections.Generic.List<string> Messages { get; set; } = new();
        /// <summary>
        /// Only errors block readiness; any number of warnings still leaves Ready true.
        /// </summary>
        public bool Ready => Errors == 0;
    }
}
