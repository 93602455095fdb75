using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace talriNix.Shared.Licensing;

public enum StatusLicence{Ok,UskoroIstice,IsteklaMeko,IsteklaTvrdo}
