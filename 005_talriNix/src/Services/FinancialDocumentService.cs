/*
 * Reads and writes cash and financial documents, each stored as a BlagajnaDokument header row,
 * BlagajnaKartica lines and a talriNix_FinDokMeta row, all addressed by the four-part key TIPBLAG,
 * BLAGID, TIPDOK, BRDOK. Each public method opens and disposes its own company connection. The
 * document load, save, delete and fiscal-update paths first add any missing fiscal columns through
 * EnsureFiscalSchemaAsync. Fiscal sending is guarded by a status column: BeginFiscalAttemptAsync
 * marks a document SLANJE, and UpdateFiscalAsync or RecordFiscalFailureAsync record the outcome.
 * SaveAsync and DeleteAsync refuse posted, fiscalized or unresolved documents, and
 * FiscalCorrectAsync chains these steps into a journaled reversal plus an editable copy of a
 * fiscalized invoice.
 */
using System.Data;
using System.IO;
using Microsoft.Data.SqlClient;
using talriNix.Data;
using talriNix.Models;
using talriNix.Shared.Security;
namespace talriNix.Services;
/// <summary>
/// Instances keep only the two constructor values, and every public call opens its own connection,
/// so no connection or transaction spans two public calls.
/// </summary>
public sealed class FinancialDocumentService
{
    /// <summary>
    /// When set, this delegate sends the refund in FiscalCorrectAsync instead of
    /// FinancialFiscalizationService. It also lets the correction run without the registry-system
    /// check and skips the automatic invoice delivery at the end.
    /// </summary>
    private readonly Func<FinancialDocumentHeader, IReadOnlyList<FinancialDocumentLine>, Task<string>>? _refundTransport;
    /// <summary>
    /// When set, every connection uses this string instead of the session's selected company, and
    /// it is also passed to automatic delivery.
    /// </summary>
    private readonly string? _connectionString;
    /// <summary>
    /// Both arguments are optional; with neither, the service works against AppSession's current
    /// company and the default fiscalization path.
    /// </summary>
    public FinancialDocumentService(
        Func<FinancialDocumentHeader, IReadOnlyList<FinancialDocumentLine>, Task<string>>? refundTransport = null,
        string? connectionString = null)
    {
        _refundTransport = refundTransport;
        _connectionString = connectionString;
    }
    /// <summary>
    /// Builds the same "FIN" document key that FiscalCorrectAsync and SaveAsync use and passes it
    /// to FiscalCorrection.AssertNotManagedAsync with no transaction, so a caller can check a
    /// document before opening it for editing.
    /// </summary>
    public async Task AssertNotCorrectionDocumentAsync(FinancialDocumentHeader h)
    {
        await using var cn = OpenCompanyConnection();
        await cn.OpenAsync();
        await talriNix.Shared.Fiscal.FiscalCorrection.AssertNotManagedAsync(cn, null,
            talriNix.Shared.Fiscal.FiscalCorrection.DocumentKey("FIN", h.ObjectType, h.ObjectId, h.TypeId, h.Number));
    }
    public async Task<FinancialDocumentHeader> FiscalCorrectAsync(FinancialDocumentHeader selected)
    {
        // Only TIPDOK 71 and 104 can be corrected; further down they map to reverse types 72 and
        // 3.
        if (selected.TypeId is not (71 or 104))
            throw new InvalidOperationException("Ispravka je dostupna za izlazni račun ili avans kupca.");
        var registry = FiscalRegistrySettings.Load();
        // Without an injected transport, the registry's System must be one of the two accepted
        // values; any other setting stops here before anything is written.
        if (_refundTransport is null && registry.System is not ("TRING" or "ESET_RS"))
            throw new InvalidOperationException(
                "Ovaj postupak traži potvrđen broj reklamacije sa kase (TRING ili OFS). Sam TXT izlaz nije potvrda storna.");
        // The first load validates the original: it must exist, carry a fiscal number that
        // FiscalCorrection.ValidNumber accepts, and have no negative line amount.
        var (source, lines) = await LoadAsync(selected.ObjectType, selected.ObjectId, selected.TypeId, selected.Number);
        if (source is null || !talriNix.Shared.Fiscal.FiscalCorrection.ValidNumber(source.FiscalNumber))
            throw new InvalidOperationException("Original nema potvrđen fiskalni broj.");
        // A single line below zero, for example a discount of -5 next to a line of 100, rejects
        // the whole correction instead of refunding altered amounts.
        if (lines.Any(x => x.Iznos < 0))
            throw new InvalidOperationException(
                "Račun ima zasebnu negativnu stavku. Potrebno je uskladiti fiskalnu specifikaciju popusta " +
                "prije automatskog storna; iznosi se neće pretvarati u apsolutne i pogrešno reklamirati.");
        // The journal is keyed by the original's document key and is given the original's posted
        // flag and fiscal number. Its ReverseKey, CopyKey, RefundNumber and state steer every
        // later step, so a repeated call reuses what it recorded instead of creating documents
        // again.
        await using var journal = await talriNix.Shared.Fiscal.FiscalCorrection.OpenAsync(
            OpenCompanyConnection(),
            talriNix.Shared.Fiscal.FiscalCorrection.DocumentKey("FIN", source.ObjectType, source.ObjectId,
                source.TypeId, source.Number),
            source.Posted,
            source.FiscalNumber);
        // Originalni dokument može da se promijeni između ulaska i zaključavanja ispravke.
        (source, lines) = await LoadAsync(selected.ObjectType, selected.ObjectId, selected.TypeId, selected.Number);
        // The reload runs after the journal is opened, so a document removed in between is caught
        // here, and the steps below work on this fresh version.
        if (source is null)
            throw new InvalidOperationException("Original nije pronađen nakon zaključavanja ispravke.");
        // Today's year and month pick the VAT period because the reverse is dated today; both the
        // "*"/-1 and the "C"/0 period entries must be unlocked.
        var periodDate = DateTime.Today;
        if (VatPeriodStateService.Load(periodDate.Year, periodDate.Month, "*", -1).Locked ||
            VatPeriodStateService.Load(periodDate.Year, periodDate.Month, "C", 0).Locked)
            throw new InvalidOperationException(
                "Tekući PDV period je zaključan. Odaberite otvoren period prije fiskalnog storna.");
        // TIPDOK 104 reverses into type 3, and 71 into type 72.
        int reverseType = source.TypeId == 104 ? 3 : 72;
        FinancialDocumentHeader reverse;
        // A ReverseKey number of 0 means no reverse has been linked yet; otherwise the linked one
        // is reloaded rather than saved a second time.
        if (talriNix.Shared.Fiscal.FiscalCorrection.Number(journal.ReverseKey) == 0)
        {
            // The reverse is saved under a new number with multiplier -1 and is linked under the
            // "ReverseKey" role inside the same transaction. The journal is then reloaded so that
            // its ReverseKey reflects the saved document.
            reverse = Copy(source, reverseType, periodDate, true);
            // Storno se šalje sa svim originalnim stavkama.
            await SaveAsync(reverse, CopyLines(lines), -1, true, journal, "ReverseKey");
            await journal.ReloadAsync();
        }
        else
        {
            (reverse, _) = await LoadAsync(source.ObjectType, source.ObjectId, reverseType,
                talriNix.Shared.Fiscal.FiscalCorrection.Number(journal.ReverseKey));
            if (reverse is null) throw new InvalidOperationException("Povezani storno nije pronađen.");
        }
        // If the reverse already carries a valid fiscal number that the journal has not recorded,
        // the journal moves to REFUNDED with that number, so the refund is not sent again.
        if (talriNix.Shared.Fiscal.FiscalCorrection.ValidNumber(reverse.FiscalNumber) &&
            !talriNix.Shared.Fiscal.FiscalCorrection.ValidNumber(journal.RefundNumber))
            await journal.SetAsync("REFUNDED", reverse.FiscalNumber);
        // The callback returns the reverse's existing fiscal number when it has one. Otherwise it
        // sends the reverse with the original lines, through the injected transport or through
        // FinancialFiscalizationService; later steps read the refund number from
        // journal.RefundNumber.
        await journal.ConfirmRefundAsync(async () =>
        {
            if (talriNix.Shared.Fiscal.FiscalCorrection.ValidNumber(reverse.FiscalNumber))
                return reverse.FiscalNumber;
            return _refundTransport is null
                ? await new FinancialFiscalizationService().FiscalizeAsync(reverse, lines, "", true, true)
                : await _refundTransport(reverse, lines);
        });
        (reverse, _) = await LoadAsync(reverse.ObjectType, reverse.ObjectId, reverse.TypeId, reverse.Number);
        // When the stored reverse still lacks a valid number, its row gets status STORNO with the
        // journal's refund number, the original's fiscal number and the current time.
        if (!talriNix.Shared.Fiscal.FiscalCorrection.ValidNumber(reverse.FiscalNumber))
            await UpdateFiscalAsync(reverse.ObjectType, reverse.ObjectId, reverse.TypeId, reverse.Number,
                "STORNO", journal.RefundNumber, journal.OriginalNumber, DateTime.Now);
        // Ako je original bio knjižen, knjiži se i storno.
        if (journal.WasPosted && !reverse.Posted)
            await new FinancialPostingService().PostAsync(
                reverse.ObjectType, reverse.ObjectId, reverse.TypeId, reverse.Number);
        // REVERSED is recorded only after the refund number, the fiscal status and the posting are
        // settled.
        await journal.SetAsync("REVERSED");
        FinancialDocumentHeader copy;
        // This follows the same resume rule as the reverse: a CopyKey number of 0 means the
        // working copy still has to be created.
        if (talriNix.Shared.Fiscal.FiscalCorrection.Number(journal.CopyKey) == 0)
        {
            // The copy keeps the original type, is dated today, and has no reference or original
            // fiscal number. Its note then records the reverse and the refund number, for example
            // "; storno 72/15, fiskalni storno" followed by that number.
            copy = Copy(source, source.TypeId, DateTime.Today, false);
            copy.Note += $"; storno {reverse.TypeId}/{reverse.Number}, fiskalni storno {journal.RefundNumber}";
            // The copy is saved with multiplier 1 under a new number and linked under "CopyKey" in
            // the same transaction.
            await SaveAsync(copy, CopyLines(lines), 1, true, journal, "CopyKey");
        }
        else
        {
            (copy, _) = await LoadAsync(source.ObjectType, source.ObjectId, source.TypeId,
                talriNix.Shared.Fiscal.FiscalCorrection.Number(journal.CopyKey));
            if (copy is null) throw new InvalidOperationException("Radna ispravka nije pronađena.");
        }
        // DONE marks the journal complete only once both linked documents exist.
        await journal.SetAsync("DONE");
        // Automatic delivery of the reverse starts only on the default path; the
        // injected-transport path skips it.
        if (_refundTransport is null)
            InvoiceDeliveryService.TryAutomaticAsync(_connectionString ?? InvoiceDeliveryService.CurrentConnection(),
                reverse.ObjectType, reverse.ObjectId, reverse.TypeId, reverse.Number);
        // The returned copy is the unfiscalized document that is edited next.
        return copy;
    }
    /// <summary>
    /// Builds the header for either the reverse (reverse = true) or the working copy, leaving
    /// Number for SaveAsync to assign. For an original numbered 15 with a blank Reference, the
    /// reverse gets Reference "ST-15"; with Reference "R-9" it gets "ST-R-9". ReferenceDate points
    /// at the original's Date, and only the reverse carries OriginalFiscalNumber.
    /// </summary>
    private static FinancialDocumentHeader Copy(FinancialDocumentHeader h, int type, DateTime date, bool reverse)
        => new()
        {
            ObjectType = h.ObjectType,
            ObjectId = h.ObjectId,
            TypeId = type,
            PartnerType = h.PartnerType,
            PartnerId = h.PartnerId,
            Date = date,
            DocumentDate = date,
            ReceiptDate = date,
            PaymentTermDays = h.PaymentTermDays,
            Description = (reverse ? "Storno: " : "Ispravka: ") + h.Description,
            Reference = reverse ? "ST-" + (string.IsNullOrWhiteSpace(h.Reference) ? $"{h.Number}" : h.Reference) : "",
            ReferenceDate = h.Date,
            Note = $"{(reverse ? "STORNO" : "ISPRAVKA")} originala {h.ObjectType}{h.ObjectId}/{h.TypeId}-{h.Number}," +
                   $" BF {h.FiscalNumber}. {h.Note}",
            Pdv = h.Pdv,
            VatInvoiceType = h.VatInvoiceType,
            PaymentId = h.PaymentId,
            OriginalFiscalNumber = reverse ? h.FiscalNumber : ""
        };
    /// <summary>
    /// Creates new line objects with Rbr renumbered 1, 2, 3 in list order. SaveAsync numbers RBR
    /// again itself, so this numbering only matters to code that reads these objects.
    /// </summary>
    private static List<FinancialDocumentLine> CopyLines(IReadOnlyList<FinancialDocumentLine> lines)
        => lines.Select((x, i) => new FinancialDocumentLine
        {
            Rbr = i + 1,
            Opis = x.Opis,
            Iznos = x.Iznos,
            Rata = x.Rata,
            Odbit = x.Odbit,
            Konto = x.Konto,
            KontoNeo = x.KontoNeo,
            Neop = x.Neop,
            TipKom = x.TipKom,
            SifKom = x.SifKom,
            PdvIncluded = x.PdvIncluded
        }).ToList();

