/*
 * Posts a locked payroll calculation to the general ledger as one balanced journal, and reads the
 * posting-account map and contribution rates. PostToGeneralLedgerAsync totals the calculation's
 * items into debit and credit lines and resolves each line's account from GetPostingAccountsAsync.
 * It merges the lines by account and checks that they balance before it touches the database.
 * Then, in one transaction on the company database, it rechecks the calculation under lock, takes
 * the next journal number, writes the header and lines, and stamps that number back on the
 * calculation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using talriNix.Data;
using talriNix.Models;
using talriNix.Shared.Security;

namespace talriNix.Services;

public sealed partial class PayrollService
{
    public async Task<int> PostToGeneralLedgerAsync(int oid)
    {
        // The right is demanded before any data is read, so a caller without edit access fails
        // before any query runs.
        await ModuleAccess.DemandAsync("Ostalo2", RightAction.Edit);
        int fid = await EnsureReadyAsync();
        Firma f = AppSession.Firma;
        var calculations = await GetCalculationsAsync();
        var cal = calculations.FirstOrDefault(x => x.ID == oid) ?? throw new InvalidOperationException("Obračun nije pronađen.");
        // These checks use a list read outside the transaction; the same checks are repeated under
        // lock in the transaction because the row can change in between.
        if (cal.Status != "Zaključan") throw new InvalidOperationException("Obračun mora biti zaključan prije knjiženja.");
        if (cal.BrNal != null) throw new InvalidOperationException($"Obračun je već knjižen u nalog {cal.BrNal}.");
        var items = await GetCalculationItemsAsync(oid);
        if (items.Count == 0) throw new InvalidOperationException("Nema stavki za knjiženje.");
        var accounts = await GetPostingAccountsAsync();
        decimal bruto = items.Sum(x => x.Bruto), neto = items.Sum(x => x.Neto), porez = items.Sum(x => x.Porez), pioR = items.Sum(x => x.PIOradnik), zdrR = items.Sum(x => x.ZdravstvoRadnik), czR = items.Sum(x => x.NezaposlenostRadnik);
        decimal poslDoprinosi = items.Sum(x => x.DoprinosiPoslodavac), pioP = items.Sum(x => x.PIOPoslodavac), zdrP = items.Sum(x => x.ZdravstvoPoslodavac), czP = items.Sum(x => x.NezaposlenostPoslodavac);
        // Incomes outside gross are split by name: a name containing both "obrok" and "prevoz" is
        // counted in both sums, while ostaleNaknade takes only names containing neither.
        decimal topliObrok = items.SelectMany(x => x.Prihodi).Where(x => !x.UlaziUBruto && x.Naziv.Contains("obrok", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Iznos);
        decimal prevoz = items.SelectMany(x => x.Prihodi).Where(x => !x.UlaziUBruto && x.Naziv.Contains("prevoz", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Iznos);
        decimal ostaleNaknade = items.SelectMany(x => x.Prihodi).Where(x => !x.UlaziUBruto && !x.Naziv.Contains("obrok", StringComparison.OrdinalIgnoreCase) && !x.Naziv.Contains("prevoz", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Iznos);
        // Returns the first account whose Vrsta matches, using KontoMD when MD is true and
        // KontoPOT otherwise; an unmapped Vrsta yields "?", which is rejected only after the
        // balance check.
        string Konto((string Vrsta, bool MD) key) => accounts.FirstOrDefault(x => x.Vrsta == key.Vrsta) is { } acc ? (key.MD ? acc.KontoMD : acc.KontoPOT) : "?";
        // The base lines balance only when gross equals net plus tax plus the three worker
        // contributions.
        var lines = new List<(string Konto, decimal Duguje, decimal Potrazuje, string Opis)>
        {
            (Konto(("BrutoPlate", true)), bruto, 0, "Bruto plate"),
            (Konto(("NetoIsplata", false)), 0, neto, "Neto za isplatu"),
            (Konto(("PorezDohodak", false)), 0, porez, "Porez na dohodak"),
            (Konto(("PIOradnik", false)), 0, pioR, "PIO radnik"),
            (Konto(("ZdravstvoRadnik", false)), 0, zdrR, "Zdravstvo radnik"),
            (Konto(("NezaposlenostRadnik", false)), 0, czR, "Nezaposlenost radnik")
        };
        // One debit of the employer total is set against three per-fund credits, so this part
        // balances only if poslDoprinosi equals pioP + zdrP + czP.
        if (poslDoprinosi > 0)
        {
            lines.Add((Konto(("PIOPoslodavac", true)), poslDoprinosi, 0, "Doprinosi poslodavca"));
            lines.Add((Konto(("PIOPoslodavac", false)), 0, pioP, "PIO poslodavac"));
            lines.Add((Konto(("ZdravstvoPoslodavac", false)), 0, zdrP, "Zdravstvo poslodavac"));
            lines.Add((Konto(("NezaposlenostPosl", false)), 0, czP, "Nezaposlenost poslodavac"));
        }
        // Each allowance is posted as an equal debit and credit pair, so it never changes the
        // journal balance.
        if (topliObrok > 0) { lines.Add((Konto(("TopliObrok", true)), topliObrok, 0, "Topli obrok")); lines.Add((Konto(("TopliObrok", false)), 0, topliObrok, "Obaveze topli obrok")); }
        if (prevoz > 0) { lines.Add((Konto(("Prevoz", true)), prevoz, 0, "Prevoz")); lines.Add((Konto(("Prevoz", false)), 0, prevoz, "Obaveze prevoz")); }
        if (ostaleNaknade > 0) { lines.Add((Konto(("OstaleNaknade", true)), ostaleNaknade, 0, "Ostale naknade")); lines.Add((Konto(("OstaleNaknade", false)), 0, ostaleNaknade, "Obaveze ostale naknade")); }
        var dedTypes = (await GetDeductionTypesAsync()).ToDictionary(x => x.ID);
        foreach (var g in items.SelectMany(x => x.Obustave).GroupBy(x => x.VrstaID))
        {
            // Deductions are grouped by type, and groups summing to zero or less are skipped; the
            // description comes from the group's first entry.
            decimal sum = g.Sum(x => x.Iznos); if (sum <= 0) continue;
            // A type missing from the deduction types falls back to the fixed account in this
            // line.
            string k = dedTypes.TryGetValue(g.Key, out var dt) ? dt.KontoPOT : "4559";
            lines.Add((Konto(("NetoIsplata", true)), sum, 0, "Obustava: " + g.First().Naziv));
            lines.Add((k, 0, sum, "Obaveza obustave: " + g.First().Naziv));
        }
        // Amounts are merged per account and only then rounded half away from zero to two places,
        // and accounts left at zero on both sides are dropped; Item1 to Item4 are Konto, Duguje,
        // Potrazuje and Opis.
        var grouped = lines.GroupBy(x => x.Konto).Select(g => (g.Key, Math.Round(g.Sum(x => x.Duguje), 2, MidpointRounding.AwayFromZero), Math.Round(g.Sum(x => x.Potrazuje), 2, MidpointRounding.AwayFromZero), g.First().Opis)).Where(x => x.Item2 != 0 || x.Item3 != 0).ToList();
        // Because rounding is done per account, totals can drift: a debit of 100.005 rounds to
        // 100.01, while two credits of 50.0025 each round to 50.00, giving 100.01 against 100.00
        // and throwing here.
        if (grouped.Sum(x => x.Item2) != grouped.Sum(x => x.Item3)) throw new InvalidOperationException($"Nalog nije u ravnoteži. Duguje {grouped.Sum(x=>x.Item2):N2}, Potražuje {grouped.Sum(x=>x.Item3):N2}.");
        if (grouped.Any(x => x.Item1 == "?")) throw new InvalidOperationException("Konto za knjiženje plata nije definisan za sve stavke naloga.");
        // Ledger rows go to the company database f.Baza, while the calculation table is reached
        // through the bracketed PayrollDatabase name.
        await using var cn = DbConnectionFactory.Create(AppSession.Config, f.Baza);
        await cn.OpenAsync();
        await using var tr = await cn.BeginTransactionAsync();
        // The name is bracket-quoted with any ']' doubled, so the database name stays one
        // identifier.
        string payrollTable = "[" + PayrollDatabase.Replace("]", "]]") + "].dbo.PlateObracuni";
        int br;
        try
        {
            // UPDLOCK and HOLDLOCK keep the row locked until commit, so a concurrent post of the
            // same calculation waits and then finds BrNal set.
            await using (var check = new SqlCommand($"SELECT BrNal, Status FROM {payrollTable} WITH (UPDLOCK,HOLDLOCK) WHERE ID=@o AND FirmaID=@f", cn, (SqlTransaction)tr)) { check.Parameters.AddWithValue("@o", oid); check.Parameters.AddWithValue("@f", fid); await using var row = await check.ExecuteReaderAsync(); if (!await row.ReadAsync() || Convert.ToString(row["Status"]) != "Zaključan") throw new InvalidOperationException("Obračun mora biti zaključan prije knjiženja."); if (row["BrNal"] != DBNull.Value) throw new InvalidOperationException($"Obračun je već knjižen u nalog {row["BrNal"]}."); }
            // The range lock makes concurrent posts take numbers one after another; MAX+1 gives 1
            // on an empty table.
            await using (var cmdBr = new SqlCommand("SELECT ISNULL(MAX(BRNAL),0)+1 FROM dbo.OpisNaloga WITH (UPDLOCK,HOLDLOCK)", cn, (SqlTransaction)tr))
            {
                br = Convert.ToInt32(await cmdBr.ExecuteScalarAsync());
            }
            // The journal date is the locking date, or today when none is set.
            var dt = cal.DatumZakljucavanja ?? DateTime.Today;
            await using (var once = new SqlCommand("INSERT dbo.OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL,NAPOMENA) VALUES(@b,@d,@o,'PLAT',@n)", cn, (SqlTransaction)tr))
            {
                once.Parameters.AddWithValue("@b", br); once.Parameters.AddWithValue("@d", dt); once.Parameters.AddWithValue("@o", "Plate " + cal.Period); once.Parameters.AddWithValue("@n", "Automatsko knjiženje plata " + cal.Period); await once.ExecuteNonQueryAsync();
            }
            int r = 1;
            foreach (var line in grouped)
            {
                // Both datnal and valuta are bound to the same @d date.
                await using var cm = new SqlCommand("INSERT dbo.GlavnaKnjiga(brnal,rbr,datnal,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis,valuta,kurs) VALUES(@b,@r,@d,@k,'-',0,@du,@po,@bd,@o,@d,NULL)", cn, (SqlTransaction)tr);
                // Line numbers rise from 1 in grouped order; the document number is built like
                // PL-<year>-03, with the month padded to two digits.
                cm.Parameters.AddWithValue("@b", br); cm.Parameters.AddWithValue("@r", r++); cm.Parameters.AddWithValue("@d", dt); cm.Parameters.AddWithValue("@k", line.Item1); cm.Parameters.AddWithValue("@du", line.Item2); cm.Parameters.AddWithValue("@po", line.Item3); cm.Parameters.AddWithValue("@bd", $"PL-{cal.Godina}-{cal.Mjesec:00}"); cm.Parameters.AddWithValue("@o", line.Item4); await cm.ExecuteNonQueryAsync();
            }
            // The BrNal IS NULL condition means that a row count other than one throws, and the
            // catch then rolls back the header and lines.
            await using (var up = new SqlCommand($"UPDATE {payrollTable} SET BrNal=@b,BazaKnjizenja=@db WHERE ID=@o AND FirmaID=@f AND BrNal IS NULL", cn, (SqlTransaction)tr)) {
                up.Parameters.AddWithValue("@b", br); up.Parameters.AddWithValue("@db", f.Baza); up.Parameters.AddWithValue("@o", oid); up.Parameters.AddWithValue("@f", fid); if (await up.ExecuteNonQueryAsync() != 1) throw new InvalidOperationException("Oznaka knjiženja obračuna nije upisana."); }
        }
        catch { try { await tr.RollbackAsync(); } catch (InvalidOperationException) { } catch (SqlException) { } throw; }
        // Commit runs only after every insert and the stamp succeed; on any failure the catch
        // rolls back, ignores errors from the rollback itself, and rethrows the original
        // exception.
        await tr.CommitAsync();
        return br;
    }

    /// <summary>
    /// Reads this company's Vrsta-to-account map from the payroll database; GetString throws if any
    /// of the three columns is NULL.
    /// </summary>
    public async Task<List<PayrollPostingAccount>> GetPostingAccountsAsync()
    {
        int fid = await EnsureReadyAsync(); var l = new List<PayrollPostingAccount>();
        await using var cn = DbConnectionFactory.Create(AppSession.Config, PayrollDatabase);
        await cn.OpenAsync();
        await using var c = new SqlCommand("SELECT Vrsta,KontoMD,KontoPOT FROM dbo.PlateKontaGK WHERE FirmaID=@f ORDER BY Vrsta", cn);
        c.Parameters.AddWithValue("@f", fid); await using var r = await c.ExecuteReaderAsync();
        while (await r.ReadAsync()) l.Add(new PayrollPostingAccount { Vrsta = r.GetString(0), KontoMD = r.GetString(1), KontoPOT = r.GetString(2) });
        return l;
    }
    public async Task<List<PayrollRate>> GetRatesAsync()
    {
        await EnsureReadyAsync();
        var l = new List<PayrollRate>();
        await using var cn = DbConnectionFactory.Create(AppSession.Config, PayrollDatabase);
        await cn.OpenAsync();
        // Only rows with EntitetID 1 are read, with no company filter, ordered by Tip and then ID.
        await using var c = new SqlCommand("SELECT ID,EntitetID,Naziv,Procenat,Tip FROM dbo.PlateDoprinosi WHERE EntitetID=1 ORDER BY Tip,ID", cn);
        await using var r = await c.ExecuteReaderAsync();
        while (await r.ReadAsync()) l.Add(new PayrollRate { ID = r.GetInt32(0), EntitetID = r.GetInt32(1), Naziv = r.GetString(2), Procenat = r.GetDecimal(3), Tip = r.GetString(4) });
        return l;}
}
