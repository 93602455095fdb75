/*
 * Holds a goods document header with default type, object, dates and VAT flag, plus its line
 * items. The total is recomputed from the items on every read, and no change notification is
 * raised for it.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;

namespace FinansWpf.Models;

public sealed class RobniDokument
{
    public string TipObj { get; set; } = "V";
    public int SifObj { get; set; } = 1;
    public int TipDok { get; set; } = 1;
    public int BrDok { get; set; }
    public DateTime Datum { get; set; } = DateTime.Today;
    public string TipKom { get; set; } = "D";
    public int KomitId { get; set; }
    public int VoziloId { get; set; }
    public PolovnoVozilo? PolovnoVozilo { get; set; }
    public string BrDop { get; set; } = "";
    public string BrFak { get; set; } = "";
    public DateTime FakDat { get; set; } = DateTime.Today;
    public DateTime DopDat { get; set; } = DateTime.Today;
    public string Opis { get; set; } = "";
    public int UplataId { get; set; } = 1;
    public bool Placeno { get; set; }
    public int RokPl { get; set; }
    public string Napomena { get; set; } = "";
    public int FiskRacun { get; set; }
    public long SifRabat { get; set; }
    public bool Pdv { get; set; } = true;
    public bool Knjizeno { get; set; }
    public int AutomatskiPrijemBrDok { get; set; }

    /// <summary>
    /// Getter-only, so items are added and removed in place and the collection's own change events
    /// reach bindings.
    /// </summary>
    public ObservableCollection<RobnaStavka> Stavke { get; } = new();
    /// <summary>
    /// Sums the rounded invoice values, so lines of 10.00 and 5.55 give 15.55. An empty list gives
    /// 0.
    /// </summary>
    public double Ukupno => Stavke.Sum(x => x.FakturnaVrijednost);
}
