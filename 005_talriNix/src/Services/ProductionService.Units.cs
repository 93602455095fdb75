/*
 * Reads and writes production units in the ProizvodnjaJedinica table, and each call first demands
 * a right on the Materijalno module. Listing returns every unit sorted by name. Saving inserts or
 * updates depending on the unit's id, with AddUnit binding the parameters both statements share.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using talriNix.Models;
using talriNix.Shared.Security;
using Microsoft.Data.SqlClient;

namespace talriNix.Services
{
    public sealed partial class ProductionService
    {
        public async Task<DataTable> GetOperativeUnitsAsync()
        {
            await ModuleAccess.DemandAsync(ModuleAccess.Materijalno, RightAction.View).ConfigureAwait(true);
            return await LoadAsync("Select JedinicaID,Sifra,Naziv,TipRadneJedinice,SifRadneJedinice,TipMagMaterijal,MagIDMaterijal,TipObjGP,SifObjGP,TipDokMatIzlaz,TipDokGPUlaz,Aktivan From ProizvodnjaJedinica Order By Naziv");
        }
        public async Task<int> SaveUnitAsync(ProductionUnit u)
        {
            await ModuleAccess.DemandAsync("Materijalno", RightAction.Create);
            // The name is checked before the schema step and the connection, so a blank or
            // whitespace-only name fails without touching the database.
            if (string.IsNullOrWhiteSpace(u.Naziv)) throw new InvalidOperationException("Unesite naziv proizvodnje.");
            await EnsureSchemaAsync();
            await using var cn = CreateConnection();
            await cn.OpenAsync();
            // An id of zero or less marks a new unit: JedinicaId 0 inserts, while 7 updates row 7.
            if (u.JedinicaId <= 0)
            {
                // New units start active (Aktivan=1) whatever u.Aktivan holds, and OUTPUT hands
                // the generated id to ExecuteScalarAsync.
                await using var cmd = new SqlCommand("INSERT ProizvodnjaJedinica(Sifra,Naziv,TipRadneJedinice,SifRadneJedinice,TipMagMaterijal,MagIDMaterijal,TipObjGP,SifObjGP,TipDokMatIzlaz,TipDokGPUlaz,Aktivan) OUTPUT INSERTED.JedinicaID VALUES(@s,@n,@tr,@sr,@tm,@mm,@tg,@mg,@tdm,@tdg,1)", cn);
                AddUnit(cmd, u);
                return Convert.ToInt32(await cmd.ExecuteScalarAsync());
            }
            await using var up = new SqlCommand("UPDATE ProizvodnjaJedinica SET Sifra=@s,Naziv=@n,TipRadneJedinice=@tr,SifRadneJedinice=@sr,TipMagMaterijal=@tm,MagIDMaterijal=@mm,TipObjGP=@tg,SifObjGP=@mg,TipDokMatIzlaz=@tdm,TipDokGPUlaz=@tdg,Aktivan=@a WHERE JedinicaID=@id", cn);
            // Only the update uses @a and @id, so they are added here.
            AddUnit(up, u); up.Parameters.AddWithValue("@a", u.Aktivan); up.Parameters.AddWithValue("@id", u.JedinicaId); await up.ExecuteNonQueryAsync();
            return u.JedinicaId;
        }
    }
}
