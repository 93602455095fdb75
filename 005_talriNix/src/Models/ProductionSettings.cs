/*
 * Holds production defaults: the GP and material assortment codes, the material warehouse and the
 * GP object (each identified by a type letter plus a number), and four account codes kept as
 * strings.
 */
namespace talriNix.Models
{
    public sealed class ProductionSettings
    {
        public int AsortimanGp { get; set; }
        public int AsortimanMaterijal { get; set; }
        public string TipMagMaterijal { get; set; } = "S";
        public int MagIdMaterijal { get; set; } = 1;
        public string TipObjGp { get; set; } = "G";
        public int SifObjGp { get; set; } = 1;
        public string KontoMaterijal { get; set; } = "1010";
        public string KontoGp { get; set; } = "1020";
        public string KontoWip { get; set; } = "1100";
        public string KontoOdstupanje { get; set; } = "5290";
    }
}
