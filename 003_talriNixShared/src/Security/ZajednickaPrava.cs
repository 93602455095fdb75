/*
 * Decides whether a user may perform an action in a module from a packed integer right code, and
 * enforces it against the database. Each code keeps an object scope in its two low bits and an
 * access level in the bits above; Allows decodes it, Encode builds it, and AllowsObject adds the
 * per-object filter. DemandAsync reads the user's active flag and the module's column from
 * dbo.Korisnici, runs the code through Allows, and for selected-objects scope also requires a
 * matching dbo.KorisnikObjekti row.
 */
using System;
using System.Data.Common;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace talriNix.Shared.Security
{
    /// <summary>Legacy KorisnikPravimodulu.Opcija clipper kodovi.
    /// Default/NULL vrijednost je uvijek stroga (bez prava).</summary>
    public static class LegacyRights
    {
        /// <summary>p%4: 0 zabranjeno, 1 svi objekti, 2 samo odabrani objekti, 3 zabranjeno.
        /// p/4: 0 sve uključujući rasknjižavanje, 1 do izmjene i storna, 2 do kreiranja, 3 i 4 samo pregled.
        /// Knjiženje stoji uz izmjenu (nivo 1), brisanje uz rasknjižavanje (nivo 0).</summary>
        public static bool Allows(int value, RightAction action)
        {
            // Only scope 1 or 2 passes; negative codes and scopes 0 or 3 deny every action, View
            // included.
            if (value < 0 || ((value & 3) != 1 && (value & 3) != 2)) return false;
            // The level is the bits above the scope; for example 6 gives scope 2 and level 1, so
            // Edit passes while Unpost and Delete fail.
            int crud = value >> 2;
            if (crud < 0 || crud > 4) return false;
            // Lower levels grant more: level 0 allows everything, levels 3 and 4 only View, and
            // actions not listed are denied.
            return action switch
            {
                RightAction.View => true,
                RightAction.Create => crud <= 2,
                RightAction.Edit or RightAction.Storno or RightAction.Post => crud <= 1,
                RightAction.Unpost or RightAction.Delete => crud == 0,
                _ => false
            };
        }

        /// <summary>
        /// Builds the code that Allows decodes; Encode(1, 2) returns 9, which is scope 1 at the
        /// creation level. Scope 0 is accepted here, yet Allows denies any code with that scope.
        /// </summary>
        public static int Encode(int scope, int mode)
        {
            if (scope is < 0 or > 2 || mode is < 0 or > 4)
                throw new ArgumentException("Neispravno korisničko pravo.");
            return scope | (mode << 2);
        }

        /// <summary>
        /// Maps an object type code to the module whose column holds its right; three codes share
        /// Materijalno, and an unknown code throws as an access denial.
        /// </summary>
        public static string ObjectModule(string tip) => tip switch
        {
            "M" => "Maloprodaja",
            "V" => "Veleprodaja",
            "G" or "R" or "S" => "Materijalno",
            "T" => "Inventar",
            "B" => "Blagajna",
            "F" => "Ostalo1",
            _ => throw new UnauthorizedAccessException("Nepoznat tip objekta.")
        };

        /// <summary>
        /// Scope 1 covers every object, while scope 2 needs the caller to report the object as
        /// selected.
        /// </summary>
        public static bool AllowsObject(int value, bool selected) =>
            Allows(value, RightAction.View) && ((value & 3) == 1 || selected);

        /// <summary>Admin isključuje provjeru; prijava je uvijek obavezna.</summary>
        public static async Task DemandAsync(
            DbConnection cn, int userId, bool admin, string module,
            RightAction action, string? tip = null, int? objectId = null)
        {
            if (userId <= 0)
                throw new UnauthorizedAccessException("Nema prijavljene korisničke sesije.");
            // Admin skips the module check and both queries, but only after a logged-in user id
            // has been required.
            if (admin) return;
            if (module is not ("Maloprodaja" or "Materijalno"
                or "Veleprodaja" or "Inventar" or "Blagajna"
                or "GlavnaKnjiga" or "Ostalo1" or "Ostalo2"
                or "KifKuf"))
                throw new ArgumentException("Nepoznat modul.");

            // Opens the connection only when it is not already open.
            if (cn.State != System.Data.ConnectionState.Open) await cn.OpenAsync();
            await using var cmd = cn.CreateCommand();
            // ime modula dolazi sa whiteliste
            cmd.CommandText = "SELECT ISNULL(Aktivan,0),ISNULL([" + module + "],0) FROM dbo.Korisnici WHERE KorisnikID=@id";
            Add(cmd, "@id", userId);
            int raw;
            await using (var rd = await cmd.ExecuteReaderAsync())
            {
                // A missing user row is treated the same as an inactive user.
                if (!await rd.ReadAsync() || Convert.ToInt32(rd[0]) == 0)
                    throw new UnauthorizedAccessException("Korisnik nema pristup ovoj firmi.");
                raw = Convert.ToInt32(rd[1]);
            }
            if (!Allows(raw, action))
                throw new UnauthorizedAccessException(action == RightAction.Unpost
                    ? "Nemate pravo rasknjižavanja. Za korekciju koristite storno i novi dokument."
                    : "Nemate pravo za ovu radnju u odabranom modulu.");
            // The per-object check runs only for selected-objects scope and only when an object id
            // is given; without an id, the module right alone decides. A null tip is queried as an
            // empty string.
            if ((raw & 3) == 2 && objectId.HasValue)
            {
                await using var obj = cn.CreateCommand();
                obj.CommandText = "SELECT COUNT(*) FROM dbo.KorisnikObjekti WHERE KorisnikID=@id AND TipObj=@tip AND ObjID=@obj";
                Add(obj, "@id", userId); Add(obj, "@tip", tip ?? ""); Add(obj, "@obj", objectId.Value);
                if (Convert.ToInt32(await obj.ExecuteScalarAsync()) == 0)
                    throw new UnauthorizedAccessException($"Nemate pristup objektu {tip} {objectId}.");
            }
        }

        /// <summary>
        /// Creates parameters through the DbCommand API, so the method depends on no specific
        /// provider.
        /// </summary>
        private static void Add(DbCommand cmd, string name, object value)
        {
            var p = cmd.CreateParameter(); p.ParameterName = name; p.Value = value; cmd.Parameters.Add(p);
        }
    }
}
