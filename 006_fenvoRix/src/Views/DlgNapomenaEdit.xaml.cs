/*
 * Edits a note in a modal window: the text box is pre-filled, and both trimmed fields must be
 * non-blank before the dialog closes with success.
 */
using System;
using System.Windows;

namespace FinansWpf.Views;

public partial class DlgNapomenaEdit : Window
{
    public string Naziv => txtNaziv.Text.Trim();
    public string Tekst => txtTekst.Text.Trim();

    public DlgNapomenaEdit(string tekst = "")
    {
        InitializeComponent();
        txtTekst.Text = tekst ?? "";
        Loaded += (_, _) => txtNaziv.Focus();
    }

    private void Snimi_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(Naziv))
        {
            MessageBox.Show("Upiši naziv napomene.");
            return;
        }

        if (string.IsNullOrWhiteSpace(Tekst))
        {
            MessageBox.Show("Upiši sadržaj napomene.");
            return;
        }

        // Assigning DialogResult ends ShowDialog with true; the earlier returns keep the window
        // open.
        DialogResult = true;
    }
}
