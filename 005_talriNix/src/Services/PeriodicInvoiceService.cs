/*
 * Manages recurring monthly invoice templates in the selected company's database and turns them
 * into posted financial documents. The public load, save, delete and generate methods first ensure
 * the extension schema, and each database step opens its own new connection to the company chosen
 * in AppSession. LoadAsync joins the templates with the generation log for one year and month to
 * set status and default selection. SaveTemplateAsync and DeleteTemplateAsync maintain the
 * templates. GenerateAsync creates and posts one document per selected template through
 * FinancialDocumentService and FinancialPostingService, then records it in the log, where the log
 * and a note marker together block a second generation for the same month.
 */
using talriNix.Data;
using talriNix.Models;
using talriNix.Shared.Security;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

public sealed class PeriodicInvoiceService
{
    /// <summary>
    /// Returns a new, unopened connection to the selected company's database, which the caller
    /// opens and disposes; it throws when no company is selected in AppSession.
    /// </summary>
    private SqlConnection OpenCompanyConnection()
    {
        if (AppSession.Firma == null) throw new InvalidOperationException("Nije odabrana poslovna baza.");
        return DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza);
    }

    public async Task CheckSchemaAsync() => await TalriNixExtensionSchemaService.EnsureForCurrentCompanyAsync();

    public async Task<List<PeriodicInvoiceTemplate>> LoadAsync(int year, int month, bool includeInactive = true)
    {
        await CheckSchemaAsync();
        var result = new List<PeriodicInvoiceTemplate>();
        await using var cn = OpenCompanyConnection();
        await cn.OpenAsync();
        await using SqlCommand cmd = new(@"
SELECT m.ID,m.TIPKOM,m.SIFKOM,ISNULL(k.NAZ1,'') KOMITENT,m.OPIS,ISNULL(m.KONTO,'') KONTO,
       m.IZNOSSAPDV,m.PDV,m.AKTIVNA,m.DANFAKTURISANJA,m.ROKPLACANJA,ISNULL(m.PLACANJE,0) PLACANJE,
       m.DATUMOD,m.DATUMDO,ISNULL(m.NAPOMENA,'') NAPOMENA,ISNULL(m.VRSTAPRIHODA,'R') VRSTAPRIHODA,
       g.BRDOK,g.BRNAL,g.GENERISANO
FROM dbo.talriNix_MjesecneFakture m
LEFT JOIN dbo.Komitenti k ON k.TIP=m.TIPKOM AND k.SIFRA=m.SIFKOM
LEFT JOIN dbo.talriNix_MjesecneFaktureGenerisano g ON g.MJESECNAID=m.ID AND g.GODINA=@g AND g.MJESEC=@m
WHERE (@all=1 OR m.AKTIVNA=1)
ORDER BY m.AKTIVNA DESC,k.NAZ1,m.OPIS,m.ID", cn);
        cmd.Parameters.AddWithValue("@g", year);
        cmd.Parameters.AddWithValue("@m", month);
        cmd.Parameters.AddWithValue("@all", includeInactive ? 1 : 0);
        await using SqlDataReader rd = await cmd.ExecuteReaderAsync();
        while (await rd.ReadAsync())
        {
            var item = new PeriodicInvoiceTemplate
            {
                Id = Convert.ToInt32(rd["ID"]),
                PartnerType = rd["TIPKOM"]?.ToString()?.Trim() ?? "K",
                PartnerId = Convert.ToInt32(rd["SIFKOM"]),
                PartnerName = rd["KOMITENT"]?.ToString() ?? "",
                Description = rd["OPIS"]?.ToString() ?? "",
                RevenueAccount = rd["KONTO"]?.ToString()?.Trim() ?? "",
                AmountWithVat = Convert.ToDecimal(rd["IZNOSSAPDV"]),
                Pdv = Convert.ToInt32(rd["PDV"]) != 0,
                Active = Convert.ToInt32(rd["AKTIVNA"]) != 0,
                InvoiceDay = Convert.ToInt32(rd["DANFAKTURISANJA"]),
                DueDays = Convert.ToInt32(rd["ROKPLACANJA"]),
                PaymentId = Convert.ToInt32(rd["PLACANJE"]),
                DateFrom = rd["DATUMOD"] == DBNull.Value ? null : Convert.ToDateTime(rd["DATUMOD"]),
                DateTo = rd["DATUMDO"] == DBNull.Value ? null : Convert.ToDateTime(rd["DATUMDO"]),
                Note = rd["NAPOMENA"]?.ToString() ?? "",
                RevenueType = rd["VRSTAPRIHODA"]?.ToString()?.Trim() ?? "R",
                GeneratedDocumentNumber = rd["BRDOK"] == DBNull.Value ? null : Convert.ToInt32(rd["BRDOK"]),
                GeneratedJournalNumber = rd["BRNAL"] == DBNull.Value ? null : Convert.ToInt32(rd["BRNAL"]),
                GeneratedAt = rd["GENERISANO"] == DBNull.Value ? null : Convert.ToDateTime(rd["GENERISANO"])
            };
            // Status takes the first match: a generation record, then inactivity, then the period
            // test. Selected is true only for active templates that are in period and not yet
            // generated, so these are the ones GenerateAsync picks up by default.
            item.Status = item.GeneratedDocumentNumber != null ? $"Generisana #{item.GeneratedDocumentNumber}" : (!item.Active ? "Neaktivna" : IsInPeriod(item, year, month) ? "Spremna" : "Van perioda");
            item.Selected = item.Active && item.GeneratedDocumentNumber == null && IsInPeriod(item, year, month);
            result.Add(item);
        }
        return result;
    }

    public async Task<int> SaveTemplateAsync(PeriodicInvoiceTemplate t)
    {
        await ModuleAccess.DemandAsync("Ostalo1", RightAction.Create);
        await CheckSchemaAsync();
        if (t.PartnerId <= 0) throw new InvalidOperationException("Odaberite komitenta.");
        if (string.IsNullOrWhiteSpace(t.Description)) throw new InvalidOperationException("Unesite opis/uslugu.");
        if (t.AmountWithVat <= 0) throw new InvalidOperationException("Iznos mora biti veći od nule.");
        // Day 31 is accepted for every month, because GenerateAsync clamps it to the month length.
        if (t.InvoiceDay < 1 || t.InvoiceDay > 31) throw new InvalidOperationException("Dan fakturisanja mora biti 1-31.");
        if (t.DueDays < 0 || t.DueDays > 365) throw new InvalidOperationException("Rok plaćanja mora biti 0-365 dana.");
        await using var cn = OpenCompanyConnection();
        await cn.OpenAsync();
        string sql = t.Id == 0
            ? "INSERT INTO dbo.talriNix_MjesecneFakture(TIPKOM,SIFKOM,OPIS,KONTO,IZNOSSAPDV,PDV,AKTIVNA,DANFAKTURISANJA,ROKPLACANJA,PLACANJE,DATUMOD,DATUMDO,NAPOMENA,VRSTAPRIHODA)\r\nVALUES(@tk,@sk,@o,@k,@i,@p,@a,@dan,@rok,@pl,@od,@do,@n,@vp); SELECT CAST(SCOPE_IDENTITY() AS int);"
            : "UPDATE dbo.talriNix_MjesecneFakture SET TIPKOM=@tk,SIFKOM=@sk,OPIS=@o,KONTO=@k,IZNOSSAPDV=@i,PDV=@p,AKTIVNA=@a,DANFAKTURISANJA=@dan,ROKPLACANJA=@rok,PLACANJE=@pl,DATUMOD=@od,DATUMDO=@do,NAPOMENA=@n,VRSTAPRIHODA=@vp WHERE ID=@id; SELECT @id;";
        await using SqlCommand cmd = new(sql, cn);
        Add(cmd, t);
        cmd.Parameters.AddWithValue("@id", t.Id);
        object? v = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(v);
    }

    /// <summary>
    /// Refuses to delete a template that has log rows for any month, so logged documents keep their
    /// template; the message tells the user to deactivate it instead.
    /// </summary>
    public async Task DeleteTemplateAsync(int id)
    {
        await ModuleAccess.DemandAsync("Ostalo1", RightAction.Create);
        await CheckSchemaAsync();
        await using var cn = OpenCompanyConnection();
        await cn.OpenAsync();
        await using SqlCommand check = new("SELECT COUNT(*) FROM dbo.talriNix_MjesecneFaktureGenerisano WHERE MJESECNAID=@id", cn);
        check.Parameters.AddWithValue("@id", id);
        if (Convert.ToInt32(await check.ExecuteScalarAsync()) > 0)
            throw new InvalidOperationException("Šablon već ima generisane fakture i ne briše se. Postavite ga kao neaktivan.");
        await using SqlCommand cmd = new("DELETE FROM dbo.talriNix_MjesecneFakture WHERE ID=@id", cn);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Only templates with Selected set are processed. Activity, period and prior generation are
    /// checked again because the list may be stale. Each template runs in its own try block, so a
    /// failure adds an error message and the loop moves on. The result is the number of documents
    /// created plus one message per processed template.
    /// </summary>
    public async Task<(int Count, List<string> Messages)> GenerateAsync(IEnumerable<PeriodicInvoiceTemplate> templates, int year, int month)
    {
        await CheckSchemaAsync();
        FinancialDocumentService docSvc = new();
        FinancialPostingService postSvc = new();
        int ok = 0;
        List<string> messages = new();
        foreach (var t in templates.Where(x => x.Selected))
        {
            try
            {
                if (!t.Active || !IsInPeriod(t, year, month)) { messages.Add($"{t.PartnerName}: preskočeno - neaktivno/van perioda."); continue; }
                if (await AlreadyGeneratedAsync(t.Id, year, month)) { messages.Add($"{t.PartnerName}: već generisana za {month:00}/{year}."); continue; }
                // Clamps the invoice day to the month length. For example, InvoiceDay 31 in a
                // 30-day month gives day 30, and DueDays 15 then puts the due date on the 15th of
                // the next month.
                int dayInMonth = Math.Min(t.InvoiceDay, DateTime.DaysInMonth(year, month));
                DateTime date = new(year, month, dayInMonth);
                DateTime due = date.AddDays(t.DueDays);
                int number = await docSvc.GetNextNumberAsync("F", 0, 104);
                // The marker ties the document to the template and month: template 7 for month 3
                // yields [MJESECNA:7:<year>03]. It goes at the start of the note so that
                // AlreadyGeneratedAsync can find it with a prefix LIKE.
                string marker = $"[MJESECNA:{t.Id}:{year}{month:00}]";
                string revenueType = string.IsNullOrWhiteSpace(t.RevenueType) ? "R" : t.RevenueType.Trim().ToUpperInvariant();
                // VAT applies only when the revenue type is R and the template's Pdv flag is set;
                // any other type turns it off for both the header and the line.
                bool pdv = revenueType == "R" && t.Pdv;
                string revenueAccount = await ResolveRevenueAccountAsync(t.RevenueAccount);
                FinancialDocumentHeader h = new()
                {
                    ObjectType = "F",
                    ObjectId = 0,
                    TypeId = 104,
                    Number = number,
                    PartnerType = t.PartnerType,
                    PartnerId = t.PartnerId,
                    Date = date,
                    Description = t.Description,
                    Reference = "",
                    ReferenceDate = due,
                    Note = string.IsNullOrWhiteSpace(t.Note) ? marker : marker + " " + t.Note,
                    Pdv = pdv,
                    PaymentId = t.PaymentId,
                    VatInvoiceType = revenueType
                };
                FinancialDocumentLine l = new()
                {
                    Rbr = 1,
                    Opis = t.Description,
                    Iznos = (double)t.AmountWithVat,
                    Konto = revenueAccount,
                    TipKom = t.PartnerType,
                    SifKom = t.PartnerId,
                    PdvIncluded = pdv
                };
                // The document is saved before posting because PostAsync receives only its type
                // and number. The log row is written only after posting succeeds, so it holds both
                // the document number and the journal number.
                await docSvc.SaveAsync(h, new[] { l }, 1, false);
                int brNal = await postSvc.PostAsync("F", 0, 104, number);
                await MarkGeneratedAsync(t.Id, year, month, number, brNal);
                ok++;
                messages.Add($"{t.PartnerName}: faktura #{number}, GK {brNal}.");
            }
            catch (Exception ex)
            {
                messages.Add($"{t.PartnerName}: GREŠKA - {ex.Message}");
            }
        }
        return (ok, messages);
    }

    /// <summary>
    /// A month counts as generated if the log has a row, or if a document of the same kind already
    /// starts its note with the marker. The second check catches documents that were saved when
    /// posting or logging then failed. In the LIKE pattern, [[] matches a literal opening bracket,
    /// because a bare [ would start a character class.
    /// </summary>
    public async Task<bool> AlreadyGeneratedAsync(int id, int year, int month)
    {
        await using var cn = OpenCompanyConnection();
        await cn.OpenAsync();
        await using SqlCommand cmd = new(@"SELECT CASE WHEN EXISTS(SELECT 1 FROM dbo.talriNix_MjesecneFaktureGenerisano WHERE MJESECNAID=@id AND GODINA=@g AND MJESEC=@m)
 OR EXISTS(SELECT 1 FROM dbo.BlagajnaDokument WHERE TIPBLAG='F' AND BLAGID=0 AND TIPDOK=104 AND NAPOMENA LIKE @marker+'%') THEN 1 ELSE 0 END", cn);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@g", year);
        cmd.Parameters.AddWithValue("@m", month);
        cmd.Parameters.AddWithValue("@marker", $"[[]MJESECNA:{id}:{year}{month:00}]");
        object? ex = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(ex) == 1;
    }

    /// <summary>
    /// IF NOT EXISTS keeps at most one log row per template, year and month, so on repeated calls
    /// the first numbers stay. The row records the server time from GETDATE and the session user
    /// name, or an empty string if there is none.
    /// </summary>
    private async Task MarkGeneratedAsync(int id, int year, int month, int brDok, int brNal)
    {
        await using var cn = OpenCompanyConnection();
        await cn.OpenAsync();
        await using SqlCommand cmd = new(@"IF NOT EXISTS(SELECT 1 FROM dbo.talriNix_MjesecneFaktureGenerisano WHERE MJESECNAID=@id AND GODINA=@g AND MJESEC=@m)
INSERT INTO dbo.talriNix_MjesecneFaktureGenerisano(MJESECNAID,GODINA,MJESEC,BRDOK,BRNAL,GENERISANO,KORISNIK) VALUES(@id,@g,@m,@bd,@bn,GETDATE(),@u)", cn);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@g", year);
        cmd.Parameters.AddWithValue("@m", month);
        cmd.Parameters.AddWithValue("@bd", brDok);
        cmd.Parameters.AddWithValue("@bn", brNal);
        cmd.Parameters.AddWithValue("@u", AppSession.User.UserName ?? "");
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns the requested account if it exists in Konta. Otherwise it returns the account in the
    /// automatic posting settings row with SIFRA 33, and if that is missing too, it throws. Values
    /// are trimmed and compared with RTRIM(KONTO), so trailing spaces in stored accounts do not
    /// matter.
    /// </summary>
    private async Task<string> ResolveRevenueAccountAsync(string requested)
    {
        await using var cn = OpenCompanyConnection();
        await cn.OpenAsync();
        if (await Postoji(requested)) return requested.Trim();
        await using SqlCommand cmd = new("SELECT TOP 1 RTRIM(KONTO) FROM dbo.PodesenjaAutomatskogKnjizenja WHERE SIFRA=33", cn);
        string? auto = (await cmd.ExecuteScalarAsync())?.ToString()?.Trim() ?? "";
        if (await Postoji(auto)) return auto;
        throw new InvalidOperationException("Konto prihoda '" + requested + "' ne postoji u Konta, a automatsko konto 33 (Prihodi od usluga) nije ispravno podešeno.");

        // This local helper reuses the enclosing method's open connection, and blank input counts
        // as missing without running a query.
        async Task<bool> Postoji(string konto)
        {
            if (string.IsNullOrWhiteSpace(konto)) return false;
            await using SqlCommand c = new("SELECT CASE WHEN EXISTS(SELECT 1 FROM dbo.Konta WHERE RTRIM(KONTO)=@k) THEN 1 ELSE 0 END", cn);
            c.Parameters.AddWithValue("@k", konto.Trim());
            object? v = await c.ExecuteScalarAsync();
            return Convert.ToInt32(v) == 1;
        }
    }

    /// <summary>
    /// A template is in period when its optional date range overlaps the calendar month, comparing
    /// only the date part. A DateTo on the month's 1st still counts, but a DateFrom on the day
    /// after the month's last day does not.
    /// </summary>
    private static bool IsInPeriod(PeriodicInvoiceTemplate t, int year, int month)
    {
        DateTime from = new(year, month, 1);
        DateTime to = from.AddMonths(1).AddDays(-1);
        if (t.DateFrom.HasValue && t.DateFrom.Value.Date > to) return false;
        if (t.DateTo.HasValue && t.DateTo.Value.Date < from) return false;
        return true;
    }

    private static void Add(SqlCommand cmd, PeriodicInvoiceTemplate t)
    {
        cmd.Parameters.Add("@tk", System.Data.SqlDbType.Char, 1).Value = t.PartnerType;
        cmd.Parameters.AddWithValue("@sk", t.PartnerId);
        cmd.Parameters.AddWithValue("@o", t.Description);
        cmd.Parameters.AddWithValue("@k", string.IsNullOrWhiteSpace(t.RevenueAccount) ? DBNull.Value : t.RevenueAccount);
        cmd.Parameters.AddWithValue("@i", t.AmountWithVat);
        cmd.Parameters.AddWithValue("@p", t.Pdv ? 1 : 0);
        cmd.Parameters.AddWithValue("@a", t.Active ? 1 : 0);
        cmd.Parameters.AddWithValue("@dan", t.InvoiceDay);
        cmd.Parameters.AddWithValue("@rok", t.DueDays);
        cmd.Parameters.AddWithValue("@pl", t.PaymentId);
        cmd.Parameters.AddWithValue("@od", t.DateFrom.HasValue ? t.DateFrom.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@do", t.DateTo.HasValue ? t.DateTo.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@n", string.IsNullOrWhiteSpace(t.Note) ? DBNull.Value : t.Note);
        cmd.Parameters.AddWithValue("@vp", string.IsNullOrWhiteSpace(t.RevenueType) ? "R" : t.RevenueType.Trim().ToUpperInvariant());
    }
}
