using System;

namespace talriNix.Shared.Licensing
{
    /// <summary>Zajednički podaci o aplikaciji koja koristi dijeljenu biblioteku.</summary>
    public static class SharedRuntime
    {
        // Naziv aplikacije; mijenja se pozivom Configure.
        private static string _appName = "talriNix";

        public static string AppName => _appName;

        public static void Configure(string appName)
        {
            if (string.IsNullOrWhiteSpace(appName))
                throw new ArgumentException("Naziv aplikacije ne smije biti prazan.", nameof(appName));
            // A blank name is rejected and the name is stored trimmed. Until this is called,
            // AppName stays "talriNix".
            _appName = appName.Trim();
        }
    }
}
