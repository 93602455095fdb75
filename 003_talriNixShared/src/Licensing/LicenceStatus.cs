using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace talriNix.Shared.Licensing;

/// <summary>Stanje licence iz LicencaService.Status(). Imena koja pozivaoci koriste vode se na ova:
/// Aktivna → Ok; UpozorenjeIstice → UskoroIstice; DozvolaOffline → IsteklaMeko (meko ograničenje: rad uz upozorenje);
/// Istekla → IsteklaTvrdo (rad se zaustavlja); Blokirana nije posebno stanje: blokirana licenca je IsteklaTvrdo,
/// a blokadu pokazuje LicencaService.JeRucnoBlokirano.</summary>
public enum StatusLicence{Ok,UskoroIstice,IsteklaMeko,IsteklaTvrdo}
