/*
 * Builds two production-order reports for a date range as DataTables. One lists each order's
 * material lines with planned and actual quantity, price and value; the other lists whole orders
 * with planned cost, actual cost and their difference. Each method opens its own connection from
 * CreateConnection and can be narrowed to one unit. Columns are added without a type, so cells are
 * kept as text.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
namespace talriNix.Services;
public sealed partial class ProductionService
{
 public async Task<DataTable> GetProductionOrderMaterialComparisonAsync(DateTime from,DateTime to,int? unitId)
 {
  DataTable outTable=new();
  foreach(var c in new[]{"Nalog","Datum","Proizvodnja","Šifra","Materijal","JMJ","Plan","Stvarno","Cijena","Vrijednost"})outTable.Columns.Add(c);
  await using var cn=CreateConnection();await cn.OpenAsync();
  // The upper bound is the day after to, so rows on the last day at any time are included: to = 5
  // March keeps anything before 6 March 00:00. The last column is actual quantity times price.
  const string q="SELECT N.BrNalog,N.Datum,J.Naziv,M.MatID,M.Naziv,M.JMJ,M.KolicinaPlanska,M.KolicinaStvarna,M.Cijena,M.KolicinaStvarna*M.Cijena FROM ProizvodnjaNalogMaterijal M JOIN ProizvodnjaNalog N ON N.NalogID=M.NalogID JOIN ProizvodnjaJedinica J ON J.JedinicaID=N.JedinicaID WHERE N.Datum>=@od AND N.Datum<DATEADD(day,1,@do) AND (@j IS NULL OR N.JedinicaID=@j) ORDER BY N.Datum,N.BrNalog,M.Rbr";
  // DBNull for a missing unitId makes the @j IS NULL test true, so all units are returned.
  await using var cmd=new SqlCommand(q,cn);cmd.Parameters.AddWithValue("@od",from.Date);cmd.Parameters.AddWithValue("@do",to.Date);cmd.Parameters.AddWithValue("@j",unitId.HasValue?unitId.Value:DBNull.Value);
  // Order numbers are shown as "P-" plus the stored number; rows stay sorted by date, order and
  // line.
  await using var r=await cmd.ExecuteReaderAsync();while(await r.ReadAsync())outTable.Rows.Add($"P-{r[0]}",r[1],r[2],r[3],r[4],r[5],r[6],r[7],r[8],r[9]);return outTable;
 }
 public async Task<DataTable> GetProductionOrderOverviewAsync(DateTime from,DateTime to,int? unitId,string? status)
 {
  DataTable outTable=new();
  foreach(var c in new[]{"Nalog","Datum","Proizvodnja","Status","Planski trošak","Stvarni trošak","Odstupanje","MAT dok.","GP dok.","GK"})outTable.Columns.Add(c);
  await using var cn=CreateConnection();await cn.OpenAsync();
  // Deviation is actual minus planned, so plan 100 and actual 120 gives 20.
  const string q="SELECT N.BrNalog,N.Datum,J.Naziv,N.Status,N.PlanskiTrosak,N.StvarniTrosak,N.StvarniTrosak-N.PlanskiTrosak,N.BrDokMat,N.BrDokGP,N.BrNalGK FROM ProizvodnjaNalog N JOIN ProizvodnjaJedinica J ON J.JedinicaID=N.JedinicaID WHERE N.Datum>=@od AND N.Datum<DATEADD(day,1,@do) AND (@j IS NULL OR N.JedinicaID=@j) AND (@st IS NULL OR N.Status=@st) ORDER BY N.Datum,N.BrNalog";
  // A blank or whitespace status is sent as NULL, which turns the status filter off instead of
  // matching an empty status.
  await using var cmd=new SqlCommand(q,cn);cmd.Parameters.AddWithValue("@od",from.Date);cmd.Parameters.AddWithValue("@do",to.Date);cmd.Parameters.AddWithValue("@j",unitId.HasValue?unitId.Value:DBNull.Value);cmd.Parameters.AddWithValue("@st",string.IsNullOrWhiteSpace(status)?DBNull.Value:status);
  await using var r=await cmd.ExecuteReaderAsync();while(await r.ReadAsync())outTable.Rows.Add($"P-{r[0]}",r[1],r[2],r[3],r[4],r[5],r[6],r[7],r[8],r[9]);return outTable;
 }
}
