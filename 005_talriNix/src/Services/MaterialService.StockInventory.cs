/*
 * Writes a stock-count document for one warehouse as a header row in MatPopisDok plus one row in
 * MatPopisDokKartica per supplied line, all inside a single serializable transaction. It first
 * checks that both tables exist and quietly returns if either is missing. The next document number
 * is read under update and hold locks, so concurrent saves for the same TIPMAG, MAGID and TIPDOK 0
 * cannot take the same number. Any failure rolls back the whole document and rethrows.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Threading.Tasks;
using talriNix.Models;

namespace talriNix.Services
{
    public sealed partial class MaterialService
    {
        /// <summary>
        /// An empty lines list still commits a header with no lines; a null list throws inside the
        /// try, so the header insert is rolled back.
        /// </summary>
        public async Task CreateStockInventoryDocumentAsync(
            string tipMag,
            int magId,
            DateTime date,
            List<MaterialInventoryLine> lines)
        {
            int brdok;

            await using (var con = CreateConnection())
            {
                await con.OpenAsync();
                await using (var chk = new SqlCommand(
                    "SELECT COUNT(*) FROM sys.tables WHERE name IN('MatPopisDok','MatPopisDokKartica')",
                    con))
                {
                    // Fewer than two matching names means at least one table is absent, and the
                    // method returns without writing anything or raising an error.
                    if (Convert.ToInt32(await chk.ExecuteScalarAsync()) < 2)
                    {
                        return;
                    }
                }

                // Serializable isolation keeps the MAX range locked until commit, so the number
                // read below stays free until this header is inserted.
                await using var tx = (SqlTransaction)await con.BeginTransactionAsync(IsolationLevel.Serializable);
                try
                {
                    // Example: if this warehouse already has BRDOK 1 to 7, the query returns 8;
                    // with no rows, ISNULL yields 0 and the result is 1.
                    await using (var cmd = new SqlCommand(
                        "SELECT ISNULL(MAX(BRDOK),0)+1 FROM MatPopisDok WITH(UPDLOCK,HOLDLOCK) WHERE TIPMAG=@t AND MAGID=@m AND TIPDOK=@d",
                        con,
                        tx))
                    {
                        cmd.Parameters.AddWithValue("@t", tipMag);
                        cmd.Parameters.AddWithValue("@m", magId);
                        cmd.Parameters.AddWithValue("@d", 0);
                        brdok = Convert.ToInt32(await cmd.ExecuteScalarAsync());
                    }

                    await using (var cmd = new SqlCommand(
                        "INSERT MatPopisDok(TIPMAG,MAGID,TIPDOK,BRDOK,DATUM,OPIS,POZNABR,POZDATUM,KNJIZENO,NAPOMENA) " +
                        "VALUES(@t,@m,@d,@b,@dt,@o,'',@dt,1,@n)",
                        con,
                        tx))
                    {
                        cmd.Parameters.AddWithValue("@t", tipMag);
                        cmd.Parameters.AddWithValue("@m", magId);
                        cmd.Parameters.AddWithValue("@d", 0);
                        cmd.Parameters.AddWithValue("@b", brdok);
                        // Only the date part is stored, and the same value fills both DATUM and
                        // POZDATUM.
                        cmd.Parameters.AddWithValue("@dt", date.Date);
                        cmd.Parameters.AddWithValue("@o", "Popis materijala");
                        cmd.Parameters.AddWithValue("@n", "talriNix popis; razlike knjižene kroz tip 3/53");
                        await cmd.ExecuteNonQueryAsync();
                    }

                    int r = 0;
                    foreach (MaterialInventoryLine n in lines)
                    {
                        await using var cmd = new SqlCommand(
                            "INSERT MatPopisDokKartica(TIPMAG,MAGID,TIPDOK,BRDOK,RBR,TIPMAT,MATID,KOLICINA,CIJENA) " +
                            "VALUES(@t,@m,@d,@b,@r,'M',@id,@q,@c)",
                            con,
                            tx);
                        cmd.Parameters.AddWithValue("@t", tipMag);
                        cmd.Parameters.AddWithValue("@m", magId);
                        cmd.Parameters.AddWithValue("@d", 0);
                        cmd.Parameters.AddWithValue("@b", brdok);
                        // The pre-increment gives the first line RBR 1, then 2, and so on in list
                        // order.
                        cmd.Parameters.AddWithValue("@r", ++r);
                        cmd.Parameters.AddWithValue("@id", n.MatId);
                        cmd.Parameters.AddWithValue("@q", n.Popisano);
                        cmd.Parameters.AddWithValue("@c", n.Cijena);
                        await cmd.ExecuteNonQueryAsync();
                    }

                    await tx.CommitAsync();
                }
                catch
                {
                    // Rolling back removes the header and any lines already inserted, and the bare
                    // throw keeps the original exception and stack trace.
                    await tx.RollbackAsync();
                    throw;
                }
            }
        }
    }
}
