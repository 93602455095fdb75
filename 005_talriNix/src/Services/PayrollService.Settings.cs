/*
 * Reads and writes per-firm payroll settings in dbo.PlateFirma, sets a calculation's payment date
 * and works out a worker's monthly personal deduction from tax cards. Each public method first
 * calls EnsureReadyAsync, which returns the firm id used in its queries, and then opens its own
 * connection to PayrollDatabase. The save and update methods call ModuleAccess.DemandAsync before
 * touching the database. LicniOdbitakAsync instead runs on the caller's connection and
 * transaction, so its read is part of the caller's unit of work.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using talriNix.Data;
using talriNix.Models;
using talriNix.Shared.Security;
using Microsoft.Data.SqlClient;
namespace talriNix.Services;
/// <summary>
/// Moze is true only when Status is exactly "Novi". BrojSati starts at 174 unless the import sets
/// it.
/// </summary>
public sealed class ImportWorkerRow
{ public bool Uvezi{get;set;} public string Status{get;set;}=""; public string Poruka{get;set;}=""; public string JMBG{get;set;}=""; public string Prezime{get;set;}=""; public string Ime{get;set;}=""; public string Opcina{get;set;}=""; public string SifraOpcine{get;set;}=""; public string Spol{get;set;}=""; public DateTime? DatumRodjenja{get;set;} public int BrojSati{get;set;}=174; public decimal BrutoPlata{get;set;} public decimal LicniOdbitak{get;set;} public DateTime? PeriodOd{get;set;} public bool Moze=>Status=="Novi"; }
/// <summary>
/// Opis returns a one-line summary of these defaults. The flag chooses between the MIP-based
/// personal deduction text and the fixed 300,00 KM text.
/// </summary>
public sealed class ImportDefaults { public DateTime DatumZaposlenja{get;set;}=DateTime.Today; public string Entitet{get;set;}="FBiH"; public string RadnoMjesto{get;set;}="Radnik"; public int DnevnoSati{get;set;}=8; public string Opis(bool saLicnimOdbitkom)=>$"Datum zaposlenja: {DatumZaposlenja:dd.MM.yyyy}; entitet: {Entitet}; radno mjesto: {RadnoMjesto}; dnevno radno vrijeme: {DnevnoSati} h; vrsta ugovora: neodređeno; "+(saLicnimOdbitkom?"lični odbitak: iz MIP-a (ako postoji, inače 300,00 KM); ":"lični odbitak: 300,00 KM; ")+"grad = općina iz fajla; vrsta isplate: 1."; }
public sealed partial class PayrollService
{
 /// <summary>
 /// If the firm has no row, default settings are returned. NULL columns become empty strings, so
 /// callers never receive null for these three fields.
 /// </summary>
 public async Task<PayrollTaxReportSettings> GetTaxReportSettingsAsync(){int fid=await EnsureReadyAsync();using var cn=DbConnectionFactory.Create(AppSession.Config,PayrollDatabase);await cn.OpenAsync();using var c=new SqlCommand("SELECT JIB,Adresa,SifraDjelatnosti FROM dbo.PlateFirma WHERE FirmaID=@f",cn);c.Parameters.AddWithValue("@f",fid);using var r=await c.ExecuteReaderAsync();if(!await r.ReadAsync())return new PayrollTaxReportSettings();return new PayrollTaxReportSettings{JIB=r["JIB"] is DBNull?"":r["JIB"].ToString()??"",Adresa=r["Adresa"] is DBNull?"":r["Adresa"].ToString()??"",SifraDjelatnosti=r["SifraDjelatnosti"] is DBNull?"":r["SifraDjelatnosti"].ToString()??""};}
 /// <summary>
 /// Null properties are written as SQL NULL. If no row matches the firm id, the update changes
 /// nothing and raises no error.
 /// </summary>
 public async Task SaveTaxReportSettingsAsync(PayrollTaxReportSettings x){await ModuleAccess.DemandAsync("Ostalo2",RightAction.Create,null,null);int fid=await EnsureReadyAsync();using var cn=DbConnectionFactory.Create(AppSession.Config,PayrollDatabase);await cn.OpenAsync();using var c=new SqlCommand("UPDATE dbo.PlateFirma SET JIB=@j,Adresa=@a,SifraDjelatnosti=@s WHERE FirmaID=@f",cn);c.Parameters.AddWithValue("@f",fid);c.Parameters.AddWithValue("@j",(object?)x.JIB??DBNull.Value);c.Parameters.AddWithValue("@a",(object?)x.Adresa??DBNull.Value);c.Parameters.AddWithValue("@s",(object?)x.SifraDjelatnosti??DBNull.Value);await c.ExecuteNonQueryAsync();}
 /// <summary>
 /// ISNULL supplies a rate of 0.4 and automatic mode on when the columns are NULL. If the firm row
 /// is missing, the PayrollSettings defaults apply instead.
 /// </summary>
 public async Task<PayrollSettings> GetPayrollSettingsAsync(){int fid=await EnsureReadyAsync();using var cn=DbConnectionFactory.Create(AppSession.Config,PayrollDatabase);await cn.OpenAsync();using var c=new SqlCommand("SELECT ISNULL(MinuliRadStopaGodisnje,0.4),ISNULL(MinuliRadAutomatski,1) FROM dbo.PlateFirma WHERE FirmaID=@f",cn);c.Parameters.AddWithValue("@f",fid);using var r=await c.ExecuteReaderAsync();if(!await r.ReadAsync())return new PayrollSettings();return new PayrollSettings{MinuliRadStopaGodisnje=Convert.ToDecimal(r.GetValue(0)),AutomatskiMinuliRad=Convert.ToBoolean(r.GetValue(1))};}
 public async Task SavePayrollSettingsAsync(PayrollSettings x){await ModuleAccess.DemandAsync("Ostalo2",RightAction.Create,null,null);int fid=await EnsureReadyAsync();using var cn=DbConnectionFactory.Create(AppSession.Config,PayrollDatabase);await cn.OpenAsync();using var c=new SqlCommand("UPDATE dbo.PlateFirma SET MinuliRadStopaGodisnje=@s,MinuliRadAutomatski=@a WHERE FirmaID=@f",cn);c.Parameters.AddWithValue("@f",fid);c.Parameters.AddWithValue("@s",x.MinuliRadStopaGodisnje);c.Parameters.AddWithValue("@a",x.AutomatskiMinuliRad);await c.ExecuteNonQueryAsync();}
 /// <summary>
 /// Only the date part is stored, and a null argument clears the payment date.
 /// </summary>
 public async Task UpdateCalculationPaymentDateAsync(int calculationId,DateTime? datumIsplate){await ModuleAccess.DemandAsync("Ostalo2",RightAction.Create,null,null);await EnsureReadyAsync();using var cn=DbConnectionFactory.Create(AppSession.Config,PayrollDatabase);await cn.OpenAsync();using var c=new SqlCommand("UPDATE dbo.PlateObracuni SET DatumIsplate=@d WHERE ID=@id",cn);c.Parameters.AddWithValue("@id",calculationId);c.Parameters.AddWithValue("@d",(object?)datumIsplate?.Date??DBNull.Value);await c.ExecuteNonQueryAsync();}
 private static async Task<decimal> LicniOdbitakAsync(SqlConnection cn, SqlTransaction tr, int workerId, DateTime date)
 {
  // Picks the card valid on the given date. If several cards overlap, the latest DatumOd wins, and
  // ties go to the highest ID.
  using var c=new SqlCommand("SELECT TOP 1 OsnovniOdbitak,Faktor,FaktorDjeca,FaktorUzdrzavani FROM dbo.PlatePorezneKartice WHERE RadnikID=@r AND DatumOd<=@d AND (DatumDo IS NULL OR DatumDo>=@d) ORDER BY DatumOd DESC,ID DESC",cn,tr);
  c.Parameters.AddWithValue("@r",workerId);c.Parameters.AddWithValue("@d",date.Date);
  using var r=await c.ExecuteReaderAsync();
  // A worker with no valid card gets no deduction.
  if(!await r.ReadAsync())return 0m;
  // The three factors are summed into a single multiplier for the basic deduction.
  decimal o=Convert.ToDecimal(r["OsnovniOdbitak"]),f=Convert.ToDecimal(r["Faktor"])+Convert.ToDecimal(r["FaktorDjeca"])+Convert.ToDecimal(r["FaktorUzdrzavani"]);
  // The annual amount is turned into a monthly one. For example, a basic deduction of 3600 with
  // factors 1, 0.5 and 0 gives 3600 × 1.5 / 12 = 450, which is then passed through Z.
  return Z(o*f/12m);
 }
}
