/*
 * Pairs a document type code with its description, shown as "code - description".
 */
namespace FinansWpf.Models;

public sealed class TipDokumenta
{
	public int TipDoku { get; set; }

	public string Opis { get; set; } = "";

	public override string ToString() => $"{TipDoku} - {Opis}";
}
