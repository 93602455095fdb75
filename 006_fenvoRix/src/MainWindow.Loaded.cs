/*
 * Runs InitAsync once the window has loaded, awaiting it without blocking the UI thread.
 */
using System.Windows;

namespace FinansWpf;

public partial class MainWindow
{
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await InitAsync();
    }
}
