/*
 * Imports rows from a loaded spreadsheet table into the selected company's SQL Server database,
 * using fixed import profiles that list each target field with its accepted column headers. A
 * caller first maps columns with AutoMap, can preview with Validate, and then runs ExecuteAsync.
 * ExecuteAsync validates again, then hands the rows to one Import method chosen by profile key,
 * inside a single serializable transaction. Each Import method adds to the inserted, updated and
 * skipped counters on one shared DataImportResult. Every run that reaches the database writes a
 * row to a log table, which LoadHistoryAsync reads back.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Data.SqlClient;
using talriNix.Models;

namespace talriNix.Services;

/// <summary>
/// Holds no instance state; each public call opens its own connection to the database named by the
/// current session.
/// </summary>
public sealed class DataImportService
{
    /// <summary>
    /// Built once per process and shared; the Key of each target is what ExecuteAsync and Validate
    /// switch on.
    /// </summary>
    public static IReadOnlyList<DataImportTarget> Targets { get; } = BuildTargets();
    /// <summary>
    /// Throws when no company is selected. It is read only when a connection is created, so
    /// validation still works without a company and ExecuteAsync fails only after validation
    /// passes.
    /// </summary>
    private string Db => AppSession.Firma?.Baza ?? throw new InvalidOperationException("Nije odabrana poslovna baza.");
    private SqlConnection CreateConnection() => talriNix.Data.DbConnectionFactory.Create(AppSession.Config, Db);

    /// <summary>
    /// Each F call is (field name, label, required, header aliases). The field name is the key used
    /// in mappings and by V; the aliases and the label are what AutoMap compares against sheet
    /// headers.
    /// </summary>
    private static List<DataImportTarget> BuildTargets()
    {
        var list = new List<DataImportTarget>();
        // Only Naziv is required. ImportKomitenti finds an existing partner by the Jib value
        // against PDVBROJ, or else by name.
        list.Add(Target("KOMITENTI", "Komitenti", "Kupci i dobavljači u talriNix-u vode se zajednički kao K - Komitent.",
            F("Naziv", "Naziv", true, "NAZIV", "NAZ1", "KOMITENT", "KUPAC", "DOBAVLJAC", "DOBAVLJAČ"),
            F("Jib", "JIB / ID broj", false, "JIB", "IDBROJ", "ID_BROJ", "PDVBROJ"),
            F("PdvBroj", "PDV broj", false, "PDV", "PDV_BROJ", "NAZ3"),
            F("Adresa", "Adresa", false, "ADRESA", "NAZ4"),
            F("Posta", "Poštanski broj", false, "POSTA", "PTT"),
            F("Mjesto", "Mjesto", false, "MJESTO", "GRAD", "NAZ5"),
            F("Telefon", "Telefon", false, "TELEFON", "TEL", "NAZ6"),
            F("Email", "E-mail", false, "EMAIL", "MAIL", "NAZ7"),
            F("Konto", "Konto", false, "KONTO", "KONTO_KUPCA", "KONTO_DOBAVLJACA"),
            F("ProtuKonto", "Protukonto", false, "PROTUKONTO", "KONTOPOT")));
        // Barkod is required because ImportRoba matches existing articles only by barcode.
        list.Add(Target("ROBA", "Roba / artikli", "Barkod povezuje isti artikal između skladišta. Novom artiklu se dodjeljuje slobodna šifra od 1 nadalje; stare izvorne šifre se ne koriste za spajanje.",
            F("Sifra", "Šifra", false, "SIFRA", "SIFROB", "ID"),
            F("Barkod", "Barkod", true, "BARKOD", "BARCODE", "EAN"),
            F("Naziv", "Naziv", true, "NAZIV", "NAZ1", "ARTIKAL", "ROBA"),
            F("Jmj", "JMJ", false, "JMJ", "JM", "JEDINICA"),
            F("Tarifa", "Tarifa/PDV šifra", false, "TARIFA", "TARID", "SIFTAR"),
            F("Nabavna", "Nabavna cijena", false, "NAB_CIJ", "ZNAB_CIJ", "NC", "NABAVNA", "NABAVNACIJENA"),
            F("MinKol", "Min. količina", false, "MINKOL", "MIN"),
            F("Pak", "Pakovanje", false, "PAK", "PAKOVANJE"),
            F("Asortiman", "Asortiman", false, "ASORTIMAN", "GRUPA"),
            F("Kategorija", "KatID / kataloški broj", false, "KATID", "GRUP", "KATEGORIJA")));
        // With no Sifra, or a value of 0 or less, a new code is taken as MAX(SIFRA)+1. A given
        // Sifra is inserted as is.
        list.Add(Target("MATERIJAL", "Materijal", "Šifarnik materijala bez početnih količina.",
            F("Sifra", "Šifra", false, "SIFRA", "MATID", "ID"),
            F("Naziv", "Naziv", true, "NAZIV", "MATERIJAL"),
            F("Jmj", "JMJ", false, "JMJ", "JM", "JEDINICA"),
            F("Cijena", "Nabavna cijena", false, "NAB_CIJ", "ZNAB_CIJ", "NC", "NABAVNA"),
            F("MinKol", "Min. količina", false, "MINKOL", "MIN"),
            F("Asortiman", "Asortiman", false, "ASORTIMAN", "GRUPA"),
            F("Tarifa", "Tarifa", false, "SIFTAR", "TARIFA", "TARID"),
            F("SifRob", "Veza roba", false, "SIFROB", "ROBA")));
        // Runs through the same ImportRoba path as ROBA with the gp flag set, which writes
        // PROIZVOD=1.
        list.Add(Target("GP", "Gotovi proizvodi", "Gotovi proizvodi upisuju se u Robe sa oznakom PROIZVOD=1.",
            F("Sifra", "Šifra", false, "SIFRA", "SIFROB", "ID"),
            F("Barkod", "Barkod", true, "BARKOD", "EAN"),
            F("Naziv", "Naziv", true, "NAZIV", "PROIZVOD", "GP"),
            F("Jmj", "JMJ", false, "JMJ", "JM"),
            F("Tarifa", "Tarifa", false, "TARIFA", "TARID", "SIFTAR"),
            F("Nabavna", "Planski trošak/cijena", false, "NAB_CIJ", "ZNAB_CIJ", "NC"),
            F("Asortiman", "Asortiman", false, "ASORTIMAN", "GRUPA"),
            F("Kategorija", "KatID / kataloški broj", false, "KATID", "GRUP", "KATEGORIJA")));
        // Rows are grouped by GpSifra, and each group replaces the whole component list of that
        // product.
        list.Add(Target("NORMATIV", "Normativi / sastavnice", "Stavke sastavnice: jedan red = jedan materijal za GP. GP i materijal moraju prethodno postojati.",
            F("GpSifra", "Šifra GP", true, "GPSIFRA", "SIFROB", "GP", "PROIZVOD"),
            F("MatSifra", "Šifra materijala", true, "MATSIFRA", "MATID", "MATERIJAL"),
            F("Kolicina", "Normativ", true, "KOLICINA", "NORMATIV", "QTY"),
            F("Kalo", "Kalo %", false, "KALO", "KALO_PROC"),
            F("GpNaziv", "Naziv GP", false, "GPNazIV", "NAZIVGP"),
            F("GpJmj", "JMJ GP", false, "GPJMJ", "JMJ")));
        // Existing accounts are matched on the right-trimmed konto column.
        list.Add(Target("KONTA", "Kontni plan", "Uvoz konta i naziva konta.",
            F("Konto", "Konto", true, "KONTO", "BROJKONTA", "SIFRA"),
            F("Opis", "Opis konta", true, "OPIS", "NAZIV", "NAZIVKONTA")));
        // Objects are stored in dbo.Komitenti with TIP set to the object letter, so their codes
        // are numbered separately for each letter.
        list.Add(Target("OBJEKTI", "Skladišta / objekti", "Organizacione jedinice. TIP može biti V, M, R ili S.",
            F("Tip", "Tip (V/M/R/S)", true, "TIP", "TIPOBJEKTA"),
            F("Sifra", "Šifra", false, "SIFRA", "ID"),
            F("Naziv", "Naziv", true, "NAZIV", "NAZ1"),
            F("Konto", "Konto", false, "KONTO"),
            F("ProtuKonto", "Protukonto", false, "PROTUKONTO")));
        // Can be validated, but ExecuteAsync throws for this key in every mode other than
        // ValidateOnly.
        list.Add(Target("LAGER", "Lager / početno stanje", "Zaštićeni import: količine se ne upisuju direktno u lager nego se kreira dokument početnog stanja. Ovaj profil će se povezati sa posebnim migracionim pravilima.",
            F("Tip", "Tip: ROBA ili MATERIJAL", true, "TIP", "VRSTA"),
            F("Sifra", "Šifra artikla/materijala", true, "SIFRA", "SIFROB", "MATID"),
            F("Kolicina", "Količina", true, "KOLICINA", "STANJE"),
            F("Cijena", "Cijena", false, "CIJENA", "NC"),
            F("ObjTip", "Tip objekta", false, "TIPOBJ", "TIPMAG"),
            F("ObjSifra", "Objekat/skladište", false, "SIFOBJ", "MAGID")));
        return list;
    }
    /// <summary>
    /// Copies the field array into a new list for the target.
    /// </summary>
    private static DataImportTarget Target(string key,string title,string desc,params DataImportField[] fields)=>new(){Key=key,Title=title,Description=desc,Fields=fields.ToList()};
    private static DataImportField F(string name,string label,bool req,params string[] aliases)=>new(){Name=name,Label=label,Required=req,Aliases=aliases};

    /// <summary>
    /// For each field, tries its aliases in order, then its name, then its label. The first
    /// candidate that matches any column wins, and fields with no match are left out of the map. No
    /// column is reserved once used, so one column can be mapped to several fields.
    /// </summary>
    public Dictionary<string,string> AutoMap(DataImportTarget target, IEnumerable<string> columns)
    {
        var map=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        var cols=columns.ToList();
        foreach(var f in target.Fields)
        {
            // Alias order outranks column order: for ROBA Sifra with columns ["ID","SIFRA"], alias
            // SIFRA is tried first and picks "SIFRA". Matching goes through Normalize, so a
            // "Poštanski broj" header matches the Posta label because both become POSTANSKIBROJ.
            var found=f.Aliases.Append(f.Name).Append(f.Label).Select(a=>cols.FirstOrDefault(c=>Normalize(c)==Normalize(a))).FirstOrDefault(c=>c!=null);
            if(!string.IsNullOrWhiteSpace(found)) map[f.Name]=found!;
        }
        return map;
    }

    /// <summary>
    /// Returns one message per row. RowNumber is the row index plus 2, so the first data row is
    /// reported as 2. Status is OK, GREŠKA or PRESKOČENO, and only GREŠKA blocks ExecuteAsync.
    /// </summary>
    public List<DataImportValidation> Validate(DataTable table, DataImportTarget target, IReadOnlyDictionary<string,string> mapping)
    {
        var messages = new List<DataImportValidation>();
        // Only ROBA and GP run barcode conflict selection; other targets get a default-constructed
        // selection.
        var barcodeSelection = target.Key is "ROBA" or "GP" ? SelectBarcodeRows(table, mapping) : new LegacyInventoryPriceRules.BarcodeSelection();
        for (int i = 0; i < table.Rows.Count; i++)
        {
            // A row that lost a barcode conflict to a row with stock is reported as skipped and is
            // not checked further. A skipped row that is also unresolved falls through and gets an
            // error below.
            if (barcodeSelection.Skipped.Contains(table.Rows[i]) && !barcodeSelection.Unresolved.Contains(table.Rows[i]))
            {
                messages.Add(new DataImportValidation { RowNumber = i + 2, Status = "PRESKOČENO", Message = "Konflikt barkoda: prednost ima drugi red sa stanjem. Ovaj red bez stanja neće prepisati podatke." });
                continue;
            }
            var errors = new List<string>();
            foreach (var f in target.Fields.Where(x => x.Required))
            {
                // A mapping to a column that is not in the table counts as unmapped, and that
                // error repeats on every row.
                if (!mapping.TryGetValue(f.Name, out var col) || string.IsNullOrWhiteSpace(col) || !table.Columns.Contains(col)) { errors.Add($"Nije mapirano: {f.Label}"); continue; }
                if (string.IsNullOrWhiteSpace(Convert.ToString(table.Rows[i][col]))) errors.Add($"Prazno: {f.Label}");
            }
            // Runs only when Barkod is mapped to an existing column. A blank cell can get both the
            // "Prazno" error and this one.
            if ((target.Key is "ROBA" or "GP") && mapping.TryGetValue("Barkod", out var barcodeColumn) && table.Columns.Contains(barcodeColumn))
            {
                var barcode = LegacyInventoryPriceRules.NormalizeBarcode(Convert.ToString(table.Rows[i][barcodeColumn]));
                if (barcode.Length == 0) errors.Add("Barkod je prazan nakon uklanjanja navodnika.");
                if (barcodeSelection.Unresolved.Contains(table.Rows[i])) errors.Add($"Barkod {barcode}: više redova ima stanje ili su svi bez stanja; konflikt nije automatski riješen.");
            }
            // Quantity must parse through TryDecimal: "0,5" fails the invariant parse but passes
            // the bs-BA parse as 0.5; "0" or "x" adds the error.
            if (target.Key == "NORMATIV" && mapping.TryGetValue("Kolicina", out var qtyColumn) && table.Columns.Contains(qtyColumn) && (!TryDecimal(table.Rows[i][qtyColumn], out var qty) || qty <= 0)) errors.Add("Normativ mora biti broj veći od 0.");
            // An error-free row that won a barcode conflict gets the conflict note instead of an
            // empty message; error rows list all their errors joined by "; ".
            messages.Add(new DataImportValidation { RowNumber = i + 2, Status = errors.Count == 0 ? "OK" : "GREŠKA", Message = errors.Count == 0 && barcodeSelection.Conflicts.Any(c => c.PreferredRow == table.Rows[i]) ? "Konflikt barkoda: izabran je ovaj red jer ima stanje." : string.Join("; ", errors) });
        }
        return messages;
    }

    /// <summary>
    /// Validates again itself, so a caller cannot skip validation. ValidateOnly returns before the
    /// LAGER check and before any connection is opened.
    /// </summary>
    public async Task<DataImportResult> ExecuteAsync(DataTable table, DataImportTarget target, IReadOnlyDictionary<string,string> mapping, DataImportMode mode, string sourceFile)
    {
        var validation = Validate(table, target, mapping);
        // A single GREŠKA row stops the whole import; PRESKOČENO rows do not.
        if (validation.Any(x => x.Status == "GREŠKA")) throw new InvalidOperationException($"Uvoz nije pokrenut. Prvo ispravite {validation.Count(x => x.Status == "GREŠKA")} redova sa greškom.");
        // A dry run reports every row as skipped.
        if (mode == DataImportMode.ValidateOnly) return new DataImportResult { Total=table.Rows.Count, Skipped=table.Rows.Count, Messages={"Provjera završena bez upisa u bazu."}};
        if (target.Key == "LAGER") throw new InvalidOperationException("Lager/početno stanje je namjerno zaštićen. Količine se ne smiju direktno upisivati. Za ovaj profil će se koristiti dokument početnog stanja i posebna migraciona pravila.");

        // The log table is ensured before the transaction starts, so it also exists for the
        // failure log written after a rollback.
        await using var cn = CreateConnection(); await cn.OpenAsync(); await EnsureLogSchemaAsync(cn);
        await talriNix.Shared.Invoices.CustomerContact.EnsureAsync(cn);
        // Serializable isolation, together with the UPDLOCK,HOLDLOCK hints on the MAX(SIFRA)+1 and
        // Robe reads, keeps the locks taken by existence checks and code lookups until commit.
        await using var tx = (SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable);
        var result = new DataImportResult { Total = table.Rows.Count };
        try
        {
            // Each branch updates result while it runs, so on failure the counters hold the
            // partial counts of work that is then rolled back.
            switch (target.Key)
            {
                case "KOMITENTI": await ImportKomitenti(cn, tx, table, mapping, mode, result); break;
                case "ROBA": await ImportRoba(cn, tx, table, mapping, mode, result, false); break;
                case "GP": await ImportRoba(cn, tx, table, mapping, mode, result, true); break;
                case "MATERIJAL": await ImportMaterijal(cn, tx, table, mapping, mode, result); break;
                case "NORMATIV": await ImportNormativi(cn, tx, table, mapping, mode, result); break;
                case "KONTA": await ImportKonta(cn, tx, table, mapping, mode, result); break;
                case "OBJEKTI": await ImportObjekti(cn, tx, table, mapping, mode, result); break;
                default: throw new InvalidOperationException("Nepodržana vrsta uvoza.");
            }
            // Written inside the transaction, so the OK log row commits or rolls back together
            // with the data.
            await WriteLogAsync(cn, tx, target.Title, sourceFile, mode, result, "OK", "");
            await tx.CommitAsync(); return result;
        }
        catch (Exception ex)
        {
            // After the rollback, the failure is logged on a new connection with no transaction so
            // the record survives. Any error while logging is swallowed so that the original
            // exception is the one rethrown.
            await tx.RollbackAsync();
            try { await using var cn2 = CreateConnection(); await cn2.OpenAsync(); await EnsureLogSchemaAsync(cn2); await WriteLogAsync(cn2, null, target.Title, sourceFile, mode, result, "GREŠKA", ex.Message); } catch { }
            throw;
        }
    }
    /// <summary>
    /// Returns the 100 newest log rows, newest first by identity ID; the table is created first if
    /// it is missing.
    /// </summary>
    public async Task<DataTable> LoadHistoryAsync()
    {
        await using var cn=CreateConnection(); await cn.OpenAsync(); await EnsureLogSchemaAsync(cn);
        var dt=new DataTable(); await using var cmd=new SqlCommand("SELECT TOP 100 Datum,Korisnik,Vrsta,Fajl,Rezim,Ukupno,Dodano,Izmijenjeno,Preskoceno,Greske,Status,Poruka FROM dbo.talriNix_ImportLog ORDER BY ID DESC",cn);await using var r=await cmd.ExecuteReaderAsync();dt.Load(r);return dt;
    }
    /// <summary>
    /// Returns the trimmed cell text, or "" when the field is unmapped, its column is absent or the
    /// cell is null/DBNull.
    /// </summary>
    private static string V(DataRow r, IReadOnlyDictionary<string,string> m, string key){ return m.TryGetValue(key,out var col)&&r.Table.Columns.Contains(col)?Convert.ToString(r[col])?.Trim()??"":"";}
    /// <summary>
    /// Tries an invariant parse with NumberStyles.Any, then the current culture, and returns def if
    /// both fail. "12.0" gives 12, but "12.5" fails both and returns def.
    /// </summary>
    private static int I(DataRow r, IReadOnlyDictionary<string,string> m, string key, int def=0)=>int.TryParse(V(r,m,key),NumberStyles.Any,CultureInfo.InvariantCulture,out var x) || int.TryParse(V(r,m,key),out x)?x:def;
    private static decimal D(DataRow r, IReadOnlyDictionary<string,string> m, string key, decimal def=0)=>TryDecimal(V(r,m,key),out var x)?x:def;
    /// <summary>
    /// Tries three parses in order: invariant, then bs-BA, then invariant with commas turned into
    /// points. Since invariant comes first, "1.234" reads as 1.234, not 1234, and "1,5" reads as
    /// 1.5 through bs-BA.
    /// </summary>
    private static bool TryDecimal(object value, out decimal d)
    {
        var text=Convert.ToString(value)?.Trim()??"";
        return decimal.TryParse(text,NumberStyles.Float,CultureInfo.InvariantCulture,out d) || decimal.TryParse(text,NumberStyles.Any,CultureInfo.GetCultureInfo("bs-BA"),out d) || decimal.TryParse(text.Replace(',','.'),NumberStyles.Any,CultureInfo.InvariantCulture,out d);
    }
    /// <summary>
    /// Trims and then truncates, treating null as "": Cut(" abcd ",2) gives "ab".
    /// </summary>
    private static string Cut(string s,int n){ s=(s??"").Trim(); return s.Length>n?s[..n]:s; }
    /// <summary>
    /// Uppercases, splits accented letters into base letter plus mark, and keeps only letters and
    /// digits. "Dobavljač" becomes DOBAVLJAC and "ID_BROJ" becomes IDBROJ.
    /// </summary>
    private static string Normalize(string s){ s=(s??"").Trim().ToUpperInvariant(); var sb=new StringBuilder(); foreach(var c in s.Normalize(NormalizationForm.FormD)) if(CharUnicodeInfo.GetUnicodeCategory(c)!=UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(c)) sb.Append(c); return sb.ToString();}

    /// <summary>
    /// Processes rows one by one, each either updating a TIP='K' partner or inserting one. A Jib of
    /// "0" is treated as blank, so the lookup falls back to matching the name.
    /// </summary>
    private static async Task ImportKomitenti(SqlConnection cn,SqlTransaction tx,DataTable table,IReadOnlyDictionary<string,string> m,DataImportMode mode,DataImportResult res)
    {
        foreach(DataRow r in table.Rows)
        {
            var naziv=V(r,m,"Naziv"); var jib=V(r,m,"Jib"); if(jib=="0")jib="";
            int? id=null;
            // A Jib match is preferred over a name match, and ties go to the lowest SIFRA. Names
            // are compared trimmed and uppercased.
            await using(var find=new SqlCommand("SELECT TOP 1 SIFRA FROM dbo.Komitenti WHERE TIP='K' AND ((@j<>'' AND RTRIM(ISNULL(PDVBROJ,''))=@j) OR UPPER(LTRIM(RTRIM(ISNULL(NAZ1,''))))=UPPER(LTRIM(RTRIM(@n)))) ORDER BY CASE WHEN @j<>'' AND RTRIM(ISNULL(PDVBROJ,''))=@j THEN 0 ELSE 1 END,SIFRA",cn,tx))
            { find.Parameters.AddWithValue("@j",jib); find.Parameters.AddWithValue("@n",naziv);var o=await find.ExecuteScalarAsync();if(o!=null&&o!=DBNull.Value) id=Convert.ToInt32(o);}
            if(id!=null)
            {
                if(mode==DataImportMode.AddOnly){res.Skipped++;continue;}
                // AddKom sends "0" for a blank Jib, which keeps the stored PDVBROJ; a blank konto
                // or protukonto also keeps the stored value. All other columns are overwritten,
                // even with blanks, and SYNC is reset to 0.
                await using var up=new SqlCommand("UPDATE dbo.Komitenti SET NAZ1=@n,NAZ3=@pdv,NAZ4=@a,POSTA=@p,NAZ5=@m,NAZ6=@tel,NAZ7=@mail,PDVBROJ=CASE WHEN @j='0' THEN PDVBROJ ELSE @j END,KONTO=CASE WHEN @k='' THEN KONTO ELSE @k END,PROTUKONTO=CASE WHEN @pk='' THEN PROTUKONTO ELSE @pk END,SYNC=0 WHERE TIP='K' AND SIFRA=@id",cn,tx);AddKom(up,r,m,naziv,jib);up.Parameters.AddWithValue("@id",id.Value);await up.ExecuteNonQueryAsync();res.Updated++;
            }
            else
            {
                // Runs for each new row inside the transaction, so later rows see earlier inserts:
                // with a stored maximum of 41, two new partners get 42 and 43.
                await using var mx=new SqlCommand("SELECT ISNULL(MAX(SIFRA),0)+1 FROM dbo.Komitenti WITH(UPDLOCK,HOLDLOCK) WHERE TIP='K'",cn,tx);int next=Convert.ToInt32(await mx.ExecuteScalarAsync());
                // The e-mail is written to both NAZ7 and MAIL. The PDV flag is 1 only when a
                // PdvBroj value is present.
                await using var ins=new SqlCommand("INSERT dbo.Komitenti(TIP,SIFRA,NAZ1,NAZ3,NAZ4,POSTA,NAZ5,NAZ6,NAZ7,MAIL,KONTO,SIFOPST,PDVBROJ,PROTUKONTO,PDV,SYNC) VALUES('K',@id,@n,@pdv,@a,@p,@m,@tel,@mail,@mail,@k,0,@j,@pk,@obv,0)",cn,tx);AddKom(ins,r,m,naziv,jib);ins.Parameters.AddWithValue("@id",next);ins.Parameters.AddWithValue("@obv",string.IsNullOrWhiteSpace(V(r,m,"PdvBroj"))?0:1);await ins.ExecuteNonQueryAsync();res.Inserted++;
            }
        }
    }
    /// <summary>
    /// Truncates each value to a fixed length before binding; the Jib parameter becomes "0" when
    /// blank.
    /// </summary>
    private static void AddKom(SqlCommand c,DataRow r,IReadOnlyDictionary<string,string> m,string naziv,string jib){c.Parameters.AddWithValue("@n",Cut(naziv,60));c.Parameters.AddWithValue("@pdv",Cut(V(r,m,"PdvBroj"),60));c.Parameters.AddWithValue("@a",Cut(V(r,m,"Adresa"),60));c.Parameters.AddWithValue("@p",Cut(V(r,m,"Posta"),10));c.Parameters.AddWithValue("@m",Cut(V(r,m,"Mjesto"),60));c.Parameters.AddWithValue("@tel",Cut(V(r,m,"Telefon"),60));c.Parameters.AddWithValue("@mail",Cut(V(r,m,"Email"),80));c.Parameters.AddWithValue("@j",string.IsNullOrWhiteSpace(jib)?"0":Cut(jib,15));c.Parameters.AddWithValue("@k",Cut(V(r,m,"Konto"),20));c.Parameters.AddWithValue("@pk",Cut(V(r,m,"ProtuKonto"),20));}

    /// <summary>
    /// The quantity column is looked up by header (KOLICINA, KOL, STANJE, ZALIHA), not through the
    /// mapping. When none is found, each row's quantity is read as 0.
    /// </summary>
    private static LegacyInventoryPriceRules.BarcodeSelection SelectBarcodeRows(DataTable table, IReadOnlyDictionary<string, string> mapping)
    {
        mapping.TryGetValue("Barkod", out var barcodeColumn);
        var quantityColumn = LegacyInventoryPriceRules.FindPreferredColumn(table, "KOLICINA", "KOL", "STANJE", "ZALIHA");
        return LegacyInventoryPriceRules.SelectPreferredRows(table, barcodeColumn, r => quantityColumn is null ? 0 : LegacyInventoryPriceRules.ReadQuantity(r[quantityColumn]));
    }

    /// <summary>
    /// Matches existing articles only by barcode and gives each new article the lowest free SIFROB
    /// from 1 upward. With stored codes {1,2,4}, three new rows get 3, 5 and 6.
    /// </summary>
    private static async Task ImportRoba(SqlConnection cn,SqlTransaction tx,DataTable table,IReadOnlyDictionary<string,string> m,DataImportMode mode,DataImportResult res,bool gp)
    {
        var barcodeSelection = SelectBarcodeRows(table, m);
        var catLen = await LegacyCatalogImportRules.CatalogLengthAsync(cn, tx);
        // Each barcode conflict, whether resolved or not, is reported in the result messages.
        foreach (var conflict in barcodeSelection.Conflicts) res.Messages.Add($"Konflikt barkoda {conflict.Barcode}: {(conflict.PreferredRow is null ? "nije riješen" : "prednost ima red sa stanjem; redovi bez stanja su preskočeni")}");
        // Read before the loop, so an empty ZavisniTroskovi aborts the import even when every row
        // would only be an update.
        var cost=await DefaultCostAsync(cn,tx);
        var byBarcode = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var usedSifre = new HashSet<int>();
        // Reads all of Robe under update/hold locks to seed the barcode owners and the set of used
        // codes.
        await using (var seed = new SqlCommand("SELECT SIFROB,ISNULL(BARKOD,'') FROM dbo.Robe WITH(UPDLOCK,HOLDLOCK)", cn, tx))
        await using (var existingReader = await seed.ExecuteReaderAsync())
            while (await existingReader.ReadAsync())
            {
                int existingSifra = Convert.ToInt32(existingReader[0]);
                usedSifre.Add(existingSifra);
                LegacyInventoryPriceRules.AddBarcodeOwner(byBarcode, Convert.ToString(existingReader[1]), existingSifra);
            }
        // Barkod je spoljašnji ključ; novu korisnu šifru uvijek dodjeljuje talriNix.
        // Kolizija navedene izvorne šifre sa postojećim talriNix artiklom ne smije zaustaviti migraciju.
        int nextSifra = 1;
        foreach(DataRow r in table.Rows)
        {
            // Rows that selection marked as skipped count as skipped and write nothing.
            if (barcodeSelection.Skipped.Contains(r))
            {
                res.Skipped++;
                continue;
            }

            // Validation only rejects an empty barcode, so one longer than 15 characters surfaces
            // here and rolls back the whole import.
            var naziv=V(r,m,"Naziv"); var barcode=LegacyInventoryPriceRules.NormalizeBarcode(V(r,m,"Barkod"));if(barcode.Length==0||barcode.Length>15)throw new InvalidOperationException($"Artikal '{naziv}': barkod je prazan ili duži od 15 znakova. Nije skraćen niti zamijenjen šifrom.");
            int? existing=byBarcode.TryGetValue(barcode,out int ex)?ex:null;
            // KatID is fitted to the database column length; a message is added only when the
            // result differs from the trimmed input.
            var requestedCatalog = V(r,m,"Kategorija"); var catalog = LegacyCatalogImportRules.Fit(requestedCatalog, catLen);
            if(catalog!=requestedCatalog.Trim()) res.Messages.Add($"KatID za '{naziv}' skraćen na {catalog.Length} znakova.");
            if(existing!=null)
            {
                if(mode==DataImportMode.AddOnly){res.Skipped++;continue;}
                // A blank KatID keeps the stored one; SIFROB and NOVSIF stay unchanged.
                await using var up=new SqlCommand("UPDATE dbo.Robe SET BARKOD=@b,NAZIV=@n,JMJ=@j,NC=@nc,MINKOL=@min,PAK=@pak,PROIZVOD=@pro,TARID=@tar,ASORTIMAN=@as,KATID=CASE WHEN @kat='' THEN KATID ELSE @kat END,SYNC=0 WHERE SIFROB=@s",cn,tx);AddRoba(up,r,m,existing.Value,naziv,barcode,gp);up.Parameters.AddWithValue("@kat",catalog);await up.ExecuteNonQueryAsync();res.Updated++;continue;
            }
            while (usedSifre.Contains(nextSifra)) nextSifra++;
            int sif = nextSifra++;
            await using var ins=new SqlCommand("INSERT dbo.Robe(SIFROB,BARKOD,NAZIV,ASORTIMAN,NC,JMJ,MINKOL,NOVSIF,PAK,PROIZVOD,TARID,ZAVTR,TIPTROSKA,TROSAKID,ZAUSTAVI,ESENC,IDESENC,KATID,TIPPROIZV,SIFPROIZV,FIXNAESENC,SYNC) VALUES(@s,@b,@n,@as,@nc,@j,@min,@s,@pak,@pro,@tar,0,@tt,@ti,0,0,0,@kat,'D',1,0,0)",cn,tx);
            // Recording the new code and barcode makes a later row in the same file with that
            // barcode update this article instead of inserting a duplicate. An empty KatID is
            // stored as NULL.
            AddRoba(ins,r,m,sif,naziv,barcode,gp);ins.Parameters.AddWithValue("@tt",cost.TIP);ins.Parameters.AddWithValue("@ti",cost.TROSAK);ins.Parameters.AddWithValue("@kat",string.IsNullOrEmpty(catalog)?DBNull.Value:catalog);await ins.ExecuteNonQueryAsync();res.Inserted++;usedSifre.Add(sif);byBarcode[barcode]=sif;
        }
    }
    /// <summary>
    /// Defaults: JMJ "KOM", Pak 1, Nabavna and MinKol 0, Asortiman 0. The tariff is at least 1, so
    /// a Tarifa of "0" or a blank one both become 1.
    /// </summary>
    private static void AddRoba(SqlCommand c,DataRow r,IReadOnlyDictionary<string,string> m,int sif,string naziv,string bark,bool gp){c.Parameters.AddWithValue("@s",sif);c.Parameters.AddWithValue("@b",bark);c.Parameters.AddWithValue("@n",Cut(naziv,100));c.Parameters.AddWithValue("@j",Cut(string.IsNullOrWhiteSpace(V(r,m,"Jmj"))?"KOM":V(r,m,"Jmj"),10));c.Parameters.AddWithValue("@nc",D(r,m,"Nabavna",0));c.Parameters.AddWithValue("@min",D(r,m,"MinKol",0));c.Parameters.AddWithValue("@pak",D(r,m,"Pak",1));c.Parameters.AddWithValue("@pro",gp?1:0);c.Parameters.AddWithValue("@tar",Math.Max(1,I(r,m,"Tarifa",1)));c.Parameters.AddWithValue("@as",I(r,m,"Asortiman",0));}
    /// <summary>
    /// Picks the lowest TIP,TROSAK pair as the cost for new articles; throws if the table has no
    /// rows.
    /// </summary>
    private static async Task<(byte TIP,short TROSAK)> DefaultCostAsync(SqlConnection cn,SqlTransaction tx){await using var c=new SqlCommand("SELECT TOP 1 TIP,TROSAK FROM dbo.ZavisniTroskovi ORDER BY TIP,TROSAK",cn,tx);await using var r=await c.ExecuteReaderAsync(); if(!await r.ReadAsync())throw new InvalidOperationException("Šifrarnik ZavisniTroskovi je prazan; nije moguće dodati robu.");return(Convert.ToByte(r[0]),Convert.ToInt16(r[1]));}

    /// <summary>
    /// Looks up each material by code (when the code is above 0) or by trimmed, uppercased name. A
    /// code match wins over a name match.
    /// </summary>
    private static async Task ImportMaterijal(SqlConnection cn,SqlTransaction tx,DataTable table,IReadOnlyDictionary<string,string> m,DataImportMode mode,DataImportResult res)
    {
        foreach(DataRow r in table.Rows)
        {
            int sif=I(r,m,"Sifra",0); var naziv=V(r,m,"Naziv");
            int? existing=null;
            await using(var f=new SqlCommand("SELECT TOP 1 SIFRA FROM dbo.Materijal WHERE TIP='M' AND ((@s>0 AND SIFRA=@s) OR UPPER(LTRIM(RTRIM(ISNULL(NAZIV,''))))=UPPER(LTRIM(RTRIM(@n)))) ORDER BY CASE WHEN @s>0 AND SIFRA=@s THEN 0 ELSE 1 END",cn,tx))
            {f.Parameters.AddWithValue("@s",sif);f.Parameters.AddWithValue("@n",naziv);var o=await f.ExecuteScalarAsync();if(o!=null&&o!=DBNull.Value)existing=Convert.ToInt32(o);}
            if(existing!=null)
            {
                if(mode==DataImportMode.AddOnly){res.Skipped++;continue;}
                // CIJENA and FC both get the same price value.
                await using var up=new SqlCommand("UPDATE dbo.Materijal SET NAZIV=@n,JMJ=@j,CIJENA=@c,FC=@c,MINKOL=@min,ASORTIMAN=@as,SIFTAR=@tar WHERE TIP='M' AND SIFRA=@s",cn,tx);AddMat(up,r,m,existing.Value,naziv);await up.ExecuteNonQueryAsync();res.Updated++;
            }
            else
            {
                // A code given in the file is inserted as is; MAX+1 is used only when no positive
                // code was given.
                if(sif<=0){await using var mx=new SqlCommand("SELECT ISNULL(MAX(SIFRA),0)+1 FROM dbo.Materijal WITH(UPDLOCK,HOLDLOCK) WHERE TIP='M'",cn,tx);sif=Convert.ToInt32(await mx.ExecuteScalarAsync());}
                await using var ins=new SqlCommand("INSERT dbo.Materijal(TIP,SIFRA,NAZIV,JMJ,CIJENA,FC,MINKOL,KOLICINA,ASORTIMAN,SIFTAR) VALUES('M',@s,@n,@j,@c,@c,@min,0,@as,@tar)",cn,tx);AddMat(ins,r,m,sif,naziv);await ins.ExecuteNonQueryAsync();res.Inserted++;
            }
            // Sets the article link only for a positive SifRob and when the sifrob column exists.
            // It targets the matched material, or the newly inserted code.
            if(I(r,m,"SifRob",0)>0 && await ColumnExistsAsync(cn,tx,"Materijal","sifrob")){await using var up=new SqlCommand("UPDATE dbo.Materijal SET sifrob=@r WHERE TIP='M' AND SIFRA=@s",cn,tx);up.Parameters.AddWithValue("@r",I(r,m,"SifRob",0));up.Parameters.AddWithValue("@s",existing??sif);await up.ExecuteNonQueryAsync();}
        }
    }
    /// <summary>
    /// Name is cut to 120 characters; JMJ defaults to "KOM"; the tariff is at least 1.
    /// </summary>
    private static void AddMat(SqlCommand c,DataRow r,IReadOnlyDictionary<string,string> m,int sif,string naziv){c.Parameters.AddWithValue("@s",sif);c.Parameters.AddWithValue("@n",Cut(naziv,120));c.Parameters.AddWithValue("@j",Cut(string.IsNullOrWhiteSpace(V(r,m,"Jmj"))?"KOM":V(r,m,"Jmj"),10));c.Parameters.AddWithValue("@c",D(r,m,"Cijena",0));c.Parameters.AddWithValue("@min",D(r,m,"MinKol",0));c.Parameters.AddWithValue("@as",I(r,m,"Asortiman",0));c.Parameters.AddWithValue("@tar",Math.Max(1,I(r,m,"Tarifa",1)));}

    /// <summary>
    /// Creates the extra tables first, then treats each distinct GP code as one bill of materials.
    /// An existing bill is replaced as a whole, and counters go up by the row count of the group.
    /// </summary>
    private static async Task ImportNormativi(SqlConnection cn,SqlTransaction tx,DataTable table,IReadOnlyDictionary<string,string> m,DataImportMode mode,DataImportResult res)
    {
        await EnsureProductionExtrasAsync(cn,tx);
        foreach(var grp in table.Rows.Cast<DataRow>().GroupBy(r=>I(r,m,"GpSifra",0)))
        {
            // Rows whose GpSifra does not parse all fall into the group with key 0 and are skipped
            // together.
            if(grp.Key<=0){res.Skipped+=grp.Count();res.Messages.Add($"Preskočeno {grp.Count()} redova sastavnice bez ispravne numeričke šifre GP.");continue;} var first=grp.First();
            // In AddOnly mode an existing bill is skipped before the GP existence check runs.
            bool exists=await ScalarInt(cn,tx,"SELECT COUNT(*) FROM dbo.KPOpis WHERE SIFROB=@s",("@s",grp.Key))>0;if(exists&&mode==DataImportMode.AddOnly){res.Skipped+=grp.Count();continue;}
            // A missing GP aborts and rolls back the entire import.
            if(await ScalarInt(cn,tx,"SELECT COUNT(*) FROM dbo.Robe WHERE SIFROB=@s",("@s",grp.Key))==0)throw new InvalidOperationException($"GP/roba šifra {grp.Key} ne postoji. Prvo uvezite gotove proizvode.");
            string naziv=V(first,m,"GpNaziv");if(string.IsNullOrWhiteSpace(naziv)){await using var c=new SqlCommand("SELECT ISNULL(NAZIV,'') FROM dbo.Robe WHERE SIFROB=@s",cn,tx);c.Parameters.AddWithValue("@s",grp.Key);naziv=Convert.ToString(await c.ExecuteScalarAsync())??$"GP {grp.Key}";}
            string j=V(first,m,"GpJmj");if(string.IsNullOrWhiteSpace(j))j="KOM";
            // Inserts set SIFTAR 1 and CIJENA 0; updates change only name, unit and SIFPROIZV. The
            // unit is cut to 3 characters.
            await using(var op=new SqlCommand(@"IF EXISTS(SELECT 1 FROM dbo.KPOpis WHERE SIFROB=@s) UPDATE dbo.KPOpis SET NAZIV=@n,JMJ=@j,SIFPROIZV=@s WHERE SIFROB=@s ELSE INSERT dbo.KPOpis(SIFROB,NAZIV,SIFTAR,JMJ,SIFPROIZV,CIJENA) VALUES(@s,@n,1,@j,@s,0)",cn,tx))
            {op.Parameters.AddWithValue("@s",grp.Key);op.Parameters.AddWithValue("@n",Cut(naziv,50));op.Parameters.AddWithValue("@j",Cut(j,3));await op.ExecuteNonQueryAsync();}
            // Deletes the old components and their Kalo extras before the rows below are inserted
            // again.
            if(exists){await using var del=new SqlCommand("DELETE dbo.KPSadrzaj WHERE SIFROB=@s; DELETE dbo.talriNix_KPSadrzajExtra WHERE SIFROB=@s",cn,tx);del.Parameters.AddWithValue("@s",grp.Key);await del.ExecuteNonQueryAsync();res.Updated+=grp.Count();}else res.Inserted+=grp.Count();
            foreach(var r in grp)
            {
                // Each material must exist as TIP='M'; a missing one aborts the whole import.
                int mat=I(r,m,"MatSifra",0);if(await ScalarInt(cn,tx,"SELECT COUNT(*) FROM dbo.Materijal WHERE TIP='M' AND SIFRA=@s",("@s",mat))==0)throw new InvalidOperationException($"Materijal {mat} ne postoji za sastavnicu GP {grp.Key}.");
                await using var sad=new SqlCommand("INSERT dbo.KPSadrzaj(SIFROB,TIPMAT,MATID,KOLICINA) VALUES(@g,'M',@m,@q)",cn,tx);sad.Parameters.AddWithValue("@g",grp.Key);sad.Parameters.AddWithValue("@m",mat);sad.Parameters.AddWithValue("@q",D(r,m,"Kolicina",0));await sad.ExecuteNonQueryAsync();
                // Kalo is stored only when non-zero. The extra table's key is
                // (SIFROB,TIPMAT,MATID), so the same material listed twice with Kalo in one group
                // raises a key violation.
                decimal k=D(r,m,"Kalo",0);if(k!=0){await using var ex=new SqlCommand("INSERT dbo.talriNix_KPSadrzajExtra(SIFROB,TIPMAT,MATID,Kalo) VALUES(@g,'M',@m,@k)",cn,tx);ex.Parameters.AddWithValue("@g",grp.Key);ex.Parameters.AddWithValue("@m",mat);ex.Parameters.AddWithValue("@k",k);await ex.ExecuteNonQueryAsync();}
            }
        }
    }
    /// <summary>
    /// Matches an account by its full trimmed value but inserts it cut to 20 characters. An update
    /// changes only the description.
    /// </summary>
    private static async Task ImportKonta(SqlConnection cn,SqlTransaction tx,DataTable table,IReadOnlyDictionary<string,string> m,DataImportMode mode,DataImportResult res)
    {foreach(DataRow r in table.Rows){string k=V(r,m,"Konto"),o=V(r,m,"Opis");if(await ScalarInt(cn,tx,"SELECT COUNT(*) FROM dbo.Konta WHERE RTRIM(konto)=@k",("@k",k))>0){if(mode==DataImportMode.AddOnly){res.Skipped++;continue;}await using var u=new SqlCommand("UPDATE dbo.Konta SET opis=@o WHERE RTRIM(konto)=@k",cn,tx);u.Parameters.AddWithValue("@k",k);u.Parameters.AddWithValue("@o",Cut(o,100));await u.ExecuteNonQueryAsync();res.Updated++;}else{await using var ins=new SqlCommand("INSERT dbo.Konta(konto,opis) VALUES(@k,@o)",cn,tx);ins.Parameters.AddWithValue("@k",Cut(k,20));ins.Parameters.AddWithValue("@o",Cut(o,100));await ins.ExecuteNonQueryAsync();res.Inserted++;}}}
    /// <summary>
    /// Uppercases the type and rejects anything but V, M, R or S. An existing object is found only
    /// by a positive code within its type, never by name; a new code is MAX+1 within that type.
    /// Inserts set PDVBROJ '0' and PDV 0.
    /// </summary>
    private static async Task ImportObjekti(SqlConnection cn,SqlTransaction tx,DataTable table,IReadOnlyDictionary<string,string> m,DataImportMode mode,DataImportResult res)
    {foreach(DataRow r in table.Rows){string tip=V(r,m,"Tip").ToUpperInvariant();if(!new[]{"V","M","R","S"}.Contains(tip))throw new InvalidOperationException($"Nepoznat tip objekta '{tip}'. Dozvoljeno: V, M, R, S.");int s=I(r,m,"Sifra",0);string n=V(r,m,"Naziv");int? ex=null;if(s>0){await using var f=new SqlCommand("SELECT SIFRA FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@s",cn,tx);f.Parameters.AddWithValue("@t",tip);f.Parameters.AddWithValue("@s",s);var o=await f.ExecuteScalarAsync();if(o!=null&&o!=DBNull.Value)ex=Convert.ToInt32(o);}if(ex!=null){if(mode==DataImportMode.AddOnly){res.Skipped++;continue;}await using var u=new SqlCommand("UPDATE dbo.Komitenti SET NAZ1=@n,KONTO=CASE WHEN @k='' THEN KONTO ELSE @k END,PROTUKONTO=CASE WHEN @pk='' THEN PROTUKONTO ELSE @pk END,SYNC=0 WHERE TIP=@t AND SIFRA=@s",cn,tx);AddObj(u,r,m,tip,ex.Value,n);await u.ExecuteNonQueryAsync();res.Updated++;}else{if(s<=0){await using var mx=new SqlCommand("SELECT ISNULL(MAX(SIFRA),0)+1 FROM dbo.Komitenti WITH(UPDLOCK,HOLDLOCK) WHERE TIP=@t",cn,tx);mx.Parameters.AddWithValue("@t",tip);s=Convert.ToInt32(await mx.ExecuteScalarAsync());}await using var ins=new SqlCommand("INSERT dbo.Komitenti(TIP,SIFRA,NAZ1,KONTO,PROTUKONTO,SIFOPST,PDVBROJ,PDV,SYNC) VALUES(@t,@s,@n,@k,@pk,0,'0',0,0)",cn,tx);AddObj(ins,r,m,tip,s,n);await ins.ExecuteNonQueryAsync();res.Inserted++;}}}
    /// <summary>
    /// Name is cut to 60 characters and accounts to 20; on update, blank accounts keep the stored
    /// values.
    /// </summary>
    private static void AddObj(SqlCommand c,DataRow r,IReadOnlyDictionary<string,string> m,string tip,int s,string n){c.Parameters.AddWithValue("@t",tip);c.Parameters.AddWithValue("@s",s);c.Parameters.AddWithValue("@n",Cut(n,60));c.Parameters.AddWithValue("@k",Cut(V(r,m,"Konto"),20));c.Parameters.AddWithValue("@pk",Cut(V(r,m,"ProtuKonto"),20));}

    /// <summary>
    /// Creates the log table only when it is missing; Datum defaults to UTC time.
    /// </summary>
    private static async Task EnsureLogSchemaAsync(SqlConnection cn)
    {await using var c=new SqlCommand(@"IF OBJECT_ID('dbo.talriNix_ImportLog','U') IS NULL CREATE TABLE dbo.talriNix_ImportLog(ID int IDENTITY(1,1) PRIMARY KEY,Datum datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),Korisnik nvarchar(80) NULL,Vrsta nvarchar(80) NOT NULL,Fajl nvarchar(260) NULL,Rezim nvarchar(30) NULL,Ukupno int NOT NULL DEFAULT 0,Dodano int NOT NULL DEFAULT 0,Izmijenjeno int NOT NULL DEFAULT 0,Preskoceno int NOT NULL DEFAULT 0,Greske int NOT NULL DEFAULT 0,Status nvarchar(20) NOT NULL,Poruka nvarchar(1000) NULL)",cn);await c.ExecuteNonQueryAsync();}
    /// <summary>
    /// tx is null on the failure path. Only the file name is stored, not its folder, and the
    /// message is cut to the 1000-character column.
    /// </summary>
    private static async Task WriteLogAsync(SqlConnection cn,SqlTransaction? tx,string vrsta,string file,DataImportMode mode,DataImportResult r,string status,string msg)
    {await using var c=new SqlCommand("INSERT dbo.talriNix_ImportLog(Korisnik,Vrsta,Fajl,Rezim,Ukupno,Dodano,Izmijenjeno,Preskoceno,Greske,Status,Poruka) VALUES(@u,@v,@f,@m,@t,@i,@x,@s,@g,@st,@p)",cn,tx);c.Parameters.AddWithValue("@u",AppSession.User?.UserName??"");c.Parameters.AddWithValue("@v",vrsta);c.Parameters.AddWithValue("@f",Path.GetFileName(file));c.Parameters.AddWithValue("@m",mode.ToString());c.Parameters.AddWithValue("@t",r.Total);c.Parameters.AddWithValue("@i",r.Inserted);c.Parameters.AddWithValue("@x",r.Updated);c.Parameters.AddWithValue("@s",r.Skipped);c.Parameters.AddWithValue("@g",r.Errors);c.Parameters.AddWithValue("@st",status);c.Parameters.AddWithValue("@p",Cut(msg,1000));await c.ExecuteNonQueryAsync();}
    /// <summary>
    /// COL_LENGTH gives NULL when either the table or the column is missing, which yields false.
    /// </summary>
    private static async Task<bool> ColumnExistsAsync(SqlConnection cn,SqlTransaction? tx,string table,string col){await using var c=new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END",cn,tx);c.Parameters.AddWithValue("@t","dbo."+table);c.Parameters.AddWithValue("@c",col);return Convert.ToInt32(await c.ExecuteScalarAsync())!=0;}
    /// <summary>
    /// Runs a scalar query in the transaction and converts its result to int.
    /// </summary>
    private static async Task<int> ScalarInt(SqlConnection cn,SqlTransaction tx,string sql,params (string,object)[] ps){await using var c=new SqlCommand(sql,cn,tx);foreach(var p in ps)c.Parameters.AddWithValue(p.Item1,p.Item2);return Convert.ToInt32(await c.ExecuteScalarAsync());}
    /// <summary>
    /// Creates both extra tables inside the import transaction when missing, so a failed import
    /// rolls the creation back too.
    /// </summary>
    private static async Task EnsureProductionExtrasAsync(SqlConnection cn,SqlTransaction tx)
    {
        foreach(var cmd in new[]{"IF OBJECT_ID('dbo.talriNix_KPSadrzajExtra','U') IS NULL CREATE TABLE dbo.talriNix_KPSadrzajExtra(SIFROB int NOT NULL,TIPMAT char(1) NOT NULL,MATID int NOT NULL,Kalo decimal(9,4) NOT NULL CONSTRAINT DF_talriNix_KPSadrzajExtra_Kalo DEFAULT(0),CONSTRAINT PK_talriNix_KPSadrzajExtra PRIMARY KEY(SIFROB,TIPMAT,MATID))","IF OBJECT_ID('dbo.talriNix_KPOpisExtra','U') IS NULL CREATE TABLE dbo.talriNix_KPOpisExtra(SIFROB int NOT NULL PRIMARY KEY,Kolicina decimal(19,6) NOT NULL CONSTRAINT DF_talriNix_KPOpisExtra_K DEFAULT(1),Opis nvarchar(250) NULL)"})
        {await using var c=new SqlCommand(cmd,cn,tx);await c.ExecuteNonQueryAsync();}
    }
}
