/*
 * Recomputes and saves one payroll calculation item and its deductions, and reads deduction types
 * and a worker's standing deductions from the payroll database. SaveCalculationItemAsync derives
 * gross pay from hours and the worker's contract, then contributions, tax and net pay, and writes
 * the item row and its income lines in one transaction. SaveCalculationDeductionsAsync orders the
 * item's requested deductions by type priority from GetDeductionTypesAsync, caps them against net
 * plus off-gross payments, and replaces the stored deduction rows in a transaction. Both save
 * methods demand edit rights, call EnsureReadyAsync first and refuse a calculation whose status is
 * Zaključan.
 */
using talriNix.Data;
using talriNix.Models;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

public sealed partial class PayrollService
{
    /// <summary>
    /// Throws InvalidOperationException if the calculation is missing or locked, or if the worker
    /// has no contract active on the first day of the calculation month. x.SatnicaBruto is
    /// overwritten with the hourly rate actually used.
    /// </summary>
    public async Task SaveCalculationItemAsync(PayrollCalculationItem x)
    {
        await ModuleAccess.DemandAsync("Ostalo2",Shared.Security.RightAction.Edit);await EnsureReadyAsync();
        // The whole calculation list is loaded and searched in memory, so a bad ObracunID fails
        // before any rates are read.
        var calculations=await GetCalculationsAsync();var cal=calculations.FirstOrDefault(o=>o.ID==x.ObracunID)??throw new InvalidOperationException("Obračun nije pronađen.");
        if(cal.Status=="Zaključan")throw new InvalidOperationException("Obračun je zaključan i ne može se mijenjati.");
        // First throws if RadnikID is not among the workers returned by GetWorkersAsync(true).
        var workers=await GetWorkersAsync(true);var w=workers.First(q=>q.ID==x.RadnikID);var contract=await GetCurrentContractAsync(w.ID,new DateTime(cal.Godina,cal.Mjesec,1))??throw new InvalidOperationException("Nema aktivnog ugovora za radnika.");
        var rates=await Rates(new DateTime(cal.Godina,cal.Mjesec,1));var tax=await Tax(new DateTime(cal.Godina,cal.Mjesec,1));
        decimal hourly,regular;
        // Satni takes the item's own rate, then the contract rate, then zero. Dnevni derives the
        // rate from the daily amount and the worker's day length: a daily amount of 80 and a 7 h
        // 30 min day give h=7.5, and 15 regular hours count as 2 days, which is 160. Any other
        // type is monthly: the full contract salary once regular hours reach the month's hour
        // fund, otherwise hours times the derived rate. A zero fund gives a rate of 0.
        if(x.TipObracuna=="Satni"){hourly=x.SatnicaBruto??contract.SatnicaBruto??0m;regular=Z(x.RedovniSati*hourly);}
        else if(x.TipObracuna=="Dnevni"){var d=contract.DnevnicaBruto??0m;var h=w.DnevnoRadnoSati+(decimal)w.DnevnoRadnoMinuta/60;hourly=h>0?Z(d/h):0;regular=Z((h>0?x.RedovniSati/h:0)*d);}
        else{hourly=cal.FondSatiMjeseca>0?Z(contract.PlataBruto/cal.FondSatiMjeseca):0;regular=x.RedovniSati>=cal.FondSatiMjeseca?contract.PlataBruto:Z(x.RedovniSati*hourly);}
        x.SatnicaBruto=hourly;
        // Overtime is paid at 1.5 times the hourly rate, night hours at 1.3, holiday hours at 2,
        // annual leave at 1 and BolovanjePoslSati at 0.8. With an hourly rate of 10, 8 overtime
        // hours add 120.
        var baseGross=Z(regular+x.PrekovremeniSati*hourly*1.5m+x.NocniSati*hourly*1.3m+x.PraznikSati*hourly*2m+x.GodisnjiSati*hourly+x.BolovanjePoslSati*hourly*.8m);
        // Only income lines flagged UlaziUBruto enter gross. MinuliRadProc is a percent of base
        // gross: 1000 at 4 adds 40.
        var dodaci=x.Prihodi.Where(p=>p.UlaziUBruto).Sum(p=>p.Iznos);var min=Z(baseGross*x.MinuliRadProc/100);var gross=baseGross+min+dodaci;
        // The first three worker rates are stored separately, but the total dr is summed over
        // every rate in the list, with each term computed on gross on its own.
        var pioR=Z(gross*At(rates.worker,0)/100);var zdrR=Z(gross*At(rates.worker,1)/100);var nezR=Z(gross*At(rates.worker,2)/100);var dr=rates.worker.Sum(q=>Z(gross*q/100));
        // The tax base is gross minus contributions minus the personal allowance, floored at zero.
        // Net pay does not subtract the allowance: gross 2000, contributions 620, allowance 300
        // and a tax rate of 10 give a base of 1080, tax of 108 and net of 1272.
        var po=Math.Max(0,gross-dr-x.LicniOdbitak);var porez=Z(po*tax/100);var neto=gross-dr-porez;
        // Employer contributions follow the same pattern, and gross plus dp is written as the
        // total cost.
        var pioP=Z(gross*At(rates.employer,0)/100);var zdrP=Z(gross*At(rates.employer,1)/100);var nezP=Z(gross*At(rates.employer,2)/100);var dp=rates.employer.Sum(q=>Z(gross*q/100));
        // All figures are computed before the connection opens. The row update and the income-line
        // rewrite share one transaction.
        using var cn=DbConnectionFactory.Create(AppSession.Config,PayrollDatabase);await cn.OpenAsync();using var tr=(SqlTransaction)await cn.BeginTransactionAsync();
        try
        {
            // The row is matched by both the item ID and the calculation ID. SatiRad stores the
            // sum of all six hour categories.
            using(var c=new SqlCommand("UPDATE dbo.PlateObracunStavke SET TipObracuna=@to,SatnicaBruto=@sb,RedovniSati=@rs,PrekovremeniSati=@ps,NocniSati=@ns,PraznikSati=@prs,GodisnjiSati=@gs,BolovanjePoslSati=@bs,DodaciUkupno=@du,SatiRad=@sr,BrutoPlataBaza=@bb,MinuliRadIznos=@mi,Bruto=@b,PIOradnik=@pr,ZdravstvoRadnik=@zr,NezaposlenostRadnik=@nr,DoprinosiRadnik=@dr,PoreznaOsnovica=@po,Porez=@p,Neto=@n,PIOPoslodavac=@pp,ZdravstvoPoslodavac=@zp,NezaposlenostPoslodavac=@np,DoprinosiPoslodavac=@dp,UkupniTrosak=@ut WHERE ID=@id AND ObracunID=@o",cn,tr))
            {c.Parameters.AddWithValue("@to",x.TipObracuna);c.Parameters.AddWithValue("@sb",x.SatnicaBruto??(object)DBNull.Value);c.Parameters.AddWithValue("@rs",x.RedovniSati);c.Parameters.AddWithValue("@ps",x.PrekovremeniSati);c.Parameters.AddWithValue("@ns",x.NocniSati);c.Parameters.AddWithValue("@prs",x.PraznikSati);c.Parameters.AddWithValue("@gs",x.GodisnjiSati);c.Parameters.AddWithValue("@bs",x.BolovanjePoslSati);c.Parameters.AddWithValue("@du",dodaci);c.Parameters.AddWithValue("@sr",x.RedovniSati+x.PrekovremeniSati+x.NocniSati+x.PraznikSati+x.GodisnjiSati+x.BolovanjePoslSati);c.Parameters.AddWithValue("@bb",baseGross);c.Parameters.AddWithValue("@mi",min);c.Parameters.AddWithValue("@b",gross);c.Parameters.AddWithValue("@pr",pioR);c.Parameters.AddWithValue("@zr",zdrR);c.Parameters.AddWithValue("@nr",nezR);c.Parameters.AddWithValue("@dr",dr);c.Parameters.AddWithValue("@po",po);c.Parameters.AddWithValue("@p",porez);c.Parameters.AddWithValue("@n",neto);c.Parameters.AddWithValue("@pp",pioP);c.Parameters.AddWithValue("@zp",zdrP);c.Parameters.AddWithValue("@np",nezP);c.Parameters.AddWithValue("@dp",dp);c.Parameters.AddWithValue("@ut",gross+dp);c.Parameters.AddWithValue("@id",x.ID);c.Parameters.AddWithValue("@o",x.ObracunID);await c.ExecuteNonQueryAsync();}
            // Income lines are replaced wholesale: every row for the item is deleted, then only
            // lines with a positive amount are reinserted.
            using(var c=new SqlCommand("DELETE dbo.PlateObracunStavkePrihodi WHERE ObracunStavkaID=@s",cn,tr)){c.Parameters.AddWithValue("@s",x.ID);await c.ExecuteNonQueryAsync();}
            foreach(var d in x.Prihodi.Where(p=>p.Iznos>0))
            {
                using var c=new SqlCommand("INSERT dbo.PlateObracunStavkePrihodi(ObracunStavkaID,VrstaPrihodaID,Iznos,Opis) VALUES(@s,@v,@i,@o)",cn,tr);
                c.Parameters.AddWithValue("@s",x.ID);c.Parameters.AddWithValue("@v",d.VrstaPrihodaID);c.Parameters.AddWithValue("@i",d.Iznos);c.Parameters.AddWithValue("@o",d.Opis??(object)DBNull.Value);await c.ExecuteNonQueryAsync();
            }
            // Any failure rolls back both the update and the income lines, and the exception is
            // rethrown.
            await tr.CommitAsync();
        }
        catch{await tr.RollbackAsync();throw;}
    }

