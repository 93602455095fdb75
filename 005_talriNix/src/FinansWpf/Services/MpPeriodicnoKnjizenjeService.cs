/*
 * Posts retail sales documents of type 101 for one retail object and a date range into the general
 * ledger. Cash sales to the anonymous customer (TIPKOM 'K', KOMITID 0) become one summary voucher
 * per calendar day, and each sale to a customer with a positive ID gets its own voucher plus a KIF
 * row. PregledAsync only reads, without locks, and returns the list of rows that would be posted.
 * KnjiziAsync takes an application lock and re-reads the same list with row locks inside one
 * serializable transaction. It then writes a batch header and, for each row, a voucher, the
 * posted-status marks and a batch item. All helpers share the caller's open connection and
 * transaction, and a failure at any step rolls back the whole run.
 */
using FinansWpf.Data;
using Microsoft.Data.SqlClient;
using System.Text;

namespace FinansWpf.Services;

/// <summary>
/// Periodično knjiženje maloprodaje. Fakture kupcima knjiže se pojedinačno u GK i KIF,
/// a gotovinski računi fizičkih lica kao jedan zbirni pazar po prodajnom danu.
/// </summary>
public sealed class MpPeriodicnoKnjizenjeService
{
    /// <summary>
    /// Holds only the connection string. Each public method opens and disposes its own connection,
    /// so the service keeps no other state between calls.
    /// </summary>
    private readonly string _cs;
    public MpPeriodicnoKnjizenjeService(string connectionString) => _cs = connectionString;

