/*
 * Builds a multi-line licence message for the user from a status, an optional licence number and
 * an optional holder.
 */
namespace talriNix.Shared.Licensing
{
    /// <summary>Poruka o licenci za prikaz korisniku.</summary>
    public static class LicencaPoruka
    {
        public static string Format(string status, string? brojLicence, string? korisnik)
        {
            var licenca = string.IsNullOrWhiteSpace(brojLicence) ? "nije dostupan" : brojLicence.Trim();
            var kor = string.IsNullOrWhiteSpace(korisnik) ? "" : "\nKorisnik licence: " + korisnik.Trim();
            // A blank licence number also switches the closing line to a request to contact
            // support.
            var akcija = string.IsNullOrWhiteSpace(brojLicence)
                ? "Za podatke za obnovu licence kontaktirajte OBROTIA podršku."
                : "Prilikom uplate / obnove licence navedite ovaj broj licence.";
            // If status is empty, TrimStart drops the leading blank lines; a null status throws on
            // Trim.
            return $"{status.Trim()}\n\nBroj licence: {licenca}{kor}\n{akcija}".TrimStart();
        }
    }
}
