/*
 * Holds per-module access values for a user as plain integers. UserRights has one value per module
 * plus Aktivan. UserSession carries the user's identity, an Admin flag, the same module values and
 * a parallel set of Ep-prefixed values.
 */
namespace talriNix.Models
{
    public sealed class UserRights
    {
        public int Aktivan { get; set; }
        public int Materijalno { get; set; }
        public int Veleprodaja { get; set; }
        public int Maloprodaja { get; set; }
        public int Inventar { get; set; }
        public int Blagajna { get; set; }
        public int GlavnaKnjiga { get; set; }
        public int Fakture { get; set; }
        public int Plate { get; set; }
        public int FiskalnaKasa { get; set; }
        public int KifKuf { get; set; }
    }

    public sealed class UserSession
    {
        public int ID { get; set; }
        public string UserName { get; set; } = "";
        public string Ime { get; set; } = "";
        public string Prezime { get; set; } = "";
        /// <summary>
        /// Admin is the only bool in either class; each module value is an int, and these types
        /// enforce no range on it.
        /// </summary>
        public bool Admin { get; set; }
        public int GlavnaKnjiga { get; set; }
        public int Blagajna { get; set; }
        public int Inventar { get; set; }
        public int Veleprodaja { get; set; }
        public int Maloprodaja { get; set; }
        public int Materijalno { get; set; }
        public int Fakture { get; set; }
        public int KifKuf { get; set; }
        public int FiskalnaKasa { get; set; }
        public int Plate { get; set; }
        /// <summary>
        /// Nine Ep values follow, one fewer than the ten module values above; FiskalnaKasa has no
        /// Ep counterpart.
        /// </summary>
        public int EpVP { get; set; }
        public int EpMP { get; set; }
        public int EpFakture { get; set; }
        public int EpGK { get; set; }
        public int EpMaterijalno { get; set; }
        public int EpInventar { get; set; }
        public int EpBlagajna { get; set; }
        public int EpPlate { get; set; }
        public int EpKifKuf { get; set; }
    }
}
