/*
 * Loads a business partner's details from the dbo.Komitenti table of the selected company's
 * database and turns them into a Kupac buyer XML element for fiscalization. Load and LoadAsync run
 * the same parameterised query, and each passes its row to Read. TringBuyer checks the ID and VAT
 * numbers before building the element. ValidateSelection blocks outgoing documents that have no
 * partner chosen.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace talriNix.Services;
public static class FinancialPartnerService
{
    /// <summary>
    /// Read looks up each of these columns by name, so both queries must select every one of them.
    /// </summary>
    internal const string Columns = "TIP,SIFRA,NAZ1,NAZ2,NAZ4,POSTA,NAZ5,PDVBROJ,NAZ3";
    /// <summary>a complete buyer for a fiscal invoice. Outgoing is F/3, F/102, F/104, C/71, C/72.</summary>
    public static bool IsOutgoing(Models.FinancialDocumentHeader h)
    => h.ObjectType == "F" && (h.TypeId == 3 || h.TypeId == 102 || h.TypeId == 104) || h.ObjectType == "C" && (h.TypeId == 71 || h.TypeId == 72);

    /// <summary>
    /// A PartnerType of "-" counts as no partner, the same as an empty type or a PartnerId of zero
    /// or less.
    /// </summary>
    public static void ValidateSelection(Models.FinancialDocumentHeader h)
    {
        if (IsOutgoing(h) && (h.PartnerId <= 0 || string.IsNullOrWhiteSpace(h.PartnerType) || h.PartnerType == "-")) throw new InvalidOperationException("Odaberite kupca za izlazni račun. Kupca možete tražiti po šifri, nazivu, JIB/ID broju, PDV broju ili adresi.");
    }

    internal static Models.FinancialPartnerDetails Read(System.Data.IDataRecord row)
    {
        // DBNull becomes an empty string and other values are trimmed, so the fields built from V
        // are never null.
        string V(string column) => row[column] is DBNull ? "" : Convert.ToString(row[column])?.Trim() ?? "";
        var number = V("POSTA"); var city = V("NAZ5"); var postal = Regex.Match(city, @"^([0-9]{5})\s+(.+)$");
        // Splits a five-digit prefix off NAZ5. For example, NAZ5 "71000 Sarajevo" with an empty
        // POSTA gives PostalCode "71000" and City "Sarajevo". If POSTA is "78000" instead, both
        // values stay as stored.
        if (postal.Success && (number.Length == 0 || number == postal.Groups[1].Value)) { number = postal.Groups[1].Value; city = postal.Groups[2].Value.Trim(); }
        return new Models.FinancialPartnerDetails { Type = V("TIP"), Id = Convert.ToInt32(row["SIFRA"]), Name = V("NAZ1"), Name2 = V("NAZ2"), Address = V("NAZ4"), PostalCode = number, City = city, Jib = V("PDVBROJ"), VatNumber = V("NAZ3") };
    }

    /// <summary>
    /// Callers must select a company in AppSession first; the connection targets that company's
    /// Baza.
    /// </summary>
    static Microsoft.Data.SqlClient.SqlConnection Connection()
    {
        if (AppSession.Firma == null) throw new InvalidOperationException("Prvo odaberite firmu.");
        return Data.DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza);
    }
    public static Models.FinancialPartnerDetails? Load(string type, int id)
    {
        // Invalid keys return null without opening a connection.
        if (id <= 0 || string.IsNullOrWhiteSpace(type) || type == "-") return null;
        using var cn = Connection(); cn.Open(); using var cmd = new Microsoft.Data.SqlClient.SqlCommand("SELECT " + Columns + " FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@s", cn);
        cmd.Parameters.Add("@t", System.Data.SqlDbType.Char, 1).Value = type; cmd.Parameters.Add("@s", System.Data.SqlDbType.Int).Value = id;
        // Only the first matching row is read.
        using var row = cmd.ExecuteReader(); return row.Read() ? Read(row) : null;
    }
    public static async System.Threading.Tasks.Task<Models.FinancialPartnerDetails?> LoadAsync(string type, int id)
    {
        if (id <= 0 || string.IsNullOrWhiteSpace(type) || type == "-") return null;
        await using var cn = Connection(); await cn.OpenAsync(); await using var cmd = new Microsoft.Data.SqlClient.SqlCommand("SELECT " + Columns + " FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@s", cn);
        cmd.Parameters.Add("@t", System.Data.SqlDbType.Char, 1).Value = type; cmd.Parameters.Add("@s", System.Data.SqlDbType.Int).Value = id;
        await using var row = await cmd.ExecuteReaderAsync(); return await row.ReadAsync() ? Read(row) : null;
    }

    public static System.Xml.Linq.XElement TringBuyer(Models.FinancialPartnerDetails buyer)
    {
        // Cut details to field widths.
        string Digits(string value) => Regex.Replace(value ?? "", "[\\s-]", "");
        static string Cut(string value, int length) => value.Length <= length ? value : value[..length];
        var jib = Digits(buyer.Jib); var pdv = Digits(buyer.VatNumber);
        // Spaces and hyphens are stripped first, so "4200-123 456789" passes as "4200123456789". A
        // value made only of zeros is rejected.
        if (!Regex.IsMatch(jib, "^[0-9]{13}$") || jib.All(c => c == '0')) throw new InvalidOperationException($"Kupac {buyer.Type}/{buyer.Id} nema ispravan JIB / ID od 13 cifara. Ispravite kupca u šifrarniku prije fiskalizacije.");
        // A VAT number of "0" counts as absent, which leaves PDVBroj out of the element.
        if (pdv == "0") pdv = "";
        if (pdv.Length > 0 && !Regex.IsMatch(pdv, "^[0-9]{12}$")) throw new InvalidOperationException($"Kupac {buyer.Type}/{buyer.Id} nema ispravan PDV broj od 12 cifara. Ispravite PDV broj u šifrarniku prije fiskalizacije.");
        return new System.Xml.Linq.XElement("Kupac",
            new System.Xml.Linq.XElement("IDbroj", jib),
            pdv.Length == 0 ? null : new System.Xml.Linq.XElement("PDVBroj", pdv),
            new System.Xml.Linq.XElement("Naziv", Cut(buyer.Name, 32)),
            new System.Xml.Linq.XElement("Adresa", Cut(buyer.Address, 32)),
            new System.Xml.Linq.XElement("PostanskiBroj", buyer.PostalCode),
            new System.Xml.Linq.XElement("Grad", Cut(buyer.City, 26)));
    }
}
