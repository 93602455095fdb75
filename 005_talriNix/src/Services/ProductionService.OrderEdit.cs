/*
 * Creates, rewrites and loads production work orders, and saves their actual quantities. Each
 * order has a header in ProizvodnjaNalog, finished-product rows in ProizvodnjaNalogGP and material
 * rows in ProizvodnjaNalogMaterijal. Create and update both check the module right and keep only
 * the chosen recipe lines. They price those lines against the unit's materials, then in one
 * transaction write one product row per choice and one material row per (TipMat, MatId) key.
 * Update and save-actuals call LockOpenOrderAsync inside their transaction, so the header stays
 * locked and open until commit. Any exception rolls back the transaction and is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using talriNix.Models;
using talriNix.Shared.Security;

namespace talriNix.Services;
public sealed partial class ProductionService
{

    /// <summary>
    /// Appends the two child tables, each ordered by Rbr, to the order's Proizvodi and Materijal
    /// lists without clearing what those lists already hold.
    /// </summary>
    static async Task LoadOrderChildrenAsync(SqlConnection cn, ProductionOrder n)
    {
        // This block disposes the first reader before the second command runs; without MARS,
        // SqlClient rejects a second open reader on the same connection.
        await using (var c = new SqlCommand("SELECT Rbr,ReceptID,SifRobGP,NazivGP,JMJ,KolicinaPlanska,KolicinaStvarna,PlanskaVrijednost FROM ProizvodnjaNalogGP WHERE NalogID=@id ORDER BY Rbr", cn))
        {
            c.Parameters.AddWithValue("@id", n.NalogId);
            await using var r = await c.ExecuteReaderAsync();
            while (await r.ReadAsync()) n.Proizvodi.Add(new() { Rbr = r.GetInt32(0), ReceptId = r.GetInt32(1), SifRobGp = r.GetInt32(2), NazivGp = r.GetString(3), Jmj = r.GetString(4), KolicinaPlanska = r.GetDecimal(5), KolicinaStvarna = r.GetDecimal(6), PlanskaVrijednost = r.GetDecimal(7) });
        }
        await using var c2 = new SqlCommand("SELECT Rbr,TipMat,MatID,Naziv,JMJ,KolicinaPlanska,KolicinaStvarna,Cijena FROM ProizvodnjaNalogMaterijal WHERE NalogID=@id ORDER BY Rbr", cn);
        c2.Parameters.AddWithValue("@id", n.NalogId);
        await using var r2 = await c2.ExecuteReaderAsync();
        while (await r2.ReadAsync()) n.Materijal.Add(new() { Rbr = r2.GetInt32(0), TipMat = r2.GetString(1), MatId = r2.GetInt32(2), Naziv = r2.GetString(3), Jmj = r2.GetString(4), KolicinaPlanska = r2.GetDecimal(5), KolicinaStvarna = r2.GetDecimal(6), Cijena = r2.GetDecimal(7) });
    }
    /// <summary>
    /// Returns the NalogID of the newly inserted header.
    /// </summary>
    public async Task<int> CreateOrderAsync(int unitId, DateTime datum, string napomena, IEnumerable<ProductionOrderRecipeChoice> choices)
    {
        await ModuleAccess.DemandAsync("Materijalno", global::talriNix.Shared.Security.RightAction.Create);
        // Choices that are not ticked, or whose quantity is zero or negative, are dropped
        // silently; if none remain, nothing touches the database.
        var selected = choices.Where(x => x.Odabrano && x.Kolicina > 0).ToList();
        if (selected.Count == 0) throw new InvalidOperationException("Odaberite barem jednu sastavnicu i količinu.");
        var recipes = await GetRecipesAsync();
        var unit = (await GetUnitsAsync(true)).FirstOrDefault(x => x.JedinicaId == unitId) ?? throw new InvalidOperationException("Proizvodna jedinica nije pronađena.");
        var settings = await GetSettingsAsync();
        // The unit's warehouse and object fields are combined with the global assortment settings,
        // so current prices come from that unit's material warehouse.
        var materials = await GetMaterialsAsync(new ProductionSettings {
            TipMagMaterijal=unit.TipMagMaterijal, MagIdMaterijal=unit.MagIdMaterijal, TipObjGp=unit.TipObjGp, SifObjGp=unit.SifObjGp,
            AsortimanGp=settings.AsortimanGp, AsortimanMaterijal=settings.AsortimanMaterijal
        });
        // ToDictionary throws if two materials share a Sifra; recipe lines are later looked up
        // here by MatId.
        var byId = materials.ToDictionary(x => x.Sifra);
        await EnsureSchemaAsync();
        await using var cn = CreateConnection();
        await cn.OpenAsync();
        await using var tx = (SqlTransaction)await cn.BeginTransactionAsync();
        try
        {
            await ProductionPostingJournal.CheckPeriodAsync(cn, tx, datum);
            // UPDLOCK with HOLDLOCK keeps the MAX range locked until commit, so two concurrent
            // creations cannot take the same number; for example, a max of 41 yields 42, and an
            // empty table yields 1.
            using var c = new SqlCommand("SELECT ISNULL(MAX(BrNalog),0)+1 FROM ProizvodnjaNalog WITH(UPDLOCK,HOLDLOCK)", cn, tx);
            var br = Convert.ToInt32(await c.ExecuteScalarAsync());
            c.CommandText = "INSERT ProizvodnjaNalog(BrNalog,JedinicaID,Datum,Status,Napomena) OUTPUT INSERTED.NalogID VALUES(@b,@j,@d,'OTVOREN',@n)";
            c.Parameters.Clear(); c.Parameters.AddWithValue("@b", br); c.Parameters.AddWithValue("@j", unitId); c.Parameters.AddWithValue("@d", datum); c.Parameters.AddWithValue("@n", napomena ?? "");
            var id = Convert.ToInt32(await c.ExecuteScalarAsync());
            // Keyed by (TipMat, MatId), this sums quantities across recipes so that a material
            // shared by several products becomes one material row.
            var agg = new Dictionary<(string, int), (decimal q, decimal p, string naziv, string jmj)>();
            int rGp = 0; decimal plan = 0;
            foreach (var ch in selected)
            {
                // First throws InvalidOperationException when no recipe has the chosen id, which
                // rolls back the header already inserted.
                var r = recipes.First(x => x.ReceptId == ch.ReceptId);
                // Scales the recipe to the ordered quantity: a recipe yielding 10 and an order of
                // 25 give norm 2.5; a recipe quantity of zero or less counts as 1.
                var norm = ch.Kolicina / (r.Kolicina <= 0 ? 1 : r.Kolicina);
                decimal row = 0;
                foreach (var l in r.Stavke)
                {
                    // Adds the Kalo percentage on top of the scaled norm: Normativ 4, norm 2.5 and
                    // Kalo 5 give 4 × 2.5 × 1.05 = 10.5.
                    var q = l.Normativ * norm * (1 + l.Kalo / 100m);
                    // The material's current price wins; the price stored on the recipe line is
                    // used only when the material is absent from byId.
                    var price = byId.TryGetValue(l.MatId, out var m) ? m.Cijena : l.Cijena;
                    row += q * price;
                    var k = (l.TipMat, l.MatId);
                    // When a key repeats, its quantity is summed, but the price, name and unit are
                    // replaced by those of the latest line.
                    if (agg.TryGetValue(k, out var e)) agg[k] = (e.q + q, price, l.Naziv, l.Jmj); else agg[k] = (q, price, l.Naziv, l.Jmj);
                }
                // Recipe costs scale by the same norm. The plan total sums unrounded row values,
                // while each product row stores its own value rounded to 2 places, so the totals
                // can differ by rounding.
                row += r.Troskovi.Sum(x => x.Iznos) * norm; plan += row;
                // The INSERT has no column list, so it depends on the table's column order
                // matching these nine values.
                c.CommandText = "INSERT ProizvodnjaNalogGP VALUES(@id,@r,@rec,@s,@n,@j,@kp,@ks,@pv)";
                // Planned and actual quantity both start at the ordered amount; Rbr numbers the
                // product rows from 1 in selection order.
                c.Parameters.Clear(); c.Parameters.AddWithValue("@id", id); c.Parameters.AddWithValue("@r", ++rGp); c.Parameters.AddWithValue("@rec", r.ReceptId); c.Parameters.AddWithValue("@s", r.SifRobGp); c.Parameters.AddWithValue("@n", r.NazivGp); c.Parameters.AddWithValue("@j", r.Jmj); c.Parameters.AddWithValue("@kp", ch.Kolicina); c.Parameters.AddWithValue("@ks", ch.Kolicina); c.Parameters.AddWithValue("@pv", Math.Round(row,2));
                await c.ExecuteNonQueryAsync();
            }
            int rMt = 0;
            foreach (var k in agg)
            {
                c.CommandText = "INSERT ProizvodnjaNalogMaterijal VALUES(@id,@r,@t,@m,@n,@j,@kp,@ks,@c)";
                // Material rows are numbered in dictionary enumeration order, and their quantities
                // are stored unrounded.
                c.Parameters.Clear(); c.Parameters.AddWithValue("@id", id); c.Parameters.AddWithValue("@r", ++rMt); c.Parameters.AddWithValue("@t", k.Key.Item1); c.Parameters.AddWithValue("@m", k.Key.Item2); c.Parameters.AddWithValue("@n", k.Value.naziv); c.Parameters.AddWithValue("@j", k.Value.jmj); c.Parameters.AddWithValue("@kp", k.Value.q); c.Parameters.AddWithValue("@ks", k.Value.q); c.Parameters.AddWithValue("@c", k.Value.p);
                await c.ExecuteNonQueryAsync();
            }
            // The header's planned and actual cost both begin as the rounded plan total.
            c.CommandText = "UPDATE ProizvodnjaNalog SET PlanskiTrosak=@p,StvarniTrosak=@p WHERE NalogID=@id";
            c.Parameters.Clear(); c.Parameters.AddWithValue("@p",Math.Round(plan,2)); c.Parameters.AddWithValue("@id",id); await c.ExecuteNonQueryAsync();
            await tx.CommitAsync(); return id;
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Rebuilds the whole order from the choices: it deletes every child row and writes new ones.
    /// </summary>
    public async Task UpdateOrderAsync(int nalogId, int unitId, DateTime datum, string napomena, IEnumerable<ProductionOrderRecipeChoice> choices)
    {
        await ModuleAccess.DemandAsync("Materijalno", global::talriNix.Shared.Security.RightAction.Edit);
        var selected = choices.Where(x => x.Odabrano && x.Kolicina > 0).ToList();
        if (selected.Count == 0) throw new InvalidOperationException("Dodajte barem jedan gotov proizvod na radni nalog.");
        // This status check reads outside the transaction; LockOpenOrderAsync repeats it under
        // lock before any write.
        var existing = (await GetOrdersAsync()).FirstOrDefault(x => x.NalogId == nalogId) ?? throw new InvalidOperationException("Radni nalog nije pronađen.");
        if (existing.Status == "ZATVOREN" || existing.Knjizeno) throw new InvalidOperationException("Zatvoren/knjižen radni nalog se ne može mijenjati.");
        var recipes = await GetRecipesAsync();
        var unit = (await GetUnitsAsync(true)).FirstOrDefault(x => x.JedinicaId == unitId) ?? throw new InvalidOperationException("Proizvodna jedinica nije pronađena.");
        var settings = await GetSettingsAsync();
        var materials = await GetMaterialsAsync(new ProductionSettings { TipMagMaterijal = unit.TipMagMaterijal, MagIdMaterijal = unit.MagIdMaterijal, TipObjGp = unit.TipObjGp, SifObjGp = unit.SifObjGp, AsortimanGp = settings.AsortimanGp, AsortimanMaterijal = settings.AsortimanMaterijal });
        var byId = materials.ToDictionary(x => x.Sifra);
        await using var cn = CreateConnection(); await cn.OpenAsync();
        await using var tx = (SqlTransaction)await cn.BeginTransactionAsync();
        try
        {
            await LockOpenOrderAsync(cn, tx, nalogId);
            // Both the stored date and the new date must pass the period check, so an order cannot
            // be moved from or to a date that fails it.
            await ProductionPostingJournal.CheckPeriodAsync(cn, tx, existing.Datum);
            await ProductionPostingJournal.CheckPeriodAsync(cn, tx, datum);

            using var c = new SqlCommand("UPDATE ProizvodnjaNalog SET JedinicaID=@j,Datum=@d,Napomena=@n WHERE NalogID=@id", cn, tx);
            c.Parameters.AddWithValue("@j", unitId); c.Parameters.AddWithValue("@d", datum); c.Parameters.AddWithValue("@n", napomena ?? ""); c.Parameters.AddWithValue("@id", nalogId); await c.ExecuteNonQueryAsync();
            // Deleting and re-inserting resets any actual quantities saved earlier back to the
            // planned values.
            c.CommandText = "DELETE ProizvodnjaNalogGP WHERE NalogID=@id; DELETE ProizvodnjaNalogMaterijal WHERE NalogID=@id"; c.Parameters.Clear(); c.Parameters.AddWithValue("@id", nalogId); await c.ExecuteNonQueryAsync();
            var agg = new Dictionary<(string, int), (decimal q, decimal p, string naziv, string jmj)>(); int rGp = 0; decimal plan = 0;
            foreach (var ch in selected)
            {
                // Unlike creation, an unknown recipe here fails with a message that names its id.
                var r = recipes.FirstOrDefault(x => x.ReceptId == ch.ReceptId) ?? throw new InvalidOperationException($"Sastavnica {ch.ReceptId} nije pronađena.");
                var norm = ch.Kolicina / (r.Kolicina <= 0 ? 1 : r.Kolicina); decimal row = 0;
                foreach (var l in r.Stavke)
                {
                    var q = l.Normativ * norm * (1 + l.Kalo / 100m); var price = byId.TryGetValue(l.MatId, out var m) ? m.Cijena : l.Cijena; row += q * price;
                    var k = (l.TipMat, l.MatId); if (agg.TryGetValue(k, out var e)) agg[k] = (e.q + q, price, l.Naziv, l.Jmj); else agg[k] = (q, price, l.Naziv, l.Jmj);
                }
                row += r.Troskovi.Sum(x => x.Iznos) * norm; plan += row;
                c.CommandText = "INSERT ProizvodnjaNalogGP VALUES(@id,@r,@rec,@s,@n,@j,@kp,@ks,@pv)"; c.Parameters.Clear(); c.Parameters.AddWithValue("@id", nalogId); c.Parameters.AddWithValue("@r", ++rGp); c.Parameters.AddWithValue("@rec", r.ReceptId); c.Parameters.AddWithValue("@s", r.SifRobGp); c.Parameters.AddWithValue("@n", r.NazivGp); c.Parameters.AddWithValue("@j", r.Jmj); c.Parameters.AddWithValue("@kp", ch.Kolicina); c.Parameters.AddWithValue("@ks", ch.Kolicina); c.Parameters.AddWithValue("@pv", Math.Round(row, 2)); await c.ExecuteNonQueryAsync();
            }
            int rMt = 0;
            foreach (var k in agg)
            {
                c.CommandText = "INSERT ProizvodnjaNalogMaterijal VALUES(@id,@r,@t,@m,@n,@j,@kp,@ks,@c)"; c.Parameters.Clear(); c.Parameters.AddWithValue("@id", nalogId); c.Parameters.AddWithValue("@r", ++rMt); c.Parameters.AddWithValue("@t", k.Key.Item1); c.Parameters.AddWithValue("@m", k.Key.Item2); c.Parameters.AddWithValue("@n", k.Value.naziv); c.Parameters.AddWithValue("@j", k.Value.jmj); c.Parameters.AddWithValue("@kp", k.Value.q); c.Parameters.AddWithValue("@ks", k.Value.q); c.Parameters.AddWithValue("@c", k.Value.p); await c.ExecuteNonQueryAsync();
            }
            c.CommandText = "UPDATE ProizvodnjaNalog SET PlanskiTrosak=@p,StvarniTrosak=@p WHERE NalogID=@id"; c.Parameters.Clear(); c.Parameters.AddWithValue("@p", Math.Round(plan, 2)); c.Parameters.AddWithValue("@id", nalogId); await c.ExecuteNonQueryAsync();
            await tx.CommitAsync();
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Validates the order in memory before connecting, then runs the period check, lock, identity
    /// check and save in that order under Serializable isolation, so the rows read stay stable
    /// until commit.
    /// </summary>
    public async Task SaveOrderActualsAsync(ProductionOrder n)
    {
        await ModuleAccess.DemandAsync("Materijalno", global::talriNix.Shared.Security.RightAction.Edit);
        ProductionCostMath.Validate(n);
        await EnsureSchemaAsync(); await using var cn = CreateConnection();
        await cn.OpenAsync();
        await using var tx = (SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            await ProductionPostingJournal.CheckPeriodAsync(cn, tx, n.Datum);
            await LockOpenOrderAsync(cn, tx, n.NalogId);
            await CheckOrderIdentityAsync(cn, tx, n);
            await SaveActualsInsideAsync(cn, tx, n);
            await tx.CommitAsync();
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Must run inside the caller's transaction. The update lock on the header row is held until
    /// that transaction ends, which blocks concurrent edits, closing or posting of the order.
    /// </summary>
    static async Task LockOpenOrderAsync(SqlConnection cn, SqlTransaction tx, int id)
    {
        using var c=new SqlCommand("SELECT Status,Knjizeno FROM ProizvodnjaNalog WITH(UPDLOCK,HOLDLOCK) WHERE NalogID=@id",cn,tx);
        c.Parameters.AddWithValue("@id",id);
        using var r=await c.ExecuteReaderAsync();
        if(!await r.ReadAsync())throw new InvalidOperationException("Radni nalog nije pronađen.");
        // Only an order whose status is exactly OTVOREN and that is not yet posted passes this
        // check; any other status, or Knjizeno being true, throws.
        if(r[0]?.ToString()!="OTVOREN"||Convert.ToBoolean(r[1]))throw new InvalidOperationException("Radni nalog je već knjižen ili storniran. Osvježi listu.");
    }
}
