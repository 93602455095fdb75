/*
 * Fills each item's KatId on a document from dbo.Robe, looking up each distinct SifRob once over
 * one connection. Codes with no row in dbo.Robe leave an empty KatId.
 */
using Microsoft.Data.SqlClient;
using FinansWpf.Models;

namespace FinansWpf.Data;

public sealed partial class FinansRepository
{
    public async Task DopuniKatIdZaStampuAsync(RobniDokument d)
    {
        // The lookup makes each code queried once, with the result then given to every item that
        // shares it.
        var groups = d.Stavke.ToLookup(s => s.SifRob);
        if (groups.Count == 0) return;
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        // Batches of 1000 keep each command under SQL Server's 2100-parameter limit.
        foreach (var chunk in groups.Select(g => g.Key).Chunk(1000))
        {
            await using var cmd = cn.CreateCommand();
            var ph = new string[chunk.Length];
            for (int i = 0; i < chunk.Length; i++) { ph[i] = $"@s{i}"; cmd.Parameters.AddWithValue(ph[i], chunk[i]); }
            // ISNULL turns a NULL KATID into an empty string, so GetString does not throw.
            cmd.CommandText = $"SELECT SIFROB, ISNULL(KATID,'') FROM dbo.Robe WHERE SIFROB IN ({string.Join(",", ph)})";
            var katBySif = new Dictionary<int, string>();
            await using (var r = await cmd.ExecuteReaderAsync())
                while (await r.ReadAsync()) katBySif[Convert.ToInt32(r[0])] = r.GetString(1).Trim();
            foreach (var s in chunk)
                foreach (var st in groups[s])
                    st.KatId = katBySif.GetValueOrDefault(s, "");
        }
    }
}