    /// <summary>
    /// Both public entry points call this first. Every CREATE is guarded by an OBJECT_ID check, so
    /// repeated calls do nothing once the tables exist.
    /// </summary>
    public async Task EnsureSchemaAsync()
    {
        await new AutomatikaRepository(_cs).EnsureSchemaAsync();
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        // The vehicle tables must exist before any query below runs, because every selection and
        // update uses NOT EXISTS against FinansVoziloDokument. Documents listed there are kept out
        // of retail posting.
        await using (var vozilaSchema = new SqlCommand(@"
IF OBJECT_ID('dbo.FinansPolovnaVozila','U') IS NULL
 CREATE TABLE dbo.FinansPolovnaVozila(SIFROB int NOT NULL PRIMARY KEY,VIN nvarchar(32) NOT NULL UNIQUE);
IF OBJECT_ID('dbo.FinansVoziloDokument','U') IS NULL
 CREATE TABLE dbo.FinansVoziloDokument(
 TIPOBJ char(1) NOT NULL,SIFOBJ int NOT NULL,TIPDOK int NOT NULL,BRDOK int NOT NULL,
 SIFROB int NOT NULL, PODACI nvarchar(max) NOT NULL,
 KIF_DIO int NULL,KIF_RBR int NULL,
 CONSTRAINT PK_FinansVoziloDokument PRIMARY KEY(TIPOBJ,SIFOBJ,TIPDOK,BRDOK));", cn))
            await vozilaSchema.ExecuteNonQueryAsync();

        // Creates the batch header and batch item tables. The foreign key lets an item row exist
        // only for an inserted header, which is why KnjiziAsync writes the header before any item.
        await using var c = new SqlCommand(@"
IF OBJECT_ID('dbo.FinansMpKnjizenjeBatch','U') IS NULL
BEGIN
 CREATE TABLE dbo.FinansMpKnjizenjeBatch(
   ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
   SIFOBJ int NOT NULL, DATUMOD date NOT NULL, DATUMDO date NOT NULL,
   ODBROJA int NOT NULL, DOBROJA int NOT NULL,
   BROJRACUNA int NOT NULL, BROJPAZARA int NOT NULL, BROJFAKTURA int NOT NULL,
   UKUPNO decimal(19,2) NOT NULL,
   KORISNIK nvarchar(128) NULL,
   DATUMKNJIZENJA datetime2 NOT NULL CONSTRAINT DF_FMPB_Datum DEFAULT(SYSDATETIME())
 );
END;
IF OBJECT_ID('dbo.FinansMpKnjizenjeStavka','U') IS NULL
BEGIN
 CREATE TABLE dbo.FinansMpKnjizenjeStavka(
   ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
   BATCHID bigint NOT NULL,
   VRSTA varchar(10) NOT NULL,
   DATUM date NOT NULL,
   BRDOKOD int NOT NULL,
   BRDOKDO int NOT NULL,
   BROJRACUNA int NOT NULL,
   BRNAL int NOT NULL,
   KUFKIF_ID int NULL,
   IZNOS decimal(19,2) NOT NULL,
   CONSTRAINT FK_FMPStavka_Batch FOREIGN KEY(BATCHID) REFERENCES dbo.FinansMpKnjizenjeBatch(ID)
 );
END;", cn) { CommandTimeout = 60 };
        await c.ExecuteNonQueryAsync();
    }

    public async Task<MpPeriodicnoPregled> PregledAsync(int sifObj, DateTime od, DateTime doDat)
    {
        await EnsureSchemaAsync();
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        return await DajPregledAsync(cn, null, sifObj, od.Date, doDat.Date, false);
    }

    public async Task<string> KnjiziAsync(int sifObj, DateTime od, DateTime doDat)
    {
        // The posting right for this retail object is checked before the schema step or any
        // connection is opened.
        await UserAccess.DemandAsync(_cs, "M", sifObj, talriNix.Shared.Security.RightAction.Knjizenje);
        await EnsureSchemaAsync();
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        // Serializable isolation, together with the UPDLOCK,HOLDLOCK hints in the queries, keeps
        // the selected documents and the MAX+1 number ranges from changing until commit.
        await using var tr = await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable) as SqlTransaction;
        try
        {
            // The application lock is scoped to the transaction, so commit or rollback releases
            // it. Two runs for the same object are serialized, and runs for different objects do
            // not block each other. The second caller waits up to 15000 ms.
            await using (var lk = new SqlCommand(
                "DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=@res,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000; SELECT @r;", cn, tr))
            {
                lk.Parameters.AddWithValue("@res", $"FinansMPPeriod:{sifObj}");
                // sp_getapplock returns a negative code on timeout, deadlock or error. Throwing
                // here lands in the catch, which rolls the transaction back.
                if (Convert.ToInt32(await lk.ExecuteScalarAsync()) < 0)
                    throw new InvalidOperationException("Ne mogu zaključati MP knjiženje. Drugi korisnik trenutno knjiži isti objekat.");
            }

            // The list is read again inside the transaction with lockRows true, so the counts and
            // totals stored in the header match the documents that are actually posted.
            var pregled = await DajPregledAsync(cn, tr, sifObj, od.Date, doDat.Date, true);
            if (pregled.Redovi.Count == 0) throw new InvalidOperationException("Nema neknjiženih MP računa u izabranom periodu.");

            // The header is inserted first so its identity value is available for every batch item
            // below.
            long batchId;
            await using (var lk = new SqlCommand(
                @"INSERT dbo.FinansMpKnjizenjeBatch(SIFOBJ,DATUMOD,DATUMDO,ODBROJA,DOBROJA,BROJRACUNA,BROJPAZARA,BROJFAKTURA,UKUPNO,KORISNIK)
VALUES(@s,@od,@do,@ob,@db,@br,@bp,@bf,@uk,@k); SELECT CAST(SCOPE_IDENTITY() AS bigint);", cn, tr))
            {
                lk.Parameters.AddWithValue("@s", sifObj);
                lk.Parameters.AddWithValue("@od", od.Date);
                lk.Parameters.AddWithValue("@do", doDat.Date);
                lk.Parameters.AddWithValue("@ob", pregled.OdBroja);
                lk.Parameters.AddWithValue("@db", pregled.DoBroja);
                lk.Parameters.AddWithValue("@br", pregled.UkupnoRacuna);
                lk.Parameters.AddWithValue("@bp", pregled.BrojPazara);
                lk.Parameters.AddWithValue("@bf", pregled.BrojFaktura);
                lk.Parameters.AddWithValue("@uk", R2(pregled.Ukupno));
                // The current OS login name is stored as the user who ran the posting.
                lk.Parameters.AddWithValue("@k", Environment.UserName);
                var idValue = await lk.ExecuteScalarAsync();
                batchId = Convert.ToInt64(idValue);
            }

            // Zero means "no voucher yet". Voucher numbers come from ISNULL(MAX,0)+1 and so start
            // at 1, which means 0 never clashes with a real number.
            int prviNal = 0, zadnjiNal = 0;
            // Voucher numbers are allocated in this order, so they rise by date. Within a day the
            // summary comes first, then the invoices by number. Example: on 05.03 the PAZAR row
            // gets voucher 41, invoice 17 gets 42 and invoice 20 gets 43.
            foreach (var red in pregled.Redovi.OrderBy(x => x.Datum).ThenBy(x => x.Vrsta == "PAZAR" ? 0 : 1).ThenBy(x => x.OdBroja))
            {
                if (red.Vrsta == "PAZAR")
                {
                    // The amounts are recomputed from the database rather than taken from the row,
                    // because the voucher also needs ServiceTax, which the preview row does not
                    // carry.
                    var s = await DajPazarSumAsync(cn, tr, sifObj, red.Datum);
                    int brNal = await UpisiGkMpAsync(cn, tr, sifObj, red.Datum, red.OdBroja, red.DoBroja, s, true);
                    // This must follow DajPazarSumAsync. The marking sets GK_KNJIZENO=1, and the
                    // sum query selects only documents where it is 0, so marking first would make
                    // the sums zero.
                    await OznaciPazarKnjizenAsync(cn, tr, sifObj, red.Datum, brNal);
                    await UpisiBatchStavkuAsync(cn, tr, batchId, red, brNal, null);
                    if (prviNal == 0) prviNal = brNal;
                    zadnjiNal = brNal;
                }
                else
                {
                    // Invoice rows always cover a single document, so OdBroja and DoBroja are
                    // equal.
                    int br = red.OdBroja;
                    var s = await DajRacunSumAsync(cn, tr, sifObj, br);
                    int brNal = await UpisiGkMpAsync(cn, tr, sifObj, s.Datum, br, br, s, false);
                    // UpisiKifAsync returns the KIF section number. It is stored as KUFKIF_ID and
                    // also switches KUFKIF_KNJIZENO on in the status row.
                    int? kifDio = await UpisiKifAsync(cn, tr, sifObj, br, s);
                    await OznaciRacunKnjizenAsync(cn, tr, sifObj, br, brNal, kifDio);
                    await UpisiBatchStavkuAsync(cn, tr, batchId, red, brNal, kifDio);
                    if (prviNal == 0) prviNal = brNal;
                    zadnjiNal = brNal;
                }
            }

            // The commit also releases the application lock taken above.
            await tr.CommitAsync();
            return $"MP knjiženje završeno. Računi {pregled.OdBroja}–{pregled.DoBroja}; ukupno {pregled.UkupnoRacuna}. " +
                   $"Pazara po danima: {pregled.BrojPazara}; faktura kupcima: {pregled.BrojFaktura}; GK nalozi {prviNal}–{zadnjiNal}.";
        }
        catch { await tr.RollbackAsync(); throw; }
    }

    /// <summary>
    /// One row per document comes back, with amounts at line level. GROSS is the sum of quantity
    /// times price, each line rounded to 2 places. TAX is the VAT already inside the gross price
    /// and is zero when the document's PDV flag is 0 or null. Example: quantity 2, price 11.70 and
    /// rate 17 give 11.70/1.17 = 10.00, so 1.70 per unit and 3.40 in all. The GOODS columns take
    /// lines whose assortment BEZKOL is 0 or missing, and SERVICEGROSS takes lines where it is 1.
    /// </summary>
    private static async Task<MpPeriodicnoPregled> DajPregledAsync(SqlConnection cn, SqlTransaction? tr, int sifObj, DateTime od, DateTime doDat, bool lockRows)
    {
        // The lock hint is added only when posting, and it applies only to RobaDokument.
        string hint = lockRows ? " WITH (UPDLOCK,HOLDLOCK)" : "";
        // Documents qualify only when the goods side already posted them (KNJIZENO=1) and the GL
        // has not (a missing status row counts as not posted). The customer must be the anonymous
        // one or have a positive ID. A missing tariff gives rate 0 and therefore no VAT.
        string sql = $@"
SELECT D.BRDOK,D.DATUM,D.TIPKOM,D.KOMITID,ISNULL(KO.NAZ1,''),
 ISNULL(SUM(ROUND(K.KOLICINA*K.CIJENA,2)),0) GROSS,
 CASE WHEN ISNULL(D.PDV,0)=0 THEN 0 ELSE ISNULL(SUM(ROUND(K.KOLICINA*(K.CIJENA-K.CIJENA/(1+ISNULL(T.PPP,0)/100.0)),2)),0) END TAX,
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=0 THEN ROUND(K.KOLICINA*K.CIJENA,2) ELSE 0 END),0) GOODSGROSS,
 CASE WHEN ISNULL(D.PDV,0)=0 THEN 0 ELSE ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=0 THEN ROUND(K.KOLICINA*(K.CIJENA-K.CIJENA/(1+ISNULL(T.PPP,0)/100.0)),2) ELSE 0 END),0) END GOODSTAX,
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=0 THEN ROUND(K.KOLICINA*K.NC,2) ELSE 0 END),0) GOODSNC,
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=1 THEN ROUND(K.KOLICINA*K.CIJENA,2) ELSE 0 END),0) SERVICEGROSS
FROM dbo.RobaDokument D{hint}
JOIN dbo.RobaKartica K ON K.TIPOBJ=D.TIPOBJ AND K.SIFOBJ=D.SIFOBJ AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK
JOIN dbo.Robe R ON R.SIFROB=K.SIFROB LEFT JOIN dbo.Tarife T ON T.SIFTAR=R.TARID
LEFT JOIN dbo.Asortimani A ON A.SIFASORT=R.ASORTIMAN
LEFT JOIN dbo.Komitenti KO ON KO.TIP=D.TIPKOM AND KO.SIFRA=D.KOMITID
LEFT JOIN dbo.DokumentFinansijskiStatus F ON F.TIPOBJ=D.TIPOBJ AND F.SIFOBJ=D.SIFOBJ AND F.TIPDOK=D.TIPDOK AND F.BRDOK=D.BRDOK
WHERE NOT EXISTS(SELECT 1 FROM dbo.FinansVoziloDokument VV WHERE VV.TIPOBJ=D.TIPOBJ AND VV.SIFOBJ=D.SIFOBJ AND VV.TIPDOK=D.TIPDOK AND VV.BRDOK=D.BRDOK) AND D.TIPOBJ='M' AND D.SIFOBJ=@s AND D.TIPDOK=101 AND ISNULL(D.KNJIZENO,0)=1
  AND D.DATUM>=@od AND D.DATUM<DATEADD(day,1,@do) AND ISNULL(F.GK_KNJIZENO,0)=0
  AND ((D.TIPKOM='K' AND D.KOMITID=0) OR D.KOMITID>0)
