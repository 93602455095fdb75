/*
 * Exports outgoing goods documents as UBL 2.1 invoices and reads such invoices back, with SQL
 * Server used for partner lookup and for a log of exported or received XML. FromRobnoAsync turns a
 * goods document and its customer into the neutral EInvoiceDocument model, ToUbl serialises that
 * model, and ParseUbl rebuilds the same model from XML. RecordAsync stores the XML with its
 * document keys and creates the log table first if it is missing. The private helpers share fixed
 * namespaces, "BAM"/"BA"/"C62" defaults and invariant-culture number formatting, so written and
 * parsed amounts use the same text form.
 */
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq;
using Microsoft.Data.SqlClient;
using System.Xml.Linq;
using FinansWpf.Models;
using FinansWpf.Services;


namespace FinansWpf.Services;

public sealed class EInvoiceService
{
    private static readonly XNamespace Inv = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    private static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    private const string CustomizationId = "urn:cen.eu:en16931:2017#compliant#urn:fdc:peppol.eu:2017:poacc:billing:3.0";
    private const string ProfileId = "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0";
    private readonly string _cs;
    public EInvoiceService(string connectionString) => _cs = connectionString;
    public async Task EnsureSchemaAsync()
    {
        // The table is created only when OBJECT_ID finds none, so an existing table is left as it
        // is, columns included, and repeated calls are harmless.
        const string sql = @"IF OBJECT_ID('dbo.talriNix_ERacunDokument','U') IS NULL BEGIN CREATE TABLE dbo.talriNix_ERacunDokument(ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,Smjer char(1) NOT NULL,Modul nvarchar(20) NOT NULL,TIPOBJ nvarchar(2) NULL,SIFOBJ int NULL,TIPDOK int NULL,BRDOK int NULL,BrojRacuna nvarchar(100) NULL,Datum date NULL,PartnerTip nvarchar(2) NULL,PartnerId int NULL,Format nvarchar(30) NOT NULL CONSTRAINT DF_talriNix_ERacun_Format_Robno DEFAULT('UBL2.1'),Status nvarchar(30) NOT NULL CONSTRAINT DF_talriNix_ERacun_Status_Robno DEFAULT('KREIRAN'),XmlSadrzaj nvarchar(max) NULL,DatumKreiranja datetime2 NOT NULL CONSTRAINT DF_talriNix_ERacun_Datum_Robno DEFAULT(sysdatetime())); END;";
        await using var cn = new SqlConnection(_cs); await cn.OpenAsync(); await using var c = new SqlCommand(sql,cn); await c.ExecuteNonQueryAsync();
    }
    public async Task<EInvoicePartnerMatch?> FindPartnerAsync(EInvoiceParty p)
    {
        // Each criterion applies only when its parameter is non-empty (NULLIF turns "" into NULL),
        // and spaces are stripped from both sides before comparing. The VAT number is checked
        // against PDVBROJ or NAZ3, the JIB against NAZ2 or PDVBROJ, and the name against trimmed,
        // upper-cased NAZ1. Only TIP 'K' rows count, and on several matches the lowest SIFRA wins.
        const string sql = @"SELECT TOP 1 TIP,SIFRA,ISNULL(NAZ1,'') FROM Komitenti WHERE TIP='K' AND ((NULLIF(@pdv,'') IS NOT NULL AND (REPLACE(ISNULL(PDVBROJ,''),' ','')=REPLACE(@pdv,' ','') OR REPLACE(ISNULL(NAZ3,''),' ','')=REPLACE(@pdv,' ',''))) OR (NULLIF(@jib,'') IS NOT NULL AND (REPLACE(ISNULL(NAZ2,''),' ','')=REPLACE(@jib,' ','') OR REPLACE(ISNULL(PDVBROJ,''),' ','')=REPLACE(@jib,' ',''))) OR (NULLIF(@naz,'') IS NOT NULL AND UPPER(LTRIM(RTRIM(ISNULL(NAZ1,''))))=UPPER(LTRIM(RTRIM(@naz))))) ORDER BY SIFRA";
        // Null party fields are sent as "", which switches their criterion off; no matching row
        // returns null.
        await using var cn = new SqlConnection(_cs); await cn.OpenAsync(); await using var c = new SqlCommand(sql,cn); c.Parameters.AddWithValue("@pdv",p.VatId??""); c.Parameters.AddWithValue("@jib",p.Jib??""); c.Parameters.AddWithValue("@naz",p.Name??""); await using var r=await c.ExecuteReaderAsync(); return await r.ReadAsync()?new EInvoicePartnerMatch{Tip=r.GetString(0).Trim(),Sifra=r.GetInt32(1),Naziv=r.GetString(2).Trim()}:null; }

