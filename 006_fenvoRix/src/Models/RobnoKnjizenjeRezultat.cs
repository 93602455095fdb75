/*
 * Collects the outcome of a goods posting: posted flag, generated document numbers and key of an
 * automatic receipt, TKM numbers and error texts for both sides, fiscalization attempt and
 * success, and two finance results. Both finance results are created up front, so they are
 * non-null unless reassigned.
 */
namespace FinansWpf.Models;

public sealed class RobnoKnjizenjeRezultat
{
	public bool RobnoKnjizeno { get; set; }
	public int BrojNivelacije { get; set; }
	public int AutomatskiPrijemBrDok { get; set; }
	public int AutomatskiPrijemSifObj { get; set; }
	public int AutomatskiPrijemTipDok { get; set; }
	public string AutomatskiPrijemTipObj { get; set; } = "";
	/// <summary>
	/// Nullable; null means no number was assigned, with the reason possibly in TkmGreska.
	/// </summary>
	public int? TkmBroj { get; set; }
	public int? TkmBrojPrijem { get; set; }
	public string TkmGreska { get; set; } = "";
	public string TkmGreskaPrijem { get; set; } = "";
	public bool FiskalizacijaPokusana { get; set; }
	public bool FiskalizacijaUspjesna { get; set; }
	public string FiskalniBroj { get; set; } = "";
	public string FiskalnaGreska { get; set; } = "";
	public AutomatskoKnjizenjeRezultat Finansije { get; set; } = new();
	public AutomatskoKnjizenjeRezultat FinansijePrijem { get; set; } = new();
	public string Poruka { get; set; } = "";
}
