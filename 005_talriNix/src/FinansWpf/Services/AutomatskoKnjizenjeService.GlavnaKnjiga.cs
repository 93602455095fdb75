/*
 * Turns goods documents (surplus or write-off, price levelling, production receipts, internal
 * invoices, customer returns) into balanced general-ledger orders inside the caller's connection
 * and transaction. Each Upisi* builder picks the stock account from the document's own party row
 * via AnalitickiKonto, falling back to a numbered setting read by AutoKonto. It collects GkRed
 * rows through Add and hands them to UpisiNalogAsync, which checks balance, takes the next order
 * number, writes the header and lines, and stamps the document. The status helpers record the
 * outcome, and Negiraj and JeStorno support reversal documents.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using FinansWpf.Data; using FinansWpf.Models;

namespace FinansWpf.Services;
public sealed partial class AutomatskoKnjizenjeService
{
    /// <summary>
    /// With otpis false the stock account is debited with bruto and the credits split it into ruc,
    /// tax (M only) and nc; otpis mirrors every side. Example for M with Iznos 117, Porez 17, Ni
    /// 80: bruto 117 and ruc 20, so the 117 debit meets credits of 20+17+80.
    /// </summary>
    static async Task<int> UpisiGkVisakOtpisAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d, PrenosSum s, bool otpis)
    {
        var skl = await AnalitickiKonto(cn,tr,d.TipObj,d.SifObj,"KONTO");
        // A zero or missing party account falls back to a configured default, chosen by whether
        // TipObj is "M".
        if(IsZero(skl)) skl = await AutoKonto(cn,tr,d.TipObj=="M"?1:16);
        // For non-M objects tax is taken out of bruto and not out of ruc, so ruc is simply bruto
        // minus nc in both cases.
        var bruto=d.TipObj=="M"?R2(s.Iznos):R2(s.Iznos-s.Porez); var nc=R2(s.Ni); var ruc=R2(bruto-(d.TipObj=="M"?s.Porez:0)-nc);
        var rows=new List<GkRed>();
        if(!otpis)
        {
            Add(rows,skl,d.TipObj,d.SifObj,bruto,0,"Višak robe - zaliha");
            if(Abs(ruc)) Add(rows,await AutoKonto(cn,tr,5),d.TipObj,d.SifObj,0,ruc,"RUC na višku");
            if(d.TipObj=="M" && Abs(s.Porez)) Add(rows,await AutoKonto(cn,tr,6),d.TipObj,d.SifObj,0,s.Porez,"Ukalkulisani PDV na višku");
            Add(rows,await AutoKonto(cn,tr,45),d.TipObj,d.SifObj,0,nc,"Prihod od viška robe");
        }
        else
        {
            Add(rows,skl,d.TipObj,d.SifObj,0,bruto,"Otpis robe - zaliha");
            if(Abs(ruc)) Add(rows,await AutoKonto(cn,tr,5),d.TipObj,d.SifObj,ruc,0,"RUC na otpisu");
            if(d.TipObj=="M" && Abs(s.Porez)) Add(rows,await AutoKonto(cn,tr,6),d.TipObj,d.SifObj,s.Porez,0,"Ukalkulisani PDV na otpisu");
            Add(rows,await AutoKonto(cn,tr,46),d.TipObj,d.SifObj,nc,0,"Trošak otpisa / manjka robe");
        }
        return await UpisiNalogAsync(cn,tr,d,rows,otpis?"Otpis / manjak robe":"Višak robe");
    }
    /// <summary>
    /// Both branches balance on their own. V debits stock and credits the margin with Iznos−Porez.
    /// M debits the full Iznos against margin plus tax; for example Iznos 11.70 and Porez 1.70 give
    /// 11.70 against 10.00+1.70.
    /// </summary>
    static async Task<int> UpisiGkNivelacijaAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d, NivelacijaSum s)
    {
        var skl=await AnalitickiKonto(cn,tr,d.TipObj,d.SifObj,"KONTO"); if(IsZero(skl)) skl=await AutoKonto(cn,tr,d.TipObj=="M"?1:16);
        var ruc=R2(s.Iznos-s.Porez);
        var rows=new List<GkRed>();
        if(d.TipObj=="V")
        {
            Add(rows,skl,d.TipObj,d.SifObj,ruc,0,"Nivelacija VP");
            Add(rows,await AutoKonto(cn,tr,5),d.TipObj,d.SifObj,0,ruc,"RUC nivelacije");
        }
        else
        {
            Add(rows,skl,d.TipObj,d.SifObj,s.Iznos,0,"Nivelacija MP");
            Add(rows,await AutoKonto(cn,tr,5),d.TipObj,d.SifObj,0,ruc,"RUC nivelacije");
            if(Abs(s.Porez)) Add(rows,await AutoKonto(cn,tr,6),d.TipObj,d.SifObj,0,s.Porez,"PDV nivelacije");
        }
        // TipDok 30 chooses the order title; every other type gets the rabat title.
        return await UpisiNalogAsync(cn,tr,d,rows, d.TipDok==30?"Nivelacija cijena":"Rabat / promjena cijene");
    }
    /// <summary>
    /// The first three rows leave credits short of the stock debit by Ni. The five value rows then
    /// carry a net credit of one R2(Ni), which closes that gap.
    /// </summary>
    static async Task<int> UpisiGkProizvodnjaAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d, UlazSum s, bool povrat)
    {
        var skl=await AnalitickiKonto(cn,tr,d.TipObj,d.SifObj,"KONTO"); if(IsZero(skl)) skl=await AutoKonto(cn,tr,d.TipObj=="M"?1:16);
        var porez=d.TipObj=="M"?R2(s.Porez):0; var bruto=d.TipObj=="M"?R2(s.Iznos):R2(s.Iznos-s.Porez); var ruc=R2(bruto-porez-s.Ni);
        var rows=new List<GkRed>();
        Add(rows,skl,d.TipObj,d.SifObj,bruto,0,"Ulaz iz proizvodnje");
        if(Abs(ruc)) Add(rows,await AutoKonto(cn,tr,5),d.TipObj,d.SifObj,0,ruc,"RUC iz proizvodnje");
        if(Abs(porez)) Add(rows,await AutoKonto(cn,tr,6),d.TipObj,d.SifObj,0,porez,"Ukalkulisani PDV iz proizvodnje");
        var vrijednost = R2(s.Ni);
        Add(rows,await AutoKonto(cn,tr,36),d.TipKom,d.KomitId,vrijednost,0,"Smanjenje zalihe proizvodnje u toku");
        Add(rows,await AutoKonto(cn,tr,37),d.TipKom,d.KomitId,0,vrijednost,"Povećanje vrijednosti zalihe GP");
        Add(rows,await AutoKonto(cn,tr,25),d.TipKom,d.KomitId,0,vrijednost,"Proizvodnja u toku");
        Add(rows,await AutoKonto(cn,tr,26),d.TipKom,d.KomitId,vrijednost,0,"Gotovi proizvodi");
        Add(rows,await AutoKonto(cn,tr,26),d.TipKom,d.KomitId,0,vrijednost,"Prenos gotovih proizvoda");
        // A return swaps Duguje and Potrazuje on every row, following the GkRed argument order
        // used in Add, and tags each description.
        if(povrat) rows=rows.Select(x=>new GkRed(x.Konto,x.TipAn,x.Analitika,x.Potrazuje,x.Duguje,x.OpisAnalitike+" - povrat")).ToList();
        return await UpisiNalogAsync(cn,tr,d,rows,povrat?"Povrat robe u proizvodnju":"Ulaz iz vlastite proizvodnje");
    }
    /// <summary>
    /// Stock is credited with Gross, and the debits split it into margin, tax and the cost amount,
    /// so margin+tax+ni equals Gross. The cost account comes from the counterparty's own row before
    /// the configured fallback.
    /// </summary>
    static async Task<int> UpisiGkInterniAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d, IzlazSum s)
    {
        var obj=await AnalitickiKonto(cn,tr,d.TipObj,d.SifObj,"KONTO"); if(IsZero(obj)) obj=await AutoKonto(cn,tr,d.TipObj=="M"?1:16);
        var trosak=await AnalitickiKonto(cn,tr,d.TipKom,d.KomitId,"KONTO"); if(IsZero(trosak)) trosak=await AutoKonto(cn,tr,18);
        var ni=s.GoodsNc; var ruc=R2(s.Gross-s.Tax-ni);
        var rows=new List<GkRed>();
        Add(rows,obj,d.TipObj,d.SifObj,0,s.Gross,"Roba - interni račun");
        if(Abs(ruc)) Add(rows,await AutoKonto(cn,tr,5),d.TipObj,d.SifObj,ruc,0,"RUC interni račun");
        if(Abs(s.Tax)) Add(rows,await AutoKonto(cn,tr,6),d.TipObj,d.SifObj,s.Tax,0,"Ukalkulisani PDV");
        Add(rows,trosak,d.TipKom,d.KomitId,ni,0,"Trošak interne potrošnje");
        // Only type 111 with tax adds a second, self-balancing pair that posts the tax to both a
        // liability and a cost account.
        if(d.TipDok==111 && Abs(s.Tax))
        {
            Add(rows,await AutoKonto(cn,tr,d.TipObj=="M"?11:12),d.TipObj,d.SifObj,0,s.Tax,"Obaveza za PDV");
            Add(rows,await AutoKonto(cn,tr,19),"E",1,s.Tax,0,"PDV neposlovne potrošnje");
        }
        return await UpisiNalogAsync(cn,tr,d,rows,d.TipDok==110?"Interni račun poslovne svrhe":"Interna faktura neposlovne svrhe");
    }
    /// <summary>
    /// V documents are handed to UpisiGkIzlazVpAsync unchanged. For others, a Gross of 117, Tax 17
    /// and GoodsNc 80 give a customer debit of 117 against 100+17. The stock credit of 100 is then
    /// met by debits of margin 20 and cost 80.
    /// </summary>
    static async Task<int> UpisiGkPovratKupcaAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d, IzlazSum s)
    {
        if(d.TipObj=="V") return await UpisiGkIzlazVpAsync(cn,tr,d,s);
        // The customer's own account is preferred; otherwise Lokacija 3 selects a different
        // configured default.
        var kup=s.KontoKup; if(IsZero(kup)) kup=await AutoKonto(cn,tr,s.Lokacija==3?43:15);
        var obj=await AnalitickiKonto(cn,tr,d.TipObj,d.SifObj,"KONTO"); if(IsZero(obj)) obj=await AutoKonto(cn,tr,1);
        var net=R2(s.Gross-s.Tax); var nc=s.GoodsNc; var ruc=R2(net-nc);
        var rows = new List<GkRed>();
        Add(rows,kup,d.TipKom,d.KomitId,s.Gross,0,s.NazivKom);
        if(Abs(net)) Add(rows,await AutoKonto(cn,tr,9),d.TipObj,d.SifObj,0,net,"Prihod MP - povrat");
        if(Abs(s.Tax)) Add(rows,await AutoKonto(cn,tr,11),d.TipObj,d.SifObj,0,s.Tax,"PDV MP - povrat");
        Add(rows,obj,d.TipObj,d.SifObj,0,R2(net),"Roba MP - povrat");
        if(Abs(ruc)) Add(rows,await AutoKonto(cn,tr,5),d.TipObj,d.SifObj,ruc,0,"RUC - povrat");
        if(Abs(nc)) Add(rows,await AutoKonto(cn,tr,32),d.TipObj,d.SifObj,nc,0,"Trošak robe - povrat");
        return await UpisiNalogAsync(cn,tr,d,rows,"Povrat robe od kupca");
    }
    /// <summary>
    /// Uses the same posting as a goods receipt, with the sums as passed in.
    /// </summary>
    static async Task<int> UpisiGkPovratDobavljacuAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d, UlazSum s)
    {
        return await UpisiGkUlazAsync(cn,tr,d,s);
    }
    /// <summary>
    /// A null description counts as empty, so the document is not treated as a reversal. The prefix
    /// match ignores case.
    /// </summary>
    static bool JeStorno(RobniDokument d) => (d.Opis??"").StartsWith("STORNO DOKUMENTA ", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Flips the sums in place, including the tax rate, so a second call restores the originals.
    /// Add later moves any negative amount to the opposite side.
    /// </summary>
    static void Negiraj(UlazSum s){ s.Fi=-s.Fi;s.Ni=-s.Ni;s.Porez=-s.Porez;s.Pretporez=-s.Pretporez;s.Iznos=-s.Iznos;s.Ruc=-s.Ruc;s.Zt=-s.Zt;s.PdvProc=-s.PdvProc;}
    static void Negiraj(IzlazSum s){ s.Gross=-s.Gross;s.Tax=-s.Tax;s.GoodsGross=-s.GoodsGross;s.GoodsTax=-s.GoodsTax;s.GoodsNc=-s.GoodsNc;s.ServiceGross=-s.ServiceGross;s.ServiceTax=-s.ServiceTax;s.Duzi=-s.Duzi;}
    static async Task<int> UpisiNalogAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d, List<GkRed> rows, string naziv)
    {
        // Rows with neither side passing Abs are dropped first. An order left with no rows is
        // refused.
        rows=rows.Where(x=>Abs(x.Duguje)||Abs(x.Potrazuje)).ToList();
        if(rows.Count==0) throw new InvalidOperationException("Nema GK stavki za knjiženje.");
        // Each side is summed from cent-rounded values, and any non-zero difference aborts before
        // anything is written.
        var d0=rows.Sum(x=>R2(x.Duguje)); var p0=rows.Sum(x=>R2(x.Potrazuje));
        var rez=Math.Abs(d0-p0);
        if(rez!=0) throw new InvalidOperationException($"GK nalog nije u ravnoteži: duguje {d0:N2}, potražuje {p0:N2}, razlika {rez:N2} KM.");
        // UPDLOCK with HOLDLOCK keeps the read locked until the transaction ends, so two
        // concurrent postings cannot take the same number. An empty table yields 1.
        using var qb=new SqlCommand("SELECT ISNULL(MAX(BRNAL),0)+1 FROM dbo.OpisNaloga WITH (UPDLOCK,HOLDLOCK)",cn,tr);
        int br=Convert.ToInt32(await qb.ExecuteScalarAsync());
        // The reference is object type, object code, document type and number; for example "M", 3,
        // 30, 12 gives "M3/30-12".
        var doc=$"{d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}";
        using(var h=new SqlCommand(@"INSERT dbo.OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL,ODDOK,DODOK,ODDAT,DODAT,NAPOMENA) VALUES(@b,@dt,@op,'ROB',@doc,@doc,@dt,@dt,@nap)",cn,tr))
        {
            h.Parameters.AddWithValue("@b",br); h.Parameters.AddWithValue("@dt",d.Datum); h.Parameters.AddWithValue("@op",naziv); h.Parameters.AddWithValue("@doc",doc); h.Parameters.AddWithValue("@nap","Automatski iz "+doc); await h.ExecuteNonQueryAsync();
        }
        // Line numbers start at 1 and follow the filtered row order.
        int rbr=0;
        foreach(var r in rows)
        {
            rbr++;
            using var h=new SqlCommand(@"INSERT dbo.GlavnaKnjiga(brnal,rbr,datnal,DATDOK,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis,valuta,kurs)
VALUES(@bn,@r,@dt,@dd,@k,@ta,@a,@dug,@pot,@doc,@op,@val,'')",cn,tr);
            // The document date is FakDat unless it is unset (default), in which case Datum is
            // used. A blank analytic type is stored as "-".
            h.Parameters.AddWithValue("@bn",br);h.Parameters.AddWithValue("@r",rbr);h.Parameters.AddWithValue("@dt",d.Datum);h.Parameters.AddWithValue("@dd",d.FakDat==default?d.Datum:d.FakDat);h.Parameters.AddWithValue("@k",r.Konto);h.Parameters.AddWithValue("@ta",string.IsNullOrWhiteSpace(r.TipAn)?"-":r.TipAn);h.Parameters.AddWithValue("@a",r.Analitika);
            // Descriptions are cut to 40 characters. The due date adds RokPl days to the same
            // document date, and a negative RokPl counts as 0.
            h.Parameters.AddWithValue("@dug",R2(r.Duguje));h.Parameters.AddWithValue("@pot",R2(r.Potrazuje));h.Parameters.AddWithValue("@doc",doc);h.Parameters.AddWithValue("@op",(r.OpisAnalitike??"").Length<=40?r.OpisAnalitike??"":(r.OpisAnalitike??"").Substring(0,40));h.Parameters.AddWithValue("@val",(d.FakDat==default?d.Datum:d.FakDat).AddDays(Math.Max(0,d.RokPl)));await h.ExecuteNonQueryAsync();
        }
        // Links the goods document to the order number just written.
        using(var h=new SqlCommand("UPDATE dbo.RobaDokument SET BRNALDOK=@n WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b",cn,tr))
        {
            h.Parameters.AddWithValue("@n",br);PDoc(h,d);await h.ExecuteNonQueryAsync();
        }
        return br;
    }
    /// <summary>
    /// Throws when no account is configured, naming the row's description. Both amounts are
    /// rounded, and a negative side is moved to the other side. For example, dug −3 and pot −2
    /// become dug 0 and pot 1, which keeps the net of −1.
    /// </summary>
    static void Add(List<GkRed> l,string konto,string tip,int anal,decimal dug,decimal pot,string opis)
    {
        if(IsZero(konto)) throw new InvalidOperationException("Nije podešeno konto za: "+opis+".");
        dug=R2(dug);pot=R2(pot);
        if(dug<0){pot+=-dug;dug=0;}
        if(pot<0){dug+=-pot;pot=0;}
        l.Add(new GkRed(konto.Trim(),string.IsNullOrWhiteSpace(tip)?"-":tip.Trim(),anal,R2(dug),R2(pot),opis));
    }
    /// <summary>
    /// A missing settings row or a zero account throws. A found account must also exist in the
    /// chart of accounts.
    /// </summary>
    static async Task<string> AutoKonto(SqlConnection cn,SqlTransaction tr,int id)
    {
        using var c=new SqlCommand("SELECT RTRIM(konto) FROM dbo.PodesenjaAutomatskogKnjizenja WHERE sifra=@i",cn,tr);
        c.Parameters.AddWithValue("@i",id);
        string k=(await c.ExecuteScalarAsync())?.ToString()?.Trim()??"";
        if(IsZero(k)) throw new InvalidOperationException($"Nije podešeno konto automatike ID {id}.");
        await ProvjeriKonto(cn,tr,k);
        return k;
    }
    static async Task<string> AnalitickiKonto(SqlConnection cn,SqlTransaction tr,string tip,int sif,string polje)
    {
        // Any polje value other than "PROTUKONTO" maps to KONTO, so only these two fixed column
        // names are ever concatenated into the SQL.
        string dbPolje = polje=="PROTUKONTO" ? "PROTUKONTO" : "KONTO";
        using var c=new SqlCommand("SELECT RTRIM(ISNULL("+dbPolje+",'0')) FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@s",cn,tr);
        c.Parameters.AddWithValue("@t",tip);c.Parameters.AddWithValue("@s",sif);
        // Both a missing party row and a NULL column come back as "0". A "0" result skips
        // validation and lets the caller fall back.
        string k=(await c.ExecuteScalarAsync())?.ToString()?.Trim()??"0";
        if(!IsZero(k)) await ProvjeriKonto(cn,tr,k);
        return k;
    }
    static async Task ProvjeriKonto(SqlConnection cn,SqlTransaction tr,string k)
    {
        // Matching ignores trailing spaces in stored accounts. A count of zero aborts the posting.
        using var c=new SqlCommand("SELECT COUNT(*) FROM dbo.Konta WHERE RTRIM(konto)=@k",cn,tr);
        c.Parameters.AddWithValue("@k",k);
        if(Convert.ToInt32(await c.ExecuteScalarAsync())==0) throw new InvalidOperationException("Konto "+k+" ne postoji u kontnom planu.");
    }
    /// <summary>
    /// The flags come from whether the numbers are present, and a blank kk or null err is stored as
    /// NULL. Only an existing status row is updated.
    /// </summary>
    static async Task SnimiStatusAsync(SqlConnection cn,SqlTransaction tr,RobniDokument d,int? dio,string? kk,int? brNal,string? err)
    {
        using var c=new SqlCommand(@"UPDATE dbo.DokumentFinansijskiStatus SET KUFKIF_KNJIZENO=@q,KUFKIF_TIP=@qt,KUFKIF_ID=@qi,GK_KNJIZENO=@g,BRNAL=@n,LASTERROR=@e,UPDATED=SYSDATETIME()
WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b",cn,tr);
        c.Parameters.AddWithValue("@q",dio.HasValue);c.Parameters.AddWithValue("@qt",string.IsNullOrWhiteSpace(kk)?(object)DBNull.Value:kk??"");
        c.Parameters.AddWithValue("@qi",dio.HasValue?dio.Value:DBNull.Value);
        c.Parameters.AddWithValue("@g",brNal.HasValue);c.Parameters.AddWithValue("@n",brNal.HasValue?brNal.Value:DBNull.Value);
        c.Parameters.AddWithValue("@e",err??(object)DBNull.Value);PDoc(c,d);await c.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Uses a new connection with no transaction, so the error is recorded even when the posting
    /// transaction is rolled back. The schema is ensured first.
    /// </summary>
    async Task UpisiGreskuAsync(RobniDokument d,string e)
    {
        await new FinansWpf.Data.AutomatikaRepository(_cs).EnsureSchemaAsync();
        using var cn=new SqlConnection(_cs);await cn.OpenAsync();
        // Creates the status row if it is missing, then sets the error, so this works for
        // documents that never had a status row.
        using var c=new SqlCommand(@"IF NOT EXISTS(SELECT 1 FROM dbo.DokumentFinansijskiStatus WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b) INSERT dbo.DokumentFinansijskiStatus(TIPOBJ,SIFOBJ,TIPDOK,BRDOK) VALUES(@o,@s,@t,@b); UPDATE dbo.DokumentFinansijskiStatus SET LASTERROR=@e,UPDATED=SYSDATETIME() WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b",cn);
        PDoc(c,d);c.Parameters.AddWithValue("@e",e.Length>1000?e[..1000]:e);await c.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Adds only parameters the command does not already hold, so a value set earlier under the
    /// same name is kept.
    /// </summary>
    static void PDoc(SqlCommand c,RobniDokument d)
    {
        if(!c.Parameters.Contains("@o"))c.Parameters.AddWithValue("@o",d.TipObj);
        if(!c.Parameters.Contains("@s"))c.Parameters.AddWithValue("@s",d.SifObj);
        if(!c.Parameters.Contains("@t"))c.Parameters.AddWithValue("@t",d.TipDok);
        if(!c.Parameters.Contains("@b"))c.Parameters.AddWithValue("@b",d.BrDok);
    }
    /// <summary>
    /// A database NULL reads as 0.
    /// </summary>
    static decimal D(SqlDataReader r,int i)=>r.IsDBNull(i)?0m:Convert.ToDecimal(r.GetValue(i));
    /// <summary>
    /// Midpoint values round away from zero, so 2.345 gives 2.35 and −2.345 gives −2.35, where
    /// banker's rounding would give 2.34.
    /// </summary>
    static decimal R2(decimal x)=>Math.Round(x,2,MidpointRounding.AwayFromZero);
}
