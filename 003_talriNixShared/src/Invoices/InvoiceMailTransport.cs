/*
 * Defines a swappable step that sends a prepared MIME message using invoice options and a
 * password, with cancellation.
 */
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace talriNix.Shared.Invoices;

public delegate Task InvoiceMailTransport(InvoiceOptions options,string password,MimeMessage message,CancellationToken cancellationToken);
