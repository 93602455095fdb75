/*
 * Names five payment kinds: cash, card, check, wire transfer and voucher.
 */
using System.Text.Json;

namespace talriNix.Shared.Fiscal;

public enum FiscalPaymentKind{Cash,Card,Check,WireTransfer,Voucher}
