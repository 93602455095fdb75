/*
 * Reads and writes payroll data in SQL Server: it binds a worker's fields to command parameters,
 * finds the contract valid on a date, lists a firm's monthly calculations and builds a new one.
 * Each public method first calls EnsureReadyAsync, and the firm id it returns scopes the
 * firm-level queries. CreateCalculationAsync opens one transaction and passes that connection and
 * transaction to every private loader, so the calculation header and all its items are committed
 * together or all rolled back. Z and At are small helpers: Z rounds money to two decimals, and At
 * reads a rate by position with a zero default.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using talriNix.Data;
using talriNix.Models;

namespace talriNix.Services;

public sealed partial class PayrollService
{
    /// <summary>
    /// Binds every worker property to a fixed parameter name, so any SQL that uses this helper must
    /// refer to exactly these names. Nullable reference fields are mapped to DBNull.Value so the
    /// column gets SQL NULL rather than a parameter with no value.
    /// </summary>
    private static void AddWorkerParams(SqlCommand cmd, int fid, PayrollWorker w)
    {
        cmd.Parameters.AddWithValue("@f", fid);
        cmd.Parameters.AddWithValue("@i", w.Ime);
        cmd.Parameters.AddWithValue("@p", w.Prezime);
        cmd.Parameters.AddWithValue("@j", (object?)w.JMBG ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@dz", w.DatumZaposlenja);
        cmd.Parameters.AddWithValue("@a", (object?)w.Adresa ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@g", (object?)w.Grad ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@o", (object?)w.Opcina ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@so", (object?)w.SifraOpcine ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@k", (object?)w.Kanton ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@e", w.Entitet);
        cmd.Parameters.AddWithValue("@b", (object?)w.Banka ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@r", (object?)w.BrojRacuna ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@m", w.MinuliRad);
        cmd.Parameters.AddWithValue("@n", w.NormaRadniSati);
        cmd.Parameters.AddWithValue("@l", w.LicniOdbitak);
        cmd.Parameters.AddWithValue("@os", w.OsnovnaPlata);
        cmd.Parameters.AddWithValue("@ak", w.Aktivan);
        cmd.Parameters.AddWithValue("@vi", w.VrstaIsplate);
        cmd.Parameters.AddWithValue("@rsut", w.RadniSatiUT);
        cmd.Parameters.AddWithValue("@step", w.StepenUvecanja);
        cmd.Parameters.AddWithValue("@srmut", (object?)w.SifraRadnogMjestaUT ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@dut", w.DoprinosiPIOMIOzaUT);
        cmd.Parameters.AddWithValue("@ben", w.BeneficiraniStaz);
        cmd.Parameters.AddWithValue("@am", w.RacunajMinuliAutomatski);
        // .Date drops the time part, so only the calendar day is stored.
        cmd.Parameters.AddWithValue("@dm", w.DatumPocetkaMinulogRada.Date);
        cmd.Parameters.AddWithValue("@dp", (object?)w.DjevojackoPrezime ?? DBNull.Value);
        // The (object) cast lets the nullable date and DBNull.Value share one ?? expression; a
        // missing birth date becomes SQL NULL.
        cmd.Parameters.AddWithValue("@dr", w.DatumRodjenja?.Date ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@sp", (object?)w.Spol ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@em", (object?)w.Email ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ka", (object?)w.KontaktAdresa ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@pb", (object?)w.PostanskiBroj ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ss", (object?)w.StrucnaSprema ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ds", w.DnevnoRadnoSati);
        cmd.Parameters.AddWithValue("@dmin", w.DnevnoRadnoMinuta);
        cmd.Parameters.AddWithValue("@oo", (object?)w.OsnovaOsiguranja ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@zan", (object?)w.Zanimanje ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ssrm", (object?)w.StrucnaSpremaRM ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@oud", (object?)w.OsnovUplateDoprinosa ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@rsg", w.RanijiStazGodina);
        cmd.Parameters.AddWithValue("@rsm", w.RanijiStazMjeseci);
        cmd.Parameters.AddWithValue("@rsd", w.RanijiStazDana);
    }

    /// <summary>
    /// Picks the contract whose range contains the date, where a NULL DatumDo means open-ended. If
    /// several ranges overlap, the latest DatumOd wins: with one open contract starting in January
    /// and another starting in March, a June date returns the March contract.
    /// </summary>
    public async Task<PayrollContract?> GetCurrentContractAsync(int workerId, DateTime date)
    {
        await EnsureReadyAsync();
        await using SqlConnection cn = DbConnectionFactory.Create(AppSession.Config, PayrollDatabase);
        await cn.OpenAsync();
        await using SqlCommand cmd = new(@"SELECT TOP 1 * FROM dbo.PlateUgovori
WHERE RadnikID=@r AND DatumOd<=@d AND (DatumDo IS NULL OR DatumDo>=@d)
ORDER BY DatumOd DESC", cn);
        cmd.Parameters.AddWithValue("@r", workerId);
        cmd.Parameters.AddWithValue("@d", date);
        await using SqlDataReader r = await cmd.ExecuteReaderAsync();
        // Returns null when no contract covers the date.
        if (!await r.ReadAsync()) return null;
        // Columns that may be NULL are tested against DBNull first, because Convert.ToDecimal and
        // Convert.ToDateTime throw on DBNull. PlataBruto, BrojSati and BrojDana are converted
        // directly, so a NULL in any of them throws.
        PayrollContract c = new()
        {
            ID = Convert.ToInt32(r["ID"]),
            RadnikID = workerId,
            TipUgovora = r["TipUgovora"].ToString() ?? "",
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
        };
        return c;
    }

    /// <summary>
    /// Returns all calculations of the current firm, newest period first, ordered by year and then
    /// by month within the year.
    /// </summary>
    public async Task<List<PayrollCalculation>> GetCalculationsAsync()
    {
        int fid = await EnsureReadyAsync();
        List<PayrollCalculation> list = new();
        await using SqlConnection cn = DbConnectionFactory.Create(AppSession.Config, PayrollDatabase);
        await cn.OpenAsync();
        await using SqlCommand cmd = new("SELECT * FROM dbo.PlateObracuni WHERE FirmaID=@f ORDER BY Godina DESC,Mjesec DESC", cn);
        cmd.Parameters.AddWithValue("@f", fid);
        await using SqlDataReader r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(new()
        {
            ID = Convert.ToInt32(r["ID"]),
            FirmaID = fid,
            Godina = Convert.ToInt32(r["Godina"]),
            Mjesec = Convert.ToInt32(r["Mjesec"]),
            DatumObracuna = Convert.ToDateTime(r["DatumObracuna"]),
            DatumIsplate = r["DatumIsplate"] == DBNull.Value ? null : Convert.ToDateTime(r["DatumIsplate"]),
            Status = r["Status"].ToString() ?? "Radna",
            FondSatiMjeseca = Convert.ToInt32(r["FondSatiMjeseca"]),
            DatumZakljucavanja = r["DatumZakljucavanja"] == DBNull.Value ? null : Convert.ToDateTime(r["DatumZakljucavanja"]),
            BrNal = r["BrNal"] == DBNull.Value ? null : Convert.ToInt32(r["BrNal"])
        });
        return list;
    }

    /// <summary>
    /// Creates the calculation header for one year and month, then one item per eligible worker,
    /// inside a single transaction. It returns the new header id.
    /// </summary>
    public async Task<int> CreateCalculationAsync(int year, int month, int fundHours, DateTime? datumIsplate = null)
    {
        // The edit-rights check runs before any connection is opened, so a user without rights
        // changes nothing.
        await ModuleAccess.DemandAsync("Ostalo2", Shared.Security.RightAction.Edit);
        int fid = await EnsureReadyAsync();
        await using SqlConnection cn = DbConnectionFactory.Create(AppSession.Config, PayrollDatabase);
        await cn.OpenAsync();
        await using DbTransaction tr = await cn.BeginTransactionAsync();
        try
        {
            // One batch does the duplicate check, the insert and the id fetch. If the period
            // already exists, THROW raises a SqlException, and the catch rolls back and rethrows
            // it. SCOPE_IDENTITY returns the id generated by this insert only.
            await using SqlCommand c0 = new("IF EXISTS(SELECT 1 FROM dbo.PlateObracuni WHERE FirmaID=@f AND Godina=@g AND Mjesec=@m) THROW 50001,'Obračun za ovaj period već postoji.',1; INSERT dbo.PlateObracuni(FirmaID,Godina,Mjesec,FondSatiMjeseca,DatumIsplate) VALUES(@f,@g,@m,@fs,@di); SELECT CAST(SCOPE_IDENTITY() as int);", cn, (SqlTransaction)tr);
            c0.Parameters.AddWithValue("@f", fid);
            c0.Parameters.AddWithValue("@g", year);
            c0.Parameters.AddWithValue("@m", month);
            c0.Parameters.AddWithValue("@fs", fundHours);
            c0.Parameters.AddWithValue("@di", datumIsplate?.Date ?? (object)DBNull.Value);
            int oid = Convert.ToInt32(await c0.ExecuteScalarAsync());

            // Every loader receives the same connection and transaction, because SqlClient rejects
            // a command on a connection with a pending local transaction unless the command is
            // enlisted in it.
            List<PayrollWorker> workers = await LoadWorkersForTransaction(cn, (SqlTransaction)tr, fid);
            // Rates, tax and contracts are evaluated on the last day of the month; for example,
            // February in a leap year gives day 29.
            DateTime date = new(year, month, DateTime.DaysInMonth(year, month));
            // Contribution rates and tax are loaded once for entity id 1 and reused for every
            // worker.
            var rates = await LoadRates(cn, (SqlTransaction)tr, 1, date);
            decimal tax = await LoadTax(cn, (SqlTransaction)tr, 1, date);
            PayrollSettings payrollSettings = await LoadPayrollSettings(cn, (SqlTransaction)tr, fid);
            List<string> missingContracts = new();
            int inserted = 0;
            foreach (var w in workers)
            {
                // Skips workers hired after the period end or whose end date falls before the
                // first of the month. A worker who left mid-month is still calculated.
                if (w.DatumZaposlenja > date || (w.DatumPrestanka is not null && w.DatumPrestanka.Value < new DateTime(year, month, 1))) continue;
                var contract = await LoadContract(cn, (SqlTransaction)tr, w.ID, date);
                // Workers without a valid contract are collected by name so the error message can
                // list them.
                if (contract == null) { missingContracts.Add(w.ImePrezime); continue; }
                decimal licniOdbitak = await LicniOdbitakAsync(cn, (SqlTransaction)tr, w.ID, date);
                // With automatic seniority enabled, the percentage comes from AutoMinuliAsync
                // using the yearly rate in the settings. Otherwise the contract's percentage is
                // used, and the worker's own MinuliRad if the contract has none.
                decimal minuliProcenat = payrollSettings.AutomatskiMinuliRad
                    ? await AutoMinuliAsync(cn, (SqlTransaction)tr, w, date, payrollSettings.MinuliRadStopaGodisnje)
                    : (contract.MinuliRadProcenat ?? w.MinuliRad);
                var item = Calculate(oid, w, contract, rates.wr, rates.er, tax, fundHours, date, minuliProcenat, licniOdbitak);
                await InsertItem(cn, (SqlTransaction)tr, item);
                inserted++;
            }
            // Fails only when no item was written; if some workers lack contracts but others were
            // calculated, the calculation is still committed. The message is chosen in this order:
            // no active workers at all, then workers without contracts (listed by name), then no
            // one employed in the period. Throwing here also rolls back the header row.
            if (inserted == 0)
                throw new InvalidOperationException(workers.Count == 0
                    ? "Nema aktivnih radnika za ovu firmu."
                    : missingContracts.Count > 0
                        ? "Nijedan radnik nema aktivan ugovor za odabrani period.\n\nRadnici bez važećeg ugovora: " + string.Join(", ", missingContracts) + "\n\nOtvorite Plate → Ugovori i unesite/aktivirajte ugovor koji važi u tom mjesecu."
                        : "Nema radnika koji su zaposleni u odabranom periodu.");
            // The commit happens only after every item insert has succeeded.
            await tr.CommitAsync();
            return oid;
        }
        catch { await tr.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Loads only the firm's workers flagged Aktivan=1 and maps each row through ReadWorker.
    /// </summary>
    private async Task<List<PayrollWorker>> LoadWorkersForTransaction(SqlConnection cn, SqlTransaction tr, int fid)
    {
        List<PayrollWorker> l = new();
        await using SqlCommand c = new("SELECT * FROM dbo.PlateRadnici WHERE FirmaID=@f AND Aktivan=1", cn, tr);
        c.Parameters.AddWithValue("@f", fid);
        await using var r = await c.ExecuteReaderAsync();
        while (await r.ReadAsync()) l.Add(ReadWorker(r));
        return l;
    }

    /// <summary>
    /// Uses the same validity query as GetCurrentContractAsync but fills only the fields the
    /// calculation uses; ID, TipUgovora, the dates and the texts are left at their defaults.
    /// </summary>
    private async Task<PayrollContract?> LoadContract(SqlConnection cn, SqlTransaction tr, int id, DateTime d)
    {
        await using SqlCommand c = new(@"SELECT TOP 1 * FROM dbo.PlateUgovori
WHERE RadnikID=@r AND DatumOd<=@d AND (DatumDo IS NULL OR DatumDo>=@d)
ORDER BY DatumOd DESC", cn, tr);
        c.Parameters.AddWithValue("@r", id);
        c.Parameters.AddWithValue("@d", d);
        await using var r = await c.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        PayrollContract k = new()
        {
            RadnikID = id,
            TipObracuna = r["TipObracuna"].ToString() ?? "Mjesecni",
            PlataBruto = Convert.ToDecimal(r["PlataBruto"]),
            SatnicaBruto = r["SatnicaBruto"] == DBNull.Value ? null : Convert.ToDecimal(r["SatnicaBruto"]),
            DnevnicaBruto = r["DnevnicaBruto"] == DBNull.Value ? null : Convert.ToDecimal(r["DnevnicaBruto"]),
            BrojSati = Convert.ToInt32(r["BrojSati"]),
            BrojDana = Convert.ToDecimal(r["BrojDana"]),
            MinuliRadProcenat = r["MinuliRadProcenat"] == DBNull.Value ? null : Convert.ToDecimal(r["MinuliRadProcenat"]),
        };
        return k;
    }

    /// <summary>
    /// Splits the active contribution rates by Tip: rows marked "Radnik" go to the worker list and
    /// every other value goes to the employer list. ORDER BY ID fixes the order within each list,
    /// which matters to code that reads rates by position, as At does.
    /// </summary>
    private async Task<(List<decimal> wr, List<decimal> er)> LoadRates(SqlConnection cn, SqlTransaction tr, int eid, DateTime d)
    {
        List<decimal> wr = new(), er = new();
        await using SqlCommand c = new("SELECT Procenat,Tip FROM dbo.PlateDoprinosi WHERE EntitetID=@e AND AktivnaOd<=@d AND (AktivnaDo IS NULL OR AktivnaDo>=@d) ORDER BY ID", cn, tr);
        c.Parameters.AddWithValue("@e", eid);
        c.Parameters.AddWithValue("@d", d);
        await using var r = await c.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            if ((r["Tip"].ToString() ?? "") == "Radnik") wr.Add(Convert.ToDecimal(r["Procenat"])); else er.Add(Convert.ToDecimal(r["Procenat"]));
        }
        return (wr, er);
    }

    /// <summary>
    /// Takes the newest active tax rate. If no row matches, ExecuteScalar returns null and 10 is
    /// used instead, but a row holding NULL in Procenat makes Convert.ToDecimal throw.
    /// </summary>
    private async Task<decimal> LoadTax(SqlConnection cn, SqlTransaction tr, int eid, DateTime d)
    {
        await using SqlCommand c = new("SELECT TOP 1 Procenat FROM dbo.PlatePorezi WHERE EntitetID=@e AND AktivnaOd<=@d AND (AktivnaDo IS NULL OR AktivnaDo>=@d) ORDER BY AktivnaOd DESC", cn, tr);
        c.Parameters.AddWithValue("@e", eid);
        c.Parameters.AddWithValue("@d", d);
        object? res = await c.ExecuteScalarAsync();
        return Convert.ToDecimal(res ?? 10m);
    }

    /// <summary>
    /// Rounds half away from zero rather than to even: 1.005 becomes 1.01 and -1.005 becomes -1.01,
    /// where banker's rounding would give 1.00.
    /// </summary>
    private static decimal Z(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Returns 0 for a position past the end of the list, so with two rates At(x, 3) is 0 rather
    /// than an exception.
    /// </summary>
    private static decimal At(List<decimal> x, int i) => i < x.Count ? x[i] : 0;
}
