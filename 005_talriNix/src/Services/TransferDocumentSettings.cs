/*
 * Registers document type 7 for the turnover types ROBNOMP and ROBNOVP in the settings database's
 * dbo.Dokumenta, inside one serializable transaction. A matching row is left alone, and a
 * mismatched or repeated row aborts the call. Before a missing row is inserted, an optional
 * business database is checked for type-7 documents already in use, and any found abort the call.
 * Either both rows end up present or nothing is written.
 */
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using talriNix.Data;
using talriNix.Models;

namespace talriNix.Services;

public static class TransferDocumentSettings
{
    /// <summary>
    /// When business is null or blank, the usage check is skipped and missing rows are inserted
    /// directly.
    /// </summary>
    public static async Task EnsureAsync(DatabaseConfig cfg, string business = null)
    {
        await using var conn=DbConnectionFactory.Create(cfg,cfg.SettingsDatabase);
        await conn.OpenAsync();
        await using SqlTransaction tran=(SqlTransaction)await conn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        try
        {
            foreach(var p in new[]{"ROBNOMP","ROBNOVP"})
            {
                // UPDLOCK with HOLDLOCK holds the lock until commit, so a concurrent caller cannot
                // insert the same key between this read and the insert.
                await using var cmd=new SqlCommand("SELECT KRATAKOPIS,OPIS FROM dbo.Dokumenta WITH(UPDLOCK,HOLDLOCK) WHERE TIPPROMETA=@p AND TIPDOKU=7",conn,tran);
                cmd.Parameters.AddWithValue("@p",p);
                await using(var r=await cmd.ExecuteReaderAsync())
                {
                    if(await r.ReadAsync())
                    {
                        if(r.GetString(0).Trim()!="ULMAT"||r.GetString(1).Trim()!="Ulaz iz materijalnog skladišta")
                            throw new System.InvalidOperationException($"Settings {p}: tip 7 je zauzet drugim dokumentom. Ništa nije prepisano.");
                        if(await r.ReadAsync()) throw new System.InvalidOperationException("Duplirana definicija tipa 7.");
                        continue;
                    }
                }
                if(!string.IsNullOrWhiteSpace(business))
                {
                    await using var bus=DbConnectionFactory.Create(cfg,business);await bus.OpenAsync();
                    await using var chk=new SqlCommand("SELECT COUNT(*) FROM RobaDokument WHERE TIPOBJ=@t AND TIPDOK=7",bus);
                    // ROBNOMP maps to TIPOBJ M and ROBNOVP to V; this query runs on its own
                    // connection, outside the transaction.
                    chk.Parameters.AddWithValue("@t",p=="ROBNOMP"?"M":"V");
                    if(System.Convert.ToInt32(await chk.ExecuteScalarAsync())>0) throw new System.InvalidOperationException("Postoje dokumenti tipa 7 bez naše definicije u Settings. Potrebna je provjera prije registracije.");
                }
                await using var ins=new SqlCommand("INSERT dbo.Dokumenta(TIPPROMETA,TIPDOKU,KRATAKOPIS,OPIS) VALUES(@p,7,'ULMAT',N'Ulaz iz materijalnog skladišta')",conn,tran);
                ins.Parameters.AddWithValue("@p",p);
                await ins.ExecuteNonQueryAsync();
            }
            await tran.CommitAsync();
        }catch{await tran.RollbackAsync();throw;}
    }
}
