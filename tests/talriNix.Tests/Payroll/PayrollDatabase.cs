using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using talriNix.Models;
using talriNix.Services;
using talriNix.Tests.Common;

namespace talriNix.Tests.Payroll;

/// <summary>
/// What the payroll tests share: talriNix_PLATE made by PayrollService for the fixture's company, and two workers
/// whose contract covers one month only, so that each test's calculation (its own year) holds its own workers.
/// The rates are the ones PayrollService stores: worker 17 + 12,5 + 1,5 %, employer 6 + 4 + 0,5 %, tax 10 %.
/// </summary>
public abstract class PayrollDatabase
{
    protected readonly DatabaseFixture Db;
    protected readonly PayrollService Svc = new();

    protected PayrollDatabase(DatabaseFixture db) { Db = db; db.UseAdmin(); }

    protected Task<int> ReadyAsync() => Svc.CreateDatabaseAndInitializeAsync();

    protected List<object[]> Rows(string database, string sql, params (string, object)[] args)
    {
        using var cn = Db.Open(database);
        using var cmd = new SqlCommand(sql, cn);
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v);
        using var rd = cmd.ExecuteReader();
        var rows = new List<object[]>();
        // GetValues fills each row in column order and puts DBNull.Value for NULL columns.
        while (rd.Read()) { var row = new object[rd.FieldCount]; rd.GetValues(row); rows.Add(row); }
        return rows;
    }

    /// <summary>A worker hired on the 1st of the month, its contract ending with the month, and a tax card of the given factor (3600 × factor / 12 a month).</summary>
    protected async Task<PayrollWorker> WorkerAsync(int year, int month, string prezime, string jmbg, PayrollContract contract,
        decimal taxFactor, int priorYears, string opcina, string sifraOpcine)
    {
        var from = new DateTime(year, month, 1);
        var w = new PayrollWorker
        {
            Ime = "Test", Prezime = prezime, JMBG = jmbg, DatumZaposlenja = from, DatumPocetkaMinulogRada = from,
            RanijiStazGodina = priorYears, Opcina = opcina, SifraOpcine = sifraOpcine, Grad = opcina,
            Banka = "Test banka", BrojRacuna = "13" + jmbg[..8], LicniOdbitak = 300m * taxFactor
        };
        contract.DatumOd = from;
        await Svc.SaveWorkerAsync(w, contract);
        var saved = await Svc.GetCurrentContractAsync(w.ID, from);
        // Closing the contract at month end keeps the worker out of any other month's calculation.
        // A start of 2024-03-01 ends on 2024-03-31.
        await Svc.DeactivateContractAsync(saved!.ID, from.AddMonths(1).AddDays(-1));
        // Faktor 1 plus FaktorDjeca factor − 1 gives the total factor. Factor 1.5 gives 0.5 for
        // children.
        await Svc.SaveTaxCardAsync(new PayrollTaxCard { RadnikID = w.ID, OsnovniOdbitak = 3600m, Faktor = 1m, FaktorDjeca = taxFactor - 1m, DatumOd = from });
        return w;
    }

    /// <summary>The pay types PayrollWorkerEditWindow offers under "Tip obračuna" and saves into the contract: monthly, hourly, daily.</summary>
    protected static string[] EditorPayTypes()
    {
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        var xaml = Xaml.Load("005_talriNix/src/Views/PayrollWorkerEditWindow.xaml");
        // The pay types come back in XAML order, and callers use index 1 as hourly.
        return xaml.Descendants().Single(e => (string?)e.Attribute(x + "Name") == "tipObr").Elements().Select(e => (string)e.Attribute("Content")!).ToArray();
    }

    /// <summary>
    /// The calculation of the given month (fund 174 h, paid on the 10th of the next month; the rates are in force from 2024) for
    /// A "Alić": monthly gross 2000,00, 5 years of earlier service (minuli rad 5 × 0,4 = 2 %), tax card factor 1,5 (allowance 450,00), Centar 077;
    /// B "Begić": hourly (the worker editor's hourly pay type) 8,50 × 160 h, no earlier service, factor 1 (allowance 300,00), Novi Grad 078.
    /// </summary>
    protected async Task<(int Id, PayrollWorker A, PayrollWorker B)> TwoWorkerCalculationAsync(int year, int month)
    {
        await ReadyAsync();
        var a = await WorkerAsync(year, month, "Alić", "1503985170008", new PayrollContract { PlataBruto = 2000m }, 1.5m, 5, "Centar", "077");
        // B's pay type is read from the editor, so the editor's labels and the type the service
        // calculates by hour must agree.
        var b = await WorkerAsync(year, month, "Begić", "0202990172007", new PayrollContract { TipObracuna = EditorPayTypes()[1], SatnicaBruto = 8.50m, BrojSati = 160 }, 1m, 0, "Novi Grad", "078");
        // The payment date is the 10th of the next month. For example, 03/2024 is paid on
        // 2024-04-10.
        var id = await Svc.CreateCalculationAsync(year, month, 174, new DateTime(year, month, 10).AddMonths(1));
        return (id, a, b);
    }

    protected async Task<PayrollCalculation> CalculationAsync(int id) => (await Svc.GetCalculationsAsync()).Single(x => x.ID == id);
}
