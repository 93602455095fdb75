/*
 * Finds and caches the application icon and applies it to forms, first from three file locations
 * next to the executable, then from an embedded manifest resource. It also returns the current
 * Windows account name, and writes and reads one "last action" string under a per-user registry
 * key. Every public method catches all exceptions, so a failure gives null, an empty string or no
 * effect instead of an error. The static icon cache is shared by every PostaviIkonu call.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NorneRia.Helpers
{
    /// <summary>
    /// Pomoćni alati - ikona, logging, audit.
    /// </summary>
    public static class AppHelper
    {
        /// <summary>
        /// The value name is written with SetValue, so each write replaces the previous one and
        /// only the latest entry survives.
        /// </summary>
        private const string REG_LOG_PATH = @"Software\Elsoftdoo\Finans\Unos";
        private const string REG_LOG_KEY = "ZadnjLog";

        private static Icon _appIcon = null;

        /// <summary>Učitava ikonu: prvo iz .ico fajla, pa iz Resources, pa null.</summary>
        public static Icon GetIcon()
        {
            // Only a found icon is cached, so while none exists, every call repeats the whole
            // lookup.
            if (_appIcon != null) return _appIcon;

            try
            {
                // 1) Pokušaj iz foldera Resources pored exe-a
                string[] tryPaths = new[]
                {
                    Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", "Resources", "gk.ico"),
                    Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", "gk.ico"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "gk.ico")
                };

                // The paths are tried in order and the first existing file wins; the embedded
                // resource is used only when none exist.
                foreach (var p in tryPaths)
                {
                    if (File.Exists(p))
                    {
                        _appIcon = new Icon(p);
                        return _appIcon;
                    }
                }

                // 2) Pokušaj iz embedded res-a
                var asm = Assembly.GetExecutingAssembly();
                // The manifest name is the root namespace plus the folder; a missing resource
                // gives a null stream and leaves the icon null.
                using (var stream = asm.GetManifestResourceStream("NorneRia.Resources.gk.ico"))
                {
                    if (stream != null)
                        _appIcon = new Icon(stream);
                }
            }
            catch
            {
                // A corrupt .ico file or a load error ends here, so callers must handle null.
                _appIcon = null;
            }

            return _appIcon;
        }

        /// <summary>Postavlja ikonu na formu. Bezbjedno - ne puca ako nema ikone.</summary>
        public static void PostaviIkonu(Form form)
        {
            try
            {
                var ico = GetIcon();
                // Skips null or disposed forms, because setting the icon on a disposed form could
                // throw.
                if (ico != null && form != null && !form.IsDisposed)
                {
                    form.Icon = ico;
                    form.ShowIcon = true;
                }
            }
            catch { }
        }

        /// <summary>Vraća korisničko ime Windows user-a.</summary>
        public static string AktivniKorisnik()
        {
            try
            {
                return System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            }
            catch
            {
                return Environment.UserName;
            }
        }

        /// <summary>Upisuje zadnji log u registry.</summary>
        public static void UpisRegLog(string akcija)
        {
            try
            {
                // The value has the form "user | action | dd.MM.yyyy HH:mm:ss" in local time.
                string value = $"{AktivniKorisnik()} | {akcija} | {DateTime.Now:dd.MM.yyyy HH:mm:ss}";
                // CreateSubKey creates the key under HKEY_CURRENT_USER if it does not exist yet.
                using (var key = Registry.CurrentUser.CreateSubKey(REG_LOG_PATH))
                {
                    key?.SetValue(REG_LOG_KEY, value);
                }
            }
            catch { }
        }

        /// <summary>Čita zadnji log iz registry-ja.</summary>
        public static string CitajRegLog()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(REG_LOG_PATH))
                {
                    // A missing key or value gives an empty string, the same result as a failure.
                    return key?.GetValue(REG_LOG_KEY)?.ToString() ?? "";
                }
            }
            catch
            {
                return "";
            }
        }


    }
}
