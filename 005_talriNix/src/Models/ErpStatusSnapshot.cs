/*
 * Holds the per-area counts of unposted documents and of production posting issues that the main
 * window displays.
 */
namespace talriNix.Models;

/// <summary>Brojači neproknjiženih dokumenata za glavni prozor.</summary>
public sealed class ErpStatusSnapshot
{
    public int FinancialUnposted { get; set; }
    public int CashUnposted { get; set; }
    public int RobnoUnposted { get; set; }
    public int MaterialUnposted { get; set; }
    public int ProductionPostingIssues { get; set; }
}
