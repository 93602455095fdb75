/*
 * Reads, checks, saves and exports the KUF and KIF VAT book rows of the company database chosen in
 * AppSession, and compares their VAT with the general ledger. Database methods open their own
 * connection through Open, except SumLedgerAsync, which reuses its caller's. Rows come either from
 * a direct query on KufKifKartica or, for type "I", from the DajKifKarticu procedure. Both paths
 * end in ValidateRows, which sets Severity and Kontrola on every row. ControlAgainstLedgerAsync
 * counts those Severity values, so it expects rows that were loaded here. Manual saves run in one
 * transaction that assigns part and sequence numbers before inserting.
 */
using talriNix.Models; using Microsoft.Data.SqlClient; using System.Data; using System.Globalization; using System.IO; using System.Text;
namespace talriNix.Services;
public sealed class VatBookService
{
 SqlConnection Open()
 {
  // Every database method goes through here, so each one throws before connecting when no company
  // database is selected.
  if(AppSession.Firma==null) throw new InvalidOperationException("Nije odabrana poslovna baza.");
  return talriNix.Data.DbConnectionFactory.Create(AppSession.Config,AppSession.Firma.Baza);
 }
 /// <summary>
 /// Lists the distinct object type and code pairs that have documents of the given type. Each is
 /// named by the partner name, else the document description, else "TIPOBJ/SIFOBJ".
 /// </summary>
 public async Task<List<VatBookObject>> GetObjectsAsync(string tip)
 {
  using var cn=Open(); await cn.OpenAsync(); var r=new List<VatBookObject>();
  using var cmd=new SqlCommand(@"
SELECT DISTINCT d.TIPOBJ,d.SIFOBJ,
       COALESCE(NULLIF(k.NAZ1,''), NULLIF(d.OPIS,''), d.TIPOBJ+'/'+CONVERT(varchar(10),d.SIFOBJ)) NAZIV
FROM KufKifDokument d
LEFT JOIN Komitenti k ON k.TIP=d.TIPOBJ AND k.SIFRA=d.SIFOBJ
WHERE d.TIP=@tip
ORDER BY d.TIPOBJ,d.SIFOBJ",cn);
  cmd.Parameters.AddWithValue("@tip",tip);
  try { using var rd=await cmd.ExecuteReaderAsync(); while(await rd.ReadAsync()) r.Add(new VatBookObject{TipObj=S(rd,"TIPOBJ"),SifObj=I(rd,"SIFOBJ"),Naziv=S(rd,"NAZIV")}); } catch { }
  // The leading "*" entry is the value LoadAsync treats as all objects, because its query matches
  // every object when @o is "*".
  r.Insert(0,new VatBookObject{TipObj="*",SifObj=-1,Naziv="SVA SKLADIŠTA / OBJEKTI"}); return r;
 }
 public async Task<List<VatInvoiceType>> GetInvoiceTypesAsync(string tip)
 {
  using var cn=Open(); await cn.OpenAsync(); var r=new List<VatInvoiceType>();
  try
  {
   // The DajKufKifTipoveFaktura procedure is tried first, and SKR is read only when the procedure
   // returns that column. If the call fails, the catch runs a direct query on KufKifTipFakture
   // into the same list.
   using var cmd=new SqlCommand("EXEC DajKufKifTipoveFaktura @tip",cn); cmd.Parameters.AddWithValue("@tip",tip);
   using var rd=await cmd.ExecuteReaderAsync();
   while(await rd.ReadAsync()) r.Add(new VatInvoiceType{TipFak=S(rd,"TIPFAK"),Opis=S(rd,"OPIS"),Skr=Has(rd,"SKR")?S(rd,"SKR"):""});
  }
  catch
  {
   using var cmd=new SqlCommand("SELECT TIPFAK,OPIS,ISNULL(SKR,'') SKR FROM KufKifTipFakture WHERE TIP=@tip ORDER BY TIPFAK",cn);
   cmd.Parameters.AddWithValue("@tip",tip);
   using var rd=await cmd.ExecuteReaderAsync();
   while(await rd.ReadAsync()) r.Add(new VatInvoiceType{TipFak=S(rd,"TIPFAK"),Opis=S(rd,"OPIS"),Skr=S(rd,"SKR")});
  }
  return r;
 }
 /// <summary>
 /// Returns the codes and names of one partner type, "K" by default, sorted by name and then by
 /// code.
 /// </summary>
 public async Task<List<LookupItem>> GetPartnersAsync(string tipKom="K")
 {
  using var cn=Open(); await cn.OpenAsync(); var r=new List<LookupItem>();
  using var cmd=new SqlCommand("SELECT SIFRA,NAZ1 FROM Komitenti WHERE TIP=@t ORDER BY NAZ1,SIFRA",cn);cmd.Parameters.AddWithValue("@t",tipKom);
  using var rd=await cmd.ExecuteReaderAsync();while(await rd.ReadAsync())r.Add(new LookupItem{Id=I(rd,"SIFRA"),Name=S(rd,"NAZ1")});return r;
 }
 public async Task<List<VatBookRow>> LoadAsync(string tip,string tipObj,int sifObj,int? dio,DateTime? od=null,DateTime? doDatuma=null)
 {
  // A month number in dio overrides od and doDatuma. With dio 3 the range runs from the 1st to the
  // last day of month 3 of the company's book year, or of the current year when no company is set.
  // dio must be 1 to 12, or the DateTime constructor throws.
  if(dio.HasValue){var y=AppSession.Firma?.BazaGodina??DateTime.Today.Year;od=new DateTime(y,dio.Value,1);doDatuma=od.Value.AddMonths(1).AddDays(-1);}
  // Type "I" is read through the procedure path. The range is already resolved here, so dio is
  // passed as null.
  if(tip=="I") return await LoadLegacyKifAsync(tipObj,sifObj,null,od,doDatuma);
  var r=new List<VatBookRow>();using var cn=Open();await cn.OpenAsync();
  // Joins the partner and the object to their municipality location and gives -1 when any link is
  // missing. The date end compares below the next day, so @do covers its whole day. A "*" object
  // matches everything; otherwise both type and code must match. KomitentPdv comes from the NAZ3
  // column and KomitentJib from the PDVBROJ column, as the aliases state.
  using var cmd=new SqlCommand(@"
SELECT k.TIP,k.TIPOBJ,k.SIFOBJ,k.DIO,k.RBR,k.TIPKOM,k.SIFKOM,k.TIPFAK,k.BRFAK,k.DATFAK,
 k.OSNOVICA,k.PDV,k.IZNOSSAPDV,ISNULL(k.PDVZAODBITI,0) PDVZAODBITI,ISNULL(k.PDVNEODBITI,0) PDVNEODBITI,
 ISNULL(k.DATUM,k.DATFAK) DATUM,ISNULL(kom.NAZ1,'') KOMITENT,
 ISNULL(kom.NAZ3,'') PDVBROJ, ISNULL(kom.PDVBROJ,'') JIB, ISNULL(kom.PDV,0) REGPDV,
 LTRIM(RTRIM(ISNULL(kom.NAZ4,'')+' '+ISNULL(kom.POSTA,'')+' '+ISNULL(kom.NAZ5,''))) ADRESA,
 ISNULL(CONVERT(int,lok.LOKACIJA),-1) KOMLOK, ISNULL(CONVERT(int,objLok.LOKACIJA),-1) OBJLOK,
 ISNULL(tf.OPIS,'') TIPFAKOPIS
FROM KufKifKartica k
LEFT JOIN Komitenti kom ON kom.TIP=k.TIPKOM AND kom.SIFRA=k.SIFKOM
LEFT JOIN Opstine op ON op.SIFRA=kom.SIFOPST
LEFT JOIN TipLokacija lok ON lok.LOKACIJA=op.LOKACIJA
LEFT JOIN Komitenti obj ON obj.TIP=k.TIPOBJ AND obj.SIFRA=k.SIFOBJ
LEFT JOIN Opstine objOp ON objOp.SIFRA=obj.SIFOPST
LEFT JOIN TipLokacija objLok ON objLok.LOKACIJA=objOp.LOKACIJA
LEFT JOIN KufKifTipFakture tf ON tf.TIP=k.TIP AND tf.TIPFAK=k.TIPFAK
WHERE k.TIP=@tip AND (@o='*' OR (k.TIPOBJ=@o AND k.SIFOBJ=@s))
 AND (@od IS NULL OR k.DATFAK>=@od)
 AND (@do IS NULL OR k.DATFAK<DATEADD(day,1,@do))
ORDER BY k.DIO,k.RBR",cn);
  cmd.Parameters.AddWithValue("@tip",tip);cmd.Parameters.AddWithValue("@o",tipObj);cmd.Parameters.AddWithValue("@s",sifObj);
  // Null bounds are sent as DBNull, so the IS NULL tests in the query drop that side of the range.
  cmd.Parameters.Add("@od",SqlDbType.Date).Value=(object?)od?.Date??DBNull.Value;cmd.Parameters.Add("@do",SqlDbType.Date).Value=(object?)doDatuma?.Date??DBNull.Value;
  using var rd=await cmd.ExecuteReaderAsync();
	while(await rd.ReadAsync())r.Add(new VatBookRow{Tip=S(rd,"TIP"),TipObj=S(rd,"TIPOBJ"),SifObj=I(rd,"SIFOBJ"),Dio=I(rd,"DIO"),Rbr=I(rd,"RBR"),TipKom=S(rd,"TIPKOM"),SifKom=I(rd,"SIFKOM"),TipFak=S(rd,"TIPFAK"),TipFakOpis=S(rd,"TIPFAKOPIS"),BrFak=S(rd,"BRFAK"),DatFak=D(rd,"DATFAK"),Datum=D(rd,"DATUM"),Osnovica=M(rd,"OSNOVICA"),Pdv=M(rd,"PDV"),IznosSaPdv=M(rd,"IZNOSSAPDV"),PdvZaOdbiti=M(rd,"PDVZAODBITI"),PdvNeOdbiti=M(rd,"PDVNEODBITI"),KomitentNaziv=S(rd,"KOMITENT"),KomitentPdv=S(rd,"PDVBROJ"),KomitentJib=S(rd,"JIB"),KomitentRegistrovanPdv=I(rd,"REGPDV")!=0,KomitentLokacija=I(rd,"KOMLOK"),ObjekatLokacija=I(rd,"OBJLOK"),KomitentAdresa=S(rd,"ADRESA")});
 ValidateRows(r,tip);return r;
 }

 async Task<List<VatBookRow>> LoadLegacyKifAsync(string tipObj,int sifObj,int? dio,DateTime? od,DateTime? doDatuma)
 {
  if(dio.HasValue){var y=AppSession.Firma?.BazaGodina??DateTime.Today.Year;od=new DateTime(y,dio.Value,1);doDatuma=od.Value.AddMonths(1).AddDays(-1);}
  // The procedure always receives both bounds: the book year's first or last day fills whichever
  // side is missing.
  var odV=(od??new DateTime(AppSession.Firma?.BazaGodina??DateTime.Today.Year,1,1)).Date;
  var doV=(doDatuma??new DateTime(AppSession.Firma?.BazaGodina??DateTime.Today.Year,12,31)).Date;
  var r=new List<VatBookRow>();using var cn=Open();await cn.OpenAsync();
  using var cmd=new SqlCommand("DajKifKarticu",cn){CommandType=CommandType.StoredProcedure};
  // For "*" the procedure gets @sveukupna 1 with object type "C" and code 0. Otherwise it gets 0
  // with the chosen object.
  cmd.Parameters.AddWithValue("@sveukupna",tipObj=="*"?1:0);
  cmd.Parameters.AddWithValue("@tipObj",tipObj=="*"?"C":tipObj);
  cmd.Parameters.AddWithValue("@sifObj",tipObj=="*"?0:sifObj);
  // The end bound becomes 23:59:59.997 of the last day, the last value SQL Server datetime holds
  // before midnight, so that whole day is included.
  cmd.Parameters.AddWithValue("@odDatuma",odV);cmd.Parameters.AddWithValue("@doDatuma",doV.AddDays(1).AddMilliseconds(-3));
  using(var rd=await cmd.ExecuteReaderAsync())
  while(await rd.ReadAsync())
  {
   // Optional columns are probed with Has, so a missing column yields false, "", "K" or 0 instead
   // of an exception.
   var registrovan=Has(rd,"REGISTROVAN")&&I(rd,"REGISTROVAN")!=0;
   var pibi=Has(rd,"POREZID")?S(rd,"POREZID"):"";
   // DATFAK fills both DatFak and Datum. The POZ6 to POZ14 amounts are carried over with
   // UseLegacyKifPositions set.
   r.Add(new VatBookRow{Tip="I",TipObj=S(rd,"TIPOBJ"),SifObj=I(rd,"SIFOBJ"),Dio=I(rd,"DIO"),Rbr=I(rd,"RBR"),
    TipKom=Has(rd,"TIP")?S(rd,"TIP"):"K",SifKom=I(rd,"SIFKOM"),TipFak=S(rd,"TIPFAK"),BrFak=S(rd,"BRFAK"),
    DatFak=D(rd,"DATFAK"),Datum=D(rd,"DATFAK"),Osnovica=M(rd,"OSNOVICA"),Pdv=M(rd,"PDV"),IznosSaPdv=M(rd,"IZNOSSAPDV"),
    KomitentNaziv=S(rd,"NAZ1"),KomitentPdv=pibi,KomitentJib=Has(rd,"PDVBROJ")?S(rd,"PDVBROJ"):"",KomitentRegistrovanPdv=registrovan,
    KomitentAdresa=Has(rd,"Sjediste")?S(rd,"Sjediste"):"",
    UseLegacyKifPositions=true,LegacyPoz6=Has(rd,"POZ6")?M(rd,"POZ6"):0,LegacyPoz7=Has(rd,"POZ7")?M(rd,"POZ7"):0,LegacyPoz8=Has(rd,"POZ8")?M(rd,"POZ8"):0,
    LegacyPoz9=Has(rd,"POZ9")?M(rd,"POZ9"):0,LegacyPoz10=Has(rd,"POZ10")?M(rd,"POZ10"):0,LegacyPoz11=Has(rd,"POZ11")?M(rd,"POZ11"):0,
    LegacyPoz12=Has(rd,"POZ12")?M(rd,"POZ12"):0,LegacyPoz13=Has(rd,"POZ13")?M(rd,"POZ13"):0,LegacyPoz14=Has(rd,"POZ14")?M(rd,"POZ14"):0});
  }

  // OBJECT_ID returns NULL when FinansVoziloDokument does not exist, and then vehicle marking is
  // skipped.
  using(var veh=new SqlCommand("SELECT OBJECT_ID('dbo.FinansVoziloDokument','U')",cn))
  if(await veh.ExecuteScalarAsync() is not null and not DBNull)
  {
   using var sc=new SqlCommand(@"SELECT V.TIPOBJ,V.SIFOBJ,V.KIF_DIO,V.KIF_RBR
FROM dbo.FinansVoziloDokument V JOIN dbo.DokumentFinansijskiStatus F ON F.TIPOBJ=V.TIPOBJ AND F.SIFOBJ=V.SIFOBJ AND F.TIPDOK=V.TIPDOK AND F.BRDOK=V.BRDOK
WHERE V.TIPDOK=101 AND F.KUFKIF_KNJIZENO=1 AND F.KUFKIF_TIP='KIF'",cn);
   using var st=await sc.ExecuteReaderAsync();
   // Each ledger-booked KIF vehicle document flags the loaded rows that share its object, part and
   // sequence key. ValidateRows then skips the base-plus-VAT check for those rows. The list is
   // scanned once per result row.
   while(await st.ReadAsync())
    foreach(var row in r.Where(x=>x.TipObj==Convert.ToString(st[0])!.Trim()&&x.SifObj==Convert.ToInt32(st[1])&&x.Dio==Convert.ToInt32(st[2])&&x.Rbr==Convert.ToInt32(st[3]))) row.PosebanPostupakVozila=true;
  }
  ValidateRows(r,"I");return r;
 }

 public static void ValidateRows(List<VatBookRow> rows,string tip)
 {
  // The key joins partner type, partner code and the trimmed, upper-cased invoice number, so "
  // ab1" and "AB1" from one partner count as duplicates. Groups with a blank number are left out,
  // and every row of a duplicated key gets the error.
  var dups=rows.GroupBy(x=>$"{x.TipKom}|{x.SifKom}|{x.BrFak.Trim().ToUpperInvariant()}").Where(g=>!string.IsNullOrWhiteSpace(g.First().BrFak)&&g.Count()>1).Select(g=>g.Key).ToHashSet();
  foreach(var row in rows){var errors=new List<string>();var warnings=new List<string>();
   if(string.IsNullOrWhiteSpace(row.BrFak))errors.Add("Nedostaje broj fakture");
   // D reads a NULL DATFAK as today, so this check only catches stored dates before 2000.
   if(row.DatFak.Year<2000)errors.Add("Neispravan datum");
   if(string.IsNullOrWhiteSpace(row.KomitentNaziv))errors.Add("Nedostaje komitent");
   if(dups.Contains($"{row.TipKom}|{row.SifKom}|{row.BrFak.Trim().ToUpperInvariant()}"))errors.Add("Dupli broj fakture za istog komitenta");
   // Only KUF rows ("U") require deductible plus non-deductible VAT to equal total VAT within
   // 0.02.
   if(tip=="U"&&Math.Abs(row.PdvZaOdbiti+row.PdvNeOdbiti-row.Pdv)>0.02m)errors.Add("Odbitni + neodbitni PDV nije jednak ukupnom PDV-u");
   // Example: base 100.00, VAT 17.00 and total 117.04 differ by 0.04 and pass, while a total of
   // 117.06 adds a warning. Vehicle rows and invoice type "P" are exempt.
   if(!row.PosebanPostupakVozila&&row.TipFak!="P"&&Math.Abs(row.Osnovica+row.Pdv-row.IznosSaPdv)>0.05m)warnings.Add("Osnovica + PDV nije jednako iznosu sa PDV-om");
   if(string.IsNullOrWhiteSpace(row.KomitentPdv)&&row.TipFak is not ("I" or "N" or "G"))warnings.Add("Nedostaje ID/JIB/PDV broj");
   // Severity is 2 when there is any error, 1 when there are only warnings, and 0 otherwise.
   // Kontrola lists errors before warnings, joined by "; ".
   row.Severity=errors.Count>0?2:warnings.Count>0?1:0;row.Kontrola=string.Join("; ",errors.Concat(warnings));}
 }
 /// <summary>
 /// Each amount is summed over the rows, and an empty sequence gives all zeros. The sequence is
 /// enumerated once per sum.
 /// </summary>
 public static VatBookTotals Totals(IEnumerable<VatBookRow> rows)=>new(){Osnovica=rows.Sum(x=>x.Osnovica),Pdv=rows.Sum(x=>x.Pdv),IznosSaPdv=rows.Sum(x=>x.IznosSaPdv),PdvZaOdbiti=rows.Sum(x=>x.PdvZaOdbiti),PdvNeOdbiti=rows.Sum(x=>x.PdvNeOdbiti),Pausalna=rows.Sum(x=>x.KufPausalnaNaknada)};

	public async Task SaveManualAsync(VatBookRow row,bool isNew)
	{
	// A new row needs the Create right and an edit needs Edit. This check and both input checks
	// run before any connection opens.
	await ModuleAccess.DemandAsync("KifKuf",isNew?Shared.Security.RightAction.Create:Shared.Security.RightAction.Edit);
	if(row.SifKom<=0)throw new InvalidOperationException("Odaberite komitenta.");
	 if(string.IsNullOrWhiteSpace(row.BrFak))throw new InvalidOperationException("Broj fakture je obavezan.");
	using var cn=Open();await cn.OpenAsync();
	using var tx=await cn.BeginTransactionAsync() as SqlTransaction;
	try
	{
	 // A new row goes into the highest existing part for its book type and object, or part 1 when
	 // none exists, and row.Dio is overwritten.
	 if(isNew){using var qDio=new SqlCommand("SELECT ISNULL(MAX(DIO),0) FROM dbo.KufKifDokument WHERE TIP=@t AND TIPOBJ=@o AND SIFOBJ=@s",cn,tx);qDio.Parameters.AddWithValue("@t",row.Tip);qDio.Parameters.AddWithValue("@o",row.TipObj);qDio.Parameters.AddWithValue("@s",row.SifObj);var d=Convert.ToInt32(await qDio.ExecuteScalarAsync());row.Dio=d>0?d:1;}
	 using(var doc=new SqlCommand("UpdateKifKufDokument",cn,tx){CommandType=CommandType.StoredProcedure})
	 {
	  doc.Parameters.AddWithValue("@tipFak",row.Tip);doc.Parameters.AddWithValue("@tipObj",row.TipObj);doc.Parameters.AddWithValue("@sifObj",row.SifObj);doc.Parameters.AddWithValue("@dio",row.Dio);
	  // The description is "KUF" or "KIF", then the part as two digits, a slash and the book year;
	  // part 3 gives "KUF 03/" followed by the year.
	  doc.Parameters.AddWithValue("@opis",$"{(row.Tip=="U"?"KUF":"KIF")} {row.Dio:00}/{AppSession.Firma?.BazaGodina}");doc.Parameters.AddWithValue("@kreirajNovi",0);
		 doc.Parameters.Add("@noviBroj",SqlDbType.Int).Direction=ParameterDirection.Output;await doc.ExecuteNonQueryAsync();
		}
		// New rows, and edits without a sequence number, take MAX(RBR)+1 within the part; existing
		// numbers 1 to 7 give 8. UPDLOCK with HOLDLOCK keeps that range locked until commit, so
		// concurrent saves cannot draw the same number.
		if(isNew||row.Rbr<=0)
		{using var qq=new SqlCommand("SELECT ISNULL(MAX(RBR),0)+1 FROM KufKifKartica WITH(UPDLOCK,HOLDLOCK) WHERE TIP=@t AND TIPOBJ=@o AND SIFOBJ=@s AND DIO=@d",cn,tx);qq.Parameters.AddWithValue("@t",row.Tip);qq.Parameters.AddWithValue("@o",row.TipObj);qq.Parameters.AddWithValue("@s",row.SifObj);qq.Parameters.AddWithValue("@d",row.Dio);row.Rbr=Convert.ToInt32(await qq.ExecuteScalarAsync());}
		else{using var del=new SqlCommand("DELETE KufKifKartica WHERE TIP=@t AND TIPOBJ=@o AND SIFOBJ=@s AND DIO=@d AND RBR=@r",cn,tx);AddKey(del,row);await del.ExecuteNonQueryAsync();}
		 // Type "U" goes to InsertKufRow with the deductible split and the document date. Any
		 // other type goes to InsertKifRow with a zero rabat.
		 string spName=row.Tip=="U"?"InsertKufRow":"InsertKifRow";
		 using var ins=new SqlCommand(spName,cn,tx){CommandType=CommandType.StoredProcedure};
		 ins.Parameters.AddWithValue("@tipObj",row.TipObj);ins.Parameters.AddWithValue("@sifObj",row.SifObj);ins.Parameters.AddWithValue("@dio",row.Dio);ins.Parameters.AddWithValue("@rbr",row.Rbr);
		 ins.Parameters.AddWithValue("@tipFak",row.TipFak);ins.Parameters.AddWithValue("@brFak",row.BrFak.Trim());ins.Parameters.AddWithValue("@tipKom",row.TipKom);ins.Parameters.AddWithValue("@sifKom",row.SifKom);ins.Parameters.AddWithValue("@datFak",row.DatFak.Date);
		 ins.Parameters.AddWithValue("@osnovica",row.Osnovica);ins.Parameters.AddWithValue("@pdv",row.Pdv);ins.Parameters.AddWithValue("@iznosSaPDV",row.IznosSaPdv);
		 if(row.Tip=="U"){ins.Parameters.AddWithValue("@zaOdbiti",row.PdvZaOdbiti);ins.Parameters.AddWithValue("@zaNeodbiti",row.PdvNeOdbiti);ins.Parameters.AddWithValue("@datum",row.Datum.Date);}
		 else ins.Parameters.AddWithValue("@rabat",0m);
		 // The transaction commits only after the insert. Any failure from the part query onward
		 // rolls back and rethrows.
		 await ins.ExecuteNonQueryAsync();await tx.CommitAsync();
	}
	catch{await tx.RollbackAsync();throw;}
}

 public async Task DeleteManualAsync(VatBookRow row)
 {
  // Deleting needs only the Edit right. It runs without a transaction and removes rows matching
  // the full key; when none match, nothing is deleted and no error is raised.
  await ModuleAccess.DemandAsync("KifKuf",Shared.Security.RightAction.Edit);
  using var cn=Open();await cn.OpenAsync();
  using var c=new SqlCommand("DELETE KufKifKartica WHERE TIP=@t AND TIPOBJ=@o AND SIFOBJ=@s AND DIO=@d AND RBR=@r",cn);
  AddKey(c,row);await c.ExecuteNonQueryAsync();
 }

 /// <summary>
 /// Writes a semicolon-separated file: type "I" uses the 16-column KIF layout and any other type
 /// uses the 11-column KUF layout. Text passes through cho, amounts through chp, and dates are
 /// written as dd.MM.yyyy.
 /// </summary>
 public async Task ExportCsvAsync(string path,string tip,IEnumerable<VatBookRow> rows)
 {
  var sb=new StringBuilder();
  if(tip=="I")
  {
   sb.AppendLine("RBR;BROJ_FAKTURE;DATUM_IZDAVANJA;NAZIV_KUPCA;ID_KUPCA;IZNOS_FAKTURE;INTERNA_VANPOSLOVNA;INTERNA_POSLOVNA;IZVOZ;OSLOBODJENO_PDV;REG_OSNOVICA;REG_PDV;NEREG_OSNOVICA;NEREG_PDV;SVEGA_OSNOVICA;SVEGA_PDV");
   foreach(var r in rows)sb.AppendLine(string.Join(";",[r.Rbr.ToString(),cho(r.BrFak),r.DatFak.ToString("dd.MM.yyyy"),cho(r.KomitentNaziv),cho(r.KomitentPdv),chp(r.KifIznosFakture),chp(r.KifInternaVanposlovna),chp(r.KifInternaPoslovna),chp(r.KifIzvoz),chp(r.KifOslobodjeno),chp(r.KifRegistrovanaOsnovica),chp(r.KifRegistrovaniPdv),chp(r.KifNeregistrovanaOsnovica),chp(r.KifNeregistrovaniPdv),chp(r.KifOporezivaOsnovica),chp(r.KifObracunatiPdv)]));
  }
  else
  {
   sb.AppendLine("RBR;BROJ_FAKTURE;DATUM_FAKTURE;DOBAVLJAC_I_SJEDISTE;ID_JMBG;FAKTURA_BEZ_PDV;FAKTURA_SA_PDV;PAUSALNA_NAKNADA;UKUPNI_ULAZNI_PDV;PDV_ZA_ODBITI;PDV_NEODBITNI");
   foreach(var r in rows)sb.AppendLine(string.Join(";",[r.Rbr.ToString(),cho(r.BrFak),r.DatFak.ToString("dd.MM.yyyy"),cho((r.KomitentNaziv+" "+r.KomitentAdresa).Trim()),cho(r.KomitentPdv),chp(r.KufBezPdv),chp(r.KufSaPdv),chp(r.KufPausalnaNaknada),chp(r.KufUlazniPdv),chp(r.PdvZaOdbiti),chp(r.PdvNeOdbiti)]));
  }
  // The whole text is built in memory and replaces any existing file at path.
  await File.WriteAllTextAsync(path,"\uFEFF"+sb,Encoding.UTF8);
 }

 public async Task<VatControlResult> ControlAgainstLedgerAsync(DateTime od,DateTime doDatuma,IEnumerable<VatBookRow> kif,IEnumerable<VatBookRow> kuf)
 {
  using var cn=Open();await cn.OpenAsync();
  var accounts=new Dictionary<int,string>();
  // Settings rows 2, 12, 17 and 31 hold the account numbers. A missing row is simply absent from
  // the dictionary.
  using(var c=new SqlCommand("SELECT sifra,RTRIM(konto) konto FROM PodesenjaAutomatskogKnjizenja WHERE sifra IN(2,12,17,31)",cn))
  using(var r=await c.ExecuteReaderAsync())while(await r.ReadAsync())accounts[I(r,"sifra")]=S(r,"konto");
  decimal outVat=0,inVat=0;
  // When none of those settings exist, both ledger sums stay 0.
  if(accounts.Count>0)
  {
   // Rows 12, 17 and 31 give the output accounts, and Distinct stops a shared account from being
   // summed twice. Row 2 alone gives the input account.
   string[] outKonti=new[]{12,17,31}.Where(accounts.ContainsKey).Select(x=>accounts[x]).Distinct().ToArray();
   string[] inKonti=accounts.TryGetValue(2,out var p)?new[]{p}:Array.Empty<string>();
   // Output VAT is credit minus debit, and input VAT is debit minus credit.
   outVat=await SumLedgerAsync(cn,outKonti,od,doDatuma,false);
   inVat=await SumLedgerAsync(cn,inKonti,od,doDatuma,true);
  }
  var c1=kif.ToList();var c2=kuf.ToList();
  // The error and warning counts read Severity, so kif and kuf must already have passed through
  // ValidateRows.
  return new(){KifPdv=c1.Sum(x=>x.Pdv),GkIzlazniPdv=outVat,KufOdbitniPdv=c2.Sum(x=>x.PdvZaOdbiti),GkUlazniPdv=inVat,
   Errors=c1.Count(x=>x.Severity==2)+c2.Count(x=>x.Severity==2),Warnings=c1.Count(x=>x.Severity==1)+c2.Count(x=>x.Severity==1)};
 }
 static async Task<decimal> SumLedgerAsync(SqlConnection cn,string[] konta,DateTime od,DateTime doDatuma,bool debitMinusCredit)
 {
  if(konta.Length==0)return 0;
  // One parameter is made per account: two accounts give "@k0,@k1" in the IN list, and the loop
  // below binds their values.
  string names=string.Join(",",konta.Select((_,i)=>$"@k{i}"));
  // RTRIM on KONTO matches the right-trimmed account numbers read from the settings. The end date
  // includes its whole day.
  using var cmd=new SqlCommand($"SELECT ISNULL(SUM(DUGUJE),0) D,ISNULL(SUM(POTRAZUJE),0) P FROM GlavnaKnjiga WHERE DATNAL>=@od AND DATNAL<DATEADD(day,1,@do) AND RTRIM(KONTO) IN({names})",cn);
  cmd.Parameters.AddWithValue("@od",od.Date);cmd.Parameters.AddWithValue("@do",doDatuma.Date);
  for(int i=0;i<konta.Length;i++)cmd.Parameters.AddWithValue($"@k{i}",konta[i]);
  // ISNULL makes a period without postings sum to 0 instead of NULL.
  using var r=await cmd.ExecuteReaderAsync();if(!await r.ReadAsync())return 0;var d=M(r,"D");var p=M(r,"P");return debitMinusCredit?d-p:p-d;
 }
 static void AddKey(SqlCommand c,VatBookRow r){c.Parameters.AddWithValue("@t",r.Tip);c.Parameters.AddWithValue("@o",r.TipObj);c.Parameters.AddWithValue("@s",r.SifObj);c.Parameters.AddWithValue("@d",r.Dio);c.Parameters.AddWithValue("@r",r.Rbr);}
 /// <summary>
 /// Compares column names case-insensitively and is used for columns a procedure may not return.
 /// </summary>
 static bool Has(SqlDataReader rd,string n){for(int i=0;i<rd.FieldCount;i++)if(string.Equals(rd.GetName(i),n,StringComparison.OrdinalIgnoreCase))return true;return false;}
 /// <summary>
 /// NULL becomes "", and other values are converted to text and trimmed.
 /// </summary>
 static string S(SqlDataReader r,string n)=>r[n]==DBNull.Value?"":r[n]?.ToString()?.Trim()??"";
 static int I(SqlDataReader r,string n)=>r[n]==DBNull.Value?0:Convert.ToInt32(r[n]);
 static decimal M(SqlDataReader r,string n)=>r[n]==DBNull.Value?0:Convert.ToDecimal(r[n]);
 /// <summary>
 /// A NULL date becomes today rather than DateTime.MinValue.
 /// </summary>
 static DateTime D(SqlDataReader r,string n)=>r[n]==DBNull.Value?DateTime.Today:Convert.ToDateTime(r[n]);
 /// <summary>
 /// Wraps the value in quotes and doubles inner quotes: a"b becomes "a""b", and null gives a pair
 /// of empty quotes.
 /// </summary>
 internal static string cho(string s)=>"\""+(s??"").Replace("\"","\"\"")+"\"";
 /// <summary>
 /// 1234.5 becomes 1234.50 whatever the current culture is.
 /// </summary>
 internal static string chp(decimal d)=>d.ToString("0.00",CultureInfo.InvariantCulture);
}
