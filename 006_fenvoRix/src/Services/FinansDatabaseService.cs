using Microsoft.Data.SqlClient;

namespace FinansWpf.Services;

public static class FinansDatabaseService
{
    /// <summary>
    /// Sljedeći evidencijski broj trgovačke knjige objekta (TKM za maloprodaju, TKV za veleprodaju)
    /// u godini datuma; broj se ne zauzima. Null ako knjiga u bazi još ne postoji.
    /// </summary>
    public static async Task<int?> DajSljedeciBrojTKAsync(string cs, string tipObj, int sifObj, int tipDok, DateTime datum)
    {
        // Table and column names come only from these literals; values go through parameters.
        var (brojac, evidencija, broj) = tipObj == "M"
            ? ("dbo.FinansTKMBrojac", "dbo.FinansTKMEvidencija", "TKM_BROJ")
            : ("dbo.FinansTKVBrojac", "dbo.FinansTKVEvidencija", "TK_BROJ");
        await using var cn = new SqlConnection(cs);
        await cn.OpenAsync();
        // The next number is one above the larger of the counter and the highest recorded number
        // for that year, e.g. 41 and 43 give 44. Nothing is reserved, so two callers can receive
        // the same number.
        await using var cmd = new SqlCommand($@"
IF OBJECT_ID('{brojac}','U') IS NULL OR OBJECT_ID('{evidencija}','U') IS NULL SELECT CAST(NULL AS int)
ELSE SELECT 1+(SELECT MAX(Z) FROM (SELECT ISNULL(MAX(ZADNJIBROJ),0) AS Z FROM {brojac} WHERE TIPOBJ=@to AND SIFOBJ=@so AND GODINA=@g
 UNION ALL SELECT ISNULL(MAX({broj}),0) FROM {evidencija} WHERE TIPOBJ=@to AND SIFOBJ=@so AND GODINA=@g) X)", cn);
        cmd.Parameters.AddWithValue("@to", tipObj);
        cmd.Parameters.AddWithValue("@so", sifObj);
        cmd.Parameters.AddWithValue("@g", datum.Year);
        var o = await cmd.ExecuteScalarAsync();
        return o == null || o is DBNull ? null : Convert.ToInt32(o);
    }
}
