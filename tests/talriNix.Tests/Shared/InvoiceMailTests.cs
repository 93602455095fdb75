/*
 * Sends a queued PDF invoice to a local SMTP server over STARTTLS and checks what arrives. The
 * test makes a self-signed loopback certificate, trusts it in the current user's root store for
 * the run, starts an SMTP server on a free port that keeps messages in an in-memory inbox, and
 * saves mail options pointing at that server. Two customers are created, one with an address and
 * one without. The first invoice is queued as PENDING and sent as SENT; the second is skipped at
 * queueing. The finally block stops the server and removes the trusted certificate again.
 */
using System.Buffers;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Data.SqlClient;
using MimeKit;
using SmtpServer;
using SmtpServer.ComponentModel;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using talriNix.Shared.Invoices;
using talriNix.Tests.Common;
using Xunit;

namespace talriNix.Tests.Shared;

[Collection(DatabaseCollection.Name)]
public class InvoiceMailTests(DatabaseFixture db)
{
    /// <summary>
    /// Keeps every message the server accepts, parsed as MIME, so the test can inspect recipients,
    /// subject and attachments.
    /// </summary>
    sealed class Inbox : MessageStore
    {
        public readonly List<MimeMessage> Messages = new();
        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            // The lock guards the list in case the server saves from more than one session at
            // once.
            lock (Messages) Messages.Add(MimeMessage.Load(new MemoryStream(buffer.ToArray())));
            return Task.FromResult(SmtpResponse.Ok);
        }
    }

    /// <summary>
    /// Adds a customer with the next free SIFRA among TIP 'K' partners and returns it; an empty
    /// mail string saves no contact, which gives the customer the refused case needs.
    /// </summary>
    async Task<int> CustomerAsync(string mail)
    {
        await using var cn = new SqlConnection(db.BusinessConnectionString);
        await cn.OpenAsync();
        await CustomerContact.EnsureAsync(cn);
        // The id is read and inserted in one transaction, so the MAX+1 read and the insert are
        // committed together.
        await using var tx = cn.BeginTransaction();
        var id = Convert.ToInt32(await new SqlCommand("SELECT ISNULL(MAX(SIFRA),0)+1 FROM dbo.Komitenti WHERE TIP='K'", cn, tx).ExecuteScalarAsync());
        var insert = new SqlCommand("INSERT dbo.Komitenti(TIP,SIFRA,NAZ1) VALUES('K',@id,N'Kupac e-mail testa')", cn, tx);
        insert.Parameters.AddWithValue("@id", id);
        await insert.ExecuteNonQueryAsync();
        if (mail != "") await CustomerContact.SaveAsync(cn, tx, "K", id, mail);
        await tx.CommitAsync();
        return id;
    }

    static X509Certificate2 LocalCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // Exported to PFX and reloaded so the returned certificate carries its private key for the
        // server.
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }

    [Fact]
    public async Task A_queued_PDF_invoice_is_sent_over_SMTP_and_a_customer_without_an_address_is_refused()
    {
        using var certificate = LocalCertificate();
        // The SMTP server on this machine is trusted the way a company's own mail server would be.
        using var trust = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        trust.Open(OpenFlags.ReadWrite);
        using var trusted = X509CertificateLoader.LoadCertificate(certificate.RawData);
        // This trust is removed again in the finally block, so the certificate stays in the store
        // only while the test runs.
        trust.Add(trusted);
        var inbox = new Inbox();
        // Binding to port 0 lets the system pick a free port; the listener is stopped at once so
        // the SMTP server can take it.
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(inbox);
        var server = new SmtpServer.SmtpServer(new SmtpServerOptionsBuilder().ServerName("127.0.0.1")
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, port)).Certificate(certificate)).Build(), services);
        using var stop = new CancellationTokenSource();
        // The server runs in the background until stop is cancelled in the finally block.
        var running = server.StartAsync(stop.Token);
        try
        {
            int customer = await CustomerAsync("kupac@firma.test"), noMail = await CustomerAsync("");
            await using (var cn = new SqlConnection(db.BusinessConnectionString))
            {
                await cn.OpenAsync();
                await InvoiceDb.SaveOptionsAsync(cn, new InvoiceOptions
                {
                    EmailEnabled = true, Host = "127.0.0.1", Port = port, Security = "STARTTLS", RequireAuthentication = false,
                    SenderName = "Test firma", SenderEmail = "racuni@firma.test", Subject = "Račun {RacunBroj} {Kupac}", Body = "U prilogu je račun {broj} firme {firma}."
                });
            }
            var pdf = new MemoryStream();
            using (var document = new PdfSharp.Pdf.PdfDocument()) { document.AddPage(); document.Save(pdf); }
            Func<System.Data.Common.DbConnection> connection = () => new SqlConnection(db.BusinessConnectionString);
            // Each invoice key ends in a new GUID, so queued rows from earlier runs never match
            // this one.
            InvoiceIdentity Invoice(int id) => new($"ROB/M/1/101/{id}/{Guid.NewGuid():N}", "101-" + id, "Test firma", "K", id, "123");

            // The PDF is supplied by a delegate returning the bytes of a blank one-page document.
            var queued = await InvoiceMail.QueueAsync(connection, Invoice(customer), false, () => Task.FromResult(pdf.ToArray()));
            Assert.Equal("PENDING", queued.State);
            var sent = await InvoiceMail.SendRequestedAsync(connection, queued);
            Assert.Equal("SENT", sent.State);
            var message = Assert.Single(inbox.Messages);
            Assert.Equal("kupac@firma.test", message.To.Mailboxes.Single().Address);
            // The subject template's {RacunBroj} and {Kupac} are filled with the invoice number
            // "101-id" and the customer's name.
            Assert.Equal("Račun 101-" + customer + " Kupac e-mail testa", message.Subject);
            var attachment = Assert.IsType<MimePart>(Assert.Single(message.Attachments));
            Assert.Equal("Racun_101-" + customer + ".pdf", attachment.FileName);
            var received = new MemoryStream();
            attachment.Content.DecodeTo(received);
            // The decoded attachment must equal the queued PDF byte for byte.
            Assert.Equal(pdf.ToArray(), received.ToArray());

            var refused = await InvoiceMail.QueueAsync(connection, Invoice(noMail), false, () => Task.FromResult(pdf.ToArray()));
            // A customer with no address is skipped at queueing, and no queue row id is returned.
            Assert.Equal(("SKIPPED", null), (refused.State, refused.Id));
        }
        finally
        {
            stop.Cancel();
            // Awaiting the stopped server surfaces any error it hit; only cancellation is expected
            // and swallowed.
            try { await running; } catch (OperationCanceledException) { }
            trust.Remove(trusted);
        }
    }
}