    /// <summary>
    /// Returns active deduction types ordered by priority, then name. A null code becomes empty, a
    /// missing account becomes 4550, and a missing priority becomes 100, the same default the sorts
    /// below use.
    /// </summary>
    public async Task<List<PayrollDeductionType>> GetDeductionTypesAsync()
    {
        await EnsureReadyAsync();
        var l=new List<PayrollDeductionType>();
        using var cn=DbConnectionFactory.Create(AppSession.Config,PayrollDatabase);
        await cn.OpenAsync();
        using var c=new SqlCommand("SELECT ID,Naziv,ISNULL(Sifra,''),ISNULL(KontoPOT,'4550'),ISNULL(Prioritet,100),MaxProcenatNeto FROM dbo.PlateObustavVrste WHERE Aktivan=1 ORDER BY ISNULL(Prioritet,100),Naziv",cn);
        using var r=await c.ExecuteReaderAsync();
        while(await r.ReadAsync())
            l.Add(new PayrollDeductionType{ID=r.GetInt32(0),Naziv=r.GetString(1),Sifra=r.GetString(2),KontoPOT=r.GetString(3),Prioritet=r.GetInt32(4),MaxProcenatNeto=r.IsDBNull(5)?null:r.GetDecimal(5)});
        return l;
    }

