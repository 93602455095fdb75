using FinansWpf.Services;
using talriNix.Tests.Common;
using Xunit;

namespace talriNix.Tests.Robno;

/// <summary>Changes the process' PATH (a stand-in for Windows' netsh), so it runs alone.</summary>
[CollectionDefinition(nameof(MobilniPrijemCollection), DisableParallelization = true)]
public class MobilniPrijemCollection { }

/// <summary>The phone's receiver of DlgAiUnosFakture (MobilniApiServer), on 127.0.0.1.</summary>
[Collection(nameof(MobilniPrijemCollection))]
public class MobilniPrijemTests
{
    [Fact]
    public async Task The_receiver_answers_at_the_address_given_to_the_phone_and_only_there()
    {
        var port = MobilniPrijem.SlobodanPort();
        // netsh (Windows) reports the URL reservation the receiver checks before it listens
        var bin = Directory.CreateTempSubdirectory("netsh").FullName;
        var netsh = Path.Combine(bin, "netsh.exe");
        File.WriteAllText(netsh, $"#!/bin/sh\necho '    Reserved URL            : http://+:{port}/'\n");
        File.SetUnixFileMode(netsh, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var oldPath = Environment.GetEnvironmentVariable("PATH");
        using var server = new MobilniApiServer();
        try
        {
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + oldPath);
            Assert.True(server.PokreniSaAutomatskimPodesavanjem(port), server.ZadnjaGreska);

            // DlgAiUnosFakture shows the phone adresa + "/api/status" and adresa + "/api/dokument"
            await MobilniPrijem.OdgovaraSamoPodAdresomAsync(port, server.DajAdresuZaTelefon());
        }
        finally
        {
            server.Zaustavi();
            Environment.SetEnvironmentVariable("PATH", oldPath);
            Directory.Delete(bin, true);
        }
    }
}