GROUP BY D.BRDOK,D.DATUM,D.TIPKOM,D.KOMITID,KO.NAZ1,D.PDV
ORDER BY D.DATUM,D.BRDOK;";

        var docs = new List<(int br, DateTime datum, string tip, int kom, string naziv, decimal gross, decimal tax, decimal goodsGross, decimal goodsTax, decimal goodsNc, decimal serviceGross)>();
        await using (var c = new SqlCommand(sql, cn, tr))
        {
            c.Parameters.AddWithValue("@s", sifObj);
            c.Parameters.AddWithValue("@od", od);
            c.Parameters.AddWithValue("@do", doDat);
            await using var r = await c.ExecuteReaderAsync();
            while (await r.ReadAsync()) docs.Add((r.GetInt32(0), r.GetDateTime(1), r.GetString(2).Trim(), r.GetInt32(3), r.GetString(4).Trim(), D(r,5), D(r,6), D(r,7), D(r,8), D(r,9), D(r,10)));
        }

        var pregled = new MpPeriodicnoPregled();
        // When nothing qualifies, the result has zero counts and an empty Redovi list, which
        // KnjiziAsync treats as "nothing to post".
        if (docs.Count == 0) return pregled;
        pregled.UkupnoRacuna = docs.Count;
        // OdBroja and DoBroja are the lowest and highest document numbers found. The range may
        // have gaps where documents were excluded.
        pregled.OdBroja = docs.Min(x => x.br);
        pregled.DoBroja = docs.Max(x => x.br);
        pregled.Ukupno = R2(docs.Sum(x => x.gross));

        // Anonymous cash sales are grouped by calendar day. Ruc is goods gross minus goods VAT
        // minus goods cost. Example: 117.00 − 17.00 − 80.00 = 20.00.
        foreach (var g in docs.Where(x => x.tip == "K" && x.kom == 0).GroupBy(x => x.datum.Date).OrderBy(x => x.Key))
        {
            // The inputs are already rounded per line in SQL, so summing first and rounding once
            // at the end adds no drift.
            decimal goodsGross = g.Sum(x => x.goodsGross), goodsTax = g.Sum(x => x.goodsTax), goodsNc = g.Sum(x => x.goodsNc);
            pregled.Redovi.Add(new MpPeriodicnoRed
            {
                Vrsta = "PAZAR", Datum = g.Key,
                OdBroja = g.Min(x => x.br), DoBroja = g.Max(x => x.br), BrojRacuna = g.Count(),
                Kupac = "Zbirni pazar fizičkih lica",
                Iznos = R2(g.Sum(x => x.gross)),
                Pdv = R2(g.Sum(x => x.tax)),
                Nabavna = R2(goodsNc),
                Ruc = R2(goodsGross - goodsTax - goodsNc),
                Usluge = R2(g.Sum(x => x.serviceGross))
            });
        }
        // Everything that is not an anonymous cash sale becomes its own invoice row.
        foreach (var q in docs.Where(x => x.tip != "K" || x.kom != 0).OrderBy(x => x.datum).ThenBy(x => x.br))
        {
            // The SQL filter already admits only positive IDs here, so this check only guards the
            // loop.
            if (q.kom <= 0) continue;
            pregled.Redovi.Add(new MpPeriodicnoRed
            {
                Vrsta = "FAKTURA", Datum = q.datum.Date, OdBroja = q.br, DoBroja = q.br, BrojRacuna = 1,
                Kupac = $"{q.tip}{q.kom} - {q.naziv}", TipKom = q.tip, KomitId = q.kom, Iznos = R2(q.gross), Pdv = R2(q.tax),
                Nabavna = R2(q.goodsNc), Ruc = R2(q.goodsGross - q.goodsTax - q.goodsNc), Usluge = R2(q.serviceGross)
            });
        }
        return pregled;
    }

    /// <summary>
    /// Returns the summed amounts for one day's anonymous cash sales, using the same filter as the
    /// preview. The query is an aggregate without GROUP BY, so it yields one row, and all zeros
    /// when nothing matches. It also totals line-level ServiceTax and quantity times DUZCIJENA into
    /// Duzi.
    /// </summary>
    private static async Task<Sum> DajPazarSumAsync(SqlConnection cn, SqlTransaction tr, int sifObj, DateTime datum)
    {
        await using var c = new SqlCommand(@"SELECT
 ISNULL(SUM(ROUND(K.KOLICINA*K.CIJENA,2)),0),
 ISNULL(SUM(CASE WHEN ISNULL(D.PDV,0)=0 THEN 0 ELSE ROUND(K.KOLICINA*(K.CIJENA-K.CIJENA/(1+ISNULL(T.PPP,0)/100.0)),2) END),0),
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=0 THEN ROUND(K.KOLICINA*K.CIJENA,2) ELSE 0 END),0),
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=0 AND ISNULL(D.PDV,0)<>0 THEN ROUND(K.KOLICINA*(K.CIJENA-K.CIJENA/(1+ISNULL(T.PPP,0)/100.0)),2) ELSE 0 END),0),
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=0 THEN ROUND(K.KOLICINA*K.NC,2) ELSE 0 END),0),
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=1 THEN ROUND(K.KOLICINA*K.CIJENA,2) ELSE 0 END),0),
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=1 AND ISNULL(D.PDV,0)<>0 THEN ROUND(K.KOLICINA*(K.CIJENA-K.CIJENA/(1+ISNULL(T.PPP,0)/100.0)),2) ELSE 0 END),0),
 ISNULL(SUM(ROUND(K.KOLICINA*K.DUZCIJENA,2)),0)
