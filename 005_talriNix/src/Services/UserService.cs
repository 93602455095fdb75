/*
 * Manages user accounts and their rights across a settings database, which holds the master
 * dbo.Korisnici list, and one database per company, which holds each user's rights row and object
 * assignments. CreateAsync, SaveRightsAsync and SaveObjectsAsync first call
 * DemandAdministratorAsync. SetPasswordAsync calls it only when the target is not the session
 * user. A user's row in a company database is created on demand by EnsureUserInCompanyAsync from
 * the settings row, so GetRightsAsync and SaveRightsAsync run it before reading or updating. The
 * class holds no instance state, and each method opens and disposes its own connections.
 */
using talriNix.Models;
using talriNix.Data;
using Microsoft.Data.SqlClient;
using System.Data;
namespace talriNix.Services;

public sealed class UserService
{
    /// <summary>Sva administracija zaposlenika je isključivo administratorsko pravo.</summary>
    public static void DemandAdministrator()
    {
        // An ID of zero or less means no user is logged in, so the call fails without a database
        // round trip.
        if (AppSession.User.ID <= 0 || !AppSession.User.Admin)
            throw new UnauthorizedAccessException("Samo administrator može dodjeljivati i mijenjati korisnička prava.");
    }

    /// <summary>
    /// Repeats the in-memory check, then confirms against the settings database that the session
    /// user still exists with a nonzero Admin flag, so admin rights removed after login are caught.
    /// </summary>
    private static async Task DemandAdministratorAsync(DatabaseConfig cfg)
    {
        DemandAdministrator();
        await using var cnPin = DbConnectionFactory.Create(cfg,cfg.SettingsDatabase);
        await cnPin.OpenAsync();
        using var q = new SqlCommand("SELECT COUNT(*) FROM dbo.Korisnici WHERE KorisnikID=@id AND ISNULL(Admin,0)<>0",cnPin);
        q.Parameters.AddWithValue("@id",AppSession.User.ID);
        // The count must be exactly 1, so a missing row and a row with Admin 0 or NULL both throw.
        if (Convert.ToInt32(await q.ExecuteScalarAsync())!=1) throw new UnauthorizedAccessException("Administratorsko pravo više nije važeće.");
    }
    public async Task<List<UserRow>> GetUsersAsync(DatabaseConfig cfg)
    {
        var r=new List<UserRow>();
        await using var cn=DbConnectionFactory.Create(cfg,cfg.SettingsDatabase);await cn.OpenAsync();
        // Hidden users are returned too, with Hide set on the row.
        using var c=new SqlCommand("SELECT KorisnikID,UserName,Ime,Prezime,Admin,Hide FROM dbo.Korisnici ORDER BY UserName",cn);
        await using var rd=await c.ExecuteReaderAsync();
        while(await rd.ReadAsync())r.Add(new UserRow{KorisnikID=Convert.ToInt32(rd[0]),UserName=rd[1].ToString()??"",Ime=rd[2]?.ToString()??"",Prezime=rd[3]?.ToString()??"",Admin=Convert.ToInt32(rd[4])!=0,Hide=Convert.ToInt32(rd[5])!=0});
        return r;
    }
    public async Task CreateAsync(DatabaseConfig cfg,string user,string password,string ime,string prezime,bool admin)
    {
        await DemandAdministratorAsync(cfg);
        await using var s=DbConnectionFactory.Create(cfg,cfg.SettingsDatabase);await s.OpenAsync();
        // Adds the PasswordV2 column when the table lacks it, so the INSERT below, which names
        // that column, can run.
        using(var ensure=new SqlCommand("IF COL_LENGTH('dbo.Korisnici','PasswordV2') IS NULL ALTER TABLE dbo.Korisnici ADD PasswordV2 nvarchar(255) NULL;",s))await ensure.ExecuteNonQueryAsync();
        // The new ID is the current maximum plus one: with a maximum of 7 the user gets 8, and an
        // empty table gives 1.
        using var m=new SqlCommand("SELECT ISNULL(MAX(KorisnikID),0)+1 FROM dbo.Korisnici",s);
        int id=Convert.ToInt32(await m.ExecuteScalarAsync());
        using var ins=new SqlCommand("INSERT dbo.Korisnici(KorisnikID,UserName,Password,PasswordV2,Ime,Prezime,Admin,Hide,Changed) VALUES(@id,@u,@old,@p,@i,@pr,@a,0,1)",s);
        // The Password column gets an empty string and only the PasswordHasher result is stored,
        // in PasswordV2. Hide=0 and Changed=1 are fixed in the SQL.
        ins.Parameters.AddWithValue("@id",id);ins.Parameters.AddWithValue("@u",user);ins.Parameters.AddWithValue("@old","");ins.Parameters.AddWithValue("@p",PasswordHasher.Hash(password));ins.Parameters.AddWithValue("@i",ime);ins.Parameters.AddWithValue("@pr",prezime);ins.Parameters.AddWithValue("@a",admin?1:0);
        await ins.ExecuteNonQueryAsync();
        var svc=new CompanyService();var companies=await svc.GetAllAsync(cfg);
        // Any exception from one company database is caught and the loop moves to the next
        // company, so the settings row stays even if some companies get no row.
        foreach(var f in companies)try
        {
            await using var cn=DbConnectionFactory.Create(cfg,f.Baza);await cn.OpenAsync();
            // Every rights column is set to 1 for an admin and 0 otherwise, except Hide and
            // FiskalnaKasa, which are always 0. A user already present in that company is left
            // unchanged.
            using var c=new SqlCommand("IF NOT EXISTS(SELECT 1 FROM dbo.Korisnici WHERE KorisnikID=@id) INSERT dbo.Korisnici(KorisnikID,Materijalno,Veleprodaja,Maloprodaja,Inventar,Blagajna,GlavnaKnjiga,Ostalo1,Ostalo2,Ostalo3,Aktivan,Hide,FiskalnaKasa,KifKuf,UserName) VALUES(@id,@r,@r,@r,@r,@r,@r,@r,@r,@r,@r,0,0,@r,@u)",cn);
            c.Parameters.AddWithValue("@id",id);c.Parameters.AddWithValue("@u",user);c.Parameters.AddWithValue("@r",admin?1:0);await c.ExecuteNonQueryAsync();
        }catch{}
    }
    public async Task SetPasswordAsync(DatabaseConfig cfg,int userId,string userName,string newPassword)
    {
        // "abc" (3 characters) and "    " (whitespace only) are both rejected before any database
        // access.
        if(string.IsNullOrWhiteSpace(newPassword) || newPassword.Length<4) throw new ArgumentException("Lozinka mora imati najmanje 4 znaka.");
        // Users may change their own password without admin rights. Changing anyone else's
        // requires them.
        if (userId != AppSession.User.ID) await DemandAdministratorAsync(cfg);
        string v2Hash=PasswordHasher.Hash(newPassword);
        await using var s=DbConnectionFactory.Create(cfg,cfg.SettingsDatabase);await s.OpenAsync();
        using (var ensure=new SqlCommand("IF COL_LENGTH('dbo.Korisnici','PasswordV2') IS NULL ALTER TABLE dbo.Korisnici ADD PasswordV2 nvarchar(255) NULL;",s))
            await ensure.ExecuteNonQueryAsync();
        using var up=new SqlCommand("UPDATE dbo.Korisnici\r\nSET PasswordV2=@v2, Changed=1\r\nWHERE KorisnikID=@id;",s);
        up.Parameters.AddWithValue("@v2",v2Hash);up.Parameters.AddWithValue("@id",userId);up.Parameters.AddWithValue("@u",userName);
        int n=await up.ExecuteNonQueryAsync();
        // Zero affected rows means no settings row has that KorisnikID.
        if(n==0)throw new InvalidOperationException("Korisnik nije pronađen u Settings bazi.");
    }
    public async Task<UserRights> GetRightsAsync(DatabaseConfig cfg,string database,int userId)
    {
        // Runs first, so a user with a settings row always has a company row by the time it is
        // read.
        await EnsureUserInCompanyAsync(cfg,database,userId);
        await using var cn=DbConnectionFactory.Create(cfg,database);await cn.OpenAsync();
        using var c=new SqlCommand("SELECT TOP 1 Aktivan,Materijalno,Veleprodaja,Maloprodaja,Inventar,Blagajna,GlavnaKnjiga,Ostalo1,Ostalo2,FiskalnaKasa,KifKuf FROM dbo.Korisnici WHERE KorisnikID=@id",cn);
        c.Parameters.AddWithValue("@id",userId);
        await using var rd=await c.ExecuteReaderAsync();
        // If no row is found, a default UserRights is returned.
        if(!await rd.ReadAsync())return new UserRights();
        // Maps NULL columns to 0 so that every right is an int.
        int chn(int i)=> rd.IsDBNull(i)?0:Convert.ToInt32(rd.GetValue(i));
        // Ostalo1 is read as Fakture and Ostalo2 as Plate. Ostalo3 is not read.
        return new UserRights{Aktivan=chn(0),Materijalno=chn(1),Veleprodaja=chn(2),Maloprodaja=chn(3),Inventar=chn(4),Blagajna=chn(5),GlavnaKnjiga=chn(6),Fakture=chn(7),Plate=chn(8),FiskalnaKasa=chn(9),KifKuf=chn(10)};
    }
    public async Task EnsureUserInCompanyAsync(DatabaseConfig cfg,string database,int userId)
    {
        string userName="";bool admin=false,hide=false;
        // Throws if the user is not in the settings database. Otherwise it copies UserName, Admin
        // and Hide for the insert below.
        await using(var s=DbConnectionFactory.Create(cfg,cfg.SettingsDatabase)){await s.OpenAsync();using var q=new SqlCommand("SELECT TOP 1 UserName,Admin,Hide FROM dbo.Korisnici WHERE KorisnikID=@id",s);q.Parameters.AddWithValue("@id",userId);await using var rd=await q.ExecuteReaderAsync();if(!await rd.ReadAsync())throw new InvalidOperationException("Korisnik ne postoji u Settings bazi.");userName=rd[0]?.ToString()??"";admin=Convert.ToInt32(rd[1])!=0;hide=Convert.ToInt32(rd[2])!=0;}
        await using var cn=DbConnectionFactory.Create(cfg,database);await cn.OpenAsync();
        // Inserts only when the company has no row for this ID, with rights 1 for an admin and 0
        // otherwise, Hide copied, and FiskalnaKasa 0. An existing row keeps its values.
        using var c=new SqlCommand("IF NOT EXISTS(SELECT 1 FROM dbo.Korisnici WHERE KorisnikID=@id)\r\nINSERT dbo.Korisnici(KorisnikID,Materijalno,Veleprodaja,Maloprodaja,Inventar,Blagajna,GlavnaKnjiga,Ostalo1,Ostalo2,Ostalo3,Aktivan,Hide,FiskalnaKasa,KifKuf,UserName)\r\nVALUES(@id,@r,@r,@r,@r,@r,@r,@r,@r,@r,@r,@h,0,@r,@u)",cn);
        c.Parameters.AddWithValue("@id",userId);c.Parameters.AddWithValue("@u",userName);c.Parameters.AddWithValue("@h",hide?1:0);c.Parameters.AddWithValue("@r",admin?1:0);
        await c.ExecuteNonQueryAsync();
    }
    public async Task SaveRightsAsync(DatabaseConfig cfg,string database,int userId,int aktivan,int materijalno,int vp,int mp,int inventar,int blagajna,int gk,int fakture,int plate,int fiskalna,int kifkuf)
    {
        // Each of these nine values is split into a low two-bit part, which must be 0 to 2, and a
        // higher part v>>2, which must be 0 to 4. For example, 18 (4*4+2) passes, 19 fails because
        // its low part is 3, and 20 fails because v>>2 is 5. aktivan and fiskalna are not checked.
        foreach(int v in new[]{materijalno,vp,mp,inventar,blagajna,gk,fakture,plate,kifkuf})
            if(v<0||(v&3)>2||(v>>2)>4)throw new ArgumentException("Neispravna vrijednost prava.");
        await DemandAdministratorAsync(cfg);
        // Ensures the row exists so that the UPDATE below has a row to change.
        await EnsureUserInCompanyAsync(cfg,database,userId);
        await using var cn=DbConnectionFactory.Create(cfg,database);await cn.OpenAsync();
        using var c=new SqlCommand("UPDATE dbo.Korisnici SET Aktivan=@a,Materijalno=@m,Veleprodaja=@vp,Maloprodaja=@mp,Inventar=@i,Blagajna=@b,GlavnaKnjiga=@g,Ostalo1=@f,Ostalo2=@pl,FiskalnaKasa=@fk,KifKuf=@k WHERE KorisnikID=@id",cn);
        c.Parameters.AddWithValue("@a",aktivan);c.Parameters.AddWithValue("@m",materijalno);c.Parameters.AddWithValue("@vp",vp);c.Parameters.AddWithValue("@mp",mp);c.Parameters.AddWithValue("@i",inventar);c.Parameters.AddWithValue("@b",blagajna);c.Parameters.AddWithValue("@g",gk);c.Parameters.AddWithValue("@f",fakture);c.Parameters.AddWithValue("@pl",plate);c.Parameters.AddWithValue("@fk",fiskalna);c.Parameters.AddWithValue("@k",kifkuf);c.Parameters.AddWithValue("@id",userId);
        await c.ExecuteNonQueryAsync();
    }
    public async Task<List<UserObjectRow>> GetObjectsAsync(DatabaseConfig cfg,string database,string tip,int userId)
    {
        var list=new List<UserObjectRow>();
        await using var cn=DbConnectionFactory.Create(cfg,database);await cn.OpenAsync();
        // The LEFT JOIN lists every Komitenti entry of the given TIP, with Izabran true only when
        // the user has a matching KorisnikObjekti row of the same type.
        using var c=new SqlCommand("SELECT K.SIFRA,K.NAZ1,CASE WHEN O.ObjID IS NULL THEN CAST(0 AS bit) ELSE CAST(1 AS bit) END AS Izabran FROM dbo.Komitenti K LEFT JOIN dbo.KorisnikObjekti O ON O.ObjID=K.SIFRA AND O.KorisnikID=@id AND O.TipObj=@tip WHERE K.TIP=@tip ORDER BY K.SIFRA",cn);
        c.Parameters.AddWithValue("@id",userId);c.Parameters.AddWithValue("@tip",tip);
        await using var rd=await c.ExecuteReaderAsync();
        while(await rd.ReadAsync())list.Add(new UserObjectRow{Sifra=Convert.ToInt32(rd[0]),Naziv=rd[1]?.ToString()??"",Izabran=Convert.ToBoolean(rd[2])});
        return list;
    }
    public async Task SaveObjectsAsync(DatabaseConfig cfg,string database,string tip,int userId,IEnumerable<UserObjectRow> rows)
    {
        await DemandAdministratorAsync(cfg);
        // The column name comes only from this switch, so only these five names reach the
        // interpolated SQL below. Any other tip throws before a connection is opened.
        string column=tip switch{"M"=>"Maloprodaja","V"=>"Veleprodaja","S"=>"Materijalno","T"=>"Inventar","B"=>"Blagajna",_=>throw new ArgumentException("Nepoznat tip objekta.")};
        await using var cn=DbConnectionFactory.Create(cfg,database);await cn.OpenAsync();
        // The delete, inserts and rights update either all commit or are all rolled back.
        await using var tr=await cn.BeginTransactionAsync();
        try
        {
        // Removes all of the user's assignments of this type, then re-adds only the rows marked
        // Izabran, so the saved set matches the list passed in.
        using(var d=new SqlCommand("DELETE FROM dbo.KorisnikObjekti WHERE KorisnikID=@id AND TipObj=@tip",cn,(SqlTransaction)tr)){d.Parameters.AddWithValue("@id",userId);d.Parameters.AddWithValue("@tip",tip);await d.ExecuteNonQueryAsync();}
        foreach(var r in rows.Where(x=>x.Izabran))using(var i=new SqlCommand("INSERT dbo.KorisnikObjekti(KorisnikID,TipObj,ObjID) VALUES(@id,@tip,@o)",cn,(SqlTransaction)tr)){i.Parameters.AddWithValue("@id",userId);i.Parameters.AddWithValue("@tip",tip);i.Parameters.AddWithValue("@o",r.Sifra);await i.ExecuteNonQueryAsync();}
        // Keeps the bits above the low two and sets the low two to 0 if they were 0, or to 2
        // otherwise. For example, 5 becomes 6, 7 becomes 6, and 8 stays 8. Any affected-row count
        // other than 1 throws and rolls back the assignments.
        using(var up=new SqlCommand($"UPDATE dbo.Korisnici SET [{column}]=(ISNULL([{column}],0) & ~3) | CASE WHEN (ISNULL([{column}],0) & 3)=0 THEN 0 ELSE 2 END WHERE KorisnikID=@id",cn,(SqlTransaction)tr)){up.Parameters.AddWithValue("@id",userId);if(await up.ExecuteNonQueryAsync()!=1)throw new InvalidOperationException("Korisnik nije pronađen u firmi.");}
        await tr.CommitAsync();
        }
        catch
        {
            // Rolls back and rethrows the original exception, so the caller sees the failure and
            // no partial assignment stays.
            await tr.RollbackAsync();
            throw;
        }
    }
}
