/*
 * Gathers the ten company print fields as null-safe strings, compares two snapshots after trimming
 * with ordinal equality, and rejects an over-long value instead of shortening it.
 */
using talriNix.Models;
namespace talriNix.Services;

public static class CompanyPrintValidation
{
    public static string[] Values(CompanyPrintSettings s,bool trim=true)=>new[]{s.Naziv,s.Adresa,s.Mjesto,s.Jib,s.PdvBroj,s.Telefon,s.ZiroRacun,s.Banka,s.Dodatno1,s.Dodatno2}.Select(x=>trim?(x??"").Trim():(x??"")).ToArray();
    public static bool Same(IEnumerable<string> before,IEnumerable<string> after)=>before.Select(x=>(x??"").Trim()).SequenceEqual(after.Select(x=>(x??"").Trim()),StringComparer.Ordinal);
    public static void Check(string label,string value,int max)
    {
        // A negative max disables the check, and a null value counts as length zero.
        if(max>=0&&(value??"").Length>max)throw new InvalidOperationException($"Polje '{label}' ima {(value??"").Length} znakova, a baza dopušta {max}. Ispravi taj podatak na kartici Podaci firme. Ništa nije skraćeno.");
    }
}