    /// <summary>
    /// Reads the deductions stored for one item on an open connection supplied by the caller. Rows
    /// without a type get VrstaID 0 and an empty type name, and they sort as priority 100.
    /// </summary>
    static async Task<List<PayrollDeduction>> GetCalculationDeductionsAsync(SqlConnection cn,int itemId)
    {
        var l=new List<PayrollDeduction>();
        using var c=new SqlCommand("SELECT o.ID,ISNULL(o.VrstaID,0),ISNULL(v.Naziv,''),o.Naziv,o.Iznos,ISNULL(o.Primatelj,''),ISNULL(o.BrojRacuna,''),ISNULL(o.Napomena,'') FROM dbo.PlateObracunObustave o LEFT JOIN dbo.PlateObustavVrste v ON v.ID=o.VrstaID WHERE o.ObracunStavkaID=@s ORDER BY ISNULL(v.Prioritet,100),o.Naziv",cn);
        c.Parameters.AddWithValue("@s",itemId);using var r=await c.ExecuteReaderAsync();
        while(await r.ReadAsync())
            l.Add(new PayrollDeduction{ID=r.GetInt32(0),VrstaID=r.GetInt32(1),VrstaNaziv=r.GetString(2),Naziv=r.GetString(3),Iznos=r.GetDecimal(4),Primatelj=r.GetString(5),BrojRacuna=r.GetString(6),Napomena=r.GetString(7)});
        return l;
    }

