/*
 * Cash register operations: reports, cash deposit and withdrawal, duplicate, test.
 */
namespace talriNix.Services;

public enum FiscalCashOperation
{
    XReport = 0,
    ZReport = 1,
    PeriodicReport = 2,
    Deposit = 3,
    Withdrawal = 4,
    Duplicate = 5,
    Test = 6
}
