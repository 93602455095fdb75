/*
 * Pairs a dependent-cost type, shown by its description, with a review row comparing that cost to
 * its invoice value.
 */
using System;

namespace FinansWpf.Models
{
	public sealed class ZavisniTrosakVrsta
	{
		public int Sifra { get; set; }
		public int Tip { get; set; } = 1;
		public string Opis { get; set; } = "";
		public string Konto { get; set; } = "";
		public override string ToString() => Opis;
	}
	public sealed class ZavisniTrosakPregledRed
	{
		public int BrDok { get; set; }
		public DateTime Datum { get; set; }
		public string BrFak { get; set; } = "";
		public string Dobavljac { get; set; } = "";
		public double FakturnaVrijednost { get; set; }
		public double ZavisniTrosak { get; set; }
		public double NabavnaVrijednost { get; set; }
		/// <summary>
		/// A cost of 50 on an invoice of 1000 gives 5. A zero invoice value gives 0 instead of
		/// dividing by zero.
		/// </summary>
		public double UdioTroskaProc =>
			FakturnaVrijednost != 0
				? ZavisniTrosak / FakturnaVrijednost * 100
				: 0;
	}

}