    /// <summary>
    /// Returns an unopened connection that the caller opens and disposes. An injected connection
    /// string wins over the session; without one, a company must be selected in AppSession.
    /// </summary>
    private SqlConnection OpenCompanyConnection()
    {
        if (_connectionString is not null)
            return new SqlConnection(_connectionString);
        if (AppSession.Firma is null)
            throw new InvalidOperationException("Nije odabrana poslovna baza.");
        return DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza);
    }
    /// <summary>
    /// A null result means the company's VAT-payer setting is unknown; SaveAsync refuses type 102
    /// documents in that case.
    /// </summary>
    public async Task<bool?> ReadCompanyVatPayerAsync()
    {
        await using var cn = OpenCompanyConnection();
        await cn.OpenAsync();
        return await talriNix.Shared.Inventory.CompanyInventorySettings.ReadVatPayerAsync(cn);
    }
    public async Task EnsureFiscalSchemaAsync()
    {
        await using var cn = OpenCompanyConnection();
        await cn.OpenAsync();
        await EnsureFiscalSchemaAsync(cn);
    }
    /// <summary>
    /// Each ALTER is guarded by COL_LENGTH or OBJECT_ID, so repeated runs only add columns that are
    /// missing. The final UPDATE touches only rows with a NULL in DATDOK, DATPRIJEMA or ROKPL.
    /// DATDOK and DATPRIJEMA take DATUM, and ROKPL becomes the day count from DATDOK (or DATUM) to
    /// DATUMPOZ: for example 30 when DATUMPOZ is 30 days after DATUM, or 0 when DATUMPOZ is NULL.
    /// </summary>
    private static async Task EnsureFiscalSchemaAsync(SqlConnection cn, SqlTransaction? tx = null)
    {
        foreach (var sql in new[]
        {
            "IF COL_LENGTH('dbo.BlagajnaDokument','FISKALNI_BROJ') IS NULL ALTER TABLE dbo.BlagajnaDokument ADD FISKALNI_BROJ nvarchar(100) NULL",
            "IF COL_LENGTH('dbo.BlagajnaDokument','FISKALNI_STATUS') IS NULL ALTER TABLE dbo.BlagajnaDokument ADD FISKALNI_STATUS nvarchar(30) NULL",
            "IF COL_LENGTH('dbo.BlagajnaDokument','FISKALNI_BROJ_ORIGINAL') IS NULL ALTER TABLE dbo.BlagajnaDokument ADD FISKALNI_BROJ_ORIGINAL nvarchar(100) NULL",
            "IF COL_LENGTH('dbo.BlagajnaDokument','FISKALNI_DATUM') IS NULL ALTER TABLE dbo.BlagajnaDokument ADD FISKALNI_DATUM datetime NULL",
            "IF COL_LENGTH('dbo.BlagajnaDokument','DATDOK') IS NULL ALTER TABLE dbo.BlagajnaDokument ADD DATDOK smalldatetime NULL",
            "IF COL_LENGTH('dbo.BlagajnaDokument','DATPRIJEMA') IS NULL ALTER TABLE dbo.BlagajnaDokument ADD DATPRIJEMA smalldatetime NULL",
            "IF COL_LENGTH('dbo.BlagajnaDokument','ROKPL') IS NULL ALTER TABLE dbo.BlagajnaDokument ADD ROKPL int NULL",
            "IF COL_LENGTH('dbo.GlavnaKnjiga','DATDOK') IS NULL ALTER TABLE dbo.GlavnaKnjiga ADD DATDOK smalldatetime NULL",
            "IF OBJECT_ID('dbo.GlavnaKnjigaTMP','U') IS NOT NULL AND COL_LENGTH('dbo.GlavnaKnjigaTMP','DATDOK') IS NULL ALTER TABLE dbo.GlavnaKnjigaTMP ADD DATDOK smalldatetime NULL",
            "UPDATE dbo.BlagajnaDokument SET DATDOK=ISNULL(DATDOK,DATUM), DATPRIJEMA=ISNULL(DATPRIJEMA,DATUM), ROKPL=ISNULL(ROKPL,CASE WHEN DATUMPOZ IS NULL THEN 0 ELSE DATEDIFF(day,ISNULL(DATDOK,DATUM),DATUMPOZ) END) WHERE DATDOK IS NULL OR DATPRIJEMA IS NULL OR ROKPL IS NULL"
        })
        { await using var cmd = new SqlCommand(sql, cn, tx); await cmd.ExecuteNonQueryAsync(); }
    }
    /// <summary>
    /// Overwrites status, fiscal number, original number and date together, turning blank strings
    /// into NULL. FISKAL becomes 1 once a fiscal number is written and otherwise keeps its old
    /// value, with NULL read as 0.
    /// </summary>
    public async Task UpdateFiscalAsync(string objectType, int objectId, int typeId, int number,
        string status, string? fiscalNumber, string? originalFiscalNumber, DateTime? fiscalDate)
    {
        await using var cn = OpenCompanyConnection();
        await cn.OpenAsync();
        await EnsureFiscalSchemaAsync(cn);
        await using var cmd = new SqlCommand("""
UPDATE BlagajnaDokument SET
FISKALNI_STATUS=@s,FISKALNI_BROJ=@b,FISKALNI_BROJ_ORIGINAL=@bo,FISKALNI_DATUM=@d,
FISKAL=CASE WHEN NULLIF(@b,'') IS NULL THEN ISNULL(FISKAL,0) ELSE 1 END
WHERE TIPBLAG=@o AND BLAGID=@id AND TIPDOK=@t AND BRDOK=@n
""", cn);
        cmd.Parameters.AddWithValue("@s", status ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@b", string.IsNullOrWhiteSpace(fiscalNumber) ? DBNull.Value : fiscalNumber);
        cmd.Parameters.AddWithValue("@bo", string.IsNullOrWhiteSpace(originalFiscalNumber) ? DBNull.Value : originalFiscalNumber);
        cmd.Parameters.AddWithValue("@d", fiscalDate.HasValue ? fiscalDate.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@o", objectType);
        cmd.Parameters.AddWithValue("@id", objectId);
        cmd.Parameters.AddWithValue("@t", typeId);
        cmd.Parameters.AddWithValue("@n", number);
        // Zero affected rows means the key matched no document, and this is reported rather than
        // ignored.
        if (await cmd.ExecuteNonQueryAsync() == 0)
            throw new InvalidOperationException("Dokument nije pronađen za upis fiskalnog broja.");
    }
    public async Task<List<LookupItem>> LoadObjectsAsync(string objectType)
    {
        var list = new List<LookupItem>();
        await using var cn = OpenCompanyConnection();
        await cn.OpenAsync();
        // The procedure receives 1 for admins and for object type "B" when the user's Blagajna
        // flag is 1; everyone else gets 2.
        var admin = AppSession.User.Admin
            || objectType == "B" && AppSession.User.Blagajna == 1;
        await using var cmd = new SqlCommand("DajKomitenteZaKorisnika", cn) { CommandType = CommandType.StoredProcedure };
        cmd.Parameters.Add("@tip", SqlDbType.Char, 1).Value = objectType;
        cmd.Parameters.Add("@admin", SqlDbType.Int).Value = admin ? 1 : 2;
        cmd.Parameters.Add("@userID", SqlDbType.Int).Value = AppSession.User.ID;
        try
        {
            await using var rd = await cmd.ExecuteReaderAsync();
            while (await rd.ReadAsync())
                list.Add(new LookupItem
                {
                    Id = Convert.ToInt32(rd["SIFRA"]),
                    Name = rd["NAZ1"]?.ToString() ?? "",
                    Extra = rd["NAZ7"]?.ToString() ?? ""
                });
        }
        catch (SqlException)
        {
            // Bez procedure se čitaju svi komitenti tog tipa.
            list.Clear();
            // Rows the failed reader may already have added were cleared just above, so the
            // fallback cannot list any object twice.
            await using var fallback = new SqlCommand("SELECT SIFRA,NAZ1,NAZ7 FROM Komitenti WHERE TIP=@t ORDER BY SIFRA", cn);
            fallback.Parameters.AddWithValue("@t", objectType);
            await using var rd = await fallback.ExecuteReaderAsync();
            while (await rd.ReadAsync())
                list.Add(new LookupItem
                {
                    Id = Convert.ToInt32(rd["SIFRA"]),
                    Name = rd["NAZ1"]?.ToString() ?? "",
                    Extra = rd["NAZ7"]?.ToString() ?? ""
                });
        }
        // Ostaju samo objekti za koje korisnik ima pravo pregleda.
        var allowed = new List<LookupItem>();
        // Each row costs one ModuleAccess check. A denied row is dropped through
        // UnauthorizedAccessException, while any other exception ends the whole call.
        foreach (var row in list)
        {
            try { await ModuleAccess.FinancialAsync(objectType, row.Id, RightAction.View); allowed.Add(row); }
            catch (UnauthorizedAccessException) { /* Nema prava na taj objekat */ }
        }
        return allowed;
    }
    public async Task<List<LookupItem>> LoadPartnersAsync(string partnerType)
    {
        var list = new List<LookupItem>();
        await using var cn = OpenCompanyConnection();
        await cn.OpenAsync();
        await using var cmd = new SqlCommand("SELECT TIP,SIFRA,NAZ1,NAZ2,NAZ4,POSTA,NAZ5,PDVBROJ,NAZ3 FROM Komitenti WHERE TIP=@tip ORDER BY NAZ1,SIFRA", cn);
        cmd.Parameters.Add("@tip", SqlDbType.Char, 1).Value = partnerType;
        await using var rd = await cmd.ExecuteReaderAsync();
        while (await rd.ReadAsync())
        {
            // FinancialPartnerService.Read maps the row. The detail text joins the non-blank
            // Name2, Jib, VatNumber and AddressLine with single spaces, so when two of them are
            // blank only the other two appear.
            var p = FinancialPartnerService.Read(rd);
            var detail = string.Join(" ", new[] { p.Name2, p.Jib, p.VatNumber, p.AddressLine }.Where(x => !string.IsNullOrWhiteSpace(x)));
            list.Add(new LookupItem { Id = p.Id, Name = p.Name, Extra = detail, PartnerDetails = p });
        }
        return list;
    }
    public async Task<List<LookupItem>> LoadAccountsAsync()
    {
        var list = new List<LookupItem>();
        await using var cn = OpenCompanyConnection();
        await cn.OpenAsync();
        await using var cmd = new SqlCommand("SELECT KONTO,OPIS AS NAZIV FROM Konta ORDER BY KONTO", cn);
        await using var rd = await cmd.ExecuteReaderAsync();
        // KONTO is trimmed so that account codes compare without padding.
        while (await rd.ReadAsync())
            list.Add(new LookupItem { Code = rd["KONTO"]?.ToString()?.Trim() ?? "", Name = rd["NAZIV"]?.ToString() ?? "" });
        return list;
    }
    /// <summary>
    /// Fails when no NacinUplate row has this UID or when its Naziv is NULL. Otherwise the stored
    /// name and the id go to FiscalPaymentMapping.ResolveAsync on the same connection.
    /// </summary>
    public async Task<string> ResolveFiscalPaymentAsync(int paymentId)
    {
        await using var cn = OpenCompanyConnection();
        await cn.OpenAsync();
        await using var cmd = new SqlCommand("SELECT Naziv FROM dbo.NacinUplate WHERE UID=@id", cn);
        cmd.Parameters.AddWithValue("@id", paymentId);
        var name = await cmd.ExecuteScalarAsync();
        if (name is null || name is DBNull)
            throw new InvalidOperationException("Snimljeni način plaćanja ne postoji u šifrarniku.");
        return await talriNix.Shared.Fiscal.FiscalPaymentMapping.ResolveAsync(cn, null, paymentId, Convert.ToString(name) ?? "");
    }
    public async Task<List<LookupItem>> LoadPaymentsAsync()
    {
        var list = new List<LookupItem>();
        await using var cn = OpenCompanyConnection();
        await cn.OpenAsync();
        await using var cmd = new SqlCommand("SELECT UID,NAZIV FROM NacinUplate ORDER BY UID", cn);
        await using var rd = await cmd.ExecuteReaderAsync();
        while (await rd.ReadAsync())
            list.Add(new LookupItem { Id = Convert.ToInt32(rd["UID"]), Name = rd["NAZIV"]?.ToString() ?? "" });
        return list;
    }
    /// <summary>
    /// Reads MAX(BRDOK)+1 for the series without a lock: an empty series gives 1, and a series
    /// whose highest number is 17 gives 18. SaveAsync with newOnly computes its number again under
    /// UPDLOCK,HOLDLOCK.
    /// </summary>
    public async Task<int> GetNextNumberAsync(string objectType, int objectId, int typeId)
    {
        await using var cn = OpenCompanyConnection();
        await cn.OpenAsync();
        await using var cmd = new SqlCommand("SELECT ISNULL(MAX(BRDOK),0)+1 FROM BlagajnaDokument WHERE TIPBLAG=@o AND BLAGID=@id AND TIPDOK=@t", cn);
        cmd.Parameters.AddWithValue("@o", objectType);
        cmd.Parameters.AddWithValue("@id", objectId);
        cmd.Parameters.AddWithValue("@t", typeId);
        var n = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(n);
    }
    /// <summary>
    /// Sums IZNOS*MULT per line, rounded to two places, so a line of 100 with MULT -1 subtracts
    /// 100, and no lines gives 0. Object type "B" sums every line of the object regardless of
    /// typeId. Other types are split by TIPDOK: a typeId below 50 sums TIPDOK below 50, and any
    /// other typeId sums TIPDOK above 50.
    /// </summary>
    public async Task<double> GetBalanceAsync(string objectType, int objectId, int typeId)
    {
        await using var cn = OpenCompanyConnection();
        await cn.OpenAsync();
        var filter = objectType == "B"
            ? "SELECT ISNULL(SUM(ROUND(IZNOS*MULT,2)),0) FROM BlagajnaKartica WHERE TIPBLAG=@o AND BLAGID=@id"
            : typeId < 50
                ? "SELECT ISNULL(SUM(ROUND(IZNOS*MULT,2)),0) FROM BlagajnaKartica WHERE TIPBLAG=@o AND BLAGID=@id AND TIPDOK<50"
                : "SELECT ISNULL(SUM(ROUND(IZNOS*MULT,2)),0) FROM BlagajnaKartica WHERE TIPBLAG=@o AND BLAGID=@id AND TIPDOK>50";
        await using var cmd = new SqlCommand(filter, cn);
        cmd.Parameters.AddWithValue("@o", objectType);
        cmd.Parameters.AddWithValue("@id", objectId);
        var n = await cmd.ExecuteScalarAsync();
        return Convert.ToDouble(n);
    }
    public async Task<List<FinancialDocumentHeader>> LoadDocumentListAsync(string objectType, int objectId, int typeId)
    {
        // Prije čitanja liste provjerava se pravo pregleda objekta.
        await ModuleAccess.FinancialAsync(objectType, objectId, RightAction.View);
        var list = new List<FinancialDocumentHeader>();
        await using var cn = OpenCompanyConnection();
        await cn.OpenAsync();
        await EnsureFiscalSchemaAsync(cn);
        // Uses the same column list as LoadAsync, newest number first. NULL dates fall back to
        // DATUM and NULL flags to 0, so MapHeader can convert every column.
        const string DokSql = """
SELECT TIPBLAG,BLAGID,TIPDOK,BRDOK,TIPKOM,KOMITID,DATUM,ISNULL(DATDOK,DATUM) DATDOK,ISNULL(DATPRIJEMA,DATUM) DATPRIJEMA,
ISNULL(ROKPL,0) ROKPL,OPIS,POZIV,DATUMPOZ,NAPOMENA,ISNULL(PDV,0) PDV,ISNULL(PLACANJE,0) PLACANJE,
ISNULL(KNJIZENO,0) KNJIZENO,BRNAL,ISNULL(FISKALNI_BROJ,'') FISKALNI_BROJ,ISNULL(FISKALNI_STATUS,'') FISKALNI_STATUS,
ISNULL(FISKALNI_BROJ_ORIGINAL,'') FISKALNI_BROJ_ORIGINAL,FISKALNI_DATUM FROM BlagajnaDokument
WHERE TIPBLAG=@o AND BLAGID=@id AND TIPDOK=@t ORDER BY BRDOK DESC
""";
        await using var cmd = new SqlCommand(DokSql, cn);
        cmd.Parameters.AddWithValue("@o", objectType);
        cmd.Parameters.AddWithValue("@id", objectId);
        cmd.Parameters.AddWithValue("@t", typeId);
        await using var rd = await cmd.ExecuteReaderAsync();
        while (await rd.ReadAsync()) list.Add(MapHeader(rd));
        return list;
    }
    /// <summary>
    /// Returns (null, empty list) when no header matches, without reading meta or lines.
    /// </summary>
    public async Task<(FinancialDocumentHeader? Header, List<FinancialDocumentLine> Lines)> LoadAsync(
        string objectType, int objectId, int typeId, int number)
    {
        await ModuleAccess.FinancialAsync(objectType, objectId, RightAction.View);
        await using var cn = OpenCompanyConnection();
        await cn.OpenAsync();
        await EnsureFiscalSchemaAsync(cn);
        FinancialDocumentHeader? header = null;
        const string DokSql = """
SELECT TOP 1 TIPBLAG,BLAGID,TIPDOK,BRDOK,TIPKOM,KOMITID,DATUM,ISNULL(DATDOK,DATUM) DATDOK,ISNULL(DATPRIJEMA,DATUM) DATPRIJEMA,
ISNULL(ROKPL,0) ROKPL,OPIS,POZIV,DATUMPOZ,NAPOMENA,ISNULL(PDV,0) PDV,ISNULL(PLACANJE,0) PLACANJE,
ISNULL(KNJIZENO,0) KNJIZENO,BRNAL,ISNULL(FISKALNI_BROJ,'') FISKALNI_BROJ,ISNULL(FISKALNI_STATUS,'') FISKALNI_STATUS,
ISNULL(FISKALNI_BROJ_ORIGINAL,'') FISKALNI_BROJ_ORIGINAL,FISKALNI_DATUM FROM BlagajnaDokument
WHERE TIPBLAG=@o AND BLAGID=@id AND TIPDOK=@t AND BRDOK=@n
""";
        await using (var cmd = new SqlCommand(DokSql, cn))
        {
            cmd.Parameters.AddWithValue("@o", objectType);
            cmd.Parameters.AddWithValue("@id", objectId);
            cmd.Parameters.AddWithValue("@t", typeId);
            cmd.Parameters.AddWithValue("@n", number);
            await using var rd = await cmd.ExecuteReaderAsync();
            if (await rd.ReadAsync()) header = MapHeader(rd);
        }
        var lines = new List<FinancialDocumentLine>();
        if (header is null) return (null, lines);
        await TalriNixExtensionSchemaService.EnsureForCurrentCompanyAsync();
        await using (var cmd = new SqlCommand("SELECT ISNULL(TIPFAK,'') FROM dbo.talriNix_FinDokMeta WHERE TIPBLAG=@o AND BLAGID=@id AND TIPDOK=@t AND BRDOK=@n", cn))
        {
            cmd.Parameters.AddWithValue("@o", objectType);
            cmd.Parameters.AddWithValue("@id", objectId);
            cmd.Parameters.AddWithValue("@t", typeId);
            cmd.Parameters.AddWithValue("@n", number);
            // ExecuteScalar gives null when there is no meta row, which becomes "", the same
            // result as a NULL TIPFAK through ISNULL.
            header.VatInvoiceType = (await cmd.ExecuteScalarAsync())?.ToString()?.Trim() ?? "";
        }
        await using (var cmd = new SqlCommand("SELECT RBR,OPIS,IZNOS,ISNULL(RATA,0) RATA,ISNULL(ODBIT,0) ODBIT,ISNULL(KONTO,'') KONTO,ISNULL(KontoNeo,'') KontoNeo,ISNULL(neop,0) neop,ISNULL(TIPKOM,'') TIPKOM,ISNULL(SIFKOM,0) SIFKOM FROM BlagajnaKartica WHERE TIPBLAG=@o AND BLAGID=@id AND TIPDOK=@t AND BRDOK=@n ORDER BY RBR", cn))
        {
            cmd.Parameters.AddWithValue("@o", objectType);
            cmd.Parameters.AddWithValue("@id", objectId);
            cmd.Parameters.AddWithValue("@t", typeId);
            cmd.Parameters.AddWithValue("@n", number);
            await using var rd = await cmd.ExecuteReaderAsync();
            // Every line takes PdvIncluded from the header's PDV flag rather than from a column of
            // its own.
            while (await rd.ReadAsync())
                lines.Add(new FinancialDocumentLine
                {
                    Rbr = Convert.ToInt32(rd["RBR"]),
                    Opis = rd["OPIS"]?.ToString() ?? "",
                    Iznos = Convert.ToDouble(rd["IZNOS"]),
                    Rata = Convert.ToInt32(rd["RATA"]),
                    Odbit = Convert.ToDouble(rd["ODBIT"]),
                    Konto = rd["KONTO"]?.ToString()?.Trim() ?? "",
                    KontoNeo = rd["KontoNeo"]?.ToString()?.Trim() ?? "",
                    Neop = Convert.ToDouble(rd["neop"]),
                    TipKom = rd["TIPKOM"]?.ToString()?.Trim() ?? "",
                    SifKom = Convert.ToInt32(rd["SIFKOM"]),
                    PdvIncluded = header.Pdv
                });
        }
        return (header, lines);
    }
    /// <summary>
    /// Saves header, meta and lines in one transaction; with newOnly the number is assigned here
    /// and written back to h.Number. The multiplier goes into every line's MULT, except that type
    /// 102 always uses -1. When correction and role are both given, the saved document is linked to
    /// that journal before commit.
    /// </summary>
    public async Task SaveAsync(FinancialDocumentHeader h, IReadOnlyList<FinancialDocumentLine> lines, int multiplier, bool newOnly = false,
        talriNix.Shared.Fiscal.FiscalCorrection? correction = null, string? role = null)
    {
        await ModuleAccess.FinancialAsync(h.ObjectType, h.ObjectId, RightAction.Create);
        // These validations run before any connection opens, so a failure leaves the database
        // untouched.
        FinancialPartnerService.ValidateSelection(h);
        CreditNoteRules.Validate(h, lines, posting: false);
        CompensationRules.Validate(h, lines, posting: false);
        if (h.TypeId == 102) multiplier = -1;
        if (lines.Count == 0) throw new InvalidOperationException("Dokument mora imati barem jednu stavku.");
        await using var cn = OpenCompanyConnection();
        await cn.OpenAsync();
        await EnsureFiscalSchemaAsync(cn);
        // For type 102 the company's VAT-payer setting must be known, and a company that is not a
        // VAT payer cannot save one with Pdv set.
        if (h.TypeId == 102)
        {
            var vatPayer = await talriNix.Shared.Inventory.CompanyInventorySettings.ReadVatPayerAsync(cn);
            if (vatPayer is null) throw new InvalidOperationException("Postavite PDV status izdavaoca u Podesenjima firme.");
            if (!vatPayer.Value && h.Pdv) throw new InvalidOperationException("Firma nije PDV obveznik; KO ne može sadržavati PDV.");
        }
        await TalriNixExtensionSchemaService.EnsureForCurrentCompanyAsync();
        await using var tx = (SqlTransaction)await cn.BeginTransactionAsync();
        try
        {
            // UPDLOCK with HOLDLOCK keeps the scanned range locked until commit, so a concurrent
            // save in the same series waits instead of reading the same MAX. For an existing
            // number, a document managed by a fiscal correction is refused instead.
            if (newOnly)
            {
                // Brojač rezerviše ključ unutar iste transakcije koja vrši insert.
                await using var next = new SqlCommand("SELECT ISNULL(MAX(BRDOK),0)+1 FROM BlagajnaDokument WITH (UPDLOCK,HOLDLOCK) WHERE TIPBLAG=@o AND BLAGID=@id AND TIPDOK=@t", cn, tx);
                next.Parameters.AddWithValue("@o", h.ObjectType); next.Parameters.AddWithValue("@id", h.ObjectId);
                next.Parameters.AddWithValue("@t", h.TypeId); h.Number = Convert.ToInt32(await next.ExecuteScalarAsync());
            }
            else await talriNix.Shared.Fiscal.FiscalCorrection.AssertNotManagedAsync(
                cn, tx, talriNix.Shared.Fiscal.FiscalCorrection.DocumentKey("FIN", h.ObjectType, h.ObjectId, h.TypeId, h.Number));
            // The row is read under lock. When it exists the save is an edit: it needs the Edit
            // right and is refused if the document is posted, has an unresolved fiscal status or
            // already has a fiscal number. A fresh number finds no row and skips these checks.
            await using (var lockCmd = new SqlCommand("SELECT ISNULL(KNJIZENO,0),ISNULL(FISKALNI_BROJ,''),ISNULL(FISKALNI_STATUS,'') FROM BlagajnaDokument WITH (UPDLOCK,HOLDLOCK) WHERE TIPBLAG=@o AND BLAGID=@id AND TIPDOK=@t AND BRDOK=@n", cn, tx))
            {
                lockCmd.Parameters.AddWithValue("@o", h.ObjectType); lockCmd.Parameters.AddWithValue("@id", h.ObjectId);
                lockCmd.Parameters.AddWithValue("@t", h.TypeId); lockCmd.Parameters.AddWithValue("@n", h.Number);
                await using var rd = await lockCmd.ExecuteReaderAsync();
                if (await rd.ReadAsync())
                {
                    await ModuleAccess.FinancialAsync(h.ObjectType, h.ObjectId, RightAction.Edit);
                    if (Convert.ToInt32(rd.GetValue(0)) != 0)
                        throw new InvalidOperationException("Knjižen dokument se ne može mijenjati. Otvorite pripadajući nalog ili prvo provedite storniranje knjiženja.");
                    var st = rd.GetString(2);
                    if (st is "SLANJE" or "NEIZVJESTAN" or "GREŠKA" or "TXT POSLAN")
                        throw new InvalidOperationException("Fiskalno slanje nije razriješeno. Prvo provjerite kasu; dokument se ne smije mijenjati ili brisati.");
                    if (!string.IsNullOrWhiteSpace(rd.GetString(1)))
                        throw new InvalidOperationException("Fiskaliziran dokument se ne može mijenjati. Napravite storno dokument ako je potrebna ispravka.");
                }
            }
            // Updates the header when the key exists, otherwise inserts it with KNJIZENO and
            // FISKAL set to 0; FISKALNI_BROJ and FISKALNI_STATUS are never written here.
            await using (var cmd = new SqlCommand("""
IF EXISTS(SELECT 1 FROM BlagajnaDokument WHERE TIPBLAG=@o AND BLAGID=@id AND TIPDOK=@t AND BRDOK=@n)
 UPDATE BlagajnaDokument SET TIPKOM=@pk,KOMITID=@pid,DATUM=@d,DATDOK=@dd,DATPRIJEMA=@dr,ROKPL=@rok,OPIS=@opis,POZIV=@poz,DATUMPOZ=@dp,NAPOMENA=@nap,PDV=@pdv,PLACANJE=@pl,FISKALNI_BROJ_ORIGINAL=@bforig WHERE TIPBLAG=@o AND BLAGID=@id AND TIPDOK=@t AND BRDOK=@n
ELSE
 INSERT INTO BlagajnaDokument(TIPBLAG,BLAGID,TIPDOK,BRDOK,TIPKOM,KOMITID,DATUM,DATDOK,DATPRIJEMA,ROKPL,OPIS,POZIV,DATUMPOZ,NAPOMENA,KNJIZENO,PDV,FISKAL,PLACANJE,FISKALNI_BROJ_ORIGINAL)
 VALUES(@o,@id,@t,@n,@pk,@pid,@d,@dd,@dr,@rok,@opis,@poz,@dp,@nap,0,@pdv,0,@pl,@bforig);
""", cn, tx))
            {
                AddHeaderParams(cmd, h);
                await cmd.ExecuteNonQueryAsync();
            }
            // Lines are replaced wholesale: every old row for the key is deleted and the given
            // list is inserted again.
            await using (var cmd = new SqlCommand("DELETE FROM BlagajnaKartica WHERE TIPBLAG=@o AND BLAGID=@id AND TIPDOK=@t AND BRDOK=@n", cn, tx))
            { cmd.Parameters.AddWithValue("@o", h.ObjectType); cmd.Parameters.AddWithValue("@id", h.ObjectId); cmd.Parameters.AddWithValue("@t", h.TypeId); cmd.Parameters.AddWithValue("@n", h.Number); await cmd.ExecuteNonQueryAsync(); }
            await using (var cmd = new SqlCommand("""
MERGE dbo.talriNix_FinDokMeta AS T
USING (SELECT @o TIPBLAG,@id BLAGID,@t TIPDOK,@n BRDOK) AS S
ON T.TIPBLAG=S.TIPBLAG AND T.BLAGID=S.BLAGID AND T.TIPDOK=S.TIPDOK AND T.BRDOK=S.BRDOK
WHEN MATCHED THEN UPDATE SET TIPFAK=@tf
WHEN NOT MATCHED THEN INSERT(TIPBLAG,BLAGID,TIPDOK,BRDOK,TIPFAK) VALUES(@o,@id,@t,@n,@tf);
""", cn, tx))
            {
                cmd.Parameters.AddWithValue("@o", h.ObjectType); cmd.Parameters.AddWithValue("@id", h.ObjectId);
                cmd.Parameters.AddWithValue("@t", h.TypeId); cmd.Parameters.AddWithValue("@n", h.Number);
                // TIPFAK is stored trimmed and upper-cased, so " ab " becomes "AB"; a blank value
                // is stored as NULL.
                cmd.Parameters.AddWithValue("@tf", string.IsNullOrWhiteSpace(h.VatInvoiceType) ? DBNull.Value : h.VatInvoiceType.Trim().ToUpperInvariant());
                await cmd.ExecuteNonQueryAsync();
            }
            // RBR is numbered 1..n here in list order; the Rbr on each line object is not used.
            int rbr = 1;
            foreach (var line in lines)
            {
                await using var cmd = new SqlCommand("""
INSERT INTO BlagajnaKartica(TIPBLAG,BLAGID,TIPDOK,BRDOK,RBR,IZNOS,MULT,OPIS,RATA,VRRATA,ODBIT,Konto,KontoNeo,neop,TIPKOM,SIFKOM)
VALUES(@o,@id,@t,@n,@r,@iz,@m,@opis,@rata,@vr,@odb,@k,@kn,@neo,@tk,@sk)
""", cn, tx);
                cmd.Parameters.AddWithValue("@o", h.ObjectType); cmd.Parameters.AddWithValue("@id", h.ObjectId);
                cmd.Parameters.AddWithValue("@t", h.TypeId); cmd.Parameters.AddWithValue("@n", h.Number);
                cmd.Parameters.AddWithValue("@r", rbr++); cmd.Parameters.AddWithValue("@iz", line.Iznos);
                cmd.Parameters.AddWithValue("@m", multiplier); cmd.Parameters.AddWithValue("@opis", (object?)line.Opis ?? DBNull.Value);
                // VRRATA spreads the amount over the months set in Rata. Rata 5 (months 0 and 2)
                // with Iznos 300 gives 150, and Rata 0 gives 0.
                cmd.Parameters.AddWithValue("@rata", line.Rata); cmd.Parameters.AddWithValue("@vr", line.Rata > 0 ? line.Iznos / CountInstallments(line.Rata) : 0d);
                cmd.Parameters.AddWithValue("@odb", line.Odbit); cmd.Parameters.AddWithValue("@k", string.IsNullOrWhiteSpace(line.Konto) ? DBNull.Value : line.Konto);
                cmd.Parameters.AddWithValue("@kn", string.IsNullOrWhiteSpace(line.KontoNeo) ? DBNull.Value : line.KontoNeo);
                cmd.Parameters.AddWithValue("@neo", line.Neop); cmd.Parameters.AddWithValue("@tk", string.IsNullOrWhiteSpace(line.TipKom) ? DBNull.Value : line.TipKom);
                cmd.Parameters.AddWithValue("@sk", line.SifKom);
                await cmd.ExecuteNonQueryAsync();
            }
            // Ispravka se veže atomarno sa dokumentom.
            if (correction is not null && role is not null)
                await correction.LinkAsync(tx, role,
                    talriNix.Shared.Fiscal.FiscalCorrection.DocumentKey("FIN", h.ObjectType, h.ObjectId, h.TypeId, h.Number));
            // Nothing written above becomes visible to other connections before this commit; any
            // exception rolls back header, meta, lines and the correction link together and is
            // rethrown.
            await tx.CommitAsync();
        }
        catch { await tx.RollbackAsync(); throw; }
    }
    /// <summary>
    /// Needs the Edit right even for a document that does not exist. A missing key skips the
    /// checks, and the deletes then remove nothing without raising an error.
    /// </summary>
    public async Task DeleteAsync(string objectType, int objectId, int typeId, int number)
    {
        await ModuleAccess.FinancialAsync(objectType, objectId, RightAction.Edit);
        await using var cn = OpenCompanyConnection();
        await cn.OpenAsync();
        await EnsureFiscalSchemaAsync(cn);
        await TalriNixExtensionSchemaService.EnsureForCurrentCompanyAsync();
        await using var tx = (SqlTransaction)await cn.BeginTransactionAsync();
        try
        {
            await using (var cmd = new SqlCommand("SELECT ISNULL(KNJIZENO,0),ISNULL(FISKALNI_BROJ,''),ISNULL(FISKALNI_STATUS,'') FROM BlagajnaDokument WHERE TIPBLAG=@o AND BLAGID=@id AND TIPDOK=@t AND BRDOK=@n", cn, tx))
            {
                cmd.Parameters.AddWithValue("@o", objectType); cmd.Parameters.AddWithValue("@id", objectId);
                cmd.Parameters.AddWithValue("@t", typeId); cmd.Parameters.AddWithValue("@n", number);
                await using var rd = await cmd.ExecuteReaderAsync();
                if (await rd.ReadAsync())
                {
                    await ModuleAccess.FinancialAsync(objectType, objectId, RightAction.Edit);
                    if (Convert.ToInt32(rd.GetValue(0)) != 0)
                        throw new InvalidOperationException("Knjižen dokument se ne može obrisati.");
                    var st = rd.GetString(2);
                    if (st is "SLANJE" or "NEIZVJESTAN" or "GREŠKA" or "TXT POSLAN")
                        throw new InvalidOperationException("Fiskalno slanje nije razriješeno. Prvo provjerite kasu; dokument se ne smije mijenjati ili brisati.");
                    if (!string.IsNullOrWhiteSpace(rd.GetString(1)))
                        throw new InvalidOperationException("Fiskaliziran dokument se ne može obrisati. Prvo napravite storno fiskalnog dokumenta.");
                }
            }
            // Lines and meta are deleted before the header row, all in one transaction, so a
            // failure leaves the document whole.
            foreach (var sql in new[] {
                "DELETE FROM BlagajnaKartica WHERE TIPBLAG=@o AND BLAGID=@id AND TIPDOK=@t AND BRDOK=@n",
                "DELETE FROM dbo.talriNix_FinDokMeta WHERE TIPBLAG=@o AND BLAGID=@id AND TIPDOK=@t AND BRDOK=@n",
                "DELETE FROM BlagajnaDokument WHERE TIPBLAG=@o AND BLAGID=@id AND TIPDOK=@t AND BRDOK=@n" })
            {
                await using var cmd = new SqlCommand(sql, cn, tx);
                cmd.Parameters.AddWithValue("@o", objectType); cmd.Parameters.AddWithValue("@id", objectId);
                cmd.Parameters.AddWithValue("@t", typeId); cmd.Parameters.AddWithValue("@n", number);
                await cmd.ExecuteNonQueryAsync();
            }
            await tx.CommitAsync();
        }
        catch { await tx.RollbackAsync(); throw; }
    }
    /// <summary>
    /// Counts the set bits among the low 12 bits of the month mask and never returns less than 1. A
    /// mask of 5 gives 2, while 4096, which has no bit below 12 set, gives 1, so the division in
    /// SaveAsync never divides by zero.
    /// </summary>
    private static int CountInstallments(int mask)
    {
        int count = 0;
        for (int month = 0; month < 12; month++)
            if ((mask & 1 << month) != 0) count++;
        return Math.Max(1, count);
    }
    /// <summary>
    /// Expects the column aliases of the header SELECTs in LoadAsync and LoadDocumentListAsync.
    /// ReferenceDate falls back to DATDOK when DATUMPOZ is NULL, and JournalNumber and FiscalDate
    /// stay null for NULL columns.
    /// </summary>
    private static FinancialDocumentHeader MapHeader(SqlDataReader rd)
        => new()
        {
            ObjectType = rd["TIPBLAG"]?.ToString()?.Trim() ?? "F",
            ObjectId = Convert.ToInt32(rd["BLAGID"]),
            TypeId = Convert.ToInt32(rd["TIPDOK"]),
            Number = Convert.ToInt32(rd["BRDOK"]),
            PartnerType = rd["TIPKOM"]?.ToString()?.Trim() ?? "K",
            PartnerId = Convert.ToInt32(rd["KOMITID"]),
            Date = Convert.ToDateTime(rd["DATUM"]),
            DocumentDate = Convert.ToDateTime(rd["DATDOK"]),
            ReceiptDate = Convert.ToDateTime(rd["DATPRIJEMA"]),
            PaymentTermDays = Convert.ToInt32(rd["ROKPL"]),
            Description = rd["OPIS"]?.ToString() ?? "",
            Reference = rd["POZIV"]?.ToString() ?? "",
            ReferenceDate = rd["DATUMPOZ"] != DBNull.Value ? Convert.ToDateTime(rd["DATUMPOZ"]) : Convert.ToDateTime(rd["DATDOK"]),
            Note = rd["NAPOMENA"]?.ToString() ?? "",
            Pdv = Convert.ToInt32(rd["PDV"]) != 0,
            PaymentId = Convert.ToInt32(rd["PLACANJE"]),
            Posted = Convert.ToInt32(rd["KNJIZENO"]) != 0,
            JournalNumber = rd["BRNAL"] != DBNull.Value ? Convert.ToInt32(rd["BRNAL"]) : null,
            FiscalNumber = rd["FISKALNI_BROJ"]?.ToString() ?? "",
            FiscalStatus = rd["FISKALNI_STATUS"]?.ToString() ?? "",
            OriginalFiscalNumber = rd["FISKALNI_BROJ_ORIGINAL"]?.ToString() ?? "",
            FiscalDate = rd["FISKALNI_DATUM"] != DBNull.Value ? Convert.ToDateTime(rd["FISKALNI_DATUM"]) : null
        };
    /// <summary>
    /// Document, receipt and reference dates are cut to the day with .Date while Date is passed
    /// whole, and a negative PaymentTermDays is stored as 0.
    /// </summary>
    private static void AddHeaderParams(SqlCommand cmd, FinancialDocumentHeader h)
    {
        cmd.Parameters.AddWithValue("@o", h.ObjectType); cmd.Parameters.AddWithValue("@id", h.ObjectId);
        cmd.Parameters.AddWithValue("@t", h.TypeId); cmd.Parameters.AddWithValue("@n", h.Number);
        cmd.Parameters.AddWithValue("@pk", h.PartnerType); cmd.Parameters.AddWithValue("@pid", h.PartnerId);
        cmd.Parameters.AddWithValue("@d", h.Date);
        cmd.Parameters.AddWithValue("@opis", (object?)h.Description ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@dd", h.DocumentDate.Date);
        cmd.Parameters.AddWithValue("@dr", h.ReceiptDate.Date);
        cmd.Parameters.AddWithValue("@rok", Math.Max(0, h.PaymentTermDays));
        cmd.Parameters.AddWithValue("@poz", (object?)h.Reference ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@dp", h.ReferenceDate.Date);
        cmd.Parameters.AddWithValue("@nap", (object?)h.Note ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@pdv", h.Pdv ? 1 : 0);
        cmd.Parameters.AddWithValue("@pl", h.PaymentId);
        cmd.Parameters.AddWithValue("@bforig", string.IsNullOrWhiteSpace(h.OriginalFiscalNumber) ? DBNull.Value : h.OriginalFiscalNumber.Trim());
    }
    /// <summary>
    /// Runs in a serializable transaction with an update lock on the row, so of two concurrent
    /// attempts only one gets past the checks and sets SLANJE; the other then sees that status and
    /// is refused.
    /// </summary>
    public async Task BeginFiscalAttemptAsync(FinancialDocumentHeader h)
    {
        await using var cn = OpenCompanyConnection();
        await cn.OpenAsync();
        await EnsureFiscalSchemaAsync(cn);
        await using var tx = (SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable);
        await using (var cmd = new SqlCommand("SELECT ISNULL(FISKALNI_BROJ,''),ISNULL(FISKALNI_STATUS,'') FROM dbo.BlagajnaDokument WITH(UPDLOCK,HOLDLOCK) WHERE TIPBLAG=@o AND BLAGID=@id AND TIPDOK=@t AND BRDOK=@n", cn, tx))
        {
            AddHeaderParams(cmd, h);
            await using var rd = await cmd.ExecuteReaderAsync();
            if (!await rd.ReadAsync())
                throw new InvalidOperationException("Račun prvo snimite.");
            if (talriNix.Shared.Fiscal.FiscalCorrection.ValidNumber(rd.GetString(0)))
                throw new InvalidOperationException("Račun je već fiskalizovan. BF: " + rd.GetString(0));
            var st = rd.GetString(1);
            // FISKALIZIRAN and STORNO are blocked as well, so a document whose status records an
            // earlier send cannot be started again even when its fiscal number is blank or
            // invalid.
            if (st is "SLANJE" or "NEIZVJESTAN" or "GREŠKA" or "TXT POSLAN" or "FISKALIZIRAN" or "STORNO")
                throw new InvalidOperationException("Prethodno slanje nije pouzdano razriješeno ili je još u toku. Provjerite fiskalni server i broj računa; ponovno slanje je blokirano da se račun ne fiskalizuje dva puta.");
        }
        await using (var cmd = new SqlCommand("UPDATE dbo.BlagajnaDokument SET FISKALNI_STATUS='SLANJE' WHERE TIPBLAG=@o AND BLAGID=@id AND TIPDOK=@t AND BRDOK=@n", cn, tx))
        {
            AddHeaderParams(cmd, h);
            await cmd.ExecuteNonQueryAsync();
        }
        await tx.CommitAsync();
    }
    /// <summary>
    /// Writes the failure status only while FISKALNI_BROJ is NULL, blank or '0', so a document that
    /// already has a fiscal number keeps its status; a missing row is not reported.
    /// </summary>
    public async Task RecordFiscalFailureAsync(FinancialDocumentHeader h, string status)
    {
        await using var cn = OpenCompanyConnection();
        await cn.OpenAsync();
        await using var cmd = new SqlCommand("UPDATE dbo.BlagajnaDokument SET FISKALNI_STATUS=@status WHERE TIPBLAG=@o AND BLAGID=@id AND TIPDOK=@t AND BRDOK=@n AND (FISKALNI_BROJ IS NULL OR LTRIM(RTRIM(FISKALNI_BROJ)) IN ('','0'))", cn);
        AddHeaderParams(cmd, h);
        cmd.Parameters.AddWithValue("@status", status);
        await cmd.ExecuteNonQueryAsync();
    }
}
