/*
 * Lets the user search accounts and pick one, keeping the choice in SelectedAccount. When the
 * window loads, the initial text goes into the search box and a first search runs. Text changes
 * are debounced through the shared token source, so only the last edit fires ReloadAsync. Down
 * moves focus from the box into the grid. Enter, double-click and the Select button all go through
 * Accept.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using talriNix.Models;
using talriNix.Services;

namespace talriNix.Views
{
    public partial class AccountSearchWindow : Window
    {
        private readonly ExpenseLookupService _svc = new();
        /// <summary>
        /// Each text change cancels and replaces this source, so only the newest edit's delay runs
        /// to the end.
        /// </summary>
        private System.Threading.CancellationTokenSource? _cts;
        private readonly string _initialSearch;

        public AccountLookupItem? SelectedAccount { get; private set; }

        public AccountSearchWindow(string initialSearch = "")
        {
            // A null argument is treated as an empty search.
            _initialSearch = initialSearch ?? "";
            InitializeComponent();
            // PreviewKeyDown lets Down and Enter be handled before the TextBox acts on them.
            txtSearch.PreviewKeyDown += Search_KeyDown;

            Loaded += async (_, __) =>
            {
                txtSearch.Text = _initialSearch;
                await ReloadAsync();
                txtSearch.Focus();
                txtSearch.SelectAll();
            };
        }

        private async System.Threading.Tasks.Task ReloadAsync()
        {
            try
            {
                dg.ItemsSource = await _svc.SearchAccountsAsync(txtSearch.Text, 100);
                // Selecting the top row lets Enter accept the best match straight away.
                if (dg.Items.Count > 0) dg.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // On failure the grid keeps its previous results.
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Typing "a" then "b" within 180 ms cancels the delay for "a", so only one search runs,
        /// for "ab".
        /// </summary>
        private async void Search_Changed(object sender, TextChangedEventArgs e)
        {
            _cts?.Cancel();
            _cts = new System.Threading.CancellationTokenSource();
            var ct = _cts.Token;

            try
            {
                await System.Threading.Tasks.Task.Delay(180, ct);
                if (!ct.IsCancellationRequested)
                    await ReloadAsync();
            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
            }
        }

        private void Search_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down && dg.Items.Count > 0)
            {
                e.Handled = true;

                if (dg.SelectedIndex < 0)
                    dg.SelectedIndex = 0;

                dg.Focus();
                dg.ScrollIntoView(dg.SelectedItem);
            }
            else if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Accept();
            }
        }

        private void Accept()
        {
            // With no selected row nothing happens and the window stays open.
            if (dg.SelectedItem is not AccountLookupItem row)
                return;

            SelectedAccount = row;
            // Setting DialogResult closes a window shown with ShowDialog.
            DialogResult = true;
        }

        private void Select_Click(object sender, RoutedEventArgs e) => Accept();

        private void Grid_DoubleClick(object sender, MouseButtonEventArgs e) => Accept();

        private void Grid_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Accept();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // SelectedAccount stays unset on cancel.
            DialogResult = false;
        }
    }
}
