/*
 * Builds a fixed-size dialog in code that shows the stock-control mode stored centrally for one
 * object type and number. The status text starts as a loading message. Once the window has loaded,
 * it is replaced by the mode's description, or by the error message if connecting or reading
 * fails.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.SqlClient;
using talriNix.Shared.Inventory;

namespace FinansWpf.Views;

public sealed class StockControlSettingsWindow : Window
{
    public StockControlSettingsWindow(string cs, string tip, int obj, string naziv)
    {
        Title = "Kontrola zaliha — postavke iz talriNix-a";
        Width = 560;
        Height = 220;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;

        var panel = new StackPanel { Margin = new Thickness(20) };
        Content = panel;

        var status = new TextBlock
        {
            Text = "Učitavam centralnu postavku…",
            FontSize = 18,
            TextWrapping = TextWrapping.Wrap
        };
        panel.Children.Add(status);
        panel.Children.Add(new TextBlock
        {
            Text = "Mijenja se u talriNix → Podešavanja → Robno: zalihe i PDV. Robno koristi postavku odabrane firme i objekta.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 14, 0, 14)
        });

        var buttonClose = new Button
        {
            Content = "Zatvori",
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(16, 6, 16, 6)
        };
        buttonClose.Click += (_, _) => Close();
        panel.Children.Add(buttonClose);

        // Runs after the window is shown, so the database round trip does not delay construction;
        // the handler is async void, so every exception is caught inside it.
        Loaded += async (_, _) =>
        {
            try
            {
                await using var cn = new SqlConnection(cs);
                await cn.OpenAsync();
                var mode = await CompanyInventorySettings.ReadStockModeAsync(cn, null, tip, obj);
                // Only 0 and 1 get their own labels, and any other value falls through to the
                // forbidden label; for example, tip "V" and obj 1 render as "V1 — naziv: …".
                status.Text =
                    $"{tip}{obj} — {naziv}: " +
                    (mode == 0 ? "minus dozvoljen" : mode == 1 ? "minus uz potvrdu" : "minus zabranjen");
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
            }
        };
    }
}
