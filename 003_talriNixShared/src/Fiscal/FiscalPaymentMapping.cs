using System.Data.Common;
using talriNix.Shared.Invoices;

namespace talriNix.Shared.Fiscal;

/// <summary>Fiskalni način plaćanja retka dbo.NacinUplate: ručno podešen u dbo.talriNix_FiscalPaymentMap
/// (FiscalPaymentMappingWindow) ili prepoznat po nazivu (gotovina, kartica, ček, virman).</summary>
public static class FiscalPaymentMapping{
 /// <summary>Imenovan kupac; K/0, "-" i "0" su fizičko lice bez zaglavlja kupca.</summary>
 public static bool HasBuyer(string type,int id)=>id>0&&!string.IsNullOrWhiteSpace(type)&&type.Trim() is not ("-" or "0");
 /// <summary>
 /// Idempotent. PaymentId is the key, so each payment method has at most one manual kind.
 /// </summary>
 public static async Task EnsureAsync(DbConnection cn){
  await using var c=InvoiceDb.Cmd(cn,null,"IF OBJECT_ID('dbo.talriNix_FiscalPaymentMap','U') IS NULL\nCREATE TABLE dbo.talriNix_FiscalPaymentMap(PaymentId int NOT NULL PRIMARY KEY,FiscalKind nvarchar(20) NOT NULL);");
  await c.ExecuteNonQueryAsync();}
 public static void Parameter(DbCommand cmd,string name,object value){var p=cmd.CreateParameter();p.ParameterName=name;p.Value=value??DBNull.Value;cmd.Parameters.Add(p);}
 /// <summary>Naziv FiscalPaymentKind za način plaćanja: ručno mapiranje ima prednost, inače se prepoznaje naziv.</summary>
 public static async Task<string> ResolveAsync(DbConnection cn,DbTransaction? tx,int paymentId,string name){
  if(await InvoiceDb.ExistsAsync(cn,"talriNix_FiscalPaymentMap",tx)){
   await using var c=InvoiceDb.Cmd(cn,tx,"SELECT FiscalKind FROM dbo.talriNix_FiscalPaymentMap WHERE PaymentId=@id",("@id",paymentId));
   // The stored text must parse and be a defined member. A numeric string outside the enum, or an
   // unknown name, falls back to name recognition.
   if(await c.ExecuteScalarAsync() is string kind&&Enum.TryParse<FiscalPaymentKind>(kind,out var mapped)&&Enum.IsDefined(mapped))return mapped.ToString();}
  return ResolveName(name).ToString();}
 /// <summary>Ime FiscalPaymentKind ili naziv načina plaćanja; neodređen naziv (avans, kredit…) treba ručno podesiti.</summary>
 public static FiscalPaymentKind ResolveName(string name){
  var n=(name??"").Trim();
  // An exact member name, ignoring case, wins before any substring match.
  foreach(var kind in Enum.GetValues<FiscalPaymentKind>())if(kind.ToString().Equals(n,StringComparison.OrdinalIgnoreCase))return kind;
  var l=n.ToLowerInvariant();
  // Order matters: "bezgotovinsko" contains "gotov" and would resolve to Cash if the cash test ran
  // before this one.
  if(new[]{"virman","žir","zir","trans","bezgot","wire"}.Any(l.Contains))return FiscalPaymentKind.WireTransfer;
  if(new[]{"ček","cek","chek","check"}.Any(l.Contains))return FiscalPaymentKind.Check;
  if(new[]{"kartic","card"}.Any(l.Contains))return FiscalPaymentKind.Card;
  if(new[]{"gotov","cash"}.Any(l.Contains))return FiscalPaymentKind.Cash;
  // Unrecognised names throw instead of defaulting to some kind.
  throw new InvalidOperationException($"Način plaćanja \"{n}\" nije moguće automatski odrediti. Podesite ga u Fiskalnim načinima plaćanja.");}
 /// <summary>TRING VrstaPlacanja/Oznaka; bon/vaučer se evidentira kao Ček.</summary>
 public static string Tring(string payment)=>ResolveName(payment) switch{FiscalPaymentKind.Cash=>"Gotovina",FiscalPaymentKind.Card=>"Kartica",FiscalPaymentKind.WireTransfer=>"Virman",_=>"Ček"};
 /// <summary>OFS paymentType: Cash, Card, Check, WireTransfer, Voucher.</summary>
 public static string Ofs(string payment)=>ResolveName(payment).ToString();
}
