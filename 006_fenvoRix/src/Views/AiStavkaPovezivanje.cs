/*
 * Pairs one AI-read line item with the Roba it is linked to, for data binding. Setting Roba raises
 * change notifications for Roba and for the derived Poznat and Status, so bound views refresh all
 * three together.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using talriNix.Shared.AI;

namespace FinansWpf.Views
{
    public sealed class AiStavkaPovezivanje : INotifyPropertyChanged
    {
        private Models.Roba? _roba;

        public required AiStavka Ai { get; init; }

        public Models.Roba? Roba
        {
            get => _roba;
            set
            {
                _roba = value;
                OnChanged(nameof(Roba));
                OnChanged(nameof(Poznat));
                OnChanged(nameof(Status));
            }
        }

        /// <summary>
        /// These read-only values pass through from Ai. Cijena exposes CijenaZaKalkulaciju.
        /// </summary>
        public int RedniBroj => Ai.RedniBroj;
        public string AiNaziv => Ai.Naziv;
        public string Barkod => Ai.Barkod;
        public string SifraDobavljaca => Ai.SifraDobavljaca;
        public decimal Kolicina => Ai.Kolicina;
        public decimal Cijena => Ai.CijenaZaKalkulaciju;
        public bool Poznat => Roba != null;
        public string Status => Poznat ? "✓ Povezan" : "⚠ Nepoznat";

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The setter passes property names explicitly, so CallerMemberName fills n only when the
        /// method is called without an argument.
        /// </summary>
        private void OnChanged([CallerMemberName] string? n = null) =>
            PropertyChanged?.Invoke(this, new(n));
    }
}
