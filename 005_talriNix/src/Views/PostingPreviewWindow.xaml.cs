/*
 * Shows a posting preview's entries, journal, VAT book and totals. allowPost switches between a
 * pending view with a Post button and a read-only posted view. The caller reads the outcome from
 * ShowDialog.
 */
using talriNix.Models;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace talriNix.Views;

public partial class PostingPreviewWindow : Window
{


    public PostingPreviewWindow(PostingPreview preview, bool allowPost)
    {
        InitializeComponent();
        dgEntries.ItemsSource = preview.Entries;
        // A null journal number means no journal exists yet, so a placeholder text is shown.
        txtJournal.Text = preview.JournalNumber?.ToString() ?? "novi nalog";
        txtVat.Text = string.IsNullOrWhiteSpace(preview.VatBook) ? "ne upisuje" : preview.VatBook;
        txtDescription.Text = preview.JournalDescription;
        txtDebit.Text = preview.TotalDebit.ToString("N2");
        txtCredit.Text = preview.TotalCredit.ToString("N2");
        // In the posted view the Post button is collapsed, so only Cancel can close it, returning
        // false.
        btnPost.Visibility = allowPost ? Visibility.Visible : Visibility.Collapsed;
        txtStatus.Text = allowPost ? "SPREMNO ZA KNJIŽENJE" : "KNJIŽENO";
        statusBadge.Background = allowPost ? Brushes.DarkOrange : Brushes.SeaGreen;
        Title = allowPost
            ? "talriNix - Pregled knjiženja"
            : $"talriNix - Nalog {preview.JournalNumber}";
    }

    private void Post_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult true makes ShowDialog return true, which is the only positive
        // answer this window gives.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
