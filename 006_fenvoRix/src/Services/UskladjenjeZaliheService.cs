/*
 * Brings an item's stored stock quantity into line with its posted card movements. ProvjeriAsync
 * reads both figures for the user to see. UskladiAsync then re-reads them inside a serializable
 * transaction, refuses to act if either value has changed since that read, and only then
 * overwrites the stock with the card total. Every change is written to an audit table, which the
 * batch creates if it does not exist. Both methods use the same query and key parameters, so the
 * values being compared come from the same calculation.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Threading.Tasks;
using talriNix.Shared.Security;

namespace FinansWpf.Services
{
    public sealed class UskladjenjeZaliheService
    {
        private readonly string _cs;
        public UskladjenjeZaliheService(string cs) { _cs = cs; }

        /// <summary>
        /// Binds the three-part key shared by the select and the update: a one-character object
        /// type, an object code and an item code.
        /// </summary>
        private static void Key(SqlCommand c, string tip, int obj, int sif)
        {
            c.Parameters.Add("@t", SqlDbType.Char, 1).Value = tip;
            c.Parameters.Add("@o", SqlDbType.Int).Value = obj;
            c.Parameters.Add("@s", SqlDbType.Int).Value = sif;
        }

        /// <summary>
        /// Returns the stored KOLICINA together with the card balance: MULT times KOLICINA, summed
        /// over card rows whose document has a non-zero KNJIZENO flag (a null flag counts as zero),
        /// or 0 when there are none. The lock hints keep the stock row and the read card range
        /// locked until the enclosing transaction ends.
        /// </summary>
        private const string SelectSql =
@"SELECT s.KOLICINA,
(SELECT ISNULL(SUM(k.MULT*k.KOLICINA),0) FROM dbo.RobaKartica k WITH(HOLDLOCK)
JOIN dbo.RobaDokument d WITH(HOLDLOCK) ON d.TIPOBJ=k.TIPOBJ AND d.SIFOBJ=k.SIFOBJ AND d.TIPDOK=k.TIPDOK AND d.BRDOK=k.BRDOK
WHERE k.TIPOBJ=@t AND k.SIFOBJ=@o AND k.SIFROB=@s AND ISNULL(d.KNJIZENO,0)<>0) Kartica
FROM dbo.RobaKolicina s WITH(UPDLOCK,HOLDLOCK) WHERE s.TIPOBJ=@t AND s.SIFOBJ=@o AND s.SIFROB=@s";

        /// <summary>
        /// Returns (stock, card) for one key. It throws when no stock row exists or when more than
        /// one row matches, so the caller never sees an ambiguous value.
        /// </summary>
        public async Task<(double Lager,double Kartica)> ProvjeriAsync(string tip,int obj,int sif)
        {
            await using var cn=new SqlConnection(_cs);await cn.OpenAsync();
            await using var c=new SqlCommand(SelectSql,cn){CommandTimeout=30};Key(c,tip,obj,sif);
            await using var rd=await c.ExecuteReaderAsync();
            if(!await rd.ReadAsync())throw new InvalidOperationException("Ne postoji red zalihe za ovaj artikal i objekat. Usklađenje nije izvršeno.");
            var val=(Convert.ToDouble(rd[0]),Convert.ToDouble(rd[1]));
            if(await rd.ReadAsync())throw new InvalidOperationException("Postoji više redova zalihe za isti ključ. Potrebna je provjera baze.");
            return val;
        }

        /// <summary>
        /// prikazanLager and prikazanaKartica must be the values returned earlier by ProvjeriAsync;
        /// they serve as an optimistic check against changes made between viewing and confirming.
        /// </summary>
        public async Task UskladiAsync(string tip,int obj,int sif,double prikazanLager,double prikazanaKartica)
        {
            await using var cn=new SqlConnection(_cs);await cn.OpenAsync();
            // Serializable isolation plus the query's locks stop other sessions from changing the
            // stock row or inserting posted movements until the commit, so the update is based on
            // the values just read.
            await using SqlTransaction tx=(SqlTransaction)await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
            try
            {
                double lager,kartica;
                await using(var c=new SqlCommand(SelectSql,cn,tx){CommandTimeout=30})
                {
                    Key(c,tip,obj,sif);await using var rd=await c.ExecuteReaderAsync();
                    if(!await rd.ReadAsync())throw new InvalidOperationException("Red zalihe više ne postoji.");
                    lager=Convert.ToDouble(rd[0]);kartica=Convert.ToDouble(rd[1]);
                    if(await rd.ReadAsync())throw new InvalidOperationException("Više redova zalihe za isti ključ.");
                }
                // A NaN or infinite value from the database is rejected before any comparison,
                // because it would make the tolerance checks below meaningless.
                if(!double.IsFinite(lager)||!double.IsFinite(kartica))throw new InvalidOperationException("Neispravna brojčana vrijednost u bazi.");
                // Any difference above 0.0000001 from the displayed figures aborts the operation,
                // so the user has to check again and confirm the new numbers.
                if(Math.Abs(lager-prikazanLager)>0.0000001||Math.Abs(kartica-prikazanaKartica)>0.0000001)
                    throw new InvalidOperationException("Promet ili zaliha su se promijenili nakon pregleda. Ponovo provjerite i potvrdite novo stanje.");
                // A gap of up to 0.0005 counts as already matching: the transaction commits with
                // no update and no audit row.
                if(Math.Abs(lager-kartica)<=0.0005){await tx.CommitAsync();return;}
                // The batch creates the audit table on first use, sets the stock, raises a
                // severity 16 error unless exactly one row changed, and records old and new
                // quantity with the login and host name, all inside the same transaction.
                await using var update=new SqlCommand(@"
IF OBJECT_ID('dbo.talriNix_UskladjenjeZaliheAudit','U') IS NULL
 CREATE TABLE dbo.talriNix_UskladjenjeZaliheAudit(ID bigint IDENTITY PRIMARY KEY,Datum datetime2 NOT NULL,TIPOBJ char(1) NOT NULL,SIFOBJ int NOT NULL,SIFROB int NOT NULL,StaraKolicina float NOT NULL,NovaKolicina float NOT NULL,SqlKorisnik nvarchar(128) NULL,Racunar nvarchar(128) NULL);
UPDATE dbo.RobaKolicina SET KOLICINA=@novo WHERE TIPOBJ=@t AND SIFOBJ=@o AND SIFROB=@s;
IF @@ROWCOUNT<>1 RAISERROR('Zaliha nije jednoznacna.',16,1);
INSERT dbo.talriNix_UskladjenjeZaliheAudit(Datum,TIPOBJ,SIFOBJ,SIFROB,StaraKolicina,NovaKolicina,SqlKorisnik,Racunar)
VALUES(SYSDATETIME(),@t,@o,@s,@staro,@novo,ORIGINAL_LOGIN(),HOST_NAME());",cn,tx){CommandTimeout=30};
                // The new stock is the card total; for example, stock 10 and card 9.5 give an
                // update to 9.5 and an audit row of 10 → 9.5.
                Key(update,tip,obj,sif);update.Parameters.Add("@novo",SqlDbType.Float).Value=kartica;
                update.Parameters.Add("@staro",SqlDbType.Float).Value=lager;
                await update.ExecuteNonQueryAsync();await tx.CommitAsync();
            }
            catch{try{await tx.RollbackAsync();}catch{}throw;}
        }
    }

}
