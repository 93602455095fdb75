/*
 * Closes the quick search both when its popup closes and on outside mouse presses.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FinansWpf;

public partial class MainWindow
{
    private void BrzaPretragaPopup_Closed(object sender, EventArgs e)
    {
        ZatvoriBrzuPretragu();
    }

    private void Window_PreviewMouseDownBrzaPretraga(object sender, MouseButtonEventArgs e)
    {
        // The tunnelling preview event sees each press first, so any press not inside
        // txtBrzaPretraga closes the search.
        if (FindVisualParent<TextBox>(e.OriginalSource as DependencyObject) != txtBrzaPretraga)
            ZatvoriBrzuPretragu();
    }
}
