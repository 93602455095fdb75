/*
 * Turns a saved proforma (TipDok 102) into an invoice (TipDok 101) and records the link between
 * the two, all in one transaction. A second call for the same proforma returns the invoice that
 * was already made. Small static helpers work on an open connection: they check for item rows,
 * move working lines into RobaKartica, set the posted flag and bind the four-part document key
 * that every key-filtered query here uses. A separate query reads a customer's balance and the
 * reminder texts from settings. Each public method opens its own connection from _cs.
 */
using System.Data.Common;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using FinansWpf.Models;
namespace FinansWpf.Data;
public sealed partial class FinansRepository
{
    /// <summary>
    /// The result carries only the invoice's four key fields, never the copied header or items.
    /// </summary>
    public async Task<RobniDokument>PretvoriPredracunURacunAsync(RobniDokument izvor)
    {
        if(izvor.TipDok!=102)throw new InvalidOperationException("Pretvoriti u račun može se samo TIP 102 — predračun.");
        if(izvor.BrDok<=0)throw new InvalidOperationException("Predračun prvo mora biti snimljen.");
        // This is awaited before the transaction opens, so whatever it changes is not rolled back
        // if the conversion fails.
        await new AutomatikaRepository(_cs).EnsureSchemaAsync();
        using var cn=new SqlConnection(_cs);await cn.OpenAsync();using SqlTransaction tr=(SqlTransaction)await cn.BeginTransactionAsync();
        try{
            // UPDLOCK with HOLDLOCK keeps the lock on this range until commit. Two callers
            // converting the same proforma run one after the other, and the second finds the link
            // row inserted by the first.
            await using(var chk=new SqlCommand("SELECT TOP 1 CILJ_BRDOK FROM dbo.VezeDokumenata WITH (UPDLOCK,HOLDLOCK)\r\nWHERE IZVOR_TIPOBJ=@to AND IZVOR_SIFOBJ=@so AND IZVOR_TIPDOK=102 AND IZVOR_BRDOK=@bd\r\n  AND CILJ_TIPOBJ=@to AND CILJ_SIFOBJ=@so AND CILJ_TIPDOK=101 AND VRSTAVEZE='PREDRACUN_RACUN'",cn,tr)){
                chk.Parameters.AddWithValue("@to",izvor.TipObj);chk.Parameters.AddWithValue("@so",izvor.SifObj);chk.Parameters.AddWithValue("@bd",izvor.BrDok);
                // An existing link means the proforma was already converted. Committing only
                // releases the locks, and the stored invoice number is returned without creating
                // anything.
                var old=await chk.ExecuteScalarAsync();if(old is not null and not DBNull)
                {
                    await tr.CommitAsync();
                    return new RobniDokument{TipObj=izvor.TipObj,SifObj=izvor.SifObj,TipDok=101,BrDok=Convert.ToInt32(old)};
                }
            }
            // The next number is the highest invoice number for this object plus one. Numbers 1..7
            // give 8, and no invoices at all give ISNULL(NULL,0)+1 = 1. The held lock stops a
            // concurrent conversion from taking the same number before commit.
            await using var nc=new SqlCommand("SELECT ISNULL(MAX(BRDOK),0)+1 FROM RobaDokument WITH(UPDLOCK,HOLDLOCK)\r\nWHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=101",cn,tr);nc.Parameters.AddWithValue("@to",izvor.TipObj);nc.Parameters.AddWithValue("@so",izvor.SifObj);
            int noviBroj=Convert.ToInt32(await nc.ExecuteScalarAsync());
            // With TipObj M, SifObj 3 and BrDok 15, this gives "M3/102-15". It is stored in BRDOP
            // and in the description.
            string veza=$"{izvor.TipObj}{izvor.SifObj}/102-{izvor.BrDok}";
            // Copies the proforma header under the new number with today's dates. KNJIZENO,
            // PLACENO, FISKRACUN, LASTEDIT and SYNC start at 0 and BROJNIV at -1. An empty OPIS
            // becomes "Kreiran iz predračuna M3/102-15", and a non-empty one gets " | " and that
            // text appended.
            await using(var cmd=new SqlCommand("INSERT INTO RobaDokument\r\n(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,DATUM,TIPKOM,KOMITID,VOZILOID,BRDOP,BRFAK,FAKDAT,DOPDAT,BROJNIV,KNJIZENO,OPIS,PLACENO,ROKPL,NAPOMENA,PDV,FISKRACUN,SIFRABAT,LASTEDIT,SYNC)\r\nSELECT TIPOBJ,SIFOBJ,101,@novi,GETDATE(),TIPKOM,KOMITID,VOZILOID,@veza,BRFAK,GETDATE(),GETDATE(),-1,0,\r\n       CASE WHEN ISNULL(OPIS,'')='' THEN @opis ELSE OPIS+' | '+@opis END,0,ROKPL,NAPOMENA,PDV,0,SIFRABAT,0,0\r\nFROM RobaDokument WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=102 AND BRDOK=@bd",cn,tr)){
                cmd.Parameters.AddWithValue("@novi",noviBroj);cmd.Parameters.AddWithValue("@veza",veza);cmd.Parameters.AddWithValue("@opis","Kreiran iz predračuna "+veza);
                cmd.Parameters.AddWithValue("@to",izvor.TipObj);cmd.Parameters.AddWithValue("@so",izvor.SifObj);cmd.Parameters.AddWithValue("@bd",izvor.BrDok);
                // Zero rows means the proforma header is missing. The exception goes through the
                // catch, which rolls back.
                if(await cmd.ExecuteNonQueryAsync()!=1)throw new InvalidOperationException("Predračun nije pronađen u bazi.");
            }
            // Items come from the proforma working table with MULT forced to -1. A proforma with
            // no items throws, so no invoice header is left without lines.
            await using(var ins=new SqlCommand("INSERT INTO RobaKartica(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,KOLICINA,FC,NC,CIJENA,DUZCIJENA,MULT,RABAT)\r\nSELECT TIPOBJ,SIFOBJ,101,@novi,RBR,SIFROB,KOLICINA,FC,NC,CIJENA,DUZCIJENA,-1,RABAT\r\nFROM RobaKarticaPredracuna WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=102 AND BRDOK=@bd ORDER BY RBR",cn,tr)){
                ins.Parameters.AddWithValue("@novi",noviBroj);ins.Parameters.AddWithValue("@to",izvor.TipObj);ins.Parameters.AddWithValue("@so",izvor.SifObj);ins.Parameters.AddWithValue("@bd",izvor.BrDok);
                if(await ins.ExecuteNonQueryAsync()<=0)throw new InvalidOperationException("Predračun nema stavki za prijenos u račun.");
            }
            // This link row is what the duplicate check at the start finds on any later call.
            await using(var ln=new SqlCommand("INSERT INTO dbo.VezeDokumenata\r\n(IZVOR_TIPOBJ,IZVOR_SIFOBJ,IZVOR_TIPDOK,IZVOR_BRDOK,CILJ_TIPOBJ,CILJ_SIFOBJ,CILJ_TIPDOK,CILJ_BRDOK,VRSTAVEZE)\r\nVALUES(@to,@so,102,@bd,@to,@so,101,@novi,'PREDRACUN_RACUN')",cn,tr)){
                ln.Parameters.AddWithValue("@to",izvor.TipObj);ln.Parameters.AddWithValue("@so",izvor.SifObj);ln.Parameters.AddWithValue("@bd",izvor.BrDok);ln.Parameters.AddWithValue("@novi",noviBroj);await ln.ExecuteNonQueryAsync();
            }
            await tr.CommitAsync();
            return new RobniDokument{TipObj=izvor.TipObj,SifObj=izvor.SifObj,TipDok=101,BrDok=noviBroj};
        }catch{await tr.RollbackAsync();throw;}
    }
    /// <summary>
    /// The table name is concatenated into the SQL, and the command is bound to no transaction. It
    /// returns true when at least one row matches the full key.
    /// </summary>
    static async Task<bool>ImaStavkiAsync(SqlConnection cn,string tabela,RobniDokument d){await using var c=new SqlCommand("SELECT CASE WHEN EXISTS(SELECT 1 FROM "+tabela+" WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd) THEN 1 ELSE 0 END",cn);AddKey(c,d);return Convert.ToInt32(await c.ExecuteScalarAsync())!=0;}
    /// <summary>
    /// If working lines exist, they replace the document's RobaKartica lines. For example, 3
    /// working rows lead to deleting the old card rows, inserting those 3 with MULT unchanged, and
    /// then deleting the 3 working rows.
    /// </summary>
    static async Task PrenesiRadneStavkeUKarticuAsync(SqlConnection cn,SqlTransaction tr,RobniDokument d){
        // The locked count keeps the working rows from changing between the count and the copy
        // until the caller's transaction ends.
        await using var count=new SqlCommand("SELECT COUNT(*) FROM RobaKarticaPredracuna WITH (UPDLOCK,HOLDLOCK)\r\nWHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",cn,tr);AddKey(count,d);int radnih=Convert.ToInt32(await count.ExecuteScalarAsync());
        if(radnih>0){
            // Deleting first keeps the copy from duplicating lines that are already on the card.
            // The working rows are removed only after the insert.
            await using(var del=new SqlCommand("DELETE FROM RobaKartica\r\nWHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",cn,tr)){AddKey(del,d);await del.ExecuteNonQueryAsync();}
            await using(var ins=new SqlCommand("INSERT INTO RobaKartica\r\n(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,KOLICINA,FC,NC,CIJENA,DUZCIJENA,MULT,RABAT)\r\nSELECT TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,KOLICINA,FC,NC,CIJENA,DUZCIJENA,MULT,RABAT\r\nFROM RobaKarticaPredracuna\r\nWHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd\r\nORDER BY RBR",cn,tr)){AddKey(ins,d);await ins.ExecuteNonQueryAsync();}
            await using(var del=new SqlCommand("DELETE FROM RobaKarticaPredracuna\r\nWHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",cn,tr)){AddKey(del,d);await del.ExecuteNonQueryAsync();}
            return;
        }
        // Kompatibilnost sa instalacijama koje imaju samo jednu radnu
        // predračunsku karticu kreiranu prije uvođenja trajne sheme.
        await using(var legacy=new SqlCommand("SELECT COUNT(*) FROM RobaKartica WITH (UPDLOCK,HOLDLOCK)\r\nWHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",cn,tr)){AddKey(legacy,d);
            // On this path nothing is moved. It only checks that the card already has rows, and it
            // throws when neither table has any.
            if(Convert.ToInt32(await legacy.ExecuteScalarAsync())==0)throw new InvalidOperationException("Dokument nema sačuvanih radnih stavki za knjiženje.");
        }
    }
    /// <summary>
    /// The flag is stored as 1 for true and 0 for false, on the row matching the full key.
    /// </summary>
    static async Task PostaviKnjizeno(SqlConnection cn,SqlTransaction tr,RobniDokument d,bool value){await using(var c=new SqlCommand("UPDATE RobaDokument SET KNJIZENO=@k WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",cn,tr)){AddKey(c,d);c.Parameters.AddWithValue("@k",value?1:0);await c.ExecuteNonQueryAsync();}}
    static void AddKeyObj(SqlCommand c,RobniDokument d){c.Parameters.AddWithValue("@to",d.TipObj);c.Parameters.AddWithValue("@so",d.SifObj);}
    static bool KoristiPredracunskuKarticu(int tipDok)=>Services.RobniDocumentRules.IsDraftOnly(tipDok);
    static void AddKey(SqlCommand c,RobniDokument d){c.Parameters.AddWithValue("@to",d.TipObj);c.Parameters.AddWithValue("@so",d.SifObj);c.Parameters.AddWithValue("@td",d.TipDok);c.Parameters.AddWithValue("@bd",d.BrDok);}
    
