/*
 * Two small pick-list shapes: a warehouse keyed by a type letter and a number, and a partner with
 * account, address and JIB; each formats itself for display.
 */
namespace talriNix.Models
{
    public sealed class ProductionWarehouseItem
    {
        public string Tip { get; set; } = "S";
        public int Sifra { get; set; }
        public string Naziv { get; set; } = "";
        /// <summary>
        /// Tip S with Sifra 3 shows as "S/3 - Naziv".
        /// </summary>
        public override string ToString() => $"{Tip}/{Sifra} - {Naziv}";
    }

    public sealed class ProductionPartner
    {
        public string Tip { get; set; } = "K";
        public int Sifra { get; set; }
        public string Naziv { get; set; } = "";
        public string Konto { get; set; } = "";
        public string Adresa { get; set; } = "";
        public string Jib { get; set; } = "";
        public override string ToString() => $"{Sifra} - {Naziv}";
    }
}
