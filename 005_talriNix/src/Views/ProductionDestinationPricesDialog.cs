/*
 * Builds a modal WPF window in code that shows production flow lines in a grid and lets the user
 * enter each line's destination price with VAT. Confirm opens it over an owner window and returns
 * true only after the confirm button passes validation. Two-way bindings write the edits straight
 * into the caller's line objects, so the caller reads the entered prices back from the same list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using talriNix.Models;

namespace talriNix.Views;

public sealed class ProductionDestinationPricesDialog : Window
{
    private ProductionDestinationPricesDialog(ProductionWarehouseItem destination, List<ProductionFlowLine> lines)
    {
        Title = $"Cijene prijema — {destination.Tip}/{destination.Sifra} {destination.Naziv}";
        Width = 900; Height = 480; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(16), Background = Brushes.White };
        Foreground = Brushes.Black;
        Background = Brushes.White;
        Content = root;
        var hint = new TextBlock { Text = "Unesi cijenu sa PDV-om u odredišnom robnom objektu. Postojeća cijena je prijedlog; promjena MP/VP cijene nivelira raniju zalihu. Materijalno skladište prima po prenesenoj NC.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(hint, Dock.Top);
        root.Children.Add(hint);
        var confirm = new Button { Content = "POTVRDI CIJENE", Padding = new Thickness(20, 8, 20, 8), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(confirm, Dock.Bottom);
        root.Children.Add(confirm);
        var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, ItemsSource = lines };
        grid.Columns.Add(new DataGridTextColumn { Header = "Artikal", Binding = new Binding("Naziv"), IsReadOnly = true, Width = new DataGridLength(410) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Količina", Binding = new Binding("Kolicina") { StringFormat = "N3" }, IsReadOnly = true });
        grid.Columns.Add(new DataGridTextColumn { Header = "NC", Binding = new Binding("Nc") { StringFormat = "N4" }, IsReadOnly = true });
        // The price column is read-only when the destination type is "S". With the PropertyChanged
        // trigger, each keystroke is written into OdredisnaCijena instead of waiting for the cell
        // to lose focus.
        grid.Columns.Add(new DataGridTextColumn { Header = "Cijena odredišta sa PDV", Binding = new Binding("OdredisnaCijena") { StringFormat = "N4", Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, IsReadOnly = destination.Tip == "S", Width = 190 });
        root.Children.Add(grid);
        confirm.Click += (_, __) =>
        {
            // The cell and then the row are committed first, so a value still being typed reaches
            // the line object before the check below reads it.
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            // For a destination type other than "S", any null or non-positive price shows a
            // message and keeps the dialog open. Type "S" skips this check.
            if (destination.Tip != "S" && lines.Any(x => x.OdredisnaCijena == null || x.OdredisnaCijena <= 0))
                System.Windows.MessageBox.Show(this, "Unesi cijenu za svaku stavku.");
            else DialogResult = true;
        };
    }

    public static bool Confirm(Window owner, ProductionWarehouseItem destination, List<ProductionFlowLine> lines)
    {
        var dialog = new ProductionDestinationPricesDialog(destination, lines) { Owner = owner };
        // Closing the window any other way leaves the result not true, so the method returns
        // false.
        return dialog.ShowDialog() == true;
    }
}
