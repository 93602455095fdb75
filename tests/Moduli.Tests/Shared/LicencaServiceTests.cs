using System;
using System.IO;
using Microsoft.Win32;
using talriNix.Shared.Licensing;
using Xunit;

namespace Moduli.Tests.Shared
{
    /// <summary>
    /// talriNix's licence check at its start (App.OnStartup: RegistrujPokretanje, then Status and Poruka), on talriNix.Shared's
    /// net48 build: its start counter and installation date live in HKCU, which on this machine only Mono keeps.
    /// </summary>
    public class LicencaServiceTests
    {
        /// <summary>
        /// This key holds the start counter and installation date. It is removed both before and
        /// after the test.
        /// </summary>
        const string Runtime = @"Software\OBROTIA\talriNix\Runtime";

        [Fact]
        public void A_trial_that_ended_long_ago_is_refused_however_often_it_started_offline()
        {
            // XDG_CONFIG_HOME is pointed at a fresh temporary folder, so the real user config
            // folder is neither read nor changed. The old value is restored in finally.
            string config = Path.Combine(Path.GetTempPath(), "licenca-" + Guid.NewGuid().ToString("N")), oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            try
            {
                // installed 100 days ago: the 30-day trial ended 70 days ago, past its 10 soft days; the licence server was never
                // reached (PokusajProvjeru is left out: it would call the server's fixed address), so every start was counted
                Registry.CurrentUser.DeleteSubKeyTree(Runtime, false);
                // "a3" holds the installation date as yyyy-MM-dd.
                using (var key = Registry.CurrentUser.CreateSubKey(Runtime)) key.SetValue("a3", DateTime.Today.AddDays(-100).ToString("yyyy-MM-dd"));
                // 31 starts, each one counted because none of them reached the server.
                for (int start = 1; start <= 31; start++) LicencaService.RegistrujPokretanje();

                Assert.Equal(StatusLicence.IsteklaTvrdo, LicencaService.Status());
                Assert.StartsWith("⛔ Probni rad je istekao", LicencaService.Poruka());
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(Runtime, false);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
                if (Directory.Exists(config)) Directory.Delete(config, true);
            }
        }
    }
}
