/*
 * Checks that a first start with no reachable licence server gives a 30-day trial. The settings
 * folder is moved to a fresh temporary directory through XDG_CONFIG_HOME, and every HTTP request
 * goes through a proxy on a closed local port, so the licence check cannot connect. Both changes
 * are process-wide, which is why the collection disables parallel runs, and the finally block
 * restores them.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using talriNix.Shared.Licensing;
using Xunit;

namespace talriNix.Tests.Shared;

/// <summary>Changes the process' settings folder and HTTP proxy, so it runs alone.</summary>
[CollectionDefinition(nameof(LicenceCollection), DisableParallelization = true)]
public class LicenceCollection { }

[Collection(nameof(LicenceCollection))]
public class LicencaServiceTests
{
    [Fact]
    public void A_fresh_installation_without_a_reachable_licence_server_is_a_30_day_trial()
    {
        var config = Directory.CreateTempSubdirectory("licenca").FullName;
        var oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var oldProxy = HttpClient.DefaultProxy;
        // The port of a listener stopped at once, so connections to it are refused.
        var closed = new TcpListener(IPAddress.Loopback, 0); closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port; closed.Stop();
        try
        {
            // The licence server's address is fixed in the code; its requests go through a proxy on a closed local port.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{port}", BypassOnLocal: true);

            // Start is registered before the check; the check then fails through the dead proxy.
            LicencaService.RegistrujPokretanje();
            LicencaService.PokusajProvjeru();

            Assert.Equal(StatusLicence.Ok, LicencaService.Status());
            Assert.False(LicencaService.JeAktivirano);
            Assert.Equal(DateTime.Today.AddDays(30), LicencaService.AktivnaDo().Date);
            Assert.StartsWith("ℹ Probni rad — preostalo 30 dana", LicencaService.Poruka());
            // The settings file is read back from the temporary folder to see what the failed
            // check left behind.
            var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(config, "OBROTIA", "talriNix", "settings_talriNix.json")))!;
            // The installation id is 16 upper-case hex digits.
            Assert.Matches("^[0-9A-F]{16}$", saved["instalacija_id"]);
            // No last-check time is saved, since the licence server was never reached.
            Assert.False(saved.ContainsKey("licenca_zadnja_provjera"));
        }
        finally
        {
            HttpClient.DefaultProxy = oldProxy;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
            Directory.Delete(config, true);
        }
    }
}
