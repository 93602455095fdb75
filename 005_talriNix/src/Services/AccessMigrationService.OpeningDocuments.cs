/*
 * Writes opening-balance documents inside a transaction the caller supplies: one for a material
 * warehouse and one for an object. Each method looks for an existing type-0 document by its
 * generated description. If none exists, it creates one numbered one past the current maximum. It
 * then deletes that document's detail rows and refills them from the current quantity table.
 * Because the header is reused and the detail rows are replaced, a rerun for the same key rewrites
 * the same document instead of adding another.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using talriNix.Models;

namespace talriNix.Services;

public sealed partial class AccessMigrationService
{
    static async Task WriteMaterialOpeningBalanceAsync(char tipMag, int magId, SqlConnection cn, SqlTransaction tx)
    {
        // Text lengths are read from the target table, with 80 and 50 given to ColumnMax as
        // defaults. The description is cut before the lookup, so the search compares against the
        // same shortened text that was stored.
        var cols = await LoadTextColumnLengthsAsync(cn, tx, "dbo.DokumentMaterijal");
        string opis = $"POČETNO STANJE - ACCESS {tipMag}/{magId} MATERIJAL";
        opis = Cut(opis, ColumnMax(cols, "OPIS", 80));
        string poz = Cut($"PS ACCESS {tipMag}/{magId}", ColumnMax(cols, "POZNABR", 50));

        // If several headers share the description, the lowest BRDOK is reused.
        const string postojan = @"SELECT TOP 1 BRDOK FROM dbo.DokumentMaterijal WHERE TIPMAG=@t AND MAGID=@i AND TIPDOK=0 AND OPIS=@o ORDER BY BRDOK";
        int brdok = 0;
        await using (var cmd = new SqlCommand(postojan, cn, tx))
        {
            cmd.Parameters.AddWithValue("@t", tipMag.ToString());
            cmd.Parameters.AddWithValue("@i", magId);
            cmd.Parameters.AddWithValue("@o", opis);
            var o = await cmd.ExecuteScalarAsync();
            // ExecuteScalarAsync gives null when no row matches and DBNull when BRDOK is NULL;
            // both become 0, meaning not found.
            brdok = o is null or DBNull ? 0 : Convert.ToInt32(o);
        }
        if (brdok == 0)
        {
            // Numbering is per warehouse within type 0. With existing numbers 1, 2 and 5 the new
            // one is 6; with no rows ISNULL yields 0, so the first document is 1.
            await using var cmd = new SqlCommand(@"SELECT ISNULL(MAX(BRDOK),0)+1 FROM dbo.DokumentMaterijal WHERE TIPMAG=@t AND MAGID=@i AND TIPDOK=0", cn, tx);
            cmd.Parameters.AddWithValue("@t", tipMag.ToString());
            cmd.Parameters.AddWithValue("@i", magId);
            brdok = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            // Only a stored maximum of -1 or lower makes the sum non-positive; the number is then
            // forced to 1.
            if (brdok <= 0) brdok = 1;
            const string ins = @"INSERT dbo.DokumentMaterijal(TIPMAG,MAGID,TIPDOK,BRDOK,TIPKOM,KOMITID,DATUM,OPIS,POZNABR,POZDATUM,KNJIZENO)
VALUES(@t,@i,0,@b,' ',0,@d,@opis,@poz,@d,1)";
            await using (var ic = new SqlCommand(ins, cn, tx))
            {
                ic.Parameters.AddWithValue("@t", tipMag.ToString());
                ic.Parameters.AddWithValue("@i", magId);
                ic.Parameters.AddWithValue("@b", brdok);
                // The document date is 1 January of the firm's database year, or of the current
                // year when no firm or year is set.
                ic.Parameters.AddWithValue("@d", new DateTime((AppSession.Firma?.BazaGodina ?? DateTime.Today.Year), 1, 1));
                ic.Parameters.AddWithValue("@opis", opis);
                ic.Parameters.AddWithValue("@poz", poz);
                await ic.ExecuteNonQueryAsync();
            }
        }
        // Deleting existing lines first means a rerun replaces them instead of duplicating them.
        await using (var del = new SqlCommand("DELETE dbo.KarticaMaterijala WHERE TIPMAG=@t AND MAGID=@i AND TIPDOK=0 AND BRDOK=@b", cn, tx))
        {
            del.Parameters.AddWithValue("@t", tipMag.ToString());
            del.Parameters.AddWithValue("@i", magId);
            del.Parameters.AddWithValue("@b", brdok);
            await del.ExecuteNonQueryAsync();
        }
        // Copies only rows whose quantity is non-zero, with NULL treated as 0. RBR counts from 1
        // in TIPMAT, MATID order. The value is rounded to two decimals, e.g. 3 × 1.235 = 3.705
        // becomes 3.71.
        await using (var ins = new SqlCommand(@"INSERT dbo.KarticaMaterijala(TIPMAG,MAGID,TIPDOK,BRDOK,RBR,TIPMAT,MATID,KOLICINA,CIJENA,VRIJEDNOST,MULT)
SELECT TIPMAG,MAGID,0,@b,ROW_NUMBER() OVER(ORDER BY TIPMAT,MATID),TIPMAT,MATID,KOLICINA,CIJENA,ROUND(KOLICINA*CIJENA,2),1 FROM dbo.MaterijalKolicina WHERE TIPMAG=@t AND MAGID=@i AND ABS(ISNULL(KOLICINA,0))>0", cn, tx))
        {
            ins.Parameters.AddWithValue("@t", tipMag.ToString());
            ins.Parameters.AddWithValue("@i", magId);
            ins.Parameters.AddWithValue("@b", brdok);
            await ins.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Same flow as the material version, applied to Dokument and Kartica with Obracun as the
    /// source. The header is written without date or partner columns.
    /// </summary>
    static async Task WriteObjectOpeningBalanceAsync(char tipObj, int objId, SqlConnection cn, SqlTransaction tx)
    {
        var cols = await LoadTextColumnLengthsAsync(cn, tx, "dbo.Dokument");
        string opis = $"POČETNO STANJE - ACCESS {tipObj}/{objId}";
        opis = Cut(opis, ColumnMax(cols, "OPIS", 80));
        string poz = Cut($"PS ACCESS {tipObj}/{objId}", ColumnMax(cols, "POZNABR", 50));

        int brdok = 0;
        const string postojan = @"SELECT TOP 1 BRDOK FROM dbo.Dokument WHERE TIPOBJEKTA=@t AND IDOBJEKTA=@i AND VRDOK=0 AND OPIS=@o ORDER BY BRDOK";
        await using (var cmd = new SqlCommand(postojan, cn, tx))
        {
            cmd.Parameters.AddWithValue("@t", tipObj.ToString());
            cmd.Parameters.AddWithValue("@i", objId);
            cmd.Parameters.AddWithValue("@o", opis);
            var o = await cmd.ExecuteScalarAsync();
            brdok = o is null or DBNull ? 0 : Convert.ToInt32(o);
        }
        if (brdok == 0)
        {
            // Next number is the maximum plus one for this object among type-0 documents, or 1
            // when it has none.
            await using var cmd = new SqlCommand(@"SELECT ISNULL(MAX(BRDOK),0)+1 FROM dbo.Dokument WHERE TIPOBJEKTA=@t AND IDOBJEKTA=@i AND VRDOK=0", cn, tx);
            cmd.Parameters.AddWithValue("@t", tipObj.ToString());
            cmd.Parameters.AddWithValue("@i", objId);
            brdok = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            if (brdok <= 0) brdok = 1;
            const string ins = @"INSERT dbo.Dokument(TIPOBJEKTA,IDOBJEKTA,VRDOK,BRDOK,OPIS,POZNABR,KNJIZENO) VALUES(@t,@i,0,@b,@opis,@poz,1)";
            await using (var ic = new SqlCommand(ins, cn, tx))
            {
                ic.Parameters.AddWithValue("@t", tipObj.ToString());
                ic.Parameters.AddWithValue("@i", objId);
                ic.Parameters.AddWithValue("@b", brdok);
                ic.Parameters.AddWithValue("@opis", opis);
                ic.Parameters.AddWithValue("@poz", poz);
                await ic.ExecuteNonQueryAsync();
            }
        }
        // Clearing the document's existing lines keeps repeated runs from stacking duplicate rows.
        await using (var del = new SqlCommand("DELETE dbo.Kartica WHERE TIPOBJEKTA=@t AND IDOBJEKTA=@i AND VRDOK=0 AND BRDOK=@b", cn, tx))
        {
            del.Parameters.AddWithValue("@t", tipObj.ToString());
            del.Parameters.AddWithValue("@i", objId);
            del.Parameters.AddWithValue("@b", brdok);
            await del.ExecuteNonQueryAsync();
        }
        // Lines are numbered in TIPOBRAC order. IZNOSBEZPDV is written as 0, so only quantities
        // carry over, and only non-zero ones.
        await using (var ins = new SqlCommand(@"INSERT dbo.Kartica(TIPOBJEKTA,IDOBJEKTA,VRDOK,BRDOK,RBR,TIPOBRAC,KOLICINA,IZNOSBEZPDV,KNJIZENO)
SELECT TIPOBJEKTA,IDOBJEKTA,0,@b,ROW_NUMBER() OVER(ORDER BY TIPOBRAC),TIPOBRAC,KOLICINA,0,1 FROM dbo.Obracun WHERE TIPOBJEKTA=@t AND IDOBJEKTA=@i AND ABS(ISNULL(KOLICINA,0))>0", cn, tx))
        {
            ins.Parameters.AddWithValue("@t", tipObj.ToString());
            ins.Parameters.AddWithValue("@i", objId);
            ins.Parameters.AddWithValue("@b", brdok);
            await ins.ExecuteNonQueryAsync();
        }
    }
}
