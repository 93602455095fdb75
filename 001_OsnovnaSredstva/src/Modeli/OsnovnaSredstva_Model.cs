namespace OsnovnaSredstva.Models
{
    public enum MetodaAmortizacije
    {
        Proporcionalna = 1,  // jednake godišnje stope otpisa (% x nabavna vrijednost)
        Degresivna = 2,      // opadajuća metoda
        FunkcionalnaNorma = 3 // broj proizvedenih jedinica / ukupna norma × nabavna vrijednost
    }

    public enum NacinNabavke
    {
        Kupovina = 1,
        Izgradnja = 2,
        Poklon = 3,
        Unos = 4,
        Leasing = 5
    }


    public enum StatusSredstva
    {
        Aktivno = 1,
        Prodano = 2,
        Rashodovano = 3,
        Otpisano = 4
    }
   
}
