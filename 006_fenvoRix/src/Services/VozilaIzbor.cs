/*
 * Resolves what the user typed into a lookup field to exactly one item from the given list,
 * matching any of the item's keys (such as code or name) by trimmed, case-insensitive comparison.
 * A current selection whose key still matches the text is kept. Otherwise one exact match is
 * needed; blank input, several matches or no match each throw InvalidOperationException with a
 * message that includes the field name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FinansWpf.Services
{
    /// <summary>
    /// Praznje pretraga ili pogrešan unos nikad ne bira prvu stavku iz šifrarnika.
    /// </summary>
    public static class VozilaIzbor
    {
        public static T Potvrdi<T>(IEnumerable<T> items, T? selected, string? text, Func<T,IEnumerable<string>> keys, string field) where T : class
        {
            var input=(text??"").Trim();var list=items.ToList();
            // The selected item is kept only if it is still in the list and one of its keys equals
            // the typed text, so editing the text after a selection forces a new lookup.
            if(selected!=null && list.Contains(selected) && keys(selected).Any(k=>!string.IsNullOrWhiteSpace(k)&&string.Equals(k.Trim(),input,StringComparison.CurrentCultureIgnoreCase)))return selected;
            if(input.Length==0)throw new InvalidOperationException(field+": polje je prazno. Odaberi stavku iz liste.");
            // Take(2) is enough to tell a unique match from an ambiguous one, and Distinct keeps
            // an item whose several keys all match from being counted twice.
            var exact=list.Where(x=>keys(x).Any(k=>!string.IsNullOrWhiteSpace(k)&&string.Equals(k.Trim(),input,StringComparison.CurrentCultureIgnoreCase))).Distinct().Take(2).ToList();
            if(exact.Count==1)return exact[0];if(exact.Count>1)throw new InvalidOperationException(field+": više stavki odgovara tekstu „"+input+"“. Otvori listu i odaberi tačnu šifru; naziv nije dovoljan.");
            throw new InvalidOperationException(field+": „"+input+"“ nije pronađen. Unesi tačnu šifru ili naziv i odaberi iz liste. Novi zapis prvo dodaj u odgovarajući šifarnik.");
        }
    }
}
