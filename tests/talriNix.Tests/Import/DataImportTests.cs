/*
 * Writes CSV and XLSX files into a per-test temporary folder, reads them with TabularImportReader
 * and has DataImportService map, validate and import them. Load combines the read with AutoMap, so
 * each test keeps one DataTable and one column map across several ExecuteAsync calls. Between runs
 * the tests edit the table to show how each mode treats a changed or emptied cell. Results are
 * checked on the returned counters and directly in the company tables.
 */
using System.Data;
using ClosedXML.Excel;
using talriNix.Models;
using talriNix.Services;
using talriNix.Tests.Common;
using talriNix.Tests.Finance;
using Xunit;

namespace talriNix.Tests.Import;

/// <summary>Podešavanja › Uvoz podataka: DataImportWindow reads the file with TabularImportReader, maps its columns with
/// DataImportService.AutoMap, checks it with Validate and imports it with ExecuteAsync in the mode chosen.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class DataImportTests : FinanceDatabase, IDisposable
{
    readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("talrinix-import-");
    readonly DataImportService _svc = new();

    public DataImportTests(DatabaseFixture db) : base(db) { }
    public void Dispose() => _dir.Delete(true);

    static DataImportTarget Target(string key) => DataImportService.Targets.Single(t => t.Key == key);

    (TabularImportData Data, Dictionary<string, string> Map) Load(string file, DataImportTarget target)
    {
        var data = TabularImportReader.Read(Path.Combine(_dir.FullName, file));
        // AutoMap receives the file's column names and returns a map from target field to file
        // column, for example field Jib to header JIB.
        return (data, _svc.AutoMap(target, data.Table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
    }

    /// <summary>
    /// Only the file name is returned, because Load joins it with the folder.
    /// </summary>
    string Csv(string name, string text) { var path = Path.Combine(_dir.FullName, name); File.WriteAllText(path, text); return name; }

    [Fact]
    public async Task Partners_from_csv_are_checked_without_writing_then_added_then_updated()
    {
        // A unique name and JIB let the partner be found again by name in the shared database.
        var (name, jib) = ("Kupac " + Unique("") + " d.o.o.", "4200000" + NextId());
        var target = Target("KOMITENTI");
        var (data, map) = Load(Csv("kupci.csv", $"Naziv;JIB;Adresa;Mjesto\n\"{name}\";{jib};Titova 1;Sarajevo\n"), target);
        Assert.Equal(("Naziv", "JIB", "Adresa"), (map["Naziv"], map["Jib"], map["Adresa"]));
        object Count() => Scalar("SELECT COUNT(*) FROM dbo.Komitenti WHERE TIP='K' AND NAZ1=@n", ("@n", name))!;

        var check = await _svc.ExecuteAsync(data.Table, target, map, DataImportMode.ValidateOnly, "kupci.csv");
        // ValidateOnly counts the row as skipped and writes nothing.
        Assert.Equal((1, 0), (check.Skipped, check.Inserted));
        Assert.Equal(0, Count());

        Assert.Equal(1, (await _svc.ExecuteAsync(data.Table, target, map, DataImportMode.AddOnly, "kupci.csv")).Inserted);
        Assert.Equal(1, Count());
        Assert.Equal((jib, "Titova 1", "Sarajevo"), Partner(name));

        data.Table.Rows[0]["Adresa"] = "Ferhadija 2";
        // With only the address changed, AddOnly leaves the existing partner alone and counts the
        // row as skipped.
        Assert.Equal(1, (await _svc.ExecuteAsync(data.Table, target, map, DataImportMode.AddOnly, "kupci.csv")).Skipped);
        Assert.Equal("Titova 1", Partner(name).Item2);
        var update = await _svc.ExecuteAsync(data.Table, target, map, DataImportMode.AddAndUpdate, "kupci.csv");
        Assert.Equal((1, 0), (update.Updated, update.Inserted));
        Assert.Equal((jib, "Ferhadija 2", "Sarajevo"), Partner(name));
        // The newest history row comes first, so row 0 is the AddAndUpdate run just made, logged
        // with file name, mode, update count and status.
        var log = (await _svc.LoadHistoryAsync()).Rows[0];
        Assert.Equal(("kupci.csv", "AddAndUpdate", 1, "OK"), (log["Fajl"], log["Rezim"], log["Izmijenjeno"], log["Status"]));

        // In an update run an emptied JIB cell keeps the stored JIB rather than clearing it, as
        // the next check shows.
        data.Table.Rows[0]["JIB"] = "";
        await _svc.ExecuteAsync(data.Table, target, map, DataImportMode.AddAndUpdate, "kupci.csv");
        Assert.Equal(jib, Partner(name).Item1);
    }

    (string, string, string) Partner(string name)
    {
        // PDVBROJ holds the imported JIB, NAZ4 the address and NAZ5 the place, as the assertions
        // pair them.
        var r = Rows("SELECT PDVBROJ,NAZ4,NAZ5 FROM dbo.Komitenti WHERE TIP='K' AND NAZ1=@n", ("@n", name)).Single();
        return ((string)r[0], (string)r[1], (string)r[2]);
    }

    [Fact]
    public async Task A_partner_row_without_a_name_is_reported_and_nothing_is_imported()
    {
        var name = "Dobavljac " + Unique("");
        var target = Target("KOMITENTI");
        // This file separates with commas where the first one used semicolons, and its second data
        // row has no name.
        var (data, map) = Load(Csv("dobavljaci.csv", $"NAZIV,JIB\n{name},4200000{NextId()}\n,4200000{NextId()}\n"), target);

        var rows = _svc.Validate(data.Table, target, map);
        // RowNumber counts the header as row 1, so the second data row is row 3.
        Assert.Equal(("OK", "GREŠKA", 3, "Prazno: Naziv"), (rows[0].Status, rows[1].Status, rows[1].RowNumber, rows[1].Message));
        // A single error row makes the whole import throw, and the count check shows that the
        // valid first row was not written either.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _svc.ExecuteAsync(data.Table, target, map, DataImportMode.AddAndUpdate, "dobavljaci.csv"));
        Assert.Equal(0, Scalar("SELECT COUNT(*) FROM dbo.Komitenti WHERE NAZ1=@n", ("@n", name)));
    }

    [Fact]
    public async Task Goods_from_xlsx_take_the_row_with_stock_where_rows_share_a_barcode()
    {
        var (a, b, c) = (Unique("A"), Unique("B"), Unique("C"));
        using (var book = new XLWorkbook())
        {
            var ws = book.AddWorksheet("Artikli");
            // Barcode a appears bare with zero stock and again in quotes with stock 5; barcode c
            // appears twice, both times with stock.
            object[][] rows = [["BARKOD", "NAZIV", "NC", "KOLICINA"], [a, "Stari " + a, 1.5, 0], [$"\"{a}\"", "Artikal " + a, 1.5, 5], [b, "Artikal " + b, 2, 0],
                [c, "Prvi " + c, 1, 3], [c, "Drugi " + c, 1, 4]];
            // Strings go in as text and every other value as a double, so numeric cells read back
            // as numbers.
            for (int r = 0; r < rows.Length; r++)
                for (int col = 0; col < rows[r].Length; col++)
                    ws.Cell(r + 1, col + 1).Value = rows[r][col] is string s ? s : Convert.ToDouble(rows[r][col]);
            book.SaveAs(Path.Combine(_dir.FullName, "artikli.xlsx"));
        }
        var target = Target("ROBA");
        var (data, map) = Load("artikli.xlsx", target);
        Assert.Equal(5, data.Table.Rows.Count);

        var check = _svc.Validate(data.Table, target, map);
        // The expected statuses are: the stale a row skipped, the quoted a row chosen, b valid,
        // and both c rows errors because both carry stock.
        Assert.Equal(new[] { "PRESKOČENO", "OK", "OK", "GREŠKA", "GREŠKA" }, check.Select(x => x.Status));
        Assert.Contains("izabran je ovaj red", check[1].Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => _svc.ExecuteAsync(data.Table, target, map, DataImportMode.AddAndUpdate, "artikli.xlsx"));

        // Rows are deleted from the higher index down so that index 3 still points at its row;
        // AcceptChanges then removes both from the table.
        data.Table.Rows[4].Delete(); data.Table.Rows[3].Delete(); data.Table.AcceptChanges();
        var result = await _svc.ExecuteAsync(data.Table, target, map, DataImportMode.AddAndUpdate, "artikli.xlsx");
        // a and b are inserted, and the stale a row is skipped with a message that names a.
        Assert.Equal((2, 1), (result.Inserted, result.Skipped));
        Assert.Contains(result.Messages, m => m.Contains(a));
        // Only one goods row exists for a, named after the stocked row, and its barcode is stored
        // without the quotes.
        Assert.Equal(new object[] { "Artikal " + a }, Rows("SELECT NAZIV FROM dbo.Robe WHERE BARKOD=@b", ("@b", a)).Select(r => r[0]));
        Assert.Equal(1.5, Convert.ToDouble(Scalar("SELECT NC FROM dbo.Robe WHERE BARKOD=@b", ("@b", a))));
        Assert.Equal(1, Scalar("SELECT COUNT(*) FROM dbo.Robe WHERE BARKOD=@b", ("@b", b)));
    }
}
