/*
 * Builds general-ledger (GK) journal entries from goods documents inside a connection and
 * transaction that the caller supplies. Each posting builder works out amounts from the document's
 * sums and resolves accounts. It takes an account from the party's row in Komitenti, or falls back
 * to a numbered setting in PodesenjaAutomatskogKnjizenja. Rows are collected through Add, which
 * rounds them and keeps every amount non-negative. UpisiNalogAsync then rejects empty or
 * unbalanced sets, assigns the next journal number, writes the header and the rows, and stamps
 * that number on the document. Other helpers record posting status and errors in
 * DokumentFinansijskiStatus and share the rounding and zero tests.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using FinansWpf.Data;
using FinansWpf.Models;

namespace FinansWpf.Services;

public sealed partial class AutomatskoKnjizenjeService
{
    /// <summary>
    /// Posts a production receipt, or a return when povrat is set. A return into a GP warehouse
    /// (TipKom "G") has its own entry, built from DajPrenosSumAsync sums instead of s. It is also
    /// linked to the warehouse-side documents.
    /// </summary>
    private static async Task<int> UpisiGkProizvodnjaAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d, UlazSum s, bool povrat)
    {
        // Povrat GP iz robnog objekta u GP skladište.
        if (povrat && d.TipKom == "G")
        {
            // The object's own analytic account is used when set; otherwise settings 1 (TipObj
            // "M") or 16 supply it.
            string src = await AnalitickiKonto(cn, tr, d.TipObj, d.SifObj, "KONTO");
            if (IsZero(src)) src = await AutoKonto(cn, tr, d.TipObj == "M" ? 1 : 16);
            string dst = await AnalitickiKonto(cn, tr, "G", d.KomitId, "KONTO");
            if (IsZero(dst)) throw new InvalidOperationException("Odredišno GP skladište nema konto.");
            var sum = await DajPrenosSumAsync(cn, tr, d);
            // VAT is only split out for "M" objects. For the others, the sale value is Iznos minus
            // Porez and no VAT row is produced.
            decimal vat = d.TipObj == "M" ? R2(sum.Porez) : 0;
            decimal pvPovrat = d.TipObj == "M" ? R2(sum.Iznos) : R2(sum.Iznos - sum.Porez);
            decimal cost = R2(sum.Ni);
            decimal rucPovrat = RobniDocumentRules.GpReturnMargin(R2(sum.Ni), pvPovrat, vat);
            var rr = new List<GkRed>();
            Add(rr, dst, "G", d.KomitId, cost, 0, "Povrat GP iz robnog objekta");
            Add(rr, src, d.TipObj, d.SifObj, 0, pvPovrat, "Izlaz GP - povrat");
            // The margin and VAT rows are added only when their absolute value exceeds 0.004.
            // UpisiNalogAsync still rejects the whole entry if debits and credits differ.
            if (Abs(rucPovrat)) Add(rr, await AutoKonto(cn, tr, 5), d.TipObj, d.SifObj, rucPovrat, 0, "Povrat ukalkulisanog RUC");
            if (Abs(vat)) Add(rr, await AutoKonto(cn, tr, 6), d.TipObj, d.SifObj, vat, 0, "Povrat ukalkulisanog PDV");
            int br = await UpisiNalogAsync(cn, tr, d, rr, "Povrat GP u skladište");
            // Both warehouse-side records are matched by the same "TipObj SifObj/TipDok-BrDok" key
            // that KufKifVlasnik builds. That key is matched against BRDOP and POZNABR, so they
            // point at the same journal number.
            const string exact = "UPDATE RobaDokument SET BRNALDOK=@g WHERE TIPOBJ='G' AND SIFOBJ=@o AND TIPDOK=2 AND BRDOP=@v; UPDATE KPDokument SET BRNALDOK=@g WHERE TIPMAG='G' AND MAGID=@o AND POZNABR=@v";
            await using var link=new SqlCommand(exact,cn,tr);link.Parameters.AddWithValue("@g",br);link.Parameters.AddWithValue("@o",d.KomitId);link.Parameters.AddWithValue("@v",$"{d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}");
            await link.ExecuteNonQueryAsync();
            return br;
        }
        string obj = await AnalitickiKonto(cn, tr, d.TipObj, d.SifObj, "KONTO");
        if (IsZero(obj)) obj = await AutoKonto(cn, tr, d.TipObj == "M" ? 1 : 16);
        decimal porez = d.TipObj == "M" ? R2(s.Porez) : 0;
        // For TipObj "M" with Iznos 117, Porez 17 and Ni 80: pv 117, porez 17, ruc = 117 − 17 − 80
        // = 20. The debit of 117 equals the credits 20 + 17 + 80.
        decimal pv = d.TipObj == "M" ? R2(s.Iznos) : R2(s.Iznos - s.Porez); decimal ruc = R2(pv - porez - s.Ni);
        decimal proizvodnaVrijednost = R2(s.Ni);
        var rows = new List<GkRed>();
        // The five transfer rows below net to a credit of exactly proizvodnaVrijednost (debits 2N,
        // credits 3N). This makes the entry total pv + 2N on both sides.
        Add(rows, obj, d.TipObj, d.SifObj, pv, 0, "Ulaz iz proizvodnje");
        if (Abs(ruc)) Add(rows, await AutoKonto(cn, tr, 5), d.TipObj, d.SifObj, 0, ruc, "RUC iz proizvodnje");
        if (Abs(porez)) Add(rows, await AutoKonto(cn, tr, 6), d.TipObj, d.SifObj, 0, porez, "Ukalkulisani PDV iz proizvodnje");
        // Prenos završenog posla: proizvodna vrijednost se sa zalihe proizvodnje
        // u toku prebacuje na zalihu gotovih proizvoda/GP skladišta.
        Add(rows, await AutoKonto(cn, tr, 36), d.TipKom, d.KomitId, proizvodnaVrijednost, 0, "Smanjenje zalihe proizvodnje u toku");
        Add(rows, await AutoKonto(cn, tr, 37), d.TipKom, d.KomitId, 0, proizvodnaVrijednost, "Povećanje vrijednosti zalihe GP");
        Add(rows, await AutoKonto(cn, tr, 25), d.TipKom, d.KomitId, 0, proizvodnaVrijednost, "Proizvodnja u toku");
        Add(rows, await AutoKonto(cn, tr, 26), d.TipKom, d.KomitId, proizvodnaVrijednost, 0, "Gotovi proizvodi");
        // For a plain return, every row swaps its debit and credit and gets " - povrat" appended.
        // Because Add already made each side non-negative, the swapped entry stays balanced.
        Add(rows, await AutoKonto(cn, tr, 26), d.TipKom, d.KomitId, 0, proizvodnaVrijednost, "Prenos gotovih proizvoda"); if (povrat) rows = rows.Select(x => new GkRed(x.Konto, x.TipAn, x.Analitika, x.Potrazuje, x.Duguje, x.OpisAnalitike + " - povrat")).ToList();
        return await UpisiNalogAsync(cn, tr, d, rows, povrat ? "Povrat robe u proizvodnju" : "Ulaz iz vlastite proizvodnje");
    }

    /// <summary>
    /// Posts internal consumption: the goods leave the object at Gross and are charged to the
    /// party's account at purchase value. The party's account falls back to setting 18.
    /// </summary>
    private static async Task<int> UpisiGkInterniAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d, IzlazSum s)
    {
        string obj = await AnalitickiKonto(cn, tr, d.TipObj, d.SifObj, "KONTO");
        if (IsZero(obj)) obj = await AutoKonto(cn, tr, d.TipObj == "M" ? 1 : 16);
        string trosak = await AnalitickiKonto(cn, tr, d.TipKom, d.KomitId, "KONTO");
        if (IsZero(trosak)) trosak = await AutoKonto(cn, tr, 18);
        // Gross splits as ruc + Tax + ni. For Gross 100, Tax 15 and GoodsNc 60, ruc is 25, and the
        // credit of 100 matches debits of 25 + 15 + 60.
        decimal ni = s.GoodsNc; decimal ruc = R2(s.Gross - s.Tax - ni);
        var rows = new List<GkRed>();
        Add(rows, obj, d.TipObj, d.SifObj, 0, s.Gross, "Roba - interni račun");
        if (Abs(ruc)) Add(rows, await AutoKonto(cn, tr, 5), d.TipObj, d.SifObj, ruc, 0, "RUC interni račun");
        if (Abs(s.Tax)) Add(rows, await AutoKonto(cn, tr, 6), d.TipObj, d.SifObj, s.Tax, 0, "Ukalkulisani PDV");
        Add(rows, trosak, d.TipKom, d.KomitId, ni, 0, "Trošak interne potrošnje");
        // Only document type 111 also books output VAT: a credit to setting 11 ("M") or 12, and a
        // debit to setting 19 on analytic "E" 1.
        if (d.TipDok == 111 && Abs(s.Tax))
        {
            Add(rows, await AutoKonto(cn, tr, d.TipObj == "M" ? 11 : 12), d.TipObj, d.SifObj, 0, s.Tax, "Obaveza za PDV");
            Add(rows, await AutoKonto(cn, tr, 19), "E", 1, s.Tax, 0, "PDV neposlovne potrošnje");
        }
        return await UpisiNalogAsync(cn, tr, d, rows, d.TipDok == 110 ? "Interni račun poslovne svrhe" : "Interna faktura neposlovne svrhe");
    }

    /// <summary>
    /// Posts a customer return against the retail accounts. Objects of type "V" are handed to
    /// UpisiGkIzlazVpAsync instead.
    /// </summary>
    private static async Task<int> UpisiGkPovratKupcaAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d, IzlazSum s)
    {
        if (d.TipObj == "V") return await UpisiGkIzlazVpAsync(cn, tr, d, s);
        string kup = s.KontoKup; if (IsZero(kup)) kup = await AutoKonto(cn, tr, 15);
        string obj = await AnalitickiKonto(cn, tr, d.TipObj, d.SifObj, "KONTO"); if (IsZero(obj)) obj = await AutoKonto(cn, tr, 1);
        // The rows balance whatever the sign of the sums. Debits Gross + Tax + ruc + nc equal
        // 2·Gross, as do credits net + Tax + Gross. Negative inputs are moved to the opposite side
        // by Add.
        decimal net = R2(s.Gross - s.Tax); decimal nc = s.GoodsNc; decimal ruc = R2(net - nc);
        var rows = new List<GkRed>();
        Add(rows, kup, d.TipKom, d.KomitId, s.Gross, 0, s.NazivKom);
        if (Abs(net)) Add(rows, await AutoKonto(cn, tr, 9), d.TipObj, d.SifObj, 0, net, "Prihod MP - povrat");
        if (Abs(s.Tax)) Add(rows, await AutoKonto(cn, tr, 11), d.TipObj, d.SifObj, 0, s.Tax, "PDV MP - povrat");
        Add(rows, obj, d.TipObj, d.SifObj, 0, R2(s.Gross), "Roba MP - povrat");
        if (Abs(s.Tax)) Add(rows, await AutoKonto(cn, tr, 6), d.TipObj, d.SifObj, s.Tax, 0, "Ukalkulisani PDV - povrat");
        if (Abs(ruc)) Add(rows, await AutoKonto(cn, tr, 5), d.TipObj, d.SifObj, ruc, 0, "RUC - povrat");
        if (Abs(nc)) Add(rows, await AutoKonto(cn, tr, 32), d.TipObj, d.SifObj, nc, 0, "Trošak robe - povrat");
        return await UpisiNalogAsync(cn, tr, d, rows, "Povrat robe od kupca");
    }

    private static async Task<int> UpisiGkPovratDobavljacuAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d, UlazSum s)
        => await UpisiGkUlazAsync(cn, tr, d, s);

    /// <summary>
    /// A null description counts as not a reversal. The prefix match ignores case.
    /// </summary>
    private static bool JeStorno(RobniDokument d) => (d.Opis ?? "").StartsWith("STORNO DOKUMENTA ", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Flips every amount, PdvProc included, so a reversal posts the same rows with opposite signs.
    /// </summary>
    private static void Negiraj(UlazSum s) { s.Fi = -s.Fi; s.Ni = -s.Ni; s.Porez = -s.Porez; s.Pretporez = -s.Pretporez; s.Iznos = -s.Iznos; s.Ruc = -s.Ruc; s.Zt = -s.Zt; s.PdvProc = -s.PdvProc; }
    private static void Negiraj(IzlazSum s) { s.Gross = -s.Gross; s.Tax = -s.Tax; s.GoodsGross = -s.GoodsGross; s.GoodsTax = -s.GoodsTax; s.GoodsNc = -s.GoodsNc; s.ServiceGross = -s.ServiceGross; s.ServiceTax = -s.ServiceTax; s.Duzi = -s.Duzi; }
    /// <summary>
    /// Allocates the journal number, writes the OpisNaloga header and the GlavnaKnjiga rows, and
    /// stamps BRNALDOK on the document. All of this happens in the caller's transaction.
    /// </summary>
    private static async Task<int> UpisiNalogAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d, List<GkRed> rows, string naziv)
    {
        // Rows whose sides are both within 0.004 of zero are dropped, and an entry left with no
        // rows is refused.
        rows = rows.Where(x => Abs(x.Duguje) || Abs(x.Potrazuje)).ToList(); if (rows.Count == 0) throw new InvalidOperationException("Nema GK stavki za knjiženje.");
        decimal ddug=rows.Sum(x=>R2(x.Duguje)), dpot=rows.Sum(x=>R2(x.Potrazuje));
        decimal razlika=Math.Abs(ddug-dpot);
        // The comparison uses sums of amounts already rounded to two places and must be exact. A
        // difference of 0.01 KM aborts the posting.
        if(razlika!=0m) throw new InvalidOperationException($"GK nalog nije u ravnoteži: duguje {ddug:N2}, potražuje {dpot:N2}, razlika {razlika:N2} KM.");
        // UPDLOCK and HOLDLOCK hold the range until the transaction ends, so a concurrent posting
        // waits instead of reading the same MAX.
        await using var q=new SqlCommand("SELECT ISNULL(MAX(BRNAL),0)+1 FROM dbo.OpisNaloga WITH (UPDLOCK,HOLDLOCK)",cn,tr);
        int br=Convert.ToInt32(await q.ExecuteScalarAsync());
        string doc=$"{d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}";
        await using(var o=new SqlCommand("INSERT dbo.OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL,ODDOK,DODOK,ODDAT,DODAT,NAPOMENA) VALUES(@b,@dt,@op,'ROB',@doc,@doc,@dt,@dt,@nap)",cn,tr)){o.Parameters.AddWithValue("@b",br);o.Parameters.AddWithValue("@dt",d.Datum);o.Parameters.AddWithValue("@op",naziv);o.Parameters.AddWithValue("@doc",doc);o.Parameters.AddWithValue("@nap","Automatski iz "+doc);await o.ExecuteNonQueryAsync();}
        int rbr=0;
        // Line numbers run from 1 and descriptions are cut to 40 characters. Valuta for types 101
        // and 103 is Datum plus RokPl days, with a negative term counted as 0. For example, the
        // 10th with RokPl 15 gives the 25th. Other types use FakDat, or Datum when FakDat is
        // unset.
        foreach(var r in rows){rbr++;await using var c=new SqlCommand("INSERT dbo.GlavnaKnjiga(brnal,rbr,datnal,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis,valuta,kurs)\r\nVALUES(@bn,@r,@dt,@k,@ta,@a,@dug,@pot,@doc,@op,@val,'')",cn,tr);c.Parameters.AddWithValue("@bn",br);c.Parameters.AddWithValue("@r",rbr);c.Parameters.AddWithValue("@dt",d.Datum);c.Parameters.AddWithValue("@k",r.Konto);c.Parameters.AddWithValue("@ta",string.IsNullOrWhiteSpace(r.TipAn)?"-":r.TipAn);c.Parameters.AddWithValue("@a",r.Analitika);c.Parameters.AddWithValue("@dug",R2(r.Duguje));c.Parameters.AddWithValue("@pot",R2(r.Potrazuje));c.Parameters.AddWithValue("@doc",doc);c.Parameters.AddWithValue("@op",(r.OpisAnalitike??"").Length<=40?r.OpisAnalitike??"":(r.OpisAnalitike??"").Substring(0,40));var isKufKif=d.TipDok is 101 or 103;c.Parameters.AddWithValue("@val",isKufKif?d.Datum.Date.AddDays(Math.Max(0,d.RokPl)):(d.FakDat==default?d.Datum:d.FakDat).Date);await c.ExecuteNonQueryAsync();}
        await using var u=new SqlCommand("UPDATE dbo.RobaDokument SET BRNALDOK=@n WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b",cn,tr);u.Parameters.AddWithValue("@n",br);PDoc(u,d);await u.ExecuteNonQueryAsync();
        return br;
    }
    /// <summary>
    /// Throws when the account is empty or "0". Each amount is rounded to two places, and a
    /// negative side is moved to the other side. dug −50 becomes pot 50. With dug −5 and pot −3 the
    /// result is pot 2, the same net figure.
    /// </summary>
    private static void Add(List<GkRed> l, string konto, string tip, int anal, decimal dug, decimal pot, string opis)
    {
        if (IsZero(konto)) throw new InvalidOperationException("Nije podešeno konto za: "+opis+".");
        dug = R2(dug);
        pot = R2(pot);
        // GK zapis ne smije imati negativni iznos ni na duguju ni na potražuju.
        if (dug < 0) { pot += -dug; dug = 0; }
        if (pot < 0) { dug += -pot; pot = 0; }
        l.Add(new GkRed(konto.Trim(), string.IsNullOrWhiteSpace(tip)?"-":tip.Trim(), anal, R2(dug), R2(pot), opis));
    }
    /// <summary>
    /// Reads the account for a numbered setting. It throws when the setting is missing or "0", and
    /// also when the account is absent from Konta.
    /// </summary>
    private static async Task<string> AutoKonto(SqlConnection cn, SqlTransaction tr, int id)
    {
        await using var c=new SqlCommand("SELECT RTRIM(konto) FROM dbo.PodesenjaAutomatskogKnjizenja WHERE sifra=@i",cn,tr);c.Parameters.AddWithValue("@i",id);
        string k=(await c.ExecuteScalarAsync())?.ToString()?.Trim()??"";
        if(IsZero(k)) throw new InvalidOperationException($"Nije podešeno konto automatike ID {id}.");
        await ProvjeriKonto(cn,tr,k); return k;
    }
    /// <summary>
    /// Only the names KONTO or PROTUKONTO reach the SQL text; any other polje value reads KONTO. A
    /// missing party or a NULL column yields "0", which is returned unchecked so callers can apply
    /// their fallback.
    /// </summary>
    private static async Task<string> AnalitickiKonto(SqlConnection cn, SqlTransaction tr, string tip, int sif, string polje)
    {
        string kolona=polje=="PROTUKONTO"?"PROTUKONTO":"KONTO";
        await using var c=new SqlCommand("SELECT RTRIM(ISNULL("+kolona+",'0')) FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@s",cn,tr);c.Parameters.AddWithValue("@t",tip);c.Parameters.AddWithValue("@s",sif);
        string k=(await c.ExecuteScalarAsync())?.ToString()?.Trim()??"0"; if(!IsZero(k)) await ProvjeriKonto(cn,tr,k); return k;
    }
    /// <summary>
    /// Matches on the trimmed account code and throws when no Konta row has it.
    /// </summary>
    private static async Task ProvjeriKonto(SqlConnection cn, SqlTransaction tr, string k)
    {await using var c=new SqlCommand("SELECT COUNT(*) FROM dbo.Konta WHERE RTRIM(konto)=@k",cn,tr);c.Parameters.AddWithValue("@k",k);if(Convert.ToInt32(await c.ExecuteScalarAsync())==0)throw new InvalidOperationException("Konto "+k+" ne postoji u kontnom planu.");}

    /// <summary>
    /// Records the outcome with UPDATE only, so nothing changes if the status row does not exist. A
    /// null dio or brNal sets the matching flag false and its id to NULL. A null err clears
    /// LASTERROR.
    /// </summary>
    private static async Task SnimiStatusAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d, int? dio, string? kk, int? brNal, string? err = null)
    {
        await using var c=new SqlCommand(@"UPDATE dbo.DokumentFinansijskiStatus SET KUFKIF_KNJIZENO=@q,KUFKIF_TIP=@qt,KUFKIF_ID=@qi,GK_KNJIZENO=@g,BRNAL=@n,LASTERROR=@e,UPDATED=SYSDATETIME()
WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b",cn,tr);
        c.Parameters.AddWithValue("@q",dio.HasValue);c.Parameters.AddWithValue("@qt",(object?)(string.IsNullOrWhiteSpace(kk)?null:kk)??System.DBNull.Value);c.Parameters.AddWithValue("@qi",dio.HasValue?dio.Value:System.DBNull.Value);c.Parameters.AddWithValue("@g",brNal.HasValue);c.Parameters.AddWithValue("@n",brNal.HasValue?brNal.Value:System.DBNull.Value);c.Parameters.AddWithValue("@e",err??(object)System.DBNull.Value);
        PDoc(c,d);await c.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Opens its own connection without a transaction, so the error row is written independently of
    /// the caller's transaction. The status row is created first when it is missing, and the
    /// message is cut to 1000 characters.
    /// </summary>
    private async Task UpisiGreskuAsync(RobniDokument d,string e)
    {
        await new AutomatikaRepository(_cs).EnsureSchemaAsync();
        await using var cn=new SqlConnection(_cs);await cn.OpenAsync();
        await using var c=new SqlCommand(@"IF NOT EXISTS(SELECT 1 FROM dbo.DokumentFinansijskiStatus WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b) INSERT dbo.DokumentFinansijskiStatus(TIPOBJ,SIFOBJ,TIPDOK,BRDOK) VALUES(@o,@s,@t,@b); UPDATE dbo.DokumentFinansijskiStatus SET LASTERROR=@e,UPDATED=SYSDATETIME() WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b",cn);PDoc(c,d);c.Parameters.AddWithValue("@e",e.Length>1000?e[..1000]:e);await c.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Adds the four document-key parameters unless a command already defined one with that name.
    /// The reader helper maps DBNull to 0.
    /// </summary>
    private static void PDoc(SqlCommand c,RobniDokument d){if(!c.Parameters.Contains("@o"))c.Parameters.AddWithValue("@o",d.TipObj);if(!c.Parameters.Contains("@s"))c.Parameters.AddWithValue("@s",d.SifObj);if(!c.Parameters.Contains("@t"))c.Parameters.AddWithValue("@t",d.TipDok);if(!c.Parameters.Contains("@b"))c.Parameters.AddWithValue("@b",d.BrDok);}   private static decimal D(SqlDataReader r,int i)=>r.IsDBNull(i)?0:Convert.ToDecimal(r.GetValue(i));

    /// <summary>
    /// Midpoint values round away from zero: 2.345 becomes 2.35 and −2.345 becomes −2.35.
    /// </summary>
    private static decimal R2(decimal x) => Math.Round(x, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// True when the value rounds to at least 0.01 in magnitude. 0.004 counts as zero and 0.005
    /// does not.
    /// </summary>
    private static bool Abs(decimal x) => Math.Abs(x) > 0.004m;
    /// <summary>
    /// Only null, blank or "0" after trimming count as no account; "0.00" does not.
    /// </summary>
    private static bool IsZero(string? s) => string.IsNullOrWhiteSpace(s) || s.Trim() == "0";
    /// <summary>
    /// Picks the incoming-invoice (KUF) type for a party from its VAT flag and municipality
    /// location. When jci is set, location 0 and no VAT are assumed without any lookup.
    /// </summary>
    private static async Task<string> TipUlazaKomitentaAsync(SqlConnection cn, SqlTransaction tr, string tipKom, int sifKom, bool jci = false, bool usluga = false)
    {
        int lokacija = 0;
        bool pdv = false;
        if (!jci)
        {
            const string sql = @"SELECT ISNULL(K.PDV,0),ISNULL(CONVERT(int,O.LOKACIJA),-1) FROM dbo.Komitenti K LEFT JOIN dbo.Opstine O ON O.SIFRA=K.SIFOPST WHERE K.TIP=@t AND K.SIFRA=@s";
            await using var c = new SqlCommand(sql, cn, tr); c.Parameters.AddWithValue("@t", tipKom); c.Parameters.AddWithValue("@s", sifKom);
            await using var r = await c.ExecuteReaderAsync();
            if (!await r.ReadAsync())
                throw new InvalidOperationException($"Komitent {tipKom}{sifKom} ne postoji za KUF.");
            pdv = Convert.ToInt32(r[0]) != 0; lokacija = Convert.ToInt32(r[1]);
            // A party without a municipality reads as −1 through the LEFT JOIN. That value, like
            // any location outside 0 to 3, stops the posting.
            if (lokacija < 0 || lokacija > 3) throw new InvalidOperationException($"Podesi opštinu/lokaciju komitenta {tipKom}{sifKom} prije knjiženja KUF-a.");
        }
        var tf = KomitentPoreznaVrsta.Odaberi("U", lokacija, pdv, jci, usluga);
        if (!await TipFakturePostoji(cn, tr, "U", tf))
            throw new InvalidOperationException($"U šifrarniku KUF tipova nedostaje vrsta {tf}.");
        return tf;
    }
    /// <summary>
    /// Produces the same "TipObj SifObj/TipDok-BrDok" key used as brojdok in ledger rows. For
    /// example, M, 3, 101, 45 gives "M3/101-45".
    /// </summary>
    private static string KufKifVlasnik(RobniDokument d) => $"{d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}";
}
