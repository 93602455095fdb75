/*
 * Ensures the document audit schema, then creates a table of quantity and price values keyed by
 * document and SIFROB if it does not exist yet.
 */
using FinansWpf.Models;
using Microsoft.Data.SqlClient;
namespace FinansWpf.Data;

public sealed partial class FinansRepository
{
    internal async Task EnsureInventorySnapshotsAsync()
    {
        await new DokumentAuditRepository(_cs).OsigurajShemuAsync();
        using var cn=new SqlConnection(_cs);await cn.OpenAsync();
        // The OBJECT_ID check makes repeated calls a no-op. The primary key allows one row per
        // document and SIFROB.
        await using var cmd=new SqlCommand("IF OBJECT_ID('dbo.FinansLagerPrijeDokumenta','U') IS NULL\r\nCREATE TABLE dbo.FinansLagerPrijeDokumenta(\r\n ID bigint IDENTITY(1,1) NOT NULL,\r\n TIPOBJ char(1) NOT NULL,SIFOBJ int NOT NULL,TIPDOK int NOT NULL,BRDOK int NOT NULL,SIFROB int NOT NULL,\r\n POSTOJAO bit NOT NULL,KOLICINA float NOT NULL,FC float NOT NULL,NC float NOT NULL,CIJENA float NOT NULL,\r\n CONSTRAINT PK_FinansLagerPrijeDokumenta PRIMARY KEY(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,SIFROB));",cn);await cmd.ExecuteNonQueryAsync();
    }
}
