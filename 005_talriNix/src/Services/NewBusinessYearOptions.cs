/*
 * Bundles five boolean switches that can be set after construction, with no logic of its own.
 */
using talriNix.Data;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

public sealed class NewBusinessYearOptions
{
    /// <summary>
    /// Starts false, unlike the four switches below, which start true.
    /// </summary>
    public bool ChangeChartOfAccounts { get; set; }
    public bool CopyMasters { get; set; } = true;
    public bool OpeningStock { get; set; } = true;
    public bool OpeningMaterial { get; set; } = true;
    public bool OpeningFinance { get; set; } = true;
}
