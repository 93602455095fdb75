/*
 * Selects whether an import loads opening balances or the full history.
 */
namespace talriNix.Models;

public enum AccessGkImportMode
{
    OpeningBalance = 0,
    FullHistory = 1,
}
