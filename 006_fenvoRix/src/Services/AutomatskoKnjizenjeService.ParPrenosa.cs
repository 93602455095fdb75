/*
 * Finds, inside the caller's transaction, the issue and receipt documents that make up one stock
 * transfer between objects. The issue (type 51 or 54) is joined to the counterpart object's
 * receipt (type 2 or 6), whose BRDOP encodes the issue's key, and either side can be the starting
 * document.
 */
using FinansWpf.Models;
using Microsoft.Data.SqlClient;

namespace FinansWpf.Services;

public sealed partial class AutomatskoKnjizenjeService
{
    public async Task<(RobniDokument Izlaz, RobniDokument Prijem)?> NadjiParPrenosaAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d)
    {
        bool izlaz = RobniDocumentRules.RequiresSeparateReceiptJournal(d.TipDok);
        if (d.TipObj is not ("M" or "V") || (!izlaz && d.TipDok is not (2 or 6))) return null;
        string suffix = izlaz ? "I" : "P";
        // Example: issue M/5 of type 51 with number 120 pairs with a type-2 receipt whose BRDOP is
        // "M5/51-120".
        string pomocni =
            "\nSELECT I.TIPOBJ,I.SIFOBJ,I.TIPDOK,I.BRDOK,I.DATUM,I.TIPKOM,I.KOMITID,I.KNJIZENO,\n" +
            "       P.TIPOBJ,P.SIFOBJ,P.TIPDOK,P.BRDOK,P.DATUM,P.TIPKOM,P.KOMITID,P.KNJIZENO\n" +
            "FROM dbo.RobaDokument I\n" +
            "JOIN dbo.RobaDokument P ON P.TIPOBJ=I.TIPKOM AND P.SIFOBJ=I.KOMITID\n" +
            "    AND P.TIPDOK=CASE I.TIPDOK WHEN 51 THEN 2 ELSE 6 END\n" +
            "    AND P.TIPKOM=I.TIPOBJ AND P.KOMITID=I.SIFOBJ\n" +
            "    AND P.BRDOP=RTRIM(I.TIPOBJ)+CONVERT(varchar(12),I.SIFOBJ)+'/'+CONVERT(varchar(5),I.TIPDOK)+'-'+CONVERT(varchar(12),I.BRDOK)\n" +
            "WHERE I.TIPDOK IN (51,54) AND ";
        await using var q = new SqlCommand(
            pomocni +
            $"{suffix}.TIPOBJ=@o AND {suffix}.SIFOBJ=@s AND {suffix}.TIPDOK=@t AND {suffix}.BRDOK=@b",
            cn, tr);
        PDoc(q, d);
        await using (var r = await q.ExecuteReaderAsync())
        {
            if (await r.ReadAsync())
            {
                // Columns 0–7 describe the issue and 8–15 the receipt.
                var izl = ProcitajStranuPrenosa(r, 0); var prij = ProcitajStranuPrenosa(r, 8);
                // A second row means the link is ambiguous.
                if (await r.ReadAsync() || !izl.Knjizeno || !prij.Knjizeno) throw new InvalidOperationException("Prenos mora imati tačno jedan robno knjižen izlaz i prijem.");
                return (izl, prij);
            }
        }
        if (!izlaz)
        {
            await using var c = new SqlCommand(
                "\nSELECT COUNT(*) FROM dbo.RobaDokument WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b\n" +
                "    AND OPIS LIKE 'AUTOMATSKI PRIJEM PRENOSA %'", cn, tr);
            PDoc(c, d);
            // A receipt not marked as an automatic transfer receipt is an ordinary one, so no pair
            // is expected.
            if (Convert.ToInt32(await c.ExecuteScalarAsync()) == 0) return null;
        }
        throw new InvalidOperationException("Povezani izlaz ili prijem prenosa nije pronađen. Provjeri vezu robnih dokumenata.");
    }
}
