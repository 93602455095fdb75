/*
 * Builds a stock-count differences report for one warehouse over a date range, as a DataTable.
 * Each counted line from the stocktake tables is paired with the book quantity computed from the
 * material card up to the count date. Book minus counted gives the difference, which is priced at
 * the counted line's unit price.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using talriNix.Shared.Security;

namespace talriNix.Services;
public sealed partial class MaterialService{
 public async Task<DataTable>GetInventoryDifferencesReportAsync(string tipMag,int magId,DateTime from,DateTime to){
  // The access check runs before any connection is opened.
  await ModuleAccess.DemandAsync("Materijalno",RightAction.View,tipMag,magId);
  var t=new DataTable();t.Columns.Add("Datum",typeof(DateTime));t.Columns.Add("Dokument",typeof(int));t.Columns.Add("Šifra",typeof(int));t.Columns.Add("Materijal");t.Columns.Add("JMJ");t.Columns.Add("Knjigovodstveno",typeof(decimal));t.Columns.Add("Popisano",typeof(decimal));t.Columns.Add("Razlika",typeof(decimal));t.Columns.Add("Vrijednost razlike",typeof(decimal));
  await using var c=CreateConnection();await c.OpenAsync();
  // If either stocktake table is absent, the empty table is returned with its columns, so callers
  // still get a valid, empty report.
  await using(var cols=new SqlCommand("SELECT COUNT(*) FROM sys.tables WHERE name IN('MatPopisDok','MatPopisDokKartica')",c))if(Convert.ToInt32(await cols.ExecuteScalarAsync())<2)return t;
  // The DATEADD bound makes the end date inclusive for its whole day, whatever time the DATUM
  // values carry.
  const string q="SELECT P.DATUM,P.BRDOK,K.MATID,ISNULL(M.NAZIV,''),ISNULL(M.JMJ,''),K.KOLICINA,ISNULL(K.CIJENA,0) FROM MatPopisDok P JOIN MatPopisDokKartica K ON K.TIPMAG=P.TIPMAG AND K.MAGID=P.MAGID AND K.TIPDOK=P.TIPDOK AND K.BRDOK=P.BRDOK LEFT JOIN Materijal M ON M.TIP=K.TIPMAT AND M.SIFRA=K.MATID WHERE P.TIPMAG=@tm AND P.MAGID=@mi AND P.DATUM>=@od AND P.DATUM<DATEADD(day,1,@do) ORDER BY P.DATUM,P.BRDOK,K.RBR";
  await using var cmd=new SqlCommand(q,c);cmd.Parameters.AddWithValue("@tm",tipMag);cmd.Parameters.AddWithValue("@mi",magId);cmd.Parameters.AddWithValue("@od",from.Date);cmd.Parameters.AddWithValue("@do",to.Date);
  await using var r=await cmd.ExecuteReaderAsync();
  while(await r.ReadAsync()){
   DateTime dt=Convert.ToDateTime(r[0]);int m=Convert.ToInt32(r[2]);decimal pop=Convert.ToDecimal(r[5]),tp=Convert.ToDecimal(r[6]),sada=0;
   // A second connection is used because the outer reader keeps the first one busy. Same-day
   // postings count, except document types 3 and 53 whose description contains 'po popisu', so
   // adjustments made from the count itself are left out.
   await using(var sc=CreateConnection()){await sc.OpenAsync();await using var ks=new SqlCommand("SELECT ISNULL(SUM(K.KOLICINA*K.MULT),0) FROM KarticaMaterijala K JOIN DokumentMaterijal D ON D.TIPMAG=K.TIPMAG AND D.MAGID=K.MAGID AND D.TIPDOK=K.TIPDOK AND D.BRDOK=K.BRDOK WHERE K.TIPMAG=@tm AND K.MAGID=@mi AND K.TIPMAT='M' AND K.MATID=@m AND (D.DATUM<@dt OR (D.DATUM=@dt AND NOT (K.TIPDOK IN(3,53) AND D.OPIS LIKE '%po popisu%')))",sc);ks.Parameters.AddWithValue("@tm",tipMag);ks.Parameters.AddWithValue("@mi",magId);ks.Parameters.AddWithValue("@m",m);ks.Parameters.AddWithValue("@dt",dt.Date);sada=Convert.ToDecimal(await ks.ExecuteScalarAsync());}
   // Example: counted 10, book 12 gives -2; at price 3.5 the value is -7.00.
   decimal diff=pop-sada;t.Rows.Add(dt,Convert.ToInt32(r[1]),m,r[3]?.ToString()??"",r[4]?.ToString()??"",sada,pop,diff,Math.Round(diff*tp,2));
  }return t;}}
