/*
 * Describes a production unit that links a material warehouse to a GP object, together with the
 * document types it uses for material issue and for GP receipt.
 */
namespace talriNix.Models
{
    public sealed class ProductionUnit
    {
        public int JedinicaId { get; set; }
        public string Sifra { get; set; } = "P1";
        public string Naziv { get; set; } = "Proizvodnja 1";
        public int SifRadneJedinice { get; set; }
        public string TipRadneJedinice { get; set; } = "P";
        public string TipMagMaterijal { get; set; } = "S";
        public int MagIdMaterijal { get; set; } = 1;
        public string TipObjGp { get; set; } = "G";
        public int SifObjGp { get; set; } = 1;
        public int TipDokMatIzlaz { get; set; } = 51;
        public int TipDokGpUlaz { get; set; } = 1;
        public bool Aktivan { get; set; } = true;
        /// <summary>
        /// With the defaults this reads "MAT S/1  →  GP G/1", and ToString gives "P1 - Proizvodnja
        /// 1".
        /// </summary>
        public string Skladista => $"MAT {TipMagMaterijal}/{MagIdMaterijal}  →  GP {TipObjGp}/{SifObjGp}";
        public override string ToString() => Sifra + " - " + Naziv;
    }
}