    public async Task<EInvoiceDocument> FromRobnoAsync(RobniDokument d, Komitent kupac)
    {
        // Only TIPDOK 101 and 103 can be exported; any other type stops before any database
        // access.
        if (d.TipDok is not 101 and not 103) throw new InvalidOperationException("eRačun izvoz je omogućen za izlazni račun / otpremnicu TIPDOK 101/103.");
        var supplier = await LoadCompanyAsync(); var customer = Party(kupac);
        // A saved document gets a number such as TipObj "M", SifObj 1, TipDok 101, BrDok 45 giving
        // "M1/101-45", and an unsaved one (BrDok 0) gets "RADNI". A negative RokPl is clamped to
        // 0, so DueDate never precedes IssueDate. OrderDate is set only when BrFak has text, and a
        // default DopDat leaves DeliveryDate null.
        var inv = new EInvoiceDocument{InvoiceNumber=d.BrDok>0?$"{d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}":"RADNI",IssueDate=d.Datum.Date,DueDate=d.Datum.Date.AddDays(Math.Max(0,d.RokPl)),OrderReference=d.BrFak,OrderDate=string.IsNullOrWhiteSpace(d.BrFak)?null:d.FakDat.Date,DeliveryDate=d.DopDat==default?null:d.DopDat.Date,Note=d.Napomena,Supplier=supplier,Customer=customer};
        int ln=0;
        foreach(var x in d.Stavke)
        {
            // When the document carries VAT, line prices are treated as gross and the VAT is taken
            // out: 105.30 at 17% gives 105.30 / 1.17 = 90. Negative discounted prices are clamped
            // to 0.
            var priceAfterDiscount=(decimal)Math.Max(0,x.Cijena*(1-x.Rabat/100)); decimal net=priceAfterDiscount; if(d.Pdv&&x.PdvProc>0) net=priceAfterDiscount/(1m+(decimal)x.PdvProc/100);
            // Only the line amount is rounded to 2 decimals; the unit net price keeps full
            // precision, so 2 × 90 gives 180.00.
            var amount=Math.Round((decimal)x.Kolicina*net,2);
            inv.Lines.Add(new EInvoiceLine{LineNo=++ln,SellerItemId=x.SifRob.ToString(),Name=x.NazivRobe,Quantity=(decimal)x.Kolicina,UnitCode=UnitCode(x.Jmj),UnitNetPrice=net,NetAmount=amount,VatRate=d.Pdv?(decimal)Math.Max(0,x.PdvProc):0});
        }
        return inv;
    }
    public string ToUbl(EInvoiceDocument d)
    {
        // An empty currency becomes "BAM" in amount attributes.
        XAttribute Cur(string? c)=>new("currencyID",string.IsNullOrWhiteSpace(c)?"BAM":c!);
        // Children given as null are skipped by LINQ to XML, so optional parts such as Note,
        // OrderReference, Delivery and the IBAN account simply drop out when their source is
        // empty.
        var root=new XElement(Inv+"Invoice",new XAttribute(XNamespace.Xmlns+"cac",Cac),new XAttribute(XNamespace.Xmlns+"cbc",Cbc),
            new XElement(Cbc+"CustomizationID",CustomizationId),new XElement(Cbc+"ProfileID",ProfileId),new XElement(Cbc+"ID",d.InvoiceNumber),new XElement(Cbc+"IssueDate",d.IssueDate.ToString("yyyy-MM-dd")),new XElement(Cbc+"DueDate",d.DueDate.ToString("yyyy-MM-dd")),new XElement(Cbc+"InvoiceTypeCode","380"),
            string.IsNullOrWhiteSpace(d.Note)?null:new XElement(Cbc+"Note",d.Note),new XElement(Cbc+"DocumentCurrencyCode",d.Currency),
            string.IsNullOrWhiteSpace(d.OrderReference)?null:new XElement(Cac+"OrderReference",new XElement(Cbc+"ID",d.OrderReference),d.OrderDate.HasValue?new XElement(Cbc+"IssueDate",d.OrderDate.Value.ToString("yyyy-MM-dd")):null),
            PartyElement("AccountingSupplierParty",d.Supplier),PartyElement("AccountingCustomerParty",d.Customer),d.DeliveryDate.HasValue?new XElement(Cac+"Delivery",new XElement(Cbc+"ActualDeliveryDate",d.DeliveryDate.Value.ToString("yyyy-MM-dd"))):null,
            new XElement(Cac+"PaymentMeans",new XElement(Cbc+"PaymentMeansCode","30"),new XElement(Cbc+"PaymentDueDate",d.DueDate.ToString("yyyy-MM-dd")),string.IsNullOrWhiteSpace(d.Supplier.Iban)?null:new XElement(Cac+"PayeeFinancialAccount",new XElement(Cbc+"ID",d.Supplier.Iban))),
            TaxTotal(d),
            new XElement(Cac+"LegalMonetaryTotal",new XElement(Cbc+"LineExtensionAmount",Cur(d.Currency),Money(d.NetTotal)),new XElement(Cbc+"TaxExclusiveAmount",Cur(d.Currency),Money(d.NetTotal)),new XElement(Cbc+"TaxInclusiveAmount",Cur(d.Currency),Money(d.GrossTotal)),new XElement(Cbc+"PayableAmount",Cur(d.Currency),Money(d.GrossTotal))));
        // Lines are appended after the totals because UBL places InvoiceLine last in the Invoice
        // element.
        foreach(var l in d.Lines) root.Add(LineElement(d.Currency,l));
        return new XDocument(new XDeclaration("1.0","utf-8",null),root).ToString();
    }

