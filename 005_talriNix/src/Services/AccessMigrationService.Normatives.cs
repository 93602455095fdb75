/*
 * Imports bill-of-materials data (normatives) from legacy SASTAVNIC spreadsheets into the product
 * header table dbo.KPOpis and the component table dbo.KPSadrzaj, and holds helpers used across the
 * Access migration. The import reads every normative file first, maps legacy codes to new ones
 * through dbo.talriNix_LegacyArticleMap, and writes headers and then components, all inside one
 * serializable transaction. The other helpers report barcode conflicts, parse production flags and
 * target-object labels, upsert prices and stock, and create the placeholder objects and vehicles
 * that the migrated data refers to. Every SQL helper runs on the connection and transaction that
 * the caller passes in.
 */
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using talriNix.Data;
using talriNix.Models;

namespace talriNix.Services;

public sealed partial class AccessMigrationService
{
    /// <summary>
    /// Checks the folder and the selected company, collects the NORMATIVI files, and buffers the
    /// resolved rows before any header or component write, so that a file problem never leaves
    /// half-written data behind.
    /// </summary>
    public async Task<AccessArticleImportResult> ImportNormativesAsync(string folder)
    {
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);
        if (AppSession.Firma == null) throw new InvalidOperationException("Nije odabrana poslovna baza.");

        // Files are sorted by name so that processing and warning order stay the same between
        // runs.
        var normativFiles = (await AnalyzeFolderAsync(folder)).Files
            .Where(x => x.Kind == "NORMATIVI")
            .OrderBy(x => x.FileName)
            .ToList();
        if (normativFiles.Count == 0) throw new InvalidOperationException("Nisu pronađeni SASTAVNIC*.xls fajlovi.");
        // The production schema is ensured before the connection opens, so this step is not part
        // of the import transaction.
        await new ProductionService().EnsureSchemaAsync();

