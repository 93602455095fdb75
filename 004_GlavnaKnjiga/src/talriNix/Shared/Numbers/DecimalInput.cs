/*
 * Parses typed decimal numbers that may use either a comma or a dot as decimal separator, and
 * spaces, dots or commas for thousands. The text is normalised to invariant form before
 * decimal.TryParse.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace talriNix.Shared.Numbers
{
    public static class DecimalInput
    {
        private const string Number = @"\A[+-]?(?:(?:[0-9]+|[0-9]{1,3}(?: [0-9]{3})+)(?:[.,][0-9]*)?|[.,][0-9]+)\z";

        /// <summary>
        /// Plain accepts ungrouped or space-grouped digits with one . or , as decimal separator. It
        /// is tried first, so 1.234 parses as 1.234, not 1234.
        /// </summary>
        private static readonly Regex Plain = new Regex(@"\A[+-]?(?:(?:[0-9]+|[0-9]{1,3}(?: [0-9]{3})+)(?:[.,][0-9]*)?|[.,][0-9]+)\z");
        /// <summary>
        /// Dot grouping counts only with a comma fraction or with at least two groups: 1.234,5
        /// gives 1234.5, and 1.234.567 gives 1234567.
        /// </summary>
        private static readonly Regex DotGroups = new Regex(@"\A[+-]?[0-9]{1,3}(?:\.[0-9]{3})+(?:,[0-9]+)\z|\A[+-]?[0-9]{1,3}(?:\.[0-9]{3}){2,}\z");
        private static readonly Regex CommaGroups = new Regex(@"\A[+-]?[0-9]{1,3}(?:,[0-9]{3})+(?:\.[0-9]+)\z|\A[+-]?[0-9]{1,3}(?:,[0-9]{3}){2,}\z");

        public static bool TryParse(string text, out decimal value)
        {
            value = 0m;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Non-breaking and narrow no-break spaces become ordinary spaces, so pasted formatted
            // numbers match the space-grouping pattern.
            text = text.Trim().Replace('\u00A0', ' ').Replace('\u202F', ' ');
            if (Plain.IsMatch(text)) text = text.Replace(" ", "").Replace(',', '.');
            else if (DotGroups.IsMatch(text)) text = text.Replace(".", "").Replace(',', '.');
            else if (CommaGroups.IsMatch(text)) text = text.Replace(",", "");
            else return false;
            return decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
        }

        public static bool TryParseDouble(string text, out double value)
        {
            decimal parsed;
            bool ok = TryParse(text, out parsed);
            // The cast also runs on failure and then yields 0, the value TryParse resets to.
            value = (double)parsed;
            return ok;
        }
    }
}
