/*
 * Two immutable records with value equality: an invoice's identifying fields, and a delivery
 * outcome whose Id defaults to null.
 */
using System;
namespace talriNix.Shared.Invoices;
public sealed record InvoiceIdentity(string SourceKey, string Number, string Company, string CustomerType, int CustomerId, string FiscalNumber);
public sealed record DeliveryResult(string State, string Message, Guid? Id = null);