        var result = new AccessArticleImportResult();
        await using var cn = DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza);
        await cn.OpenAsync();
        // Every later write shares this serializable transaction, and an exception that escapes
        // the try block rolls all of them back.
        await using var tx = (SqlTransaction)await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        try
        {
            await EnsureArticleMigrationSchemaAsync(cn, tx);
            // Resolved tuples of (new product code, new material code, quantity, source file
            // name); nothing is written to KPSadrzaj until all files have been read.
            var rows = new List<(int Gp,int Mat,decimal Qty,string SourceFile)>();
            foreach (var f in normativFiles)
            {
                var fr = new AccessArticleImportFileResult{FileName=f.FileName,TargetObject=f.TargetObject,Kind=f.Kind};
                result.Files.Add(fr);
                var t = LegacyXlsReader.ReadFirstSheet(f.FullPath);
                fr.Total = t.Rows.Count;
                string? cGp=FindColumn(t,"SIFSA1","SIFRA1","SIFRAGP","GP","SIFROB");
                string? cMat=FindColumn(t,"SIFRASASA","SIFRASA","SIFRAMAT","MATERIJAL","MATID");
                string? cMatName=FindColumn(t,"NAZIV","NAZIVMAT","MATERIJALNAZIV");
                string? cQty=FindColumn(t,"KOLICINA","KOL","NORMATIV","UTROSAK");
                // Without a product code, material code or quantity column, every row of the file
                // counts as an error and the file is skipped; the material-name column is
                // optional.
                if(cGp==null||cMat==null||cQty==null){fr.Errors=fr.Total;fr.Status="Nedostaju kolone";result.Warnings.Add($"{f.FileName}: za normativ trebaju kolone SIFSA1/SIFRA1, SIFRASASA/SIFRASA i KOLICINA.");continue;}
                // Numbering starts at 1 and is incremented before each row, so the first data row
                // is reported as row 2, matching a sheet whose header is row 1.
                int rowNo=1;
                foreach(DataRow r in t.Rows)
                {
                    rowNo++;
                    var oldGp=Cell(r,cGp).Trim();var oldMat=Cell(r,cMat).Trim();var qty=DecimalCell(r,cQty);
                    // A blank code or a zero quantity counts as skipped, not as an error; negative
                    // quantities pass through.
                    if(string.IsNullOrWhiteSpace(oldGp)||string.IsNullOrWhiteSpace(oldMat)||qty==0){fr.Skipped++;continue;}
                    // The product code is looked up under the "GP" mapping first and falls back to
                    // "ROBA".
                    int? newGp = await FindLegacyItemMapAnyAsync(cn,tx,oldGp,"GP") ?? await FindLegacyItemMapAnyAsync(cn,tx,oldGp,"ROBA");
                    int? newMat = await FindLegacyItemMapAnyAsync(cn,tx,oldMat,"MATERIJAL");
                    // The lookup by material name is tried only when the code mapping misses.
                    if(!newMat.HasValue&&cMatName!=null){var nm=Cell(r,cMatName).Trim();if(!string.IsNullOrWhiteSpace(nm))newMat=await FindMaterialByNameAsync(cn,tx,nm);}
                    // A mapping that points to an article or material no longer present is treated
                    // as unresolved.
                    if(newGp.HasValue&&!await RobaCodeExistsAsync(cn,tx,newGp.Value))newGp=null;
                    if(newMat.HasValue&&!await MaterialCodeExistsAsync(cn,tx,newMat.Value))newMat=null;
                    // An unresolved row counts as both an error and a skip; here and everywhere
                    // below, warnings stop being added once there are 500.
                    if(!newGp.HasValue||!newMat.HasValue){fr.Errors++;fr.Skipped++;if(result.Warnings.Count<500)result.Warnings.Add($"{f.FileName}, red {rowNo}: GP {oldGp} / materijal {oldMat} nije uvezen jer nije pronađena legacy mapa. Prvo uvesti MATR_PRO.");continue;}
                    rows.Add((newGp.Value,newMat.Value,qty,f.FileName));
                }
                // Interim status; it is overwritten after the write phase.
                fr.Status=fr.Errors==0?"Pripremljeno":$"Pripremljeno uz {fr.Errors} grešaka";
            }
            // Iterates over a snapshot of the distinct product codes, because rows is pruned
            // inside the loop.
            foreach(var gp in rows.Select(x=>x.Gp).Distinct().ToList())
            {
                if(!await RobaCodeExistsAsync(cn,tx,gp)){rows.RemoveAll(x=>x.Gp==gp);if(result.Warnings.Count<500)result.Warnings.Add($"GP {gp}: artikal ne postoji u dbo.Robe; normativ je preskočen.");continue;}
                // Reads name, unit, tariff and cost price from dbo.Robe, flags the article as a
                // product, and falls back to the first 'T1' tariff (else the lowest SIFTAR) when
                // the tariff is missing, then upserts KPOpis and, if that table exists, the extra
                // row with quantity 1.
                await using(var hdr=new SqlCommand("""
DECLARE @naz nvarchar(50), @jmj char(3), @tar smallint, @cij float, @sifproizv int;
SELECT
    @naz = LEFT(ISNULL(NAZIV,''),50),
    @jmj = LEFT(ISNULL(JMJ,''),3),
    @tar = CONVERT(smallint,ISNULL(TARID,0)),
    @cij = CONVERT(float,ISNULL(NC,0)),
    @sifproizv = @g
FROM dbo.Robe
WHERE SIFROB=@g;

UPDATE dbo.Robe SET PROIZVOD=1, SYNC=0 WHERE SIFROB=@g;

IF NOT EXISTS(SELECT 1 FROM dbo.Tarife WHERE SIFTAR=@tar)
BEGIN
    SET @tar = NULL;
    SELECT TOP(1) @tar=SIFTAR FROM dbo.Tarife WHERE TAR='T1' ORDER BY SIFTAR;
    IF @tar IS NULL SELECT TOP(1) @tar=SIFTAR FROM dbo.Tarife ORDER BY SIFTAR;
END;

IF EXISTS(SELECT 1 FROM dbo.KPOpis WHERE SIFROB=@g)
    UPDATE dbo.KPOpis
       SET NAZIV=@naz, JMJ=@jmj, SIFTAR=@tar, SIFPROIZV=@sifproizv, CIJENA=@cij
     WHERE SIFROB=@g;
ELSE
    INSERT dbo.KPOpis(SIFROB,NAZIV,SIFTAR,JMJ,SIFPROIZV,CIJENA)
    VALUES(@g,@naz,@tar,@jmj,@sifproizv,@cij);

IF OBJECT_ID('dbo.talriNix_KPOpisExtra','U') IS NOT NULL
BEGIN
    IF EXISTS(SELECT 1 FROM dbo.talriNix_KPOpisExtra WHERE SIFROB=@g)
        UPDATE dbo.talriNix_KPOpisExtra SET Kolicina=1,Opis=N'Migrirano iz Access SASTAVNIC' WHERE SIFROB=@g;
    ELSE
        INSERT dbo.talriNix_KPOpisExtra(SIFROB,Kolicina,Opis) VALUES(@g,1,N'Migrirano iz Access SASTAVNIC');
END;
""",cn,tx))
                {
                    hdr.Parameters.AddWithValue("@g",gp);
                    // A failed header removes that product's rows, so no components are written
                    // without a header, and the loop carries on.
                    try{await hdr.ExecuteNonQueryAsync();}
                    catch(Exception ex){rows.RemoveAll(x=>x.Gp==gp);if(result.Warnings.Count<500)result.Warnings.Add($"GP {gp}: nije moguće kreirati KPOpis / označiti PROIZVOD=1. {ex.Message}");}
                }
            }
            // Existing components of each remaining product are deleted first, so a re-import
            // replaces the normative rather than adding to it.
            foreach(var gp in rows.Select(x=>x.Gp).Distinct().ToList())
                await using(var del=new SqlCommand("DELETE dbo.KPSadrzaj WHERE SIFROB=@g",cn,tx)){del.Parameters.AddWithValue("@g",gp);await del.ExecuteNonQueryAsync();}
            // Quantities for the same product and material pair are summed across rows and files;
            // for example 0.5 and 0.25 become one row with 0.75.
            foreach(var g in rows.GroupBy(x=>(x.Gp,x.Mat)).Select(g=>(Gp:g.Key.Gp,Mat:g.Key.Mat,Qty:g.Sum(x=>x.Qty))))
            {
                // Each insert checks again that the header and the material exist; a failure
                // becomes a warning for that pair only, and the quantity is stored as a double.
                try{if(await ScalarIntAsync(cn,tx,"SELECT COUNT(*) FROM dbo.KPOpis WHERE SIFROB=@s",("@s",g.Gp))==0)throw new InvalidOperationException("Nedostaje KPOpis za gotov proizvod.");if(!await MaterialCodeExistsAsync(cn,tx,g.Mat))throw new InvalidOperationException("Materijal ne postoji u dbo.Materijal.");await using var com=new SqlCommand("""
INSERT dbo.KPSadrzaj(SIFROB,TIPMAT,MATID,KOLICINA)
VALUES(@g,'M',@m,@q);
""",cn,tx);com.Parameters.AddWithValue("@g",g.Gp);com.Parameters.AddWithValue("@m",g.Mat);com.Parameters.AddWithValue("@q",Convert.ToDouble(g.Qty));await com.ExecuteNonQueryAsync();}
                catch(Exception ex){if(result.Warnings.Count<500)result.Warnings.Add($"Normativ GP {g.Gp}, materijal {g.Mat}: {ex.Message}");}
            }
            // Inserted is the number of this file's rows still buffered after header filtering,
            // matched by file name ignoring case; it is not lowered by failures in the grouped
            // insert step.
            foreach(var fr in result.Files){int cnt=rows.Count(x=>string.Equals(x.SourceFile,fr.FileName,StringComparison.OrdinalIgnoreCase));fr.Inserted=cnt;fr.Status=fr.Errors==0?$"Uvezeno: {cnt}":$"Uvezeno {cnt}, grešaka/preskočeno {fr.Errors+fr.Skipped}";}
            await tx.CommitAsync();return result;
        }catch{await tx.RollbackAsync();throw;}
    }

    /// <summary>
    /// Adds one warning per barcode conflict, listing at most six rows with quantities to three
    /// decimals and saying whether a preferred row took the other rows or the whole group was
    /// skipped.
    /// </summary>
    private static void ReportBarcodeSelection(AccessArticleImportResult result, string file,
        LegacyInventoryPriceRules.BarcodeSelection selection, string code, string name, string qty)
    {
        foreach (var conflict in selection.Conflicts)
        {
            string rows = string.Join("; ", conflict.Rows.Take(6).Select(r =>
                $"šifra {Cell(r, code)} / {Cell(r, name)} / stanje {DecimalCell(r, qty):N3}"));
            var preferred = conflict.PreferredRow;
            string action = preferred != null
                ? $"Prednost ima šifra {Cell(preferred, code)} sa stanjem {DecimalCell(preferred, qty):N3}; redovi bez stanja su spojeni na isti artikal."
                : "Nema jednoznačne prednosti po stanju. Grupa je preskočena; ispravi konflikt prije uvoza.";
            result.Warnings.Add($"{file}: konfliktni barkod {conflict.Barcode}: {rows}. {action}");
        }
    }
    /// <summary>
    /// A numeric value in the mkar column decides first (negative means true, so -1 gives true and
    /// 0 gives false even if the material column says TRUE); a non-numeric value falls through to
    /// the material column, where a bool, a number that is 1 or negative, or the text TRUE, DA, -1
    /// or 1 means true.
    /// </summary>
    private static bool ResolveProductionMatFlag(DataRow r,string? mkarCol,string? matCol)
    {
        if (mkarCol!=null && TryDecimal(r[mkarCol],out decimal mk)) return mk<0;
        if (matCol==null) return false;
        object v=r[matCol];
        if (v is bool b) return b;
        if (TryDecimal(v,out decimal d)) return d<0 || d==1;
        string s=Convert.ToString(v)?.Trim()??"";
        return s.Equals("TRUE",StringComparison.OrdinalIgnoreCase)
            || s.Equals("DA",StringComparison.OrdinalIgnoreCase)
            || s=="-1" || s=="1";
    }

    /// <summary>
    /// Finds a letter, a slash and digits anywhere in the text, so "magacin v / 12" gives ('V',
    /// 12); null, no match or a number too large for int gives (fallbackTip, 1).
    /// </summary>
    private static (char Tip,int Id) ParseTargetObject(string target,char fallbackTip)
    {
        var m=Regex.Match(target??"",@"(?<t>[A-Z])\s*/\s*(?<id>\d+)",RegexOptions.IgnoreCase);
        if(m.Success&&int.TryParse(m.Groups["id"].Value,out int id))return(char.ToUpperInvariant(m.Groups["t"].Value[0]),id);
        return(fallbackTip,1);
    }
    /// <summary>
    /// Creates the sale-price table if it is missing, then updates the row keyed by TIP 'M' and the
    /// material code, inserting it when the update touched no rows.
    /// </summary>
    private static async Task UpsertImportedMaterialSalePriceAsync(SqlConnection cn,SqlTransaction tx,int code,decimal grossPrice)
    {
        await using var upd=new SqlCommand("""
IF OBJECT_ID('dbo.talriNix_MaterijalProdajnaCijena','U') IS NULL
CREATE TABLE dbo.talriNix_MaterijalProdajnaCijena(TIP char(1) NOT NULL,MATID int NOT NULL,CijenaSaPDV decimal(19,4) NOT NULL DEFAULT(0),DatumIzmjene datetime NOT NULL DEFAULT(GETDATE()),PRIMARY KEY(TIP,MATID));
UPDATE dbo.talriNix_MaterijalProdajnaCijena SET CijenaSaPDV=@p,DatumIzmjene=GETDATE() WHERE TIP='M' AND MATID=@s;
IF @@ROWCOUNT=0 INSERT dbo.talriNix_MaterijalProdajnaCijena(TIP,MATID,CijenaSaPDV) VALUES('M',@s,@p);
""",cn,tx);
        upd.Parameters.AddWithValue("@s",code);upd.Parameters.AddWithValue("@p",grossPrice);
        await upd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The MERGE sets rather than adds the quantity and price for one warehouse; the following
    /// update must run after it, because it recomputes dbo.Materijal.KOLICINA as the sum over all
    /// warehouses, so 5 in S/1 and 3 in S/2 give 8.
    /// </summary>
    private static async Task UpsertMaterialStockAsync(SqlConnection cn,SqlTransaction tx,char tipObj,int objId,int matId,decimal qty,decimal price)
    {
        await using var cmd=new SqlCommand("""
MERGE dbo.MaterijalKolicina AS T
USING(SELECT @to TIPMAG,@oi MAGID,'M' TIPMAT,@m MATID) S
ON T.TIPMAG=S.TIPMAG AND T.MAGID=S.MAGID AND T.TIPMAT=S.TIPMAT AND T.MATID=S.MATID
WHEN MATCHED THEN UPDATE SET KOLICINA=@q,CIJENA=@p
WHEN NOT MATCHED THEN INSERT(TIPMAG,MAGID,TIPMAT,MATID,KOLICINA,CIJENA) VALUES(@to,@oi,'M',@m,@q,@p);
""",cn,tx);
        cmd.Parameters.AddWithValue("@to",tipObj.ToString());cmd.Parameters.AddWithValue("@oi",objId);cmd.Parameters.AddWithValue("@m",matId);cmd.Parameters.AddWithValue("@q",Convert.ToDouble(qty));cmd.Parameters.AddWithValue("@p",Convert.ToDouble(price));
        await cmd.ExecuteNonQueryAsync();
        await using var mat=new SqlCommand("UPDATE dbo.Materijal SET KOLICINA=ISNULL((SELECT SUM(KOLICINA) FROM dbo.MaterijalKolicina WHERE TIPMAT='M' AND MATID=@m),0) WHERE TIP='M' AND SIFRA=@m",cn,tx);
        mat.Parameters.AddWithValue("@m",matId);await mat.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Sets the quantity and selling price for one object and article, writing the same nc value
    /// into both FC and NC.
    /// </summary>
    private static async Task UpsertRobaStockAsync(SqlConnection cn,SqlTransaction tx,char tipObj,int objId,int sifRob,decimal qty,decimal nc,decimal cijena)
    {
        await using var cmd=new SqlCommand("""
MERGE dbo.RobaKolicina AS T
USING(SELECT @to TIPOBJ,@oi SIFOBJ,@s SIFROB) S
ON T.TIPOBJ=S.TIPOBJ AND T.SIFOBJ=S.SIFOBJ AND T.SIFROB=S.SIFROB
WHEN MATCHED THEN UPDATE SET KOLICINA=@q,FC=@nc,NC=@nc,CIJENA=@c
WHEN NOT MATCHED THEN INSERT(TIPOBJ,SIFOBJ,SIFROB,KOLICINA,FC,NC,CIJENA) VALUES(@to,@oi,@s,@q,@nc,@nc,@c);
""",cn,tx);
        cmd.Parameters.AddWithValue("@to",tipObj.ToString());cmd.Parameters.AddWithValue("@oi",objId);cmd.Parameters.AddWithValue("@s",sifRob);cmd.Parameters.AddWithValue("@q",Convert.ToDouble(qty));cmd.Parameters.AddWithValue("@nc",Convert.ToDouble(nc));cmd.Parameters.AddWithValue("@c",Convert.ToDouble(cijena));
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Inserts the object into dbo.Komitenti only when TIP and SIFRA are not yet present, with a
    /// name derived from its type and cut to 60 characters, and then makes sure it has its default
    /// vehicle.
    /// </summary>
    private static async Task EnsureMigrationObjectAsync(SqlConnection cn,SqlTransaction tx,char tip,int id)
    {
        await using var cmd=new SqlCommand("""
IF NOT EXISTS(SELECT 1 FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@s)
INSERT dbo.Komitenti(TIP,SIFRA,NAZ1,KONTO,SIFOPST) VALUES(@t,@s,@n,'0',0);
""",cn,tx);
        cmd.Parameters.AddWithValue("@t",tip.ToString());
        cmd.Parameters.AddWithValue("@s",id);
        string name = tip switch
        {
            'M' => $"Maloprodaja {id}",
            'V' => $"Veleprodaja {id}",
            'S' => $"Skladište materijala {id}",
            'G' => $"Skladište GP {id}",
            _ => $"Objekat {tip}/{id}"
        };
        cmd.Parameters.AddWithValue("@n",Cut(name,60));
        await cmd.ExecuteNonQueryAsync();
        await EnsureDefaultVoziloAsync(cn,tx,tip.ToString(),id);
    }
    /// <summary>
    /// Bulk form of the default-vehicle step: every K, M, V, S or G object without a vehicle with
    /// SIFRA 0 gets one, and nothing happens when the vehicle table does not exist.
    /// </summary>
    private static async Task EnsureDefaultVozilaForLegacyTypesAsync(SqlConnection cn,SqlTransaction tx)
    {
        await using var cmd=new SqlCommand("""
IF OBJECT_ID('dbo.KomitentiVozila','U') IS NOT NULL
INSERT dbo.KomitentiVozila(TIPKOM,SIFKOM,SIFRA,TIP,REGOZNAKA,MARKA,OPIS,SYNC)
SELECT K.TIP,K.SIFRA,0,'-',N'NEPOZNATO',N'',N'',0
FROM dbo.Komitenti K
WHERE K.TIP IN ('K','M','V','S','G')
  AND NOT EXISTS(SELECT 1 FROM dbo.KomitentiVozila KV WHERE KV.TIPKOM=K.TIP AND KV.SIFKOM=K.SIFRA AND KV.SIFRA=0);
""",cn,tx);
        await cmd.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Adds the placeholder vehicle with SIFRA 0 only when the vehicle table exists, the object
    /// exists, and that placeholder is not already there, so repeated calls insert at most one row.
    /// </summary>
    private static async Task EnsureDefaultVoziloAsync(SqlConnection cn,SqlTransaction tx,string tipKom,int sifKom)
    {
        await using var cmd=new SqlCommand("""
IF OBJECT_ID('dbo.KomitentiVozila','U') IS NOT NULL
AND EXISTS(SELECT 1 FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@k)
AND NOT EXISTS(SELECT 1 FROM dbo.KomitentiVozila WHERE TIPKOM=@t AND SIFKOM=@k AND SIFRA=0)
INSERT dbo.KomitentiVozila(TIPKOM,SIFKOM,SIFRA,TIP,REGOZNAKA,MARKA,OPIS,SYNC)
VALUES(@t,@k,0,'-',N'NEPOZNATO',N'',N'',0);
""",cn,tx);
        cmd.Parameters.AddWithValue("@t",tipKom);cmd.Parameters.AddWithValue("@k",sifKom);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Normalizes the legacy code and cuts it to 80 characters before the lookup; when one code has
    /// several mappings of the same kind, the one with the newest Datum wins, and a blank code or
    /// no match returns null.
    /// </summary>
    private static async Task<int?> FindLegacyItemMapAnyAsync(SqlConnection cn,SqlTransaction tx,string legacyCode,string kind)
    {
        if(string.IsNullOrWhiteSpace(legacyCode))return null;
        legacyCode=NormalizeLegacyCode(legacyCode);
        await using var cmd=new SqlCommand("SELECT TOP 1 NewCode FROM dbo.talriNix_LegacyArticleMap WHERE LegacyCode=@l AND TargetKind=@k ORDER BY Datum DESC",cn,tx);
        cmd.Parameters.AddWithValue("@l",Cut(legacyCode,80));cmd.Parameters.AddWithValue("@k",kind);
        var v=await cmd.ExecuteScalarAsync();return v==null||v is DBNull?null:Convert.ToInt32(v);
    }
}
