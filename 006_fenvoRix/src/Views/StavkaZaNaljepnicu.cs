/*
 * Bindable row for label printing. Ukljuci and BrojKopija raise PropertyChanged on every set, even
 * when the value is unchanged; the other properties raise nothing.
 */
using System;
using System.ComponentModel;

namespace FinansWpf.Views;

public sealed class StavkaZaNaljepnicu : INotifyPropertyChanged
{
    private bool _ukljuci = true;
    private int _brojKopija = 1;

    public bool Ukljuci { get => _ukljuci; set { _ukljuci = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Ukljuci))); } }
    /// <summary>
    /// Values below 1 are raised to 1, e.g. 0 or -3 becomes 1.
    /// </summary>
    public int BrojKopija { get => _brojKopija; set { _brojKopija = Math.Max(1, value); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BrojKopija))); } }
    public int Sifra { get; set; }
    public string Barkod { get; set; } = "";
    public string Naziv { get; set; } = "";
    public double Cijena { get; set; }
    public string Jmj { get; set; } = "";
    public double Kolicina { get; set; }
    public event PropertyChangedEventHandler? PropertyChanged;
}