    /// <summary>
    /// Returns the worker's active standing deductions that overlap the item's calculation month,
    /// within the firm returned by EnsureReadyAsync. A deduction qualifies if it starts by the
    /// month's last day and has no end date or ends on or after the month's first day. The worker
    /// and the month come from joins on the item and its calculation. ID is returned as 0 instead
    /// of the standing row's ID.
    /// </summary>
    public async Task<List<PayrollDeduction>> GetFixedDeductionsForItemAsync(int itemId)
    {
        int fid=await EnsureReadyAsync();using var cn=DbConnectionFactory.Create(AppSession.Config,PayrollDatabase);await cn.OpenAsync();
        var l=new List<PayrollDeduction>();
        const string sql="""
SELECT o.ID,ISNULL(o.VrstaID,0),ISNULL(v.Naziv,''),o.Naziv,o.Iznos,ISNULL(o.Primatelj,''),ISNULL(o.BrojRacuna,''),ISNULL(o.Napomena,''),o.DatumOd,o.DatumDo,o.Aktivan
FROM dbo.PlateRadnikObustave o
JOIN dbo.PlateObracunStavke s ON s.RadnikID=o.RadnikID
JOIN dbo.PlateObracuni b ON b.ID=s.ObracunID
LEFT JOIN dbo.PlateObustavVrste v ON v.ID=o.VrstaID
WHERE s.ID=@s AND o.FirmaID=@f AND o.Aktivan=1
AND o.DatumOd<=EOMONTH(DATEFROMPARTS(b.Godina,b.Mjesec,1))
AND (o.DatumDo IS NULL OR o.DatumDo>=DATEFROMPARTS(b.Godina,b.Mjesec,1))
ORDER BY ISNULL(v.Prioritet,100),o.Naziv
""";
        using var c=new SqlCommand(sql,cn);c.Parameters.AddWithValue("@s",itemId);c.Parameters.AddWithValue("@f",fid);using var r=await c.ExecuteReaderAsync();
        while(await r.ReadAsync())
            l.Add(new PayrollDeduction{ID=0,VrstaID=r.GetInt32(1),VrstaNaziv=r.GetString(2),Naziv=r.GetString(3),Iznos=r.GetDecimal(4),Primatelj=r.GetString(5),BrojRacuna=r.GetString(6),Napomena=r.GetString(7),DatumOd=r.GetDateTime(8),DatumDo=r.IsDBNull(9)?null:r.GetDateTime(9),Aktivan=r.GetBoolean(10)});
        return l;
    }
    public async Task SaveCalculationDeductionsAsync(PayrollCalculationItem item)
    {
        await ModuleAccess.DemandAsync("Ostalo2",Shared.Security.RightAction.Edit);await EnsureReadyAsync();
        var cals=await GetCalculationsAsync();
        var cal=cals.First(x=>x.ID==item.ObracunID);
        if(cal.Status=="Zaključan")throw new InvalidOperationException("Obračun je zaključan.");
        var rawTypes=await GetDeductionTypesAsync();
        var types=rawTypes.ToDictionary(
            x=>x.ID);

        // Deductions whose type is unknown or inactive sort as priority 100. OrderBy is stable, so
        // items with equal priority keep their input order.
        var candidates=item
            .Obustave
            .OrderBy(x=>
                types.TryGetValue(
                    x.VrstaID,
                    out var t
                )
                    ? t.Prioritet
                    : 100)
            .ToList();

        // The overall ceiling is half of net plus off-gross payments: net 1200 and NaknadeVanBruto
        // 100 give 650.
        var basis=Z((item.Neto+item.NaknadeVanBruto)*0.50m);
        decimal used=0;

        var final=new List<PayrollDeduction>();

        foreach(var d in candidates.Where(x=>x.Iznos>0))
        {
            // A type with MaxProcenatNeto gets its own cap, that percent of the same sum. Other
            // deductions are limited only by the overall ceiling. The cap applies to each
            // deduction separately, not to a type's total.
            decimal max=(
                types.TryGetValue(
                    d.VrstaID,
                    out var t)
                &&
                t.MaxProcenatNeto.HasValue
            )
                ? Z(
                    (item.Neto+item.NaknadeVanBruto)
                    *t.MaxProcenatNeto.Value/100)
                : basis;

            var availableByPriorityLimit=max;

            // Applied is the smallest of the requested amount, the type cap and what remains under
            // the ceiling. In the example above, requests of 400 and then 300 with no type caps
            // apply 400 and 250.
            var applied=Math.Min(
                d.Iznos,
                Math.Min(
                    availableByPriorityLimit,
                    basis-used));

            // When nothing can be applied, the loop stops and every later deduction is dropped,
            // including when a type cap works out to zero.
            if(applied<=0)
                break;

            // Only the fields written below are carried over. ID and dates are not.
            final.Add(new PayrollDeduction
            {
                VrstaID=d.VrstaID,
                VrstaNaziv=d.VrstaNaziv,
                Naziv=d.Naziv,
                Iznos=applied,
                Primatelj=d.Primatelj,
                BrojRacuna=d.BrojRacuna,
                Napomena=d.Napomena
            });

            used+=applied;
        }
        using var cn=DbConnectionFactory.Create(AppSession.Config, PayrollDatabase);
        await cn.OpenAsync();
        using var tr=(SqlTransaction)await cn.BeginTransactionAsync();
        try
        {
            // The item's stored deductions are deleted and replaced by the capped list.
            using(var d=new SqlCommand("DELETE FROM dbo.PlateObracunObustave WHERE ObracunStavkaID=@s", cn, tr))
            {
                d.Parameters.AddWithValue("@s", item.ID);
                await d.ExecuteNonQueryAsync();
            }
            foreach(var v in final)
            {
                using var d=new SqlCommand("INSERT dbo.PlateObracunObustave(ObracunStavkaID,VrstaID,Naziv,Iznos,Primatelj,BrojRacuna,Napomena) VALUES(@s,@v,@n,@i,@p,@r,@o)", cn, tr);
                d.Parameters.AddWithValue("@s", item.ID);
                // Type 0 is stored as NULL, and a blank payee, account or note is also stored as
                // NULL.
                d.Parameters.AddWithValue("@v", v.VrstaID>0 ? v.VrstaID : DBNull.Value);
                d.Parameters.AddWithValue("@n", v.Naziv);d.Parameters.AddWithValue("@i", v.Iznos);d.Parameters.AddWithValue("@p", string.IsNullOrWhiteSpace(v.Primatelj)?DBNull.Value:v.Primatelj);
                d.Parameters.AddWithValue("@r", string.IsNullOrWhiteSpace(v.BrojRacuna)?DBNull.Value:v.BrojRacuna);d.Parameters.AddWithValue("@o", string.IsNullOrWhiteSpace(v.Napomena)?DBNull.Value:v.Napomena);
                await d.ExecuteNonQueryAsync();
            }
            await tr.CommitAsync();
            // The item's in-memory list is replaced with the capped one only after the commit
            // succeeds.
            item.Obustave=final;
        }
        catch{await tr.RollbackAsync();throw;}
    }

