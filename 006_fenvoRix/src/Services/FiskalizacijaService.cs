/*
 * Fiscalizes posted sales invoices of type 101, and refunds them, through one of three device
 * integrations chosen by the object's setting: TRING (XML over raw HTTP), ESET RS/OFS (JSON REST)
 * and CONFIG/FPrint (command text through a folder or a COM port). "NEMA" switches fiscalization
 * off. FiskalizujAsync and RefundirajAsync follow the same path: check rights and preconditions,
 * load the setting through FiskalizacijaRepository, record an in-progress status before contacting
 * the device, then record success or a failure state. A callback passed into each device method
 * sets a "sent" flag just before the request goes out. A failure after that point is stored as
 * uncertain, and an uncertain state blocks further retries.
 */
using System.Data;
using System.Globalization;
using FinansWpf.Data;
using FinansWpf.Models;
using Microsoft.Data.SqlClient;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using talriNix.Shared.Fiscal;
using System.Text.RegularExpressions;
using talriNix.Shared.Security;

namespace FinansWpf.Services;

/// <summary>
/// All device calls are stateless static helpers. The instance only carries the connection string
/// and a repository built from it.
/// </summary>
public sealed class FiskalizacijaService
{
    /// <summary>
    /// Raw connection string, used for the guard connection, the access checks and the other
    /// repositories created on demand.
    /// </summary>
    private readonly string _cs;
    /// <summary>
    /// Reads and writes settings, fiscal status, refund status and payment method for a document
    /// key of TipObj/SifObj/TipDok/BrDok.
    /// </summary>
    private readonly FiskalizacijaRepository _repo;

    /// <summary>
    /// The repository gets the same connection string, so both status tables and the guard
    /// transactions use the same database.
    /// </summary>
    public FiskalizacijaService(string connectionString)
    {
        _cs = connectionString;
        _repo = new FiskalizacijaRepository(connectionString);
    }

    /// <summary>
    /// Returns the fiscal setting for one object. Sistem selects the integration used by every
    /// other method.
    /// </summary>
    public Task<FiskalnaPostavka> DajPostavkuAsync(string tipObj, int sifObj)
        => _repo.DajPostavkuAsync(tipObj, sifObj);

    /// <summary>
    /// Reads the stored fiscal status by the document's four key fields. Nothing is sent to a
    /// device.
    /// </summary>
    public Task<FiskalniStatusDokumenta> DajStatusAsync(RobniDokument d)
        => _repo.DajStatusAsync(d.TipObj, d.SifObj, d.TipDok, d.BrDok);

    /// <summary>
    /// Reads the stored refund status for the document. RefundirajAsync uses the same call to
    /// decide whether a refund may be sent.
    /// </summary>
    public Task<FiskalniRefundRezultat> DajRefundStatusAsync(RobniDokument d) => _repo.DajRefundStatusAsync(d.TipObj, d.SifObj, d.TipDok, d.BrDok);

    /// <summary>
    /// Only probes reachability and sends no fiscal command. HTTP responses are reported with their
    /// status code even when the code is not a success, so a 401 from OFS comes back as text rather
    /// than an exception.
    /// </summary>
    public async Task<string> TestVezeAsync(FiskalnaPostavka p)
    {
        switch (p.Sistem)
        {
            case "NEMA":
                return "Fiskalizacija je isključena.";
            case "TRING":
                var url = (p.TringUrl ?? "").TrimEnd('/');
                if (string.IsNullOrWhiteSpace(url)) throw new InvalidOperationException("Unesi Tring HTTP adresu.");
                using (var r = await Http.GetAsync(url + "/test")) return $"TRING HTTP: {(int)r.StatusCode} {r.ReasonPhrase}";
            case "ESET_RS":
                var ofs = OfsBase(p);
                using (var req = new HttpRequestMessage(HttpMethod.Get, ofs + "/api/invoices"))
                {
                    // The bearer header is added only when a key is configured, so a missing key
                    // shows up as the OFS status code instead of a local error.
                    if (!string.IsNullOrWhiteSpace(p.OfsApiKljuc)) req.Headers.Add("Authorization", "Bearer " + p.OfsApiKljuc.Trim());
                    using var r = await Http.SendAsync(req);
                    return $"ESET RS / OFS: {(int)r.StatusCode} {r.ReasonPhrase}";
                }
            case "CONFIG":
                // In folder mode the check is only that the folder exists or can be created. The
                // FPrint side is not contacted.
                if (string.Equals(p.ConfigNacin, "FOLDER", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(p.ConfigFolder)) throw new InvalidOperationException("Unesi CONFIG/FPrint folder.");
                    Directory.CreateDirectory(p.ConfigFolder);
                    return "CONFIG folder je dostupan.";
                }
                // In COM mode the port is not opened here. Only the presence of a port name is
                // checked.
                if (string.IsNullOrWhiteSpace(p.ConfigComPort)) throw new InvalidOperationException("Unesi COM port.");
                return "CONFIG je podešen na " + p.ConfigComPort + ". Veza će se potvrditi pri prvoj komandi.";
            default: throw new InvalidOperationException("Nepoznat fiskalni sistem.");
        }
    }