FROM dbo.RobaDokument D WITH(UPDLOCK,HOLDLOCK)
JOIN dbo.RobaKartica K ON K.TIPOBJ=D.TIPOBJ AND K.SIFOBJ=D.SIFOBJ AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK
JOIN dbo.Robe R ON R.SIFROB=K.SIFROB LEFT JOIN dbo.Tarife T ON T.SIFTAR=R.TARID LEFT JOIN dbo.Asortimani A ON A.SIFASORT=R.ASORTIMAN
LEFT JOIN dbo.DokumentFinansijskiStatus F ON F.TIPOBJ=D.TIPOBJ AND F.SIFOBJ=D.SIFOBJ AND F.TIPDOK=D.TIPDOK AND F.BRDOK=D.BRDOK
WHERE NOT EXISTS(SELECT 1 FROM dbo.FinansVoziloDokument VV WHERE VV.TIPOBJ=D.TIPOBJ AND VV.SIFOBJ=D.SIFOBJ AND VV.TIPDOK=D.TIPDOK AND VV.BRDOK=D.BRDOK) AND D.TIPOBJ='M' AND D.SIFOBJ=@s AND D.TIPDOK=101 AND D.TIPKOM='K' AND D.KOMITID=0 AND ISNULL(D.KNJIZENO,0)=1
 AND D.DATUM>=@d AND D.DATUM<DATEADD(day,1,@d) AND ISNULL(F.GK_KNJIZENO,0)=0;", cn, tr);
        c.Parameters.AddWithValue("@s", sifObj); c.Parameters.AddWithValue("@d", datum.Date);
        await using var r = await c.ExecuteReaderAsync();
        if (!await r.ReadAsync()) throw new InvalidOperationException("Ne mogu izračunati dnevni pazar.");
        var s = new Sum { Gross = D(r,0), Tax = D(r,1), GoodsGross = D(r,2), GoodsTax = D(r,3), GoodsNc = D(r,4), ServiceGross = D(r,5), ServiceTax = D(r,6), Duzi = D(r,7), Datum = datum.Date };
        // The reader is closed before the next command runs, because a SqlConnection without MARS
        // allows only one open reader.
        await r.DisposeAsync();
        s.Lokacija = await DajLokacijuMpObjektaAsync(cn, tr, sifObj);
        return s;
    }

    /// <summary>
    /// Reads the LOKACIJA value of the municipality linked to the retail object's own record. The
    /// result is -1 when the object, its municipality or the value is missing.
    /// </summary>
    private static async Task<int> DajLokacijuMpObjektaAsync(SqlConnection cn, SqlTransaction tr, int sifObj)
    {
        await using var c = new SqlCommand(@"SELECT ISNULL(CONVERT(int,O.LOKACIJA),-1)
FROM dbo.Komitenti M
LEFT JOIN dbo.Opstine O ON O.SIFRA=M.SIFOPST
WHERE M.TIP='M' AND M.SIFRA=@s", cn, tr);
        c.Parameters.AddWithValue("@s", sifObj);
        object? v = await c.ExecuteScalarAsync();
        return v == null || v == DBNull.Value ? -1 : Convert.ToInt32(v);
    }

    /// <summary>
    /// Loads one customer document with its customer details and amounts. A missing customer
    /// account reads as '0', which IsZero treats as unset. FakDat falls back to DATUM when null.
    /// The throw fires when the document has meanwhile been GL-posted or no longer qualifies.
    /// </summary>
    private static async Task<Sum> DajRacunSumAsync(SqlConnection cn, SqlTransaction tr, int sifObj, int brDok)
    {
        await using var c = new SqlCommand(@"SELECT D.DATUM,D.FAKDAT,ISNULL(D.BRFAK,''),D.TIPKOM,D.KOMITID,ISNULL(KO.NAZ1,''),ISNULL(KO.KONTO,'0'),ISNULL(KO.PDV,0),ISNULL(CONVERT(int,O.LOKACIJA),-1),
 ISNULL(SUM(ROUND(K.KOLICINA*K.CIJENA,2)),0),
 ISNULL(SUM(CASE WHEN ISNULL(D.PDV,0)=0 THEN 0 ELSE ROUND(K.KOLICINA*(K.CIJENA-K.CIJENA/(1+ISNULL(T.PPP,0)/100.0)),2) END),0),
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=0 THEN ROUND(K.KOLICINA*K.CIJENA,2) ELSE 0 END),0),
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=0 AND ISNULL(D.PDV,0)<>0 THEN ROUND(K.KOLICINA*(K.CIJENA-K.CIJENA/(1+ISNULL(T.PPP,0)/100.0)),2) ELSE 0 END),0),
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=0 THEN ROUND(K.KOLICINA*K.NC,2) ELSE 0 END),0),
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=1 THEN ROUND(K.KOLICINA*K.CIJENA,2) ELSE 0 END),0),
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=1 AND ISNULL(D.PDV,0)<>0 THEN ROUND(K.KOLICINA*(K.CIJENA-K.CIJENA/(1+ISNULL(T.PPP,0)/100.0)),2) ELSE 0 END),0),
 ISNULL(SUM(ROUND(K.KOLICINA*K.DUZCIJENA,2)),0)
