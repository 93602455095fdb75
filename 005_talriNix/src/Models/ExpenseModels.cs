using System.ComponentModel;

namespace talriNix.Models;

/// <summary>Konto iz kontnog plana (dbo.Konta) za pretragu.</summary>
public sealed class AccountLookupItem
{
    public string Konto { get; set; } = "";
    public string Opis { get; set; } = "";
}

/// <summary>Vrsta troška sa kontom (dbo.talriNix_Troskovi).</summary>
public sealed class ExpenseTypeItem
{
    public int Id { get; set; }
    public string Sifra { get; set; } = "";
    public string Naziv { get; set; } = "";
    public string Konto { get; set; } = "";
    public bool Aktivan { get; set; } = true;
}

/// <summary>Stavka troška koju je AI pročitao, sa kontom za prenos u ulazni račun.</summary>
public sealed class AiExpenseLine : INotifyPropertyChanged
{
    private string _konto = "";
    private bool _kontoAutomatski;

    public string Opis { get; set; } = "";
    public string Kategorija { get; set; } = "";
    public decimal Iznos { get; set; }
    public decimal PdvStopa { get; set; }
    public string Konto { get => _konto; set { _konto = value ?? ""; Changed(nameof(Konto)); } }
    public bool KontoAutomatski { get => _kontoAutomatski; set { _kontoAutomatski = value; Changed(nameof(KontoAutomatski)); } }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
