/*
 * Queues invoice PDFs for e-mail in a database table and sends them one row at a time over SMTP
 * with MailKit. QueueAsync checks settings, the customer address and any existing row with the
 * same delivery key, then renders the PDF, expands the subject and body templates and inserts a
 * PENDING row. ProcessOneAsync claims one PENDING row by switching it to SENDING, builds a MIME
 * message with the PDF attached, sends it and records SENT, SKIPPED, ERROR or UNKNOWN.
 * SendRequestedAsync resets a failed or skipped row and processes just that row. Each public
 * method opens its own connection from the supplied factory and reloads the options.
 */
using System; using System.Data; using System.Text; using System.Linq; using System.Threading; using System.Threading.Tasks; using System.Data.Common; using MailKit.Net.Smtp; using MimeKit; using MailKit.Security; using MimeKit.Utils;
namespace talriNix.Shared.Invoices;
/// <summary>
/// The PDF is stored with each queued row.  One database row is a single queue unit, so an interrupted worker can safely continue without losing its neighbours.
/// </summary>
public static class InvoiceMail
{
    /// <summary>
    /// Security must match "STARTTLS" or "SSL" exactly, including case. When authentication is
    /// required, the password is checked only for being non-empty, so a password of spaces passes.
    /// </summary>
    public static bool Configured(InvoiceOptions o, string password)
    {
        return o.EmailEnabled && !string.IsNullOrWhiteSpace(o.Host) && o.Port is > 0 and <= 65535 &&
            o.Security is "STARTTLS" or "SSL" && ValidAddress(o.SenderEmail) &&
            (!o.RequireAuthentication || (!string.IsNullOrWhiteSpace(o.UserName) && !string.IsNullOrEmpty(password)));
    }
    /// <summary>
    /// An address counts as valid when CustomerContact.Validate returns a non-empty result; an
    /// InvalidOperationException from it counts as invalid.
    /// </summary>
    private static bool ValidAddress(string? s) { try { return CustomerContact.Validate(s) != ""; } catch (InvalidOperationException) { return false; } }
    public static string Expand(string text, InvoiceIdentity invoice, string customer)
    {
        // The replacements run in sequence, so a token that appears inside an earlier replacement
        // value is replaced too. For example, a company name containing "{Kupac}" ends up holding
        // the customer name. The invoice number fills two different tokens.
        return text.Replace("{broj}", invoice.Number).Replace("{firma}", invoice.Company).Replace("{RacunBroj}", invoice.Number).Replace("{Kupac}", customer);
    }
    /// <summary>Returns null when sending is configured; otherwise background callers get an explicit readable "off" state.</summary>
    public static async Task<DeliveryResult> CheckConfiguredAsync(Func<DbConnection> connection, bool automatic)
    {
        await using DbConnection cn = connection();
        await cn.OpenAsync();
        InvoiceOptions o = await InvoiceDb.LoadOptionsAsync(cn);
        // The enabled check comes before the SMTP settings check, so its message wins. Automatic
        // callers also need AutoAfterFiscal.
        if (!o.EmailEnabled || automatic && !o.AutoAfterFiscal) return new DeliveryResult("SKIPPED", "E-mail slanje nije uključeno.", null);
        return Configured(o, SmtpSecret.Read(SmtpSecret.Key(cn, o))) ? null! : new DeliveryResult("SKIPPED", "SMTP nije potpuno podešen; račun nije poslan.", null);
    }
    /// <summary>
    /// New deliveries enter a durable database queue.  The invoice's SourceKey is the idempotent DeliveryKey unless a resend is forced.
    /// </summary>
    public static async Task<DeliveryResult> QueueAsync(Func<DbConnection> connection, InvoiceIdentity invoice, bool automatic, Func<Task<byte[]>> createPdf, bool forceResend = false)
    {
        await using DbConnection cn = connection();
        await cn.OpenAsync();
        InvoiceOptions o = await InvoiceDb.LoadOptionsAsync(cn);
        string password = SmtpSecret.Read(SmtpSecret.Key(cn, o));
        // Manual calls ignore AutoAfterFiscal; automatic ones need it as well as complete SMTP
        // settings.
        if (!Configured(o, password) || (automatic && !o.AutoAfterFiscal)) return new DeliveryResult("SKIPPED", "Slanje nije uključeno ili SMTP nije potpuno podešen.", null);
        if (invoice.CustomerId <= 0) return new DeliveryResult("SKIPPED", "Račun fizičkog lica nema pojedinačnog primaoca.", null);
        // Only the automatic path waits for a valid fiscal number, so a manual send may come
        // before fiscalisation.
        if (automatic && !Fiscal.FiscalCorrection.ValidNumber(invoice.FiscalNumber)) return new DeliveryResult("SKIPPED", "Automatsko slanje čeka potvrđenu fiskalizaciju.", null);
        string to = await CustomerContact.ReadAsync(cn, invoice.CustomerType, invoice.CustomerId);
        if (!ValidAddress(to)) return new DeliveryResult("SKIPPED", "Kupac nema ispravnu adresu u Komitenti.MAIL.", null);
        await InvoiceDb.EnsureAsync(cn);
        if (!forceResend)
        {
            // A non-forced call returns the existing row's state instead of adding a row. This
            // probe runs before the PDF is rendered, so duplicates cost no PDF. The insert below
            // repeats the check under lock because two callers can both pass here.
            await using (DbCommand probe = InvoiceDb.Cmd(cn, null,
                "SELECT ID,State FROM dbo.talriNix_InvoiceMail WHERE DeliveryKey=@k", ("@k", invoice.SourceKey)))
            await using (DbDataReader pr = await probe.ExecuteReaderAsync())
                if (await pr.ReadAsync())
                    return new DeliveryResult(pr.GetString(1), "Slanje ovog računa već je evidentirano.", pr.GetGuid(0));
        }
        // The PDF is built only after all the cheaper checks pass. An empty PDF throws instead of
        // returning a result.
        byte[] pdf = await createPdf.Invoke();
        if (pdf.Length == 0) throw new InvalidOperationException("PDF prilog je prazan.");
        Guid id = Guid.NewGuid();
        // A forced resend gets its own key: the source key, ":R:" and the new id as 32 hex digits
        // without hyphens. It never matches the original row, and each resend is unique.
        string key = forceResend ? invoice.SourceKey + ":R:" + id.ToString("N") : invoice.SourceKey;
        string customer;
        // A missing customer row gives an empty name in the templates.
        await using (DbCommand c = InvoiceDb.Cmd(cn, null, "SELECT NAZ1 FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@id", ("@t", invoice.CustomerType), ("@id", invoice.CustomerId)))
            customer = Convert.ToString(await c.ExecuteScalarAsync())?.Trim() ?? "";
        string subject = Expand(o.Subject, invoice, customer), body = Expand(o.Body, invoice, customer);
        // The limits apply after expansion. A violation throws before anything is stored.
        if (subject.Contains('\r') || subject.Contains('\n') || subject.Length > 255 || body.Length > 4000) throw new InvalidOperationException("Predmet smije imati do 255 znakova bez novog reda, a tekst poruke do 4000 znakova.");
        // Any character other than a letter, digit, '-' or '_' becomes '_'. For example, number
        // "7/A 1" gives "Racun_7_A_1.pdf". The 150-character cap is applied before the extension,
        // so names stay within 154 characters.
        string name = "Racun_" + string.Concat(invoice.Number.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_'));
        if (name.Length > 150) name = name.Substring(0, 150);
        name += ".pdf";
        // Serializable isolation together with UPDLOCK,HOLDLOCK makes the existence check and the
        // insert atomic per key. A concurrent caller with the same key waits and then finds the
        // row already there.
        await using DbTransaction tx = await cn.BeginTransactionAsync(IsolationLevel.Serializable);
        // The batch ends by selecting the row by key, so id becomes the existing row's id if
        // another caller inserted first. The Message-Id is fixed here, so every attempt on this
        // row reuses it.
        await using (DbCommand q = InvoiceDb.Cmd(cn, tx, "IF NOT EXISTS(SELECT 1 FROM dbo.talriNix_InvoiceMail WITH(UPDLOCK,HOLDLOCK) WHERE DeliveryKey=@dk)\nINSERT dbo.talriNix_InvoiceMail(ID,SourceKey,DeliveryKey,CustomerType,CustomerId,Recipient,Subject,Body,FileName,Pdf,MessageId,State)\nVALUES(@id,@sk,@dk,@ct,@ci,@to,@su,@body,@fn,@pdf,@mid,'PENDING');\nSELECT ID,State FROM dbo.talriNix_InvoiceMail WHERE DeliveryKey=@dk;",
            ("@id", id), ("@sk", invoice.SourceKey), ("@dk", key), ("@ct", invoice.CustomerType), ("@ci", invoice.CustomerId), ("@to", to), ("@su", subject), ("@body", body), ("@fn", name), ("@pdf", pdf), ("@mid", MimeUtils.GenerateMessageId())))
        await using (DbDataReader r = await q.ExecuteReaderAsync())
        { await r.ReadAsync(); id = r.GetGuid(0); }
        await tx.CommitAsync();
        return new DeliveryResult("PENDING", "PDF račun je u redu za e-mail slanje.", id);
    }
    /// <summary>Deliver at most one row.  The transactional UPDLOCK/READPAST batch atomically converts PENDING to SENDING, so another hosted service never sends the same row.</summary>
    public static async Task<DeliveryResult> ProcessOneAsync(Func<DbConnection> connection, InvoiceMailTransport? transport = null, CancellationToken cancellationToken = default, Guid? onlyId = null)
    {
        await using DbConnection cn = connection();
        await cn.OpenAsync(cancellationToken);
        InvoiceOptions o = await InvoiceDb.LoadOptionsAsync(cn);
        string password = SmtpSecret.Read(SmtpSecret.Key(cn, o));
        // Only configuration is checked here, not AutoAfterFiscal. Rows already queued are sent
        // even when automatic sending is later switched off.
        if (!Configured(o, password)) return new DeliveryResult("SKIPPED", "Nema podešenog slanja.", null);
        // The table is created only on the queueing path, so a worker can run before it exists.
        if (!await InvoiceDb.ExistsAsync(cn, "talriNix_InvoiceMail")) return new DeliveryResult("SKIPPED", "Tabela slanja još nije instalirana.", null);
        Guid id; string customerType, subject, body, fileName, messageId; int customerId; byte[] pdf;
        await using (DbTransaction tx = await cn.BeginTransactionAsync(IsolationLevel.ReadCommitted, cancellationToken))
        {
            // READPAST skips rows locked by other transactions, and UPDLOCK keeps the chosen row
            // until commit. The oldest QueuedAt, then ID, goes first, and a null onlyId allows any
            // pending row. The claim commits before sending, so the SMTP call holds no locks. A
            // row left SENDING is never picked up by this query again.
            await using (DbCommand q = InvoiceDb.Cmd(cn, tx, ";WITH Q AS(SELECT TOP(1) * FROM dbo.talriNix_InvoiceMail WITH(UPDLOCK,READPAST,READCOMMITTEDLOCK) WHERE State='PENDING' AND (@id IS NULL OR ID=@id) ORDER BY QueuedAt,ID)\nUPDATE Q SET State='SENDING',LastError='' OUTPUT inserted.ID,inserted.CustomerType,inserted.CustomerId,inserted.Subject,inserted.Body,inserted.FileName,inserted.Pdf,inserted.MessageId;", ("@id", onlyId)))
            {
                await using (DbDataReader r = await q.ExecuteReaderAsync(cancellationToken))
                {
                    // Returning here disposes the uncommitted transaction, which changed nothing.
                    // EMPTY also covers an onlyId row that is not PENDING or is locked by another
                    // worker.
                    if (!await r.ReadAsync(cancellationToken)) return new DeliveryResult("EMPTY", "Nema računa na čekanju.", null);
                    // The column indexes follow the order of the OUTPUT clause.
                    id = r.GetGuid(0); customerType = r.GetString(1); customerId = r.GetInt32(2); subject = r.GetString(3); body = r.GetString(4); fileName = r.GetString(5); pdf = (byte[])r.GetValue(6); messageId = r.GetString(7);
                }
                await tx.CommitAsync(cancellationToken);
            }
        }
        // Marks the point after which the server may already hold the message, which decides
        // between UNKNOWN and ERROR.
        bool mayHaveReachedServer = false;
        try
        {
            // The address is read again at send time rather than taken from the queued Recipient.
            // On success, it overwrites Recipient.
            string to = await CustomerContact.ReadAsync(cn, customerType, customerId);
            if (!ValidAddress(to))
            {
                await StateAsync(cn, id, "SKIPPED", "Kupac više nema ispravnu MAIL adresu.");
                return new DeliveryResult("SKIPPED", "Kupac nema adresu za slanje.", id);
            }
            MimeMessage message = new() { MessageId = messageId, Subject = subject };
            message.From.Add(new MailboxAddress(o.SenderName, o.SenderEmail));
            message.To.Add(MailboxAddress.Parse(to));
            BodyBuilder b = new() { TextBody = body };
            b.Attachments.Add(fileName, pdf, new ContentType("application", "pdf"));
            message.Body = b.ToMessageBody();
            // With an injected transport the flag is set before the call, so any failure in it
            // counts as possibly delivered unless it is an SmtpCommandException.
            if (transport is not null) { mayHaveReachedServer = true; await transport(o, password, message, cancellationToken); }
            else
            {
                using SmtpClient client = new(); client.Timeout = 60000;
                // "SSL" means TLS from the start of the connection; "STARTTLS" upgrades after
                // connecting. The client timeout is 60000 ms.
                await client.ConnectAsync(o.Host, o.Port, o.Security == "SSL" ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls, cancellationToken);
                if (o.RequireAuthentication) await client.AuthenticateAsync(o.UserName, password, cancellationToken);
                // Connection and authentication failures happen before this flag, so they end as
                // ERROR.
                mayHaveReachedServer = true;
                await client.SendAsync(message, cancellationToken);
                // Disconnect errors are ignored because the message was already accepted.
                try { await client.DisconnectAsync(true, cancellationToken); } catch { }
            }
            // If this update fails, the catch block records UNKNOWN, because the flag is already
            // set.
            await using (DbCommand q = InvoiceDb.Cmd(cn, null, "UPDATE dbo.talriNix_InvoiceMail SET State='SENT',Recipient=@to,SentAt=SYSDATETIME(),LastError='' WHERE ID=@id", ("@id", id), ("@to", to))) await q.ExecuteNonQueryAsync();
            return new DeliveryResult("SENT", "E-mail račun je prihvaćen na SMTP serveru.", id);
        }
        catch (Exception ex)
        {
            // An SmtpCommandException is a server reply, so it means not accepted. Other
            // exceptions after the flag, such as timeouts or cancellation, leave delivery
            // uncertain.
            string final = mayHaveReachedServer && ex is not SmtpCommandException ? "UNKNOWN" : "ERROR";
            await StateAsync(cn, id, final, ex.Message);
            return new DeliveryResult(final, final == "UNKNOWN" ? "Potvrda e-mail slanja je neizvjesna. Provjerite server prije ponovnog slanja." : "E-mail nije poslan: " + ex.Message, id);
        }
    }
    private static async Task StateAsync(DbConnection cn, Guid id, string state, string error)
    {
        // The State<>'SENT' guard stops a late failure from downgrading a sent row. Error text is
        // cut to 1000 characters.
        await using DbCommand q = InvoiceDb.Cmd(cn, null, "UPDATE dbo.talriNix_InvoiceMail SET State=@s,LastError=@e WHERE ID=@id AND State<>'SENT'", ("@id", id), ("@s", state), ("@e", error.Length > 1000 ? error.Substring(0, 1000) : error)); await q.ExecuteNonQueryAsync();
    }
    /// <summary>An ERROR or SKIPPED row is reset to PENDING and retried; a row in any other state is left alone because the SMTP server may already have accepted it.  Only the selected row is processed; if another worker already holds it, its current state is returned.</summary>
    public static async Task<DeliveryResult> SendRequestedAsync(Func<DbConnection> connection, DeliveryResult queued)
    {
        // A result without an id has no row to act on, so it is returned unchanged.
        if (queued.Id is not Guid id) return queued;
        if (queued.State is "ERROR" or "SKIPPED")
        {
            await using DbConnection reset = connection();
            await reset.OpenAsync();
            // The database state is checked too, so a row another caller has already moved on is
            // not reset.
            await using DbCommand q = InvoiceDb.Cmd(reset, null, "UPDATE dbo.talriNix_InvoiceMail SET State='PENDING',LastError='' WHERE ID=@id AND State IN ('ERROR','SKIPPED')", ("@id", queued.Id));
            await q.ExecuteNonQueryAsync();
        }
        // Other states in the passed result are returned without touching the row.
        if (queued.State is not ("PENDING" or "ERROR" or "SKIPPED")) return queued;
        DeliveryResult r = await ProcessOneAsync(connection, onlyId: id);
        // EMPTY means the row was not claimable, either not pending or held by another worker, so
        // its current state is read instead.
        if (r.State != "EMPTY") return r;
        await using DbConnection cn = connection();
        await cn.OpenAsync();
        await using DbCommand check = InvoiceDb.Cmd(cn, null, "SELECT State FROM dbo.talriNix_InvoiceMail WHERE ID=@id", ("@id", queued.Id));
        string state = Convert.ToString(await check.ExecuteScalarAsync()) ?? "UNKNOWN";
        return new DeliveryResult(state, "Status slanja odabranog računa: " + state, queued.Id);
    }
}
