/*
 * Answers per-type questions about goods documents from fixed numeric type codes, and checks that
 * a transfer's source and destination store kinds and ids suit its type.
 */
using FinansWpf.Models;

namespace FinansWpf.Services;

public static class RobniDocumentRules
{
    public static Boolean IsDraftOnly(Int32 type) => type is 21 or 102 or 122 or 132;
    public static Boolean IsAverageCostReceipt(Int32 type) => type is >= 1 and <= 7;
    public static Boolean LockSourceCostAtPosting(Int32 type)
        => type is 51 or 52 or 54 or 55 or 56 or 101 or 103 or 110 or 111;
    public static Boolean IsSalesEntry(Int32 type) => type is 101 or 102 or 103;
    public static Boolean RequiresSeparateReceiptJournal(Int32 type) => type is 51 or 54;
    public static Boolean RequiresProductionLinkCheck(String site, Int32 type)
        => type is 5 or 7 || (site == "G" && type is 2 or 55);
    public static Boolean CanCalculatePriceFromMarkup(Int32 type) => type is 1 or 5 or 21 or 51 or 54;
    /// <summary>
    /// Types other than 56, 51 and 54 pass unchecked. For 54, moving between two M stores passes
    /// only when their ids differ.
    /// </summary>
    public static void ValidateTransferDestination(String source, Int32 sourceId, Int32 type, String destination, Int32 destinationId)
    {
        // TIP 56 vraća isti GP iz MP/VP u G skladište.
        if (type == 56)
        {
            if ((source is "M" or "V") && sourceId > 0 && destination == "G" && destinationId > 0) return;
            throw new InvalidOperationException("TIP 56 vraća isti GP u odabrano G skladište.");
        }
        if (type is not (51 or 54)) return;
        if (source is not ("M" or "V") || destination is not ("M" or "V")
            || sourceId <= 0 || destinationId <= 0)
            throw new InvalidOperationException("Za prenos odaberi postojeći MP/VP objekat.");
        if (type == 51 && source == destination)
            throw new InvalidOperationException("TIP 51 je prenos između MP i VP. Za isti tip objekta koristi TIP 54.");
        if (type == 54 && (source != destination || sourceId == destinationId))
            throw new InvalidOperationException("TIP 54 je prenos između različitih objekata istog tipa (MP–MP ili VP–VP).");
    }
    public static decimal GpReturnMargin(decimal cost, decimal sourceBook, decimal embeddedVat)
        => Math.Round(sourceBook - embeddedVat - cost, 2);
}