    public async Task<(double Saldo,string Prije,string Poslije)>DajDugZaNapomenuAsync(string tip,int sifra){
        using var cn=new SqlConnection(_cs);await cn.OpenAsync();
        await using var cmd=new SqlCommand("dbo.DajBilansKomitenta",cn){CommandType=System.Data.CommandType.StoredProcedure};
        cmd.Parameters.Add("@tipKom",System.Data.SqlDbType.Char,1).Value=tip;cmd.Parameters.Add("@komit",System.Data.SqlDbType.Int).Value=sifra;
        var dug=cmd.Parameters.Add("@dug",System.Data.SqlDbType.Float);dug.Direction=System.Data.ParameterDirection.Output;
        var pot=cmd.Parameters.Add("@pot",System.Data.SqlDbType.Float);pot.Direction=System.Data.ParameterDirection.Output;
        await cmd.ExecuteNonQueryAsync();
        double saldo=(dug.Value is DBNull?0:Convert.ToDouble(dug.Value))-(pot.Value is DBNull?0:Convert.ToDouble(pot.Value));
        string prije="Ovom prilikom Vas želimo napomenuti da je za Vas ustanovljen dug u iznosu od",poslije="Molimo Vas da izmirite svoje obaveze u skladu s pravilima našeg poslovanja.";
        // This runs on the same connection after the procedure call has finished, so its outputs
        // are already read.
        await using var settings=new SqlCommand("SELECT TOP (1) * FROM dbo.Podesenja",cn);
        await using var rd=await settings.ExecuteReaderAsync();
        // Columns are matched by name ignoring case, and only NAPFINSTANJE1 and NAPFINSTANJE2 are
        // used. Blank values and "Ne definisano" keep the built-in text, as does an empty settings
        // table.
        if(await rd.ReadAsync())for(int i=0;i<rd.FieldCount;i++){var v=Convert.ToString(rd.GetValue(i))?.Trim();if(string.IsNullOrWhiteSpace(v)||v.Equals("Ne definisano",StringComparison.OrdinalIgnoreCase))continue;if(rd.GetName(i).Equals("NAPFINSTANJE1",StringComparison.OrdinalIgnoreCase))prije=v;if(rd.GetName(i).Equals("NAPFINSTANJE2",StringComparison.OrdinalIgnoreCase))poslije=v;}
        return(saldo,prije,poslije);
    }
    
}
