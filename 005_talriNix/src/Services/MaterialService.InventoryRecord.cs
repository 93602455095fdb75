/*
 * Reads material assortments and records inventory counts in SQL Server, using connections from
 * CreateConnection. The assortment lookup creates its table when missing and seeds one default row
 * when the table is empty. Inventory recording inserts one row per counted line inside a
 * transaction and creates a matching entry for each line.
 */
using Microsoft.Data.SqlClient;
using talriNix.Models;
using talriNix.Views;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
namespace talriNix.Services;

public sealed partial class MaterialService
{
    public async Task<List<MaterialItemEditWindow.MaterialAsortimanChoice>> GetMaterialAsortimaniAsync()
    {
        var items = new List<MaterialItemEditWindow.MaterialAsortimanChoice>();
        await using var con = CreateConnection();
        await con.OpenAsync();
        // Creating the table on first use keeps the SELECT below from failing on a database where
        // it does not exist yet.
        await using (var ensure = new SqlCommand(
            """
            IF OBJECT_ID('dbo.MatAsortimani','U') IS NULL
            CREATE TABLE dbo.MatAsortimani(SIFASORT smallint NOT NULL PRIMARY KEY,BEZKOL tinyint NOT NULL CONSTRAINT DF_talriNix_MatAs_BezKol DEFAULT(0),NAZIV nvarchar(50) NULL)
            """, con))
            await ensure.ExecuteNonQueryAsync();

        await using (var cmd = new SqlCommand(
            """
            SELECT SIFASORT,ISNULL(NAZIV,'') FROM MatAsortimani ORDER BY SIFASORT
            """, con))
        await using (var r = await cmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
                items.Add(new MaterialItemEditWindow.MaterialAsortimanChoice
                {
                    Sifra = Convert.ToInt32(r[0]),
                    Naziv = r[1]?.ToString()?.Trim() ?? ""
                });

            // An empty table gets one default assortment, so the returned list is never empty.
            if (items.Count == 0)
                items.Add(await CreateMaterialAsortimanAsync("Osnovni asortiman"));
            return items;
        }
    }
    public async Task RecordInventoryAsync(string tipMag, int magId, DateTime date, List<MaterialInventoryLine> lines)
    {
        await using var con = CreateConnection();
        await con.OpenAsync();
        await using var trn = await con.BeginTransactionAsync();
        // NULLIF stores a zero count as NULL, and OUTPUT returns the generated INVENTAR_ID. The
        // date argument is not stored in this row; GETDATE() stamps the server time instead.
        await using (var cmd = new SqlCommand("INSERT INTO MAT_INVENTAR(TIPMAG,MAGACIN,SIF,KOLICINA,DATUM_DODAVANJA,AZURIRAO) OUTPUT INSERTED.INVENTAR_ID VALUES(@tip,@m,@sif,NULLIF(@k,0),GETDATE(),'MAG')", con, (SqlTransaction)trn))
        {
            cmd.Parameters.AddWithValue("@tip", tipMag);
            cmd.Parameters.AddWithValue("@m", magId);
            // The parameters are added once and only their values change per line, so one command
            // serves every insert.
            var p = cmd.Parameters.Add("@sif", System.Data.SqlDbType.Int);
            var k = cmd.Parameters.Add("@k", System.Data.SqlDbType.Int);
            foreach(var line in lines)
            {
                p.Value = line.MatId; k.Value = line.Popisano;
                // A null scalar becomes 0, so the entry note would then read invId=0.
                var invId=Convert.ToInt64(await cmd.ExecuteScalarAsync()??0);
                // The caller's date appears only in this note, written in round-trip (O) format.
                await CreateEntryAsync("INV/INVENTUR",DateTime.Now,line.MatId,"KOMAD",line.Popisano,line.Napomena ?? "Inventurni manjak",$"invId={invId},sarzaKod={line.SarzaKod},ulaza={line.UlazID},pakovanjeId={line.PakovanjeID},unos={date:O}");
            }
        }
        // The inserts become permanent only here. An exception before this point disposes the
        // transaction uncommitted, which rolls them back.
        await trn.CommitAsync();
    }
}
