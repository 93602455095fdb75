/*
 * Declares private nested records used only inside this service.
 */
namespace talriNix.Services;

public sealed partial class AccessMigrationService
{
    private sealed partial record PartnerDbValues;

    /// <summary>
    /// Positional record whose equality compares both integers.
    /// </summary>
    private sealed record MigrationTariffs(int T1, int TN);
}
