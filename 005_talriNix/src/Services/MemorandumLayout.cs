using System.Windows;
using System.Windows.Controls;
using FinansWpf.Services;

namespace talriNix.Services;

/// <summary>Memorandum (gornji/donji) na A4 dokumentu: slika iz postavki firme, širina sadržaja i margine bloka.</summary>
public static class MemorandumLayout
{
    /// <summary>
    /// Passes all arguments through unchanged to the shared layout.
    /// </summary>
    public static Image CreateImage(byte[] data, int nacin, int sirinaPct, int maxVisina, bool zadrziProporcije, double raspolozivaSirina) =>
        SharedMemorandumLayout.CreateImage(data, nacin, sirinaPct, maxVisina, zadrziProporcije, raspolozivaSirina);

    /// <summary>Širina za memorandum: stranica bez unutrašnjih margina dokumenta i bočnih margina memoranduma.</summary>
    public static double ContentWidth(double pageWidth, Thickness padding, int marginaL, int marginaR) =>
        pageWidth - padding.Left - padding.Right - marginaL - marginaR;

    /// <summary>
    /// Thickness order is left, top, right, bottom: side margins come from the settings, vertical
    /// ones from the caller.
    /// </summary>
    public static Thickness BlockMargin(int marginaL, int marginaR, double top, double bottom) =>
        new(marginaL, top, marginaR, bottom);
}
