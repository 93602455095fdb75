/*
 * Reads and writes a firm's payroll contracts and tax cards, and turns gross pay into net pay. The
 * contract and tax-card methods call EnsureReadyAsync before opening their own connection to
 * PayrollDatabase, and the methods that write call ModuleAccess.DemandAsync before that. Saving a
 * contract entered as a net amount goes through FindGrossForNetAsync, which loads the contribution
 * and tax rates from Rates and Tax and searches for the matching gross. CalculatePreviewAsync
 * applies the same rates and the same net formula, and also adds employer contributions.
 */
using talriNix.Data;
using talriNix.Models;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace talriNix.Services;

public sealed partial class PayrollService
{
    /// <summary>
    /// Returns every contract whose worker belongs to the current firm, each with the worker's
    /// display name built from surname and first name.
    /// </summary>
    public async Task<List<PayrollContractRow>> GetContractsAsync()
    {
        // The value returned by EnsureReadyAsync is bound to @f, so only workers whose FirmaID
        // matches it are listed.
        var fid = await EnsureReadyAsync();
        var list = new List<PayrollContractRow>();
        await using var cn = DbConnectionFactory.Create(AppSession.Config, PayrollDatabase);
        await cn.OpenAsync();
        // The rows are sorted by surname, then first name, then newest DatumOd first, so each
        // worker's latest contract comes before the older ones.
        await using var c = new SqlCommand("""
SELECT u.*, r.Prezime+' '+r.Ime Radnik
FROM dbo.PlateUgovori u JOIN dbo.PlateRadnici r ON r.ID=u.RadnikID
WHERE r.FirmaID=@f ORDER BY r.Prezime,r.Ime,u.DatumOd DESC
""", cn);

        c.Parameters.AddWithValue("@f", fid);
        await using var r = await c.ExecuteReaderAsync();
        // Nullable columns are checked against DBNull before they are converted. Optional numbers
        // and DatumDo become null, and RadnoMjesto and Napomena become empty strings.
        while (await r.ReadAsync()) list.Add(new()
        {
            ID = Convert.ToInt32(r["ID"]),
            RadnikID = Convert.ToInt32(r["RadnikID"]),
            Radnik = r["Radnik"].ToString() ?? "",
            TipUgovora = r["TipUgovora"].ToString() ?? "Neodređeno",
            TipObracuna = r["TipObracuna"].ToString() ?? "Mjesecni",
            PlataBruto = Convert.ToDecimal(r["PlataBruto"]),
            NacinUnosaPlate = r["NacinUnosaPlate"].ToString() ?? "Bruto",
            CiljnaNetoPlata = r["CiljnaNetoPlata"] == DBNull.Value ? null : Convert.ToDecimal(r["CiljnaNetoPlata"]),
            SatnicaBruto = r["SatnicaBruto"] == DBNull.Value ? null : Convert.ToDecimal(r["SatnicaBruto"]),
            DnevnicaBruto = r["DnevnicaBruto"] == DBNull.Value ? null : Convert.ToDecimal(r["DnevnicaBruto"]),
            BrojSati = Convert.ToInt32(r["BrojSati"]),
            BrojDana = Convert.ToDecimal(r["BrojDana"]),
            MinuliRadProcenat = r["MinuliRadProcenat"] == DBNull.Value ? null : Convert.ToDecimal(r["MinuliRadProcenat"]),
            DatumOd = Convert.ToDateTime(r["DatumOd"]),
            DatumDo = r["DatumDo"] == DBNull.Value ? null : Convert.ToDateTime(r["DatumDo"]),
            RadnoMjesto = r["RadnoMjesto"] == DBNull.Value ? "" : r["RadnoMjesto"].ToString() ?? "",
            Napomena = r["Napomena"] == DBNull.Value ? "" : r["Napomena"].ToString() ?? ""
        });
        return list;
    }

