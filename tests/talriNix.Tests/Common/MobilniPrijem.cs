using System.Net;
using System.Net.Sockets;
using Xunit;

namespace talriNix.Tests.Common;

/// <summary>The phone receivers (MobilniApiServer, MobilniAiMaterijalServer, MobilniAiTrosakServer) on 127.0.0.1.</summary>
public static class MobilniPrijem
{
    public static int SlobodanPort()
    {
        var slobodan = new TcpListener(IPAddress.Loopback, 0); slobodan.Start();
        var port = ((IPEndPoint)slobodan.LocalEndpoint).Port; slobodan.Stop();
        return port;
    }

    /// <summary>The windows show the phone adresa + "/api/status" and adresa + "/api/dokument"; the same paths without the address' key are not found.</summary>
    public static async Task OdgovaraSamoPodAdresomAsync(int port, string adresaZaTelefon)
    {
        var adresa = new Uri(adresaZaTelefon).AbsolutePath.TrimEnd('/');
        using var http = new HttpClient();

        var telefon = await http.GetAsync($"http://127.0.0.1:{port}{adresa}/api/status");
        Assert.Equal(HttpStatusCode.OK, telefon.StatusCode);
        Assert.Contains("\"ok\":true", await telefon.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"http://127.0.0.1:{port}/api/status")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.PostAsync($"http://127.0.0.1:{port}/api/dokument", new StringContent("{}"))).StatusCode);
    }
}
