/*
 * Turns one payroll calculation's items into a preview of ledger postings and into stored payment
 * orders. GetPostingPreviewAsync only reads: it sums item amounts into debit and credit entries,
 * using account numbers from the posting-account setup. GenerateVirmaniAsync needs a locked
 * calculation. It replaces that calculation's stored orders inside one transaction, then returns
 * them through GetVirmaniAsync, which reads them back in a fixed payment-type order.
 * SetVirmanPaidAsync switches a single order between paid and new, and the methods that touch
 * dbo.PlateVirmani directly scope rows by the firm ID from EnsureReadyAsync.
 */
using talriNix.Data;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

public sealed partial class PayrollService
{
    /// <summary>
    /// Each raw entry is a tuple of account, debit, credit and description, and entries are merged
    /// by account at the end, so the result has one row per distinct account.
    /// </summary>
    public async Task<List<global::talriNix.Models.PayrollPostingPreviewRow>> GetPostingPreviewAsync(int oid)
    {
        List<global::talriNix.Models.PayrollCalculationItem> synth=await GetCalculationItemsAsync(oid);
        List<global::talriNix.Models.PayrollPostingAccount> acc=await GetPostingAccountsAsync();
        decimal S(Func<global::talriNix.Models.PayrollCalculationItem,decimal>f)=>synth.Sum(f);
        decimal bruto=S(x=>x.Bruto),neto=S(x=>x.Neto),porez=S(x=>x.Porez),pioR=S(x=>x.PIOradnik),zdrR=S(x=>x.ZdravstvoRadnik),nezR=S(x=>x.NezaposlenostRadnik),doprPosl=S(x=>x.DoprinosiPoslodavac),pioP=S(x=>x.PIOPoslodavac),zdrP=S(x=>x.ZdravstvoPoslodavac),nezP=S(x=>x.NezaposlenostPoslodavac);
        // Only income lines with UlaziUBruto false count here, split by name ignoring case:
        // "obrok" goes to meal, "prevoz" to transport, and the rest to otherA. A name holding both
        // words counts under both meal and transport.
        decimal meal=synth.SelectMany(x => x.Prihodi).Where(x => !x.UlaziUBruto && x.Naziv.Contains("obrok", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Iznos),transport=synth.SelectMany(x => x.Prihodi).Where(x => !x.UlaziUBruto && x.Naziv.Contains("prevoz", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Iznos),otherA=synth.SelectMany(x => x.Prihodi).Where(x => !x.UlaziUBruto && !x.Naziv.Contains("obrok", StringComparison.OrdinalIgnoreCase) && !x.Naziv.Contains("prevoz", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Iznos);
        // Gross is debited, while net, tax and the three employee contribution parts are credited;
        // zero amounts are kept here and dropped only after merging.
        var raw=new List<(string K,decimal D,decimal P,string N)>{(Acc("BrutoPlate",true),bruto,0,"Bruto plate"),(Acc("NetoIsplata",false),0,neto,"Neto za isplatu"),(Acc("PorezDohodak",false),0,porez,"Porez na dohodak"),(Acc("PIOradnik",false),0,pioR,"PIO radnik"),(Acc("ZdravstvoRadnik",false),0,zdrR,"Zdravstvo radnik"),(Acc("NezaposlenostRadnik",false),0,nezR,"Nezaposlenost radnik")};
        // Employer contributions appear only when their total is positive: the total is debited to
        // the PIOPoslodavac debit account and its three parts are credited separately.
        if(doprPosl>0){raw.Add((Acc("PIOPoslodavac",true),doprPosl,0,"Doprinosi poslodavca"));raw.Add((Acc("PIOPoslodavac",false),0,pioP,"PIO poslodavac"));raw.Add((Acc("ZdravstvoPoslodavac",false),0,zdrP,"Zdravstvo poslodavac"));raw.Add((Acc("NezaposlenostPosl",false),0,nezP,"Nezaposlenost poslodavac"));}
        // Each allowance is debited and credited by the same amount, using the debit and credit
        // accounts of its own posting type.
        if(meal>0){raw.Add((Acc("TopliObrok",true),meal,0,"Topli obrok"));raw.Add((Acc("TopliObrok",false),0,meal,"Obaveze topli obrok"));}
        if(transport>0){raw.Add((Acc("Prevoz",true),transport,0,"Prevoz"));raw.Add((Acc("Prevoz",false),0,transport,"Obaveze prevoz"));}
        if(otherA>0){raw.Add((Acc("OstaleNaknade",true),otherA,0,"Ostale naknade"));raw.Add((Acc("OstaleNaknade",false),0,otherA,"Obaveze ostale naknade"));}
        var deductionTypes=(await GetDeductionTypesAsync()).ToDictionary(x=>x.ID);
        // Deductions are grouped by type ID and skipped when their sum is not positive. Each
        // group's sum is debited to the net-pay debit account and credited to the type's credit
        // account, or to 4559 when the type ID is not a known deduction type. The description
        // comes from the group's first deduction.
        foreach(var g in synth.SelectMany(x=>x.Obustave).GroupBy(x=>x.VrstaID)){decimal s=g.Sum(x=>x.Iznos);if(s<=0)continue;string kp=deductionTypes.TryGetValue(g.Key,out var dd)?dd.KontoPOT:"4559";raw.Add((Acc("NetoIsplata",true),s,0,"Obustava: "+g.First().Naziv));raw.Add((kp,0,s,"Obaveza obustave: "+g.First().Naziv));}
        // A posting type missing from the setup yields "?", so all unconfigured entries collapse
        // into one "?" row after grouping.
        string Acc(string vrsta,bool duguje)=>acc.FirstOrDefault(x=>x.Vrsta==vrsta) is { } a?(duguje?a.KontoMD:a.KontoPOT):"?";
        int r;
        // Rbr comes from the captured counter r, so rows are numbered in the order Select produces
        // them.
        global::talriNix.Models.PayrollPostingPreviewRow Row(IGrouping<string,(string K,decimal D,decimal P,string N)> g)=>new(){Rbr=r++,Konto=g.Key,Duguje=Math.Round(g.Sum(x=>x.D),2,MidpointRounding.AwayFromZero),Potrazuje=Math.Round(g.Sum(x=>x.P),2,MidpointRounding.AwayFromZero),Opis=g.First().N};
        // r must be set before ToList runs the query, because Row reads it. Example: two entries
        // on the same account with debits 10.004 and 5.001 merge into one row with Duguje 15.01
        // and the first entry's description.
        r=1;return raw.GroupBy(x=>x.K).Select(Row).Where(x=>x.Duguje!=0||x.Potrazuje!=0).ToList();
    }
    public async Task<List<global::talriNix.Models.PayrollVirman>> GetVirmaniAsync(int obracunId)
    {
        int fid=await EnsureReadyAsync();
        var list=new List<global::talriNix.Models.PayrollVirman>();
        await using var cn=DbConnectionFactory.Create(AppSession.Config,PayrollDatabase);await cn.OpenAsync();
        // ISNULL turns null text columns into empty strings, so GetString can read them. Rows sort
        // by payment type (NETO first, POREZ seventh, any other type such as OBUS last) and then
        // by RedBr.
        await using var c=new SqlCommand("SELECT ID,FirmaID,ObracunID,TipUplate,RedBr,ISNULL(Platilac,''),ISNULL(BrojRacunaPlatilac,''),ISNULL(Primatelj,''),ISNULL(BrojRacunaPrimatelj,''),ISNULL(SvrhaDoznake,''),ISNULL(PozivNaBroj,''),Iznos,DatumUplate,Status,ISNULL(Napomena,'') FROM dbo.PlateVirmani WHERE FirmaID=@f AND ObracunID=@o ORDER BY CASE TipUplate WHEN 'NETO' THEN 1 WHEN 'PIO' THEN 2 WHEN 'ZDR' THEN 3 WHEN 'ZDR_SOL' THEN 4 WHEN 'NEZ' THEN 5 WHEN 'NEZ_FED' THEN 6 WHEN 'POREZ' THEN 7 ELSE 8 END,RedBr",cn);
        c.Parameters.AddWithValue("@f",fid);c.Parameters.AddWithValue("@o",obracunId);
        await using var r=await c.ExecuteReaderAsync();
        while(await r.ReadAsync())list.Add(new global::talriNix.Models.PayrollVirman{ID=r.GetInt32(0),FirmaID=r.GetInt32(1),ObracunID=r.GetInt32(2),TipUplate=r.GetString(3),RedBr=r.GetInt32(4),Platilac=r.GetString(5),BrojRacunaPlatilac=r.GetString(6),Primatelj=r.GetString(7),BrojRacunaPrimatelj=r.GetString(8),SvrhaDoznake=r.GetString(9),PozivNaBroj=r.GetString(10),Iznos=r.GetDecimal(11),DatumUplate=r.IsDBNull(12)?null:r.GetDateTime(12),Status=r.GetString(13),Napomena=r.GetString(14)});
        return list;
    }

    public async Task<List<global::talriNix.Models.PayrollVirman>> GenerateVirmaniAsync(int obracunId)
    {
        // A calculation is processed only when its Status is exactly "Zaključan"; an unknown ID or
        // any other status throws before any order is written.
        int fid=await EnsureReadyAsync();var cal=(await GetCalculationsAsync()).FirstOrDefault(x=>x.ID==obracunId)??throw new InvalidOperationException("Obračun nije pronađen.");if(cal.Status!="Zaključan")throw new InvalidOperationException("Virmani se generišu tek nakon zaključavanja obračuna.");var items=await GetCalculationItemsAsync(obracunId);var workers=(await GetWorkersAsync(true)).ToDictionary(x=>x.ID);var firm=await PayrollReportsService.GetCompanyInfoAsync();
        // datum is the last day of the calculation month and goes into each net order's note.
        // svrha is the month padded to two digits, a slash and the year, and it also becomes every
        // order's reference number.
        var datum=new DateTime(cal.Godina,cal.Mjesec,DateTime.DaysInMonth(cal.Godina,cal.Mjesec));string svrha=$"{cal.Mjesec:00}/{cal.Godina}";
        await using var cn=DbConnectionFactory.Create(AppSession.Config,PayrollDatabase);await cn.OpenAsync();await using var tr=await cn.BeginTransactionAsync();
        // The calculation's existing orders are deleted in the same transaction, so rerunning
        // replaces them instead of adding duplicates.
        try{await using(var d=new SqlCommand("DELETE dbo.PlateVirmani WHERE FirmaID=@f AND ObracunID=@o",cn,(SqlTransaction)tr)){d.Parameters.AddWithValue("@f",fid);d.Parameters.AddWithValue("@o",obracunId);await d.ExecuteNonQueryAsync();}int rb=1;
        // One net-pay order is written per calculation item, numbered from 1. An unknown worker
        // gives an empty account, which Ins stores as PROVJERITI.
        foreach(var it in items){workers.TryGetValue(it.RadnikID,out var w);await Ins("NETO",rb++,it.Radnik,w?.BrojRacuna??"","Plata "+svrha+" — "+it.Radnik,it.NetoZaIsplatu,$"Period:{cal.Godina}-{cal.Mjesec:00}-01-{datum:yyyy-MM-dd}");}
        // PIO is a single order covering the employee and employer parts together.
        decimal pio=items.Sum(x=>x.PIOradnik+x.PIOPoslodavac);await Ins("PIO",1,"PIO/MIO — podesiti primatelja","","PIO/MIO doprinosi "+svrha,pio,"");
        // Health goes 10.2% to solidarity and 89.8% to each municipality, each amount rounded to
        // cents on its own. Example: a total of 1000 gives 102.00 here and 898.00 for a single
        // municipality.
        decimal zdr=Math.Round(items.Sum(x=>x.ZdravstvoRadnik+x.ZdravstvoPoslodavac)*0.102m,2,MidpointRounding.AwayFromZero);await Ins("ZDR_SOL",1,"Zdravstvo — solidarnost","","Zdravstvo solidarnost 10,2% "+svrha,zdr,"");int zrb=1;
        foreach(var g in items.GroupBy(x=>x.Opcina)){decimal iznos=Math.Round(g.Sum(x=>x.ZdravstvoRadnik+x.ZdravstvoPoslodavac)*0.898m,2,MidpointRounding.AwayFromZero);await Ins("ZDR",zrb++,"Zdravstvo — "+g.Key,"","Zdravstvo 89,8% "+g.Key+" "+svrha,iznos,"Općina:"+g.Key);}
        // Unemployment goes 30% to one federal order and 70% to each municipality; unlike health,
        // these amounts are not rounded.
        decimal fedzzz=items.Sum(x=>x.NezaposlenostRadnik+x.NezaposlenostPoslodavac);await Ins("NEZ_FED",1,"Federalni zavod za zapošljavanje","","Nezaposlenost 30% "+svrha,fedzzz*0.30m,"");int nrb=1;
        foreach(var g in items.GroupBy(x=>x.Opcina))await Ins("NEZ",nrb++,"Služba zapošljavanja — "+g.Key,"","Nezaposlenost 70% "+g.Key+" "+svrha,g.Sum(x=>x.NezaposlenostRadnik+x.NezaposlenostPoslodavac)*0.70m,"Općina:"+g.Key);
        int prb=1;foreach(var g in items.GroupBy(x=>x.Opcina))await Ins("POREZ",prb++,"Porez na dohodak — "+g.Key,"","Porez na dohodak "+g.Key+" "+svrha,g.Sum(x=>x.Porez),"Općina:"+g.Key);
        // Deductions are grouped by recipient, account and name, so matching deductions across
        // workers become one order. A blank recipient gets a generic label.
        int orb2=1;foreach(var g in items.SelectMany(x=>x.Obustave).GroupBy(x=>new{x.Primatelj,x.BrojRacuna,x.Naziv})){await Ins("OBUS",orb2++,string.IsNullOrWhiteSpace(g.Key.Primatelj)?"Primatelj obustave":g.Key.Primatelj,g.Key.BrojRacuna,g.Key.Naziv+" "+svrha,g.Sum(x=>x.Iznos),"");}
        // Writes one order inside the open transaction: the payer is the firm's name and account,
        // DatumUplate stays null, Status starts as Nova, and the period string is the reference.
        async Task Ins(string tip,int redBr,string primatelj,string racun,string svrha2,decimal iznos,string nap){await using var ins=new SqlCommand("INSERT dbo.PlateVirmani(FirmaID,ObracunID,TipUplate,RedBr,Platilac,BrojRacunaPlatilac,Primatelj,BrojRacunaPrimatelj,SvrhaDoznake,PozivNaBroj,Iznos,DatumUplate,Status,Napomena,AutorID,Razina) VALUES(@f,@o,@t,@rb,@pl,@bp,@pr,@br,@s,@p,@i,NULL,'Nova',@n,0,0)",cn,(SqlTransaction)tr);ins.Parameters.AddWithValue("@f",fid);ins.Parameters.AddWithValue("@o",obracunId);ins.Parameters.AddWithValue("@t",tip);ins.Parameters.AddWithValue("@rb",redBr);ins.Parameters.AddWithValue("@pl",firm.Naziv);ins.Parameters.AddWithValue("@bp",firm.BrojRacuna??"");ins.Parameters.AddWithValue("@pr",primatelj);ins.Parameters.AddWithValue("@br",string.IsNullOrWhiteSpace(racun)?"PROVJERITI":racun);ins.Parameters.AddWithValue("@s",svrha2);ins.Parameters.AddWithValue("@p",svrha);ins.Parameters.AddWithValue("@i",iznos);ins.Parameters.AddWithValue("@n",nap);await ins.ExecuteNonQueryAsync();}
        // Any failure rolls back the delete and all inserts, leaving the previous orders in place,
        // and rethrows. On success the stored orders are reread in display order.
        await tr.CommitAsync();} catch{await tr.RollbackAsync();throw;}return await GetVirmaniAsync(obracunId);
    }

    public async Task SetVirmanPaidAsync(int id,bool paid)
    {
        int fid=await EnsureReadyAsync();
        await using var cn=DbConnectionFactory.Create(AppSession.Config,PayrollDatabase);await cn.OpenAsync();
        await using var c=new SqlCommand("UPDATE dbo.PlateVirmani SET Status=@s,DatumUplate=@d WHERE ID=@id AND FirmaID=@f",cn);
        // Marking an order paid stamps today's date; clearing it sets the order back to Nova and
        // nulls the date. The FirmaID condition means an ID from another firm changes no row.
        c.Parameters.AddWithValue("@s",paid?"Plaćeno":"Nova");c.Parameters.AddWithValue("@d",paid?DateTime.Today:DBNull.Value);c.Parameters.AddWithValue("@id",id);c.Parameters.AddWithValue("@f",fid);
        await c.ExecuteNonQueryAsync();
    }
}