    /// <summary>
    /// Lists a worker's standing deductions within the firm, active ones first and then by newest
    /// start date. Passing false adds a filter on Aktivan. Unlike GetFixedDeductionsForItemAsync,
    /// no date window is applied and the stored ID is kept.
    /// </summary>
    public async Task<List<PayrollDeduction>> GetWorkerFixedDeductionsAsync(int workerId,bool includeInactive=true)
    {
        int fid=await EnsureReadyAsync();var l=new List<PayrollDeduction>();
        using var cn=DbConnectionFactory.Create(AppSession.Config,PayrollDatabase);await cn.OpenAsync();
        string sql="SELECT o.ID,ISNULL(o.VrstaID,0),ISNULL(v.Naziv,''),o.Naziv,o.Iznos,ISNULL(o.Primatelj,''),ISNULL(o.BrojRacuna,''),ISNULL(o.Napomena,''),o.DatumOd,o.DatumDo,o.Aktivan FROM dbo.PlateRadnikObustave o LEFT JOIN dbo.PlateObustavVrste v ON v.ID=o.VrstaID WHERE o.FirmaID=@f AND o.RadnikID=@r"+(includeInactive?"":" AND o.Aktivan=1")+" ORDER BY o.Aktivan DESC,o.DatumOd DESC";
        using var c=new SqlCommand(sql,cn);c.Parameters.AddWithValue("@f",fid);c.Parameters.AddWithValue("@r",workerId);using var rd=await c.ExecuteReaderAsync();
        while(await rd.ReadAsync())l.Add(new PayrollDeduction{ID=rd.GetInt32(0),VrstaID=rd.GetInt32(1),VrstaNaziv=rd.GetString(2),Naziv=rd.GetString(3),Iznos=rd.GetDecimal(4),Primatelj=rd.GetString(5),BrojRacuna=rd.GetString(6),Napomena=rd.GetString(7),DatumOd=rd.GetDateTime(8),DatumDo=rd.IsDBNull(9)?null:rd.GetDateTime(9),Aktivan=rd.GetBoolean(10)});
        return l;
    }
}
