using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace talriNix.Shared.Licensing
{
    public static partial class LicencaService
    {
        /// <summary>
        /// Any NT-family Windows counts here; every other platform is read the Linux way, from
        /// /proc and /sys.
        /// </summary>
        private static bool NaWindowsu => Environment.OSVersion.Platform == PlatformID.Win32NT;

        // Procesor: proizvođač, oznaka (familija/model/stepping) i naziv, ili "" kad se ne mogu pročitati.
        private static string CpuId()
        {
            try
            {
                if (NaWindowsu)
                {
                    using var k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
                    if (k == null) return "";
                    return Spoji(k.GetValue("VendorIdentifier"), k.GetValue("Identifier"), k.GetValue("ProcessorNameString"));
                }
                // Linux: prvi procesor iz /proc/cpuinfo (x86 i ARM polja; neke ARM ploče imaju i "Serial").
                var polja = File.ReadLines("/proc/cpuinfo").Select(l => l.Split(new[] { ':' }, 2)).Where(p => p.Length == 2)
                    .GroupBy(p => p[0].Trim()).ToDictionary(g => g.Key, g => g.First()[1].Trim());
                // GroupBy keeps the first value of each key, which is the first processor block.
                // Fields that this CPU type lacks become "", and Spoji drops them.
                return Spoji(new[] { "vendor_id", "cpu family", "model", "stepping", "model name", "CPU implementer",
                    "CPU architecture", "CPU variant", "CPU part", "CPU revision", "Serial" }.Select(ime => polja.TryGetValue(ime, out var v) ? v : "").ToArray());
            }
            catch { return ""; }
        }

        // Sistemski disk: serijski broj volumena sistemskog diska (Windows) ili serijski broj diska
        // na kojem je korijenski sistem datoteka (Linux), ili "" kad se ne može pročitati.
        private static string DiskId()
        {
            try
            {
                if (NaWindowsu)
                    return GetVolumeInformation(Path.GetPathRoot(Environment.SystemDirectory), null, 0, out uint serijski, out _, out _, null, 0)
                        ? serijski.ToString("X8") : "";
                // Mounts lines are space-separated as device, mount point, and so on. Only a /dev/
                // device mounted at "/" counts, so roots such as overlay or tmpfs give "".
                var uredjaj = File.ReadLines("/proc/self/mounts").Select(l => l.Split(' '))
                    .FirstOrDefault(p => p.Length > 1 && p[1] == "/" && p[0].StartsWith("/dev/"))?[0];
                if (uredjaj == null) return "";
                string ime = Path.GetFileName(uredjaj);
                // A partition like sda1 sits under /sys/block/sda/sda1, so the disk is the entry
                // that equals the name or contains it.
                var disk = Directory.GetDirectories("/sys/block").Select(Path.GetFileName)
                    .FirstOrDefault(d => d == ime || Directory.Exists(Path.Combine("/sys/block", d, ime)));
                if (disk == null) return "";
                foreach (var f in new[] { "device/serial", "serial", "device/wwid" })
                {
                    var putanja = Path.Combine("/sys/block", disk, f);
                    // The first non-empty file in this order wins. Reordering the list can change
                    // the serial that is reported.
                    if (File.Exists(putanja) && File.ReadAllText(putanja).Trim() is var s && s != "") return s;
                }
                // SATA/SCSI diskovi: serijski broj je u udev bazi (b<major>:<minor>).
                var udev = "/run/udev/data/b" + File.ReadAllText(Path.Combine("/sys/block", disk, "dev")).Trim();
                if (!File.Exists(udev)) return "";
                var linije = File.ReadAllLines(udev);
                // ID_SERIAL_SHORT lines are placed before ID_SERIAL lines, so the short form is
                // used when both exist.
                return linije.Where(l => l.StartsWith("E:ID_SERIAL_SHORT=")).Concat(linije.Where(l => l.StartsWith("E:ID_SERIAL=")))
                    .Select(l => l.Substring(l.IndexOf('=') + 1).Trim()).FirstOrDefault(s => s != "") ?? "";
            }
            catch { return ""; }
        }

        private static string Spoji(params object?[] dijelovi)
        {
            // Null and blank parts are dropped, e.g. ("GenuineIntel", null, " X ") gives
            // "GenuineIntel|X". A missing part shifts the later ones instead of leaving an empty
            // slot.
            return string.Join("|", dijelovi.Select(x => Convert.ToString(x)?.Trim() ?? "").Where(x => x != ""));
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformation(string? root, char[]? volumeName, int volumeNameSize,
            out uint serialNumber, out uint maxComponentLength, out uint flags, char[]? fileSystemName, int fileSystemNameSize);
    }
}
