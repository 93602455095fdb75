/*
 * Chooses an invoice type code for a goods document by trying sources in a fixed order and
 * returning the first code that TipFakturePostoji confirms for the given tip. Special document
 * types come first, then candidate lists, then the mapping table keyed by object and document
 * type, then fixed fallbacks. The last resort is the lowest stored code. Every query runs on the
 * caller's connection and transaction.
 */
using FinansWpf.Models;
using Microsoft.Data.SqlClient;
using System;
using System.Threading.Tasks;

namespace FinansWpf.Services
{
    public sealed partial class AutomatskoKnjizenjeService
    {
        private static async Task<string> DajTipFaktureAsync(SqlConnection cn, SqlTransaction tr, string tip, RobniDokument d, bool? preferPdv = null, int lokacija = 0)
        {
            // For tip U, document types 1 and 21 return the partner-based entry type directly,
            // with no existence check in this method.
            if (tip == "U" && (d.TipDok == 1 || d.TipDok == 21))
                return await TipUlazaKomitentaAsync(cn, tr, d.TipKom, d.KomitId, false, false);

            if (tip == "I" && (d.TipDok == 101 || d.TipDok == 103))
            {
                // A null preferPdv counts as false, and a missing code throws here instead of
                // falling through to later sources.
                var vrsta = KomitentPoreznaVrsta.Odaberi("I", lokacija, preferPdv.GetValueOrDefault(), false, false);
                if (!await TipFakturePostoji(cn, tr, tip, vrsta))
                    throw new InvalidOperationException("U šifrarniku KIF tipova nedostaje vrsta " + vrsta + ".");
                return vrsta;
            }

            if (tip == "I")
            {
                var kandidati = lokacija == 3
                    ? new[] { "I", "R", "N", "O" }
                    : preferPdv.GetValueOrDefault()
                        ? new[] { "R", "N", "G", "O" }
                        : new[] { "N", "R", "G", "O" };
                foreach (var k in kandidati)
                {
                    if (await TipFakturePostoji(cn, tr, tip, k))
                        return k;
                }
            }

            await using (var cmd = new SqlCommand("SELECT TOP 1 RTRIM(TIPKUFKIF) FROM dbo.KufKifTipUlaznogDokumenta\r\nWHERE TIP=@tip AND TIPOBJ=@o AND TIPULAZ=@td ORDER BY TIPKUFKIF", cn, tr))
            {
                cmd.Parameters.AddWithValue("@tip", tip);
                cmd.Parameters.AddWithValue("@o", d.TipObj);
                cmd.Parameters.AddWithValue("@td", d.TipDok);
                var o = await cmd.ExecuteScalarAsync();
                if (o != null && o != DBNull.Value)
                {
                    var mapirani = o.ToString()!.Trim();
                    // The mapped code is used only if it exists; otherwise the search continues.
                    if (await TipFakturePostoji(cn, tr, tip, mapirani))
                        return mapirani;
                }
            }

            if (tip != "I")
            {
                foreach (var k in new[] { "N", "R", "O" })
                {
                    if (await TipFakturePostoji(cn, tr, tip, k))
                        return k;
                }
            }

            // If all else fails, the alphabetically first code for this tip is used, and an empty
            // table throws.
            await using (var cmd = new SqlCommand("SELECT TOP 1 RTRIM(TIPFAK) FROM dbo.KufKifTipFakture WHERE TIP=@t ORDER BY TIPFAK", cn, tr))
            {
                cmd.Parameters.AddWithValue("@t", tip);
                var o = await cmd.ExecuteScalarAsync();
                if (o == null || o == DBNull.Value)
                    throw new InvalidOperationException("Nema šifriranih tipova faktura za " + (tip == "U" ? "KUF" : "KIF") + ".");
                return o.ToString()!.Trim();
            }
        }
    }
}
