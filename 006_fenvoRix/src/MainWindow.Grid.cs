/*
 * Relays a double-click on the suggestion grid to PrihvatiGridRobaPredlog, and appends fixed-width
 * text columns to grid, each bound, sorted and made editable by the same property path.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace FinansWpf;

public partial class MainWindow
{
    private void GridRobaPredlog_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        PrihvatiGridRobaPredlog();
    }

    private void DodajGridKolonu(string naslov, string putanja, double sirina, string format = null)
    {
        var b = VeziGridPolje(putanja);
        // A null or whitespace format leaves StringFormat as VeziGridPolje set it.
        if (!string.IsNullOrWhiteSpace(format))
            b.StringFormat = format;
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = naslov,
            Binding = b,
            SortMemberPath = putanja,
            IsReadOnly = !JeGridPoljeIzmjenjivo(putanja),
            Width = new DataGridLength(sirina)
        });
    }
}
