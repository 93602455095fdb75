/*
 * Rebuilds the opening-balance goods document for one object from its current stock quantities.
 * All of it runs inside the caller's connection and transaction. The document header in
 * RobaDokument is found by its generated description, or created under the next free document
 * number. Its lines in RobaKartica are then deleted and inserted again from RobaKolicina, so
 * running it again replaces the lines instead of adding to them. ScalarAsync runs a parameterized
 * query and returns its single value as an int.
 */
using talriNix.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using System.Data.Common;

namespace talriNix.Services;

public sealed partial class AccessMigrationService
{
    private static async Task RebuildRobaOpeningAsync(SqlConnection cn, SqlTransaction tx, char tipObj, int objId)
    {
        var lengths = await LoadTextColumnLengthsAsync(cn, tx, "dbo.RobaDokument");
        string cpop = Cut($"POČETNO STANJE - ACCESS {tipObj}/{objId}", ColumnMax(lengths, "OPIS", 80));
        string brdop = Cut($"PS ACCESS {tipObj}/{objId}", ColumnMax(lengths, "BRDOP", 20));
        string brfak = Cut($"PS ACCESS {tipObj}/{objId}", ColumnMax(lengths, "BRFAK", 40));
        int brdok;
        // The header is matched by the exact OPIS text built above, so changing that text means a
        // rerun creates a new document instead of reusing the old one. If several match, the
        // lowest BRDOK wins.
        await using (var find = new SqlCommand("SELECT TOP 1 BRDOK FROM dbo.RobaDokument WHERE TIPOBJ=@t AND SIFOBJ=@i AND TIPDOK=0 AND OPIS=@o ORDER BY BRDOK", cn, tx))
        {
            find.Parameters.AddWithValue("@t", tipObj.ToString()); find.Parameters.AddWithValue("@i", objId); find.Parameters.AddWithValue("@o", cpop);
            object? f = await find.ExecuteScalarAsync();
            // A result of 0 means no header exists yet and one must be created below.
            brdok = f is null || f is DBNull ? 0 : Convert.ToInt32(f);
        }
        if (brdok == 0)
        {
            // Numbers go up per object, so existing numbers 3 and 7 give 8, and no documents gives
            // 1.
            await using (var next = new SqlCommand("SELECT ISNULL(MAX(BRDOK),0)+1 FROM dbo.RobaDokument WHERE TIPOBJ=@t AND SIFOBJ=@i AND TIPDOK=0", cn, tx))
            {
                next.Parameters.AddWithValue("@t", tipObj.ToString()); next.Parameters.AddWithValue("@i", objId);
                brdok = Convert.ToInt32(await next.ExecuteScalarAsync());
                if (brdok <= 0) brdok = 1;
                // The header names the object itself as its party and uses vehicle 0, so these are
                // ensured before it is inserted.
                await EnsureMigrationObjectAsync(cn, tx, tipObj, objId);
                await EnsureDefaultVoziloAsync(cn, tx, tipObj.ToString(), objId);
                await using (var head = new SqlCommand(@"INSERT dbo.RobaDokument(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,DATUM,TIPKOM,KOMITID,VOZILOID,BRDOP,BRFAK,FAKDAT,DOPDAT,BROJNIV,KNJIZENO,OPIS,PLACENO,ROKPL)
VALUES(@t,@i,0,@b,@d,@t,@i,0,@brdop,@brfak,@d,@d,-1,1,@opis,0,0)", cn, tx))
                {
                    head.Parameters.AddWithValue("@t", tipObj.ToString()); head.Parameters.AddWithValue("@i", objId); head.Parameters.AddWithValue("@b", brdok);
                    // The document is dated 1 January of the firm's database year, or of the
                    // current year when no firm is set.
                    head.Parameters.AddWithValue("@d", new DateTime((AppSession.Firma?.BazaGodina ?? DateTime.Today.Year), 1, 1));
                    head.Parameters.AddWithValue("@brdop", brdop); head.Parameters.AddWithValue("@brfak", brfak); head.Parameters.AddWithValue("@opis", cpop);
                    await head.ExecuteNonQueryAsync();
                }
            }
        }
        // Old lines are deleted first so the insert below does not duplicate them.
        await using (var del = new SqlCommand("DELETE dbo.RobaKartica WHERE TIPOBJ=@t AND SIFOBJ=@i AND TIPDOK=0 AND BRDOK=@b", cn, tx))
        {
            del.Parameters.AddWithValue("@t", tipObj.ToString()); del.Parameters.AddWithValue("@i", objId); del.Parameters.AddWithValue("@b", brdok);
            await del.ExecuteNonQueryAsync();
        }
        await using (var rows = new SqlCommand(@"INSERT dbo.RobaKartica(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,KOLICINA,FC,NC,CIJENA,DUZCIJENA,MULT)
SELECT TIPOBJ,SIFOBJ,0,@b,ROW_NUMBER() OVER(ORDER BY SIFROB),SIFROB,KOLICINA,FC,NC,CIJENA,0,1 FROM dbo.RobaKolicina WHERE TIPOBJ=@t AND SIFOBJ=@i AND ABS(ISNULL(KOLICINA,0))>0", cn, tx))
        {
            rows.Parameters.AddWithValue("@t", tipObj.ToString()); rows.Parameters.AddWithValue("@i", objId); rows.Parameters.AddWithValue("@b", brdok);
            await rows.ExecuteNonQueryAsync();
        }
    }

    private static async Task<int> ScalarAsync(SqlConnection cn, SqlTransaction tx, string sql, params (string name, object? value)[] ps)
    {
        await using var cmd = new SqlCommand(sql, cn, tx);
        foreach (var p in ps) cmd.Parameters.AddWithValue(p.name, p.value);
        // If no row comes back, the null converts to 0, but a DBNull value throws
        // InvalidCastException.
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }
}