    public async Task SaveContractAsync(PayrollContract c)
    {
        await ModuleAccess.DemandAsync("Ostalo2", talriNix.Shared.Security.RightAction.Create);
        await EnsureReadyAsync();
        await using var cn = DbConnectionFactory.Create(AppSession.Config, PayrollDatabase);
        await cn.OpenAsync();

        // If a NET target is provided, back-compute the equivalent gross for storage.
        if (c.NacinUnosaPlate == "Neto" && c.CiljnaNetoPlata is { } target)
            c.PlataBruto = await FindGrossForNetAsync(c.RadnikID, target, c.MinuliRadProcenat);

        // An ID of 0 marks a new contract and selects the INSERT. Any other ID updates that row,
        // and the row keeps the same ID.
        string sql = c.ID == 0
            ? @"INSERT dbo.PlateUgovori(RadnikID,TipUgovora,TipObracuna,PlataBruto,NacinUnosaPlate,CiljnaNetoPlata,SatnicaBruto,DnevnicaBruto,BrojSati,BrojDana,MinuliRadProcenat,DatumOd,DatumDo,RadnoMjesto,Napomena)
VALUES(@r,@tu,@to,@pb,@nu,@cn,@sb,@db,@bs,@bd,@mr,@od,@do,@rm,@n)"
: @"UPDATE dbo.PlateUgovori SET RadnikID=@r,TipUgovora=@tu,TipObracuna=@to,PlataBruto=@pb,NacinUnosaPlate=@nu,CiljnaNetoPlata=@cn,SatnicaBruto=@sb,DnevnicaBruto=@db,BrojSati=@bs,BrojDana=@bd,MinuliRadProcenat=@mr,DatumOd=@od,DatumDo=@do,RadnoMjesto=@rm,Napomena=@n WHERE ID=@id";

        await using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@r", c.RadnikID);
        cmd.Parameters.AddWithValue("@tu", c.TipUgovora);
        cmd.Parameters.AddWithValue("@to", c.TipObracuna);
        cmd.Parameters.AddWithValue("@pb", c.PlataBruto);
        cmd.Parameters.AddWithValue("@nu", c.NacinUnosaPlate);
        // Optional values go to the database as DBNull, so SQL stores NULL instead of failing on a
        // null parameter.
        cmd.Parameters.AddWithValue("@cn", (object?)c.CiljnaNetoPlata ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@sb", (object?)c.SatnicaBruto ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@db", (object?)c.DnevnicaBruto ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@bs", c.BrojSati);
        cmd.Parameters.AddWithValue("@bd", c.BrojDana);
        cmd.Parameters.AddWithValue("@mr", (object?)c.MinuliRadProcenat ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@od", c.DatumOd);
        cmd.Parameters.AddWithValue("@do", (object?)c.DatumDo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@rm", (object?)c.RadnoMjesto ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@n", (object?)c.Napomena ?? DBNull.Value);
        // Only the UPDATE text refers to @id, so the INSERT is given no @id parameter.
        if (c.ID != 0)
            cmd.Parameters.AddWithValue("@id", c.ID);

        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Removes the contract row by ID. If no row has that ID, nothing changes and no error is
    /// raised.
    /// </summary>
    public async Task DeleteContractAsync(int id)
    {
        await ModuleAccess.DemandAsync("Ostalo2", talriNix.Shared.Security.RightAction.Create);
        await EnsureReadyAsync();
        await using var cn = DbConnectionFactory.Create(AppSession.Config, PayrollDatabase);
        await cn.OpenAsync();
        await using var c = new SqlCommand("DELETE dbo.PlateUgovori WHERE ID=@id", cn);
        c.Parameters.AddWithValue("@id", id);
        await c.ExecuteNonQueryAsync();
    }

    public async Task DeactivateContractAsync(int id, DateTime datumDo)
    {
        await ModuleAccess.DemandAsync("Ostalo2", talriNix.Shared.Security.RightAction.Create);
        await EnsureReadyAsync();
        await using var cn = DbConnectionFactory.Create(AppSession.Config, PayrollDatabase);
        await cn.OpenAsync();
        await using var c = new SqlCommand("UPDATE dbo.PlateUgovori SET DatumDo=@d WHERE ID=@id", cn);
        // Only the date part is stored, so any time of day in datumDo is dropped.
        c.Parameters.AddWithValue("@d", datumDo.Date);
        c.Parameters.AddWithValue("@id", id);
        await c.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns the current firm's tax cards, filtered and ordered the same way as the contracts.
    /// </summary>
    public async Task<List<PayrollTaxCard>> GetTaxCardsAsync()
    {
        var fid = await EnsureReadyAsync();
        var l = new List<PayrollTaxCard>();
        await using var cn = DbConnectionFactory.Create(AppSession.Config, PayrollDatabase);
        await cn.OpenAsync();
        await using var c = new SqlCommand("SELECT k.*,r.Prezime+' '+r.Ime Radnik FROM dbo.PlatePorezneKartice k JOIN dbo.PlateRadnici r ON r.ID=k.RadnikID WHERE r.FirmaID=@f ORDER BY r.Prezime,r.Ime,k.DatumOd DESC", cn);
        c.Parameters.AddWithValue("@f", fid);
        await using var r = await c.ExecuteReaderAsync();
        while (await r.ReadAsync()) l.Add(new()
        {
            ID = Convert.ToInt32(r["ID"]),
            RadnikID = Convert.ToInt32(r["RadnikID"]),
            Radnik = r["Radnik"].ToString() ?? "",
            OsnovniOdbitak = Convert.ToDecimal(r["OsnovniOdbitak"]),
            Faktor = Convert.ToDecimal(r["Faktor"]),
            BrojDjece = Convert.ToInt32(r["BrojDjece"]),
            FaktorDjeca = Convert.ToDecimal(r["FaktorDjeca"]),
            BrojUzdrzavanih = Convert.ToInt32(r["BrojUzdrzavanih"]),
            FaktorUzdrzavani = Convert.ToDecimal(r["FaktorUzdrzavani"]),
            DatumOd = Convert.ToDateTime(r["DatumOd"]),
            DatumDo = r["DatumDo"] == DBNull.Value ? null : Convert.ToDateTime(r["DatumDo"]),
            Napomena = r["Napomena"] == DBNull.Value ? "" : r["Napomena"].ToString() ?? ""
        });
        return l;
    }

    /// <summary>
    /// Inserts or updates a tax card. On insert it also closes the worker's open older cards, and
    /// both writes run in one transaction.
    /// </summary>
    public async Task SaveTaxCardAsync(PayrollTaxCard x)
    {
        await ModuleAccess.DemandAsync("Ostalo2", talriNix.Shared.Security.RightAction.Create);
        await EnsureReadyAsync();
        await using var cn = DbConnectionFactory.Create(AppSession.Config, PayrollDatabase);
        await cn.OpenAsync();
        await using var tr = await cn.BeginTransactionAsync();
        try
        {
            // This runs only for a new card. Each card of the same worker that has no DatumDo and
            // starts before the new DatumOd gets DatumDo set to the day before the new card
            // starts. This way the old card ends just before the new one begins.
            if (x.ID == 0)
            {
                await using var close = new SqlCommand("UPDATE dbo.PlatePorezneKartice SET DatumDo=DATEADD(day,-1,@od) WHERE RadnikID=@r AND DatumDo IS NULL AND DatumOd<@od", cn, (SqlTransaction)tr);
                close.Parameters.AddWithValue("@od", x.DatumOd);
                close.Parameters.AddWithValue("@r", x.RadnikID);
                await close.ExecuteNonQueryAsync();
            }
            string sql = x.ID == 0
                ? "INSERT dbo.PlatePorezneKartice(RadnikID,OsnovniOdbitak,Faktor,BrojDjece,FaktorDjeca,BrojUzdrzavanih,FaktorUzdrzavani,DatumOd,DatumDo,Napomena) VALUES(@r,@o,@f,@bd,@fd,@bu,@fu,@od,@do,@n)"
                : "UPDATE dbo.PlatePorezneKartice SET RadnikID=@r,OsnovniOdbitak=@o,Faktor=@f,BrojDjece=@bd,FaktorDjeca=@fd,BrojUzdrzavanih=@bu,FaktorUzdrzavani=@fu,DatumOd=@od,DatumDo=@do,Napomena=@n WHERE ID=@id";
            // The command is bound to the same transaction as the closing UPDATE. If the insert
            // fails, the closed cards are restored on rollback.
            await using var c = new SqlCommand(sql, cn, (SqlTransaction)tr);
            c.Parameters.AddWithValue("@r", x.RadnikID);
            c.Parameters.AddWithValue("@o", x.OsnovniOdbitak);
            c.Parameters.AddWithValue("@f", x.Faktor);
            c.Parameters.AddWithValue("@bd", x.BrojDjece);
            c.Parameters.AddWithValue("@fd", x.FaktorDjeca);
            c.Parameters.AddWithValue("@bu", x.BrojUzdrzavanih);
            c.Parameters.AddWithValue("@fu", x.FaktorUzdrzavani);
            c.Parameters.AddWithValue("@od", x.DatumOd);
            c.Parameters.AddWithValue("@do", (object?)x.DatumDo ?? DBNull.Value);
            c.Parameters.AddWithValue("@n", (object?)x.Napomena ?? DBNull.Value);
            if (x.ID != 0)
                c.Parameters.AddWithValue("@id", x.ID);
            await c.ExecuteNonQueryAsync();
            // If any step throws, the catch rolls back and rethrows, so the caller still sees the
            // original exception.
            await tr.CommitAsync();
        }
        catch { await tr.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Loads the contribution percentages that are active on date d: AktivnaOd is on or before d,
    /// and AktivnaDo is either empty or on or after d. They come back in ID order.
    /// </summary>
    private async Task<(List<decimal> worker, List<decimal> employer)> Rates(DateTime d)
    {
        await EnsureReadyAsync();
        var wr = new List<decimal>();
        var er = new List<decimal>();
        await using var cn = DbConnectionFactory.Create(AppSession.Config, PayrollDatabase);
        await cn.OpenAsync();
        await using var c = new SqlCommand("SELECT Procenat,Tip FROM dbo.PlateDoprinosi WHERE EntitetID=1 AND AktivnaOd<=@d AND (AktivnaDo IS NULL OR AktivnaDo>=@d) ORDER BY ID", cn);
        c.Parameters.AddWithValue("@d", d);
        await using var r = await c.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // Rows whose Tip is exactly "Radnik" go to the worker list. Every other Tip value,
            // including an empty one, goes to the employer list.
            if ((r["Tip"].ToString() ?? "") == "Radnik") wr.Add(Convert.ToDecimal(r["Procenat"])); else er.Add(Convert.ToDecimal(r["Procenat"]));
        }
        return (wr, er);
    }

    /// <summary>
    /// Returns the tax percentage active on date d. If several rows overlap, the one with the
    /// latest AktivnaOd wins.
    /// </summary>
    private async Task<decimal> Tax(DateTime d)
    {
        await EnsureReadyAsync();
        await using var cn = DbConnectionFactory.Create(AppSession.Config, PayrollDatabase);
        await cn.OpenAsync();
        await using var c = new SqlCommand("SELECT TOP 1 Procenat FROM dbo.PlatePorezi WHERE EntitetID=1 AND AktivnaOd<=@d AND (AktivnaDo IS NULL OR AktivnaDo>=@d) ORDER BY AktivnaOd DESC", cn);
        c.Parameters.AddWithValue("@d", d);
        var o = await c.ExecuteScalarAsync();
        // ExecuteScalarAsync returns null when no row matches, and the rate then falls back to 10.
        return Convert.ToDecimal(o ?? 10m);
    }

    /// <summary>
    /// Finds the required gross for a target net salary by bisection.
    /// </summary>
    public async Task<decimal> FindGrossForNetAsync(int workerId, decimal targetNet, decimal? minuliOverride = null)
    {
        // Resolve the worker's deductions and current rates once, then iterate purely
        // over this cached state.
        var workers = await GetWorkersAsync(true);
        // First throws InvalidOperationException if the worker list has no entry with this ID.
        var w = workers.First(x => x.ID == workerId);
        var rates = await Rates(DateTime.Today);
        var tax = await Tax(DateTime.Today);
        // A percentage passed to this method overrides the worker's stored MinuliRad. Passing null
        // uses the stored value.
        var mr = minuliOverride ?? w.MinuliRad;

        // Computes the net pay for base b using the same steps as CalculatePreviewAsync but
        // without employer contributions. Each worker contribution is computed on the full gross
        // and passed through Z separately, then the results are summed. The tax base cannot go
        // below zero.
        decimal NetFor(decimal b)
        {
            var minuliIznos = Z(b * mr / 100);
            var gross = b + minuliIznos;
            var radnik = rates.worker.Sum(x => Z(gross * x / 100));
            var osnovica = Math.Max(0, gross - radnik - w.LicniOdbitak);
            var porez = Z(osnovica * tax / 100);
            return gross - radnik - porez;
        }

        decimal lo = 0;
        // The search interval starts at zero. The upper end is three times the target, or 1000 if
        // that is larger: a target of 800 gives hi = 2400.
        decimal hi = Math.Max(targetNet * 3, 1000);
        // This loop doubles hi until NetFor(hi) reaches the target, at most 10 times. A target
        // that is still out of reach after that leaves hi as it is, and the search then settles
        // near that upper end.
        for (var i = 0; i < 10 && NetFor(hi) < targetNet; i++, hi *= 2) { }
        // There are 60 halvings. Starting from 2400, the interval shrinks to about 2400 / 2^60,
        // which is far below a cent. The search relies on NetFor growing as b grows.
        for (var i = 0; i < 60; i++)
        {
            var mid = (lo + hi) / 2;
            if (NetFor(mid) < targetNet) lo = mid; else hi = mid;
        }
        // The midpoint of the final interval is passed through Z and returned as the gross base.
        return Z((lo + hi) / 2);
    }

    /// <summary>
    /// Breaks a gross base down into each intermediate amount, using the rates active today.
    /// </summary>
    public async Task<PayrollCalculatorResult> CalculatePreviewAsync(decimal grossBase, decimal minuliProc, decimal licniOdbitak)
    {
        await EnsureReadyAsync();
        var rates = await Rates(DateTime.Today);
        var tax = await Tax(DateTime.Today);
        // Example: with grossBase 1000 and minuliProc 2, minuli is Z(20), and gross is 1000 plus
        // that amount.
        var minuli = Z(grossBase * minuliProc / 100);
        var gross = grossBase + minuli;
        var worker = rates.worker.Sum(x => Z(gross * x / 100));
        // If the personal deduction is larger than gross minus contributions, the tax base is
        // clamped to 0, so no tax is charged.
        var tOsnova = Math.Max(0m, gross - worker - licniOdbitak);
        var porez = Z(tOsnova * tax / 100);
        var neto = gross - worker - porez;
        // Employer contributions use the same gross but do not reduce neto. They only raise
        // UkupniTrosak, which is gross plus employer contributions.
        var employer = rates.employer.Sum(x => Z(gross * x / 100));
        return new()
        {
            BrutoBaza = grossBase,
            MinuliRadIznos = minuli,
            Bruto = gross,
            DoprinosiRadnik = worker,
            PoreznaOsnovica = tOsnova,
            Porez = porez,
            Neto = neto,
            DoprinosiPoslodavac = employer,
            UkupniTrosak = gross + employer
        };
    }
}
