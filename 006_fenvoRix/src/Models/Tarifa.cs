/*
 * Holds a tax tariff with its account fields and rates, and formats itself for selection lists.
 */
namespace FinansWpf.Models;

public sealed class Tarifa
{
    public string Tar { get; set; } = "";
    public string Opis { get; set; } = "";
    public int SifTar { get; set; }
    public string Konto { get; set; } = "0";
    public string KontoOb { get; set; } = "0";
    public double Ppp { get; set; }
    public double Ppu { get; set; }
    public string ZiroPpp { get; set; } = "";
    public string ZiroPpu { get; set; } = "";
    public int FiskId { get; set; } = 1;
    /// <summary>
    /// Tar "A", Opis "PDV" and Ppp 17 give "A - PDV (17.00%)", with the decimal separator following
    /// the current culture.
    /// </summary>
    public override string ToString() => $"{Tar} - {Opis} ({Ppp:N2}%)";
}
