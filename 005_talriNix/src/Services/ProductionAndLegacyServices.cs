using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using talriNix.Data;
using talriNix.Models;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

public sealed record GpSalesPrice(int SifRob,decimal Net,decimal Vat,decimal Markup)
{public decimal Gross=>GpPriceMath.Gross(Net,Vat);}
public static class GpPriceMath
{
 /// <summary>
 /// Example: net 100 at vat 17 gives 117.0000. Results are rounded to 4 decimals.
 /// </summary>
 public static decimal Gross(decimal net,decimal vat)=>Math.Round(net*(1m+vat/100m),4);
 /// <summary>
 /// Inverse of Gross: 117 at vat 17 gives 100.0000.
 /// </summary>
 public static decimal Net(decimal gross,decimal vat)=>Math.Round(gross/(1m+vat/100m),4);
 public static decimal Suggested(decimal nc,decimal markup)=>Math.Round(nc*(1m+markup/100m),4);
 public static decimal Ruc(decimal nc,decimal net)=>net-nc;
 /// <summary>
 /// A value of zero or below counts as missing. Destination wins over basic, and null is returned
 /// when neither is positive.
 /// </summary>
 public static decimal? PreferredPrice(decimal? destination,decimal? basic)=>destination is > 0 ? destination : basic is > 0 ? basic : null;
 /// <summary>Nabavna cijena zalihe nakon prijema dodane količine po neto vrijednosti nove cijene (prosjek).</summary>
 public static decimal RecalculatedCost(decimal qty,decimal nc,decimal newPrice,decimal added,decimal vat)=>qty+added<=0?nc:Math.Round((qty*nc+added*Net(newPrice,vat))/(qty+added),4);
}
public static class ProductionTransferRules
{
 /// <summary>
 /// Any source kind or destination not listed throws instead of returning a default type.
 /// </summary>
 public static int ReceiptType(string sourceKind,string destination)=>sourceKind switch
 {
  "GP"=>destination switch{"S"=>1,"M" or "V"=>5,"G"=>55,_=>throw new InvalidOperationException("Nepodržan smjer prenosa.")},
  "MAT"=>destination switch{"S"=>1,"M" or "V"=>7,_=>throw new InvalidOperationException("Nepodržan smjer prenosa.")},
  _=>throw new InvalidOperationException("Nepoznata vrsta izvora.")
 };
}
public sealed class ServiceCatalogService
{
 /// <summary>
 /// Safe to call repeatedly: the table and index are created only when they are missing.
 /// </summary>
 public async Task EnsureAsync()
 {
  if(AppSession.Firma==null)throw new InvalidOperationException("Firma nije odabrana.");
  await using var cn=DbConnectionFactory.Create(AppSession.Config,AppSession.Firma.Baza);await cn.OpenAsync();
  await using var c=new SqlCommand("""
IF OBJECT_ID('dbo.talriNix_Usluge') IS NULL CREATE TABLE dbo.talriNix_Usluge(
 ID int IDENTITY(1,1) PRIMARY KEY,Sifra nvarchar(30) NULL,Naziv nvarchar(160) NOT NULL,Opis nvarchar(500) NULL,
 KontoPrihoda nvarchar(30) NULL,Cijena decimal(19,2) NULL,PdvStopa decimal(8,3) NOT NULL DEFAULT 17,Aktivna bit NOT NULL DEFAULT 1);
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE name='IX_talriNix_Usluge_Naziv' AND object_id=OBJECT_ID('dbo.talriNix_Usluge')) CREATE INDEX IX_talriNix_Usluge_Naziv ON dbo.talriNix_Usluge(Naziv);
""",cn);await c.ExecuteNonQueryAsync();
 }
 public async Task<List<ServiceCatalogItem>> GetAsync(bool all=false)
 {
  // AppSession.Firma is known to be non-null here because EnsureAsync already threw otherwise.
  // Only active services are returned unless all is true.
  await EnsureAsync();var l=new List<ServiceCatalogItem>();await using var cn=DbConnectionFactory.Create(AppSession.Config,AppSession.Firma.Baza);await cn.OpenAsync();
  await using var c=new SqlCommand("SELECT ID,ISNULL(Sifra,''),Naziv,ISNULL(Opis,''),ISNULL(KontoPrihoda,''),Cijena,PdvStopa,Aktivna FROM dbo.talriNix_Usluge"+(all?"":" WHERE Aktivna=1")+" ORDER BY Naziv",cn);
  await using var r=await c.ExecuteReaderAsync();while(await r.ReadAsync())l.Add(new(){ID=r.GetInt32(0),Sifra=r.GetString(1),Naziv=r.GetString(2),Opis=r.GetString(3),KontoPrihoda=r.GetString(4),Cijena=r.IsDBNull(5)?null:r.GetDecimal(5),PdvStopa=r.GetDecimal(6),Aktivna=r.GetBoolean(7)});
  return l;
 }
 public async Task SaveAsync(ServiceCatalogItem x)
 {
  await ModuleAccess.DemandAsync("Ostalo1",x.ID==0?talriNix.Shared.Security.RightAction.Create:talriNix.Shared.Security.RightAction.Edit);
  // The account is validated only when one is entered. An empty account falls back to konto 33
  // when it is resolved.
  await EnsureAsync();if(string.IsNullOrWhiteSpace(x.Naziv))throw new InvalidOperationException("Naziv usluge je obavezan.");if(!string.IsNullOrWhiteSpace(x.KontoPrihoda)&&!await AccountExistsAsync(x.KontoPrihoda))throw new InvalidOperationException($"Konto prihoda '{x.KontoPrihoda}' ne postoji u kontnom planu.");
  await using var cn=DbConnectionFactory.Create(AppSession.Config,AppSession.Firma.Baza);await cn.OpenAsync();
  var sql=x.ID==0?"INSERT dbo.talriNix_Usluge(Sifra,Naziv,Opis,KontoPrihoda,Cijena,PdvStopa,Aktivna) VALUES(@s,@n,@o,@k,@c,@p,@a); SELECT CAST(SCOPE_IDENTITY() AS int);":"UPDATE dbo.talriNix_Usluge SET Sifra=@s,Naziv=@n,Opis=@o,KontoPrihoda=@k,Cijena=@c,PdvStopa=@p,Aktivna=@a WHERE ID=@id; SELECT @id;";
  // On insert, x.ID receives the new identity, so a second save becomes an update.
  await using var cmd=new SqlCommand(sql,cn);cmd.Parameters.AddWithValue("@s",(object?)x.Sifra??DBNull.Value);cmd.Parameters.AddWithValue("@n",x.Naziv.Trim());cmd.Parameters.AddWithValue("@o",(object?)x.Opis??DBNull.Value);cmd.Parameters.AddWithValue("@k",(object?)x.KontoPrihoda??DBNull.Value);cmd.Parameters.AddWithValue("@c",(object?)x.Cijena??DBNull.Value);cmd.Parameters.AddWithValue("@p",x.PdvStopa);cmd.Parameters.AddWithValue("@a",x.Aktivna);if(x.ID!=0)cmd.Parameters.AddWithValue("@id",x.ID);x.ID=Convert.ToInt32(await cmd.ExecuteScalarAsync());
 }

