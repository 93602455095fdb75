/*
 * Describes a general-ledger journal assembled before posting, with its entries and its debit and
 * credit totals.
 */
namespace talriNix.Models;

/// <summary>Pregled GK naloga prije knjiženja.</summary>
public sealed class PostingPreview
{
    public int? JournalNumber { get; set; }
    public string JournalType { get; set; } = "";
    public string JournalDescription { get; set; } = "";
    public string VatBook { get; set; } = "";
    public List<PostingEntry> Entries { get; set; } = new();
    /// <summary>
    /// Both totals are summed from Entries on every read, so they follow added or edited entries.
    /// An empty list gives 0 on each side, and equal totals mean the journal balances.
    /// </summary>
    public decimal TotalDebit => Entries.Sum(x => x.Duguje);
    public decimal TotalCredit => Entries.Sum(x => x.Potrazuje);
}

/// <summary>Stavka GK naloga (dbo.GlavnaKnjiga).</summary>
public sealed class PostingEntry
{
    public int Rbr { get; set; }
    public string Konto { get; set; } = "";
    public string TipAnalitike { get; set; } = "-";
    public int Analitika { get; set; }
    public decimal Duguje { get; set; }
    public decimal Potrazuje { get; set; }
    public string BrojDok { get; set; } = "";
    public string Opis { get; set; } = "";
    public DateTime Datum { get; set; }
    public DateTime DocumentDate { get; set; }
    public DateTime Valuta { get; set; }
}