    /// <summary>
    /// Shared by the connection test and both OFS calls. TRING bypasses it and uses TringPostAsync
    /// with its own 60-second limit.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };
    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator in every amount, quantity and number
    /// sent to devices, whatever the UI culture is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Fiscalizes one posted invoice. It returns the stored status when fiscalization is off, when
    /// the object is not automatic and rucno is false, or when the document is already fiscalized
    /// with a valid number. Otherwise it reserves the document as U_TOKU in a serializable
    /// transaction, sends it, and writes FISKALIZIRAN plus the legacy number to RobaDokument. A
    /// failure is stored as NEIZVJESTAN or ODBIJEN.
    /// </summary>
    public async Task<FiskalniStatusDokumenta> FiskalizujAsync(RobniDokument d, bool rucno = false)
    {
        // Edit right on the object is demanded before anything is read or sent.
        await UserAccess.DemandAsync(_cs, d.TipObj, d.SifObj, RightAction.Edit);
        // Only a saved (BrDok > 0), posted (Knjizeno) document of type 101 qualifies. Working
        // documents are refused.
        if (d.TipDok != 101 || d.BrDok <= 0 || !d.Knjizeno) throw new InvalidOperationException("Prvo Snimi pa Knjiži račun TIP 101. Sam radni dokument se još ne fiskalizuje.");
        await _repo.OsigurajShemuAsync();
        var p = await _repo.DajPostavkuAsync(d.TipObj, d.SifObj);
        // With system "NEMA" nothing is stored or sent, and the result is a status object that is
        // not persisted.
        if (p.Sistem == "NEMA") return new() { Status = "NIJE_POTREBNO", Sistem = "NEMA" };
        // Automatic calls, where rucno is false, only report the current status when the object is
        // set to manual fiscalization.
        if (!rucno && !p.Automatski) return await _repo.DajStatusAsync(d.TipObj, d.SifObj, d.TipDok, d.BrDok);
        var (_, nacin) = await _repo.DajNacinUplateDokumentaAsync(d.TipObj, d.SifObj, d.TipDok, d.BrDok);
        await using var guard = new SqlConnection(_cs);
        await guard.OpenAsync();
        // The correction check runs on the guard connection before any status row is created or
        // changed.
        await FiscalCorrection.AssertNotManagedAsync(guard, null, FiscalCorrection.DocumentKey("ROB", d.TipObj, d.SifObj, d.TipDok, d.BrDok));
        SqlCommand? manualCheck = null;
        try
        {
            // OBJECT_ID guards the query, so databases without dbo.FinansVoziloDokument return 0
            // and continue. Any linked row (count > 0) stops the normal fiscal path.
            manualCheck = new SqlCommand("IF OBJECT_ID('dbo.FinansVoziloDokument','U') IS NOT NULL SELECT COUNT(*) FROM dbo.FinansVoziloDokument WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd ELSE SELECT 0", guard);
            manualCheck.Parameters.AddWithValue("@to", d.TipObj);
            manualCheck.Parameters.AddWithValue("@so", d.SifObj);
            manualCheck.Parameters.AddWithValue("@td", d.TipDok);
            manualCheck.Parameters.AddWithValue("@bd", d.BrDok);
            if (Convert.ToInt32(await manualCheck.ExecuteScalarAsync()) > 0)
                throw new InvalidOperationException("Vozilo u posebnom postupku se ne šalje kao običan fiskalni račun.");
        }
        finally { if (manualCheck != null) await manualCheck.DisposeAsync(); }
        // Serializable isolation together with UPDLOCK,HOLDLOCK makes two concurrent calls for the
        // same document queue on the status row. The second caller then reads U_TOKU and throws
        // instead of sending a duplicate.
        await using var tx = (SqlTransaction)await guard.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        FiskalniStatusDokumenta? existing = null;
        SqlCommand? cmd = null;
        try
        {
            // The row is inserted as NIJE_FISKALIZIRAN only when missing, so the SELECT below
            // always finds exactly one row for the key within this transaction.
            cmd = new SqlCommand("""
IF NOT EXISTS(SELECT 1 FROM dbo.FinansFiskalniStatus WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd)
INSERT dbo.FinansFiskalniStatus(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,SISTEM,STATUS) VALUES(@to,@so,@td,@bd,@sys,'NIJE_FISKALIZIRAN');
SELECT STATUS,ISNULL(FISKALNIBROJ,''),ISNULL(GRESKA,'') FROM dbo.FinansFiskalniStatus WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd;
""", guard, tx);
            cmd.Parameters.AddWithValue("@to", d.TipObj);
            cmd.Parameters.AddWithValue("@so", d.SifObj);
            cmd.Parameters.AddWithValue("@td", d.TipDok);
            cmd.Parameters.AddWithValue("@bd", d.BrDok);
            cmd.Parameters.AddWithValue("@sys", p.Sistem);
            await using (var r = await cmd.ExecuteReaderAsync())
            {
                if (await r.ReadAsync())
                {
                    // The decision order matters. A fully fiscalized row is returned as-is. A
                    // valid number without FISKALIZIRAN, or FISKALIZIRAN without a valid number,
                    // is treated as inconsistent and blocked. In-progress, uncertain and storno
                    // states block. NEFISKALIZIRAN/GRESKA block only when an error text is stored.
                    // Everything else, including ODBIJEN and NIJE_FISKALIZIRAN, may proceed.
                    var status = r.GetString(0); var fb = r.GetString(1);
                    if (status == "FISKALIZIRAN" && FiscalCorrection.ValidNumber(fb))
                        existing = new() { Status = status, FiskalniBroj = fb, Sistem = p.Sistem };
                    else if (FiscalCorrection.ValidNumber(fb) || status == "FISKALIZIRAN")
                        throw new InvalidOperationException("Dokument već ima fiskalnu evidenciju. Provjerite postojeći broj na kasi prije ponavljanja.");
                    else if (status is "U_TOKU" or "NEIZVJESTAN" or "STORNO" || (status is "NEFISKALIZIRAN" or "GRESKA" && !string.IsNullOrEmpty(r.GetString(2))))
                        throw new InvalidOperationException("Prethodno fiskalno slanje je u toku ili njegov ishod nije potvrđen. Provjerite broj u logu kase prije ponovnog slanja; lager se ne knjiži ponovo.");
                }
            }
            // The row is marked U_TOKU and committed before the device call. That committed state
            // is what blocks parallel or repeated sends while this one is running.
            if (existing == null)
            {
                await using var mark = new SqlCommand("UPDATE dbo.FinansFiskalniStatus SET STATUS='U_TOKU',SISTEM=@sys,GRESKA='',DATUMPOKUSAJA=SYSDATETIME() WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd", guard, tx);
                mark.Parameters.AddWithValue("@to", d.TipObj); mark.Parameters.AddWithValue("@so", d.SifObj); mark.Parameters.AddWithValue("@td", d.TipDok); mark.Parameters.AddWithValue("@bd", d.BrDok); mark.Parameters.AddWithValue("@sys", p.Sistem);
                await mark.ExecuteNonQueryAsync();
                await tx.CommitAsync();
            }
        }
        finally { if (cmd != null) await cmd.DisposeAsync(); await tx.DisposeAsync(); }
        // When an existing fiscal number was found, the first transaction is disposed without
        // commit. This is harmless because no insert happened for an existing row.
        if (existing != null) return existing;
        // Set just before the device request goes out. It separates "failed before sending"
        // (ODBIJEN, retry allowed) from "failed after sending" (NEIZVJESTAN, retry blocked).
        var commandSent = false;
        try
        {
            // ConfigAsync takes no beforeSend callback, so this wrapper sets the flag immediately
            // before calling it. Any failure inside ConfigAsync, including building the command
            // text, therefore counts as sent.
            async Task<string> ConfigPoslanoAsync()
            {
                commandSent = true;
                return await ConfigAsync(p, d, nacin);
            }
            // ESET_RS and TRING receive a callback they invoke right before the device request.
            // Configuration or buyer errors raised while building the request leave commandSent
            // false.
            var resp = p.Sistem switch
            {
                "ESET_RS" => await EsetRsAsync(p, d, nacin, () => commandSent = true),
                "CONFIG" => await ConfigPoslanoAsync(),
                "TRING" => await TringAsync(p, d, nacin, () => commandSent = true),
                _ => throw new InvalidOperationException("Nepodržan fiskalni sistem: " + p.Sistem)
            };
            // Even after a successful send, a reply that FiscalCorrection.ValidNumber rejects
            // raises an exception. Because commandSent is already true, that exception is stored
            // as NEIZVJESTAN.
            if (!FiscalCorrection.ValidNumber(resp)) throw new InvalidOperationException("Kasa nije vratila ispravan fiskalni broj.");
            // The full reply string is kept in FISKALNIBROJ, while RobaDokument.FISKRACUN gets
            // only its trailing digits as an int (see IzvuciLegacyBroj).
            var legacy = IzvuciLegacyBroj(resp);
            SqlCommand? upd = null;
            // Both updates share one transaction, so the status row and the document's FISKAL flag
            // change together or not at all. A failure here lands in the catch with commandSent
            // true and is stored as NEIZVJESTAN.
            await using var tx2 = (SqlTransaction)await guard.BeginTransactionAsync();
            try
            {
                upd = new SqlCommand("""
UPDATE dbo.FinansFiskalniStatus SET STATUS='FISKALIZIRAN',FISKALNIBROJ=@bf,GRESKA='',DATUMUSPJEHA=SYSDATETIME() WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd;
UPDATE dbo.RobaDokument SET FISKAL=1,FISKRACUN=@legacy WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd;
""", guard, tx2);
                upd.Parameters.AddWithValue("@to", d.TipObj); upd.Parameters.AddWithValue("@so", d.SifObj); upd.Parameters.AddWithValue("@td", d.TipDok); upd.Parameters.AddWithValue("@bd", d.BrDok); upd.Parameters.AddWithValue("@bf", resp); upd.Parameters.AddWithValue("@legacy", legacy);
                await upd.ExecuteNonQueryAsync();
                await tx2.CommitAsync();
            }
            finally { if (upd != null) await upd.DisposeAsync(); await tx2.DisposeAsync(); }
            // The caller's document object is updated in memory to match what was written to
            // RobaDokument.
            d.FiskRacun = legacy;
            // Delivery receives a new RobniDokument carrying only the four key fields, not the
            // caller's instance with its items.
            InvoiceDeliveryService.TryAutomaticAsync(_cs, new RobniDokument { TipObj = d.TipObj, SifObj = d.SifObj, TipDok = d.TipDok, BrDok = d.BrDok });
            return new() { Status = "FISKALIZIRAN", FiskalniBroj = resp, Sistem = p.Sistem, DatumUspjeha = DateTime.Now };
        }
        catch (Exception ex)
        {
            // A TringRejectedException means the device explicitly refused the request, so it is
            // classified as ODBIJEN even after sending.
            bool uncertain = commandSent && ex is not TringRejectedException;
            // The FISKALNIBROJ filter keeps a stored fiscal number from being overwritten by a
            // failure state. Only rows with no number, or with '0', are updated.
            await using var fail = new SqlCommand("UPDATE dbo.FinansFiskalniStatus SET STATUS=@status,GRESKA=@error WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd AND ISNULL(FISKALNIBROJ,'') IN ('','0')", guard);
            fail.Parameters.AddWithValue("@to", d.TipObj); fail.Parameters.AddWithValue("@so", d.SifObj); fail.Parameters.AddWithValue("@td", d.TipDok); fail.Parameters.AddWithValue("@bd", d.BrDok); fail.Parameters.AddWithValue("@status", uncertain ? "NEIZVJESTAN" : "ODBIJEN"); fail.Parameters.AddWithValue("@error", ex.Message.Length > 950 ? ex.Message[..950] : ex.Message);
            await fail.ExecuteNonQueryAsync();
            // Uncertain failures are rethrown wrapped in a message telling the user to check the
            // device log. The original exception is kept as the inner exception.
            if (uncertain) throw new InvalidOperationException("Zahtjev je poslan, ali nema pouzdane potvrde. Provjerite broj u logu kase; ponovno slanje je blokirano radi zaštite od dvostruke fiskalizacije. " + ex.Message, ex);
            // Failures before sending, and explicit rejections, are rethrown unchanged after the
            // status is stored.
            throw;
        }
    }

