/*
 * Builds three production reports over a date range. Each method opens its own connection from
 * CreateConnection, runs one parameterized query and copies every row into a new DataTable. The
 * columns are added by name only, so they are string columns and each value is stored as text. In
 * every query both dates are cut to midnight and the upper bound is `< DATEADD(day,1,@do)`, so the
 * whole `to` day is included.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

public sealed partial class ProductionService {
    // ── Gotovi proizvodi — prodana količina, prihod, nabavna vrijednost i bruto razlika ──
    public async Task<DataTable> ProductionProfitabilityAsync(DateTime from, DateTime to) {
        var dt = new DataTable();
        foreach (var c in new[] { "Šifra GP", "Gotov proizvod", "Prodana količina", "Prihod sa PDV", "Nabavna vrijednost", "Bruto razlika" }) dt.Columns.Add(c);
        await using var cn = CreateConnection();
        await cn.OpenAsync();
        // Groups document-101 card lines by product code; the LEFT JOIN keeps codes with no Robe
        // row, whose name comes out as ''. `ORDER BY 6` sorts by gross difference, highest first.
        // Example: 10 units at price 5 with NC 3 gives revenue 50, cost 30 and difference 20.
        var sql = "SELECT K.SIFROB,ISNULL(R.NAZIV,''),SUM(K.KOLICINA),SUM(K.KOLICINA*K.CIJENA),SUM(K.KOLICINA*K.NC),SUM(K.KOLICINA*K.CIJENA)-SUM(K.KOLICINA*K.NC) FROM RobaKartica K JOIN RobaDokument D ON D.TIPOBJ=K.TIPOBJ AND D.SIFOBJ=K.SIFOBJ AND D.TIPDOK=K.TIPDOK AND D.BRDOK=K.BRDOK LEFT JOIN Robe R ON R.SIFROB=K.SIFROB WHERE K.TIPDOK=101 AND D.DATUM>=@od AND D.DATUM<DATEADD(day,1,@do) GROUP BY K.SIFROB,R.NAZIV ORDER BY 6 DESC";
        await using var cmd = new SqlCommand(sql, cn); cmd.Parameters.AddWithValue("@od", from.Date); cmd.Parameters.AddWithValue("@do", to.Date);
        // The reader columns are copied by position, so they must stay in the same order as the
        // SELECT list and the DataTable headers.
        await using var r = await cmd.ExecuteReaderAsync(); while (await r.ReadAsync()) dt.Rows.Add(r[0], r[1], r[2], r[3], r[4], r[5]);
        return dt;
    }
    // ── Gotovi proizvodi izdani iz skladišta ─────────────────────────────────
    public async Task<DataTable> ProductionSalesReportAsync(DateTime from, DateTime to) {
        var dt = new DataTable();
        foreach (var c in new[] { "Broj", "Datum", "Objekat", "Kupac", "Opis", "Iznos", "GK", "Fiskalni broj" }) dt.Columns.Add(c);
        await using var cn = CreateConnection();
        await cn.OpenAsync();
        // Starting from documents with a LEFT JOIN keeps documents that have no card lines; their
        // amount comes out as 0.
        var sql = "SELECT D.BRDOK,D.DATUM,D.TIPOBJ+CAST(D.SIFOBJ AS varchar(10)),ISNULL(C.NAZ1,''),ISNULL(D.OPIS,''),ISNULL(SUM(K.KOLICINA*K.CIJENA),0),D.BRNALDOK,CAST(ISNULL(D.FISKRACUN,0) AS varchar(40)) FROM RobaDokument D LEFT JOIN RobaKartica K ON K.TIPOBJ=D.TIPOBJ AND K.SIFOBJ=D.SIFOBJ AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK LEFT JOIN Komitenti C ON C.TIP=D.TIPKOM AND C.SIFRA=D.KOMITID WHERE D.TIPDOK=101 AND D.DATUM>=@od AND D.DATUM<DATEADD(day,1,@do) GROUP BY D.BRDOK,D.DATUM,D.TIPOBJ,D.SIFOBJ,C.NAZ1,D.OPIS,D.BRNALDOK,D.FISKRACUN ORDER BY D.DATUM,D.BRDOK";
        await using var cmd = new SqlCommand(sql, cn); cmd.Parameters.AddWithValue("@od", from.Date); cmd.Parameters.AddWithValue("@do", to.Date);
        await using var r = await cmd.ExecuteReaderAsync(); while (await r.ReadAsync()) dt.Rows.Add(r[0], r[1], r[2], r[3], r[4], r[5], r[6], r[7]);
        return dt;
    }
    // ── Standardni (planski) troškovi po nalogu ──────────────────────────────
    public async Task<DataTable> LoadOrderStandardCostTableAsync(DateTime from, DateTime to, int? unitId) {
        var dt = new DataTable(); foreach (var c in new[] { "Nalog", "Datum", "Proizvodnja", "Status", "Planski trošak", "Stvarni trošak", "Odstupanje", "GK" }) dt.Columns.Add(c);
        await using var cn = CreateConnection(); await cn.OpenAsync();
        var sql = "SELECT N.BrNalog,N.Datum,J.Naziv,N.Status,N.PlanskiTrosak,N.StvarniTrosak,(N.StvarniTrosak-N.PlanskiTrosak) ODST,N.BrNalGK FROM ProizvodnjaNalog N JOIN ProizvodnjaJedinica J ON J.JedinicaID=N.JedinicaID WHERE N.Datum>=@od AND N.Datum<DATEADD(day,1,@do) AND (@j IS NULL OR N.JedinicaID=@j) ORDER BY N.Datum,N.BrNalog";
        // A null unitId is sent as DBNull, so `@j IS NULL` is true and every unit is included.
        await using var cmd = new SqlCommand(sql, cn); cmd.Parameters.AddWithValue("@od", from.Date); cmd.Parameters.AddWithValue("@do", to.Date); cmd.Parameters.AddWithValue("@j", unitId.HasValue ? unitId.Value : DBNull.Value);
        // The order number gets a "P-" prefix, so 42 is shown as "P-42".
        await using var r = await cmd.ExecuteReaderAsync(); while (await r.ReadAsync()) dt.Rows.Add($"P-{r[0]}", r[1], r[2], r[3], r[4], r[5], r[6], r[7]);
        return dt;
    }
}
