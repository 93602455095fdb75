/*
 * Lets an administrator pick which objects of one type a user may access in one company database.
 * The constructor demands administrator rights before building anything, and a load runs when the
 * window appears and whenever the type changes. loadVersion discards the results of a load that a
 * newer one has overtaken. loadedTip records which type the grid rows belong to, so saving is
 * refused until the load for the currently selected type has finished.
 */
using System.Windows;
using System.Windows.Controls;
using talriNix.Models;
using talriNix.Services;

namespace talriNix.Views
{
    public partial class UserObjectsWindow : Window
    {
        private readonly UserService svc = new();
        private readonly UserRow user;
        private readonly Firma firma;
        /// <summary>
        /// Null while a load is pending or after it failed.
        /// </summary>
        private string? loadedTip;
        private int loadVersion;

        public UserObjectsWindow(UserRow u, Firma firma)
        {
            UserService.DemandAdministrator();
            InitializeComponent();
            user = u;
            this.firma = firma;
            title.Text = "Objekti: " + u.UserName;
            subtitle.Text = $"{firma.Opis}  •  {firma.BazaGodina}  •  {firma.Baza}";
            Loaded += async (_, _) => await LoadData();
        }

        /// <summary>
        /// Uses the Tag of the selected ComboBoxItem, with "M" when the Tag is null.
        /// </summary>
        private string Tip => ((ComboBoxItem)tip.SelectedItem).Tag?.ToString() ?? "M";

        private async Task LoadData()
        {
            // Suppose load 1 is still awaiting when the type changes. Load 2 then raises
            // loadVersion to 2, so load 1 returns at the check below without touching the grid.
            int version = ++loadVersion;
            string requestedTip = Tip;
            // The grid and loadedTip are cleared before awaiting, so Save_Click cannot send stale
            // rows under the new type.
            loadedTip = null;
            grid.ItemsSource = null;
            try
            {
                await svc.EnsureUserInCompanyAsync(AppSession.Config, firma.Baza, user.KorisnikID);
                var rows = await svc.GetObjectsAsync(
                    AppSession.Config, firma.Baza, requestedTip, user.KorisnikID);
                // Only the newest load may fill the grid.
                if (version != loadVersion) return;

                grid.ItemsSource = rows;
                loadedTip = requestedTip;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Učitavanje objekata");
            }
        }

        private async void TipChanged(object s, SelectionChangedEventArgs e)
        {
            // The IsLoaded check skips selection events raised before the window is shown; the
            // Loaded handler does the first load.
            if (IsLoaded) await LoadData();
        }

        private async void Save_Click(object s, RoutedEventArgs e)
        {
            try
            {
                if (loadedTip is null || loadedTip != Tip)
                    throw new InvalidOperationException(
                        "Sačekajte da se učitaju objekti.");

                // Commits the cell edit and then the row edit, so a value still being typed is
                // included in the saved rows.
                grid.CommitEdit(
                    DataGridEditingUnit.Cell, true);
                grid.CommitEdit(
                    DataGridEditingUnit.Row, true);

                var rows = grid.ItemsSource
                    .Cast<UserObjectRow>()
                    .ToList();

                await svc.SaveObjectsAsync(
                    AppSession.Config,
                    firma.Baza,
                    loadedTip,
                    user.KorisnikID,
                    rows);

                // Setting DialogResult closes the dialog, and only after a successful save; on an
                // error the window stays open.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Snimanje objekata");
            }
        }

        private void Cancel_Click(object s, RoutedEventArgs e)
            => DialogResult = false;
    }
}
