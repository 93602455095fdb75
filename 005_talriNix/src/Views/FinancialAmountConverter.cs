/*
 * Converts between a bound value and text for an amount field. Values pass through unchanged
 * towards the view, and text typed back is parsed with PdvTroskaObracun.Procitaj as a double. A
 * non-string value, or a parse that throws InvalidOperationException, returns UnsetValue, so the
 * binding doesn't update its source.
 */
#nullable enable

using System.Windows.Data;
using FinansWpf.Services;

namespace talriNix.Views;

internal sealed class FinancialAmountConverter : IValueConverter
{
    internal static readonly FinancialAmountConverter Instance = new();

    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) => value;

    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is not string text) return System.Windows.DependencyProperty.UnsetValue;
        try { return (double)PdvTroskaObracun.Procitaj(text); }
        catch (System.InvalidOperationException) { return System.Windows.DependencyProperty.UnsetValue; }
    }
}