FROM dbo.RobaDokument D WITH(UPDLOCK,HOLDLOCK)
JOIN dbo.RobaKartica K ON K.TIPOBJ=D.TIPOBJ AND K.SIFOBJ=D.SIFOBJ AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK
JOIN dbo.Robe R ON R.SIFROB=K.SIFROB LEFT JOIN dbo.Tarife T ON T.SIFTAR=R.TARID LEFT JOIN dbo.Asortimani A ON A.SIFASORT=R.ASORTIMAN
LEFT JOIN dbo.Komitenti KO ON KO.TIP=D.TIPKOM AND KO.SIFRA=D.KOMITID LEFT JOIN dbo.Opstine O ON O.SIFRA=KO.SIFOPST
LEFT JOIN dbo.DokumentFinansijskiStatus F ON F.TIPOBJ=D.TIPOBJ AND F.SIFOBJ=D.SIFOBJ AND F.TIPDOK=D.TIPDOK AND F.BRDOK=D.BRDOK
WHERE NOT EXISTS(SELECT 1 FROM dbo.FinansVoziloDokument VV WHERE VV.TIPOBJ=D.TIPOBJ AND VV.SIFOBJ=D.SIFOBJ AND VV.TIPDOK=D.TIPDOK AND VV.BRDOK=D.BRDOK) AND D.TIPOBJ='M' AND D.SIFOBJ=@s AND D.TIPDOK=101 AND D.BRDOK=@b AND D.KOMITID>0 AND ISNULL(F.GK_KNJIZENO,0)=0
GROUP BY D.DATUM,D.FAKDAT,D.BRFAK,D.TIPKOM,D.KOMITID,KO.NAZ1,KO.KONTO,KO.PDV,O.LOKACIJA;", cn, tr);
        c.Parameters.AddWithValue("@s", sifObj); c.Parameters.AddWithValue("@b", brDok);
        await using var r = await c.ExecuteReaderAsync();
        if (!await r.ReadAsync()) throw new InvalidOperationException($"MP račun {brDok} više nije raspoloživ za knjiženje.");
        return new Sum { Datum = r.GetDateTime(0), FakDat = r.IsDBNull(1) ? r.GetDateTime(0) : r.GetDateTime(1), BrFak = r.GetString(2).Trim(), TipKom = r.GetString(3).Trim(), KomitId = r.GetInt32(4), Kupac = r.GetString(5).Trim(), KontoKup = r.GetString(6).Trim(), KomitentPdv = Convert.ToInt32(r.GetValue(7)) != 0, Lokacija = Convert.ToInt32(r.GetValue(8)), Gross = D(r,9), Tax = D(r,10), GoodsGross = D(r,11), GoodsTax = D(r,12), GoodsNc = D(r,13), ServiceGross = D(r,14), ServiceTax = D(r,15), Duzi = D(r,16) };
    }

    /// <summary>
    /// Builds a balanced voucher. The customer or cash account is debited with gross. Goods
    /// revenue, service revenue and VAT are credited net. For goods, the store account is credited
    /// at retail gross, and embedded VAT, margin and cost of goods sold are debited. Example: goods
    /// 117.00 with 17.00 VAT and 80.00 cost give debits 117+17+20+80 = 234 and credits 100+17+117 =
    /// 234.
    /// </summary>
    private static async Task<int> UpisiGkMpAsync(SqlConnection cn, SqlTransaction tr, int sifObj, DateTime datum, int odBr, int doBr, Sum s, bool pazar)
    {
        // The object's own account is used, falling back to the automatic-posting setting with ID
        // 1 when unset.
        string kontoObj = await AnalitickiKonto(cn, tr, "M", sifObj, "KONTO");
        if (IsZero(kontoObj)) kontoObj = await AutoKonto(cn, tr, 1);
        string kontoKup; string kontoTip; int kontoAnal; string kupacOpis;
        if (pazar)
        {
            // Pazar ulazi u dnevnu blagajnu.
            kontoKup = await AutoKonto(cn, tr, 8); kontoTip = "M"; kontoAnal = sifObj; kupacOpis = "Blagajna - dnevni pazar";
        }
        else
        {
            // An invoice debits the customer's own account, or the account from setting 15 when
            // that is unset. The analytic entry is the customer.
            kontoKup = s.KontoKup; if (IsZero(kontoKup)) kontoKup = await AutoKonto(cn, tr, 15);
            kontoTip = s.TipKom; kontoAnal = s.KomitId; kupacOpis = s.Kupac;
        }

        // The voucher balances only when Gross equals GoodsGross plus ServiceGross and Tax equals
        // GoodsTax plus ServiceTax. UpisiNalogAsync rejects it otherwise.
        decimal goodsNet = R2(s.GoodsGross - s.GoodsTax); decimal serviceNet = R2(s.ServiceGross - s.ServiceTax); decimal ruc = R2(goodsNet - s.GoodsNc);
        var rows = new List<GkRed>();
        Add(rows, kontoKup, kontoTip, kontoAnal, s.Gross, 0, kupacOpis);
        // Abs is true only for amounts that are non-zero at two decimals, so zero revenue, service
        // or VAT lines are never added.
        if (Abs(goodsNet)) Add(rows, await AutoKonto(cn, tr, 9), "M", sifObj, 0, goodsNet, "Prihod maloprodaje");
        if (Abs(serviceNet)) Add(rows, await AutoKonto(cn, tr, 33), "M", sifObj, 0, serviceNet, "Prihod usluga");
        if (Abs(s.Tax)) Add(rows, await AutoKonto(cn, tr, 11), "M", sifObj, 0, s.Tax, "Obaveza za PDV MP");
        // The store-stock block is written only when goods were sold. A pure service sale posts
        // revenue and VAT only.
        if (Abs(s.GoodsGross))
        {
            Add(rows, kontoObj, "M", sifObj, 0, s.GoodsGross, "Roba u prodavnici");
            if (Abs(s.GoodsTax)) Add(rows, await AutoKonto(cn, tr, 6), "M", sifObj, s.GoodsTax, 0, "Ukalkulisani PDV");
            if (Abs(ruc)) Add(rows, await AutoKonto(cn, tr, 5), "M", sifObj, ruc, 0, "Ukalkulisani RUC");
            if (Abs(s.GoodsNc)) Add(rows, await AutoKonto(cn, tr, 13), "M", sifObj, s.GoodsNc, 0, "Nabavna vrijednost prodate robe");
        }

        // An invoice is referenced as object/101-number, for example M5/101-1234 for object 5 and
        // document 1234. The summary carries the date and the first and last document numbers.
        string doc = pazar ? $"PAZAR {datum:dd.MM.yyyy} (računi {odBr}-{doBr})" : $"M{sifObj}/101-{odBr}";
        return await UpisiNalogAsync(cn, tr, datum, doc, odBr, doBr, rows, pazar ? "Dnevni pazar maloprodaje" : "MP faktura kupcu");
    }

    /// <summary>
    /// Writes one output-register row for an invoice, in the object's current section. The row
    /// number continues that section's sequence. When BrFak is blank, the internal reference is
    /// used as the invoice number, cut to the column width.
    /// </summary>
    private static async Task<int?> UpisiKifAsync(SqlConnection cn, SqlTransaction tr, int sifObj, int brDok, Sum s)
    {
        int dio = await DajIliKreirajKifDioAsync(cn, tr, sifObj, s.Datum.Year);
        int rbr = await SljedeciKifRbrAsync(cn, tr, sifObj, dio);
        string tipFak = await DajTipFaktureAsync(cn, tr, s.KomitentPdv, s.Lokacija);
        string brFak = string.IsNullOrWhiteSpace(s.BrFak) ? $"M{sifObj}/101-{brDok}" : s.BrFak;
        decimal rabat = R2(s.Duzi - s.Gross);
        brFak = await SkratiZaKolonuAsync(cn, tr, "dbo.KufKifKartica", "BRFAK", brFak);
        await using var c = new SqlCommand(@"INSERT dbo.KufKifKartica(TIP,TIPOBJ,SIFOBJ,DIO,RBR,TIPFAK,DATFAK,BRFAK,TIPKOM,SIFKOM,OSNOVICA,PDV,IZNOSSAPDV,PDVZAODBITI,PDVNEODBITI,DATUM)
VALUES('I','M',@s,@dio,@r,@tf,@df,@bf,@tk,@sk,@os,@pdv,@sa,0,0,@dat)", cn, tr);
        c.Parameters.AddWithValue("@s", sifObj); c.Parameters.AddWithValue("@dio", dio); c.Parameters.AddWithValue("@r", rbr);
        c.Parameters.AddWithValue("@tf", tipFak); c.Parameters.AddWithValue("@df", s.FakDat); c.Parameters.AddWithValue("@bf", brFak);
        c.Parameters.AddWithValue("@tk", s.TipKom); c.Parameters.AddWithValue("@sk", s.KomitId);
        // The tax base is gross minus embedded VAT. The row also stores VAT and the gross amount.
        // The deductible and non-deductible VAT columns are written as 0.
        c.Parameters.AddWithValue("@os", R2(s.Gross - s.Tax)); c.Parameters.AddWithValue("@pdv", R2(s.Tax));
        c.Parameters.AddWithValue("@sa", R2(s.Gross)); c.Parameters.AddWithValue("@rab", rabat); c.Parameters.AddWithValue("@dat", s.Datum);
        await c.ExecuteNonQueryAsync(); return dio;
    }

    /// <summary>
    /// Picks the invoice type in up to three steps. First comes a type mapped for incoming document
    /// 101, used only if it still exists. Next comes the first existing candidate from a fixed
    /// list. Last comes the alphabetically first output type. With none at all, posting fails.
    /// </summary>
    private static async Task<string> DajTipFaktureAsync(SqlConnection cn, SqlTransaction tr, bool pdv, int lokacija)
    {
        await using (var m = new SqlCommand("SELECT TOP 1 RTRIM(TIPKUFKIF) FROM dbo.KufKifTipUlaznogDokumenta WHERE TIP='I' AND TIPOBJ='M' AND TIPULAZ=101 ORDER BY TIPKUFKIF", cn, tr))
        {
            object? v = await m.ExecuteScalarAsync();
            if (v != null && v != DBNull.Value)
            {
                string mapped = v.ToString()!.Trim();
                if (await TipFakturePostoji(cn, tr, mapped)) return mapped;
            }
        }
        // Location 3 gets its own candidate order. Otherwise the customer's VAT flag decides
        // whether R or N is tried first.
        string[] candidates = lokacija == 3 ? new[] { "I", "R", "N", "O" }
            : pdv ? new[] { "R", "N", "G", "O" } : new[] { "N", "R", "G", "O" };
        foreach (var cand in candidates)
            if (await TipFakturePostoji(cn, tr, cand)) return cand;
        await using var f = new SqlCommand("SELECT TOP 1 RTRIM(TIPFAK) FROM dbo.KufKifTipFakture WHERE TIP='I' ORDER BY TIPFAK", cn, tr);
        object? first = await f.ExecuteScalarAsync();
        if (first == null || first == DBNull.Value) throw new InvalidOperationException("Nema tipa fakture za KIF.");
        return first.ToString()!.Trim();
    }

    private static async Task<bool> TipFakturePostoji(SqlConnection cn, SqlTransaction tr, string tf)
    {
        await using var c = new SqlCommand("SELECT COUNT(*) FROM dbo.KufKifTipFakture WHERE TIP='I' AND TIPFAK=@f", cn, tr); c.Parameters.AddWithValue("@f", tf);
        return Convert.ToInt32(await c.ExecuteScalarAsync()) > 0;
    }

    /// <summary>
    /// Reuses the highest existing section for the object, whatever its year. Only when none exists
    /// does it create section 1, with the year in its description. The lock hint stops two
    /// transactions from both creating it.
    /// </summary>
    private static async Task<int> DajIliKreirajKifDioAsync(SqlConnection cn, SqlTransaction tr, int sifObj, int godina)
    {
        await using (var c = new SqlCommand("SELECT MAX(DIO) FROM dbo.KufKifDokument WITH(UPDLOCK,HOLDLOCK) WHERE TIP='I' AND TIPOBJ='M' AND SIFOBJ=@s", cn, tr))
        {
            c.Parameters.AddWithValue("@s", sifObj);
            object? v = await c.ExecuteScalarAsync(); if (v != null && v != DBNull.Value) return Convert.ToInt32(v);
        }
        await using var i = new SqlCommand("INSERT dbo.KufKifDokument(TIP,TIPOBJ,SIFOBJ,DIO,OPIS) VALUES('I','M',@s,1,@p)", cn, tr);
        i.Parameters.AddWithValue("@s", sifObj); i.Parameters.AddWithValue("@p", $"Automatski KIF MP {godina}"); await i.ExecuteNonQueryAsync(); return 1;
    }

    /// <summary>
    /// The next row number is the section's MAX+1, starting at 1 for an empty section. The range
    /// lock holds it until commit.
    /// </summary>
    private static async Task<int> SljedeciKifRbrAsync(SqlConnection cn, SqlTransaction tr, int sifObj, int dio)
    {
        await using var c = new SqlCommand("SELECT ISNULL(MAX(RBR),0)+1 FROM dbo.KufKifKartica WITH(UPDLOCK,HOLDLOCK) WHERE TIP='I' AND TIPOBJ='M' AND SIFOBJ=@s AND DIO=@d", cn, tr);
        c.Parameters.AddWithValue("@s", sifObj); c.Parameters.AddWithValue("@d", dio); return Convert.ToInt32(await c.ExecuteScalarAsync());
    }

    /// <summary>
    /// First stamps the voucher number on every cash-sale document of the day, then upserts their
    /// status rows with GK_KNJIZENO=1. Both statements select with GK_KNJIZENO=0, so the UPDATE
    /// must run before the MERGE, or it would find no documents.
    /// </summary>
    private static async Task OznaciPazarKnjizenAsync(SqlConnection cn, SqlTransaction tr, int sifObj, DateTime datum, int brNal)
    {
        await using var c = new SqlCommand(@"UPDATE D SET BRNALDOK=@n
FROM dbo.RobaDokument D
LEFT JOIN dbo.DokumentFinansijskiStatus F ON F.TIPOBJ=D.TIPOBJ AND F.SIFOBJ=D.SIFOBJ AND F.TIPDOK=D.TIPDOK AND F.BRDOK=D.BRDOK
WHERE NOT EXISTS(SELECT 1 FROM dbo.FinansVoziloDokument VV WHERE VV.TIPOBJ=D.TIPOBJ AND VV.SIFOBJ=D.SIFOBJ AND VV.TIPDOK=D.TIPDOK AND VV.BRDOK=D.BRDOK) AND D.TIPOBJ='M' AND D.SIFOBJ=@s AND D.TIPDOK=101 AND D.TIPKOM='K' AND D.KOMITID=0
  AND D.DATUM>=@d AND D.DATUM<DATEADD(day,1,@d) AND ISNULL(F.GK_KNJIZENO,0)=0 AND ISNULL(D.KNJIZENO,0)=1;
MERGE dbo.DokumentFinansijskiStatus AS T USING(
 SELECT D.TIPOBJ,D.SIFOBJ,D.TIPDOK,D.BRDOK FROM dbo.RobaDokument D
 LEFT JOIN dbo.DokumentFinansijskiStatus F ON F.TIPOBJ=D.TIPOBJ AND F.SIFOBJ=D.SIFOBJ AND F.TIPDOK=D.TIPDOK AND F.BRDOK=D.BRDOK
 WHERE NOT EXISTS(SELECT 1 FROM dbo.FinansVoziloDokument VV WHERE VV.TIPOBJ=D.TIPOBJ AND VV.SIFOBJ=D.SIFOBJ AND VV.TIPDOK=D.TIPDOK AND VV.BRDOK=D.BRDOK) AND D.TIPOBJ='M' AND D.SIFOBJ=@s AND D.TIPDOK=101 AND D.TIPKOM='K' AND D.KOMITID=0
   AND D.DATUM>=@d AND D.DATUM<DATEADD(day,1,@d) AND ISNULL(F.GK_KNJIZENO,0)=0 AND ISNULL(D.KNJIZENO,0)=1
) S ON T.TIPOBJ=S.TIPOBJ AND T.SIFOBJ=S.SIFOBJ AND T.TIPDOK=S.TIPDOK AND T.BRDOK=S.BRDOK
WHEN MATCHED THEN UPDATE SET GK_KNJIZENO=1,BRNAL=@n,LASTERROR=NULL,UPDATED=SYSDATETIME()
WHEN NOT MATCHED THEN INSERT(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,GK_KNJIZENO,BRNAL) VALUES(S.TIPOBJ,S.SIFOBJ,S.TIPDOK,S.BRDOK,1,@n);", cn, tr);
        c.Parameters.AddWithValue("@s", sifObj); c.Parameters.AddWithValue("@d", datum.Date); c.Parameters.AddWithValue("@n", brNal); await c.ExecuteNonQueryAsync();
    }

    private static async Task OznaciRacunKnjizenAsync(SqlConnection cn, SqlTransaction tr, int sifObj, int brDok, int brNal, int? kifDio)
    {
        await using var c = new SqlCommand(@"IF NOT EXISTS(SELECT 1 FROM dbo.DokumentFinansijskiStatus WHERE TIPOBJ='M' AND SIFOBJ=@s AND TIPDOK=101 AND BRDOK=@b) INSERT dbo.DokumentFinansijskiStatus(TIPOBJ,SIFOBJ,TIPDOK,BRDOK) VALUES('M',@s,101,@b);
UPDATE dbo.DokumentFinansijskiStatus SET GK_KNJIZENO=1,BRNAL=@n,KUFKIF_KNJIZENO=@kk,KUFKIF_TIP=CASE WHEN @kk=1 THEN 'KIF' ELSE NULL END,KUFKIF_ID=@id,LASTERROR=NULL,UPDATED=SYSDATETIME() WHERE TIPOBJ='M' AND SIFOBJ=@s AND TIPDOK=101 AND BRDOK=@b;
UPDATE dbo.RobaDokument SET BRNALDOK=@n WHERE TIPOBJ='M' AND SIFOBJ=@s AND TIPDOK=101 AND BRDOK=@b;", cn, tr);
        c.Parameters.AddWithValue("@s", sifObj); c.Parameters.AddWithValue("@b", brDok); c.Parameters.AddWithValue("@n", brNal);
        c.Parameters.AddWithValue("@kk", kifDio.HasValue); c.Parameters.AddWithValue("@id", kifDio.HasValue ? (object)kifDio.Value : DBNull.Value);
        await c.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Records which voucher and KIF section each preview row produced. Both link back to the batch
    /// header.
    /// </summary>
    private static async Task UpisiBatchStavkuAsync(SqlConnection cn, SqlTransaction tr, long batchId, MpPeriodicnoRed red, int brNal, int? kif)
    {
        await using var c = new SqlCommand(@"INSERT dbo.FinansMpKnjizenjeStavka(BATCHID,VRSTA,DATUM,BRDOKOD,BRDOKDO,BROJRACUNA,BRNAL,KUFKIF_ID,IZNOS) VALUES(@id,@v,@d,@o,@do,@br,@n,@k,@i)", cn, tr);
        c.Parameters.AddWithValue("@id", batchId); c.Parameters.AddWithValue("@v", red.Vrsta); c.Parameters.AddWithValue("@d", red.Datum);
        c.Parameters.AddWithValue("@o", red.OdBroja); c.Parameters.AddWithValue("@do", red.DoBroja); c.Parameters.AddWithValue("@br", red.BrojRacuna);
        c.Parameters.AddWithValue("@n", brNal); c.Parameters.AddWithValue("@k", kif.HasValue ? (object)kif.Value : DBNull.Value); c.Parameters.AddWithValue("@i", R2(red.Iznos));
        await c.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Drops zero lines and demands exact balance. It then takes the next voucher number as MAX+1
    /// under a range lock and writes the voucher header with type 'ROB', followed by its lines.
    /// Every text is cut to its column width first.
    /// </summary>
    private static async Task<int> UpisiNalogAsync(SqlConnection cn, SqlTransaction tr, DateTime datum, string doc, int odBr, int doBr, List<GkRed> rows, string naziv)
    {
        rows = rows.Where(x => Abs(x.Duguje) || Abs(x.Potrazuje)).ToList();
        if (rows.Count == 0) throw new InvalidOperationException("Nema GK stavki za MP knjiženje.");
        decimal dug = rows.Sum(x => R2(x.Duguje)), pot = rows.Sum(x => R2(x.Potrazuje));
        decimal razlika = Math.Abs(dug - pot);
        // All amounts are already rounded to 2 places, so an exact comparison is used. Any
        // one-cent gap throws and rolls back the whole run.
        if (razlika != 0)
            throw new InvalidOperationException($"MP GK nalog nije u ravnoteži: duguje {dug:N2}, potražuje {pot:N2}, razlika {razlika:N2} KM.");
        await using var m = new SqlCommand("SELECT ISNULL(MAX(BRNAL),0)+1 FROM dbo.OpisNaloga WITH(UPDLOCK,HOLDLOCK)", cn, tr);
        int br = Convert.ToInt32(await m.ExecuteScalarAsync());
        string nalogOpis = await SkratiZaKolonuAsync(cn, tr, "dbo.OpisNaloga", "OPIS", naziv);
        string nalogNapomena = await SkratiZaKolonuAsync(cn, tr, "dbo.OpisNaloga", "NAPOMENA", doc);
        await using (var n = new SqlCommand(@"INSERT dbo.OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL,ODDOK,DODOK,ODDAT,DODAT,NAPOMENA) VALUES(@b,@dt,@op,'ROB',@od,@do,@dt,@dt,@nap)", cn, tr))
        {
            n.Parameters.AddWithValue("@b", br); n.Parameters.AddWithValue("@dt", datum); n.Parameters.AddWithValue("@op", nalogOpis); n.Parameters.AddWithValue("@od", odBr.ToString()); n.Parameters.AddWithValue("@do", doBr.ToString()); n.Parameters.AddWithValue("@nap", nalogNapomena); await n.ExecuteNonQueryAsync();
        }
        string gkDok = await SkratiZaKolonuAsync(cn, tr, "dbo.GlavnaKnjiga", "brojdok", doc);
        // Line numbers restart at 1 for each voucher and follow the order in which UpisiGkMpAsync
        // added the rows.
        int rbr = 0;
        foreach (var z in rows)
        {
            rbr++;
            string opis = await SkratiZaKolonuAsync(cn, tr, "dbo.GlavnaKnjiga", "opis", z.Opis);
            await using var g = new SqlCommand(@"INSERT dbo.GlavnaKnjiga(brnal,rbr,datnal,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis,valuta,kurs) VALUES(@bn,@r,@dt,@k,@ta,@a,@dug,@pot,@doc,@op,@val,'')", cn, tr);
            g.Parameters.AddWithValue("@bn", br); g.Parameters.AddWithValue("@r", rbr); g.Parameters.AddWithValue("@dt", datum); g.Parameters.AddWithValue("@k", z.Konto);
            // A blank analytic type is stored as "-", the same default Add applies.
            g.Parameters.AddWithValue("@ta", string.IsNullOrWhiteSpace(z.TipAn) ? "-" : z.TipAn); g.Parameters.AddWithValue("@a", z.Analitika);
            // The voucher date is also written to valuta, and kurs is stored as an empty string.
            g.Parameters.AddWithValue("@dug", R2(z.Duguje)); g.Parameters.AddWithValue("@pot", R2(z.Potrazuje)); g.Parameters.AddWithValue("@doc", gkDok); g.Parameters.AddWithValue("@op", opis); g.Parameters.AddWithValue("@val", datum);
            await g.ExecuteNonQueryAsync();
        }
        return br;
    }

    /// <summary>
    /// Refuses an unset account and names the line in the error. A negative amount moves to the
    /// opposite side. Example: debit −5.00, credit 0 becomes debit 0, credit 5.00.
    /// </summary>
    private static void Add(List<GkRed> l, string konto, string tip, int anal, decimal dug, decimal pot, string opis)
    {
        if (IsZero(konto)) throw new InvalidOperationException("Nije podešeno konto za: " + opis + ".");
        dug = R2(dug); pot = R2(pot);
        if (dug < 0) { pot += -dug; dug = 0; }
        if (pot < 0) { dug += -pot; pot = 0; }
        l.Add(new GkRed(konto.Trim(), string.IsNullOrWhiteSpace(tip) ? "-" : tip.Trim(), anal, R2(dug), R2(pot), opis));
    }

    /// <summary>
    /// Reads the account for an automatic-posting setting ID. It fails when the setting is missing,
    /// blank or "0", or when the account is not in the chart of accounts.
    /// </summary>
    private static async Task<string> AutoKonto(SqlConnection cn, SqlTransaction tr, int id)
    {
        await using var c = new SqlCommand("SELECT RTRIM(konto) FROM dbo.PodesenjaAutomatskogKnjizenja WHERE sifra=@i", cn, tr);
        c.Parameters.AddWithValue("@i", id);
        object? v = await c.ExecuteScalarAsync(); string k = v != null ? v.ToString()?.Trim() ?? "" : "";
        if (IsZero(k)) throw new InvalidOperationException($"Nije podešeno konto automatike ID {id}.");
        await ProvjeriKonto(cn, tr, k);
        return k;
    }

    private static async Task<string> AnalitickiKonto(SqlConnection cn, SqlTransaction tr, string tip, int sif, string polje)
    {
        // Only two column names can reach the SQL text; any other field name maps to KONTO.
        string kol = polje == "PROTUKONTO" ? "PROTUKONTO" : "KONTO";
        await using var c = new SqlCommand("SELECT RTRIM(ISNULL(" + kol + ",'0')) FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@s", cn, tr);
        c.Parameters.AddWithValue("@t", tip); c.Parameters.AddWithValue("@s", sif);
        // A missing row returns "0". The chart check runs only for a real account, and callers
        // treat "0" as unset.
        object? v = await c.ExecuteScalarAsync(); string k = v != null ? v.ToString()?.Trim() ?? "0" : "0";
        if (!IsZero(k)) await ProvjeriKonto(cn, tr, k);
        return k;
    }

    private static async Task ProvjeriKonto(SqlConnection cn, SqlTransaction tr, string k)
    {
        // Accounts are compared after trimming trailing spaces on both sides.
        await using var c = new SqlCommand("SELECT COUNT(*) FROM dbo.Konta WHERE RTRIM(konto)=@k", cn, tr);
        c.Parameters.AddWithValue("@k", k);
        if (Convert.ToInt32(await c.ExecuteScalarAsync()) == 0) throw new InvalidOperationException("Konto " + k + " ne postoji u kontnom planu.");
    }

    /// <summary>
    /// sys.columns reports max_length in bytes, so nvarchar and nchar are halved to characters:
    /// nvarchar(50) gives 100, then 50. For nvarchar(max) (-1) or an unknown column, the text is
    /// left whole.
    /// </summary>
    private static async Task<string> SkratiZaKolonuAsync(SqlConnection cn, SqlTransaction tr, string tabela, string kolona, string? vrijednost)
    {
        string tekst = vrijednost ?? "";
        await using var c = new SqlCommand("SELECT CASE WHEN max_length < 0 THEN -1 WHEN TYPE_NAME(user_type_id) IN ('nvarchar','nchar') THEN max_length/2 ELSE max_length END FROM sys.columns WHERE object_id=OBJECT_ID(@t) AND name=@k", cn, tr);
        c.Parameters.AddWithValue("@t", tabela); c.Parameters.AddWithValue("@k", kolona);
        object? v = await c.ExecuteScalarAsync();
        if (v == null || v == DBNull.Value) return tekst;
        int max = Convert.ToInt32(v);
        return max > 0 && tekst.Length > max ? tekst.Substring(0, max) : tekst;
    }
    /// <summary>
    /// A database NULL reads as 0.
    /// </summary>
    private static decimal D(SqlDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToDecimal(r.GetValue(i));
    /// <summary>
    /// Rounds halves away from zero: 2.345 becomes 2.35, where the default banker's rounding would
    /// give 2.34.
    /// </summary>
    private static decimal R2(decimal x) => Math.Round(x, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Tests for "non-zero at two decimals": 0.004 gives false and 0.005 gives true.
    /// </summary>
    private static bool Abs(decimal x) => Math.Abs(x) > 0.004m;
    /// <summary>
    /// Null, blank, "0" and " 0 " all count as an unset account.
    /// </summary>
    private static bool IsZero(string? s) => string.IsNullOrWhiteSpace(s) || s.Trim() == "0";

    /// <summary>
    /// Carries the amounts for one voucher. For a daily summary only the amounts, Datum and
    /// Lokacija are filled in, and the customer fields keep their defaults.
    /// </summary>
    private sealed class Sum
    {
        public decimal Gross, Tax, GoodsGross, GoodsTax, GoodsNc, ServiceGross, ServiceTax, Duzi;
        public int KomitId, Lokacija; public bool KomitentPdv; public DateTime Datum, FakDat; public string TipKom = "", Kupac = "", KontoKup = "", BrFak = "";
    }
    private sealed record GkRed(string Konto, string TipAn, int Analitika, decimal Duguje, decimal Potrazuje, string Opis);
}
