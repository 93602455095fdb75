/*
 * Checks whether the current session user may run a general-ledger action. Admins pass at once;
 * other users need an active row and a packed rights value. Check wraps Demand for the UI.
 */
using NorneRia.Helpers;
using System;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace NorneRia.Services
{
    public static class UserAccess
    {
        public static void Demand(string action)
        {
            var s = ErpModuleSession.Current;
            if (s == null || s.UserID <= 0) throw new UnauthorizedAccessException("Nema prijavljene talriNix sesije.");
            if (s.Admin) return;
            using var conn = DatabaseManager.Instance.GetConnection();
            const string SQL = "SELECT ISNULL(Aktivan,0),ISNULL(GlavnaKnjiga,0) FROM dbo.Korisnici WHERE KorisnikID=@id";
            using var cmd = new SqlCommand(SQL, conn); cmd.Parameters.AddWithValue("@id", s.UserID);
            using var r = cmd.ExecuteReader(); if (!r.Read() || Convert.ToInt32(r[0]) == 0) throw new UnauthorizedAccessException("Korisnik nema pristup firmi.");
            // Low two bits give T, the rest give O; for example, gk=6 gives T=2 and O=1.
            int gk = Convert.ToInt32(r[1]), T = gk & 3, O = gk >> 2;
            bool ok = gk >= 0 && (T == 1 || T == 2) && O >= 0 && O <= 4;
            // Lower O allows more: O=0 permits all four actions, O=1 all but Unpost, O=2 only
            // Create; any other action name is refused.
            if (action == "Create") ok &= (O == 0 || O == 1 || O == 2);
            else if (action == "Unpost") ok &= O == 0;
            else if (action == "Edit" || action == "Storno") ok &= (O == 0 || O == 1);
            else ok = false;
            if (!ok) throw new UnauthorizedAccessException("Nemate pravo za ovu radnju u glavnoj knjizi.");
        }
        /// <summary>
        /// Catches every exception, including database errors, shows its message and returns false
        /// instead of throwing.
        /// </summary>
        public static bool Check(string action) { try { Demand(action); return true; } catch (Exception ex) { MessageBox.Show(ex.Message, "Korisnička prava"); return false; } }
    }
}
