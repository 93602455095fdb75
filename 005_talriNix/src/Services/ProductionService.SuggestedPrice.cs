/*
 * Reads a product's suggested sales price and loads transfer-document lines from SQL Server. Each
 * method opens its own connection. The price lookup first finds KPOpis rows whose SIFPROIZV equals
 * the product. Exactly one match reads that row's price, several give an all-zero price, and none
 * falls through to a recipe price read inside a transaction. Transfer lines come from GP_STAVKA,
 * or from POR_STAVKA joined to KPOpis when that returns nothing.
 */
using System.Data;
using System.Data.Common;
using System.Windows;
using Microsoft.Data.SqlClient;
using talriNix.Models;

namespace talriNix.Services;

public sealed partial class ProductionService
{
    public async Task<GpSalesPrice> GetGpProductSuggestedPriceAsync(int roba)
    {
        await using var conn = CreateConnection();
        await conn.OpenAsync();
        await EnsureGpPriceSchemaAsync(conn);

        // Collect duplicates first, then release the reader.
        await using (var cmd = new SqlCommand(
            "SELECT SIFROB FROM KPOpis WHERE SIFPROIZV=@r", conn))
        {
            cmd.Parameters.AddWithValue("@r", roba);
            await using var rdr = await cmd.ExecuteReaderAsync();
            var rows = new List<int>();
            while (await rdr.ReadAsync())
                rows.Add(Convert.ToInt32(rdr[0]));
            // Closing here, before the early returns, frees the connection for the follow-up
            // command in ReadGpPriceAsync; the enclosing using would close it too late.
            await rdr.DisposeAsync();

            if (rows.Count == 1)
                return await ReadGpPriceAsync(conn, null, rows[0]);
            // Two or more matches return all zeros instead of picking one row.
            if (rows.Count > 1)
                return new GpSalesPrice(0, 0m, 0m, 0m);
        }

        // Recipe lookup in transaction
        GpSalesPrice result;
        await using (var tx = (SqlTransaction)await conn.BeginTransactionAsync())
        {
            // The transaction commits only after the read completes; an exception disposes it
            // uncommitted.
            result = await ReadRecipePriceAsync(conn, tx, 0, roba);
            await tx.CommitAsync();
        }

        return result;
    }

    public async Task<List<GpTransferLine>> LoadTransferLinesAsync(
        string tip, int sifObj, int brDok, int tipDok)
    {
        await using var conn = CreateConnection();
        var lines = new List<GpTransferLine>();

        await conn.OpenAsync();

        // Try GP_STAVKA first
        await using (var cmd = new SqlCommand(
            $"SELECT RBz, RobaID, Naziv, Veza, Kolicina " +
            $"FROM GP_STAVKA WHERE SifraObjekta=@o AND BrDok=@b AND TipDok=@t AND BrDok>0 " +
            $"ORDER BY RbrAkc, RBz", conn))
        {
            cmd.Parameters.AddWithValue("@o", sifObj);
            cmd.Parameters.AddWithValue("@b", brDok);
            cmd.Parameters.AddWithValue("@t", tipDok);
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
                lines.Add(new GpTransferLine(
                    Convert.ToInt32(rdr[0]), Convert.ToInt32(rdr[1]),
                    rdr.IsDBNull(2) ? "" : (string)rdr[2],
                    rdr.IsDBNull(3) ? null : Convert.ToInt32(rdr[3]),
                    rdr.IsDBNull(4) ? 0m : Convert.ToDecimal(rdr[4])));
            // Only a non-empty result returns here, so the fallback below appends to an empty
            // list.
            if (lines.Count > 0) return lines;
        }

        // Fallback: join POR_STAVKA with KPOpis
        int porId = brDok;
        // A non-positive brDok is treated as a BRNAL to resolve. For example, brDok 0 looks up
        // BRNAL=0, and finding no row returns the empty list.
        if (porId <= 0)
        {
            await using var porCmd = new SqlCommand(
                "SELECT POR_ID FROM PROD_PORUDZBINE WHERE BRNAL=@n", conn);
            porCmd.Parameters.AddWithValue("@n", brDok);
            await using var porRdr = await porCmd.ExecuteReaderAsync();
            if (!await porRdr.ReadAsync())
                return lines;
            porId = Convert.ToInt32(porRdr[0]);
        }

        // The LEFT JOIN keeps items with no KPOpis row, giving them a null Veza. An item matching
        // several KPOpis rows appears once per match.
        await using (var cmd = new SqlCommand(
            "SELECT s.REDNI, s.SIFROB, s.NAZIV, r.SIFPROIZV, s.KOLICINA " +
            "FROM POR_STAVKA s LEFT JOIN KPOpis r ON r.SIFROB=s.SIFROB " +
            "WHERE s.POR_ID=@p ORDER BY s.REDNI", conn))
        {
            cmd.Parameters.AddWithValue("@p", porId);
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
                lines.Add(new GpTransferLine(
                    Convert.ToInt32(rdr[0]), Convert.ToInt32(rdr[1]),
                    rdr.IsDBNull(2) ? "" : (string)rdr[2],
                    rdr.IsDBNull(3) ? null : Convert.ToInt32(rdr[3]),
                    rdr.IsDBNull(4) ? 0m : Convert.ToDecimal(rdr[4])));
        }

        return lines;
    }
}
