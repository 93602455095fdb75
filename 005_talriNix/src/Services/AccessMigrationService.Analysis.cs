/*
 * Analysis and import helpers for moving legacy spreadsheet exports into the company database
 * chosen in AppSession.Firma. Tariff mapping reads dbo.Tarife and fills each AccessTaxMapping with
 * a matched or fallback tariff. ValidateRequired then turns missing file kinds and still-unmapped
 * tariffs into warnings, so it depends on mapping having run first. Partner rows are read lazily
 * by ReadPartners and folded into candidates by MergePartners, and existing dbo.Komitenti rows can
 * be loaded for comparison. Chart-of-accounts rows are inserted or blank-filled in dbo.Konta
 * inside a caller-supplied transaction, while ledger detail rows are grouped into journal previews
 * with the tolerant decimal and date parsers at the end.
 */
using System.Data;
using System.IO;
using talriNix.Data;
using talriNix.Models;
using talriNix.Shared;
using Microsoft.Data.SqlClient;
namespace talriNix.Services;

public sealed partial class AccessMigrationService
{
    /// <summary>
    /// Matches each legacy tax mapping to a tariff row and changes the mapping objects in place.
    /// All tariff rows are loaded once from dbo.Tarife. Nothing is touched when the list is empty
    /// or no firm is selected.
    /// </summary>
    static async Task MapTariffsAsync(List<AccessTaxMapping> maps)
    {
        if (maps.Count == 0 || AppSession.Firma is null) return;
        await using var cn = DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza);
        await cn.OpenAsync();
        var erp = new List<(int Id, string Code, string Name, decimal Rate)>();
        await using var c = new SqlCommand("SELECT SIFTAR,ISNULL(TAR,''),ISNULL(OPIS,''),ISNULL(PPP,0) FROM dbo.Tarife ORDER BY SIFTAR",cn);
        // ISNULL plus Trim keeps Code and Name non-null, so the later Equals calls need no null
        // checks.
        await using(var rd=await c.ExecuteReaderAsync()) while(await rd.ReadAsync()) erp.Add((Convert.ToInt32(rd[0]),Convert.ToString(rd[1])?.Trim()??"",Convert.ToString(rd[2])?.Trim()??"",Convert.ToDecimal(rd[3])));
        foreach(var m in maps)
        {
            // First try: a non-blank LegacyCode equal to SIFTAR as text, or to TAR ignoring case;
            // the first hit in SIFTAR order wins. A default tuple has Id 0, so an Id of 0 or less
            // reads as no match.
            var hit=erp.FirstOrDefault(x=>!string.IsNullOrWhiteSpace(m.LegacyCode)&&(x.Id.ToString()==m.LegacyCode||x.Code.Equals(m.LegacyCode,StringComparison.OrdinalIgnoreCase)));
            // Second try by rate within 0.0001, e.g. a legacy rate of 17 matches a row whose PPP
            // is 17.00.
            if(hit.Id<=0 && m.LegacyRate.HasValue) hit=erp.FirstOrDefault(x=>Math.Abs(x.Rate-m.LegacyRate.Value)<0.0001m);
            // Display text is "code — name", or only the name when TAR is blank.
            if(hit.Id>0){m.ErpTariffId=hit.Id;m.ErpTariff=string.IsNullOrWhiteSpace(hit.Code)?hit.Name:hit.Code+" — "+hit.Name;m.ErpRate=hit.Rate;m.Status="Mapirano";continue;}
            var t1=erp.FirstOrDefault(x=>x.Code.Equals("T1",StringComparison.OrdinalIgnoreCase));
            var tn=erp.FirstOrDefault(x=>x.Code.Equals("TN",StringComparison.OrdinalIgnoreCase));
            // Rates of zero or less fall back to TN; positive rates and a missing rate fall back
            // to T1. Example: LegacyRate 0 gives "Fallback TN", null gives "Fallback T1".
            var fb=m.LegacyRate.HasValue && m.LegacyRate.Value <= 0 ? tn : t1;
            // If the chosen fallback code does not exist, ErpTariffId stays unset and the status
            // reports the tariff as missing.
            if(fb.Id>0){m.ErpTariffId=fb.Id;m.ErpTariff=fb.Code+" — "+fb.Name;m.ErpRate=fb.Rate;m.Status=(m.LegacyRate.HasValue && m.LegacyRate.Value <= 0) ? "Fallback TN" : "Fallback T1";}
            else m.Status="NIJE U talriNix-u";
        }
    }
    /// <summary>
    /// Only adds warnings and throws nothing, so analysis goes on with whatever files were found.
    /// The last check reads ErpTariffId, so it needs tariff mapping done beforehand.
    /// </summary>
    static void ValidateRequired(AccessMigrationAnalysis a)
    {
        if(!a.Files.Any(x=>x.Kind=="KONTNIPLAN")) a.Warnings.Add("Nije pronađen KontniPlan.xls (kompletan kontni plan).");
        if(!a.Files.Any(x=>x.Kind=="KUPCI")) a.Warnings.Add("Nije pronađen KontniPlan_Kupci.xls.");
        if(!a.Files.Any(x=>x.Kind=="DOBAVLJACI")) a.Warnings.Add("Nije pronađen KontniPlan_Dobavljaci.xls.");
        if(!a.Files.Any(x=>x.Kind=="GK_NALOG")) a.Warnings.Add("Nije pronađen GlavnaKnjiga_Nalog.xls.");
        if(!a.Files.Any(x=>x.Kind=="GK_DETALJ")) a.Warnings.Add("Nije pronađen GlavnaKnjiga_Detalj.xls.");
        if(!a.Files.Any(x=>x.Kind=="MP")) a.Warnings.Add("Nije pronađen MARTIK*.xls (maloprodaja).");
        if(!a.Files.Any(x=>x.Kind=="VP")) a.Warnings.Add("Nije pronađen MATR*.xls (veleprodaja).");
        if(!a.Files.Any(x=>x.Kind=="PROIZVODNJA")) a.Warnings.Add("Nije pronađen MATR_PRO*.xls (proizvodnja).");
        if(a.Taxes.Any(x=>!x.ErpTariffId.HasValue)) a.Warnings.Add("Postoje legacy porezne tarife koje nisu mapirane na talriNix. Kod robno/materijalnog importa sporni redovi će biti preskočeni i prikazani u izvještaju, a ispravni se mogu uvesti.");
    }
    /// <summary>
    /// Rows are read only as the caller enumerates. Each alias list passed to Cell covers
    /// differently named export columns.
    /// </summary>
    static IEnumerable<RawPartner> ReadPartners(DataTable t, string source, string role)
    {
        foreach(DataRow r in t.Rows)
        {
            var account = Cell(r,t,"KONTO");
            var name = Cell(r,t,"KONTO_NAZIV","NAZIV","NAZ1");
            var name2 = Cell(r,t,"DONAZIV","NAZIV2");
            var fullName = string.Join(" ",new[]{name,name2}.Where(x=>!string.IsNullOrWhiteSpace(x))).Trim();
            // Rows with neither a name nor an account are dropped; a row with only an account
            // still yields a partner.
            if (string.IsNullOrWhiteSpace(fullName) && string.IsNullOrWhiteSpace(account)) continue;
            var id = Digits(Cell(r,t,"PDVID","JIB","IDBROJ"));
            var pdv = Digits(Cell(r,t,"MATICNI_BROJ","PDV","PDVBROJ"));
            // Identifiers are assigned by length, not by source column. A value of 13 or more
            // characters becomes the JIB, and one of exactly 12 becomes the PDV number. Example:
            // an id of 12 characters and a pdv of 13 give Jib=pdv and Pdv=id.
            var jib = id.Length>=13 ? id : pdv.Length>=13 ? pdv : "";
            var pdvBroj = pdv.Length==12 ? pdv : id.Length==12 ? id : "";
            yield return new RawPartner{Source=source,Role=role,Account=account,Name=fullName,Jib=jib,Pdv=pdvBroj,Address=Cell(r,t,"ADRESA"),City=Cell(r,t,"MJESTO"),Phone=Cell(r,t,"TELEFON"),Email=Cell(r,t,"EMAIL"),Contact=Cell(r,t,"KONTAKT_OSOBA"),Giro=Cell(r,t,"ZIRO_DIN","ZIRO_1","ZIRO1")};
        }
    }
    /// <summary>
    /// Folds raw rows into candidates in input order, so earlier rows win every field they already
    /// fill.
    /// </summary>
    static List<AccessPartnerCandidate> MergePartners(List<RawPartner> raw, List<string> warnings)
    {
        var list = new List<AccessPartnerCandidate>();
        foreach(var r in raw)
        {
            var nn = NormalizeName(r.Name);
            // Name match comes first and needs a non-empty normalized name; JIB is tried only when
            // the name finds nothing and the row has a JIB.
            var x = list.FirstOrDefault(a=>NormalizeName(a.Name)==nn && nn.Length>0);
            if(x is null && !string.IsNullOrWhiteSpace(r.Jib)) x = list.FirstOrDefault(a=>Digits(a.Jib)==Digits(r.Jib));
            if(x is null)
            {
                x = new AccessPartnerCandidate{Name=r.Name,Jib=r.Jib,PdvBroj=r.Pdv,Address=r.Address,City=r.City,Phone=r.Phone,Email=r.Email,ContactPerson=r.Contact,Giro=r.Giro};
                list.Add(x);
            }
            else if (!string.IsNullOrWhiteSpace(x.Jib) && !string.IsNullOrWhiteSpace(r.Jib) && Digits(x.Jib)!=Digits(r.Jib))
                warnings.Add($"Provjeriti komitenta '{x.Name}': isti naziv, različit JIB ({x.Jib} / {r.Jib}). Spojen je po pravilu istog naziva.");
            // Each field is filled only while blank, so a later row never overwrites data. On a
            // same-name merge with a different JIB, the first JIB is kept and a warning is added.
            if(string.IsNullOrWhiteSpace(x.Jib)) x.Jib=r.Jib;
            if(string.IsNullOrWhiteSpace(x.PdvBroj)) x.PdvBroj=r.Pdv;
            if(string.IsNullOrWhiteSpace(x.Address)) x.Address=r.Address;
            if(string.IsNullOrWhiteSpace(x.City)) x.City=r.City;
            if(string.IsNullOrWhiteSpace(x.Phone)) x.Phone=r.Phone;
            if(string.IsNullOrWhiteSpace(x.Email)) x.Email=r.Email;
            if(string.IsNullOrWhiteSpace(x.ContactPerson)) x.ContactPerson=r.Contact;
            if(string.IsNullOrWhiteSpace(x.Giro)) x.Giro=r.Giro;
            // Buyer and supplier accounts are kept apart, so a partner found in both lists carries
            // both accounts.
            if(r.Role=="KUPAC" && string.IsNullOrWhiteSpace(x.BuyerAccount)) x.BuyerAccount=r.Account;
            if(r.Role=="DOBAVLJAC" && string.IsNullOrWhiteSpace(x.SupplierAccount)) x.SupplierAccount=r.Account;
            // Sources is rebuilt as a distinct, case-insensitive set of roles. Seeing KUPAC twice
            // and DOBAVLJAC once records each role once.
            var set=new HashSet<string>((x.Sources??"").Split(" + ",StringSplitOptions.RemoveEmptyEntries),StringComparer.OrdinalIgnoreCase); set.Add(r.Role);
            x.Sources=string.Join(" + ",set);
        }
        return list;
    }
    /// <summary>
    /// Returns an empty list without querying when no firm is selected. Only TIP='K' rows are
    /// loaded, with null names and PDV numbers read as empty strings.
    /// </summary>
    static async Task<List<ExistingPartner>> LoadExistingPartnersAsync()
    {
        List<ExistingPartner> list=new();
        if(AppSession.Firma is null) return list;
        await using var cn = DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza);
        await cn.OpenAsync();
        await using var c = new SqlCommand("SELECT SIFRA,ISNULL(NAZ1,''),ISNULL(PDVBROJ,'') FROM dbo.Komitenti WHERE TIP='K' ORDER BY SIFRA",cn);
        await using var r=await c.ExecuteReaderAsync(); while(await r.ReadAsync()) list.Add(new ExistingPartner(Convert.ToInt32(r[0]),Convert.ToString(r[1])??"",Convert.ToString(r[2])??""));
        return list;
    }
    /// <summary>
    /// Uses the first column FindColumn recognizes and returns an empty set when there is none.
    /// Values are trimmed and compared ignoring case, so duplicates collapse.
    /// </summary>
    static HashSet<string> ExtractAccounts(DataTable dt)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var c = FindColumn(dt,"KONTO","BROJKONTA","BROJ_KONTA","SIFRA");
        if(c is null) return set;
        foreach(DataRow r in dt.Rows)
        {
            var val=Cell(r,c).Trim();
            if(!string.IsNullOrWhiteSpace(val)) set.Add(val);
        }
        return set;
    }
    /// <summary>
    /// Runs on the caller's connection and transaction, so every insert and update commits or rolls
    /// back with the rest of the import. A missing account column throws before any row is written.
    /// </summary>
    static async Task ImportKontniPlanTableAsync(SqlConnection cn, SqlTransaction tx, DataTable dt, AccessFinancialImportResult res)
    {
        var accountCol=FindColumn(dt,"KONTO","BROJKONTA","BROJ_KONTA","SIFRA") ?? throw new InvalidOperationException("KontniPlan.xls nema prepoznatu kolonu KONTO/BROJKONTA/SIFRA.");
        var descCol=FindColumn(dt,"OPIS","NAZIV","KONTO_NAZIV","NAZIVKONTA");
        // Length limits come from the live dbo.Konta column metadata through ColumnMax, so rows
        // are checked against the actual schema before the insert runs.
        var kontoMeta = await LoadTextColumnLengthsAsync(cn, tx, "dbo.Konta");
        var kontoMax = ColumnMax(kontoMeta, "konto", 9);
        var opisMax = ColumnMax(kontoMeta, "opis", 30);
        foreach(DataRow r in dt.Rows)
        {
            // Blank accounts are skipped silently and not counted.
            var konto=Cell(r,accountCol).Trim(); if(string.IsNullOrWhiteSpace(konto)) continue;
            // An account longer than the limit is skipped, counted and warned about. For example,
            // a 10-character konto is rejected when the limit is 9.
            if(konto.Length>kontoMax){res.Skipped++;res.Warnings.Add($"Kontni plan: konto '{konto}' ima {konto.Length} znakova, a dbo.Konta.konto dozvoljava {kontoMax}. Red je preskočen.");continue;}
            var rawOpis=descCol is null?"":Cell(r,descCol).Trim();
            // FitDescriptive receives the result object and a label naming the account, so any
            // fitting of the description is tied to that row.
            var opis=FitDescriptive(rawOpis, opisMax, "Konto " + konto + " / opis", res);
            // Existing rows are matched on trimmed konto, so stored values with padding still
            // count as present.
            await using var chk=new SqlCommand("SELECT COUNT(*) FROM dbo.Konta WHERE LTRIM(RTRIM(konto))=@k",cn,tx);chk.Parameters.AddWithValue("@k",konto);
            if(Convert.ToInt32(await chk.ExecuteScalarAsync())>0)
            {
                // Only a blank stored opis is replaced and a filled one is kept, yet
                // AccountsUpdated counts the row either way.
                if(!string.IsNullOrWhiteSpace(opis)){await using var u=new SqlCommand("UPDATE dbo.Konta SET opis=CASE WHEN LTRIM(RTRIM(ISNULL(opis,'')))='' THEN @o ELSE opis END WHERE LTRIM(RTRIM(konto))=@k",cn,tx);u.Parameters.AddWithValue("@k",konto);u.Parameters.AddWithValue("@o",opis);await u.ExecuteNonQueryAsync();}
                res.AccountsUpdated++;
            }
            else
            {
                await using var u=new SqlCommand("INSERT dbo.Konta(konto,opis) VALUES(@k,@o)",cn,tx);u.Parameters.AddWithValue("@k",konto);u.Parameters.AddWithValue("@o",opis);await u.ExecuteNonQueryAsync();res.AccountsInserted++;
            }
        }
    }
    /// <summary>
    /// Groups ledger detail rows into one preview per journal key. Each preview totals debit and
    /// credit and counts partner and unknown accounts.
    /// </summary>
    static async Task<List<AccessGkJournalPreview>> AnalyzeGkRowsAsync(DataTable dt,List<AccessLegacyPartnerMapRow> partnerMap,List<string> warnings,HashSet<string>? legacyAccounts=null)
    {
        var result=new List<AccessGkJournalPreview>();
        // keyCol prefers NALOG_ID for grouping, while noCol prefers BRNALOGA for the shown number,
        // so the two can come from different columns.
        var accountCol=FindColumn(dt,"KONTO"); var dCol=FindColumn(dt,"DUGUJE"); var pCol=FindColumn(dt,"POTRAZUJE"); var keyCol=FindColumn(dt,"NALOG_ID","BRNALOGA","BRNALOG","NALOGID"); var noCol=FindColumn(dt,"BRNALOGA","BRNALOG","NALOG_ID");
        // Without the three required columns, a warning is added and an empty list returned.
        if(accountCol is null || dCol is null || pCol is null){warnings.Add("GK detalj nema obavezne kolone KONTO/DUGUJE/POTRAZUJE.");return result;}
        var partnerAccounts=new HashSet<string>(partnerMap.Select(x=>x.LegacyAccount).Where(x=>!string.IsNullOrWhiteSpace(x)),StringComparer.OrdinalIgnoreCase);
        // Known accounts are the database accounts plus any passed legacy accounts, so accounts
        // about to be imported are not counted as missing.
        var db=await LoadAccountsAsync(); if(legacyAccounts is not null) db.UnionWith(legacyAccounts);
        string legacyKey(DataRow r, int no)
        {
            if (keyCol is not null)
            {
                var direct = Cell(r, keyCol).Trim();
                if (!string.IsNullOrWhiteSpace(direct)) return direct;
            }
            // Rows without a key become their own journal, numbered by position among non-empty
            // rows; the third such row gives "ROW-000003".
            return $"ROW-{no:000000}";
        }
        // Empty rows are filtered before numbering, so blank rows do not shift the ROW numbers.
        foreach(var g in dt.Rows.Cast<DataRow>().Where(r=>!RowIsEmptyGk(r,accountCol,dCol,pCol)).Select((r,i)=>(r,i+1)).GroupBy(x=>legacyKey(x.Item1,x.Item2)))
        {
            var first=g.First().Item1; decimal db2=0,cr=0;int partner=0,missing=0;
            // An account counts as missing only when it is non-blank, absent from the known set
            // and not a partner account. Lookups use the raw cell value, ignoring case.
            foreach(var p in g){var r=p.Item1;db2+=DecimalValue(r[dCol]);cr+=DecimalValue(r[pCol]);var acc=Cell(r,accountCol);if(partnerAccounts.Contains(acc))partner++;if(!string.IsNullOrWhiteSpace(acc)&&!db.Contains(acc)&&!partnerAccounts.Contains(acc))missing++;}
            // Date and description come from the first row of each group; totals are rounded to
            // two decimals after summing.
            result.Add(new AccessGkJournalPreview{LegacyJournalKey=string.IsNullOrWhiteSpace(g.Key)?$"NALOG-{result.Count+1}":g.Key,LegacyJournalNo=noCol is null?g.Key:Cell(first,noCol),Date=DateValue(first,dt,"Datumknjizenja","DOK_DATUM","DATUM"),Description=Cell(first,dt,"OPIS_KNJIZENJA","OPIS","NAPOMENA"),Lines=g.Count(),Debit=Math.Round(db2,2),Credit=Math.Round(cr,2),PartnerLines=partner,MissingAccounts=missing});
        }
        // Sorted by date, then by journal number compared as text.
        return result.OrderBy(x=>x.Date).ThenBy(x=>x.LegacyJournalNo).ToList();
    }
    /// <summary>
    /// A row is empty only when the account is blank and both amounts are zero.
    /// </summary>
    static bool RowIsEmptyGk(DataRow r,string a,string d,string p)=>string.IsNullOrWhiteSpace(Cell(r,a)) && DecimalValue(r[d])==0 && DecimalValue(r[p])==0;
    /// <summary>
    /// Numeric cell types are converted directly, and a double outside the decimal range throws
    /// rather than returning false. Strings are parsed with the invariant culture and no thousands
    /// separators first, then with bs-BA rules. So "1234.50" passes the first try, while "1.234,50"
    /// fails it and reads as 1234.50 under bs-BA.
    /// </summary>
    static bool TryDecimal(object? o,out decimal d)
    {
        if(o is null||o==DBNull.Value){d=0;return false;} if(o is double x){d=(decimal)x;return true;} if(o is float f){d=(decimal)f;return true;} if(o is decimal dd){d=dd;return true;} if(o is int i){d=i;return true;} if(o is long l){d=l;return true;}
        var s=Convert.ToString(o)?.Trim()??""; return decimal.TryParse(s,System.Globalization.NumberStyles.Any&~System.Globalization.NumberStyles.AllowThousands,System.Globalization.CultureInfo.InvariantCulture,out d)||decimal.TryParse(s,System.Globalization.NumberStyles.Any,System.Globalization.CultureInfo.GetCultureInfo("bs-BA"),out d);
    }
    /// <summary>
    /// Null, DBNull or unparsable values count as 0, so bad amounts add nothing to the totals.
    /// </summary>
    static decimal DecimalValue(object? o){ return TryDecimal(o,out var d)?d:0; }
    /// <summary>
    /// Tries each alias in order and moves on when a found column yields no date. Doubles between
    /// 10000 and 100000, raw or as numeric text, are read as OLE Automation serial dates, and other
    /// text is parsed with bs-BA rules. With no usable value it returns 1 January of the current
    /// year.
    /// </summary>
    static DateTime DateValue(DataRow r,DataTable t,params string[] aliases){foreach(var a in aliases){var c=FindColumn(t,a);if(c is not null){var o=r[c];if(o is DateTime d)return d.Date;if(o is double od&&od>10000&&od<100000)try{return DateTime.FromOADate(od).Date;}catch{}var s=Convert.ToString(o)?.Trim();if(DateTime.TryParse(s,System.Globalization.CultureInfo.GetCultureInfo("bs-BA"),System.Globalization.DateTimeStyles.None,out var dd))return dd.Date;if(double.TryParse(s,System.Globalization.NumberStyles.Any,System.Globalization.CultureInfo.InvariantCulture,out var od2)&&od2>10000&&od2<100000)try{return DateTime.FromOADate(od2).Date;}catch{}}}return new DateTime(DateTime.Today.Year,1,1);}
}
