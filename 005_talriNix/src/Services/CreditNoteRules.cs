/*
 * Computes the signed amounts of a credit note and checks its header and lines. Evidence for a VAT
 * correction is kept as a prefixed line inside the header's note text.
 */
using talriNix.Models;

namespace talriNix.Services;

/// <summary>
/// KO uvijek znači smanjenje prodaje i kupčevog duga. Metoda ispravke prihoda
/// određuje da li se istovremeno smanjuje PDV, ne predznak stavke.
/// </summary>
public static class CreditNoteRules
{
    public const string EvidencePrefix = "Dokaz za korekciju PDV-a: ";

    /// <summary>
    /// Positive entries become negative here. VAT is 17/117 of the taxable part. Example: Iznos 117
    /// and Neop 17 with pdv give vat -round(100*17/117) = -14.53, gross -117 and revenue -102.47.
    /// Without pdv, vat is 0.
    /// </summary>
    public static (decimal Gross, decimal Revenue, decimal Vat) Amounts(FinancialDocumentLine line, bool pdv)
    {
        decimal gross = -Math.Round((decimal)line.Iznos, 2), vat = pdv ? -Math.Round(((decimal)line.Iznos - (decimal)line.Neop) * 17m / 117m, 2) : 0m;
        return (gross, gross - vat, vat);
    }

    public static string Evidence(string note)
    {
        // Only the first line carrying the prefix counts, matched case-sensitively. A missing line
        // gives an empty string.
        var line = (note ?? "").Split('\n').FirstOrDefault(x => x.StartsWith(EvidencePrefix, StringComparison.Ordinal));
        return line?[EvidencePrefix.Length..].Trim() ?? "";
    }

    public static string NoteBody(string note) =>
        string.Join("\n", (note ?? "").Split('\n').Where(x => !x.StartsWith(EvidencePrefix, StringComparison.Ordinal))).Trim();

    public static string ComposeNote(string note, string evidence)
    {
        if (string.IsNullOrWhiteSpace(evidence)) return NoteBody(note);
        // Line breaks become spaces so Evidence finds a single line, and NoteBody drops any older
        // evidence line.
        return EvidencePrefix + evidence.Replace('\r', ' ').Replace('\n', ' ').Trim() + "\n" + NoteBody(note);
    }

    public static void Validate(FinancialDocumentHeader h, IReadOnlyList<FinancialDocumentLine> lines, bool posting = false)
    {
        // Only type 102 is checked, and the first failed rule throws. The 500-character limit
        // includes the evidence line. Evidence is required only when posting with VAT.
        if (h.TypeId != 102) return;
        if (h.PartnerId <= 0) throw new InvalidOperationException("KO: odaberite kupca.");
        if (string.IsNullOrWhiteSpace(h.Reference)) throw new InvalidOperationException("KO: unesite broj originalnog računa.");
        if (h.ReferenceDate != default && h.ReferenceDate.Date > h.Date.Date) throw new InvalidOperationException("KO: datum originalnog računa mora biti najkasnije datum odobrenja.");
        if (string.IsNullOrWhiteSpace(h.Description)) throw new InvalidOperationException("KO: unesite razlog odobrenja u polje Opis.");
        if (lines.Count == 0 || lines.Any(x => !double.IsFinite(x.Iznos) || x.Iznos <= 0 || x.Neop < 0 || x.Neop > x.Iznos))
            throw new InvalidOperationException("KO: iznose odobrenja unesite pozitivno; program knjiži umanjenje. Neoporezivi dio mora biti između 0 i iznosa.");
        if (h.Note.Length > 500) throw new InvalidOperationException("KO: napomena i podatak o dokazu zajedno mogu imati najviše 500 znakova.");
        if (posting && h.Pdv && string.IsNullOrWhiteSpace(Evidence(h.Note))) throw new InvalidOperationException("KO sa PDV-om: prije knjiženja unesite broj i datum potvrde kupca o ispravci ulaznog PDV-a, odnosno odgovarajućeg dokaza za korekciju. Datum knjiženja mora odgovarati poreznom periodu korekcije.");
    }
}