    /// <summary>
    /// Sends a refund for a fiscalized type-101 invoice and tracks it in a separate refund status,
    /// with audit entries at start, success, failure and "already done". A REFUNDIRAN result is
    /// returned again without resending. U_TOKU and GRESKA block. ODBIJEN or no prior refund allows
    /// a new attempt.
    /// </summary>
    public async Task<FiskalniRefundRezultat> RefundirajAsync(RobniDokument d, bool correctionAuthorized = false)
    {
        await UserAccess.DemandAsync(_cs, d.TipObj, d.SifObj, RightAction.Storno);
        if (d == null) throw new ArgumentNullException(nameof(d));
        // Callers that pass correctionAuthorized skip the FiscalCorrection check. Every other
        // caller gets the same guard as FiskalizujAsync.
        if (!correctionAuthorized)
        {
            await using var guard = new SqlConnection(_cs);
            await guard.OpenAsync();
            await FiscalCorrection.AssertNotManagedAsync(guard, null, FiscalCorrection.DocumentKey("ROB", d.TipObj, d.SifObj, d.TipDok, d.BrDok));
        }
        if (d.TipDok != 101)
            throw new InvalidOperationException("Fiskalni REFUND je omogućen samo za račun TIP 101.");
        if (d.BrDok <= 0)
            throw new InvalidOperationException("Refundirati se može samo snimljen račun.");

        await _repo.OsigurajShemuAsync();
        var audit = new DokumentAuditRepository(_cs);
        var auditOp = Guid.NewGuid();
        // One Guid ties together all audit entries of this refund attempt.
        await audit.UpisiSigurnoAsync(d, auditOp, "FISKAL REFUND", "POČETAK", null);
        // This is an idempotency check: a completed refund returns its stored result and writes a
        // "VEĆ IZVRŠEN" audit entry.
        var postojeciRefund = await _repo.DajRefundStatusAsync(d.TipObj, d.SifObj, d.TipDok, d.BrDok);
        if (string.Equals(postojeciRefund.Status, "REFUNDIRAN", StringComparison.OrdinalIgnoreCase))
        {
            await audit.UpisiSigurnoAsync(d, auditOp, "FISKAL REFUND", "VEĆ IZVRŠEN", "Refund " + postojeciRefund.RefundFiskalniBroj);
            return postojeciRefund;
        }
        // GRESKA here is the uncertain outcome written by the catch below, so like U_TOKU it needs
        // a manual check before resending.
        if (string.Equals(postojeciRefund.Status, "U_TOKU", StringComparison.OrdinalIgnoreCase) || string.Equals(postojeciRefund.Status, "GRESKA", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Prethodni REFUND je u toku ili njegov ishod nije potvrđen. Provjerite broj u logu kase prije ponovnog slanja.");

        // The refund needs the original sale's fiscal status. Only FISKALIZIRAN passes, compared
        // case-insensitively.
        var original = await _repo.DajStatusAsync(d.TipObj, d.SifObj, d.TipDok, d.BrDok);
        if (!string.Equals(original.Status, "FISKALIZIRAN", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Račun nema potvrđen fiskalni račun i ne može se slati REFUND.");
        // A reference can come from the stored fiscal number or, when that is blank, from the
        // positive legacy number on the document.
        if (string.IsNullOrWhiteSpace(original.FiskalniBroj) && d.FiskRacun <= 0)
            throw new InvalidOperationException("Nije pronađen broj originalnog fiskalnog računa.");

        var p = await _repo.DajPostavkuAsync(d.TipObj, d.SifObj);
        if (p.Sistem == "NEMA") throw new InvalidOperationException("Fiskalizacija je isključena za ovaj objekat.");
        // The stored fiscal number is preferred. Otherwise the legacy int is used, so for example
        // a blank number with FiskRacun 1534 gives the reference "1534".
        var referenca = string.IsNullOrWhiteSpace(original.FiskalniBroj) ? d.FiskRacun.ToString(Inv) : original.FiskalniBroj.Trim();
        // U_TOKU is stored before anything is sent, so a crash mid-send leaves a state that blocks
        // automatic resending.
        await _repo.SnimiRefundStatusAsync(d.TipObj, d.SifObj, d.TipDok, d.BrDok, p.Sistem, "U_TOKU", referenca, "", "", false);
        var poslano = false;
        try
        {
            // The payment method is read inside the try, so a lookup failure is still recorded as
            // a refund failure.
            var (_, nacin) = await _repo.DajNacinUplateDokumentaAsync(d.TipObj, d.SifObj, d.TipDok, d.BrDok);
            var refundBroj = p.Sistem switch
            {
                "TRING" => await TringRefundAsync(p, d, referenca, () => poslano = true),
                "CONFIG" => await ConfigRefundAsync(p, d, referenca, () => poslano = true),
                "ESET_RS" => await EsetRsRefundAsync(p, d, nacin, referenca, original.DatumUspjeha, () => poslano = true),
                _ => throw new InvalidOperationException("Nepodržan fiskalni sistem za REFUND: " + p.Sistem)
            };
            // An empty refund number from any device counts as a failure. Because poslano is true
            // by then, it is stored as GRESKA.
            if (string.IsNullOrWhiteSpace(refundBroj))
                throw new InvalidOperationException("Fiskalni uređaj nije vratio broj REFUND/reklamiranog računa.");
            await _repo.SnimiRefundStatusAsync(d.TipObj, d.SifObj, d.TipDok, d.BrDok, p.Sistem, "REFUNDIRAN", referenca, refundBroj, "", true);
            await audit.UpisiSigurnoAsync(d, auditOp, "FISKAL REFUND", "USPJEH", $"{p.Sistem}: original {referenca}, refund {refundBroj}");
            return new FiskalniRefundRezultat { Status = "REFUNDIRAN", Sistem = p.Sistem, OriginalniFiskalniBroj = referenca, RefundFiskalniBroj = refundBroj, DatumUspjeha = DateTime.Now };
        }
        catch (Exception ex)
        {
            var poruka = ex.Message.Length > 950 ? ex.Message[..950] : ex.Message;
            // The classification mirrors FiskalizujAsync: sent and not a TRING rejection gives
            // GRESKA, which blocks retry; otherwise ODBIJEN. The error text is cut to 950
            // characters.
            await _repo.SnimiRefundStatusAsync(d.TipObj, d.SifObj, d.TipDok, d.BrDok, p.Sistem, poslano && ex is not TringRejectedException ? "GRESKA" : "ODBIJEN", referenca, "", poruka, false);
            await audit.UpisiSigurnoAsync(d, auditOp, "FISKAL REFUND", "GREŠKA", null, poruka);
            throw;
        }
    }

    private static async Task<(int Id, string Naziv)> DajNacinUplateUTxAsync(SqlConnection cn, SqlTransaction tx, RobniDokument d)
    {
        await using var c = new SqlCommand("SELECT D.UPLATA,U.Naziv FROM dbo.RobaDokument D LEFT JOIN dbo.NacinUplate U ON U.UID=D.UPLATA WHERE D.TIPOBJ=@to AND D.SIFOBJ=@so AND D.TIPDOK=@td AND D.BRDOK=@bd", cn, tx);
        c.Parameters.AddWithValue("@to", d.TipObj); c.Parameters.AddWithValue("@so", d.SifObj); c.Parameters.AddWithValue("@td", d.TipDok); c.Parameters.AddWithValue("@bd", d.BrDok);
        await using var r = await c.ExecuteReaderAsync();
        if (!await r.ReadAsync() || r[0] is DBNull || r[1] is DBNull)
            throw new InvalidOperationException("Dokument nema ispravan snimljen način plaćanja. Odaberite način plaćanja i snimite dokument.");
        var id = Convert.ToInt32(r[0]); var name = Convert.ToString(r[1]) ?? "";
        return (id, await FiscalPaymentMapping.ResolveAsync(cn, tx, id, name));
    }

    /// <summary>
    /// Takes the trailing run of digits and parses it. "AB12-00042" gives "00042" and then 42. A
    /// reply with no trailing digits, or with more digits than an int holds, gives 0.
    /// </summary>
    private static int IzvuciLegacyBroj(string broj)
        => int.TryParse(new string((broj ?? "").Reverse().TakeWhile(char.IsDigit).Reverse().ToArray()), out var n) ? n : 0;

    private static bool JeZiralnoPlacanje(string n)
        => n.Contains("vir", StringComparison.OrdinalIgnoreCase)
           || n.Contains("trans", StringComparison.OrdinalIgnoreCase)
           || n.Contains("bezgot", StringComparison.OrdinalIgnoreCase)
           || n.Contains("žir", StringComparison.OrdinalIgnoreCase)
           || n.Contains("zir", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Delegates TRING payment-code mapping to FiscalPaymentMapping.
    /// </summary>
    private static string TringPlacanje(string n)
        => FiscalPaymentMapping.Tring(n);

    /// <summary>
    /// Delegates OFS paymentType mapping to FiscalPaymentMapping.
    /// </summary>
    private static string EsirPlacanje(string n)
        => FiscalPaymentMapping.Ofs(n);

    private async Task<Komitent?> DajKupcaAsync(RobniDokument d)
    {
        if (!FiscalPaymentMapping.HasBuyer(d.TipKom, d.KomitId)) return null;
        try { return await new FinansRepository(_cs).DajKomitentaDetaljnoAsync(d.TipKom, d.KomitId); }
        catch { return null; }
    }

    /// <summary>
    /// Builds the TRING Kupac header from a customer record, or null when there is no customer or
    /// Sifra is not positive. An unusable JIB throws instead of sending the invoice without a
    /// buyer.
    /// </summary>
    private static XElement? BuildTringKupac(Komitent? k)
    {
        static string Cifre(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());
        if (k == null) return null;
        if (k.Sifra <= 0) return null;
        // Only digits are kept. IdBroj is used when it has exactly 13 of them, then PdvBroj when
        // it has 13; otherwise the JIB is empty.
        var jib = Cifre(k.IdBroj); if (jib.Length != 13) jib = Cifre(k.PdvBroj).Length == 13 ? Cifre(k.PdvBroj) : "";
        // An empty or all-zero JIB is rejected here, before any request is built.
        if (jib.Length != 13 || jib.All(c => c == '0'))
            throw new InvalidOperationException($"Kupac {k.Tip}/{k.Sifra} nema ispravan JIB od 13 cifara. Zaglavlje kupca je obavezno; ispravite podatke kupca prije slanja.");
        var pdv = Cifre(k.PdvBroj);
        // Takes the first standalone five-digit group from postal code, place and address. For
        // Posta "71000 Grad" and Adresa "Ulica 12" it gives "71000"; "12" does not match.
        var posta = Regex.Match((k.Posta + " " + k.Mjesto).Trim() + " " + k.Adresa, @"(?<!\d)\d{5}(?!\d)").Value;
        // When Mjesto is blank, the city comes from Posta with digits removed and spaces, commas
        // and dashes trimmed. "71000 Grad" becomes "Grad".
        var city = !string.IsNullOrWhiteSpace(k.Mjesto) ? k.Mjesto.Trim() : Regex.Replace(k.Posta ?? "", @"\d", "").Trim([' ', ',', '-']);
        var x = new XElement("Kupac", new XElement("IDbroj", jib));
        // PDVBroj is emitted only when the VAT number has exactly 12 digits.
        if (pdv.Length == 12) x.Add(new XElement("PDVBroj", pdv));
        x.Add(new XElement("Naziv", Skrati(k.Naziv.Trim(), 32)), new XElement("Adresa", Skrati(k.Adresa.Trim(), 32)));
        if (posta.Length == 5) x.Add(new XElement("PostanskiBroj", posta));
        if (city.Length > 0) x.Add(new XElement("Grad", Skrati(city, 12)));
        return x;
    }

    /// <summary>
    /// Builds the RacunZahtjev XML for both sale (requestType 0) and reclaimed invoice (requestType
    /// 2). A refund uses absolute prices and quantities, omits payment lines, and carries the
    /// original number in BrojRacuna.
    /// </summary>
    private static XElement BuildTringRequest(FiskalnaPostavka p, RobniDokument d, string nacin, int requestType = 0, int originalniBroj = 0, Komitent? kupac = null)
    {
        // A document with a buyer must come with loaded buyer data, so the header is never
        // silently dropped.
        if (FiscalPaymentMapping.HasBuyer(d.TipKom, d.KomitId) && kupac == null)
            throw new InvalidOperationException("Račun ima izabranog kupca, ali njegovi podaci nisu učitani. Zaglavlje kupca se ne smije izostaviti.");
        if (!FiscalPaymentMapping.HasBuyer(d.TipKom, d.KomitId)) kupac = null;
        // requestType 2 is the only value treated as a refund here.
        var refund = requestType == 2;
        // The tax label depends on the object's VAT status, the document's Pdv flag and a rate
        // threshold of 1.0. A non-VAT payer always gets "A". A VAT payer gets "E" only when the
        // document has Pdv set and the rate is at least 1, otherwise "K".
        string Pdv(double rate)
            => p.PdvObveznik ? (d.Pdv && rate >= 1.0 ? "E" : "K") : "A";
        XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance", xsd = "http://www.w3.org/2001/XMLSchema";
        var stavke = new XElement("StavkeRacuna", d.Stavke.Select(s => new XElement("RacunStavka",
            new XElement("artikal", new XElement("Sifra", s.SifRob), new XElement("Naziv", Skrati(s.NazivRobe, 28)), new XElement("JM", Skrati(s.Jmj, 2)), new XElement("Cijena", (refund ? Math.Abs(s.Cijena) : s.Cijena).ToString("0.########", Inv)), new XElement("Stopa", Pdv(s.PdvProc)), new XElement("Grupa", 0), new XElement("PLU", 0)),
            new XElement("Kolicina", (refund ? Math.Abs(s.Kolicina) : s.Kolicina).ToString("0.###", Inv)), new XElement("Rabat", RacunObracun.FiskalniRabat(s).ToString("0.######", Inv)))));
        var placanja = new XElement("VrstePlacanja");
        // One payment line with Iznos "0" is sent for sales.
        if (!refund) placanja.Add(new XElement("VrstaPlacanja", new XElement("Oznaka", TringPlacanje(nacin)), new XElement("Iznos", "0")));
        // The refund note is "STORNO/REKLAMACIJA " plus BrDok. Every note is cut to 60 characters.
        return new XElement("RacunZahtjev", new XAttribute(XNamespace.Xmlns + "xsi", xsi), new XAttribute(XNamespace.Xmlns + "xsd", xsd),
            new XElement("BrojZahtjeva", d.BrDok), new XElement("VrstaZahtjeva", requestType), new XElement("NoviObjekat",
        BuildTringKupac(kupac), stavke, placanja, new XElement("Napomena", Skrati(refund ? "STORNO/REKLAMACIJA " + d.BrDok : d.Napomena, 60)), new XElement("BrojRacuna", refund ? originalniBroj : 0)));
    }

    /// <summary>
    /// Runs the TRING session: initialization with operator and password, then the print command.
    /// Each reply must pass ProvjeriOdgovor. The fiscal number is the Vrijednost of the Odgovor
    /// named BrojFiskalnogRacuna, or "" when absent.
    /// </summary>
    private async Task<string> TringAsync(FiskalnaPostavka p, RobniDokument d, string nacin, Action beforeSend)
    {
        // A reply with VrstaOdgovora "OK" passes. Anything else goes to TringHttp.EnsureOk with
        // the given description.
        static void ProvjeriOdgovor(XElement x, string opis)
        {
            if ((x.Element("VrstaOdgovora")?.Value ?? "") == "OK") return;
            TringHttp.EnsureOk(x, opis);
        }
        var url = (p.TringUrl ?? "").TrimEnd('/');
        if (string.IsNullOrWhiteSpace(url)) throw new InvalidOperationException("TRING HTTP adresa nije podešena.");
        async Task<XElement> SendAsync(string komanda, XElement xml)
        {
            var txt = await TringPostAsync(url, komanda, xml);
            if (string.IsNullOrWhiteSpace(txt)) throw new InvalidOperationException("TRING nije vratio odgovor.");
            return XDocument.Parse(txt).Root ?? throw new InvalidOperationException("Neispravan TRING XML odgovor.");
        }
        XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance", xsd = "http://www.w3.org/2001/XMLSchema";
        // A blank operator becomes "0", and so does a null password. An empty-string password is
        // sent as it is.
        var init = new XElement("Operator", new XAttribute(XNamespace.Xmlns + "xsi", xsi), new XAttribute(XNamespace.Xmlns + "xsd", xsd),
            new XElement("BrojOperatora", string.IsNullOrWhiteSpace(p.TringOperator) ? "0" : p.TringOperator),
            new XElement("Lozinka", p.TringLozinka ?? "0"));
        ProvjeriOdgovor(await SendAsync("inicijalizacija", init), "TRING inicijalizacija");
        // The buyer is loaded here rather than by the caller, and a missing buyer on a document
        // that has one aborts before sending.
        var buyer = await new FinansRepository(_cs).DajKomitentaDetaljnoAsync(d.TipKom, d.KomitId);
        if (FiscalPaymentMapping.HasBuyer(d.TipKom, d.KomitId) && buyer == null) throw new InvalidOperationException("Odabrani kupac nije pronađen u poslovnoj bazi.");
        var req = BuildTringRequest(p, d, nacin, 0, 0, buyer);
        // The flag is set only after init and request building succeed, so earlier failures are
        // recorded as ODBIJEN by the caller.
        beforeSend();
        var resp = await SendAsync("stampatifiskalniracun", req);
        ProvjeriOdgovor(resp, $"TRING račun {d.BrDok}");
        // An empty result here is later rejected by the caller's ValidNumber check while
        // commandSent is true.
        return resp.Element("Odgovori")?.Elements("Odgovor").FirstOrDefault(o => o.Element("Naziv")?.Value == "BrojFiskalnogRacuna")?.Element("Vrijednost")?.Value ?? "";
    }

    private static string OfsBase(FiskalnaPostavka p)
        => "http://" + (string.IsNullOrWhiteSpace(p.OfsHost) ? "127.0.0.1" : p.OfsHost.Trim()) + ":" + (string.IsNullOrWhiteSpace(p.OfsPort) ? "4566" : p.OfsPort.Trim());

    /// <summary>
    /// Posts a Sale invoice to OFS ESIR and returns its invoiceNumber. An HTTP error or an empty
    /// body throws with a message; a body without invoiceNumber returns "".
    /// </summary>
    private static async Task<string> EsetRsAsync(FiskalnaPostavka p, RobniDokument d, string nacin, Action beforeSend)
    {
        if (string.IsNullOrWhiteSpace(p.OfsApiKljuc)) throw new InvalidOperationException("ESET RS / OFS API ključ nije podešen.");
        // A non-VAT payer uses its own label when one is configured. Otherwise the rate decides:
        // at least 1.0 needs the full-rate label, below that the exempt label. A missing label
        // throws before sending.
        string Labela(double pdv)
        {
            if (!p.PdvObveznik && !string.IsNullOrWhiteSpace(p.OfsLabelaNijeObveznik)) return p.OfsLabelaNijeObveznik;
            if (pdv >= 1.0)
            {
                if (string.IsNullOrWhiteSpace(p.OfsLabelaPuna)) throw new InvalidOperationException("OFS labela za opću stopu nije podešena.");
                return p.OfsLabelaPuna;
            }
            if (string.IsNullOrWhiteSpace(p.OfsLabelaOslobodjeno)) throw new InvalidOperationException("OFS labela za oslobođeno nije podešena.");
            return p.OfsLabelaOslobodjeno;
        }
        // A barcode of 8–14 digits is used as the GTIN. Otherwise SifRob is zero-padded to 8, so
        // 123 becomes "00000123", and cut to 14 when longer.
        static string Gtin(RobnaStavka s)
        {
            var ean = (s.BarKod ?? "").Trim();
            if (ean.Length is >= 8 and <= 14 && ean.All(char.IsDigit)) return ean;
            var sifra = s.SifRob.ToString().PadLeft(8, '0');
            return sifra.Length <= 14 ? sifra : sifra[..14];
        }
        // The single payment covers the sum of item values rounded to 2 decimals. Item prices,
        // quantities and totals are rounded to 2, 3 and 2 decimals.
        var payload = new
        {
            invoiceRequest = new
            {
                invoiceType = "Normal",
                transactionType = "Sale",
                payment = new[] { new { amount = Math.Round(d.Stavke.Sum(x => x.Vrijednost), 2), paymentType = EsirPlacanje(nacin) } },
                items = d.Stavke.Select(s => new { name = s.NazivRobe, gtin = Gtin(s), labels = new[] { Labela(s.PdvProc) }, unitPrice = Math.Round(s.Cijena, 2), quantity = Math.Round(s.Kolicina, 3), totalAmount = Math.Round(s.Vrijednost, 2) }).ToArray(),
                cashier = "FinansWpf"
            }
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, OfsBase(p) + "/api/invoices");
        req.Headers.Add("Authorization", "Bearer " + p.OfsApiKljuc.Trim());
        req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        // Serialization and label resolution have already finished, so configuration errors are
        // classified as ODBIJEN.
        beforeSend();
        using var resp = await Http.SendAsync(req);
        var txt = await resp.Content.ReadAsStringAsync();
        // The response body is included in the exception text so the ESIR error is visible to the
        // user.
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException($"OFS ESIR odgovorio {(int)resp.StatusCode}: {txt}");
        if (string.IsNullOrWhiteSpace(txt)) throw new InvalidOperationException("OFS je prihvatio zahtjev, ali nije vratio tijelo sa invoiceNumber. Provjeri račun na uređaju prije ponavljanja.");
        using var doc = JsonDocument.Parse(txt);
        // invoiceNumber is read from the root JSON object.
        return doc.RootElement.TryGetProperty("invoiceNumber", out var b) ? b.GetString() ?? "" : "";
    }

    /// <summary>
    /// Builds CONFIG/FPrint command text (a 48 header, 107 and 52 lines per item, then 53 and 56)
    /// and sends it through the folder or the COM port. The result is the last all-digit token of
    /// at least 3 characters in the reply.
    /// </summary>
    private static async Task<string> ConfigAsync(FiskalnaPostavka p, RobniDokument d, string nacin)
    {
        string Grupa(double pdv)
        {
            if (!p.PdvObveznik) return string.IsNullOrWhiteSpace(p.ConfigGrupaNijeObveznik) ? "1" : p.ConfigGrupaNijeObveznik;
            return pdv >= 1.0
                ? (string.IsNullOrWhiteSpace(p.ConfigGrupaPuna) ? "1" : p.ConfigGrupaPuna)
                : (string.IsNullOrWhiteSpace(p.ConfigGrupaOslobodjeno) ? "1" : p.ConfigGrupaOslobodjeno);
        }
        // Joins a code and arguments with ';' and ends with ';' when there are arguments.
        // Komanda(52, "15", "2") gives "52,1,______,_,__;15;2;" and Komanda(56) gives
        // "56,1,______,_,__;".
        static string Komanda(int kod, params string[] a)
            => $"{kod},1,______,_,__;{string.Join(";", a)}{(a.Length > 0 ? ";" : "")}";
        // A blank FirmaJib is replaced by a fixed thirteen-character fallback.
        var lines = new List<string> { Komanda(48, string.IsNullOrWhiteSpace(p.FirmaJib) ? "0000000000000" : p.FirmaJib, "1", "0000", "1") };
        foreach (var s in d.Stavke)
        {
            lines.Add(Komanda(107, "2", Grupa(s.PdvProc), s.SifRob.ToString(), s.Cijena.ToString("0.00", Inv), Skrati(s.NazivRobe, 20)));
            lines.Add(Komanda(52, s.SifRob.ToString(), s.Kolicina.ToString("0.###", Inv)));
        }
        // The total is the sum of item values rounded to 2 decimals, formatted invariantly, for
        // example 12.3456 gives "12.35".
        lines.Add(Komanda(53, Math.Round(d.Stavke.Sum(x => x.Vrijednost), 2).ToString("0.00", Inv)));
        lines.Add(Komanda(56));
        var tekst = string.Join("\r\n", lines);
        var na = string.Equals(p.ConfigNacin, "FOLDER", StringComparison.OrdinalIgnoreCase)
            ? await ConfigFolderAsync(p.ConfigFolder, tekst)
            : await ConfigComAsync(p.ConfigComPort, tekst);
        if (string.IsNullOrWhiteSpace(na)) throw new InvalidOperationException("CONFIG/FPrint nije vratio odgovor.");
        // Splits on commas, semicolons and line breaks and keeps the last token made only of
        // digits with length 3 or more. For the reply "OK,0012,45;1234" that is "1234".
        var broj = na.Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .LastOrDefault(x => x.Trim().All(char.IsDigit) && x.Trim().Length >= 3)?.Trim();
        return broj ?? throw new InvalidOperationException("CONFIG odgovor nema potvrđen broj fiskalnog računa. Provjerite uređaj prije ponavljanja.");
    }

    /// <summary>
    /// Sends a TRING reclaimed invoice (requestType 2) that references the original number, with
    /// the same init, check and reply parsing as TringAsync.
    /// </summary>
    private async Task<string> TringRefundAsync(FiskalnaPostavka p, RobniDokument d, string originalniBroj, Action beforeSend)
    {
        static void ProvjeriOdgovor(XElement x, string opis)
        {
            if ((x.Element("VrstaOdgovora")?.Value ?? "") == "OK") return;
            TringHttp.EnsureOk(x, opis);
        }
        var url = (p.TringUrl ?? "").TrimEnd('/');
        if (string.IsNullOrWhiteSpace(url)) throw new InvalidOperationException("TRING HTTP adresa nije podešena.");
        // The reference's trailing digits are used, falling back to the document's legacy number.
        // TRING needs a positive int, so "X-0" with no legacy number throws.
        var original = IzvuciLegacyBroj(originalniBroj);
        if (original <= 0 && d.FiskRacun > 0) original = d.FiskRacun;
        if (original <= 0) throw new InvalidOperationException("TRING reklamirani račun zahtijeva numerički broj originalnog fiskalnog računa.");
        async Task<XElement> SendAsync(string komanda, XElement xml)
        {
            var txt = await TringPostAsync(url, komanda, xml);
            if (string.IsNullOrWhiteSpace(txt)) throw new InvalidOperationException("TRING nije vratio odgovor na reklamirani račun.");
            return XDocument.Parse(txt).Root ?? throw new InvalidOperationException("Neispravan TRING XML odgovor.");
        }
        XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance", xsd = "http://www.w3.org/2001/XMLSchema";
        var init = new XElement("Operator", new XAttribute(XNamespace.Xmlns + "xsi", xsi), new XAttribute(XNamespace.Xmlns + "xsd", xsd),
            new XElement("BrojOperatora", string.IsNullOrWhiteSpace(p.TringOperator) ? "0" : p.TringOperator),
            new XElement("Lozinka", p.TringLozinka ?? "0"));
        ProvjeriOdgovor(await SendAsync("inicijalizacija", init), "TRING inicijalizacija");
        var buyer = await new FinansRepository(_cs).DajKomitentaDetaljnoAsync(d.TipKom, d.KomitId);
        // An empty payment method is passed because refund requests carry no payment lines.
        var req = BuildTringRequest(p, d, "", 2, original, buyer);
        beforeSend();
        var resp = await SendAsync("stampatireklamiraniracun", req);
        ProvjeriOdgovor(resp, $"TRING reklamirani račun za {original}");
        return resp.Element("Odgovori")?.Elements("Odgovor").FirstOrDefault(o => o.Element("Naziv")?.Value == "BrojFiskalnogRacuna")?.Element("Vrijednost")?.Value ?? "";
    }

    /// <summary>
    /// Posts an OFS Refund that references the original invoice. The original's success time is
    /// included as referentDocumentDT only when it is known.
    /// </summary>
    private static async Task<string> EsetRsRefundAsync(FiskalnaPostavka p, RobniDokument d, string nacin, string originalniBroj, DateTime? originalniDatum, Action beforeSend)
    {
        if (string.IsNullOrWhiteSpace(p.OfsApiKljuc)) throw new InvalidOperationException("ESET RS / OFS API ključ nije podešen.");
        if (string.IsNullOrWhiteSpace(originalniBroj)) throw new InvalidOperationException("ESET RS Refund zahtijeva referentni broj originalnog fiskalnog računa.");
        string Labela(double rate)
        {
            if (!p.PdvObveznik && !string.IsNullOrWhiteSpace(p.OfsLabelaNijeObveznik)) return p.OfsLabelaNijeObveznik;
            if (rate >= 1.0)
            {
                if (string.IsNullOrWhiteSpace(p.OfsLabelaPuna)) throw new InvalidOperationException("OFS labela za opću stopu nije podešena.");
                return p.OfsLabelaPuna;
            }
            if (string.IsNullOrWhiteSpace(p.OfsLabelaOslobodjeno)) throw new InvalidOperationException("OFS labela za oslobođeno nije podešena.");
            return p.OfsLabelaOslobodjeno;
        }
        static string Gtin(RobnaStavka s)
        {
            var ean = (s.BarKod ?? "").Trim();
            if (ean.Length is >= 8 and <= 14 && ean.All(char.IsDigit)) return ean;
            var sifra = s.SifRob.ToString().PadLeft(8, '0');
            return sifra.Length <= 14 ? sifra : sifra[..14];
        }
        // All amounts are absolute values, so negative storno items still produce a positive
        // total. Values -10 and 5 give 15.
        var total = Math.Round(d.Stavke.Sum(x => Math.Abs(x.Vrijednost)), 2);
        object payload;
        // The two payloads differ only in the referentDocumentDT property, which is written in the
        // round-trip "o" format.
        if (originalniDatum.HasValue)
            payload = new
            {
                invoiceRequest = new
                {
                    invoiceType = "Normal",
                    transactionType = "Refund",
                    payment = new[] { new { amount = total, paymentType = EsirPlacanje(nacin) } },
                    invoiceNumber = d.BrDok + "/talriNix",
                    referentDocumentNumber = originalniBroj,
                    referentDocumentDT = originalniDatum.Value.ToString("o", Inv),
                    items = d.Stavke.Select(s => new { name = s.NazivRobe, gtin = Gtin(s), labels = new[] { Labela(s.PdvProc) }, unitPrice = Math.Round(Math.Abs(s.Cijena), 2), quantity = Math.Round(Math.Abs(s.Kolicina), 3), totalAmount = Math.Round(Math.Abs(s.Vrijednost), 2) }).ToArray(),
                    cashier = "FinansWpf"
                }
            };
        else
            payload = new
            {
                invoiceRequest = new
                {
                    invoiceType = "Normal",
                    transactionType = "Refund",
                    payment = new[] { new { amount = total, paymentType = EsirPlacanje(nacin) } },
                    invoiceNumber = d.BrDok + "/talriNix",
                    referentDocumentNumber = originalniBroj,
                    items = d.Stavke.Select(s => new { name = s.NazivRobe, gtin = Gtin(s), labels = new[] { Labela(s.PdvProc) }, unitPrice = Math.Round(Math.Abs(s.Cijena), 2), quantity = Math.Round(Math.Abs(s.Kolicina), 3), totalAmount = Math.Round(Math.Abs(s.Vrijednost), 2) }).ToArray(),
                    cashier = "FinansWpf"
                }
            };
        using var req = new HttpRequestMessage(HttpMethod.Post, OfsBase(p) + "/api/invoices");
        req.Headers.Add("Authorization", "Bearer " + p.OfsApiKljuc.Trim());
        req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        // The flag is set after all labels are resolved and the payload is serialized.
        beforeSend();
        using var resp = await Http.SendAsync(req);
        var txt = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException($"OFS ESIR REFUND odgovorio {(int)resp.StatusCode}: {txt}");
        if (string.IsNullOrWhiteSpace(txt)) throw new InvalidOperationException("OFS je prihvatio REFUND, ali nije vratio tijelo sa invoiceNumber. Provjeri račun na uređaju prije ponavljanja.");
        using var doc = JsonDocument.Parse(txt);
        return doc.RootElement.TryGetProperty("invoiceNumber", out var b) ? b.GetString() ?? "" : "";
    }

    /// <summary>
    /// Sends a CONFIG reclaimed receipt: the 48 header gets the original number as an extra
    /// argument, items use absolute values, and the totals line is "53" with "0", "0".
    /// </summary>
    private static async Task<string> ConfigRefundAsync(FiskalnaPostavka p, RobniDokument d, string originalniBroj, Action beforeSend)
    {
        string Grupa(double pdv)
        {
            if (!p.PdvObveznik) return string.IsNullOrWhiteSpace(p.ConfigGrupaNijeObveznik) ? "1" : p.ConfigGrupaNijeObveznik;
            return pdv >= 1.0
                ? (string.IsNullOrWhiteSpace(p.ConfigGrupaPuna) ? "1" : p.ConfigGrupaPuna)
                : (string.IsNullOrWhiteSpace(p.ConfigGrupaOslobodjeno) ? "1" : p.ConfigGrupaOslobodjeno);
        }
        static string Komanda(int kod, params string[] a)
            => $"{kod},1,______,_,__;{string.Join(";", a)}{(a.Length > 0 ? ";" : "")}";
        // The original number is resolved the same way as in TringRefundAsync and must be
        // positive.
        var original = IzvuciLegacyBroj(originalniBroj);
        if (original <= 0 && d.FiskRacun > 0) original = d.FiskRacun;
        if (original <= 0) throw new InvalidOperationException("CONFIG reklamirani račun zahtijeva numerički broj originalnog fiskalnog računa.");
        // The original number is appended as the header's last argument, formatted invariantly.
        var lines = new List<string> { Komanda(48, string.IsNullOrWhiteSpace(p.FirmaJib) ? "0000000000000" : p.FirmaJib, "1", "0000", "1", original.ToString(Inv)) };
        foreach (var s in d.Stavke)
        {
            lines.Add(Komanda(107, "2", Grupa(s.PdvProc), s.SifRob.ToString(), Math.Abs(s.Cijena).ToString("0.00", Inv), Skrati(s.NazivRobe, 20)));
            lines.Add(Komanda(52, s.SifRob.ToString(), Math.Abs(s.Kolicina).ToString("0.###", Inv)));
        }
        // Refunds send fixed zeros on the 53 line instead of a computed total.
        lines.Add(Komanda(53, "0", "0"));
        lines.Add(Komanda(56));
        var tekst = string.Join("\r\n", lines);
        // Unlike ConfigAsync, this method calls beforeSend itself after the text is built.
        beforeSend();
        var na = string.Equals(p.ConfigNacin, "FOLDER", StringComparison.OrdinalIgnoreCase)
            ? await ConfigFolderAsync(p.ConfigFolder, tekst)
            : await ConfigComAsync(p.ConfigComPort, tekst);
        if (string.IsNullOrWhiteSpace(na)) throw new InvalidOperationException("CONFIG/FPrint nije vratio odgovor na reklamirani račun.");
        // Any all-digit token of length 1 or more is accepted here, where the sale path requires
        // 3.
        var broj = na.Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .LastOrDefault(x => x.Trim().All(char.IsDigit) && x.Trim().Length >= 1)?.Trim();
        return broj ?? throw new InvalidOperationException("CONFIG odgovor nema potvrđen broj reklamiranog računa. Provjerite uređaj prije ponavljanja.");
    }

    /// <summary>
    /// Exchanges files with FPrint: a request file written as ASCII, then a poll for a matching
    /// response file named with the same millisecond timestamp. It waits up to 150 × 100 ms, about
    /// 15 seconds, before giving up.
    /// </summary>
    private static async Task<string> ConfigFolderAsync(string folder, string tekst)
    {
        if (string.IsNullOrWhiteSpace(folder)) throw new InvalidOperationException("CONFIG folder nije podešen.");
        Directory.CreateDirectory(folder);
        // Millisecond precision keeps request/response pairs from separate calls apart unless two
        // start in the same millisecond.
        var ts = DateTime.Now.ToString("yyyyMMdd_HHmmssfff");
        var req = Path.Combine(folder, "zahtjev_48_" + ts + ".txt");
        var resp = Path.Combine(folder, "odgovor_48_" + ts + ".txt");
        await File.WriteAllTextAsync(req, tekst, Encoding.ASCII);
        // The loop stops as soon as the response file appears. A file that appears but is still
        // being written may be read partially.
        for (var i = 0; i < 150 && !File.Exists(resp); i++) await Task.Delay(100);
        if (!File.Exists(resp)) throw new InvalidOperationException("Nema odgovora od FPrint WIN u folderu '" + folder + "'. Provjeri šemu zahtjev/odgovor fajlova.");
        var odgovor = await File.ReadAllTextAsync(resp, Encoding.ASCII);
        // Cleanup errors are ignored, so a locked file does not turn a received answer into a
        // failure.
        try { File.Delete(req); File.Delete(resp); } catch { }
        return odgovor.Trim();
    }

    /// <summary>
    /// Writes each command line to the serial port and returns the first reply line.
    /// </summary>
    private static async Task<string> ConfigComAsync(string port, string tekst)
    {
        if (string.IsNullOrWhiteSpace(port)) throw new InvalidOperationException("CONFIG COM port nije podešen.");
        // SerialPort I/O blocks, so the exchange runs on a thread-pool task.
        return await Task.Run(() =>
        {
            // Fixed at 9600 baud, 8 data bits, no parity, one stop bit, CRLF line endings, and
            // 15-second read and write timeouts.
            using var com = new SerialPort(port, 9600, Parity.None, 8, StopBits.One) { NewLine = "\r\n", ReadTimeout = 15000, WriteTimeout = 15000 };
            com.Open();
            // WriteLine adds the port's NewLine after every command, so the CRLF-joined text is
            // split and resent line by line.
            foreach (var x in tekst.Split(["\r\n"], StringSplitOptions.None)) com.WriteLine(x);
            try { return com.ReadLine(); }
            catch (TimeoutException) { throw new InvalidOperationException("Fiskalni printer (" + port + ") nije odgovorio."); }
        });
    }

    /// <summary>
    /// Sends HTTP/1.1 by hand over TCP and returns the raw response body text. The HTTP status line
    /// is not checked, so errors surface only through the XML checks in the callers.
    /// </summary>
    private static async Task<string> TringPostAsync(string url, string komanda, XElement xml)
    {
        var uri = new Uri(url.TrimEnd('/') + "/" + komanda);
        var body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + xml.ToString(SaveOptions.DisableFormatting));
        // Content-Length counts UTF-8 bytes of the body, not characters, so item names with
        // non-ASCII letters are sized correctly.
        var header = Encoding.ASCII.GetBytes($"POST {uri.PathAndQuery} HTTP/1.1\r\nHost: {uri.Authority}\r\nContent-Type: text/xml\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        var packet = new byte[header.Length + body.Length];
        Buffer.BlockCopy(header, 0, packet, 0, header.Length); Buffer.BlockCopy(body, 0, packet, header.Length, body.Length);
        // One 60-second token covers connect, write and the whole read.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        using var tcp = new TcpClient { NoDelay = true };
        await tcp.ConnectAsync(uri.Host, uri.Port, cts.Token);
        await using var s = tcp.GetStream();
        await s.WriteAsync(packet, cts.Token);
        await s.FlushAsync(cts.Token);
        using var ms = new MemoryStream();
        // Connection: close makes the server end the stream, so reading to the end collects the
        // full response.
        await s.CopyToAsync(ms, cts.Token);
        var txt = Encoding.UTF8.GetString(ms.ToArray());
        // The body starts after the first blank line. If none is found, the whole text is
        // returned.
        var idx = txt.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        return idx >= 0 ? txt[(idx + 4)..] : txt;
    }

    private static string TringGreska(XElement x)
    {
        var poruke = x.Element("Odgovori")?.Elements("Odgovor")
            .Select(o =>
            {
                var naziv = o.Element("Naziv")?.Value?.Trim() ?? "";
                var vrijednost = o.Element("Vrijednost")?.Value?.Trim() ?? "";
                return !string.IsNullOrEmpty(vrijednost) ? (!string.IsNullOrEmpty(naziv) ? naziv + ": " + vrijednost : vrijednost) : naziv;
            }).Where(z => !string.IsNullOrWhiteSpace(z)) ?? [];
        var poruka = string.Join(", ", poruke);
        var tip = x.Element("VrstaOdgovora")?.Value?.Trim();
        if (!string.IsNullOrWhiteSpace(poruka)) return poruka;
        return "fiskalni uređaj javio grešku" + (string.IsNullOrEmpty(tip) ? "" : " (" + tip + ")");
    }

    /// <summary>
    /// Null or empty gives "". Otherwise it returns at most n leading characters, so
    /// Skrati("ABCDE", 3) is "ABC" and Skrati("AB", 3) is "AB".
    /// </summary>
    private static string Skrati(string? s, int n) => string.IsNullOrEmpty(s) ? "" : s[..Math.Min(s.Length, n)];
}
