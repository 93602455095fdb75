/*
 * Lists the company databases registered in the settings database and opens one of them for a
 * user. Admins skip the rights lookup. Other users need an active Korisnici row, whose per-module
 * flags are split into session rights. Both paths finish in ActivateAsync, which switches
 * AppSession.Firma and rolls it back if setup fails.
 */
using Microsoft.Data.SqlClient;
using talriNix.Data;
using talriNix.Models;

namespace talriNix.Services;
public sealed class CompanyService{public async Task<List<Firma>> GetAllAsync(DatabaseConfig cfg){var list=new List<Firma>();await using var cn=DbConnectionFactory.Create(cfg,cfg.SettingsDatabase);await cn.OpenAsync();
// This runs on every call so the SELECT below can name FirmaIDf; ISNULL then turns missing values
// into 0.
await using(var ddl=new SqlCommand("IF COL_LENGTH('dbo.Firme','FirmaIDf') IS NULL ALTER TABLE dbo.Firme ADD FirmaIDf int NULL",cn))await ddl.ExecuteNonQueryAsync();
await using var cmd=new SqlCommand("SELECT Baza,BazaPrefix,BazaGodina,Opis,Firma1,Firma8,\r\nISNULL(FirmaIDf,0) FirmaIDf FROM dbo.Firme ORDER BY BazaGodina DESC,Opis",cn);
await using var rd=await cmd.ExecuteReaderAsync();
while(await rd.ReadAsync())list.Add(new Firma{FirmaIDf=Convert.ToInt32(rd["FirmaIDf"]),Baza=rd["Baza"].ToString()??"",BazaPrefix=rd["BazaPrefix"].ToString()??"",BazaGodina=Convert.ToInt32(rd["BazaGodina"]),Opis=rd["Opis"]?.ToString()??"",Firma1=rd["Firma1"]?.ToString()??"",Verzija=rd["Firma8"]?.ToString()??""});return list;}

public async Task<(bool Success,string Message)> OpenAsync(DatabaseConfig cfg,Firma firma,UserSession user){await using var cn=DbConnectionFactory.Create(cfg,firma.Baza);await cn.OpenAsync();
if(user.Admin){await ActivateAsync(firma);return(true, "");}
await using var cmd=new SqlCommand("SELECT TOP 1 * FROM dbo.Korisnici WHERE UserName=@u",cn);cmd.Parameters.AddWithValue("@u",user.UserName);
await using var rd=await cmd.ExecuteReaderAsync();
if(!await rd.ReadAsync())return(false,"Korisnik nema definisana prava u ovoj firmi.");
if(Convert.ToInt32(rd["Aktivan"])==0)return(false,"Korisnik nije aktivan u izabranoj firmi.");
// A NULL flag column reads as 0, which means no access to that module.
int ReadFlag(string n){return rd[n]==DBNull.Value?0:Convert.ToInt32(rd[n]);}
int gk=ReadFlag("GlavnaKnjiga"),bl=ReadFlag("Blagajna"),inv=ReadFlag("Inventar"),vp=ReadFlag("Veleprodaja"),mp=ReadFlag("Maloprodaja"),mat=ReadFlag("Materijalno"),osta=ReadFlag("Ostalo1"),osta2=ReadFlag("Ostalo2"),kk=ReadFlag("KifKuf");
// The low two bits hold the access level (0–3) and the higher bits feed the Ep fields on the next
// line. For example, a stored 6 gives 6&3=2 here and 6>>2=1 there.
user.GlavnaKnjiga=gk&3;user.Blagajna=bl&3;user.Inventar=inv&3;user.Veleprodaja=vp&3;user.Maloprodaja=mp&3;user.Materijalno=mat&3;user.Fakture=osta&3;user.Plate=osta2&3;user.KifKuf=kk&3;user.FiskalnaKasa=ReadFlag("FiskalnaKasa");
user.EpGK=gk>>2;user.EpBlagajna=bl>>2;user.EpInventar=inv>>2;user.EpVP=vp>>2;user.EpMP=mp>>2;user.EpMaterijalno=mat>>2;user.EpFakture=osta>>2;user.EpPlate=osta2>>2;user.EpKifKuf=kk>>2;
await ActivateAsync(firma);
return (true, "");
}
private static async Task ActivateAsync(Firma firma)
{
    // The previous company is kept so that a failure in schema setup, settings load or saving the
    // last company leaves the session on the company it had before.
    var previous = AppSession.Firma;
    try
    {
        AppSession.Firma = firma;
        await TalriNixExtensionSchemaService.EnsureForCurrentCompanyAsync();
        var company = await new CompanyMemorandumService().LoadSettingsAsync();
        talriNix.Shared.Support.Podrska.PostaviFirmu(company.Naziv, company.Mjesto);
        new ConfigurationService().SaveLastCompany(firma);
    }
    catch
    {
        AppSession.Firma = previous;
        throw;
    }
}}
