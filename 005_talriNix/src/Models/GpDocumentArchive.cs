/*
 * Shapes for the GP document archive: a row carrying stored header totals plus derived type and
 * fiscal labels, and a transfer line whose value comes from quantity and unit cost.
 */
using System;

namespace talriNix.Models
{
    public sealed class GpDocumentArchiveRow
    {
        public bool? Ulaz { get; set; }
        public int BrDok { get; set; }
        public int TipDok { get; set; }
        public DateTime Datum { get; set; }
        /// <summary>
        /// Adds the prefix "STORNO " when Napomena starts with STORNO in any letter case; type 101
        /// reads as Faktura GP and every other type as Prenos GP, so a note "storno x" on type 101
        /// gives "STORNO Faktura GP".
        /// </summary>
        public string TipNaziv => (Napomena.StartsWith("STORNO", StringComparison.OrdinalIgnoreCase) ? "STORNO " : "") + (TipDok == 101 ? "Faktura GP" : "Prenos GP");
        public int PartnerId { get; set; }
        public string Partner { get; set; } = "";
        public string Destination { get; set; } = "";
        public decimal Osnovica { get; set; }
        public decimal Pdv { get; set; }
        public decimal Ukupno { get; set; }
        public decimal NabavnaVrijednost { get; set; }
        public string FiskalniBroj { get; set; } = "";
        public string Napomena { get; set; } = "";
        public bool Knjizeno { get; set; }
        public int? BrNalGk { get; set; }
        public bool U_Kif { get; set; }
        /// <summary>
        /// DA when a fiscal number is present, NIJE when it is null, empty or whitespace.
        /// </summary>
        public string FiskalStatus => !string.IsNullOrWhiteSpace(FiskalniBroj) ? "DA" : "NIJE";
    }

    public sealed class GpTransferLine
    {
        public GpTransferLine() { }
        /// <summary>Stavka prenosa GP; veza je Robe artikal povezan sa GP (kad postoji).</summary>
        public GpTransferLine(int rbr, int sifRob, string naziv, int? veza, decimal kolicina)
        { Rbr = rbr; SifRob = veza ?? sifRob; Naziv = naziv; Kolicina = kolicina; }
        public int Rbr { get; set; }
        /// <summary>
        /// The four-argument constructor stores veza here when one is given, so veza 500 with
        /// sifRob 12 leaves SifRob 500; only a null veza keeps sifRob.
        /// </summary>
        public int SifRob { get; set; }
        public string Naziv { get; set; } = "";
        public string Jmj { get; set; } = "KOM";
        public decimal Kolicina { get; set; }
        public decimal Nc { get; set; }
        /// <summary>
        /// Math.Round uses its default to-even rule here, so 3 × 1.235 = 3.705 gives 3.70, not
        /// 3.71.
        /// </summary>
        public decimal Vrijednost => Math.Round(Kolicina * Nc, 2);
    }
}
