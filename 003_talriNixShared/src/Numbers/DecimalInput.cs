using System.Globalization;
using System.Text.RegularExpressions;

namespace talriNix.Shared.Numbers;

/// <summary>
/// Čita novčane iznose i količine otkucane na razne načine – „128,22", „128.22", „128,222.22",
/// „1.234.567,89", „1 234,5".
///
///   128,22        = 128,22
///   128.22        = 128,22       jedan separator je uvijek decimala
///   128,222.22    = 128222,22    zarez grupiše, tačka je decimala
///   1.234.567,89  = 1234567,89   tačka grupiše, zarez je decimala
///   1 234,5       = 1234,5       razmak grupiše hiljade
/// Prazan tekst ili nepoznat oblik nije broj.
/// </summary>
public static class DecimalInput
{
    // Cifre, ili grupe od 3 cifre odvojene razmakom, pa najviše jedan decimalni separator (tačka ili zarez).
    private const string Number = @"\A[+-]?(?:(?:[0-9]+|[0-9]{1,3}(?: [0-9]{3})+)(?:[.,][0-9]*)?|[.,][0-9]+)\z";
    private static readonly Regex Plain = new(Number);

    // 1.234,567 i 4.345.672 (samo u grupama od 3): tačka je tad grupisanje.
    private static readonly Regex DotGroups = new(@"\A[+-]?[0-9]{1,3}(?:\.[0-9]{3})+(?:,[0-9]+)\z|\A[+-]?[0-9]{1,3}(?:\.[0-9]{3}){2,}\z");
    // 1,234.567 i 1,234,456:
    private static readonly Regex CommaGroups = new(@"\A[+-]?[0-9]{1,3}(?:,[0-9]{3})+(?:\.[0-9]+)\z|\A[+-]?[0-9]{1,3}(?:,[0-9]{3}){2,}\z");

    /// <summary>Vraća broj ako je tekst ispravan; prazno nije broj (⇒ false).</summary>
    public static bool TryParse(string? text, out decimal value)
    {
        value = 0m;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // NBSP i uski NBSP računaju se kao običan razmak.
        text = text.Trim().Replace("\u00A0", " ").Replace("\u202F", " ");
        // Plain is tried first, so a lone separator is always the decimal point ("1.234" = 1,234
        // and "128,222" = 128,222). The group patterns only catch forms Plain rejects, such as two
        // separators or repeated groups.
        if (Plain.IsMatch(text))
            text = text.Replace(" ", "").Replace(",", ".");
        else if (DotGroups.IsMatch(text))
            text = text.Replace(".", "").Replace(",", ".");
        else if (CommaGroups.IsMatch(text))
            text = text.Replace(",", "");
        else
            return false;

        // Thousands separators are not allowed here, so every branch above must already have
        // reduced the text to a single '.' decimal point. Values outside the decimal range fail
        // and return false.
        return decimal.TryParse(
            text,
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out value);
    }

    public static bool TryParseDouble(string? text, out double value)
    {
        bool ok = TryParse(text, out decimal d);
        // On failure d is 0, so value becomes 0.0 alongside false. The conversion to double may
        // round.
        value = (double)d;
        return ok;
    }
}

/// <summary>
/// Za <c>Binding</c> na <c>TextBox</c>: tekst se čita preko <see cref="DecimalInput"/>, a neispravan
/// unos vraća <c>UnsetValue</c> pa vrijednost ostaje nepromijenjena.
/// </summary>
public sealed class DecimalInputConverter : System.Windows.Data.IValueConverter
{
    public static DecimalInputConverter Instance { get; } = new();

    /// <remarks>Prikaz se ne dira.</remarks>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value!;

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        Type inner = Nullable.GetUnderlyingType(targetType) ?? targetType;

        // Prazno u nullable tipu znači prazno; u neprazni tip znači ostavi staru vrijednost.
        if (Nullable.GetUnderlyingType(targetType) != null && value is string s && string.IsNullOrWhiteSpace(s)) return null;
        // Whitespace bound to a non-nullable target ends up here and yields UnsetValue, which
        // leaves the old value.
        if (value is not string t || !DecimalInput.TryParse(t, out decimal d)) return System.Windows.DependencyProperty.UnsetValue;

        // Any target type other than double receives a boxed decimal.
        return inner == typeof(double) ? (double)d : d;
    }
}
