/*
 * Keeps a single period-lock setting, a "locked through" date plus a SHA-256 hash of an
 * administrator PIN, in row ID=1 of dbo.FinansZakljucavanjePerioda. The table and row are created
 * on demand. Other repositories call ProvjeriDozvoluAsync before changing dated data, and it
 * throws when the date falls on or before the lock date. A per-session flag in PeriodLockSession
 * bypasses that check. Each method opens its own connection.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using FinansWpf.Models;
using Microsoft.Data.SqlClient;

namespace FinansWpf.Data
{
    public sealed class PeriodLockRepository
    {
        readonly string _cs; public PeriodLockRepository(string cs)=>_cs=cs;

        /// <summary>
        /// Creates the table with row 1, or adds row 1 if only the row is missing; once both exist,
        /// further calls change nothing.
        /// </summary>
        public async Task OsigurajShemuAsync()
        {
            using var cn=new SqlConnection(_cs);await cn.OpenAsync();
            using var cmd=new SqlCommand(@"
IF OBJECT_ID('dbo.FinansZakljucavanjePerioda','U') IS NULL
BEGIN
    CREATE TABLE dbo.FinansZakljucavanjePerioda(
        ID int NOT NULL CONSTRAINT PK_FinansZakljucavanjePerioda PRIMARY KEY,
        ZAKLJUCANODO date NULL,
        PINHASH nvarchar(128) NULL,
        IZMIJENJENO datetime2 NOT NULL CONSTRAINT DF_FinansZakljucavanjePerioda_Izm DEFAULT SYSUTCDATETIME()
    );
    INSERT INTO dbo.FinansZakljucavanjePerioda(ID,ZAKLJUCANODO,PINHASH) VALUES(1,NULL,NULL);
END
ELSE IF NOT EXISTS(SELECT 1 FROM dbo.FinansZakljucavanjePerioda WHERE ID=1)
    INSERT INTO dbo.FinansZakljucavanjePerioda(ID,ZAKLJUCANODO,PINHASH) VALUES(1,NULL,NULL);",cn);
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<PeriodLockInfo> DajAsync()
        {
            await OsigurajShemuAsync();
            using var cn=new SqlConnection(_cs);await cn.OpenAsync();
            // The CASE turns PINHASH into a 0/1 flag so the hash itself is not returned, and an
            // empty string counts as no PIN.
            using var cmd=new SqlCommand("SELECT ZAKLJUCANODO,CASE WHEN NULLIF(PINHASH,'') IS NULL THEN 0 ELSE 1 END,IZMIJENJENO FROM dbo.FinansZakljucavanjePerioda WHERE ID=1",cn);
            using var r=await cmd.ExecuteReaderAsync();
            // If the row is missing, a default info object is returned, meaning no lock date and
            // no PIN.
            if(!await r.ReadAsync())return new PeriodLockInfo();
            return new PeriodLockInfo{ZakljucanoDo=r.IsDBNull(0)?null:r.GetDateTime(0),ImaPin=Convert.ToInt32(r.GetValue(1))!=0,Izmijenjeno=r.IsDBNull(2)?null:r.GetDateTime(2)};
        }

        public async Task<bool> ProvjeriPinAsync(string pin)
        {
            await OsigurajShemuAsync();
            using var cn=new SqlConnection(_cs);await cn.OpenAsync();
            using var cmd=new SqlCommand("SELECT ISNULL(PINHASH,'') FROM dbo.FinansZakljucavanjePerioda WHERE ID=1",cn);
            var h=Convert.ToString(await cmd.ExecuteScalarAsync())??"";
            // With no stored hash, every PIN is rejected.
            if(string.IsNullOrWhiteSpace(h))return false;
            // The comparison ignores case because ToHexString produces uppercase hex.
            return string.Equals(h,Hash(pin),StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A set PIN must be supplied to change anything, and the first save must set a new PIN of
        /// at least 4 characters after trimming. A null date removes the lock. Without a new PIN,
        /// the stored hash is kept.
        /// </summary>
        public async Task SnimiAsync(DateTime? datum,string? trenutniPin,string? noviPin)
        {
            await OsigurajShemuAsync();
            var info=await DajAsync();
            if(info.ImaPin && !await ProvjeriPinAsync(trenutniPin ?? ""))throw new InvalidOperationException("Administratorski PIN nije ispravan.");
            if(!info.ImaPin && string.IsNullOrWhiteSpace(noviPin))throw new InvalidOperationException("Kod prvog zaključavanja postavi administratorski PIN.");
            if(!string.IsNullOrWhiteSpace(noviPin)&&noviPin.Trim().Length<4)throw new InvalidOperationException("Novi PIN mora imati najmanje 4 znaka.");
            using var cn=new SqlConnection(_cs);await cn.OpenAsync();
            string sql=string.IsNullOrWhiteSpace(noviPin)
                ?"UPDATE dbo.FinansZakljucavanjePerioda SET ZAKLJUCANODO=@d,IZMIJENJENO=SYSUTCDATETIME() WHERE ID=1"
                :"UPDATE dbo.FinansZakljucavanjePerioda SET ZAKLJUCANODO=@d,PINHASH=@p,IZMIJENJENO=SYSUTCDATETIME() WHERE ID=1";
            using var cmd=new SqlCommand(sql,cn);
            // Only the date part is stored, so the lock covers that whole day.
            cmd.Parameters.AddWithValue("@d",(object?)datum?.Date??DBNull.Value);
            if(!string.IsNullOrWhiteSpace(noviPin))cmd.Parameters.AddWithValue("@p",Hash(noviPin.Trim()));
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Dates are compared by day, inclusive. With a lock through 31.03, 31.03 at 15:00 is
        /// locked and 01.04 is not.
        /// </summary>
        public async Task<bool> JeZakljucanAsync(DateTime datum)
        {
            if(Services.PeriodLockSession.PrivremenoOtkljucano)return false;
            var i=await DajAsync();
            return i.ZakljucanoDo.HasValue && datum.Date<=i.ZakljucanoDo.Value.Date;
        }

        public async Task ProvjeriDozvoluAsync(DateTime datum,string akcija)
        {
            if(!await JeZakljucanAsync(datum))return;
            // The setting is read again only to put the lock date into the error message.
            var i=await DajAsync();
            throw new InvalidOperationException($"Period je zaključan do {i.ZakljucanoDo:dd.MM.yyyy}. Nije dozvoljeno: {akcija}.\n\nAko je ispravka stvarno potrebna, administrator može privremeno otključati ovu sesiju.");
        }

        /// <summary>
        /// Null hashes the same as an empty string, and the result is 64 uppercase hex characters.
        /// </summary>
        static string Hash(string value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value??"")));
    }
}
