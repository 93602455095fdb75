/*
 * Builds the Kupac element of a fiscal receipt, and returns null when
 * FiscalPaymentMapping.HasBuyer reports no buyer. Spaces and hyphens are stripped before the
 * numbers are checked, so "1234567-890123" becomes the valid 13-digit JIB "1234567890123". A VAT
 * number of "0" counts as absent.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace talriNix.Shared.Fiscal;

public static class TringBuyer{
 public static XElement? Build(string type,int id,string name,string address,string postal,string city,string jib,string vat)
 {
  if(!FiscalPaymentMapping.HasBuyer(type,id))return null;
  jib=Regex.Replace(jib??"","[\\s-]",""); vat=Regex.Replace(vat??"","[\\s-]","");
  if(!Regex.IsMatch(jib,"^[0-9]{13}$") || jib.All(x=>x=='0')) throw new InvalidOperationException($"Kupac {type}/{id} nema ispravan JIB od 13 cifara. Ispravite šifrarnik prije fiskalizacije.");
  if(vat=="0")vat=""; if(vat!="" && !Regex.IsMatch(vat,"^[0-9]{12}$"))throw new InvalidOperationException($"Kupac {type}/{id} nema ispravan PDV broj od 12 cifara.");
  // PDVBroj is left out when there is no VAT number, because XElement ignores null content. T cuts
  // the name and address to 32 characters and the city to 26, but the postal code is sent as
  // given.
  return new("Kupac",new XElement("IDbroj",jib),vat==""?null:new XElement("PDVBroj",vat),new XElement("Naziv",T(name,32)),new XElement("Adresa",T(address,32)),new XElement("PostanskiBroj",postal),new XElement("Grad",T(city,26)));
 }
 internal static string T(string s,int n)=>s.Length>n?s[..n]:s;
}
