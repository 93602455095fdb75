/*
 * Plain data rows: one holds a user's identifier, names and admin and hidden flags, the other a
 * numbered, named entry with a selection flag.
 */
namespace talriNix.Services;

public sealed class UserRow
{
    public int KorisnikID { get; set; }
    public string UserName { get; set; } = "";
    public string Ime { get; set; } = "";
    public string Prezime { get; set; } = "";
    public bool Admin { get; set; }
    public bool Hide { get; set; }
}

public sealed class UserObjectRow
{
    public int Sifra { get; set; }
    public string Naziv { get; set; } = "";
    public bool Izabran { get; set; }
}
