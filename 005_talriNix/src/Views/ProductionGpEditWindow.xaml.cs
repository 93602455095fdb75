/*
 * WPF dialog that collects a new item's fields, requires a non-blank name, parses assortment and
 * price leniently, and asks ProductionService to create the item, exposing it through CreatedItem.
 */
using System;
using System.Windows;
using talriNix.Models;
using talriNix.Services;
using talriNix.Shared.Numbers;

namespace talriNix.Views;

public partial class ProductionGpEditWindow : Window
{
    private readonly ProductionService _svc;

    /// <summary>
    /// Null unless creation succeeded.
    /// </summary>
    public ProductionGpItem? CreatedItem { get; private set; }

    public ProductionGpEditWindow(ProductionService svc)
    {
        InitializeComponent();
        _svc = svc;
        Loaded += (_, __) => txtNaziv.Focus();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(txtNaziv.Text))
        {
            MessageBox.Show("Unesite naziv gotovog proizvoda.");
            return;
        }

        // Empty or unparsable assortment becomes 0, since TryParse outputs 0 on failure.
        int.TryParse(txtAsortiman.Text, out int asortiman);
        if (!DecimalInput.TryParse(txtCijena.Text, out decimal cijena))
            cijena = 0m;

        try
        {
            CreatedItem = await _svc.CreateGpItemAsync(
                txtNaziv.Text.Trim(),
                txtJmj.Text.Trim(),
                txtBarkod.Text.Trim(),
                asortiman,
                cijena);
            // Closes the dialog so ShowDialog returns true.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Window stays open for correction and retry.
            MessageBox.Show(ex.Message, "talriNix • Novi GP", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
