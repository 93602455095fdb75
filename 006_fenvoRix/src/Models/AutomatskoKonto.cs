/*
 * Pairs a numeric code with an account, its description and the account name.
 */
namespace FinansWpf.Models
{
    public sealed class AutomatskoKonto
    {
        public int Sifra { get; set; }
        public string Konto { get; set; } = "";
        public string Opis { get; set; } = "";
        public string NazivKonta { get; set; } = "";
    }
}
