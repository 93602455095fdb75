/*
 * Loads the saved column layout of one grid for one user through the GetGridSettings stored
 * procedure and returns it as GridColumnSetting objects ordered by position.
 */
using FinansWpf.Models;
using Microsoft.Data.SqlClient;
using System.Data;
namespace FinansWpf.Data;

public sealed class GridSettingsRepository
{
    private readonly string _cs;

    public GridSettingsRepository(string connectionString)
        => _cs = connectionString;

    /// <summary>
    /// When the caller gives no user, "sa" is passed to the procedure.
    /// </summary>
    public async Task<List<GridColumnSetting>> DajAsync(
        string gridId,
        string user = "sa")
    {
        var list = new List<GridColumnSetting>();

        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();

        await using var cmd =
            new SqlCommand("GetGridSettings", cn)
            {
                CommandType = CommandType.StoredProcedure
            };

        cmd.Parameters.AddWithValue("@user", user);
        cmd.Parameters.AddWithValue("@id", gridId);

        await using var rd =
            await cmd.ExecuteReaderAsync();

        while (await rd.ReadAsync())
        {
            // Columns are read by name, so the procedure's result set must use these column names,
            // and a NULL in COLPOSITION, ALIGNMENT, COLSIZE or DBTYPE makes Convert throw. Widths
            // below 35 are raised to 35: COLSIZE 20 gives 35, while 120 stays 120.
            list.Add(new GridColumnSetting
            {
                Position =
                    Convert.ToInt32(rd["COLPOSITION"]),

                Name =
                    Convert.ToString(rd["NAME"])?
                        .Trim()
                    ?? "",

                Alignment =
                    Convert.ToInt32(rd["ALIGNMENT"]),

                Size =
                    Math.Max(
                        35,
                        Convert.ToDouble(rd["COLSIZE"])),

                Format =
                    Convert.ToString(rd["FORMAT"])?
                        .Trim()
                    ?? "",

                DbName =
                    Convert.ToString(rd["DBNAME"])?
                        .Trim()
                    ?? "",

                DbType =
                    Convert.ToInt32(rd["DBTYPE"])
            });
        }

        // Sorting happens on the client, and OrderBy is stable, so columns with equal positions
        // keep the procedure's row order.
        return list
            .OrderBy(x => x.Position)
            .ToList();
    }
}
