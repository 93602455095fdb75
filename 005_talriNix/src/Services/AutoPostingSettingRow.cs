/*
 * Data row pairing an auto-posting setting code and account with their descriptions.
 */
using talriNix.Data;
using talriNix.Models;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

public sealed class AutoPostingSettingRow
{
    public int Sifra { get; set; }
    public string Konto { get; set; } = "";
    public string Opis { get; set; } = "";
    public string KontoOpis { get; set; } = "";
}
