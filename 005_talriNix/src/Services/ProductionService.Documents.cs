/*
 * Helpers for production documents: fiscalizing a posted production invoice and writing the fiscal
 * number back, allocating next document numbers, resolving KPOpis codes, reading settings and
 * customers, and inserting KP, goods and material headers, KP card lines, KIF VAT rows and general
 * ledger analytic rows. Except for the fiscalization method, every helper takes the caller's
 * connection and transaction, so the numbering queries' UPDLOCK,HOLDLOCK range locks last until
 * the caller commits or rolls back. FiscalizeProductionInvoiceAsync opens its own connections
 * instead. SourceKind "GP" there selects RobaDokument and KPDokument; any other value selects
 * DokumentMaterijal and dbo.talriNix_MaterijalDokMeta.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using talriNix.Models;

namespace talriNix.Services;

public sealed partial class ProductionService
{
    /// <summary>
    /// Verifies that the source document of type 101 is posted and is not a reversal, builds a
    /// header of type 104 with one fiscal line per invoice item, and fiscalizes it. It then writes
    /// the returned number back on a second connection. The write-back uses no transaction and runs
    /// only after fiscalization succeeds, so the fiscal number exists before any row records it.
    /// </summary>
    private async Task<string> FiscalizeProductionInvoiceAsync(ProductionFlowRequest req, int brDok, GpInvoice inv)
    {
        using (var check = CreateConnection())
        {
            await check.OpenAsync();
            // Only one of two fixed literals is interpolated into the SQL text. Every value goes
            // through parameters.
            var table = req.SourceKind == "GP" ? "RobaDokument" : "DokumentMaterijal";
            var w = req.SourceKind == "GP" ? "TIPOBJ=@t AND SIFOBJ=@s" : "TIPMAG=@t AND MAGID=@s";
            using var c = new SqlCommand($"SELECT KNJIZENO,ISNULL(OPIS,'') FROM {table} WHERE {w} AND TIPDOK=101 AND BRDOK=@b", check);
            c.Parameters.AddWithValue("@t", req.SourceType);
            c.Parameters.AddWithValue("@s", req.SourceId);
            c.Parameters.AddWithValue("@b", brDok);
            using var r = await c.ExecuteReaderAsync();
            // Rejects three cases: no matching row, KNJIZENO equal to 0, or OPIS starting with
            // "STORNO" in any letter case. A reversed invoice is sent to the fiscal complaint path
            // instead.
            if (!await r.ReadAsync() || Convert.ToInt32(r[0]) == 0 || r[1].ToString()!.StartsWith("STORNO", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Fiskalizacija prodaje zahtijeva knjižen izvorni račun. Za storno se radi fiskalna reklamacija.");
        }

        // ReferenceDate is the due date, Datum plus RokPlacanja days; for example, 1 March with 30
        // days gives 31 March. Reference is built as source type, id, "/101-" and number, so "M",
        // 3 and 12 give "M3/101-12".
        var doc = new FinancialDocumentHeader
        {
            ObjectType = req.SourceType,
            ObjectId = req.SourceId,
            TypeId = 104,
            Number = brDok,
            PartnerType = "K",
            PartnerId = req.PartnerId,
            Date = req.Datum,
            Description = $"Faktura GP {brDok}",
            Reference = $"{req.SourceType}{req.SourceId}/101-{brDok}",
            ReferenceDate = req.Datum.AddDays(req.RokPlacanja),
            Note = req.Napomena,
            Pdv = req.Pdv
        };

        // Lines are numbered from 1 in item order. Each description embeds the quantity with three
        // decimals, and Ukupno is narrowed from decimal to double.
        var fiscalLines = inv.Stavke.Select((x, i) => new FinancialDocumentLine
        {
            Rbr = i + 1,
            Opis = $"{x.Naziv} ({x.Kolicina:N3} {x.Jmj})",
            Iznos = (double)x.Ukupno
        }).ToList();
        var fiskal = new FinancialFiscalizationService();
        var broj = await fiskal.FiscalizeAsync(doc, fiscalLines, req.NacinPlacanja, false, false);

        await using var cn = CreateConnection();
        await cn.OpenAsync();
        // Keeps only the digits of the returned fiscal number and concatenates them, so
        // "FR-00123/1" becomes 1231. If there are no digits or the value overflows int, TryParse
        // fails and nf stays 0, which skips every numeric FISKRACUN update below.
        int.TryParse(new string(broj.Where(char.IsDigit).ToArray()), out var nf);
        if (req.SourceKind == "GP")
        {
            // The SET list grows step by step. The optional columns are added only when
            // ColumnExistsAsync reports them, so the same statement works on schemas with or
            // without them.
            var sets = new List<string> { "FISKAL=1" };
            if (nf > 0) sets.Add("FISKRACUN=@n");
            if (await ColumnExistsAsync(cn, "RobaDokument", "FISKALNI_BROJ")) sets.Add("FISKALNI_BROJ=@bf");
            if (await ColumnExistsAsync(cn, "RobaDokument", "FISKALNI_STATUS")) sets.Add("FISKALNI_STATUS='FISKALIZIRAN'");
            if (await ColumnExistsAsync(cn, "RobaDokument", "FISKALNI_DATUM")) sets.Add("FISKALNI_DATUM=GETDATE()");
            await using var c = new SqlCommand("UPDATE RobaDokument SET " + string.Join(',', sets) + " WHERE TIPOBJ=@t AND SIFOBJ=@s AND TIPDOK=101 AND BRDOK=@b", cn);
            c.Parameters.AddWithValue("@t", req.SourceType); c.Parameters.AddWithValue("@s", req.SourceId); c.Parameters.AddWithValue("@b", brDok);
            // A parameter is added only when its placeholder is in the command text, which keeps
            // the parameters in step with the optional SET entries.
            if (c.CommandText.Contains("@n")) c.Parameters.AddWithValue("@n", nf);
            if (c.CommandText.Contains("@bf")) c.Parameters.AddWithValue("@bf", broj);
            await c.ExecuteNonQueryAsync();
            // The KPDokument row is matched without TIPDOK. FISKAL is always set to 1, while the
            // CASE keeps the existing FISKRACUN when nf is 0.
            await using var k = new SqlCommand("UPDATE KPDokument SET FISKAL=1,FISKRACUN=CASE WHEN @n>0 THEN @n ELSE FISKRACUN END WHERE TIPMAG=@t AND MAGID=@s AND BRDOK=@b", cn);
            k.Parameters.AddWithValue("@n", nf); k.Parameters.AddWithValue("@t", req.SourceType); k.Parameters.AddWithValue("@s", req.SourceId); k.Parameters.AddWithValue("@b", brDok);
            await k.ExecuteNonQueryAsync();
        }
        else
        {
            // For material documents FISKRACUN is updated only for a positive parsed number.
            if (nf > 0)
            {
                await using var c = new SqlCommand("UPDATE DokumentMaterijal SET FISKRACUN=@n WHERE TIPMAG=@t AND MAGID=@s AND TIPDOK=101 AND BRDOK=@b", cn);
                c.Parameters.AddWithValue("@n", nf); c.Parameters.AddWithValue("@t", req.SourceType); c.Parameters.AddWithValue("@s", req.SourceId); c.Parameters.AddWithValue("@b", brDok);
                await c.ExecuteNonQueryAsync();
            }
            // The full fiscal string and the current date are stored in the meta table. If no meta
            // row exists for the document, the update changes nothing.
            await using var c2 = new SqlCommand("UPDATE dbo.talriNix_MaterijalDokMeta SET FiskalniBroj=@bf,FiskalniDatum=GETDATE() WHERE TIPMAG=@t AND MAGID=@s AND TIPDOK=101 AND BRDOK=@b", cn);
            c2.Parameters.AddWithValue("@bf", broj); c2.Parameters.AddWithValue("@t", req.SourceType); c2.Parameters.AddWithValue("@s", req.SourceId); c2.Parameters.AddWithValue("@b", brDok);
            await c2.ExecuteNonQueryAsync();
        }
        return broj;
    }

    /// <summary>
    /// KPDokument and RobaDokument share one number sequence per object: the next number is the
    /// larger maximum of the two plus 1. For example, KP max 7 and goods max 9 give 10, and an
    /// empty object gives 1. UPDLOCK,HOLDLOCK hold the key range until the transaction ends, so
    /// concurrent callers wait instead of getting the same number.
    /// </summary>
    private static async Task<int> NextLegacyKpDocAsync(SqlConnection cn, SqlTransaction tx, string tip, int id)
    {
        using var c = new SqlCommand(@"
SELECT ISNULL(MAX(BRDOK),0)+1 FROM (
 SELECT BRDOK FROM KPDokument WITH(UPDLOCK,HOLDLOCK) WHERE TIPMAG=@t AND MAGID=@s
 UNION ALL SELECT BRDOK FROM RobaDokument WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ=@t AND SIFOBJ=@s
) X", cn, tx);
        c.Parameters.AddWithValue("@t", tip); c.Parameters.AddWithValue("@s", id);
        return Convert.ToInt32(await c.ExecuteScalarAsync());
    }

    /// <summary>
    /// A positive KpSifRob on the line wins. Otherwise the code looks up SifRob, or the line Id
    /// when SifRob is null, and throws if KPOpis has no matching row.
    /// </summary>
    private static async Task<int> ResolveKpSifRobAsync(SqlConnection cn, SqlTransaction tx, ProductionFlowLine line)
    {
        if (line.KpSifRob.HasValue && line.KpSifRob.Value > 0) return line.KpSifRob.Value;
        var roba = line.SifRob ?? line.Id;
        // The ORDER BY puts a match on SIFPROIZV ahead of a match on SIFROB, so the product
        // mapping is preferred when both exist.
        using var c = new SqlCommand("SELECT TOP 1 SIFROB FROM KPOpis WHERE SIFPROIZV=@r OR SIFROB=@r ORDER BY CASE WHEN SIFPROIZV=@r THEN 0 ELSE 1 END", cn, tx);
        c.Parameters.AddWithValue("@r", roba);
        var rows = await c.ExecuteScalarAsync();
        if (rows is null or DBNull) throw new InvalidOperationException($"GP {line.Naziv} ({roba}) nije povezan sa KPOpis. Za kompatibilnost sa C++ mora postojati KPOpis.SIFPROIZV -> Robe.SIFROB.");
        return Convert.ToInt32(rows);
    }

    /// <summary>
    /// Reads the norm price from the stored procedure's float output parameter. The fallback is
    /// returned when the output is NULL or when any exception occurs.
    /// </summary>
    private static async Task<decimal> LegacyNormativeCostAsync(SqlConnection cn, SqlTransaction tx, string tip, int magId, int kpSifRob, decimal fallback)
    {
        try
        {
            using var c = new SqlCommand("DajCijenuNormativa", cn, tx) { CommandType = System.Data.CommandType.StoredProcedure };
            c.Parameters.AddWithValue("@tip", tip);
            c.Parameters.AddWithValue("@magid", magId);
            c.Parameters.AddWithValue("@sifra", kpSifRob);
            var p = new SqlParameter("@cijena", System.Data.SqlDbType.Float) { Direction = System.Data.ParameterDirection.Output };
            c.Parameters.Add(p);
            await c.ExecuteNonQueryAsync();
            // The float output is converted to decimal, so its binary rounding carries into the
            // result.
            return p.Value == DBNull.Value ? fallback : Convert.ToDecimal(p.Value);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// The header is inserted already posted (KNJIZENO=1), unpaid and not fiscalized. The reference
    /// date equals the document date, and the time of day is dropped.
    /// </summary>
    private static async Task InsertLegacyKpHeaderAsync(SqlConnection cn, SqlTransaction tx, string tip, int magId, int brDok, string tipKom, int komitId, DateTime datum, string opis, string napomena, bool pdv)
    {
        using var c = new SqlCommand(@"INSERT INTO KPDokument
(TIPMAG,MAGID,BRDOK,DATUM,TIPKOM,KOMITID,POZNABR,POZDATUM,KNJIZENO,OPIS,NAPOMENA,AUTOGEN,PLACENO,DATUMPLACANJA,BRNALDOK,BRNALPLACANJA,KNJIZENOPLACANJE,FISKAL,FISKRACUN,PDV)
VALUES(@t,@s,@b,@d,@tk,@ki,'',@d,1,@o,@n,NULL,0,NULL,NULL,NULL,0,0,0,@p)", cn, tx);
        c.Parameters.AddWithValue("@t", tip); c.Parameters.AddWithValue("@s", magId); c.Parameters.AddWithValue("@b", brDok);
        // Appending "K" before taking the first character makes an empty or null tipKom become
        // "K", while "D" stays "D".
        c.Parameters.AddWithValue("@d", datum.Date); c.Parameters.AddWithValue("@tk", (tipKom + "K")[..1]); c.Parameters.AddWithValue("@ki", komitId);
        c.Parameters.AddWithValue("@o", DbText(opis, 80)); c.Parameters.AddWithValue("@n", DbText(napomena, 1000)); c.Parameters.AddWithValue("@p", pdv ? 1 : 0);
        await c.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Inserts one card row. The caller supplies RBR, and no uniqueness check is made here.
    /// </summary>
    private static async Task InsertLegacyKpLineAsync(SqlConnection cn, SqlTransaction tx, string tip, int magId, int brDok, int rbr, int kpSifRob, decimal qty, decimal cijena, decimal nc, decimal stvarna)
    {
        using var c = new SqlCommand("INSERT INTO KPDokumentKartica(TIPMAG,MAGID,BRDOK,RBR,SIFROB,KOLICINA,CIJENA,NC,STVARNACIJ) VALUES(@t,@s,@b,@r,@kp,@q,@c,@n,@st)", cn, tx);
        c.Parameters.AddWithValue("@t", tip); c.Parameters.AddWithValue("@s", magId); c.Parameters.AddWithValue("@b", brDok); c.Parameters.AddWithValue("@r", rbr);
        c.Parameters.AddWithValue("@kp", kpSifRob); c.Parameters.AddWithValue("@q", qty); c.Parameters.AddWithValue("@c", cijena); c.Parameters.AddWithValue("@n", nc); c.Parameters.AddWithValue("@st", stvarna);
        await c.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Unlike the KP sequence, this numbering is per TIPDOK within one material object, and it
    /// locks the range in the same way.
    /// </summary>
    private static async Task<int> NextMaterialDocAsync(SqlConnection cn, SqlTransaction tx, string tip, int id, int td)
    {
        using var c = new SqlCommand("SELECT ISNULL(MAX(BRDOK),0)+1 FROM DokumentMaterijal WITH(UPDLOCK,HOLDLOCK) WHERE TIPMAG=@t AND MAGID=@s AND TIPDOK=@d", cn, tx);
        c.Parameters.AddWithValue("@t", tip); c.Parameters.AddWithValue("@s", id); c.Parameters.AddWithValue("@d", td);
        return Convert.ToInt32(await c.ExecuteScalarAsync());
    }

    /// <summary>
    /// Reads the first Podesenja row. The fourth value is FIRMA5 unless it is empty, else FIRMA4,
    /// and all values are trimmed. When the table has no rows, four empty strings are returned. The
    /// transaction is optional here.
    /// </summary>
    private static async Task<(string Naz, string Adr, string Mjesto, string Kupac)> LoadCompanyAsync(SqlConnection cn, SqlTransaction tx = null)
    {
        using var c = new SqlCommand("SELECT TOP 1 ISNULL(FIRMA1,''),ISNULL(FIRMA2,''),ISNULL(FIRMA3,''),CASE WHEN ISNULL(FIRMA5,'')<>'' THEN FIRMA5 ELSE ISNULL(FIRMA4,'') END FROM Podesenja", cn, tx);
        using var r = await c.ExecuteReaderAsync();
        return await r.ReadAsync() ? (r[0]?.ToString()?.Trim() ?? "", r[1]?.ToString()?.Trim() ?? "", r[2]?.ToString()?.Trim() ?? "", r[3]?.ToString()?.Trim() ?? "") : ("", "", "", "");
    }

    /// <summary>
    /// Maps each automatic-posting code to its trimmed account. If a code appears twice, the later
    /// row overwrites the earlier one.
    /// </summary>
    private static async Task<Dictionary<int, string>> LoadProdAccountsAsync(SqlConnection cn, SqlTransaction tx)
    {
        var result = new Dictionary<int, string>();
        using var c = new SqlCommand("SELECT sifra,RTRIM(konto) FROM PodesenjaAutomatskogKnjizenja", cn, tx);
        using var r = await c.ExecuteReaderAsync();
        while (await r.ReadAsync()) result[Convert.ToInt32(r[0])] = r[1]?.ToString()?.Trim() ?? "";
        return result;
    }

    private static string RequireAcc(Dictionary<int, string> d, int id, string name)
    {
        // A missing code, a blank account and the value "0" all count as not configured. The error
        // names both the account and its code.
        if (!d.TryGetValue(id, out var v) || string.IsNullOrWhiteSpace(v) || v == "0") throw new InvalidOperationException($"Nije podešeno konto: {name} (šifra automatike {id}).");
        return v;
    }

    /// <summary>
    /// Only customers with TIP 'K' are found, and a missing customer throws. Lok is -1 when the
    /// municipality join finds nothing. The account and VAT number are trimmed, but the names are
    /// not.
    /// </summary>
    private static async Task<(string Konto, string Naz, string Naz5, string Pdv, int Lok)> LoadProdPartnerAsync(SqlConnection cn, SqlTransaction tx, int id)
    {
        using var c = new SqlCommand("SELECT ISNULL(K.KONTO,''),ISNULL(K.NAZ1,''),ISNULL(K.NAZ5,''),ISNULL(K.PDVBROJ,''),ISNULL(CONVERT(int,O.LOKACIJA),-1) FROM Komitenti K LEFT JOIN Opstine O ON O.SIFRA=K.SIFOPST WHERE K.TIP='K' AND K.SIFRA=@s", cn, tx);
        c.Parameters.AddWithValue("@s", id);
        using var r = await c.ExecuteReaderAsync();
        if (!await r.ReadAsync()) throw new InvalidOperationException("Kupac nije pronađen.");
        return (r[0]?.ToString()?.Trim() ?? "", r[1]?.ToString() ?? "", r[2]?.ToString() ?? "", r[3]?.ToString()?.Trim() ?? "", Convert.ToInt32(r[4]));
    }

    /// <summary>
    /// Writes one output VAT (KIF) row for the invoice. The VAT period is checked first, and the
    /// customer's location must be 0 to 3.
    /// </summary>
    private static async Task WriteProductionKifAsync(SqlConnection cn, SqlTransaction tx, ProductionFlowRequest req, int brDok, decimal osn, decimal pdv, decimal gross)
    {
        ProductionPostingJournal.CheckVatPeriod(req.Datum, req.SourceType, req.SourceId);
        var p = await LoadProdPartnerAsync(cn, tx, req.PartnerId);
        if (p.Lok is < 0 or > 3) throw new InvalidOperationException("Kupac nema ispravnu opštinu/lokaciju za KIF.");
        string obj; int so;
        if (req.SourceKind == "MAT") { obj = req.SourceType; so = req.SourceId; }
        else { obj = req.SourceType; so = req.SourceId; }
        // A payment method containing "got" in any letter case selects 101, for example
        // "Gotovina"; any other method selects 10101.
        int vaz = req.NacinPlacanja.Contains("got", StringComparison.OrdinalIgnoreCase) ? 101 : 10101;
        // Location 3 forces invoice type "I" without a lookup; other locations resolve the type
        // from the object and the code chosen above.
        var tf = p.Lok == 3 ? "I" : await MaterialAccountingService.ResolveVatTypeAsync(cn, tx, "I", obj, vaz);
        // DIO is the calendar month, so KIF rows are grouped per object and month. The header for
        // that group is ensured before the row number is taken.
        var dio = req.Datum.Month;
        await MaterialAccountingService.EnsureVatHeaderAsync(cn, tx, "I", obj, so, dio, req.Datum);
        // The next RBR is the maximum in the same type, object and month plus 1. It is taken under
        // a range lock so parallel postings in transactions do not collide.
        using var c = new SqlCommand("SELECT ISNULL(MAX(RBR),0)+1 FROM KufKifKartica WITH(UPDLOCK,HOLDLOCK) WHERE TIP='I' AND TIPOBJ=@o AND SIFOBJ=@s AND DIO=@d", cn, tx);
        c.Parameters.AddWithValue("@o", obj); c.Parameters.AddWithValue("@s", so); c.Parameters.AddWithValue("@d", dio);
        var rbr = Convert.ToInt32(await c.ExecuteScalarAsync());
        using var i = new SqlCommand("InsertKifRow", cn, tx) { CommandType = System.Data.CommandType.StoredProcedure };
        i.Parameters.AddWithValue("@tipObj", obj); i.Parameters.AddWithValue("@sifObj", so); i.Parameters.AddWithValue("@dio", dio); i.Parameters.AddWithValue("@rbr", rbr);
        // The invoice number uses the same "type id/101-number" form as the fiscal reference,
        // limited through DbText to 40.
        i.Parameters.AddWithValue("@tipFak", tf); i.Parameters.AddWithValue("@brFak", DbText($"{req.SourceType}{req.SourceId}/101-{brDok}", 40));
        i.Parameters.AddWithValue("@tipKom", "K"); i.Parameters.AddWithValue("@sifKom", req.PartnerId); i.Parameters.AddWithValue("@datFak", req.Datum);
        i.Parameters.AddWithValue("@osnovica", osn); i.Parameters.AddWithValue("@pdv", pdv); i.Parameters.AddWithValue("@iznosSaPDV", gross); i.Parameters.AddWithValue("@rabat", 0m);
        await i.ExecuteNonQueryAsync();
    }

    private static async Task InsertGkAnalyticAsync(SqlConnection cn, SqlTransaction tx, int b, int r, DateTime d, string konto, string tipAnalitike, int analitika, decimal duguje, decimal potrazuje, string brdok, string opis)
    {
        // A blank account throws before anything is written, and the analytic entry is ensured
        // before the ledger row references it.
        if (string.IsNullOrWhiteSpace(konto)) throw new InvalidOperationException("Nije podešeno konto za knjiženje.");
        await JournalAnalyticsService.EnsureAsync(cn, tx, tipAnalitike, analitika);
        using var c = new SqlCommand("INSERT GlavnaKnjiga(brnal,rbr,datnal,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis,valuta,kurs) VALUES(@b,@r,@d,@k,@ta,@an,@du,@po,@bd,@o,@d,'KM')", cn, tx);
        c.Parameters.AddWithValue("@b", b); c.Parameters.AddWithValue("@r", r); c.Parameters.AddWithValue("@d", d);
        // The account is padded or cut to exactly nine characters, so "2110" is sent as "2110"
        // followed by five spaces. The description is cut to 40 characters.
        c.Parameters.AddWithValue("@k", konto.PadRight(9)[..9]); c.Parameters.AddWithValue("@ta", tipAnalitike); c.Parameters.AddWithValue("@an", analitika);
        c.Parameters.AddWithValue("@du", duguje); c.Parameters.AddWithValue("@po", potrazuje); c.Parameters.AddWithValue("@bd", brdok);
        c.Parameters.AddWithValue("@o", opis.Length > 40 ? opis[..40] : opis);
        await c.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The partner is ensured before the insert. The default document type is 55, the row is
    /// inserted as posted, and the invoice and delivery dates both equal the document date.
    /// </summary>
    private static async Task InsertTransferRobaHeader(SqlConnection cn, SqlTransaction tx, string t, int s, int b, string kt, int ki, DateTime d, string opis, int tipDok = 55)
    {
        await EnsureDocumentPartnerAsync(cn, tx, kt, ki);
        using var c = new SqlCommand("INSERT RobaDokument(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,DATUM,TIPKOM,KOMITID,VOZILOID,BRDOP,BRFAK,FAKDAT,DOPDAT,BROJNIV,KNJIZENO,OPIS,PLACENO,ROKPL,NAPOMENA,KNJIZENOPLACANJE,BRNALDOK,BRNALPLACANJA,DATUMPLACANJA,PDV,KORISNIK,KASA,UPLATA,FISKAL,FISKRACUN,SIFRABAT,LASTEDIT,SYNC) VALUES(@t,@s,@td,@b,@d,@kt,@ki,0,'','',@d,@d,0,1,@o,0,0,'',0,NULL,NULL,NULL,0,NULL,NULL,NULL,0,0,0,0,0)", cn, tx);
        c.Parameters.AddWithValue("@td", tipDok); c.Parameters.AddWithValue("@t", t); c.Parameters.AddWithValue("@s", s); c.Parameters.AddWithValue("@b", b);
        c.Parameters.AddWithValue("@kt", kt); c.Parameters.AddWithValue("@ki", ki); c.Parameters.AddWithValue("@d", d); c.Parameters.AddWithValue("@o", opis);
        await c.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Unlike the goods header, this method does not ensure the partner. A null note is stored as
    /// an empty string, and the row is inserted as posted.
    /// </summary>
    private static async Task InsertTransferMaterialHeader(SqlConnection cn, SqlTransaction tx, string t, int s, int td, int b, string kt, int ki, DateTime d, string opis, string napomena)
    {
        using var c = new SqlCommand("INSERT DokumentMaterijal(TIPMAG,MAGID,TIPDOK,BRDOK,TIPKOM,KOMITID,DATUM,OPIS,POZNABR,POZDATUM,KNJIZENO,NAPOMENA,TIPPROM,PROMETID,TIPODG,KNJIZENOPLACANJE,BRNALDOK,BRNALPLACANJA,DATUMPLACANJA,PLACENO,PDV,FISKRACUN) VALUES(@t,@s,@td,@b,@kt,@ki,@d,@o,'',@d,1,@n,NULL,NULL,NULL,0,NULL,NULL,NULL,0,0,0)", cn, tx);
        c.Parameters.AddWithValue("@t", t); c.Parameters.AddWithValue("@s", s); c.Parameters.AddWithValue("@td", td); c.Parameters.AddWithValue("@b", b);
        c.Parameters.AddWithValue("@kt", kt); c.Parameters.AddWithValue("@ki", ki); c.Parameters.AddWithValue("@d", d); c.Parameters.AddWithValue("@o", opis); c.Parameters.AddWithValue("@n", napomena ?? "");
        await c.ExecuteNonQueryAsync();
    }
}
