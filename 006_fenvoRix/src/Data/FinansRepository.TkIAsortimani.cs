/*
 * Reads from SQL Server a TK number for a document and the full assortment list. ReadTKAsync scans
 * the rows of the dajTK stored procedure for the document's type and number, and queries
 * TK_Brojevi for that date only if no row matches. LoadAsortimanAsync checks which optional
 * columns exist, then builds a query that always returns four columns. Each method opens its own
 * connection and disposes it before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using FinansWpf.Models;

namespace FinansWpf.Data;

public sealed partial class FinansRepository
{
    public async Task<int?> ReadTKAsync(string tipObj, int sifObj, int tipDok, int brDok, DateTime datum)
{
    await using var con = new SqlConnection(_cs);
    await con.OpenAsync();
    // The reader lives in this block so it is closed before cmdTk runs on the same connection,
    // which allows one open reader unless multiple active result sets are enabled.
    await using (var cmd = new SqlCommand("dajTK", con) { CommandType = System.Data.CommandType.StoredProcedure })
    {
        cmd.Parameters.AddWithValue("@tipObj", tipObj);
        cmd.Parameters.AddWithValue("@sifObj", sifObj);

        await using var rd = await cmd.ExecuteReaderAsync();

        // nađi kolonu (ne ovisi o velikim/malim slovima)
        var names = Enumerable.Range(0, rd.FieldCount).ToDictionary(rd.GetName, i => i, StringComparer.OrdinalIgnoreCase);

        while (await rd.ReadAsync())
        {
            // Values are compared as integers, and the first row that matches both TIPDOK and
            // BRDOK wins. A column name missing from the result makes Get throw
            // KeyNotFoundException.
            if (Get("TIPDOK") == tipDok && Get("BRDOK") == brDok)
                return Get("BrojTK");
        }

        int Get(string col) {
            var i = names[col];
            return Convert.ToInt32(rd.GetValue(i));
        }
    }

    // Reached only when no dajTK row matched; it takes the lowest RedniBrojTK for this object,
    // document and day, with time of day ignored on both sides.
    await using var cmdTk = new SqlCommand(@"SELECT TOP 1 RedniBrojTK FROM TK_Brojevi
                             WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd
                               AND DATUM_PAZARA=CONVERT(date,@dat)
                             ORDER BY RedniBrojTK", con);
    cmdTk.Parameters.AddWithValue("@to", tipObj);
    cmdTk.Parameters.AddWithValue("@so", sifObj);
    cmdTk.Parameters.AddWithValue("@td", tipDok);
    cmdTk.Parameters.AddWithValue("@bd", brDok);
    cmdTk.Parameters.AddWithValue("@dat", datum.Date);

    var o = await cmdTk.ExecuteScalarAsync();
    // No row gives null, and so does a NULL RedniBrojTK.
    return o != null && o != DBNull.Value ? Convert.ToInt32(o) : null;
}

    public async Task<List<Asortiman>> LoadAsortimanAsync()
    {
        var list = new List<Asortiman>();

        await using var con = new SqlConnection(_cs);
        await con.OpenAsync();

        // 1) Sigurno provjeri kolone
        bool hasMin = false, hasBez = false;
        // COL_LENGTH yields NULL for a column that doesn't exist, so each flag is true only when
        // that column is present.
        await using (var chk = new SqlCommand(
            "SELECT COL_LENGTH('dbo.Asortimani','MINMARZ'), COL_LENGTH('dbo.Asortimani','BEZKOL')", con))
        await using (var rd = await chk.ExecuteReaderAsync())
        {
            if (await rd.ReadAsync())
            {
                hasMin = !rd.IsDBNull(0);
                hasBez = !rd.IsDBNull(1);
            }
        }

        // 2) Gradi SELECT bez aliasa u FROM
        string sql =
            "SELECT SIFASORT,ISNULL(NAZIV,''),"
          + (hasMin ? "ISNULL(MINMARZ,0)" : "CAST(0 AS float)") + ","
          + (hasBez ? "ISNULL(BEZKOL,0)"  : "CAST(0 AS int)")   +
          " FROM dbo.Asortimani ORDER BY SIFASORT";

        // Constants replace absent columns so ordinals 0 to 3 below stay fixed; for example,
        // without BEZKOL every item gets BezKontroleKolicine false.
        await using var cmd = new SqlCommand(sql, con);
        await using var rdr = await cmd.ExecuteReaderAsync();
        while (await rdr.ReadAsync())
        {
            list.Add(new Asortiman {
                SifAsort = Convert.ToInt32(rdr.GetValue(0)),
                Naziv    = Convert.ToString(rdr.GetValue(1))?.Trim() ?? "",
                MinMarza = Convert.ToDouble(rdr.GetValue(2)),
                BezKontroleKolicine = Convert.ToInt32(rdr.GetValue(3)) != 0
            });
        }
        return list;
    }
}
