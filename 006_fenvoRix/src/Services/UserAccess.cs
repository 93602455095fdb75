/*
 * Checks the signed-in user's rights before module reads and writes. Each check takes the user id
 * and admin flag from the current module session, opens a fresh SqlConnection, and hands the check
 * to the shared rights library with a module chosen from the object type. A denial surfaces as
 * UnauthorizedAccessException: the Demand methods let it propagate, while CanViewAsync and
 * FilterAsync turn it into false or into a dropped row.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using talriNix.Shared.Security;
using Microsoft.Data.SqlClient;

namespace FinansWpf.Services
{
    public static class UserAccess
    {
        /// <summary>
        /// Fails at once with UnauthorizedAccessException when no module session exists, so every
        /// public method here needs a prior sign-in.
        /// </summary>
        private static (int id,bool admin) Actor()
        {
            var s=ErpModuleSession.Current ?? throw new System.UnauthorizedAccessException("Pokrenite modul iz prijavljenog talriNix-a.");
            return (s.UserID,s.Admin);
        }
        public static async Task DemandAsync(string cs,string tip,int obj,RightAction action=RightAction.View)
        {
            var a=Actor();await using var cn=new SqlConnection(cs);
            await talriNix.Shared.Security.LegacyRights.DemandAsync(cn,a.id,a.admin,talriNix.Shared.Security.LegacyRights.ObjectModule(tip),action,tip,obj);
        }
        public static async Task<bool> CanViewAsync(string cs,string tip,int obj)
        {
            // Only UnauthorizedAccessException means no access; any other error from the check
            // still propagates.
            try{await DemandAsync(cs,tip,obj,RightAction.View);return true;}catch(UnauthorizedAccessException){return false;}
        }
        public static async Task<List<T>> FilterAsync<T>(string cs,string tip,IEnumerable<T> rows,System.Func<T,int> id)
        {
            // Runs one view check per row, in sequence, with a new connection each time; rows that
            // are denied are left out and the input order is kept.
            var result=new List<T>();foreach(var row in rows)try{await DemandAsync(cs,tip,id(row),RightAction.View);result.Add(row);}catch(UnauthorizedAccessException){}return result;
        }
        /// <summary>
        /// Passes when the user has Create (or Edit, when create is false) on either module; the
        /// first success returns at once.
        /// </summary>
        public static async Task DemandMasterAsync(string cs,bool create)
        {
            var actor=Actor();
            foreach(var code in new[]{"Maloprodaja","Veleprodaja"})
            {
                await using var cn=new SqlConnection(cs);
                try{await talriNix.Shared.Security.LegacyRights.DemandAsync(cn,actor.id,actor.admin,code,create?RightAction.Create:RightAction.Edit);return;}
                catch(UnauthorizedAccessException){}
            }
            // Reached only when both module checks were denied.
            throw new UnauthorizedAccessException("Nemate pravo mijenjanja šifrarnika.");
        }
        /// <summary>
        /// Saving always needs Create. When newOnly is false and a RobaDokument row already has
        /// this exact key, Edit is needed as well, so overwriting an existing document takes both
        /// rights.
        /// </summary>
        public static async Task DemandSaveAsync(string cs,string tip,int obj,int type,int number,bool newOnly)
        {
            await DemandAsync(cs,tip,obj,RightAction.Create);if(newOnly)return;
            await using var cn=new SqlConnection(cs);await cn.OpenAsync();
            await using var c=new SqlCommand("SELECT COUNT(*) FROM RobaDokument WHERE TIPOBJ=@t AND SIFOBJ=@o AND TIPDOK=@d AND BRDOK=@n",cn);
            c.Parameters.AddWithValue("@t",tip);c.Parameters.AddWithValue("@o",obj);c.Parameters.AddWithValue("@d",type);c.Parameters.AddWithValue("@n",number);
            if(System.Convert.ToInt32(await c.ExecuteScalarAsync())>0)await DemandAsync(cs,tip,obj,RightAction.Edit);
        }
    }
}
