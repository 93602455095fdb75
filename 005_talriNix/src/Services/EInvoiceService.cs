/*
 * Builds, writes, reads and logs UBL 2.1 invoices for the firm selected in AppSession.
 * FromFinancialAsync and FromGpInvoiceAsync turn a ledger document or a sales invoice into an
 * EInvoiceDocument. In both, the supplier comes from the company settings and the customer from
 * the Komitenti table. ToUbl serializes that model to XML through the static party, tax-total and
 * line helpers, and ParseUbl reads an incoming Invoice XML back into the same model.
 * FindPartnerAsync matches a parsed party to a customer record, and RecordAsync logs an XML with
 * its document keys after EnsureSchemaAsync has created the log table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using talriNix.Data;
using talriNix.Models;
using FinansWpf.Models;

namespace talriNix.Services;

/// <summary>
/// eFaktura po UBL 2.1 + Peppol BIS Billing 3.0.
/// Bosanski elementi (JIB/PDV) pakuju se u PartyIdentification/PartyLegalEntity uz pravilno kodirane VAT i JIB identifikatore.
/// </summary>
public sealed class EInvoiceService
{
    /// <summary>
    /// Every generated invoice carries these two identifiers verbatim in cbc:CustomizationID and
    /// cbc:ProfileID.
    /// </summary>
    private const string CustomizationId =
        "urn:cen.eu:en16931:2017#compliant#urn:fdc:peppol.eu:2017:poacc:billing:3.0";
    private const string ProfileId =
        "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0";

    /// <summary>
    /// Inv qualifies only the root Invoice element, Cac the nested aggregate elements and Cbc the
    /// leaf value elements; ParseUbl looks elements up in these same namespaces, so elements in any
    /// other namespace read as missing.
    /// </summary>
    private static readonly XNamespace Inv =
        "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    private static readonly XNamespace Cac =
        "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private static readonly XNamespace Cbc =
        "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    /// <summary>
    /// Returns an unopened connection to the selected firm's database, which the caller must open
    /// and dispose. With no firm selected it throws, so every database method here fails before any
    /// SQL runs.
    /// </summary>
    private SqlConnection Open()
    {
        if (AppSession.Firma == null)
            throw new InvalidOperationException("Nije odabrana firma.");
        return DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza);
    }

    public async Task EnsureSchemaAsync()
    {
        await using var cn = Open();
        await cn.OpenAsync();
        // The existence check makes repeated calls harmless, which RecordAsync relies on by
        // calling this before every insert. The column defaults fill Format, Status and
        // DatumKreiranja whenever an insert leaves them out.
        await using var c = new SqlCommand("""
IF OBJECT_ID('dbo.talriNix_ERacunDokument','U') IS NULL
BEGIN
 CREATE TABLE dbo.talriNix_ERacunDokument(
   ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
   Smjer char(1) NOT NULL,
   Modul nvarchar(20) NOT NULL,
   TIPOBJ nvarchar(2) NULL,
   SIFOBJ int NULL,
   TIPDOK int NULL,
   BRDOK int NULL,
   BrojRacuna nvarchar(100) NULL,
   Datum date NULL,
   PartnerTip nvarchar(2) NULL,
   PartnerId int NULL,
   Format nvarchar(30) NOT NULL CONSTRAINT DF_talriNix_ERacun_Format DEFAULT('UBL2.1'),
   Status nvarchar(30) NOT NULL CONSTRAINT DF_talriNix_ERacun_Status DEFAULT('KREIRAN'),
   XmlSadrzaj nvarchar(max) NULL,
   DatumKreiranja datetime2 NOT NULL CONSTRAINT DF_talriNix_ERacun_Datum DEFAULT(sysdatetime())
 );
END;
""", cn);
        await c.ExecuteNonQueryAsync();
    }

    public async Task<EInvoicePartnerMatch?> FindPartnerAsync(EInvoiceParty p)
    {
        await using var cn = Open();
        await cn.OpenAsync();
        // Each criterion is switched off by NULLIF when its parameter is empty, so a party with no
        // VAT id, JIB or name matches nothing. Spaces are removed on both sides before numbers are
        // compared. The VAT id is also tried against NAZ3 and the JIB against PDVBROJ, because
        // LoadPartyAsync shows that either number can sit in either column. Names compare trimmed
        // and case-insensitively, and rows whose PDVBROJ equals the VAT id sort first, then the
        // lowest SIFRA.
        await using var c = new SqlCommand("""
SELECT TOP 1 TIP,SIFRA,ISNULL(NAZ1,'') FROM Komitenti
WHERE TIP='K' AND (
 (NULLIF(@pdv,'') IS NOT NULL AND (REPLACE(ISNULL(PDVBROJ,''),' ','')=REPLACE(@pdv,' ','') OR REPLACE(ISNULL(NAZ3,''),' ','')=REPLACE(@pdv,' ','')))
 OR (NULLIF(@jib,'') IS NOT NULL AND (REPLACE(ISNULL(NAZ2,''),' ','')=REPLACE(@jib,' ','') OR REPLACE(ISNULL(PDVBROJ,''),' ','')=REPLACE(@jib,' ','')))
 OR (NULLIF(@naz,'') IS NOT NULL AND UPPER(LTRIM(RTRIM(ISNULL(NAZ1,''))))=UPPER(LTRIM(RTRIM(@naz))))
) ORDER BY CASE WHEN REPLACE(ISNULL(PDVBROJ,''),' ','')=REPLACE(@pdv,' ','') THEN 0 ELSE 1 END,SIFRA
""", cn);
        // Null party fields become empty strings so the NULLIF guards in the query disable them.
        c.Parameters.AddWithValue("@pdv", p.VatId ?? "");
        c.Parameters.AddWithValue("@jib", p.Jib ?? "");
        c.Parameters.AddWithValue("@naz", p.Name ?? "");
        await using var r = await c.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        return new EInvoicePartnerMatch { Tip = r.GetString(0).Trim(), Sifra = r.GetInt32(1), Naziv = r.GetString(2).Trim() };
    }

    public async Task<EInvoiceDocument> FromFinancialAsync(
        FinancialDocumentHeader h, IReadOnlyList<FinancialDocumentLine> lines)
    {
        // Only ledger documents of type 104 are exported; any other type throws before the
        // database is touched.
        if (h.TypeId != 104)
            throw new InvalidOperationException("eRačun izvoz je trenutno omogućen za izlazni račun (TIPDOK 104).");

        var company = await LoadCompanyAsync();
        var customer = await LoadPartyAsync(h.PartnerType, h.PartnerId);
        // Without a reference, the number is "Number/" followed by the four-digit year of h.Date.
        // The issue date prefers DocumentDate and the due date ReferenceDate, with a default
        // DateTime meaning unset. An unset due date becomes Date plus PaymentTermDays, with
        // negative terms clamped to zero.
        var d = new EInvoiceDocument
        {
            InvoiceNumber = string.IsNullOrWhiteSpace(h.Reference) ? $"{h.Number}/{h.Date:yyyy}" : h.Reference,
            IssueDate = h.DocumentDate == default ? h.Date.Date : h.DocumentDate.Date,
            DueDate = h.ReferenceDate == default
                ? h.Date.Date.AddDays(Math.Max(0, h.PaymentTermDays))
                : h.ReferenceDate.Date,
            Note = h.Note ?? "",
            Supplier = company,
            Customer = customer
        };

        int n = 0;
        // Each ledger line becomes one invoice line with quantity 1, so its unit price and net
        // amount are the same base amount.
        foreach (var l in lines)
        {
            // Negative amounts are clamped to zero. Iznos is treated as the VAT-inclusive total
            // and BaseAmount as the net base, which is what the rate formula below assumes.
            decimal total = (decimal)Math.Max(0d, l.Iznos);
            decimal gross = (decimal)Math.Max(0d, l.BaseAmount);
            // The rate is recovered from the difference: total 117 on base 100 gives
            // (117-100)*100/100 = 17.00. Without the Pdv flag or with a zero base the rate is 0,
            // which later yields category Z.
            decimal rate = h.Pdv && gross > 0 ? Math.Round((total - gross) * 100m / gross, 2) : 0;
            // Rounding noise within half a point of 17 is snapped to exactly 17: total 116.99 on
            // base 100 gives 16.99, then 17. This keeps such lines in the same TaxSubtotal group.
            if (h.Pdv && rate > 0 && Math.Abs(rate - 17m) < .5m) rate = 17m;
            d.Lines.Add(new EInvoiceLine
            {
                LineNo = ++n,
                Name = string.IsNullOrWhiteSpace(l.Opis) ? $"Stavka {n}" : l.Opis,
                Quantity = 1,
                UnitCode = "C62",
                UnitNetPrice = gross,
                NetAmount = gross,
                VatRate = rate
            });
        }
        return d;
    }

    /// <summary>Puna eFaktura iz prodajne/usluge: jedna linija po stavci fakture.</summary>
    public async Task<EInvoiceDocument> FromGpInvoiceAsync(GpInvoice inv)
    {
        // Reversals are refused because ToUbl always writes type code 380. A note starting with
        // STORNO in any letter case, or any negative quantity, throws.
        if (inv.Napomena.StartsWith("STORNO", StringComparison.OrdinalIgnoreCase)
            || inv.Stavke.Any(x => x.Kolicina < 0))
            throw new InvalidOperationException(
                "Storno nije obična eFaktura tipa 380. Izvoz proizvodnog storna kao UBL odobrenja još nije podržan; " +
                "koristi njegov pregled/štampu i povezani GK/KIF.");

        // The number is BrDok, a slash and the year of Datum. The due date is Datum plus
        // RokPlacanja days, with negative terms clamped to zero.
        var d = new EInvoiceDocument
        {
            InvoiceNumber = $"{inv.BrDok}/{inv.Datum:yyyy}",
            IssueDate = inv.Datum.Date,
            DueDate = inv.Datum.Date.AddDays(Math.Max(0, inv.RokPlacanja)),
            Note = inv.Napomena,
            Supplier = await LoadCompanyAsync(),
            Customer = await LoadPartyAsync("K", inv.KupacSifra)
        };
        int n = 0;
        // Unlike the ledger path, quantities, prices, bases and rates are copied as given, and the
        // unit code is mapped through UnitCode.
        foreach (var l in inv.Stavke)
        {
            d.Lines.Add(new EInvoiceLine
            {
                LineNo = ++n,
                SellerItemId = l.SifRob.ToString(),
                Name = l.Naziv,
                Quantity = l.Kolicina,
                UnitCode = UnitCode(l.Jmj),
                UnitNetPrice = l.Cijena,
                NetAmount = l.Osnovica,
                VatRate = l.PdvStopa
            });
        }
        return d;
    }

    /// <summary>
    /// XElement drops null children, so each conditional expression below omits an optional element
    /// entirely, such as Note or the payee account, instead of writing it empty.
    /// </summary>
    public string ToUbl(EInvoiceDocument d)
    {
        // The currencyID falls back to BAM only on the header totals built with Cur.
        // DocumentCurrencyCode and the line amounts in LineElement use d.Currency unchanged.
        XAttribute Cur(string? c) =>
            new("currencyID", string.IsNullOrWhiteSpace(c) ? "BAM" : c);

        var root = new XElement(Inv + "Invoice",
            new XAttribute(XNamespace.Xmlns + "cac", Cac),
            new XAttribute(XNamespace.Xmlns + "cbc", Cbc),
            new XElement(Cbc + "CustomizationID", CustomizationId),
            new XElement(Cbc + "ProfileID", ProfileId),
            new XElement(Cbc + "ID", d.InvoiceNumber),
            new XElement(Cbc + "IssueDate", d.IssueDate.ToString("yyyy-MM-dd")),
            new XElement(Cbc + "DueDate", d.DueDate.ToString("yyyy-MM-dd")),
            new XElement(Cbc + "InvoiceTypeCode", "380"),
            new XElement(Cbc + "DocumentCurrencyCode", d.Currency),
            string.IsNullOrWhiteSpace(d.Note) ? null : new XElement(Cbc + "Note", d.Note),
            PartyElement("AccountingSupplierParty", d.Supplier),
            PartyElement("AccountingCustomerParty", d.Customer),
            new XElement(Cac + "PaymentMeans",
                new XElement(Cbc + "PaymentMeansCode", "30"),   // bank transfer
                new XElement(Cbc + "PaymentDueDate", d.DueDate.ToString("yyyy-MM-dd")),
                string.IsNullOrWhiteSpace(d.Supplier.Iban) ? null :
                    new XElement(Cac + "PayeeFinancialAccount", new XElement(Cbc + "ID", d.Supplier.Iban))),
            TaxTotal(d),
            new XElement(Cac + "LegalMonetaryTotal",
                new XElement(Cbc + "LineExtensionAmount", Cur(d.Currency), Money(d.NetTotal)),
                new XElement(Cbc + "TaxExclusiveAmount", Cur(d.Currency), Money(d.NetTotal)),
                new XElement(Cbc + "TaxInclusiveAmount", Cur(d.Currency), Money(d.GrossTotal)),
                new XElement(Cbc + "PayableAmount", Cur(d.Currency), Money(d.GrossTotal)))
        );
        // Lines are appended after the root is built, so they follow LegalMonetaryTotal in the
        // output.
        foreach (var l in d.Lines)
            root.Add(LineElement(d.Currency, l));

        return new XDocument(new XDeclaration("1.0", "utf-8", null), root).ToString();
    }

    /// <summary>
    /// The JIB is written twice, as PartyIdentification and as PartyLegalEntity CompanyID, and the
    /// VAT id only inside PartyTaxScheme. The name fills both PartyName and RegistrationName, and a
    /// blank country becomes BA. ReadParty reads these same places back.
    /// </summary>
    private static XElement PartyElement(string name, EInvoiceParty p)
    {
        return new XElement(Cac + name,
            new XElement(Cac + "Party",
                string.IsNullOrWhiteSpace(p.Jib) ? null :
                    new XElement(Cac + "PartyIdentification", new XElement(Cbc + "ID", p.Jib)),
                new XElement(Cac + "PartyName", new XElement(Cbc + "Name", p.Name)),
                new XElement(Cac + "PostalAddress",
                    string.IsNullOrWhiteSpace(p.Address) ? null : new XElement(Cbc + "StreetName", p.Address),
                    string.IsNullOrWhiteSpace(p.City) ? null : new XElement(Cbc + "CityName", p.City),
                    new XElement(Cac + "Country", new XElement(Cbc + "IdentificationCode",
                        string.IsNullOrWhiteSpace(p.CountryCode) ? "BA" : p.CountryCode))),
                string.IsNullOrWhiteSpace(p.VatId) ? null :
                    new XElement(Cac + "PartyTaxScheme",
                        new XElement(Cbc + "CompanyID", p.VatId),
                        new XElement(Cac + "TaxScheme", new XElement(Cbc + "ID", "VAT"))),
                new XElement(Cac + "PartyLegalEntity",
                    new XElement(Cbc + "RegistrationName", p.Name),
                    string.IsNullOrWhiteSpace(p.Jib) ? null : new XElement(Cbc + "CompanyID", p.Jib))));
    }

    /// <summary>
    /// Writes one TaxSubtotal per distinct VatRate. For example, lines at 17% with nets 100 and 50,
    /// plus a 0% line with net 20, give a subtotal of 150 under S 17.00 and one of 20 under Z 0.00.
    /// The header TaxAmount is the model's VatTotal, not the sum of these groups.
    /// </summary>
    private static XElement TaxTotal(EInvoiceDocument d)
    {
        XAttribute Cur(string? c) =>
            new("currencyID", string.IsNullOrWhiteSpace(c) ? "BAM" : c);

        var tt = new XElement(Cac + "TaxTotal", new XElement(Cbc + "TaxAmount", Cur(d.Currency), Money(d.VatTotal)));
        foreach (var g in d.Lines.GroupBy(x => x.VatRate))
        {
            decimal taxable = g.Sum(x => x.NetAmount);
            decimal vat = g.Sum(x => x.VatAmount);
            tt.Add(new XElement(Cac + "TaxSubtotal",
                new XElement(Cbc + "TaxableAmount", Cur(d.Currency), Money(taxable)),
                new XElement(Cbc + "TaxAmount", Cur(d.Currency), Money(vat)),
                new XElement(Cac + "TaxCategory",
                    new XElement(Cbc + "ID", g.Key > 0 ? "S" : "Z"), // S=standard, Z=zero rated
                    new XElement(Cbc + "Percent", Money(g.Key)),
                    new XElement(Cac + "TaxScheme", new XElement(Cbc + "ID", "VAT")))));
        }
        return tt;
    }

    private static XElement LineElement(string currency, EInvoiceLine l)
    {
        // Quantity goes through Money, so 1 is written as 1.00. A blank unit code becomes C62.
        var qty = new XElement(Cbc + "InvoicedQuantity",
            new XAttribute("unitCode", string.IsNullOrWhiteSpace(l.UnitCode) ? "C62" : l.UnitCode), Money(l.Quantity));
        return new XElement(Cac + "InvoiceLine",
            new XElement(Cbc + "ID", l.LineNo),
            qty,
            new XElement(Cbc + "LineExtensionAmount", new XAttribute("currencyID", currency), Money(l.NetAmount)),
            new XElement(Cac + "Item",
                new XElement(Cbc + "Name", l.Name),
                string.IsNullOrWhiteSpace(l.SellerItemId) ? null :
                    new XElement(Cac + "SellersItemIdentification", new XElement(Cbc + "ID", l.SellerItemId)),
                new XElement(Cac + "ClassifiedTaxCategory",
                    new XElement(Cbc + "ID", l.VatRate > 0 ? "S" : "Z"),
                    new XElement(Cbc + "Percent", Money(l.VatRate)),
                    new XElement(Cac + "TaxScheme", new XElement(Cbc + "ID", "VAT")))),
            new XElement(Cac + "Price",
                new XElement(Cbc + "PriceAmount", new XAttribute("currencyID", currency), Money(l.UnitNetPrice))));
    }

    public EInvoiceDocument ParseUbl(string xml)
    {
        // Only the root's local name is checked below. Whitespace is kept on load, and Val trims
        // the values it reads.
        var doc = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
        var root = doc.Root ?? throw new InvalidOperationException("XML nema korijenski element.");
        if (root.Name.LocalName != "Invoice")
            throw new InvalidOperationException("Datoteka nije UBL Invoice dokument.");

        // A missing or unparsable IssueDate becomes today, and a missing currency becomes BAM.
        var d = new EInvoiceDocument
        {
            InvoiceNumber = Val(root, Cbc + "ID"),
            IssueDate = Date(Val(root, Cbc + "IssueDate"), DateTime.Today),
            Currency = Val(root, Cbc + "DocumentCurrencyCode", "BAM"),
            Note = Val(root, Cbc + "Note"),
            Supplier = ReadParty(root.Element(Cac + "AccountingSupplierParty")?.Element(Cac + "Party")),
            Customer = ReadParty(root.Element(Cac + "AccountingCustomerParty")?.Element(Cac + "Party"))
        };
        // Set after the initializer because the due date falls back to the already parsed issue
        // date.
        d.DueDate = Date(Val(root, Cbc + "DueDate"), d.IssueDate);
        int n = 0;
        foreach (var line in root.Elements(Cac + "InvoiceLine"))
        {
            var item = line.Element(Cac + "Item");
            var qtyEl = line.Element(Cbc + "InvoicedQuantity");
            // A missing quantity counts as 1. A missing price is derived from the amount: ext 30
            // with q 4 gives 7.5, and with q 0 the price is ext itself.
            decimal q = Dec(qtyEl?.Value, 1);
            decimal ext = Dec(line.Element(Cbc + "LineExtensionAmount")?.Value);
            decimal price = Dec(line.Element(Cac + "Price")?.Element(Cbc + "PriceAmount")?.Value,
                                q == 0 ? ext : ext / q);
            // A missing percent gives rate 0.
            decimal vat = Dec(item?.Element(Cac + "ClassifiedTaxCategory")?.Element(Cbc + "Percent")?.Value);
            d.Lines.Add(new EInvoiceLine
            {
                LineNo = ++n,
                SellerItemId = item?.Element(Cac + "SellersItemIdentification")?.Element(Cbc + "ID")?.Value?.Trim() ?? "",
                Name = item?.Element(Cbc + "Name")?.Value?.Trim() ?? $"Stavka {n}",
                UnitCode = qtyEl?.Attribute("unitCode")?.Value ?? "C62",
                Quantity = q,
                UnitNetPrice = price,
                NetAmount = ext,
                VatRate = vat
            });
        }
        // An invoice without lines is rejected after parsing.
        if (d.Lines.Count == 0)
            throw new InvalidOperationException("eRačun nema stavki.");
        return d;
    }

    public async Task RecordAsync(char direction, string module,
        string? tipObj, int? sifObj, int? tipDok, int? brDok,
        EInvoiceDocument d, string xml, string status)
    {
        // The table check runs on every call, so logging works on a database where the table does
        // not exist yet.
        await EnsureSchemaAsync();
        await using var cn = Open();
        await cn.OpenAsync();
        // PartnerTip is fixed to 'K', PartnerId to NULL and Format to UBL2.1. Datum stores the
        // invoice's issue date, not the moment of logging.
        await using var c = new SqlCommand("""
INSERT dbo.talriNix_ERacunDokument(Smjer,Modul,TIPOBJ,SIFOBJ,TIPDOK,BRDOK,BrojRacuna,Datum,PartnerTip,PartnerId,Format,Status,XmlSadrzaj)
VALUES(@s,@m,@to,@so,@td,@bd,@br,@dt,'K',NULL,'UBL2.1',@st,@xml)
""", cn);
        // The direction char is passed as a one-character string for the char(1) column, and null
        // keys become DBNull.
        c.Parameters.AddWithValue("@s", direction.ToString());
        c.Parameters.AddWithValue("@m", module);
        c.Parameters.AddWithValue("@to", (object?)tipObj ?? DBNull.Value);
        c.Parameters.AddWithValue("@so", (object?)sifObj ?? DBNull.Value);
        c.Parameters.AddWithValue("@td", (object?)tipDok ?? DBNull.Value);
        c.Parameters.AddWithValue("@bd", (object?)brDok ?? DBNull.Value);
        c.Parameters.AddWithValue("@br", d.InvoiceNumber);
        c.Parameters.AddWithValue("@dt", d.IssueDate);
        c.Parameters.AddWithValue("@st", status);
        c.Parameters.AddWithValue("@xml", xml);
        await c.ExecuteNonQueryAsync();
    }

    private async Task<EInvoiceParty> LoadCompanyAsync()
    {
        // JIB and PDV numbers are reduced to their digits, ZiroRacun is used as the IBAN, and the
        // country is always BA.
        var s = await new CompanyMemorandumService(null).LoadSettingsAsync();
        return new EInvoiceParty
        {
            Name = s.Naziv,
            Jib = Digits(s.Jib),
            VatId = Digits(s.PdvBroj),
            Address = s.Adresa,
            City = s.Mjesto,
            Iban = s.ZiroRacun,
            CountryCode = "BA"
        };
    }

    private async Task<EInvoiceParty> LoadPartyAsync(string tip, int id)
    {
        await using var cn = Open();
        await cn.OpenAsync();
        await using var c = new SqlCommand(
            "SELECT TOP 1 ISNULL(NAZ1,''),ISNULL(NAZ2,''),ISNULL(NAZ3,''),ISNULL(NAZ4,''),ISNULL(NAZ5,''),ISNULL(PDVBROJ,'') " +
            "FROM Komitenti WHERE TIP=@t AND SIFRA=@s", cn);
        c.Parameters.AddWithValue("@t", tip);
        c.Parameters.AddWithValue("@s", id);
        await using var r = await c.ExecuteReaderAsync();
        // An unknown partner still yields a party, named by type and code joined (for example
        // K42), with its other fields empty.
        if (!await r.ReadAsync()) return new EInvoiceParty { Name = $"{tip}{id}" };
        // A 13-digit PDVBROJ is treated as a JIB rather than a VAT id, so it is cleared here.
        string vat = Digits(r.GetString(5));
        if (vat.Length == 13) vat = "";
        string naz3 = Digits(r.GetString(2));
        // With no VAT id left, a 12-digit NAZ3 is used instead.
        if (string.IsNullOrWhiteSpace(vat) && naz3.Length == 12) vat = naz3;
        string jib = Digits(r.GetString(1));
        // NAZ2 is the JIB unless it lacks 13 digits and PDVBROJ has them. For example, an empty
        // NAZ2 with a 13-digit PDVBROJ takes the JIB from PDVBROJ.
        if (jib.Length != 13 && Digits(r.GetString(5)).Length == 13)
            jib = Digits(r.GetString(5));
        return new EInvoiceParty
        {
            Name = r.GetString(0).Trim(),
            Jib = jib,
            VatId = vat,
            Address = r.GetString(3).Trim(),
            City = r.GetString(4).Trim(),
            CountryCode = "BA"
        };
    }

    /// <summary>
    /// A missing Party element gives an empty party. The name prefers PartyName over
    /// RegistrationName, the JIB prefers PartyIdentification over the legal CompanyID, and the
    /// country defaults to BA. Unlike LoadPartyAsync, values are only trimmed, not reduced to
    /// digits.
    /// </summary>
    private static EInvoiceParty ReadParty(XElement? p)
    {
        if (p == null) return new EInvoiceParty();
        var addr = p.Element(Cac + "PostalAddress");
        var tax = p.Element(Cac + "PartyTaxScheme");
        var legal = p.Element(Cac + "PartyLegalEntity");
        return new EInvoiceParty
        {
            Name = (p.Element(Cac + "PartyName")?.Element(Cbc + "Name")?.Value
                    ?? legal?.Element(Cbc + "RegistrationName")?.Value ?? "").Trim(),
            Jib = (p.Element(Cac + "PartyIdentification")?.Element(Cbc + "ID")?.Value
                    ?? legal?.Element(Cbc + "CompanyID")?.Value ?? "").Trim(),
            VatId = (tax?.Element(Cbc + "CompanyID")?.Value ?? "").Trim(),
            Address = (addr?.Element(Cbc + "StreetName")?.Value ?? "").Trim(),
            City = (addr?.Element(Cbc + "CityName")?.Value ?? "").Trim(),
            CountryCode = (addr?.Element(Cac + "Country")?.Element(Cbc + "IdentificationCode")?.Value ?? "BA").Trim()
        };
    }

    /// <summary>
    /// KOM, trimmed and in any letter case, maps to H87; anything else, including null, maps to
    /// C62.
    /// </summary>
    private static string UnitCode(string? j) =>
        string.Equals(j?.Trim(), "KOM", StringComparison.OrdinalIgnoreCase) ? "H87" : "C62";
    /// <summary>
    /// Uses invariant culture with two to six decimals: 17 gives 17.00, and 1.2345678 gives
    /// 1.234568.
    /// </summary>
    private static string Money(decimal v) => v.ToString("0.00####", CultureInfo.InvariantCulture);
    /// <summary>
    /// Parses with invariant culture and returns the default on null or unparsable text.
    /// </summary>
    private static decimal Dec(string? s, decimal def = 0)
        => decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : def;
    /// <summary>
    /// Falls back to the supplied date when the text is null or does not parse.
    /// </summary>
    private static DateTime Date(string? s, DateTime def)
        => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : def;
    /// <summary>
    /// Returns the trimmed value of a child element, or the default when the parent or the child is
    /// missing.
    /// </summary>
    private static string Val(XElement? e, XName n, string def = "") => e?.Element(n)?.Value?.Trim() ?? def;
    /// <summary>
    /// Keeps only digit characters, so spaces, dashes and letters are removed, and null becomes an
    /// empty string.
    /// </summary>
    private static string Digits(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());
}
