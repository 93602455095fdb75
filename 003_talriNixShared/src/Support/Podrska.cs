using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using talriNix.Shared.Licensing;

namespace talriNix.Shared.Support
{
    /// <summary>
    /// Jednom linijom otvara okvir za podršku. Svaki ekran samo pozove
    ///     Podrska.Otvori();                 // ili
    ///     Podrska.Otvori("Obračun place");  // sa imenom ekrana oko kojeg je pitanje
    /// </summary>
    public static class Podrska
    {
        /// ekran  = ime ekrana iz kojeg je pozvano, da podrška odmah zna o čemu je riječ
        /// owner  = prozor roditelja (da okvir lijepo izađe u sredini)
        public static void Otvori(string ekran = "", Window owner = null)
        {
            var w = new PodrskaWindow(ekran, owner)
            {
                Owner = owner,
            };
            w.ShowDialog();
        }

        /// <summary>(neprocitanihOdgovora, neprocitanihObavijesti) — za oznaku na dugmetu.</summary>
        public static Task<(int odgovori, int obavijesti)> StanjeAsync() => PodrskaService.Stanje();

        /// <summary>
        /// Sprema naziv i mjesto firme u postavke da se šalju uz svaki tiket.
        /// </summary>
        public static void PostaviFirmu(string naziv, string mjesto = "")
        {
            LicencaSettings.Set("firma_naziv", naziv ?? "");
            LicencaSettings.Set("firma_mjesto", mjesto ?? "");
        }
    }
}
