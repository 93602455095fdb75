using Microsoft.Data.SqlClient;
using talriNix.Models;
using talriNix.Services;
using talriNix.Tests.Common;

namespace talriNix.Tests.Production;

/// <summary>Rows the material and production tests make for themselves in the company database of the shared fixture.</summary>
public abstract class MaterialData
{
    protected readonly DatabaseFixture Db;
    protected readonly MaterialService Materials = new();
    protected readonly MaterialAccountingService Accounting = new();
    protected readonly ProductionService Production = new();
    /// <summary>
    /// Seeding from the tick count makes each run start at different ids, so rows left in the
    /// shared database by an earlier run are not hit again; the mask keeps the seed within
    /// 0..65535.
    /// </summary>
    static int _next = Environment.TickCount & 0xFFFF;

    protected MaterialData(DatabaseFixture db) { Db = db; db.UseAdmin(); }

    /// <summary>
    /// Interlocked keeps ids distinct when test classes run in parallel. Ids stay within
    /// 100000..899999 and repeat after 800000 calls, e.g. _next 65535 gives 165536.
    /// </summary>
    protected static int NextId() => 100000 + Interlocked.Increment(ref _next) % 800000;
    /// <summary>
    /// Every date lies in one year, so the Day(1, 1)..Day(12, 31) search in DocumentAsync finds
    /// every document a test makes.
    /// </summary>
    protected static DateTime Day(int month, int day) => new(2026, month, day);

    protected object? Scalar(string sql, params (string, object)[] args)
    {
        using var cn = Db.Open(Db.BusinessDatabase);
        using var cmd = new SqlCommand(sql, cn);
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v);
        return cmd.ExecuteScalar();
    }

    /// <summary>
    /// A query that returns no row reads as 0.
    /// </summary>
    protected decimal Number(string sql, params (string, object)[] args) => Convert.ToDecimal(Scalar(sql, args) ?? 0m);

    /// <summary>A supplier or customer (dbo.Komitenti TIP=K) without its own account: posting takes the automatic one.</summary>
    protected int Partner()
    {
        var id = NextId();
        Scalar("INSERT dbo.Komitenti(TIP,SIFRA,NAZ1,NAZ5,PDVBROJ,PDV,SIFOPST) VALUES('K',@s,@n,N'Sarajevo','4200000000001',1,0)", ("@s", id), ("@n", "Komitent " + id));
        return id;
    }

    /// <summary>A customer in a municipality of the Federation (LOKACIJA 1), as the KIF of an invoice needs it, of a company that pays VAT.</summary>
    protected int Customer()
    {
        // The VAT-payer flag is company-wide, so it also holds for every test that runs after this
        // one on the shared database.
        using (var cn = Db.Open(Db.BusinessDatabase)) // CompanyInventorySettingsWindow: the company is a VAT payer
        {
            // The settings are ensured before the flag is saved; the calls are waited on
            // synchronously because Customer itself is synchronous.
            talriNix.Shared.Inventory.CompanyInventorySettings.EnsureAsync(cn).GetAwaiter().GetResult();
            talriNix.Shared.Inventory.CompanyInventorySettings.SaveVatPayerAsync(cn, null, true).GetAwaiter().GetResult();
        }
        var id = Partner();
        // Municipality 77 is added only when missing, so every customer of every run shares it.
        Scalar("IF NOT EXISTS(SELECT 1 FROM dbo.Opstine WHERE SIFRA=77) INSERT dbo.Opstine(SIFRA,NAZIV,LOKACIJA) VALUES(77,N'Centar','1'); UPDATE dbo.Komitenti SET SIFOPST=77 WHERE TIP='K' AND SIFRA=@s", ("@s", id));
        return id;
    }

    /// <summary>A new material warehouse, as "Novo skladište" makes it.</summary>
    protected async Task<ProductionWarehouseItem> WarehouseAsync(string tip = "S") => await Production.CreateWarehouseAsync(tip, "Skladište " + NextId());

    /// <summary>A new material in the master file, as MaterialItemEditWindow saves it.</summary>
    protected async Task<MaterialItem> MaterialAsync(string naziv, decimal cijena = 1m)
        => await Materials.SaveMaterialMasterAsync(new MaterialItem { Naziv = naziv + " " + NextId(), Jmj = "KG", Cijena = cijena }, 1, 0, true);

    protected static MaterialDocumentLine Line(MaterialItem m, decimal qty, decimal price) => new() { TipMat = "M", MatId = m.Sifra, Naziv = m.Naziv, Jmj = m.Jmj, Kolicina = qty, Cijena = price };

    protected static MaterialDocumentDraft Draft(int tipDok, string tipMag, int magId, DateTime date, params MaterialDocumentLine[] lines) => new()
    {
        TipMag = tipMag, MagId = magId, TipDok = tipDok, Datum = date, DatumDokumenta = date, DatumPrijema = date, PozivDatum = date, Opis = "Test", Lines = lines.ToList()
    };

    /// <summary>A receipt of <paramref name="qty"/> at <paramref name="price"/> from a new supplier (TIPDOK 1).</summary>
    protected async Task<int> ReceiveAsync(ProductionWarehouseItem wh, MaterialItem m, decimal qty, decimal price, DateTime date)
    {
        var d = Draft(1, wh.Tip, wh.Sifra, date, Line(m, qty, price));
        // Each receipt gets its own supplier and reference number, so no two receipts share a
        // supplier document.
        d.TipKom = "K"; d.KomitId = Partner(); d.PozivNaBroj = "UF-" + NextId(); d.Pdv = true;
        return await Materials.CreateDocumentAsync(d, null);
    }

    /// <summary>
    /// Single throws unless the warehouse list holds exactly one row for the material.
    /// </summary>
    protected async Task<MaterialItem> StockAsync(ProductionWarehouseItem wh, MaterialItem m)
        => (await Materials.GetItemsAsync(wh.Tip, wh.Sifra)).Single(x => x.Sifra == m.Sifra);

    /// <summary>The quantity of the material on the stock-on-date report (MaterialWindow › Izvještaji › Stanje na dan).</summary>
    protected async Task<decimal> OnDateAsync(ProductionWarehouseItem wh, MaterialItem m, DateTime day)
        => (await Materials.GetStockOnDateReportAsync(wh.Tip, wh.Sifra, day)).Rows.Cast<System.Data.DataRow>().Where(r => (int)r["Šifra"] == m.Sifra).Select(r => (decimal)r["Količina"]).SingleOrDefault();

    /// <summary>
    /// Only documents of the year of Day are searched.
    /// </summary>
    protected async Task<MaterialDocumentRow> DocumentAsync(ProductionWarehouseItem wh, int tipDok, int brDok)
        => (await Materials.GetDocumentsAsync(wh.Tip, wh.Sifra, Day(1, 1), Day(12, 31), tipDok)).Single(x => x.BrDok == brDok);
}
