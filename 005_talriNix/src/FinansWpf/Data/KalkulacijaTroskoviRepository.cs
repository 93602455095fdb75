/*
 * Stores and loads the cost lines of a goods document in dbo.RobniDokumentTrosakKalkulacije. Each
 * line holds a kind, an amount, an allocation and a note, and rows are keyed by TIPOBJ, SIFOBJ,
 * TIPDOK and BRDOK. Both public methods create the table if it is missing, so they can be called
 * in any order. Loading returns the rows in ID order. Saving checks the edit right, then replaces
 * the document's whole set inside one transaction.
 */
using Microsoft.Data.SqlClient;
using FinansWpf.Models;
using FinansWpf.Services;

namespace FinansWpf.Data;

/// <summary>
/// Transportni/carinski/uvozni troskovi PRIJEMNICE — perzistencija u
/// tabelu dbo.RobniDokumentTrosakKalkulacije (idempotentno kreiranje tabele).
/// </summary>
public sealed class KalkulacijaTroskoviRepository
{
    /// <summary>
    /// Connection string; every call opens and disposes its own connection.
    /// </summary>
    private readonly string _cs;
    public KalkulacijaTroskoviRepository(string cs) => _cs = cs;

    /// <summary>
    /// The OBJECT_ID check makes repeated calls harmless, and the transaction must be passed
    /// whenever the connection has one open.
    /// </summary>
    private async Task OsigurajTabeluAsync(SqlConnection cn, SqlTransaction? tr = null)
    {
        const string ddl = """
IF OBJECT_ID('dbo.RobniDokumentTrosakKalkulacije','U') IS NULL
BEGIN
    CREATE TABLE dbo.RobniDokumentTrosakKalkulacije(
        ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
        TIPOBJ varchar(2) NOT NULL,
        SIFOBJ int NOT NULL,
        TIPDOK int NOT NULL,
        BRDOK int NOT NULL,
        VRSTA nvarchar(80) NOT NULL,
        IZNOS decimal(18,2) NOT NULL,
        RASPODJELA nvarchar(40) NOT NULL,
        NAPOMENA nvarchar(250) NULL
    );
    CREATE INDEX IX_RobniDokumentTrosakKalkulacije_Dok
      ON dbo.RobniDokumentTrosakKalkulacije(TIPOBJ,SIFOBJ,TIPDOK,BRDOK);
END
""";
        await using var c = new SqlCommand(ddl, cn, tr); await c.ExecuteNonQueryAsync();
    }

    public async Task<List<KalkulacijaTrosak>> UcitajAsync(RobniDokument d)
    {
        var lista = new List<KalkulacijaTrosak>();
        // An unsaved document (BrDok zero or negative) gets an empty list without any database
        // access.
        if (d.BrDok <= 0) return lista;   // nesnimljen dokument
        await using var cn = new SqlConnection(_cs); await cn.OpenAsync();
        await OsigurajTabeluAsync(cn);
        // IZNOS is converted to float so GetDouble can read it, and a NULL note becomes an empty
        // string so GetString does not fail.
        const string sql = """
SELECT ID,VRSTA,CONVERT(float,IZNOS),RASPODJELA,ISNULL(NAPOMENA,'')
FROM dbo.RobniDokumentTrosakKalkulacije
WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd ORDER BY ID
""";
        await using var c = new SqlCommand(sql, cn);
        c.Parameters.AddWithValue("@to", d.TipObj);
        c.Parameters.AddWithValue("@so", d.SifObj);
        c.Parameters.AddWithValue("@td", d.TipDok);
        c.Parameters.AddWithValue("@bd", d.BrDok);
        await using var r = await c.ExecuteReaderAsync();
        while (await r.ReadAsync())
            lista.Add(new KalkulacijaTrosak
            {
                Id = r.GetInt32(0), Vrsta = r.GetString(1), Iznos = r.GetDouble(2),
                Raspodjela = r.GetString(3), Napomena = r.GetString(4)
            });
        return lista;
    }

    public async Task SnimiAsync(RobniDokument d, IEnumerable<KalkulacijaTrosak> troskovi)
    {
        // The edit right is demanded before a connection is opened.
        await UserAccess.DemandAsync(_cs, d.TipObj, d.SifObj, talriNix.Shared.Security.RightAction.Edit);
        await using var cn = new SqlConnection(_cs); await cn.OpenAsync();
        await using var tr = (SqlTransaction)await cn.BeginTransactionAsync();
        // If any step fails, the catch rolls back and rethrows, so the previously stored set stays
        // intact.
        try
        {
            await OsigurajTabeluAsync(cn, tr);
            // Deleting first makes a save a full replacement, so lines missing from troskovi are
            // removed.
            await using (var del = new SqlCommand(
                "DELETE dbo.RobniDokumentTrosakKalkulacije WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd", cn, tr))
            {
                del.Parameters.AddWithValue("@to", d.TipObj);
                del.Parameters.AddWithValue("@so", d.SifObj);
                del.Parameters.AddWithValue("@td", d.TipDok);
                del.Parameters.AddWithValue("@bd", d.BrDok);
                await del.ExecuteNonQueryAsync();
            }
            // Lines with a zero or negative amount are not inserted, so they disappear after
            // saving.
            foreach (var k in troskovi.Where(x => x.Iznos > 0))
            {
                await using var ins = new SqlCommand("""
INSERT dbo.RobniDokumentTrosakKalkulacije(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,VRSTA,IZNOS,RASPODJELA,NAPOMENA)
VALUES(@to,@so,@td,@bd,@v,@i,@r,@n)
""", cn, tr);
                ins.Parameters.AddWithValue("@to", d.TipObj);
                ins.Parameters.AddWithValue("@so", d.SifObj);
                ins.Parameters.AddWithValue("@td", d.TipDok);
                ins.Parameters.AddWithValue("@bd", d.BrDok);
                ins.Parameters.AddWithValue("@v", k.Vrsta);
                // Rounds to two places to fit decimal(18,2), for example 12.5678 becomes 12.57.
                ins.Parameters.AddWithValue("@i", Math.Round(k.Iznos, 2));
                ins.Parameters.AddWithValue("@r", k.Raspodjela);
                ins.Parameters.AddWithValue("@n", k.Napomena ?? "");
                await ins.ExecuteNonQueryAsync();
            }
            await tr.CommitAsync();
        }
        catch { await tr.RollbackAsync(); throw; }
    }
}
