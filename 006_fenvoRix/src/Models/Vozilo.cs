/*
 * Holds a vehicle entry with placeholder defaults for type and registration.
 */
namespace FinansWpf.Models;

public sealed class Vozilo
{
	public int SifKom { get; set; }

	public int Sifra { get; set; }
	public string TipKom { get; set; } = "K";
	public string Tip { get; set; } = "-";
	public string RegOznaka { get; set; } = "NEPOZNATO";
	public string Marka { get; set; } = "";
	public string Opis { get; set; } = "";
	/// <summary>
	/// Trim drops the trailing space when Marka is empty, so the defaults give "0 - NEPOZNATO".
	/// </summary>
	public override string ToString() => $"{Sifra} - {RegOznaka} {Marka}".Trim();
}