    public EInvoiceDocument ParseUbl(string xml)
    {
        // Whitespace is preserved on load; every value read later is trimmed instead.
        var r=XDocument.Parse(xml,LoadOptions.PreserveWhitespace).Root ?? throw new InvalidOperationException("XML nema korijenski element.");
        // Only the local name is compared, so an Invoice root in any namespace passes, while the
        // children are still looked up in the fixed cac/cbc namespaces.
        if(r.Name.LocalName!="Invoice") throw new InvalidOperationException("Datoteka nije UBL Invoice dokument.");
        var d=new EInvoiceDocument{InvoiceNumber=Val(r,Cbc+"ID"),Currency=Val(r,Cbc+"DocumentCurrencyCode","BAM"),Note=Val(r,Cbc+"Note")};
        // A missing or unparsable IssueDate falls back to today, and DueDate falls back to the
        // issue date.
        d.IssueDate=Date(Val(r,Cbc+"IssueDate"),DateTime.Today); d.DueDate=Date(Val(r,Cbc+"DueDate"),d.IssueDate);
        var order=r.Element(Cac+"OrderReference");
        d.OrderReference=order?.Element(Cbc+"ID")?.Value?.Trim()??"";
        var orderDate=order?.Element(Cbc+"IssueDate")?.Value;
        if(!string.IsNullOrWhiteSpace(orderDate)) d.OrderDate=Date(orderDate,d.IssueDate);
        var deliveryDate=r.Element(Cac+"Delivery")?.Element(Cbc+"ActualDeliveryDate")?.Value;
        if(!string.IsNullOrWhiteSpace(deliveryDate)) d.DeliveryDate=Date(deliveryDate,d.IssueDate);
        d.Supplier=ReadParty(r.Element(Cac+"AccountingSupplierParty")?.Element(Cac+"Party"));
        d.Customer=ReadParty(r.Element(Cac+"AccountingCustomerParty")?.Element(Cac+"Party"));
        int ln=0;
        foreach(var l in r.Elements(Cac+"InvoiceLine")){
            var item=l.Element(Cac+"Item");
            var qty=l.Element(Cbc+"InvoicedQuantity");
            // A missing or unreadable quantity counts as 1.
            var q=Dec(qty?.Value,1);
            var amount=Dec(l.Element(Cbc+"LineExtensionAmount")?.Value);
            // Without PriceAmount the unit price is derived from the line amount: 180 over
            // quantity 2 gives 90, and a quantity of 0 uses the amount itself to avoid dividing by
            // zero.
            var price=Dec(l.Element(Cac+"Price")?.Element(Cbc+"PriceAmount")?.Value,q==0?amount:amount/q);
            var vat=Dec(item?.Element(Cac+"ClassifiedTaxCategory")?.Element(Cbc+"Percent")?.Value);
            // Lines are renumbered from 1 in file order rather than taking their cbc:ID, and an
            // unnamed item is called "Stavka n".
            d.Lines.Add(new EInvoiceLine{LineNo=++ln,SellerItemId=item?.Element(Cac+"SellersItemIdentification")?.Element(Cbc+"ID")?.Value?.Trim()??"",Name=item?.Element(Cbc+"Name")?.Value?.Trim()??$"Stavka {ln}",UnitCode=qty?.Attribute("unitCode")?.Value??"C62",Quantity=q,UnitNetPrice=price,NetAmount=amount,VatRate=vat});
        }
        // An invoice without lines is rejected, so callers never receive an empty document.
        if(d.Lines.Count==0) throw new InvalidOperationException("eRačun nema stavki.");
        return d;
    }
    public async Task RecordAsync(char smjer,RobniDokument d,EInvoiceDocument inv,string xml,string status)
    {
        // The table check runs on every call, so recording works against a fresh database without
        // a separate setup step.
        await EnsureSchemaAsync();
        const string sql=@"INSERT dbo.talriNix_ERacunDokument(Smjer,Modul,TIPOBJ,SIFOBJ,TIPDOK,BRDOK,BrojRacuna,Datum,PartnerTip,PartnerId,Format,Status,XmlSadrzaj) VALUES(@s,N'ROBNO',@to,@so,@td,@bd,@br,@dt,@pt,@pi,'UBL2.1',@st,@xml)";
        await using var cn=new SqlConnection(_cs);await cn.OpenAsync();await using var c=new SqlCommand(sql,cn);
        // BrDok and KomitId of 0 or less are stored as NULL, and a null TipKom is recorded as "K".
        c.Parameters.AddWithValue("@s",smjer.ToString());c.Parameters.AddWithValue("@to",d.TipObj);c.Parameters.AddWithValue("@so",d.SifObj);c.Parameters.AddWithValue("@td",d.TipDok);c.Parameters.AddWithValue("@bd",(object?)(d.BrDok>0?d.BrDok:null)??DBNull.Value);c.Parameters.AddWithValue("@br",inv.InvoiceNumber);c.Parameters.AddWithValue("@dt",inv.IssueDate);c.Parameters.AddWithValue("@pt",d.TipKom??"K");c.Parameters.AddWithValue("@pi",(object?)(d.KomitId>0?d.KomitId:null)??DBNull.Value);c.Parameters.AddWithValue("@st",status);c.Parameters.AddWithValue("@xml",xml);await c.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// JIB and VAT numbers are reduced to their digits, so "4200 123-45" becomes "420012345" and
    /// matches the format of Party.
    /// </summary>
    private async Task<EInvoiceParty> LoadCompanyAsync()
    {var c=await new SharedCompanyPrintService(_cs).LoadAsync();return new EInvoiceParty{Name=c.Naziv,Jib=Digits(c.Jib),VatId=Digits(c.PdvBroj),Address=c.Adresa,City=c.Mjesto,Iban=c.ZiroRacun,CountryCode="BA"};}
    /// <summary>
    /// Unlike the supplier, the customer party carries no IBAN.
    /// </summary>
    private static EInvoiceParty Party(Komitent k)=>new(){Name=k.Naziv,Jib=Digits(k.IdBroj),VatId=Digits(k.PdvBroj),Address=k.Adresa,City=k.Mjesto,CountryCode="BA"};
    /// <summary>
    /// The JIB appears both as PartyIdentification and as the legal-entity CompanyID, and
    /// PartyTaxScheme is written only when a VAT number exists; a blank country code becomes "BA".
    /// </summary>
    private static XElement PartyElement(string name,EInvoiceParty p)=>new(Cac+name,new XElement(Cac+"Party",string.IsNullOrWhiteSpace(p.Jib)?null:new XElement(Cac+"PartyIdentification",new XElement(Cbc+"ID",p.Jib)),new XElement(Cac+"PartyName",new XElement(Cbc+"Name",p.Name)),new XElement(Cac+"PostalAddress",string.IsNullOrWhiteSpace(p.Address)?null:new XElement(Cbc+"StreetName",p.Address),string.IsNullOrWhiteSpace(p.City)?null:new XElement(Cbc+"CityName",p.City),new XElement(Cac+"Country",new XElement(Cbc+"IdentificationCode",string.IsNullOrWhiteSpace(p.CountryCode)?"BA":p.CountryCode))),string.IsNullOrWhiteSpace(p.VatId)?null:new XElement(Cac+"PartyTaxScheme",new XElement(Cbc+"CompanyID",p.VatId),new XElement(Cac+"TaxScheme",new XElement(Cbc+"ID","VAT"))),new XElement(Cac+"PartyLegalEntity",new XElement(Cbc+"RegistrationName",p.Name),string.IsNullOrWhiteSpace(p.Jib)?null:new XElement(Cbc+"CompanyID",p.Jib))));
    /// <summary>
    /// One TaxSubtotal is written per distinct VatRate: two 17% lines of 100 and 80 net give a
    /// single subtotal with a taxable amount of 180. Rates above 0 get category "S" and all others
    /// "Z"; the overall TaxAmount is the document's VatTotal.
    /// </summary>
    private static XElement TaxTotal(EInvoiceDocument d){XAttribute Cur(string? c)=>new("currencyID",string.IsNullOrWhiteSpace(c)?"BAM":c!);var e=new XElement(Cac+"TaxTotal",new XElement(Cbc+"TaxAmount",Cur(d.Currency),Money(d.VatTotal)));foreach(var g in d.Lines.GroupBy(x=>x.VatRate)){var n=g.Sum(x=>x.NetAmount);var v=g.Sum(x=>x.VatAmount);e.Add(new XElement(Cac+"TaxSubtotal",new XElement(Cbc+"TaxableAmount",Cur(d.Currency),Money(n)),new XElement(Cbc+"TaxAmount",Cur(d.Currency),Money(v)),new XElement(Cac+"TaxCategory",new XElement(Cbc+"ID",g.Key>0?"S":"Z"),new XElement(Cbc+"Percent",Money(g.Key)),new XElement(Cac+"TaxScheme",new XElement(Cbc+"ID","VAT")))));}return e;}
    /// <summary>
    /// Tax category letters follow the same rule as TaxTotal, so line and summary categories agree
    /// for each rate.
    /// </summary>
    private static XElement LineElement(string? cur,EInvoiceLine l)=>new(Cac+"InvoiceLine",new XElement(Cbc+"ID",l.LineNo),new XElement(Cbc+"InvoicedQuantity",new XAttribute("unitCode",string.IsNullOrWhiteSpace(l.UnitCode)?"C62":l.UnitCode),Money(l.Quantity)),new XElement(Cbc+"LineExtensionAmount",new XAttribute("currencyID",cur),Money(l.NetAmount)),new XElement(Cac+"Item",new XElement(Cbc+"Name",l.Name),string.IsNullOrWhiteSpace(l.SellerItemId)?null:new XElement(Cac+"SellersItemIdentification",new XElement(Cbc+"ID",l.SellerItemId)),new XElement(Cac+"ClassifiedTaxCategory",new XElement(Cbc+"ID",l.VatRate>0?"S":"Z"),new XElement(Cbc+"Percent",Money(l.VatRate)),new XElement(Cac+"TaxScheme",new XElement(Cbc+"ID","VAT")))),new XElement(Cac+"Price",new XElement(Cbc+"PriceAmount",new XAttribute("currencyID",cur),Money(l.UnitNetPrice))));
    /// <summary>
    /// A missing Party element gives an empty party. The name falls back from PartyName to
    /// RegistrationName, the JIB from PartyIdentification to the legal CompanyID, and the country
    /// defaults to "BA".
    /// </summary>
    private static EInvoiceParty ReadParty(XElement? p){if(p is null)return new EInvoiceParty();var addr=p.Element(Cac+"PostalAddress");var tax=p.Element(Cac+"PartyTaxScheme");var legal=p.Element(Cac+"PartyLegalEntity");return new EInvoiceParty{Name=(p.Element(Cac+"PartyName")?.Element(Cbc+"Name")?.Value??legal?.Element(Cbc+"RegistrationName")?.Value??"").Trim(),Jib=(p.Element(Cac+"PartyIdentification")?.Element(Cbc+"ID")?.Value??legal?.Element(Cbc+"CompanyID")?.Value??"").Trim(),VatId=(tax?.Element(Cbc+"CompanyID")?.Value??"").Trim(),Address=(addr?.Element(Cbc+"StreetName")?.Value??"").Trim(),City=(addr?.Element(Cbc+"CityName")?.Value??"").Trim(),CountryCode=(addr?.Element(Cac+"Country")?.Element(Cbc+"IdentificationCode")?.Value??"BA").Trim()};}
    /// <summary>
    /// Only "KOM", compared case-insensitively after trimming, maps to "H87"; every other unit,
    /// null included, becomes "C62".
    /// </summary>
    private static string UnitCode(string? j)=>string.Equals(j?.Trim(),"KOM",StringComparison.OrdinalIgnoreCase)?"H87":"C62";
    /// <summary>
    /// At least two and at most six decimals with a dot separator: 5 gives "5.00" and 1.2345678
    /// gives "1.234568".
    /// </summary>
    private static string Money(decimal v)=>v.ToString("0.00####",CultureInfo.InvariantCulture);
    /// <summary>
    /// Parsing uses the invariant culture, so "1,5" is not read as one and a half; unparsable or
    /// null text returns the default.
    /// </summary>
    private static decimal Dec(string? s,decimal def=0)=>decimal.TryParse(s,NumberStyles.Any,CultureInfo.InvariantCulture,out var v)?v:def;
    private static DateTime Date(string? s,DateTime def)=>DateTime.TryParse(s,CultureInfo.InvariantCulture,DateTimeStyles.None,out var v)?v:def;
    /// <summary>
    /// Only direct children of e are searched, and a missing element yields the default.
    /// </summary>
    private static string Val(XElement e,XName n,string def="")=>e.Element(n)?.Value?.Trim()??def;
    private static string Digits(string? s)=>new((s??"").Where(char.IsDigit).ToArray());
}
