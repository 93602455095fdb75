/*
 * Checks a one-time launch token for the Robno module against the session table and returns the
 * user's session data when it passes. The token is hashed and looked up, and the matching row must
 * also belong to this machine and to the active database and must grant retail or wholesale
 * access. Only then is the session marked as consumed. A failed check returns false, a message and
 * no session, and leaves the row unconsumed.
 */
using Microsoft.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;

namespace FinansWpf.Services;
public sealed class ErpModuleSessionService
{
    public async Task<(bool ok,string message,ErpModuleSession? session)> ValidateAsync(string token)
    {
        if(string.IsNullOrWhiteSpace(token))return(false,"Nedostaje talriNix session token.",null);
        var registry=RegistrySettings.Load();
        // Only the SHA-256 hash of the token's UTF-8 bytes is compared; its 32 bytes match the
        // VarBinary(32) parameter.
        byte[] hash=SHA256.HashData(Encoding.UTF8.GetBytes(token));
        await using var cn=new SqlConnection(registry.SettingsConnectionString);
        await cn.OpenAsync();
        await using var cmd=new SqlCommand("""

SELECT TOP 1 SessionID,UserID,UserName,Ime,Prezime,Admin,FirmaIDf,Baza,BazaGodina,
       Veleprodaja,Maloprodaja,FiskalnaKasa,MachineName
FROM dbo.talriNix_ModuleSessions
WHERE TokenHash=@h AND ModuleName=N'Robno' AND Revoked=0
  AND ExpiresAtUtc>=SYSUTCDATETIME() AND ConsumedAtUtc IS NULL;
""",cn);
        cmd.Parameters.Add("@h",System.Data.SqlDbType.VarBinary,32).Value=hash;
        await using var rd=await cmd.ExecuteReaderAsync();
        // No row comes back if the hash is unknown, belongs to another module, is revoked or
        // expired, or was already consumed.
        if(!await rd.ReadAsync())
            return(false,"Sesija nije važeća, već je iskorištena ili je istekla. Pokrenite Robno iz glavnog talriNix programa.",null);
        long sessionId=Convert.ToInt64(rd["SessionID"]);
        string machine=Convert.ToString(rd["MachineName"])??"";
        var s=new ErpModuleSession{UserID=Convert.ToInt32(rd["UserID"]),UserName=Convert.ToString(rd["UserName"])??"",
            Ime=Convert.ToString(rd["Ime"])??"",Prezime=Convert.ToString(rd["Prezime"])??"",Admin=Convert.ToBoolean(rd["Admin"]),
            FirmaIDf=Convert.ToInt32(rd["FirmaIDf"]),Baza=Convert.ToString(rd["Baza"])??"",BazaGodina=Convert.ToInt32(rd["BazaGodina"]),
            Veleprodaja=Convert.ToInt32(rd["Veleprodaja"]),Maloprodaja=Convert.ToInt32(rd["Maloprodaja"]),FiskalnaKasa=Convert.ToInt32(rd["FiskalnaKasa"])};
        // The reader is closed so that the same connection can run the UPDATE below.
        await rd.CloseAsync();
        if(!machine.Equals(Environment.MachineName,StringComparison.OrdinalIgnoreCase))
            return(false,"Ova sesija je kreirana na drugom računaru.",null);
        if(!s.Baza.Equals(registry.Database,StringComparison.OrdinalIgnoreCase))
            return(false,$"Aktivna baza Robnog ({registry.Database}) ne odgovara talriNix sesiji ({s.Baza}).",null);
        if(!s.CanMP&&!s.CanVP)return(false,"Korisnik nema pravo pristupa ni maloprodaji ni veleprodaji.",null);
        // This call runs only after all checks pass and before the session is consumed.
        RegistrySettings.UseSessionSnapshot(registry);
        await using var consume=new SqlCommand("UPDATE dbo.talriNix_ModuleSessions SET ConsumedAtUtc=SYSUTCDATETIME() WHERE SessionID=@id AND ConsumedAtUtc IS NULL",cn);
        consume.Parameters.AddWithValue("@id",sessionId);
        // The update succeeds only while ConsumedAtUtc is still null, so if another caller
        // consumes the session between the SELECT and here, zero rows change and this call fails.
        if(await consume.ExecuteNonQueryAsync()!=1)return(false,"Sesija je već iskorištena. Ponovo otvorite Robno iz talriNix-a.",null);
        return(true,"",s);
    }
}
public sealed class ErpModuleSession
{
    public static ErpModuleSession? Current{get;internal set;}
    public int UserID{get;init;}
    public string UserName{get;init;}="";
    public string Ime{get;init;}="";
    public string Prezime{get;init;}="";
    public bool Admin{get;init;}
    public int FirmaIDf{get;init;}
    public string Baza{get;init;}="";
    public int BazaGodina{get;init;}
    public int Veleprodaja{get;init;}
    public int Maloprodaja{get;init;}
    public int FiskalnaKasa{get;init;}
    /// <summary>
    /// Only the two lowest bits count: values 1 or 2 grant access and 0 or 3 deny it unless Admin
    /// is set; for example, 5 gives 5&amp;3=1, which grants access, while 3 denies it.
    /// </summary>
    public bool CanVP=>Admin||(Veleprodaja&3) is 1 or 2;
    public bool CanMP=>Admin||(Maloprodaja&3) is 1 or 2;
    public string ImePrezime=>(Ime+" "+Prezime).Trim();
}