 /// <summary>Usluga je nositelj konta prihoda; ako nije upisano, koristi se konto 33 iz automatskog knjiženja.</summary>
 public async Task<string> ResolveRevenueAccountAsync(string? serviceAccount)
 {
  var account=(serviceAccount??"").Trim();
  if(!string.IsNullOrWhiteSpace(account)&&await AccountExistsAsync(account))return account;

  await using var cn=DbConnectionFactory.Create(AppSession.Config,AppSession.Firma.Baza);await cn.OpenAsync();
  await using var c=new SqlCommand("SELECT TOP 1 RTRIM(KONTO) FROM dbo.PODESENJAAUTOMATSKOGKNJIZENJA WHERE sifra=33",cn);
  var configured=(await c.ExecuteScalarAsync())?.ToString()?.Trim()??"";
  if(!string.IsNullOrWhiteSpace(configured)&&await AccountExistsAsync(configured))return configured;
  throw new InvalidOperationException("Usluga nema konto prihoda, a u Automatskom knjiženju nije ispravno podešeno konto 33 - Prihodi od usluga.");
 }

 private async Task<bool> AccountExistsAsync(string a)
 {
  await using var cn=DbConnectionFactory.Create(AppSession.Config,AppSession.Firma.Baza);await cn.OpenAsync();
  await using var c=new SqlCommand("SELECT CASE WHEN EXISTS(SELECT 1 FROM dbo.Konta WHERE RTRIM(konto)=@k) THEN 1 ELSE 0 END",cn);
  c.Parameters.AddWithValue("@k",a.Trim());return Convert.ToInt32(await c.ExecuteScalarAsync())==1;
 }
}

public static partial class SqlScriptRunner
{
 /// <summary>
 /// Matches a line holding only GO, in any case, optionally followed by a -- comment.
 /// </summary>
 [GeneratedRegex(@"^\s*GO\s*(?:--.*)?$",RegexOptions.IgnoreCase|RegexOptions.Multiline)] private static partial Regex GoRegex();
 // Postavke dokumenata (redovi dbo.Dokumenta po TIPPROMETA/TIPDOKU) drže Settings baza i TransferDocumentSettings: skripte baze firme ih ne upisuju.
 [GeneratedRegex(@"\b(INSERT(\s+INTO)?|UPDATE|DELETE(\s+FROM)?|MERGE(\s+INTO)?)\s+(\[?dbo\]?\.)?\[?Dokumenta\b",RegexOptions.IgnoreCase)] private static partial Regex DocumentSettingsRegex();
 public static async Task<string?> ExecuteFileAsync(SqlConnection cn,string path,bool hasLegacyHeader=true,bool stopOnError=true,bool skipDocumentSettings=false)
 {
  var text=await File.ReadAllTextAsync(path);string? version=null;
  if(hasLegacyHeader)
  {
   using var sr=new StringReader(text);
   // Legacy header: when the first line is SCRIPT and the second line is all digits, that number
   // is returned as the version and both lines are removed. A second line that is not all digits
   // is kept as SQL.
   if(string.Equals(sr.ReadLine()?.Trim(),"SCRIPT",StringComparison.OrdinalIgnoreCase))
   {
    var second=sr.ReadLine()?.Trim();if(!string.IsNullOrWhiteSpace(second)&&second.All(char.IsDigit))version=second;else if(second!=null)text=second+Environment.NewLine+sr.ReadToEnd();
    if(version!=null)text=sr.ReadToEnd();
   }
  }
  // Blank batches are skipped. With skipDocumentSettings, any batch that writes to Dokumenta is
  // skipped whole. When stopOnError is false, a failing batch is ignored and the next one runs.
  foreach(var raw in GoRegex().Split(text)){if(string.IsNullOrWhiteSpace(raw)||skipDocumentSettings&&DocumentSettingsRegex().IsMatch(raw))continue;try{await using var cmd=new SqlCommand(raw,cn){CommandTimeout=180};await cmd.ExecuteNonQueryAsync();}catch when(!stopOnError){}}
  return version;
 }
}
