/*
 * Base class for the finance tests. It holds the shared fixture and sets the administrator's
 * session when constructed. It provides ids, codes and 2026 dates, and runs SQL on the business
 * database, each call opening and closing its own connection. Partner inserts a dbo.Komitenti row,
 * and Header and Line build document objects with fixed defaults.
 */
using Microsoft.Data.SqlClient;
using talriNix.Models;
using talriNix.Tests.Common;

namespace talriNix.Tests.Finance;

/// <summary>Rows the finance tests make for themselves in the company database of the shared fixture.</summary>
public abstract class FinanceDatabase
{
    protected readonly DatabaseFixture Db;
    /// <summary>
    /// The static counter is shared by every subclass and starts from the low 16 bits of TickCount.
    /// </summary>
    static int _next = Environment.TickCount & 0xFFFF;

    protected FinanceDatabase(DatabaseFixture db) { Db = db; db.UseAdmin(); }

    /// <summary>
    /// Interlocked gives concurrent callers distinct values. A non-negative counter maps into
    /// 100000–899999: 800005 % 800000 = 5, which gives 100005.
    /// </summary>
    protected static int NextId() => 100000 + Interlocked.Increment(ref _next) % 800000;
    protected static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
    protected static DateTime Day(int month, int day) => new(2026, month, day);

    protected object? Scalar(string sql, params (string, object)[] args)
    {
        using var cn = Db.Open(Db.BusinessDatabase);
        using var cmd = new SqlCommand(sql, cn);
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v);
        return cmd.ExecuteScalar();
    }

    protected List<object[]> Rows(string sql, params (string, object)[] args)
    {
        using var cn = Db.Open(Db.BusinessDatabase);
        using var cmd = new SqlCommand(sql, cn);
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v);
        using var rd = cmd.ExecuteReader();
        var rows = new List<object[]>();
        // GetValues copies one array per row, with NULL columns as DBNull.Value.
        while (rd.Read()) { var row = new object[rd.FieldCount]; rd.GetValues(row); rows.Add(row); }
        return rows;
    }

    /// <summary>A partner (dbo.Komitenti) of the given type; JIB is PDVBROJ, the VAT number NAZ3.</summary>
    protected int Partner(string tip = "K", string jib = "4200000000001", string pdv = "200000000001", string? konto = null, string? protuKonto = null)
    {
        var id = NextId();
        Scalar("INSERT dbo.Komitenti(TIP,SIFRA,NAZ1,NAZ3,NAZ4,POSTA,NAZ5,PDVBROJ,PDV,KONTO,PROTUKONTO,SIFOPST) VALUES(@t,@s,@n,@pdv,N'Titova 1','71000',N'Sarajevo',@jib,1,@k,@pk,0)",
            ("@t", tip), ("@s", id), ("@n", "Komitent " + id), ("@pdv", pdv), ("@jib", jib), ("@k", (object?)konto ?? DBNull.Value), ("@pk", (object?)protuKonto ?? DBNull.Value));
        return id;
    }

    /// <summary>
    /// ReferenceDate is 15 days after Date, which matches PaymentTermDays.
    /// </summary>
    protected static FinancialDocumentHeader Header(int typeId, int partnerId, DateTime date, string reference, bool pdv = true, string objectType = "F", int objectId = 0) => new()
    {
        ObjectType = objectType, ObjectId = objectId, TypeId = typeId, PartnerType = "K", PartnerId = partnerId,
        Date = date, DocumentDate = date, ReceiptDate = date, ReferenceDate = date.AddDays(15), PaymentTermDays = 15,
        Description = "Test " + reference, Reference = reference, Pdv = pdv, PaymentId = 1
    };

    protected static FinancialDocumentLine Line(double amount, string opis = "Usluga", string konto = "", double odbit = 0, double neop = 0) => new()
    {
        Rbr = 1, Opis = opis, Iznos = amount, Konto = konto, Odbit = odbit, Neop = neop, TipKom = "F", PdvIncluded = true
    };
}
