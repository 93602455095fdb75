/*
 * These classes carry a financial migration, first as an analysis and then as an import tally.
 * Partner candidates get a code, and legacy partner rows map onto that code. Journal previews hold
 * per-journal debit and credit totals, and the analysis derives its balanced, unbalanced and
 * missing-account counts from them. The import result only counts what was written or skipped.
 */
namespace talriNix.Models;

public sealed class AccessPartnerCandidate
{
    public string Name { get; set; } = "";
    public string Jib { get; set; } = "";
    public string PdvBroj { get; set; } = "";
    public string Address { get; set; } = "";
    public string City { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string ContactPerson { get; set; } = "";
    public string Giro { get; set; } = "";
    public string BuyerAccount { get; set; } = "";
    public string SupplierAccount { get; set; } = "";
    public string Sources { get; set; } = "";
    public string Status { get; set; } = "Novi";
    public int ProposedCode { get; set; }
    public int? ExistingCode { get; set; }
    /// <summary>
    /// An existing code takes precedence over the proposed one. For example, ExistingCode 12 with
    /// ProposedCode 40 gives 12, and a null ExistingCode gives 40.
    /// </summary>
    public int FinalCode => ExistingCode ?? ProposedCode;
}

public sealed class AccessLegacyPartnerMapRow
{
    public int KomitentCode { get; set; }
    public string LegacySource { get; set; } = "";
    public string LegacyRole { get; set; } = "";
    public string LegacyAccount { get; set; } = "";
    public string LegacyName { get; set; } = "";
    public string KomitentName { get; set; } = "";
}

public sealed class AccessGkJournalPreview
{
    public string LegacyJournalKey { get; set; } = "";
    public string LegacyJournalNo { get; set; } = "";
    public DateTime Date { get; set; }
    public string Description { get; set; } = "";
    public int Lines { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    /// <summary>
    /// The difference is rounded to two decimals, so sub-cent noise in the totals does not count
    /// against the balance check.
    /// </summary>
    public decimal Difference => Math.Round(Debit - Credit, 2);
    public int PartnerLines { get; set; }
    public int MissingAccounts { get; set; }
    /// <summary>
    /// Missing accounts outrank imbalance. A journal with Debit 100.00 and Credit 99.99 has a
    /// Difference of 0.01, which is within tolerance, so it is "OK" when no accounts are missing.
    /// With Credit 99.98 the Difference is 0.02, so it is "Nije u ravnoteži". Any MissingAccounts
    /// above 0 gives "Nedostaje konto" regardless of the balance.
    /// </summary>
    public string Status => Math.Abs(Difference) <= 0.01m && MissingAccounts == 0 ? "OK" : MissingAccounts > 0 ? "Nedostaje konto" : "Nije u ravnoteži";
}

public sealed class AccessFinancialMigrationAnalysis
{
    public List<AccessPartnerCandidate> Partners { get; set; } = [];
    public List<AccessLegacyPartnerMapRow> PartnerMap { get; set; } = [];
    public List<AccessGkJournalPreview> Journals { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
    public int BuyerRows { get; set; }
    public int SupplierRows { get; set; }
    public int KontniPlanRows { get; set; }
    public int GkHeaderRows { get; set; }
    public int GkRows { get; set; }
    /// <summary>
    /// These two counts look only at Difference and ignore MissingAccounts. A journal can therefore
    /// count as balanced here while its Status is not "OK". Together the two counts always equal
    /// Journals.Count.
    /// </summary>
    public int BalancedJournals => Journals.Count(x => Math.Abs(x.Difference) <= 0.01m);
    public int UnbalancedJournals => Journals.Count(x => Math.Abs(x.Difference) > 0.01m);
    /// <summary>
    /// This sums missing-account lines over all journals, not the number of journals that have any.
    /// </summary>
    public int MissingAccountLines => Journals.Sum(x => x.MissingAccounts);
}

public sealed class AccessFinancialImportResult
{
    public int PartnersInserted { get; set; }
    public int PartnersUpdated { get; set; }
    public int PartnerMapsWritten { get; set; }
    public int AccountsInserted { get; set; }
    public int AccountsUpdated { get; set; }
    public int JournalsInserted { get; set; }
    public int JournalLinesInserted { get; set; }
    public int Skipped { get; set; }
    public List<string> Warnings { get; set; } = [];
}
